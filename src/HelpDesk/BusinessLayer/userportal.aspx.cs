/*
 * Wraps a SOAP subscription API. Each public helper creates a new client and passes the session ID
 * from SessionID. That property reuses an ID held in the ASP.NET runtime cache. Otherwise it logs
 * in with the merchant code and secret key from app settings, signed by an HMAC-MD5 over
 * length-prefixed strings. A failed login makes SessionID throw, so every helper then throws too.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.ServiceModel;
using System.Web;
using HelpDesk.AvangateAPI;
namespace HelpDesk.BusinessLayer
{
	public static class AvangateAPIHelpers
	{
		private static string SessionID
		{
			get
			{
				if (System.Web.HttpRuntime.Cache["AvangateSessionID"] != null)
					return System.Web.HttpRuntime.Cache["AvangateSessionID"].ToString();
				else
				{
					var sessId = Login();
					if (sessId != null)
					{
						// Absolute expiry nine minutes ahead with no sliding, so the first read
						// after that logs in again.
						System.Web.HttpRuntime.Cache.Add("AvangateSessionID", sessId, null, DateTime.Now.AddMinutes(9), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
						return sessId;
					}
					else
						throw new Exception("Couldn't login to Avangate API");
				}
			}
		}
		private static string Login()
		{
			string login = ConfigurationManager.AppSettings["AvangateMerchantCode"];
			string secretKey = ConfigurationManager.AppSettings["AvangateSecretKey"];
			// Missing settings yield null, which SessionID turns into an exception.
			if (String.IsNullOrEmpty(login) || String.IsNullOrEmpty(secretKey)) return null;
			string date = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
			// Each part is prefixed with its length. For login "ABC" the message is "3ABC" + "19"
			// + the 19-character UTC timestamp.
			string key = GetHashString(login.Length.ToString() + login + date.Length.ToString() + date, secretKey);
			var api = new SubscriptionAPIPortTypeClient();
			string sessionId = null;
			try
			{
				// Errors are reported and swallowed, leaving null for the caller.
				sessionId = api.login(login, date, key.ToLower());
			}
			catch (Exception ex)
			{
				Jitbit.Utils.ExceptionHandler.SendErrorReport(ex);
			}
			return sessionId;
		}
		static string GetHashString(string message, string key)
		{
			HMACMD5 md5 = new HMACMD5(UTF8Encoding.UTF8.GetBytes(key));
			byte[] bytes = UTF8Encoding.UTF8.GetBytes(message);
			// ComputeHash also stores its result in Hash, which is read on the next line.
			md5.ComputeHash(bytes);
			return ByteToString(md5.Hash);
		}
		static string ByteToString(byte[] buff)
		{
			string sbinary = "";
			// Each byte becomes two uppercase hex digits, so a 16-byte MD5 digest gives 32
			// characters, which Login lowercases.
			for (int i = 0; i < buff.Length; i++)
				sbinary += buff[i].ToString("X2"); // hex format
			return (sbinary);
		}
		public static Subscription[] GetSubscriptionsByCustomerEmail(string email)
		{
			var api = new SubscriptionAPIPortTypeClient();
			return api.searchSubscription(SessionID, "EMAIL", email, false);
		}
		public static Subscription GetSubscriptionInfo(string subscriptionId)
		{
			var api = new SubscriptionAPIPortTypeClient();
			return api.getSubscription(SessionID, subscriptionId, false);
		}
		public static string GetSingleSignOnLink(string subscriptionId, string accessPage)
		{
			var api = new SubscriptionAPIPortTypeClient();
			return api.getSingleSignOn(SessionID, subscriptionId, null, 120, accessPage, "");
		}
		public static PaymentInformation GetPaymentInfo(string subscriptionId)
		{
			var api = new SubscriptionAPIPortTypeClient();
			return api.getPaymentInformation(SessionID, subscriptionId);
		}
		public static string GetManualRenewLink(string subscriptionId)
		{
			var api = new SubscriptionAPIPortTypeClient();
			return api.getRenewalDetails(SessionID, subscriptionId).ManualRenewalLink;
		}
		public static string GetRenewalPrice(string subscriptionId)
		{
			var api = new SubscriptionAPIPortTypeClient();
			var renewPrice = api.getNextRenewalPrice(SessionID, subscriptionId, null);
			// Returns the net price and currency joined by a single space.
			return renewPrice.NetPrice.ToString() + " " + renewPrice.NetCurrency;
		}
	}
}
