/*
 * Manages users in hdUsers and the tables around them: look-ups by id, e-mail or name, creation
 * with its checks, partial updates, deletion and merging, companies, departments, secondary
 * e-mails, avatars, TOTP two-factor keys and Active Directory sync. Methods open their own
 * connection unless one is passed in. Changes to who a user is or what the user may do call
 * ResetUserInfoCacheForUserId, which drops the one-minute tech cache entry and, inside a request,
 * the user's active session for the current host. AddNewUser runs all its checks before the
 * insert, then writes the audit log and starts a verification or welcome e-mail.
 */
using Dapper;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using OtpNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	public static class UserUtils
	{
		/// <summary>
		/// Thrown by UpdateUser when the new address belongs to another user of the instance;
		/// SaveAdProperties catches it so an AD sync goes on with the other fields.
		/// </summary>
		public class EmailAlreadyTakenException : Exception
		{
			public EmailAlreadyTakenException(string email) : base("Email " + email + " is already taken") { }
		}

		public class DepartmentInfo
		{
			public int DepartmentID { get; set; }
			public string Name { get; set; }
		}

		/// <summary>
		/// Trials stop adding users past this count, to keep spammers out.
		/// </summary>
		private const int MaxTrialUsers = 50;

		/// <summary>
		/// Holds IsTech answers per user id, each for one minute (see IsTech);
		/// ResetUserInfoCacheForUserId drops an entry early.
		/// </summary>
		private static FastCache<int, bool> _isTechCache = new FastCache<int, bool>(60000);

		#region current user

		/// <summary>
		/// Outside a request, or when GetUserInfo gives null, an empty UserInfo comes back instead
		/// of null, so callers can read its properties without a null check.
		/// </summary>
		public static UserInfo CurrentUserInfo => HttpContextHelper.Current?.User.GetUserInfo() ?? new UserInfo();

		/// <summary>
		/// 0 when there is no current request.
		/// </summary>
		public static int CurrentUserID => HttpContextHelper.Current?.User.GetUserID() ?? 0;

		public static string CurrentUserName => CurrentUserInfo.Username;

		public static bool IsCurrentUserAdmin() => HttpContextHelper.Current?.User.IsAdmin() ?? false;

		public static bool IsCurrentUserTech() => HttpContextHelper.Current?.User.IsTech() ?? false;

		/// <summary>
		/// The user's own language, else the help desk's.
		/// </summary>
		public static string GetCurrentUserLanguage(Settings.InstanceSettings settings)
		{
			var lang = CurrentUserInfo.Lang;
			// A blank user language falls back to the instance setting: Lang "" with
			// settings.Language "de" gives "de".
			return string.IsNullOrWhiteSpace(lang) ? settings.Language : lang;
		}

		public static bool IsCurrentUserRtl(Settings.InstanceSettings settings)
		{
			var lang = GetCurrentUserLanguage(settings) ?? "";
			// Prefix match on the language code, so "he-IL", "ar" and "fa-IR" count as
			// right-to-left; the comparison is case-sensitive, so only lower-case codes match.
			return lang.StartsWith("he") || lang.StartsWith("ar") || lang.StartsWith("fa");
		}

		#endregion

		#region roles

		public static bool IsAdmin(int userId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// An unknown id returns no row, which ExecuteScalar<bool> turns into false.
			return cn.ExecuteScalar<bool>("SELECT IsAdministrator FROM hdUsers WHERE UserID=@userId", new { userId });
		}

		public static bool IsTech(int userId) => IsTech(userId, null, true);

		/// <summary>
		/// A tech is an administrator or a user with permissions in at least one category.
		/// </summary>
		public static bool IsTech(int userId, SqlConnection cn, bool useCache)
		{
			// The cached path calls back with useCache false, so the database is asked once per
			// user per minute; cn is used only for that first load.
			if (useCache)
				return _isTechCache.GetOrAdd(userId, id => IsTech(id, cn, false), TimeSpan.FromMinutes(1));

			// The two EXISTS tests fold into one 0/1 value: the admin flag, or any category
			// permission row.
			const string sql = @"SELECT CASE WHEN EXISTS(SELECT UserID FROM hdUsers WHERE UserID=@userId AND IsAdministrator=1)
				OR EXISTS(SELECT UserID FROM hdCategoryPermissions WHERE UserID=@userId) THEN 1 ELSE 0 END";
			// A caller's connection is used as it is and is not disposed.
			if (cn != null)
				return cn.ExecuteScalar<bool>(sql, new { userId });
			using var conn = DBUtils.GetNewOpenConnection();
			return conn.ExecuteScalar<bool>(sql, new { userId });
		}

		public static void SetIsAdministrator(int userId, bool isAdmin)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET IsAdministrator=@isAdmin WHERE UserID=@userId", new { userId, isAdmin });
			// The cache reset follows the write, so the next IsTech call sees the new admin flag.
			ResetUserInfoCacheForUserId(userId);
		}

		public static void ResetUserInfoCacheForUserId(int userId)
		{
			_isTechCache.Remove(userId);
			// Only inside a request: sessions are removed by user name and host, so with no
			// current host nothing is removed; the name costs one more query.
			var host = HttpContextHelper.Current?.Request?.Host.Value;
			if (host != null)
				ActiveUserSessions.Remove(GetUserNameById(userId), host);
		}

		#endregion

		#region look-ups

		private static List<UserInfo> QueryUsers(string sql, object param)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Shared by the look-ups below: one connection per query, disposed on return.
			return DBUtils.Query<UserInfo>(cn, sql, param);
		}

		public static UserInfo GetUserInfoById(int userId) =>
			QueryUsers("SELECT * FROM hdUsers WHERE UserID=@userId", new { userId }).FirstOrDefault();

		/// <summary>
		/// The InstanceID filter gives null for a user of another instance.
		/// </summary>
		public static UserInfo GetUserInfoById(int userId, int instanceId) =>
			QueryUsers("SELECT * FROM hdUsers WHERE UserID=@userId AND InstanceID=@instanceId", new { userId, instanceId }).FirstOrDefault();

		//no ids give null: SendNotifications.SendAsync then picks the standard recipients
		public static IEnumerable<UserInfo> GetUserInfoById(IEnumerable<int> userIds) =>
			userIds == null || !userIds.Any() ? null : QueryUsers("SELECT * FROM hdUsers WHERE UserID IN @userIds", new { userIds });

		/// <summary>
		/// Unlike the overload above, no ids give an empty list rather than null; userIds must not
		/// be null, since Any is called on it.
		/// </summary>
		public static List<UserInfo> GetUserInfoById(IEnumerable<int> userIds, int instanceId) =>
			!userIds.Any() ? new List<UserInfo>() : QueryUsers("SELECT * FROM hdUsers WHERE UserID IN @userIds AND InstanceID=@instanceId", new { userIds, instanceId });

		/// <summary>
		/// Matches the main e-mail first, then the secondary ones.
		/// </summary>
		public static UserInfo GetUserInfoByEmail(string email, int instanceId)
		{
			if (string.IsNullOrWhiteSpace(email))
				return null;

			// Main-address rows and secondary-address rows are joined with UNION ALL. The address
			// is trimmed and sent as a non-Unicode parameter (IsAnsi); blank input returns null
			// with no query.
			return QueryUsers(@"SELECT * FROM hdUsers WHERE InstanceID=@instanceId AND Email=@email
				UNION ALL
				SELECT hdUsers.* FROM hdUsers JOIN SecondaryEmails ON SecondaryEmails.UserID=hdUsers.UserID WHERE hdUsers.InstanceID=@instanceId AND SecondaryEmails.Email=@email",
				new { instanceId, email = new DbString { Value = email.Trim(), IsAnsi = true } }).FirstOrDefault();
		}

		public static UserInfo GetUserInfoByUsername(string username, int instanceId, SqlConnection cn = null)
		{
			var param = new { instanceId, username = new DbString { Value = username, IsAnsi = true } };
			const string sql = "SELECT * FROM hdUsers WHERE InstanceID=@instanceId AND Username=@username";
			// A caller's connection runs the query directly; without one QueryUsers opens and
			// closes its own.
			return (cn == null ? QueryUsers(sql, param) : DBUtils.Query<UserInfo>(cn, sql, param)).FirstOrDefault();
		}

		public static int GetUserIDByEmail(string email, int instanceId) => GetUserInfoByEmail(email, instanceId)?.UserID ?? 0;

		/// <summary>
		/// approved is false for a disabled user (for instance a guest whose e-mail is not verified yet).
		/// </summary>
		public static int GetUserIDByEmail(string email, int instanceId, out bool approved)
		{
			var user = GetUserInfoByEmail(email, instanceId);
			// approved is false both for a disabled user and when no user matches, and the id is 0
			// only in the second case.
			approved = user != null && !user.Disabled;
			return user?.UserID ?? 0;
		}

		public static int GetUserIDByUsername(string username, int instanceId) => GetUserInfoByUsername(username, instanceId)?.UserID ?? 0;

		public static string GetUserNameByEmail(string email, int instanceId) => GetUserInfoByEmail(email, instanceId)?.Username;

		/// <summary>
		/// The login name, or with fullName the display name.
		/// </summary>
		public static string GetUserNameById(int userId, bool fullName = false, int? instanceId = null)
		{
			// With instanceId the user must belong to that instance, else the result is null.
			var user = instanceId.HasValue ? GetUserInfoById(userId, instanceId.Value) : GetUserInfoById(userId);
			if (user == null)
				return null;
			return fullName ? GetUserFullName(user) : user.Username;
		}

		public static bool UserExists(int userId, int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM hdUsers WHERE UserID=@userId AND InstanceID=@instanceId", new { userId, instanceId }) > 0;
		}

		/// <summary>
		/// "First Last", the login name when both are empty; withLogin adds the login in brackets, lastNameFirst gives "Last First".
		/// </summary>
		public static string GetUserFullName(string username, string firstName, string lastName, bool withLogin = false, bool lastNameFirst = false)
		{
			// The parts are joined and then trimmed, so a missing one leaves no stray space: first
			// "Ann", last "" gives "Ann". With lastNameFirst, "Lee Ann".
			var name = (lastNameFirst ? (lastName + " " + firstName) : (firstName + " " + lastName)).Trim();
			if (name == "")
				return username;
			// withLogin gives "Ann Lee (alee)", and is skipped when the username is empty. When
			// both names are empty the bare username comes back, even with withLogin.
			return withLogin && !string.IsNullOrEmpty(username) ? name + " (" + username + ")" : name;
		}

		public static string GetUserFullName(UserInfo user) => GetUserFullName(user.Username, user.FirstName, user.LastName);

		public static string GetUserFullName(int userId)
		{
			var user = GetUserInfoById(userId);
			return user == null ? null : GetUserFullName(user);
		}

		public static string RemoveDomainFromUsername(string username)
		{
			if (string.IsNullOrEmpty(username))
				return username;
			// Keeps what follows the first backslash: "CORP\jdoe" gives "jdoe". Without a
			// backslash IndexOf gives -1, so Substring(0) returns the whole name.
			return username.Substring(username.IndexOf('\\') + 1);
		}

		/// <summary>
		/// IDs of the users whose first and last name (either order) contain the text.
		/// </summary>
		public static List<int> GetUsersByFullname(string name, int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// The text is wrapped in % for a substring match against both name orders, and the
			// result is capped at 2000 ids.
			return cn.Query<int>(@"SELECT TOP 2000 UserID FROM hdUsers WHERE InstanceID=@instanceId
				AND (FirstName + ' ' + LastName LIKE @q OR LastName + ' ' + FirstName LIKE @q)", new { instanceId, q = "%" + name + "%" }).AsList();
		}

		/// <summary>
		/// Techs find anybody (or only techs, or techs of a category); other users find only users of their own company.
		/// </summary>
		public static List<UserInfo> GetUsersAutoComplete(string q, int instanceId, bool isTech, int? companyId, int categoryId, bool allTechs, int excludeUserId, bool includeDisabled)
		{
			// A non-tech without a company gets nothing, since a non-tech's search is limited to
			// the own company.
			if (!isTech && companyId == null)
				return new List<UserInfo>();

			// Up to 20 matches on login, e-mail or either name order, never excludeUserId, sorted
			// by username.
			var sql = @"SELECT TOP 20 * FROM hdUsers WHERE InstanceID=@instanceId AND UserID<>@excludeUserId
				AND (Username LIKE @q OR Email LIKE @q OR FirstName + ' ' + LastName LIKE @q OR LastName + ' ' + FirstName LIKE @q)";
			if (!includeDisabled)
				sql += " AND Disabled=0";
			// The filters exclude each other in this order: a non-tech sees only the own company;
			// a tech with a categoryId sees admins and that category's techs; else allTechs limits
			// to admins and techs of any category; otherwise all users match.
			if (!isTech)
				sql += " AND CompanyID=@companyId";
			else if (categoryId != 0)
				sql += " AND (IsAdministrator=1 OR UserID IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@categoryId))";
			else if (allTechs)
				sql += " AND (IsAdministrator=1 OR UserID IN (SELECT UserID FROM hdCategoryPermissions))";

			return QueryUsers(sql + " ORDER BY Username", new { instanceId, excludeUserId, companyId, categoryId, q = "%" + q + "%" });
		}

		/// <summary>
		/// Managers of the user's department and of the user's company (a company manager manages the whole company).
		/// </summary>
		public static List<UserInfo> GetUsersManagers(UserInfo user)
		{
			// A null user, or a user with neither company nor department, has no managers.
			if (user?.CompanyId == null && user?.DepartmentID == null)
				return new List<UserInfo>();

			// A department manager counts only for the same department, a company manager
			// (IsDepartmentManager=0) for the whole company, and the user is never the own
			// manager. A null DepartmentID or CompanyId matches nothing, since = NULL is never
			// true in SQL.
			return QueryUsers(@"SELECT * FROM hdUsers WHERE InstanceID=@InstanceID AND IsManager=1 AND Disabled=0 AND UserID<>@UserID
				AND ((IsDepartmentManager=1 AND DepartmentID=@DepartmentID) OR (IsDepartmentManager=0 AND CompanyID=@CompanyId))",
				new { user.InstanceID, user.UserID, user.DepartmentID, user.CompanyId });
		}

		public static List<UserInfo> GetAdminUsers() => GetAdminUsers(Instance.CurrentInstanceID);

		public static List<UserInfo> GetAdminUsers(int instanceId) =>
			QueryUsers("SELECT * FROM hdUsers WHERE InstanceID=@instanceId AND IsAdministrator=1 AND Disabled=0", new { instanceId });

		public static List<UserInfo> GetTechUsers(int instanceId, bool includeDisabled = false) =>
			QueryUsers(@"SELECT * FROM hdUsers WHERE InstanceID=@instanceId AND (IsAdministrator=1 OR UserID IN (SELECT UserID FROM hdCategoryPermissions))"
				+ (includeDisabled ? "" : " AND Disabled=0"), new { instanceId });

		/// <summary>
		/// Techs with permissions in the category, and the administrators unless excluded.
		/// </summary>
		public static List<UserInfo> GetTechUsersForCategory(int instanceId, int categoryId, SqlConnection cn = null, bool excludeAdmins = false, bool includeDisabled = false)
		{
			// The closing bracket decides the admin case, and Disabled is tested outside it.
			// Example: excludeAdmins false, includeDisabled false gives "(UserID IN (...) OR
			// IsAdministrator=1) AND Disabled=0".
			var sql = @"SELECT * FROM hdUsers WHERE InstanceID=@instanceId AND (UserID IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@categoryId)"
				+ (excludeAdmins ? ")" : " OR IsAdministrator=1)") + (includeDisabled ? "" : " AND Disabled=0");
			return cn == null ? QueryUsers(sql, new { instanceId, categoryId }) : DBUtils.Query<UserInfo>(cn, sql, new { instanceId, categoryId });
		}

		public static bool IsTrialUserCountExceeded(int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Counts every user of the instance, disabled ones too; at MaxTrialUsers or more the
			// limit is reached.
			return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM hdUsers WHERE InstanceID=@instanceId", new { instanceId }) >= MaxTrialUsers;
		}

		/// <summary>
		/// Addresses listed in BannedEmails (in any instance) cannot sign up.
		/// </summary>
		public static bool IsUserRegistrationBanned(string email)
		{
			if (string.IsNullOrWhiteSpace(email))
				return false;
			using var cn = DBUtils.GetNewOpenConnection();
			// Trims the address before comparing; a blank address is never banned.
			return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM BannedEmails WHERE Email=@email", new { email = email.Trim() }) > 0;
		}

		#endregion

		#region create, update, delete

		/// <summary>
		/// Adds a user and returns its ID. Throws ArgumentException when the username or the e-mail is taken, MaxTrialUsersException
		/// when a trial has too many users. verifyEmail adds the user disabled and e-mails a link that enables it (User/VerifyEmail).
		/// forceCheckDomains puts the user into the company whose e-mail domains match.
		/// </summary>
		public static int AddNewUser(string username, string password, string email, string firstName, string lastName, string phone,
			string location, string lang, int instanceId, bool sendWelcome = true, int? companyId = null, int? departmentID = null,
			bool verifyEmail = false, bool byPassDomainRestriction = false, bool byPassMaxUsersRestriction = false, int? addedByUserId = null,
			bool isAdministrator = false, bool forceCheckDomains = true)
		{
			// Trimming first makes " bob " and "bob" the same login for the checks and for the
			// insert.
			username = username?.Trim();
			email = email?.Trim();
			if (string.IsNullOrEmpty(username))
				throw new ArgumentException("Username is required");
			// All checks come before any write, in this order: username, e-mail (main or secondary
			// address of any user of the instance), trial limit, restricted domains.
			if (GetUserIDByUsername(username, instanceId) != 0)
				throw new ArgumentException("Username " + username + " already exists");
			if (!string.IsNullOrEmpty(email) && GetUserIDByEmail(email, instanceId) != 0)
				throw new ArgumentException("Email " + email + " is already taken");
			// The cap applies only to trial instances, and byPassMaxUsersRestriction skips it.
			if (!byPassMaxUsersRestriction && Instance.IsTrial(instanceId) && IsTrialUserCountExceeded(instanceId))
				throw new MaxTrialUsersException("The number of users in a trial is limited, please contact us to lift this limitation.");

			var settings = Settings.Get(instanceId);
			if (!byPassDomainRestriction && !string.IsNullOrEmpty(email) && !string.IsNullOrWhiteSpace(settings.MailcheckerRestrictedDomains)
				&& settings.MailcheckerRestrictedDomains.Split(new[] { ";", ",", "\n" }, StringSplitOptions.RemoveEmptyEntries)
					.Any(d => d.EqualsTrimmed(EmailProcessingHelpers.ExtractDomainFromEmail(email), StringComparison.OrdinalIgnoreCase)))
				throw new ArgumentException("Users from this e-mail domain are not allowed");

			// A company given by the caller wins; otherwise the e-mail domain is matched against
			// CompanyDomains, and a domain of no company leaves companyId null.
			if (companyId == null && forceCheckDomains && !string.IsNullOrEmpty(email) && email.Contains('@'))
				companyId = GetCompanyIdByEmailDomain(EmailProcessingHelpers.ExtractDomainFromEmail(email), instanceId);

			int userId;
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Disabled is set from verifyEmail, so a user awaiting verification is stored
				// disabled. SendEmail starts on and LastPasswordChange is the creation time;
				// SCOPE_IDENTITY returns the new id.
				userId = cn.ExecuteScalar<int>(@"INSERT INTO hdUsers (Username, Password, Email, FirstName, LastName, Phone, Location, Lang, InstanceID,
						CompanyID, DepartmentID, IsAdministrator, Disabled, SendEmail, DateCreated, LastPasswordChange)
					VALUES (@username, @password, @email, @firstName, @lastName, @phone, @location, @lang, @instanceId,
						@companyId, @departmentID, @isAdministrator, @verifyEmail, 1, getutcdate(), getutcdate());
					SELECT CAST(SCOPE_IDENTITY() AS int)",
					new
					{
						username, password = CryptoUtils.PBKDF2Hash(string.IsNullOrEmpty(password) ? CryptoUtils.GenerateRandomCode(15) : password),
						email = email ?? "", firstName = firstName ?? "", lastName = lastName ?? "", phone = phone ?? "", location = location ?? "",
						lang = string.IsNullOrEmpty(lang) ? null : lang, instanceId, companyId, departmentID, isAdministrator, verifyEmail
					});
			}

			AuditLog.Log("added user " + username, instanceId, addedByUserId);

			// Verification wins over the welcome e-mail. Neither task is awaited, so AddNewUser
			// returns the id before any mail is sent.
			if (verifyEmail)
				SendVerifyEmail(userId);
			else if (sendWelcome && !string.IsNullOrEmpty(email))
				SendWelcomeEmail(userId);

			return userId;
		}

		public static UserInfo AddNewUserGetInfo(string username, string password, string email, string firstName, string lastName, string phone,
			string location, string lang, int instanceId, bool sendWelcome = true, int? companyId = null, int? departmentID = null,
			bool byPassDomainRestriction = false, bool byPassMaxUsersRestriction = false, int? addedByUserId = null, bool forceCheckDomains = true)
		{
			// Passes verifyEmail and isAdministrator as false, so this path adds an enabled
			// non-admin; AddNewUser's exceptions pass through.
			var userId = AddNewUser(username, password, email, firstName, lastName, phone, location, lang, instanceId, sendWelcome, companyId, departmentID,
				false, byPassDomainRestriction, byPassMaxUsersRestriction, addedByUserId, false, forceCheckDomains);
			return GetUserInfoById(userId);
		}

		/// <summary>
		/// First visit of a Windows-authenticated user: the user is added with the properties found in Active Directory.
		/// </summary>
		public static int AddNewWindowsUser(string identityName)
		{
			var ad = ADUtils.FindUserByUsername(identityName);
			// The login is the Windows identity name as it is. No welcome e-mail is sent and the
			// domain restriction is bypassed. Without an AD record the names, e-mail and
			// department stay empty and no company is found by domain.
			var userId = AddNewUser(identityName, "", ad?.Email ?? "", ad?.FirstName, ad?.LastName, ad?.Phone, "", "", Instance.CurrentInstanceID, false,
				departmentID: GetOrCreateDepartmentByName(Instance.CurrentInstanceID, ad?.Department), byPassDomainRestriction: true, forceCheckDomains: ad?.Email != null);
			// AD properties go through UpdateUser again after the insert, adding the company, SID
			// and thumbnail.
			if (ad != null)
				SaveAdProperties(userId, ad, Instance.CurrentInstanceID);
			return userId;
		}

		/// <summary>
		/// A null string (or bool) leaves that field as it is. For companyId and departmentId 0 leaves it, null clears it.
		/// Throws ArgumentException when the new username is taken, EmailAlreadyTakenException when the new e-mail is.
		/// </summary>
		public static void UpdateUser(int userId, string username = null, string email = null, string firstName = null, string lastName = null,
			string notes = null, string phone = null, string location = null, string lang = null, bool? enableEmail = null, int? companyId = 0,
			int? departmentId = 0, bool? disabled = null, string signature = null, string greeting = null, bool? isManager = null,
			string timezoneId = null, bool? sendNewTicketTechEmail = null, bool? outOfOffice = null, bool? darkMode = null, bool? isDepartmentManager = null)
		{
			// An unknown user id returns quietly.
			var user = GetUserInfoById(userId);
			if (user == null)
				return;

			// The rename runs first and throws when the name is taken, so it is already saved if
			// the e-mail check below then throws.
			if (!string.IsNullOrWhiteSpace(username) && username != user.Username)
				UpdateUsername(userId, username);

			email = email?.Trim();
			// An address that changes, ignoring case, must not be any other user's main or
			// secondary e-mail in the same instance.
			if (!string.IsNullOrEmpty(email) && !email.Equals(user.Email, StringComparison.OrdinalIgnoreCase)
				&& GetUserInfoByEmail(email, user.InstanceID) is UserInfo other && other.UserID != userId)
				throw new EmailAlreadyTakenException(email);

			var sql = new StringBuilder();
			var p = new DynamicParameters(new { userId });
			// Set adds "Column=@Column" only for a non-null value, so null arguments leave their
			// columns as they are. Values go as parameters, and the column names are the fixed
			// literals below.
			void Set(string column, object value)
			{
				if (value == null) return;
				sql.Append(sql.Length == 0 ? "" : ", ").Append(column).Append("=@").Append(column);
				p.Add(column, value);
			}

			Set("Email", email); Set("FirstName", firstName); Set("LastName", lastName); Set("Notes", notes); Set("Phone", phone);
			Set("Location", location); Set("Lang", lang); Set("SendEmail", enableEmail); Set("Disabled", disabled); Set("Signature", signature);
			Set("Greeting", greeting); Set("IsManager", isManager); Set("TimezoneID", timezoneId); Set("SendNewTicketTechEmail", sendNewTicketTechEmail);
			Set("OutOfOffice", outOfOffice); Set("DarkMode", darkMode); Set("IsDepartmentManager", isDepartmentManager);
			// 0 means "leave alone" so that null can clear the field: companyId null writes
			// CompanyID=NULL, 5 writes 5, 0 writes nothing. departmentId works the same way.
			if (companyId != 0)
			{
				sql.Append(sql.Length == 0 ? "" : ", ").Append("CompanyID=@CompanyID");
				p.Add("CompanyID", companyId);
			}
			if (departmentId != 0)
			{
				sql.Append(sql.Length == 0 ? "" : ", ").Append("DepartmentID=@DepartmentID");
				p.Add("DepartmentID", departmentId);
			}

			// No UPDATE runs when nothing was set, but the cache reset below still runs.
			if (sql.Length > 0)
				using (var cn = DBUtils.GetNewOpenConnection())
					cn.Execute("UPDATE hdUsers SET " + sql + " WHERE UserID=@userId", p);

			ResetUserInfoCacheForUserId(userId);
		}

		public static void UpdateUsername(int userId, string username)
		{
			var user = GetUserInfoById(userId);
			// A match on the user itself is no conflict, so saving the user's own current name
			// passes.
			var existing = GetUserIDByUsername(username, user.InstanceID);
			if (existing != 0 && existing != userId)
				throw new ArgumentException("Username " + username + " already exists");

			ResetUserInfoCacheForUserId(userId);
			using var cn = DBUtils.GetNewOpenConnection();
			// The name is stored trimmed.
			cn.Execute("UPDATE hdUsers SET Username=@username WHERE UserID=@userId", new { userId, username = username.Trim() });
		}

		/// <summary>
		/// Stores the password hashed as CryptoUtils.PBKDF2Hash does. Unless ignoreLenCheck the instance's password policy must
		/// pass (false is returned otherwise). generateMd5 marks a change by the user: it stamps LastPasswordChange, which signs
		/// the user out of the other sessions (LoginUtils.PasswordChangedSinceLastLogin); a silent re-hash of an old MD5 hash does not.
		/// </summary>
		public static bool UpdatePassword(int userId, int instanceId, string password, bool ignoreLenCheck, bool generateMd5)
		{
			// An empty password is refused even with ignoreLenCheck.
			if (string.IsNullOrEmpty(password) || (!ignoreLenCheck && !PasswordPolicy.GetPolicy(instanceId).Validate(password)))
				return false;

			// Only with generateMd5 is LastPasswordChange stamped; the hash is always stored in
			// PBKDF2 form.
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET Password=@hash" + (generateMd5 ? ", LastPasswordChange=getutcdate()" : "") + " WHERE UserID=@userId AND InstanceID=@instanceId",
					new { userId, instanceId, hash = CryptoUtils.PBKDF2Hash(password) });
			ResetUserInfoCacheForUserId(userId);
			return true;
		}

		public static void UpdateUserCompanyByCompanyName(int instanceId, int userId, string companyName)
		{
			// A blank company name changes nothing; otherwise the company is found by exact name
			// or created, then set on the user.
			if (!string.IsNullOrWhiteSpace(companyName))
				UpdateUser(userId, companyId: GetOrCreateCompanyByName(instanceId, companyName));
		}

		public static void Enable(int userId, int instanceId) => SetDisabled(userId, instanceId, false);

		public static void Disable(int userId, int instanceId) => SetDisabled(userId, instanceId, true);

		private static void SetDisabled(int userId, int instanceId, bool disabled)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET Disabled=@disabled WHERE UserID=@userId AND InstanceID=@instanceId", new { userId, instanceId, disabled });
			ResetUserInfoCacheForUserId(userId);
			// Besides the user's cache entry, the instance's cached plan information is dropped.
			Instance.PlanInfo.InvalidateCache(instanceId);
		}

		/// <summary>
		/// Deletes the user with the tickets the user submitted and everything that points at the user.
		/// </summary>
		public static async Task DeleteUserAsync(int userId, int instanceId)
		{
			// An unknown user, or one of another instance, leaves everything as it is.
			if (!UserExists(userId, instanceId))
				return;

			// The name is read before the delete for the audit log entry.
			var userName = GetUserNameById(userId);
			ResetUserInfoCacheForUserId(userId);

			await using var cn = DBUtils.GetNewOpenConnection();
			// The user's own tickets are deleted one by one through TicketUtils.DeleteTicketAsync;
			// the id list is read out in full first.
			foreach (var ticketId in cn.Query<int>("SELECT IssueID FROM hdIssues WHERE UserID=@userId AND InstanceID=@instanceId", new { userId, instanceId }).AsList())
				await TicketUtils.DeleteTicketAsync(ticketId, true, true);

			// References elsewhere go next: assignments and comment authors become NULL, so those
			// tickets and comments stay, while subscriptions, permissions, asset links, custom
			// values, secondary e-mails, avatar, saved filters and logon history are deleted. The
			// user row goes last, all in one batch with a 300-second timeout.
			await cn.ExecuteAsync(@"UPDATE hdIssues SET AssignedToUserID=NULL WHERE AssignedToUserID=@userId;
				UPDATE hdComments SET UserID=NULL WHERE UserID=@userId;
				DELETE FROM hdIssueSubscribers WHERE UserID=@userId;
				DELETE FROM hdCategoryPermissions WHERE UserID=@userId;
				DELETE FROM hdCategorySubmitPermissions WHERE UserID=@userId;
				DELETE FROM hdAssetUsers WHERE UserID=@userId;
				DELETE FROM hdCustomFieldValuesForUsers WHERE UserID=@userId;
				DELETE FROM SecondaryEmails WHERE UserID=@userId;
				DELETE FROM UserAvatars WHERE UserID=@userId;
				DELETE FROM UserSavedFilters WHERE UserID=@userId;
				DELETE FROM hdUserLogonHistory WHERE UserID=@userId;
				DELETE FROM hdUsers WHERE UserID=@userId AND InstanceID=@instanceId", new { userId, instanceId }, commandTimeout: 300);

			Instance.PlanInfo.InvalidateCache(instanceId);
			AuditLog.Log("deleted user " + userName, instanceId);
		}

		/// <summary>
		/// Moves everything of fromUserId (tickets, comments, subscriptions, assets, e-mail) to toUserId and deletes fromUserId.
		/// </summary>
		public static async Task MergeUsers(int toUserId, int fromUserId)
		{
			var from = GetUserInfoById(fromUserId);
			var to = GetUserInfoById(toUserId);
			// Nothing happens for a missing user, for users of different instances, or for the
			// same id twice.
			if (from == null || to == null || from.InstanceID != to.InstanceID || fromUserId == toUserId)
				return;

			// Tickets, assignments and comments move to toUserId. Subscriptions and asset links
			// that toUserId already holds are skipped, and the ones left behind go with fromUserId
			// in DeleteUserAsync. fromUserId's main e-mail becomes a secondary one of toUserId
			// unless it is empty, equal to toUserId's own or already there; fromUserId's secondary
			// e-mails are deleted.
			await using (var cn = DBUtils.GetNewOpenConnection())
				await cn.ExecuteAsync(@"UPDATE hdIssues SET UserID=@toUserId WHERE UserID=@fromUserId;
					UPDATE hdIssues SET AssignedToUserID=@toUserId WHERE AssignedToUserID=@fromUserId;
					UPDATE hdComments SET UserID=@toUserId WHERE UserID=@fromUserId;
					UPDATE hdIssueSubscribers SET UserID=@toUserId WHERE UserID=@fromUserId
						AND IssueID NOT IN (SELECT IssueID FROM hdIssueSubscribers WHERE UserID=@toUserId);
					UPDATE hdAssetUsers SET UserID=@toUserId WHERE UserID=@fromUserId
						AND ItemID NOT IN (SELECT ItemID FROM hdAssetUsers WHERE UserID=@toUserId);
					DELETE FROM SecondaryEmails WHERE UserID=@fromUserId;
					INSERT INTO SecondaryEmails (UserID, Email) SELECT @toUserId, @email WHERE @email<>'' AND @email<>@toEmail
						AND NOT EXISTS (SELECT * FROM SecondaryEmails WHERE UserID=@toUserId AND Email=@email)",
					new { toUserId, fromUserId, email = from.Email ?? "", toEmail = to.Email ?? "" }, commandTimeout: 300);

			AuditLog.Log("merged user " + from.Username + " into " + to.Username, to.InstanceID);
			// Runs after the moves, so DeleteUserAsync finds none of fromUserId's tickets left to
			// delete.
			await DeleteUserAsync(fromUserId, from.InstanceID);
		}

		/// <summary>
		/// A free login name made of the e-mail's (or name's) text, with a number added while it is taken.
		/// </summary>
		public static string FindAvailableUsername(string emailOrName, int instanceId)
		{
			var name = emailOrName.Trim();
			var candidate = name;
			// Tries name, name1, name2 and so on, one look-up per try: with "ann" and "ann1"
			// taken, "ann2" comes back.
			for (int i = 1; GetUserIDByUsername(candidate, instanceId) != 0; i++)
				candidate = name + i;
			return candidate;
		}

		#endregion

		#region secondary e-mails, e-mail notifications, welcome and verification e-mails

		public static List<string> GetSecondaryEmails(int userId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.Query<string>("SELECT Email FROM SecondaryEmails WHERE UserID=@userId ORDER BY Email", new { userId }).AsList();
		}

		/// <summary>
		/// Replaces the user's secondary e-mails with the list from the profile form ("email|x,email2|x"). An address that is
		/// another user's e-mail is skipped.
		/// </summary>
		public static void SetSecondaryEmailString(int userId, string secondaryEmails, int instanceId)
		{
			var emails = (secondaryEmails ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(e => e.Split('|')[0].Trim()).Where(e => e.IsValidEmail()).Distinct(StringComparer.OrdinalIgnoreCase)
				.Where(e => GetUserInfoByEmail(e, instanceId) is not UserInfo u || u.UserID == userId).ToList();

			using var cn = DBUtils.GetNewOpenConnection();
			// Delete then insert replaces the whole list, so an empty string leaves the user with
			// none; Dapper runs the insert once per address.
			cn.Execute("DELETE FROM SecondaryEmails WHERE UserID=@userId", new { userId });
			cn.Execute("INSERT INTO SecondaryEmails (UserID, Email) VALUES (@userId, @email)", emails.Select(email => new { userId, email }));
		}

		/// <summary>
		/// The address bounced: no more notifications to it, and the reason goes into the audit log.
		/// </summary>
		public static void DisableEmailNotifications(string email, int instanceId, string reason)
		{
			var user = GetUserInfoByEmail(email, instanceId);
			// An unknown address, or one already turned off, changes nothing and writes no audit
			// entry.
			if (user == null || !user.SendEmail)
				return;
			UpdateUser(user.UserID, enableEmail: false);
			AuditLog.Log("disabled email notifications for " + email + " (" + reason + ")", instanceId, 0);
		}

		public static Task SendWelcomeEmail(int userId)
		{
			var user = GetUserInfoById(userId);
			if (user == null || string.IsNullOrEmpty(user.Email))
				return Task.CompletedTask;

			var templates = Settings.Get(user.InstanceID).EmailTemplates;
			var url = VariousUtils.GetApplicationURL(user.InstanceID);
			// #username# and #URL# in the instance's template body are replaced; the subject is
			// used as it is.
			var body = templates.WelcomeEmailBody.Replace("#username#", user.Username).Replace("#URL#", url);
			return SendMail.SendAsync(new[] { user.Email }, templates.WelcomeEmailSubj, body, user.InstanceID);
		}

		private static Task SendVerifyEmail(int userId)
		{
			var user = GetUserInfoById(userId);
			// The link carries the user id and the hash for the current UTC hour as "date".
			var url = VariousUtils.GetApplicationURL(user.InstanceID) + "User/VerifyEmail?id=" + userId + "&date=" + GenerateVerifyEmailHash(user, DateTime.UtcNow);
			return SendMail.SendAsync(new[] { user.Email }, "Please verify your email", $"Please verify your email: <a href='{url}'>{url}</a>", user.InstanceID);
		}

		/// <summary>
		/// 32 hex characters, valid for the hour of the given UTC date.
		/// </summary>
		public static string GenerateVerifyEmailHash(UserInfo user, DateTime date)
		{
			// The date is cut to yyyyMMddHH, so all times in one UTC hour give the same hash:
			// 10:05 and 10:59 match, 11:00 does not. A change of e-mail or of the shared secret
			// changes the hash too.
			return CryptoUtils.MD5Hash(user.UserID + user.Email + Settings.Get(user.InstanceID).AutoLoginSharedSecret + date.ToString("yyyyMMddHH"));
		}

		#endregion

		#region sessions and push

		public static void SavePushToken(int userId, string token)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("UPDATE hdUsers SET PushToken=@token WHERE UserID=@userId", new { userId, token });
		}

		public static void SaveLastLogoutDate(int userId)
		{
			// User id 0 (no user) is ignored.
			if (userId == 0)
				return;
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("UPDATE hdUsers SET LastLogoutDate=getutcdate() WHERE UserID=@userId", new { userId });
		}

		public static void LogLogon(int userId, int instanceId, string ipAddress)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("INSERT INTO hdUserLogonHistory (UserID, InstanceID, LogonDate, IPAddress) VALUES (@userId, @instanceId, getutcdate(), @ipAddress)",
				new { userId, instanceId, ipAddress });
		}

		#endregion

		#region two-factor authentication (TOTP)

		/// <summary>
		/// The user's TOTP key comes from the login name and the instance's shared secret, so changing either resets the set-up.
		/// </summary>
		private static byte[] GetTwoFactorKey(string username, string sharedSecret) =>
			HMACSHA256.HashData(Encoding.UTF8.GetBytes(sharedSecret ?? ""), Encoding.UTF8.GetBytes(username.ToLowerInvariant())).Take(20).ToArray();

		public static object GetTwoFactorAuthSetupCode(int userId, int instanceId)
		{
			// The user must exist in this instance, since its Username is read with no null check.
			var user = GetUserInfoById(userId, instanceId);
			// Same key derivation as ValidateTwoFactorCode, so the codes of an app set up from
			// this verify there.
			var key = GetTwoFactorKey(user.Username, Settings.Get(instanceId).AutoLoginSharedSecret);
			// Base32 text for manual entry, and an otpauth URI for a QR code labelled with the
			// username and the issuer "Helpdesk".
			return new
			{
				ManualEntryKey = Base32Encoding.ToString(key),
				QrCodeUri = new OtpUri(OtpType.Totp, key, user.Username, "Helpdesk").ToString()
			};
		}

		/// <summary>
		/// The 6-digit code of the current 30-second step, or of the step before or after it.
		/// </summary>
		public static bool ValidateTwoFactorCode(string username, string code, string sharedSecret)
		{
			if (string.IsNullOrEmpty(username) || string.IsNullOrWhiteSpace(code))
				return false;
			// The code is trimmed; the RFC network-delay window accepts the step before or after
			// the current one.
			return new Totp(GetTwoFactorKey(username, sharedSecret)).VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);
		}

		public static void EnableTwoFactorAuth(int userId) => SetTwoFactorAuth(userId, true);

		public static void DisableTwoFactorAuth(int userId) => SetTwoFactorAuth(userId, false);

		private static void SetTwoFactorAuth(int userId, bool enabled)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET TwoFactorAuthEnabled=@enabled WHERE UserID=@userId", new { userId, enabled });
			ResetUserInfoCacheForUserId(userId);
		}

		#endregion

		#region avatars

		/// <summary>
		/// The picture for users without one of their own: their Gravatar, else a generic figure.
		/// </summary>
		public static string GetAvatarUrl(int userId, string email, bool isTech, IUrlHelper url)
		{
			// MD5 of the trimmed, lower-cased e-mail, or of the user id when there is none, as
			// Gravatar addresses pictures. Techs get an identicon, others the "mp" figure, at 80
			// pixels.
			var hash = CryptoUtils.MD5Hash((email ?? userId.ToString()).Trim().ToLowerInvariant()).ToLowerInvariant();
			return "https://www.gravatar.com/avatar/" + hash + "?s=80&d=" + (isTech ? "identicon" : "mp");
		}

		public static Microsoft.AspNetCore.Html.HtmlString GetAvatarImgTag(IUrlHelper url, int userId, string email, bool isTech)
		{
			// Points at the File/UserAvatar action with the escaped e-mail, and the tech flag only
			// when set.
			var src = url.Content("~/File/UserAvatar/" + userId) + "?email=" + Uri.EscapeDataString(email ?? "") + (isTech ? "&isTech=true" : "");
			return new($"<img class='avatar' src='{src}' alt='' />");
		}

		public static AvatarImg GetAvatarImageFromDB(int userId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// No row gives an empty AvatarImg rather than null.
			return DBUtils.Query<AvatarImg>(cn, "SELECT ImageData, ImageUrl FROM UserAvatars WHERE UserID=@userId", new { userId }).FirstOrDefault() ?? new AvatarImg();
		}

		/// <summary>
		/// Either picture data or a picture address; both null removes the avatar.
		/// </summary>
		public static void SaveAvatarImageToDB(int userId, byte[] data, string imageUrl)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Delete then insert keeps at most one avatar row per user.
			cn.Execute("DELETE FROM UserAvatars WHERE UserID=@userId", new { userId });
			if (data != null || imageUrl != null)
				cn.Execute("INSERT INTO UserAvatars (UserID, ImageData, ImageUrl) VALUES (@userId, @data, @imageUrl)", new { userId, data, imageUrl });
		}

		#endregion

		#region Active Directory

		public static async Task UpdateUserFromAd(int userId, string username, int instanceId)
		{
			// The AD look-up runs on a pool thread through Task.Run; with no AD record the user
			// stays as it is.
			var ad = await Task.Run(() => ADUtils.FindUserByUsername(username));
			if (ad != null)
				SaveAdProperties(userId, ad, instanceId);
		}

		/// <summary>
		/// Refreshes every user of the instance whose login is a Windows one ("DOMAIN\user") from Active Directory.
		/// </summary>
		public static async Task SyncFromAd(int instanceId)
		{
			List<(int UserID, string Username)> users;
			using (var cn = DBUtils.GetNewOpenConnection())
				users = cn.Query<(int, string)>("SELECT UserID, Username FROM hdUsers WHERE InstanceID=@instanceId AND Disabled=0 AND Username LIKE '%\\%'",
					new { instanceId }).AsList();

			// Users are refreshed one at a time, each awaiting its own AD look-up.
			foreach (var u in users)
				await UpdateUserFromAd(u.UserID, u.Username, instanceId);
		}

		public static void SetUserAdSid(int userId, string sid)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("UPDATE hdUsers SET AdSid=@sid WHERE UserID=@userId", new { userId, sid });
		}

		private static void SaveAdProperties(int userId, ADUtils.AdUser ad, int instanceId)
		{
			try
			{
				// An empty AD e-mail passes null, so the stored e-mail stays; a missing department
				// becomes 0, left as it is. If the e-mail is taken, EmailAlreadyTakenException
				// skips this whole update, names and phone too, but the steps below still run.
				UpdateUser(userId, null, string.IsNullOrEmpty(ad.Email) ? null : ad.Email, ad.FirstName, ad.LastName, phone: ad.Phone,
					departmentId: GetOrCreateDepartmentByName(instanceId, ad.Department) ?? 0);
			}
			catch (EmailAlreadyTakenException) { }

			// The company is found by name or created; the SID and thumbnail are written only when
			// AD has them, and the thumbnail replaces any stored avatar.
			UpdateUserCompanyByCompanyName(instanceId, userId, ad.Company);
			if (ad.Sid != null)
				SetUserAdSid(userId, ad.Sid);
			if (ad.Thumbnail != null)
				SaveAvatarImageToDB(userId, ad.Thumbnail, null);
		}

		#endregion

		#region user look-up integration

		/// <summary>
		/// What the admin's user look-up address answers for the e-mail (HTML shown to techs); empty when the look-up is off.
		/// </summary>
		public static async Task<string> GetLookupData(string email, int instanceId)
		{
			var integration = Settings.Get(instanceId).Integration;
			// Look-up off, no URL or no e-mail: an empty string and no request.
			if (!integration.UserLookupEnabled || string.IsNullOrWhiteSpace(integration.UserLookupURL) || string.IsNullOrWhiteSpace(email))
				return "";

			var url = integration.UserLookupURL;
			// The escaped e-mail is added with "&" when the URL already has a query and with "?"
			// when it has none.
			var msg = new HttpMessage { RequestUri = new Uri(url + (url.Contains('?') ? "&" : "?") + "email=" + Uri.EscapeDataString(email)) };
			if (integration.UserLookupBasicAuthEnabled)
				msg.BasicAuthorization = (integration.UserLookupUsername, integration.UserLookupPassword);
			// A null response becomes an empty string.
			return await JitbitHttpClient.SendAsync(msg) ?? "";
		}

		#endregion

		#region companies

		public static int CreateCompany(int instanceId, string name, string emailDomains = null)
		{
			int companyId;
			using (var cn = DBUtils.GetNewOpenConnection())
				companyId = cn.ExecuteScalar<int>("INSERT INTO hdCompanies (Name, InstanceID) VALUES (@name, @instanceId); SELECT CAST(SCOPE_IDENTITY() AS int)",
					new { name = name.Trim(), instanceId });
			if (!string.IsNullOrWhiteSpace(emailDomains))
				UpdateCompanyEmailDomains(companyId, emailDomains, instanceId);
			return companyId;
		}

		public static void UpdateCompany(int companyId, string name, string notes)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("UPDATE hdCompanies SET Name=@name, Notes=@notes WHERE CompanyID=@companyId", new { companyId, name = name?.Trim(), notes });
		}

		public static void DeleteCompany(int companyId, int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// A company of another instance leaves everything as it is. Users and assets stay with
			// no company, while its domains, submit permissions and custom values are deleted with
			// it.
			if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM hdCompanies WHERE CompanyID=@companyId AND InstanceID=@instanceId", new { companyId, instanceId }) == 0)
				return;
			cn.Execute(@"UPDATE hdUsers SET CompanyID=NULL WHERE CompanyID=@companyId;
				UPDATE hdAssets SET CompanyID=NULL WHERE CompanyID=@companyId;
				DELETE FROM CompanyDomains WHERE CompanyID=@companyId;
				DELETE FROM hdCategorySubmitPermissionsByCompany WHERE CompanyID=@companyId;
				DELETE FROM hdCustomFieldValuesForCompanies WHERE CompanyID=@companyId;
				DELETE FROM hdCompanies WHERE CompanyID=@companyId", new { companyId });
		}

		public static void DeleteEmptyCompanies(int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// A company with neither users nor assets is removed through DeleteCompany.
			foreach (var companyId in cn.Query<int>(@"SELECT CompanyID FROM hdCompanies WHERE InstanceID=@instanceId
				AND NOT EXISTS (SELECT * FROM hdUsers WHERE hdUsers.CompanyID=hdCompanies.CompanyID)
				AND NOT EXISTS (SELECT * FROM hdAssets WHERE hdAssets.CompanyID=hdCompanies.CompanyID)", new { instanceId }).AsList())
				DeleteCompany(companyId, instanceId);
		}

		public static CompanyInfo GetCompanyInfoById(int companyId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return DBUtils.Query<CompanyInfo>(cn, "SELECT * FROM hdCompanies WHERE CompanyID=@companyId", new { companyId }).FirstOrDefault();
		}

		public static string GetCompanyNameById(int companyId, int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.ExecuteScalar<string>("SELECT Name FROM hdCompanies WHERE CompanyID=@companyId AND InstanceID=@instanceId", new { companyId, instanceId });
		}

		public static List<CompanyInfo> GetCompaniesAutoComplete(string q, int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Substring match on the name, first 20 in name order.
			return DBUtils.Query<CompanyInfo>(cn, "SELECT TOP 20 * FROM hdCompanies WHERE InstanceID=@instanceId AND Name LIKE @q ORDER BY Name",
				new { instanceId, q = "%" + q + "%" });
		}

		/// <summary>
		/// Null for an empty name.
		/// </summary>
		public static int? GetOrCreateCompanyByName(int instanceId, string name, string emailDomains = null)
		{
			if (string.IsNullOrWhiteSpace(name))
				return null;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Exact match on the trimmed name, the first row winning. emailDomains applies
				// only to a company created here, not to an existing one.
				var id = cn.ExecuteScalar<int?>("SELECT TOP 1 CompanyID FROM hdCompanies WHERE InstanceID=@instanceId AND Name=@name", new { instanceId, name = name.Trim() });
				if (id.HasValue)
					return id.Value;
			}
			return CreateCompany(instanceId, name, emailDomains);
		}

		/// <summary>
		/// Replaces the company's e-mail domains with the given list (separated by ";", "," or new lines).
		/// </summary>
		public static void UpdateCompanyEmailDomains(int companyId, string emailDomains, int instanceId)
		{
			// Entries are trimmed, stripped of a leading "@" and lower-cased, then de-duplicated:
			// "@Acme.test; acme.test" gives one "acme.test".
			var domains = (emailDomains ?? "").Split(new[] { ";", ",", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(d => d.TrimStart('@').ToLowerInvariant()).Distinct().ToList();

			using var cn = DBUtils.GetNewOpenConnection();
			// The join with hdCompanies keeps both the delete and the insert to a company of this
			// instance, so the id of another instance's company changes nothing.
			cn.Execute("DELETE CompanyDomains FROM CompanyDomains JOIN hdCompanies ON hdCompanies.CompanyID=CompanyDomains.CompanyID WHERE CompanyDomains.CompanyID=@companyId AND hdCompanies.InstanceID=@instanceId",
				new { companyId, instanceId });
			cn.Execute("INSERT INTO CompanyDomains (CompanyID, Domain) SELECT CompanyID, @domain FROM hdCompanies WHERE CompanyID=@companyId AND InstanceID=@instanceId",
				domains.Select(domain => new { companyId, instanceId, domain }));
		}

		private static int? GetCompanyIdByEmailDomain(string domain, int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// Matches the domain exactly against CompanyDomains of this instance's companies; null
			// when none has it.
			return cn.ExecuteScalar<int?>(@"SELECT TOP 1 hdCompanies.CompanyID FROM CompanyDomains JOIN hdCompanies ON hdCompanies.CompanyID=CompanyDomains.CompanyID
				WHERE hdCompanies.InstanceID=@instanceId AND CompanyDomains.Domain=@domain", new { instanceId, domain });
		}

		#endregion

		#region departments

		public static List<DepartmentInfo> GetAllDepartments(int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.Query<DepartmentInfo>("SELECT DepartmentID, Name FROM Departments WHERE InstanceID=@instanceId ORDER BY Name", new { instanceId }).AsList();
		}

		public static string GetDepartmentNameById(int departmentId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.ExecuteScalar<string>("SELECT Name FROM Departments WHERE DepartmentID=@departmentId", new { departmentId });
		}

		public static void UpdateDepartment(int departmentId, string name)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			cn.Execute("UPDATE Departments SET Name=@name WHERE DepartmentID=@departmentId", new { departmentId, name = name?.Trim() });
		}

		public static void DeleteDepartment(int departmentId, int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// A department of another instance leaves everything as it is.
			if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Departments WHERE DepartmentID=@departmentId AND InstanceID=@instanceId", new { departmentId, instanceId }) == 0)
				return;
			// Users of the department stay, with no department.
			cn.Execute(@"UPDATE hdUsers SET DepartmentID=NULL WHERE DepartmentID=@departmentId;
				DELETE FROM Departments WHERE DepartmentID=@departmentId", new { departmentId });
		}

		public static void DeleteEmptyDepartments(int instanceId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// One statement removes every department of the instance that has no users.
			cn.Execute("DELETE FROM Departments WHERE InstanceID=@instanceId AND NOT EXISTS (SELECT * FROM hdUsers WHERE hdUsers.DepartmentID=Departments.DepartmentID)",
				new { instanceId });
		}

		/// <summary>
		/// Null for an empty name.
		/// </summary>
		public static int? GetOrCreateDepartmentByName(int instanceId, string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				return null;

			using var cn = DBUtils.GetNewOpenConnection();
			// Both steps use one connection: look-up by trimmed name, then an insert only when
			// none is found, so " Sales " finds "Sales".
			return cn.ExecuteScalar<int?>("SELECT TOP 1 DepartmentID FROM Departments WHERE InstanceID=@instanceId AND Name=@name", new { instanceId, name = name.Trim() })
				?? cn.ExecuteScalar<int>("INSERT INTO Departments (Name, InstanceID) VALUES (@name, @instanceId); SELECT CAST(SCOPE_IDENTITY() AS int)",
					new { instanceId, name = name.Trim() });
		}

		#endregion
	}
}
