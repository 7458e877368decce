/*
 * Checks, without starting the web host, how API tokens are bound to a user's password and how
 * two-factor codes are checked against the user and the shared secret.
 */
using System.Text;
using HelpDesk.BusinessLayer;
using Microsoft.Extensions.Configuration;
using OtpNet;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The rules sign-in rests on: the API token, the two-factor code
	/// (the last against the database stand-in that .ci/run starts).
	/// </summary>
	public class LoginRulesTests
	{
		static LoginRulesTests()
		{
			// No WebApplicationFactory is used here, so the configuration is built from
			// appsettings.json and environment variables, and only if nothing has set it already.
			Startup.StaticConfiguration ??= new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
				.AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
		}

		[Fact]
		public void ApiTokenAndTwoFactorCode()
		{
			var user = new UserInfo { UserID = 7, Username = "jane", Password = "hash1" };
			// Decoding with the same secret gives back the payload. sub is the user id, and add
			// must equal the key derived from the user and the secret.
			var payload = Jose.JWT.Decode<LoginUtils.JwtToken>(LoginUtils.GenerateJWTToken(user, "secret"), Encoding.ASCII.GetBytes("secret"));
			Assert.Equal(7, payload.sub);
			Assert.Equal(LoginUtils.GetJWTPayloadKey(user, "secret"), payload.add);
			user.Password = "hash2"; //a new password revokes the tokens issued before
			Assert.NotEqual(LoginUtils.GetJWTPayloadKey(user, "secret"), payload.add);
			// A token signed with one secret must fail to decode with another.
			Assert.ThrowsAny<Exception>(() => Jose.JWT.Decode<LoginUtils.JwtToken>(LoginUtils.GenerateJWTToken(user, "secret"), Encoding.ASCII.GetBytes("other")));

			var secret = Settings.Get(0).AutoLoginSharedSecret;
			var setup = UserUtils.GetTwoFactorAuthSetupCode(1, 0);
			// Reads the setup object's ManualEntryKey by reflection. The Base32 key gives the
			// current TOTP code, the same way an authenticator app computes it.
			var key = (string)setup.GetType().GetProperty("ManualEntryKey").GetValue(setup);
			var code = new Totp(Base32Encoding.ToBytes(key)).ComputeTotp();
			Assert.True(UserUtils.ValidateTwoFactorCode("admin", code, secret));
			// The code is only accepted for that user and only with the same shared secret.
			Assert.False(UserUtils.ValidateTwoFactorCode("someone", code, secret));
			Assert.False(UserUtils.ValidateTwoFactorCode("admin", code, secret + "x"));
		}
	}
}
