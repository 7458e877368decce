/*
 * View and form models for a help desk's users, companies, departments and tickets, each loading
 * its own data from the database in a constructor or static factory. Login looks up an enabled
 * user in one instance by username, then by email, and accepts a PBKDF2 hash or a 32-character MD5
 * hash, rewriting the stored password after an MD5 match. The lost-password flow builds an
 * auto-login link whose return URL carries a SHA-256 hash of email, shared secret and current UTC
 * day and month. The ticket edit factory reuses the ticket view factory, then copies the result
 * into its own type.
 */
namespace HelpDesk.Models;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using Dapper;

using HelpDesk.BusinessLayer;
using HelpDesk.Resources;

using Jitbit.Utils;

using Microsoft.AspNetCore.Mvc;

/// <summary>
/// Form input for creating a user; only Username and Email are required, and StringLength lets a
/// null Password pass while a given one must be 6 to 100 characters.
/// </summary>
public class NewUserModel
{
	[Required]
	public string Username { get; set; }

	[Required]
	public string Email { get; set; }

	[DataType(DataType.Password)]
	[StringLength(100, ErrorMessageResourceType = typeof(LangStrings), ErrorMessageResourceName = nameof(LangStrings.The__0__must_be_at_least__2__characters_long_), MinimumLength = 6)]
	public string Password { get; set; }

	public string FirstName { get; set; }

	public string LastName { get; set; }

	public bool SendWelcomeEmail { get; set; }

	public int? CompanyId { get; set; }

	public int? DepartmentID { get; set; }

	/// <summary>
	/// The welcome email is on by default and stays on unless the bound input sets it to false.
	/// </summary>
	public NewUserModel() => this.SendWelcomeEmail = true;
}

public class LoginUserModel
{
	[Required]
	public string Username { get; set; }

	[Required]
	[DataType(DataType.Password)]
	public string Password { get; set; }

	/// <summary>
	/// Returns true with user set to the matched row when the credentials check out; on any failure
	/// returns false, though user may still hold the matched row after a wrong password.
	/// </summary>
	public bool ValidateLogin(int instanceId, out UserInfo user)
	{
		user = null;
		// Blank username or password fails before any database call, leaving user null.
		if (string.IsNullOrWhiteSpace(this.Username) || string.IsNullOrWhiteSpace(this.Password))
			return false;
		List<UserInfo> users;
		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// Disabled users are excluded; DbString with IsAnsi sends the name as a non-Unicode
			// string parameter.
			users = DBUtils.Query<UserInfo>(conn, @"SELECT * FROM hdUsers WITH(NOLOCK) WHERE UserName=@UserName AND InstanceID=@InstanceID and Disabled=0",
				new Params
				{
					["UserName"] = new DbString { Value = this.Username, IsAnsi = true },
					["InstanceID"] = instanceId
				});
			// The same text is retried against Email, so either the username or the email address
			// can be typed as the login name.
			if (users.Count == 0)
			{
				users = DBUtils.Query<UserInfo>(conn, @"SELECT * FROM hdUsers WITH(NOLOCK) WHERE Email=@UserName AND InstanceID=@InstanceID and Disabled=0",
					new Params
					{
						["UserName"] = new DbString { Value = this.Username, IsAnsi = true },
						["InstanceID"] = instanceId
					});
			}
		}

		if (users.Count != 0)
		{
			// When several rows match, only the first is checked.
			user = users[0];
			// The comparison ignores case, so hex hashes stored in upper or lower case both match.
			if (!string.Equals(user.Password, CryptoUtils.PBKDF2Hash(this.Password), StringComparison.OrdinalIgnoreCase))
			{
				// A stored value that fails the PBKDF2 check is accepted only if it is 32
				// characters long and equals the MD5 hash of the input.
				if (user.Password.Length != 32)
					return false;
				else if (!string.Equals(user.Password, CryptoUtils.MD5Hash(this.Password), StringComparison.OrdinalIgnoreCase))
					return false;
			}

			// Any successful login with a 32-character stored value rewrites the password through
			// UpdatePassword, skipping the length check and asking for no MD5 copy.
			if (user.Password.Length == 32)
				UserUtils.UpdatePassword(user.UserID, instanceId, this.Password, ignoreLenCheck: true, generateMd5: false);

			return true;
		}

		return false;
	}
}

public class LostPasswordModel
{
	[Required]
	[EmailAddress]
	public string Email { get; set; }

