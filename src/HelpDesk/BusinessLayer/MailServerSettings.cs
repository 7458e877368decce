using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using MapDataReader;

namespace HelpDesk.BusinessLayer
{
	[GenerateDataReaderMapper]
	public class MailServerSettings
	{
		public int? ServerID { get; set; }

		public string HostName { get; set; }
		public int Port { get; set; }
		public string Login { get; set; }

		private string _password = null;

		public string Password
		{
			get
			{
				if (_password != null)
				{
					return _password;
				}

				try
				{
					// A successful decrypt is cached, so later reads skip the crypto and never
					// touch the database.
					_password = CryptoUtils.Decrypt(PasswordFromDb, DBEncryptionKey);
				}
				catch (System.Security.Cryptography.CryptographicException) when (Convert.FromBase64String(PasswordFromDb).Length % 16 == 0)
				{
					// Whole blocks, as Encrypt writes them: ciphertext made under another key. No
					// password is known, and the stored value is kept rather than encrypted again as
					// if it were the password.
				}
				catch //not encrypted? ehm..
				{
					// If the stored value is not ciphertext, it is taken as plaintext, encrypted in
					// place and saved right away, so this getter can write to the database as a
					// side effect.
					_password = PasswordFromDb;
					PasswordFromDb = CryptoUtils.Encrypt(_password, DBEncryptionKey);
					SaveToDB();
				}

				return _password;
			}
			set
			{
				// Setting the password keeps the plaintext in memory and refreshes the encrypted
				// copy that SaveToDB writes.
				_password = value;

				// Encrypt the password and assign it with a separate property.
				PasswordFromDb = CryptoUtils.Encrypt(value, DBEncryptionKey);
			}
		}

		public string PasswordFromDb { get; set; }

		public bool UseSSL { get; set; }

		public string Office365Token { get; set; }
		
		public string Office365RefreshToken { get; set; }

		public int InstanceID { get; set; }

		public int? NewTicketsCategoryID { get; set; }
		public ServerType Protocol { get; set; }
		public bool Disabled { get; set; }
		public bool ImapMarkSeenNotDelete { get; set; }

		public string EwsImpersonatedUserEmail { get; set; }
		public string LastConnectResult { get; set; }

		private static string InitEncryptionKey()
		{
			string configKey = Startup.StaticConfiguration["MailPswEncryptKey"];

			// Check whether config key is available.
			if (configKey?.Length != 8)
			{
				return null;
			}

			// Check whether config key is usable.
			try
			{
				CryptoUtils.Encrypt("blablala", configKey);
			}
			catch
			{
				return null;
			}

			return configKey;
		}

		/// <summary>
		/// Evaluated once per process from configuration, so a change to MailPswEncryptKey takes
		/// effect only after a restart.
		/// </summary>
		public static string DBEncryptionKey { get; private set; } = InitEncryptionKey();

		public MailServerSettings()
		{
		}

