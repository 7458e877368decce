/*
 * Holds one instance's password rules, checks passwords against them, describes them as a
 * user-facing sentence, and loads or saves them per instance. An instance with no stored row gets
 * the defaults: 8 characters with lowercase, uppercase and a digit.
 */
using System.Linq;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using Dapper;

namespace HelpDesk.BusinessLayer
{
	public class PasswordPolicy
	{
		public int MinLength { get; set; } = 8;
		public bool Numbers { get; set; } = true;

		public bool Lowercase { get; set; } = true;
		public bool Uppercase { get; set; } = true;

		public bool SpecialChars { get; set; }

		/// <summary>
		/// The checks run in order and return false at the first rule broken. With the defaults,
		/// "abcdefgH" fails on the digit rule. A null password throws on Length.
		/// </summary>
		public bool Validate(string password)
		{
			if (password.Length < MinLength)
				return false;

			if (Lowercase)
				if (!password.Any(char.IsLower))
					return false;

			if (Uppercase)
				if (!password.Any(char.IsUpper))
					return false;

			if (Numbers)
				if (!password.Any(char.IsDigit))
					return false;

			// Only the ten characters listed count as special; other punctuation does not satisfy
			// this rule.
			if (SpecialChars)
				if (!password.Any(c => "!@#$%^&*()".Contains(c)))
					return false;

			return true;
		}

		public override string ToString()
		{
			return
				$"Password has to be {MinLength} chars long" +
				(Lowercase ? ", contain a lower case letter" : "") +
				(Uppercase ? ", contain an upper case letter" : "") +
				(Numbers ? ", contain a number" : "") +
				(SpecialChars ? ", contain one of these chars !@#$%^&*()" : "");
		}

		public static PasswordPolicy GetPolicy(int instanceId)
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				return conn.Query<PasswordPolicy>("SELECT * FROM PasswordPolicies WHERE InstanceID=@instanceId", new { instanceId }).FirstOrDefault() ?? new PasswordPolicy();
			}
		}

		public void SaveToDb(int instanceId)
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				//create an empty row
				conn.Execute("IF NOT EXISTS (SELECT InstanceID FROM PasswordPolicies WHERE InstanceID=@instanceID) INSERT INTO PasswordPolicies (InstanceID) VALUES (@instanceId)", new { instanceId });
				// The preceding statement makes sure the row exists, so this update always has a
				// row to write to.
				conn.Execute("UPDATE PasswordPolicies SET MinLength=@MinLength, Lowercase=@Lowercase, Uppercase=@Uppercase, Numbers=@Numbers, SpecialChars=@SpecialChars WHERE InstanceID=@instanceId", new { Uppercase, Lowercase, SpecialChars, Numbers, MinLength, instanceId });
			}
		}
	}
}
