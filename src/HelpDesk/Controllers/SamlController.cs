/*
 * Handles SAML single sign-on against an external identity provider. Auth stores the return URL
 * and the auth-token flag in cookies, builds an authentication request and redirects the browser
 * to the configured provider endpoint. The provider posts back to Consume, which checks the signed
 * response against the configured certificate, finds or creates the user, syncs profile fields and
 * signs the user in. Consume reads the cookies that Auth set, so the two steps share state only
 * through them. Metadata publishes the entity ID and the Consume URL that the provider needs to
 * send responses back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using static HelpDesk.BusinessLayer.UserUtils;
using static HelpDesk.BusinessLayer.VariousUtils;
using static HelpDesk.BusinessLayer.LoginUtils;
using Saml;

namespace HelpDesk.Controllers;

/// <summary>
/// Will consume and dispatch SAML data
/// </summary>
public class SamlController : BaseController
{
	public SamlController(HdSettingsService hdSettingsService) : base(hdSettingsService)
	{
	}

	public async Task<IActionResult> Consume()
	{
		// The form is read only for form-encoded requests; any other request leaves samlResponse
		// empty, and the check below rejects it.
		var samlResponse = Request.HasFormContentType.Then(() => Request.Form["SAMLResponse"]);

		if (string.IsNullOrWhiteSpace(samlResponse))
			return Content("ERROR: No SAML response received.");

		Response? samlResp;
		try
		{
			// Parsing and certificate loading happen here: malformed input raises FormatException,
			// and a bad certificate setting raises CryptographicException.
			samlResp = new Response(HdSettings.SamlCertificate, samlResponse);
		}
		catch (FormatException)
		{
			return ErrorPage("Error parsing SAML Response");
		}
		catch (System.Security.Cryptography.CryptographicException)
		{
			return ErrorPage("Invalid SAML certificate. Please go to \"Admin - General settings\" and make sure you pasted the right certificate.");
		}

		// An unsigned or wrongly signed response skips every user change and falls through to the
		// diagnostic output at the end.
		if (samlResp.IsValid())
		{
			// get handy attributes
			string emailOrNameId;
			string? email, firstName, lastName, department, company, phone, location;

			// A failure reading any attribute logs the raw XML and stops before any user record is
			// read or changed.
			try
			{
				emailOrNameId = samlResp.GetNameID();
				email = samlResp.GetEmail();
				firstName = samlResp.GetFirstName();
				lastName = samlResp.GetLastName();
				department = samlResp.GetDepartment();
				company = samlResp.GetCompany();
				phone = samlResp.GetPhone();
				location = samlResp.GetLocation();
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogException($"Error in SAML response:{samlResp.Xml}", ex);
				return ErrorPage("Error processing SAML Response");
			}

			//check if user exists
			var userInfo = GetUserInfoByUsername(emailOrNameId, CurrentInstanceID);
			if (userInfo == null)
			{
				// IT'S OK, WE'LL JUST CREATE NEW USER

				//we'll use nameid anyway, because it's the most important thing, and also we have guarantee it will be here
				if (string.IsNullOrEmpty(email))
					email = emailOrNameId;

				//can there be an existing user with emailOrNameId as Email but different username?
				userInfo = GetUserInfoByEmail(email, CurrentInstanceID);

				// A match by email can only be an account whose username differs from this NameID,
				// because the username lookup above already failed.
				if (userInfo != null) //yes, there is
				{
					if (userInfo.Disabled)
						return Content("This user was deactivated in Jitbit Helpdesk.");

					if (userInfo.Username.ToLower() == userInfo.Email.ToLower())
					{
						// replace username with the nameId
						UpdateUsername(userInfo.UserID, emailOrNameId);
					}
					else
						return Content($"User '{emailOrNameId}' was not found, but email '{email}' is already taken by another user, so creating a new account has failed.");
				}
				else
				{
					// no such user, creating a new account

					//CREATING NEW USER
					try
					{
						// Creates new user and returns info about it. May throw
						userInfo = AddNewUserGetInfo(
							emailOrNameId,
							"",
							email,
							firstName,
							lastName,
							phone,
							location,
							"",
							CurrentInstanceID,
							false,
							string.IsNullOrWhiteSpace(company) ? (int?)null : GetOrCreateCompanyByName(CurrentInstanceID, company),
							string.IsNullOrWhiteSpace(department) ? (int?)null : GetOrCreateDepartmentByName(CurrentInstanceID, department));
					}
					catch (Exception ex)
					{
						// Creation errors go back to the browser as plain text, and no login
						// happens.
						return Content(ex.Message);
					}
				}
			}
			else // user already exists
			{
				if (userInfo.Disabled)
					return Content("This user was deactivated in Jitbit Helpdesk.");

				//sync up the email if it was changed
				try
				{
					// Blank attributes are passed as null, and an email without '@' is dropped.
					UpdateUser(userInfo.UserID,
						null,
						string.IsNullOrWhiteSpace(email) || !email.Contains('@') ? null : email,
						string.IsNullOrWhiteSpace(firstName) ? null : firstName,
						string.IsNullOrWhiteSpace(lastName) ? null : lastName,
						null,
						string.IsNullOrWhiteSpace(phone) ? null : phone,
						string.IsNullOrWhiteSpace(location) ? null : location,
						null,
						null,
						string.IsNullOrWhiteSpace(company) ? 0 : GetOrCreateCompanyByName(CurrentInstanceID, company),
						string.IsNullOrWhiteSpace(department) ? 0 : GetOrCreateDepartmentByName(CurrentInstanceID, department));

					// Updating the in-memory copy lets the session and login below use the new
					// values. It runs only after UpdateUser returns, so EmailAlreadyTakenException
					// leaves every field unchanged while login still proceeds.
					if (!string.IsNullOrWhiteSpace(email) && email.Contains('@'))
						userInfo.Email = email;
					if (!string.IsNullOrWhiteSpace(firstName))
						userInfo.FirstName = firstName;
					if (!string.IsNullOrWhiteSpace(lastName))
						userInfo.LastName = lastName;
					if (!string.IsNullOrWhiteSpace(phone))
						userInfo.Phone = phone;
					if (!string.IsNullOrWhiteSpace(location))
						userInfo.Location = location;
				}
				catch (EmailAlreadyTakenException)
				{
				}
			}

			//find out if a return URL was stored before the redirect, and go there if that's the case
			var returnUrl = Url.Content("~/");
			var saml_returnURL = Request.Cookies["SamlReturnUrl"];
			// Only local URLs are accepted, so an outside address in the cookie falls back to the
			// application root.
			if (!string.IsNullOrWhiteSpace(saml_returnURL) && Url.IsLocalUrl(saml_returnURL))
				returnUrl = saml_returnURL;

			//log in
			var needAuthToken = false;
			// Any non-blank cookie value turns the flag on, not only "true".
			if (!string.IsNullOrWhiteSpace(Request.Cookies["NeedAuthToken"]))
				needAuthToken = true;

			// The session is registered before the login call, which takes over the response.
			ActiveUserSessions.AddOrRefresh(userInfo, Request.Host.Value);

			await FormsAuthLoginAndRedirectToReturnUrl(this, userInfo.UserID, emailOrNameId, true, returnUrl, needAuthToken);
			return Empty;
		}

		// The XML is escaped for '<' and '>' so the browser shows the response text instead of
		// parsing it as markup.
		return Content("<pre>SAML Response is not valid, failed checking signature.\n\n\nReponse received:\n\n" + samlResp.Xml.Replace("<", "&lt;").Replace(">", "&gt;") + "</pre>");
	}

	public IActionResult Auth(string ReturnUrl, bool needAuthToken = false, bool debug = false)
	{
		// Both the enable flag and a non-blank endpoint are required, because the redirect URL is
		// built from the endpoint.
		if (HdSettings.EnableSaml && !string.IsNullOrWhiteSpace(HdSettings.SamlEndpoint))
		{
			if (!string.IsNullOrWhiteSpace(ReturnUrl))
			{
				Response.Cookies.Append("SamlReturnUrl", ReturnUrl);
			}
			if (needAuthToken)
				Response.Cookies.Append("NeedAuthToken", "true");

			// The assertion consumer URL must match the one published by Metadata.
			var authRequest = new AuthRequest(
				HdSettings.SamlEntityId,
				GetApplicationURL(CurrentInstanceID) + "Saml/Consume"
			);

			string url = authRequest.GetRedirectUrl(HdSettings.SamlEndpoint);
			// Debug mode returns the provider URL as text instead of redirecting, so it can be
			// inspected.
			if (debug)
				return Content(url, "text/plain");
			else
				return Redirect(url);
		}
		else
			return Content("SAML is not configured in the Settings.");
	}

	public IActionResult Metadata()
	{
		// Only the enable flag is checked here, so metadata can be produced before an endpoint is
		// set.
		if (!HdSettings.EnableSaml)
			return Content("SAML is not configured in the Settings. Please update the settings, hit 'Save' and then reload this URL.");

		var entityId = HdSettings.SamlEntityId;
		var bootUrl = GetApplicationURL(CurrentInstanceID) + "Saml/Consume";
		var xml = MetaData.Generate(entityId, bootUrl);
		return Content(xml, "application/xml");
	}
}
