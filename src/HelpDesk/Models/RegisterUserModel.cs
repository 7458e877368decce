/*
 * Declares the registration form fields and the data annotation rules checked on them.
 */
using System.ComponentModel.DataAnnotations;

namespace HelpDesk.Models;

public class RegisterUserModel
{
	[Required]
	[StringLength(200)]
	public string Username { get; set; }

	[Required]
	[EmailAddress]
	[StringLength(200)]
	public string Email { get; set; }

	/// <summary>
	/// Password must be 6 to 100 characters, and the error text comes from the LangStrings resource
	/// named here.
	/// </summary>
	[Required]
	[DataType(DataType.Password)]
	[StringLength(100, ErrorMessageResourceType = typeof(Resources.LangStrings),
		ErrorMessageResourceName = "The__0__must_be_at_least__2__characters_long_", MinimumLength = 6)]
	public string Password { get; set; }

	/// <summary>
	/// Compare fails unless this field matches Password, and it reports a localized message.
	/// </summary>
	[Required]
	[DataType(DataType.Password)]
	[Compare("Password", ErrorMessageResourceType = typeof(Resources.LangStrings),
		ErrorMessageResourceName = "Passwords_do_not_match")]
	public string PasswordConfirm { get; set; }

	[StringLength(255)]
	public string FirstName { get; set; }

	[StringLength(255)]
	public string LastName { get; set; }

	[StringLength(50)]
	public string Phone { get; set; }

	[StringLength(500)]
	public string Location { get; set; }

	[StringLength(10)]
	public string Lang { get; set; }
}
