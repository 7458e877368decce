// Stands in for the SharpGoogleVoice SMS client, which can't be had: it logs each message instead of sending it.
using System;
using System.Linq;

public class SharpGoogleVoice
{
	private readonly string _user;

	public SharpGoogleVoice(string user, string password)
	{
		_user = user;
	}

	/// <summary>A phone number: an optional leading '+', then 7 to 15 digits, spaces, dashes, dots and brackets allowed between.</summary>
	public static bool ValidateNumber(string number)
	{
		if (string.IsNullOrWhiteSpace(number)) return false;
		var s = number.Trim().TrimStart('+');
		if (!s.All(c => char.IsAsciiDigit(c) || " -.()".Contains(c))) return false;
		var digits = s.Count(char.IsAsciiDigit);
		return digits >= 7 && digits <= 15;
	}

	public void SendSMS(string number, string text)
	{
		Console.WriteLine($"SMS from {_user} to {number} (not sent, no SMS service here): {text}");
	}
}