	/// <summary>
	/// Null until InitUserDetails finds a user; SendAutoLoginLink dereferences it, so
	/// InitUserDetails must run first and its result be checked.
	/// </summary>
	public UserInfo UserDetails { get; private set; }

	public void InitUserDetails(int instanceId)
	{
		// An empty email leaves UserDetails as it was.
		if (!string.IsNullOrEmpty(this.Email))
			this.UserDetails = UserUtils.GetUserInfoByEmail(this.Email, instanceId);
	}

	public Task SendAutoLoginLink(IUrlHelper urlHelper)
	{
		var siteUrl = VariousUtils.GetApplicationURL(this.UserDetails.InstanceID);

		var partOfUrl = urlHelper.Content("~/User/Profile?psw=1&resetHash=" + GeneratePswResetHash(this.Email.ToLower(), this.UserDetails.InstanceID));
		// Escaping keeps the reset URL's own ? and & inside the ReturnUrl value instead of
		// splitting the outer auto-login query string.
		var returnUrl = Uri.EscapeDataString(partOfUrl);

		var autoLoginUrl = VariousUtils.GetAutoLoginUrl(siteUrl, this.UserDetails.Username, this.UserDetails.Email, this.UserDetails.InstanceID) + "&ReturnUrl=" + returnUrl;
		// The same URL is used as both the link target and its visible text, appended after the
		// localized body.
		var htmlBody = LangStrings.LostPswBody + $" <a href='{autoLoginUrl}'>{autoLoginUrl}</a>";
		return SendMail.SendAsync(new[] { this.Email }, LangStrings.LostPswSubj, htmlBody, this.UserDetails.InstanceID);
	}

	/// <summary>
	/// The hash depends only on the lowercased email, the instance's shared secret and the UTC day
	/// and month, so a verifier can recompute it the same UTC day; for example on 5 March the
	/// suffix appended is "0503", day first.
	/// </summary>
	public static string GeneratePswResetHash(string email, int instanceId)
	{
		var input = email.ToLower() + Settings.Get(instanceId).AutoLoginSharedSecret + DateTime.UtcNow.Day.ToString("00") + DateTime.UtcNow.Month.ToString("00");
		// Convert.ToHexString yields uppercase, so the 64-character result is lowercased.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
	}
}

/// <summary>
/// Re-declares Username to add [Required] while still storing it in the base UserInfo; Email is
/// re-declared the same way without attributes.
/// </summary>
public class EditUserModel : UserInfo
{
	[Required]
	public new string Username { get => base.Username; set => base.Username = value; }

	public new string Email { get => base.Email; set => base.Email = value; }

	public IEnumerable<TicketCategory> AllowedCategories { get; private set; }

	/// <summary>
	/// Settable so posted category selections can bind; the category and section lists beside it
	/// are filled only by CreateModel.
	/// </summary>
	public IEnumerable<int> AllowedCategoryIDs { get; set; }

	public IEnumerable<TicketCategory> DeniedCategories { get; private set; }

	public IEnumerable<object> AllowedSections { get; private set; }

	public IEnumerable<object> DeniedSections { get; private set; }

	public IEnumerable<TicketCustomField> Fields { get; private set; }

	public string SecondaryEmails { get; set; }

	public bool SendNewTicketTechEmail { get; set; }

