// Stands in for the Nager.Date package: the public holidays of a country for a year, from a built-in table.
using System;
using System.Collections.Generic;
using System.Linq;
using Nager.Date.Model;

namespace Nager.Date
{
	public enum CountryCode { AU, BR, CA, CZ, DE, DK, EE, FI, FR, HR, IT, LT, LV, NL, NO, PL, PT, RO, RU, SE, SI, SK, TR, US }

	public static class DateSystem
	{
		public static string LicenseKey { get; set; }

		// "MM-dd" a fixed date; "MM-dd>d" the first weekday d (0 = Sunday) on or after it; "E+n"/"O+n" n days from
		// Easter/Orthodox Easter Sunday. A leading '*' marks a holiday kept only in some regions.
		private static readonly Dictionary<CountryCode, string> _rules = new Dictionary<CountryCode, string>
		{
			[CountryCode.AU] = "01-01 01-26 E-2 *E-1 E+1 04-25 12-25 12-26",
			[CountryCode.BR] = "01-01 *E-47 E-2 04-21 05-01 *E+60 09-07 10-12 11-02 11-15 11-20 12-25",
			[CountryCode.CA] = "01-01 E-2 05-18>1 07-01 09-01>1 *09-30 *10-08>1 *11-11 12-25 *12-26",
			[CountryCode.CZ] = "01-01 E-2 E+1 05-01 05-08 07-05 07-06 09-28 10-28 11-17 12-24 12-25 12-26",
			[CountryCode.DE] = "01-01 *01-06 E-2 E+1 05-01 E+39 E+50 *E+60 10-03 *10-31 *11-01 12-25 12-26",
			[CountryCode.DK] = "01-01 E-3 E-2 E E+1 E+39 E+49 E+50 12-25 12-26",
			[CountryCode.EE] = "01-01 02-24 E-2 E 05-01 E+49 06-23 06-24 08-20 12-24 12-25 12-26",
			[CountryCode.FI] = "01-01 01-06 E-2 E E+1 05-01 E+39 E+49 06-19>5 06-20>6 10-31>6 12-06 12-24 12-25 12-26",
			[CountryCode.FR] = "01-01 *E-2 E+1 05-01 05-08 E+39 E+50 07-14 08-15 11-01 11-11 12-25 *12-26",
			[CountryCode.HR] = "01-01 01-06 E E+1 05-01 05-30 E+60 06-22 08-05 08-15 11-01 11-18 12-25 12-26",
			[CountryCode.IT] = "01-01 01-06 E E+1 04-25 05-01 06-02 08-15 11-01 12-08 12-25 12-26",
			[CountryCode.LT] = "01-01 02-16 03-11 E E+1 05-01 05-01>0 06-01>0 06-24 07-06 08-15 11-01 11-02 12-24 12-25 12-26",
			[CountryCode.LV] = "01-01 E-2 E E+1 05-01 05-04 06-23 06-24 11-18 12-24 12-25 12-26 12-31",
			[CountryCode.NL] = "01-01 E E+1 04-27 E+39 E+49 E+50 12-25 12-26",
			[CountryCode.NO] = "01-01 E-3 E-2 E E+1 05-01 05-17 E+39 E+49 E+50 12-25 12-26",
			[CountryCode.PL] = "01-01 01-06 E E+1 05-01 05-03 E+49 E+60 08-15 11-01 11-11 12-25 12-26",
			[CountryCode.PT] = "01-01 *E-47 E-2 E 04-25 05-01 E+60 06-10 08-15 10-05 11-01 12-01 12-08 12-25",
			[CountryCode.RO] = "01-01 01-02 01-06 01-07 01-24 O-2 O O+1 05-01 06-01 O+49 O+50 08-15 11-30 12-01 12-25 12-26",
			[CountryCode.RU] = "01-01 01-02 01-03 01-04 01-05 01-06 01-07 01-08 02-23 03-08 05-01 05-09 06-12 11-04",
			[CountryCode.SE] = "01-01 01-06 E-2 E E+1 05-01 E+39 E+49 06-06 06-19>5 06-20>6 10-31>6 12-24 12-25 12-26 12-31",
			[CountryCode.SI] = "01-01 01-02 02-08 E E+1 04-27 05-01 05-02 E+49 06-25 08-15 10-31 11-01 12-25 12-26",
			[CountryCode.SK] = "01-01 01-06 E-2 E+1 05-01 05-08 07-05 08-29 09-01 09-15 11-01 11-17 12-24 12-25 12-26",
			[CountryCode.TR] = "01-01 04-23 05-01 05-19 07-15 08-30 10-29",
			[CountryCode.US] = "01-01 01-15>1 02-15>1 05-25>1 06-19 07-04 09-01>1 *10-08>1 11-11 11-22>4 12-25",
		};

		/// <summary>Null for a country without a table.</summary>
		public static PublicHolidayProvider GetPublicHolidayProvider(CountryCode countryCode)
			=> _rules.TryGetValue(countryCode, out var rules) ? new PublicHolidayProvider(rules) : null;
	}

	public class PublicHolidayProvider
	{
		private readonly string[] _rules;

		internal PublicHolidayProvider(string rules) => _rules = rules.Split(' ');

		public IEnumerable<PublicHoliday> GetHolidays(int year)
		{
			var easter = WesternEaster(year);
			var orthodox = OrthodoxEaster(year);
			return _rules.Select(r =>
			{
				var rule = r.TrimStart('*');
				DateTime date;
				if (rule[0] == 'E' || rule[0] == 'O')
					date = (rule[0] == 'E' ? easter : orthodox).AddDays(rule.Length > 1 ? int.Parse(rule.Substring(1)) : 0);
				else
				{
					// The table ignores the years in which a holiday was introduced or dropped,
					// and it never moves a weekend holiday to an observed weekday; Nager.Date's
					// country providers handle both.
					date = new DateTime(year, int.Parse(rule.Substring(0, 2)), int.Parse(rule.Substring(3, 2)));
					if (rule.Length > 5)
						date = date.AddDays(((rule[6] - '0') - (int)date.DayOfWeek + 7) % 7);
				}
				return new PublicHoliday { Date = date, Global = r[0] != '*' };
			}).OrderBy(h => h.Date).ToList();
		}

		// Anonymous Gregorian algorithm.
		private static DateTime WesternEaster(int y)
		{
			int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3,
				h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7,
				m = (a + 11 * h + 22 * l) / 451, month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
			return new DateTime(y, month, day);
		}

		// Meeus' Julian algorithm, moved to the Gregorian calendar.
		private static DateTime OrthodoxEaster(int y)
		{
			int a = y % 4, b = y % 7, c = y % 19, d = (19 * c + 15) % 30, e = (2 * a + 4 * b - d + 34) % 7,
				month = (d + e + 114) / 31, day = (d + e + 114) % 31 + 1;
			return new DateTime(y, month, day).AddDays(y / 100 - y / 400 - 2);
		}
	}
}
