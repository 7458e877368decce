/*
 * Sends SMS text through a Google Voice client built from app settings. The static constructor
 * runs Init once, and Send runs it again if no client exists. Invalid numbers are skipped, and
 * send exceptions are caught inside the loop, so the remaining numbers are still tried.
 */
using System;
using Jitbit.Utils;
using System.Web;
using ConfigurationManager = System.Configuration.ConfigurationManager;

namespace HelpDesk.BusinessLayer
{
	public static class SendSms
	{
		public static bool SmsEnabled { get; private set; }

		private static SharpGoogleVoice _gv;

		static SendSms()
		{
			Init();
		}

		private static void Init()
		{
			var user = ConfigurationManager.AppSettings["GoogleVoiceUser"];
			var pass = ConfigurationManager.AppSettings["GoogleVoicePassword"];

			// Both settings must be non-empty, otherwise SMS stays disabled and _gv stays null.
			if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass))
			{
				SmsEnabled = true;
				_gv = new SharpGoogleVoice(user, pass);
			}
			else
			{
				SmsEnabled = false;
			}
		}

		public static void Send(string[] numbers, string text)
		{
			// With no client, Init re-reads the settings before SmsEnabled is checked.
			if (_gv == null)
				Init();

			if (!SmsEnabled) return;

			foreach (var number in numbers)
			{
				if (SharpGoogleVoice.ValidateNumber(number))
					try
					{
						_gv.SendSMS(number, text);
					}
					catch (Exception)
					{
					}
			}
		}
	}
}