	/// <summary>
	/// Returns null when the mapped user is null, otherwise a model filled with permissions,
	/// sections, secondary emails and custom fields.
	/// </summary>
	public static EditUserModel CreateModel(int userId, int instanceId)
	{
		EditUserModel model = PropMapper.From(UserUtils.GetUserInfoById(userId, instanceId));
		if (model == null)
			return null;

		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// Read separately, filtered by UserID only.
			model.SendNewTicketTechEmail = conn.ExecuteScalar<bool>("SELECT SendNewTicketTechEmail FROM hdUsers WHERE UserID=@userId", new { userId });

			// Allowed categories are those with a permission row for the user; the LEFT JOIN keeps
			// categories without a section, whose Section comes back null.
			model.AllowedCategories = DBUtils.Query<TicketCategory>(conn, @"SELECT hdCategoryPermissions.CategoryID, hdCategories.Name, hdSections.Name as Section, hdCategories.SectionID
					FROM hdCategoryPermissions
					INNER JOIN hdCategories ON hdCategoryPermissions.CategoryID = hdCategories.CategoryID
					LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
					WHERE UserID=@userId ORDER BY hdSections.Name, hdCategories.Name", new { userId });

			// Denied categories are the instance's categories with no permission row for this
			// user, in the same section-then-name order.
			model.DeniedCategories = DBUtils.Query<TicketCategory>(conn, @"SELECT hdCategories.CategoryID, hdCategories.Name, hdSections.Name as Section, hdCategories.SectionID
					FROM hdCategories
					LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
					WHERE hdCategories.InstanceID=@InstanceID
					AND CategoryID NOT IN
					(SELECT CategoryID FROM hdCategoryPermissions
					WHERE UserID = @userId) ORDER BY hdSections.Name, hdCategories.Name", new { userId, instanceId });
		}

		// A deferred projection over AllowedCategories, evaluated when enumerated.
		model.AllowedCategoryIDs = model.AllowedCategories.Select(c => c.CategoryID);

		// Groups by SectionID and takes the section name from each group's first category; GroupBy
		// keeps first-occurrence order, so the name ordering from the query carries over. For
		// example, two categories in section 3 and one with no section give two groups.
		model.AllowedSections = model.AllowedCategories.GroupBy(c => c.SectionID).Select(grp =>
					new { SectionID = grp.First().SectionID, Section = grp.First().Section, Cats = grp.ToArray() });

		model.DeniedSections = model.DeniedCategories.GroupBy(c => c.SectionID).Select(grp =>
					new { SectionID = grp.First().SectionID, Section = grp.First().Section, Cats = grp.ToArray() });

		// Each secondary email gets a "|0" suffix and they are comma-joined, e.g. two addresses a
		// and b become "a|0,b|0"; none gives an empty string.
		model.SecondaryEmails = UserUtils.GetSecondaryEmails(userId).Select(e => $"{e}|0").StringJoin(',');
		model.Fields = CustomFields.GetFieldValuesForObject(userId, returnUnsetFields: false, instanceId: instanceId, usageType: CustomFieldUsageType.User);
		// Tech status is derived rather than read: administrators, or anyone with at least one
		// allowed category.
		model.IsTech = model.IsAdministrator || model.AllowedCategories.Any();

		return model;
	}

	public void SaveToDb()
	{
		// The admin flag is written first, and the trial check below reads the same flag.
		UserUtils.SetIsAdministrator(this.UserID, this.IsAdministrator);

		// In a trial instance a non-admin's Email is cleared to null before the update.
		if (Instance.IsTrial(this.InstanceID) && !this.IsAdministrator)
			this.Email = null;

		// Null text fields become empty strings; arguments are positional, so their order must
		// match UpdateUser's parameter list.
		UserUtils.UpdateUser(this.UserID, this.Username, this.Email, this.FirstName ?? "", this.LastName ?? "", this.Notes ?? "", this.Phone ?? "",
			this.Location ?? "", this.Lang, this.SendEmail, this.CompanyId, this.DepartmentID, null, this.Signature ?? "",
			this.Greeting ?? "", this.IsManager, this.TimezoneID, this.SendNewTicketTechEmail, this.OutOfOffice, this.DarkMode, this.IsDepartmentManager);

		// Secondary emails are written after the main update, from the comma-joined string format
		// CreateModel produces.
		UserUtils.SetSecondaryEmailString(this.UserID, this.SecondaryEmails, this.InstanceID);
	}

	/// <summary>
	/// Passes null for notes, manager and department-manager flags, and leaves the admin flag and
	/// secondary emails untouched.
	/// </summary>
	public void SaveToDbExceptAdminFields()
	{
		UserUtils.UpdateUser(this.UserID, this.Username, this.Email, this.FirstName ?? "", this.LastName ?? "", null, this.Phone ?? "",
			 this.Location ?? "", this.Lang, this.SendEmail, this.CompanyId, this.DepartmentID, null, this.Signature ?? "",
			 this.Greeting ?? "", null, this.TimezoneID, this.SendNewTicketTechEmail, this.OutOfOffice, this.DarkMode, null);
	}
}

public class ChangePasswordModel
{
	public int id { get; set; }

	[Required]
	public string Password { get; set; }

	/// <summary>
	/// Validation fails unless the confirmation equals Password.
	/// </summary>
	[Compare("Password")]
	public string PasswordConfirm { get; set; }