		public void SaveToDB()
		{
			using (var con = DBUtils.GetNewOpenConnection())
			{
				//update if ID already exists, save new otherwise
				if (ServerID != null)
				{
					con.Execute(@"UPDATE hdPOPServers
						SET HostName=@HostName, Port=@Port, POPLogin=@Login, UseSSL=@UseSSL, NewTicketsCategoryID=@NewTicketsCategoryID, Protocol=@Protocol, Disabled=@Disabled, ImapMarkSeenNotDelete=@ImapMarkSeenNotDelete, EwsImpersonatedUserEmail = @EwsImpersonatedUserEmail, Office365Token = @Office365Token, Office365RefreshToken = @Office365RefreshToken
						WHERE ServerID=@ServerID", this);
				}
				else
				{
					// @@IDENTITY comes back as numeric, so it is read as decimal and then cast to
					// int.
					ServerID = (int) con.ExecuteScalar<decimal>(@"INSERT INTO hdPOPServers (InstanceID, HostName, Port, POPLogin, UseSSL, NewTicketsCategoryID, Protocol, Disabled, ImapMarkSeenNotDelete, EwsImpersonatedUserEmail, Office365Token, Office365RefreshToken)
						VALUES (@InstanceID, @HostName, @Port, @Login, @UseSSL, @NewTicketsCategoryID, @Protocol, @Disabled, @ImapMarkSeenNotDelete, @EwsImpersonatedUserEmail, @Office365Token, @Office365RefreshToken)
						SELECT @@IDENTITY", this);
				}

				// The password is written in a separate statement, and only when it is not blank,
				// so a form that sends an empty password keeps the stored one. Reading Password
				// here can itself trigger the re-encrypt-and-save path in its getter.
				if (!string.IsNullOrWhiteSpace(this.Password)) //if it's zero-length then do not update (it's a placeholder)
				{
					con.Execute("UPDATE hdPOPServers SET POPPassword=@PasswordFromDb WHERE ServerID=@ServerID", this);
				}

				con.Close();
			}
		}

		public void SaveOnlyO365TokensToDb()
		{
			if (ServerID != null)
			{
				using (var con = DBUtils.GetNewOpenConnection())
				{
					con.Execute(@"UPDATE hdPOPServers SET Office365Token = @Office365Token, Office365RefreshToken = @Office365RefreshToken WHERE ServerID=@ServerID", this);
				}
			}
			else
			{
				// A server that has never been saved needs a full insert first, because there is
				// no row to receive the tokens.
				this.SaveToDB();
			}
		}

		public void DeleteFromDB()
		{
			if (ServerID == null)
			{
				return;
			}

			using var con = DBUtils.GetNewOpenConnection();
			con.Execute("DELETE FROM hdPOPServers WHERE ServerID=@ServerID", new
			{
				ServerID = this.ServerID
			});
		}

		public void SaveLastConnectResult(string message)
		{
			// Identical consecutive messages are skipped to avoid repeated writes; the in-memory
			// value updates even when there is no ServerID to save against.
			if (LastConnectResult == message) // no need to save the same message all over again
			{
				return;
			}
			
			LastConnectResult = message;

			if (ServerID == null)
			{ 
				return;
			}

			using (var con = DBUtils.GetNewOpenConnection())
			{
				con.Execute("UPDATE hdPOPServers SET LastConnectResult=@LastConnectResult WHERE ServerID=@ServerID", new Params
				{
					{ "ServerID", ServerID },
					{ "LastConnectResult", LastConnectResult.Left(200) }
				});
			}
		}



		/// <summary>
		/// Refreshes OAuth tokens for this mail server, in background
		/// </summary>
		public async Task RefreshO365Token(CancellationToken cancellationToken)
		{
			if (string.IsNullOrEmpty(Office365RefreshToken))
			{
				return;
			}

			//there might be multiple requests to refresh tokens happening - so single out the case when there's more than 1 request (Debouncer)
			await Debouncer.RunOnce(HostName + InstanceID, async () =>
			{
				var oauthResponse= await GetO365oAuthClient().GetTokenJsonResponse("", Office365RefreshToken, cancellationToken).ConfigureAwait(false);
				Office365Token = oauthResponse.access_token;
				// The provider may rotate the refresh token, so both tokens are stored together.
				Office365RefreshToken = oauthResponse.refresh_token;

				SaveOnlyO365TokensToDb();
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns null for protocols other than the two Office365 types. RefreshO365Token would
		/// then fail on this null if a refresh token is present.
		/// </summary>
		public OAuthUtils.OAuthSettiungs GetO365oAuthClient()
		{
			if (Protocol == ServerType.Office365)
			{
				return OAuthUtils.O365;
			}
			
			if (Protocol == ServerType.Office365GCC)
			{
				var config = Settings.Get(InstanceID);
				// GCC tenants use per-instance client credentials and a separate token endpoint.
				return new OAuthUtils.OAuthSettiungs(config.Office365GccClientId, config.Office365GccClientSecret, "https://login.microsoftonline.us/common/oauth2/v2.0/token"); //gcc endpoint
			}

			return null;
		}
	}
}
