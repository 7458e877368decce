using Jitbit.Utils;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace HelpDesk.BusinessLayer
{
	public static class ADUtils
	{
		public static bool IsWindowsAuthentication()
		{
			// This is an exact, case-sensitive comparison with the "Auth" setting.
			return Startup.StaticConfiguration["Auth"] == "Windows";
		}

		internal record AdUser(string UserName, string FirstName, string LastName, string JobTitle, string Email, string Phone,
			string Company, byte[] Thumbnail, string Department, string Sid);

		public static bool GetUserPropertiesFromADByEmail(string email, out string userName, out string firstName, out string lastName,
			out string jobTitle, out string adEmail, out string phone, out string company, out byte[] thumbnail, out string departmentName, out string userSid)
		{
			// Passing no domain searches the domain of the machine.
			var u = FindUser(null, ctx =>
			{
				// The UserPrincipal works as a query-by-example filter with only EmailAddress set.
				// FindOne returns the first match or null.
				using var searcher = new PrincipalSearcher(new UserPrincipal(ctx) { EmailAddress = email });
				return searcher.FindOne();
			});
			// When no user is found, every out value is null and the method returns false.
			userName = u?.UserName; firstName = u?.FirstName; lastName = u?.LastName; jobTitle = u?.JobTitle; adEmail = u?.Email;
			phone = u?.Phone; company = u?.Company; thumbnail = u?.Thumbnail; departmentName = u?.Department; userSid = u?.Sid;
			return u != null;
		}

		/// <summary>
		/// Looks a user up by its "DOMAIN\user" login name, in that domain (or the machine's own when there is none).
		/// </summary>
		internal static AdUser FindUserByUsername(string username)
		{
			var slash = username.IndexOf('\\');
			return FindUser(slash > 0 ? username.Substring(0, slash) : null,
				ctx => UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username.Substring(slash + 1)));
		}

		/// <summary>
		/// Null when not on Windows authentication, when the directory cannot be reached or when there is no such user.
		/// </summary>
		private static AdUser FindUser(string domain, Func<PrincipalContext, Principal> find)
		{
			// The directory APIs used below run only on Windows.
			if (!IsWindowsAuthentication() || !OperatingSystem.IsWindows())
				return null;

			try
			{
				using var ctx = domain == null ? new PrincipalContext(ContextType.Domain) : new PrincipalContext(ContextType.Domain, domain);
				// A principal that is not a user, such as a group, becomes null here and counts as
				// not found.
				using var user = find(ctx) as UserPrincipal;
				if (user == null)
					return null;

				// Title, company, department and photo are not UserPrincipal properties, so they
				// come from the underlying DirectoryEntry. Prop yields null when the attribute is
				// missing or not a string.
				var props = ((DirectoryEntry)user.GetUnderlyingObject()).Properties;
				string Prop(string name) => props[name]?.Value as string;

				// Without a domain, the name is prefixed with the domain of the process account.
				return new AdUser((domain ?? Environment.UserDomainName) + "\\" + user.SamAccountName, user.GivenName, user.Surname, Prop("title"), user.EmailAddress, user.VoiceTelephoneNumber,
					Prop("company"), props["thumbnailPhoto"]?.Value as byte[], Prop("department"), user.Sid?.Value);
			}
			catch (Exception ex)
			{
				// Logging and returning null lets callers treat an unreachable directory the same
				// as an unknown user.
				ex.LogException();
				return null;
			}
		}
	}
}
