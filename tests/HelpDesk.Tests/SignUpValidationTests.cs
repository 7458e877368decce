/*
 * Validates a sign-up model through DataAnnotations and expects both the length message and the
 * mismatch message.
 */
using System.ComponentModel.DataAnnotations;
using HelpDesk.Models;
using Xunit;

namespace HelpDesk.Tests
{
	public class SignUpValidationTests
	{
		[Fact]
		public void SignUpFormReportsPasswordRulesInPlainEnglish()
		{
			var model = new RegisterUserModel { Username = "jane", Email = "jane@example.com", Password = "abc", PasswordConfirm = "abd" };
			var errors = new List<ValidationResult>();
			// Passing true checks every attribute, not only Required ones; without it neither the
			// length rule nor the match rule would run.
			Assert.False(Validator.TryValidateObject(model, new ValidationContext(model), errors, true));
			var messages = errors.Select(e => e.ErrorMessage).ToList();
			Assert.Contains("The Password must be at least 6 characters long.", messages);
			Assert.Contains("Passwords do not match", messages);
		}
	}
}