	public bool ChangePsw(int instanceId)
	{
		// Unlike the login rehash, this enforces the length check and asks for an MD5 copy;
		// UpdatePassword's result is returned as is.
		return UserUtils.UpdatePassword(this.id, instanceId, this.Password, ignoreLenCheck: false, generateMd5: true);
	}
}

public class ViewCompanyModel
{
	public CompanyInfo CompanyInfo { get; set; }

	public string EmailDomain { get; set; }

	public IEnumerable<UserInfo> Users { get; set; }

	public IEnumerable<object> Tickets { get; set; }

	public bool ShowAllTicketsLink { get; set; }

	public int SubmittedTicketsCount { get; set; }

	public IEnumerable<TicketCustomField> Fields { get; private set; }

	/// <summary>
	/// A companyId of 0 leaves every property unset; a company from another instance leaves
	/// CompanyInfo null, which callers can treat as not found.
	/// </summary>
	public ViewCompanyModel(int companyId, int instanceId)
	{
		if (companyId == 0) return;

		this.CompanyInfo = UserUtils.GetCompanyInfoById(companyId);
		// GetCompanyInfoById takes no instance, so ownership is checked here before anything else
		// loads.
		if (this.CompanyInfo.InstanceID != instanceId)
		{
			this.CompanyInfo = null;
			return;
		}

		using (var conn = DBUtils.GetNewOpenConnection())
		{
			// Multiple domains are joined with "; ", e.g. "a.com; b.com"; none gives an empty
			// string.
			this.EmailDomain = string.Join("; ", DBUtils.Query<string>(conn, @"SELECT Domain FROM CompanyDomains WHERE CompanyID=@companyId", new { companyId }));

			this.Users = DBUtils.Query<UserInfo>(conn, "SELECT UserID, UserName, Email, FirstName, LastName, Disabled from hdUsers WHERE CompanyID = @companyId AND InstanceID = @instanceId ORDER BY Username", new { companyId, instanceId });

			// Counts tickets submitted by the company's users, excluding StatusID -1.
			this.SubmittedTicketsCount = DBUtils.Query<int>(conn, @"SELECT COUNT(*) as SubmittedTicketsCount FROM hdIssues WITH(NOLOCK) JOIN hdUsers on hdUsers.UserID = hdIssues.UserID WHERE hdIssues.InstanceID = @instanceId AND hdUsers.CompanyID = @companyId AND StatusID<>-1",
				new { instanceId, companyId }).Single();
		}

		// company COF fields
		this.Fields = CustomFields.GetFieldValuesForObject(companyId, returnUnsetFields: false, instanceId: instanceId, CustomFieldUsageType.Company);

		var model = new TicketsModel(instanceId, ListMode.ShowAll, null, null, null, null, companyId, null, null, null, null);
		// More than 10 tickets shows the first 10 and the all-tickets link; exactly 10 shows all
		// without the link.
		if (model.Grid.Tickets.Count > 10)
		{
			this.Tickets = model.Grid.Tickets.Take(10);
			this.ShowAllTicketsLink = true;
		}
		else
		{
			this.Tickets = model.Grid.Tickets;
		}
	}
}

public class ViewDepartmentModel
{
	public int DepartmentID { get; set; }

	public string Name { get; set; }

	public IEnumerable<UserInfo> Users { get; set; }

	public IEnumerable<object> Tickets { get; set; }

	public bool ShowAllTicketsLink { get; set; }

	public int SubmittedTicketsCount { get; set; }

