/*
 * Checks that the PBKDF2 hash is not 32 characters long while MD5 is, and that Encrypt output
 * differs between calls but decrypts with the same key, even a null one, and throws for a wrong
 * key or plain text.
 */
using Jitbit.Utils;
using Xunit;

namespace HelpDesk.Tests
{
	public class CryptoUtilsTests
	{
		[Fact]
		public void PasswordHashDiffersFromMd5Length()
		{
			Assert.NotEqual(32, "s3cret!".PBKDF2Hash().Length);
			Assert.Equal(32, CryptoUtils.MD5Hash("s3cret!").Length);
		}

		[Fact]
		public void EncryptDecryptRoundTripsAndRejectsWrongKeyOrPlainText()
		{
			var encrypted = "mailbox password".Encrypt("abcdefgh");
			Assert.NotEqual(encrypted, CryptoUtils.Encrypt("mailbox password", "abcdefgh"));
			Assert.Equal("42", CryptoUtils.Decrypt(CryptoUtils.Encrypt("42", null), null));
			Assert.ThrowsAny<Exception>(() => CryptoUtils.Decrypt(encrypted, "hgfedcba"));
			Assert.ThrowsAny<Exception>(() => CryptoUtils.Decrypt("plain password", "abcdefgh"));
		}
	}
}