	/// <summary>
	/// A departmentId of 0 leaves the model empty; Single throws if the department is not in this
	/// instance.
	/// </summary>
	public ViewDepartmentModel(int departmentId, int instanceId)
	{
		if (departmentId == 0) return;

		this.DepartmentID = departmentId;

		using (var conn = DBUtils.GetNewOpenConnection())
		{
			this.Name = DBUtils.Query<string>(conn, "SELECT Name FROM Departments WHERE DepartmentID = @departmentId AND InstanceID = @instanceId", new { departmentId, instanceId }).Single();
			this.Users = DBUtils.Query<UserInfo>(conn, "SELECT UserID, UserName, Email, FirstName, LastName, Disabled from hdUsers WHERE DepartmentID = @departmentId AND InstanceID = @instanceId ORDER BY Username", new { departmentId, instanceId });

			this.SubmittedTicketsCount = DBUtils.Query<int>(conn, @"SELECT COUNT(*) as SubmittedTicketsCount FROM hdIssues WITH(NOLOCK) JOIN hdUsers on hdUsers.UserID = hdIssues.UserID WHERE hdIssues.InstanceID = @instanceId AND hdUsers.DepartmentID = @departmentId AND StatusID<>-1",
				new { instanceId, departmentId }).Single();
		}

		// Department tickets come through the standard list mode with fromDepartmentId; the same
		// first-10 rule as companies follows.
		var model = new TicketsModel(instanceId, ListMode.Standard, null, null, null, null, null, null, null, null, null, -1, fromDepartmentId: departmentId);
		if (model.Grid.Tickets.Count > 10)
		{
			this.Tickets = model.Grid.Tickets.Take(10);
			this.ShowAllTicketsLink = true;
		}
		else
		{
			this.Tickets = model.Grid.Tickets;
		}
	}
}

[DataContract]
public class ViewTicketModel : TicketBasicInfoWithBody
{
	public bool IsCurrentUserTechInThisCategory { get; set; }

	public bool SubmittedByCurrentUser { get; set; }

	public bool StatusStopTimeSpent { get; set; }

	/// <summary>
	/// Open tickets always allow replies; closed ones only for techs or when the reopen window from
	/// ResolvedDate and instance settings allows it.
	/// </summary>
	public bool IsReplyAllowed()
	{
		return this.StatusID != TicketStatus.Closed || UserUtils.IsCurrentUserTech() || TicketUtils.IsReopenByCustomerAllowed(this.ResolvedDate, Settings.Get(this.InstanceID));
	}

	public List<FileAttachment> Attachments { get; set; } = new List<FileAttachment>();

	/// <summary>
	/// Protected so instances come from CreateModel's query mapping or from derived types.
	/// </summary>
	protected ViewTicketModel()
	{
	}

	public static async Task<ViewTicketModel> CreateModel(int ticketId, int instanceId, bool includeHiddenAttachments = false, bool skipAttachments = false, bool skipTicketBody = false)
	{
		// Ticket 0 returns null without querying.
		if (ticketId == 0) return null;

		ViewTicketModel ticketInfo;

		using (var conn = DBUtils.GetNewConnection())
		{
			// With skipTicketBody the body column is replaced by an empty literal; FirstOrDefault
			// gives null when the ticket is not in this instance.
			ticketInfo = DBUtils.Query<ViewTicketModel>(conn, @"SELECT hdIssues.IssueID as TicketID, hdIssues.UserID, hdIssues.AssignedToUserID,
						hdIssues.IssueDate, hdIssues.Subject, " + (skipTicketBody ? "'' AS Body" : "hdIssues.Body") + @", hdIssues.StatusID, hdIssues.Priority,
						hdIssues.StatusID, hdIssues.CategoryID, hdIssues.DueDate, 
						hdIssues.ResolvedDate, hdIssues.TimeSpentInSeconds, hdIssues.StartDate, hdIssues.StartDate,
						hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.UpdatedForTechView, hdIssues.LastUpdated,
						hdIssues.Origin, InstanceID
					FROM hdIssues WITH(NOLOCK)
					WHERE hdIssues.InstanceID=@InstanceID AND hdIssues.IssueID = @IssueID",
				new
				{
					InstanceID = instanceId,
					IssueID = ticketId
				}).FirstOrDefault();
		}

		if (ticketInfo != null)
		{
			ticketInfo.IsCurrentUserTechInThisCategory = UserUtils.IsCurrentUserAdmin() || TicketCategories.IsTechInCategory(UserUtils.CurrentUserID, ticketInfo.CategoryID);
			ticketInfo.SubmittedByCurrentUser = ticketInfo.UserID == UserUtils.CurrentUserID;
			// An unknown status falls back to In Progress with the localized name.
			var ticketStatus = TicketStatuses.GetStatus(ticketInfo.StatusID, instanceId) ?? new TicketStatus() { StatusID = TicketStatus.InProgress, Name = LangStrings.StatusInProgress };
			ticketInfo.StatusName = ticketStatus.Name;
			ticketInfo.StatusStopTimeSpent = ticketStatus.StopTimeSpent;

			// Returning here also skips EnsureOffloadedTicketBody, so callers that skip
			// attachments must load an offloaded body themselves.
			if (skipAttachments)
				return ticketInfo;

			// Get ticket attachments
			string ownOrPublicAttachDuplFilter = "";
			if (!UserUtils.IsCurrentUserTech())
			{
				// Non-techs see attachments not tied to a tech-only comment, plus files that
				// DuplicateFiles links to a public comment.
				ownOrPublicAttachDuplFilter = @" AND (NOT EXISTS (SELECT CommentID FROM hdComments WHERE CommentID=hdFileAttachments.CommentID AND ForTechsOnly=1)
						OR FileID IN (SELECT FileID FROM DuplicateFiles d JOIN hdComments c ON d.CommentID=c.CommentID WHERE d.FileID=hdFileAttachments.FileID AND c.ForTechsOnly=0) )";
			}
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				ticketInfo.Attachments = DBUtils.Query<FileAttachment>(conn, @"SELECT hdFileAttachments.IssueID, hdFileAttachments.UserID, FileID, FileName, FileSize, hdFileAttachments.CommentID,
							hdFileAttachments.GoogleDriveUrl, hdFileAttachments.InstanceID, hdFileAttachments.HiddenFromTickets
						FROM hdFileAttachments
						WHERE hdFileAttachments.IssueID=@IssueID " + ownOrPublicAttachDuplFilter + @" ORDER BY FileName", new { IssueID = ticketId }).AsList();
			}

			await ticketInfo.EnsureOffloadedTicketBody(ticketInfo.Attachments);

			// remove "hidden attachments" if need be
			for (var i = ticketInfo.Attachments.Count - 1; i >= 0; i--)
			{
				var att = ticketInfo.Attachments[i];
				// Attachments without a comment date take the ticket's date.
				if (!att.CommentDate.HasValue)
					att.CommentDate = ticketInfo.IssueDate;
				if (!includeHiddenAttachments && att.HiddenFromTickets)
					ticketInfo.Attachments.RemoveAt(i);
			}
		}

		return ticketInfo;
	}

	/// <summary>
	/// True only when settings leave the auto timer on and the current user is an admin, the
	/// assignee, or a tech viewing an unassigned ticket.
	/// </summary>
	public bool AutoTimerEnabledGlobally(Settings.InstanceSettings settings)
	{
		if (UserUtils.IsCurrentUserAdmin() || ((UserUtils.CurrentUserID == this.AssignedToUserID) || (this.AssignedToUserID == null && UserUtils.IsCurrentUserTech())))
		{
			return !settings.DisableAutoTimer;
		}
		return false;
	}

	public Task ChangeStatus(int newStatusID)
	{
		// Passes this model as the ticket so the status change can use the already loaded data.
		return TicketUtils.ChangeStatus(this.TicketID, newStatusID, changerUserId: UserUtils.CurrentUserID, ticket: this);
	}
}

public class RelatedTicketsModel
{
	public List<TicketUtils.LinkedTicketDto> RelatedTickets { get; private set; }

	public int TicketId { get; private set; }

	public bool SubTickets { get; private set; }

	/// <summary>
	/// Holds either the linked tickets or the sub-ticket tree of the given ticket, chosen by
	/// subTickets.
	/// </summary>
	public RelatedTicketsModel(TicketDetailsModel currentTicket, bool subTickets = false)
	{
		this.TicketId = currentTicket.TicketID;
		this.SubTickets = subTickets;

		if (!subTickets)
		{
			this.RelatedTickets = TicketUtils.GetLinkedTickets(this.TicketId);
		}
		else
		{
			this.RelatedTickets = TicketUtils.GetSubTicketsTree(currentTicket);
		}
	}
}

public class EditTicketModel : ViewTicketModel
{
	/// <summary>
	/// Overrides Body to add required and 45000-character limits for the edit form.
	/// </summary>
	[Required]
	[MaxLength(45000)]
	public override string Body { get => base.Body; set => base.Body = value; }

	public bool SkipDiffFile { get; set; }

	public static async Task<EditTicketModel> CreateModel(int ticketId, int instanceId)
	{
		// Loads through the view factory with attachments skipped, which also skips its body
		// offload step, so the next line loads the body with no attachment list before PropMapper
		// copies into an EditTicketModel.
		var vtm = await ViewTicketModel.CreateModel(ticketId, instanceId, false, true, false);
		if (vtm == null)
			return null;
		await vtm.EnsureOffloadedTicketBody(null);

		return PropMapper.From(vtm);
	}
}
