using Nager.Date;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TimeZoneConverter;
using System.Text;
using HelpDesk.BusinessLayer;
using System.Linq;
using HelpDesk.Models;
using static HelpDesk.BusinessLayer.Settings;
using Nager.Date.Model;
using static HelpDesk.BusinessLayer.UserUtils;

namespace Jitbit.Utils
{
    /// <summary>
    /// Date helpers for reports, work-time arithmetic and time-zone display; work-hour rules come
    /// from InstanceSettings.
    /// </summary>
    public static class DateTimeUtils
	{
        /// <summary>
        /// Returns start and end date of specified period from specified date, ie: 'last week', '30 days', etc
        /// </summary>
        public static DateRange GetDateRangeFromPeriod(DateTime today, ReportPeriod periodType)
        {
            // To is 23:59:59 of today, so every range covers the whole end day; From stays
            // MinValue for periods not listed below, leaving the start open.
            var resultingRange = new DateRange { From = DateTime.MinValue, To = today.Date.AddHours(23).AddMinutes(59).AddSeconds(59) };
            if (periodType == ReportPeriod.LastWeek)
            {
                // Seven days including today: for 10 Mar, From is 4 Mar 00:00.
                resultingRange.From = resultingRange.To.AddDays(-6).Date;
            }
            else if (periodType == ReportPeriod.Today)
            {
                resultingRange.From = today.Date;
            }
            else if (periodType == ReportPeriod.Last30Days)
            {
                // Thirty days including today: for 10 Mar in a non-leap year, From is 9 Feb 00:00.
                resultingRange.From = resultingRange.To.AddDays(-29).Date;
            }
            else if (periodType == ReportPeriod.ThisMonth)
            {
                resultingRange.From = today.FirstDayOfMonth();
            }
            else if (periodType == ReportPeriod.PreviousMonth)
            {
                resultingRange.From = today.AddMonths(-1).FirstDayOfMonth();
                // For 10 Mar the range is 1 Feb 00:00 to 28 Feb 23:59:00.
                resultingRange.To = today.FirstDayOfMonth().AddMinutes(-1); //=first minute of the current month minus 1 minute
            }
            else if (periodType == ReportPeriod.YearToDate)
            {
                resultingRange.From = new DateTime(today.Year, 1, 1);
            }
            return resultingRange;
        }

        public static int GetQuarter(this DateTime date)
        {
            // Months 1-3 give 1, 4-6 give 2, and so on; May gives (5+2)/3 = 2.
            return (date.Month + 2) / 3;
        }


        public static DateTime FirstDayOfQuarter(this DateTime date)
        {
            // Quarter 2 gives (2-1)*3+1 = month 4.
            return new DateTime(date.Year, (date.GetQuarter() - 1) * 3 + 1, 1);
        }

        public static List<DateTime> GetDaysArrayBetweenDates(DateTime dateFrom, DateTime dateTo)
        {
            var list = new List<DateTime>();
            // Both ends inclusive, empty when dateFrom is after dateTo; dateFrom's time of day
            // governs the bound: 1 Mar 12:00 to 3 Mar 00:00 yields only 1 and 2 Mar.
            for (var i = dateFrom; i <= dateTo; i = i.AddDays(1))
            {
                list.Add(i.Date);
            }
            return list;
        }

        public static DateTime FirstDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1);
        }

        /// <summary>
        /// Lazily yields midnight of each day in the month, 28 to 31 values.
        /// </summary>
        public static IEnumerable<DateTime> AllDaysInMonth(this DateTime dateInMonth)
		{
			var days = DateTime.DaysInMonth(dateInMonth.Year, dateInMonth.Month);
			for (var day = 1; day <= days; day++)
			{
				yield return new DateTime(dateInMonth.Year, dateInMonth.Month, day);
			}
		}



		/// <summary>
		/// Keyed by country code * 10000 + year, so each country and year pair has its own set;
		/// DateTime years never reach 10000.
		/// </summary>
		private static ConcurrentDictionary<int, HashSet<DateTime>> _cachedHolidays = new ConcurrentDictionary<int, HashSet<DateTime>>();

        /// <summary>
        /// Checks if specified date is a public holiday in the specified country
        /// </summary>
        public static bool IsPublicHoliday(DateTime date, CountryCode? countryCode)
        {
            // Compares dates only, so the time of day does not matter.
            return GetPublicHoldays(date.Year, countryCode).Contains(date.Date);
        }

        public static HashSet<DateTime> GetPublicHoldays(int year, CountryCode? countryCode)
        {
            // No country configured means no public holidays.
            if (!countryCode.HasValue)
                return new HashSet<DateTime>();

            var key = (int)countryCode * 10000 + year;
            // ConcurrentDictionary may run this factory more than once under contention; only one
            // result is stored.
            return _cachedHolidays.GetOrAdd(key, x =>
            {
                if (DateSystem.LicenseKey == null)
                    DateSystem.LicenseKey = "YOUR-NAGER-DATE-LICENSE-KEY";

                var holidayApp = DateSystem.GetPublicHolidayProvider(countryCode.Value);
                var holidays = holidayApp?.GetHolidays(year);

                // Only holidays flagged Global count, regional ones are skipped. A missing
                // provider stores null, and the fallback below then returns a new empty set on
                // each call.
                return holidays?.Where(o => o.Global).Select(o => o.Date).ToHashSet();
            }) ?? new HashSet<DateTime>();
        }

        public static DateTime Floor(this DateTime date, TimeSpan precision)
		{
			// Rounds down to a multiple of precision counted from tick zero: 10:47 with 15 minutes
			// gives 10:45. A zero precision throws DivideByZeroException.
			return date.AddTicks(-(date.Ticks % precision.Ticks));
		}


		public const Int32 MillisecondsPerMinute = 60 * 1000;
		public const Int32 MillisecondsPerHour = 60 * 60 * 1000;
		public const Int32 SecondsPerHour = 60 * 60;


		/// <summary>
		/// Two-digit strings for 0 to 9, so padding needs no format call.
		/// </summary>
		private static readonly string[] _intCache = new string[] { "00", "01", "02", "03", "04", "05", "06", "07", "08", "09" };

        /// <summary>
        /// Fast int-to-hms-string conversion
        /// </summary>
        public static string ToTimeString(this int seconds)
        {
            // 3725 seconds gives 1 hour with 125 left, then 2 minutes and 5 seconds: "01:02:05".
            // Hours of 100 or more print in full.
            var hours =  Math.DivRem(seconds, SecondsPerHour, out var remainder);
            var mins= Math.DivRem(remainder, 60, out seconds);
            var builder = new StringBuilder(16);
            return builder
                .Append(IntToPaddedStrFast(hours)).Append(':')
                .Append(IntToPaddedStrFast(mins)).Append(':')
                .Append(IntToPaddedStrFast(seconds)).ToString();
        }

        private static string IntToPaddedStrFast(int input)
        {
            {
                if (input < 10)
                    return _intCache[input];
                else
                    return input.ToString();
            }
        }


		public static string ToTimeString(this TimeSpan input)
		{
			// TotalHours is cast to int so spans over a day keep counting hours: 26.5 hours gives
			// "26:30:00". "#00" pads to at least two digits.
			return ((int)input.TotalHours).ToString("#00") + input.ToString(@"\:mm\:ss");
		}

        public static string ToTimeString(this TimeSpan? input)
        {
            return input.HasValue ? input.Value.ToTimeString() : "";
        }

        /// <summary>
		/// Calculates the time between two dates, taking into account specified work hours from Settings
		/// </summary>
		public static TimeSpan TimeDiff(this InstanceSettings settings, DateTime start, DateTime stop, int upperLimitHours = int.MaxValue)
        {
            // Reversed or equal bounds give zero, never a negative span.
            if (start >= stop)
                return TimeSpan.Zero;

            // Without configured work hours every hour counts.
            if (!settings.WorkHourFrom.HasValue || !settings.WorkHourTo.HasValue)
                return stop - start;

            int result = 0;
            // WorkHourFrom is divided by 100, so 930 gives hour 9.
            var workStart = settings.WorkHourFrom.Value / 100;

            //if the dates are outside work hours, trim them to the full hour
            if (!start.IsDuringWorkHoursTime(settings, true))
                start = start.Date.AddHours(start.Hour);

            if (!stop.IsDuringWorkHoursTime(settings, true))
                stop = stop.Date.AddHours(stop.Hour);

            var isWorkday = false;
            // Minutes are not walked; the minute difference of the two ends is added at the end
            // and can be negative: 9:50 to 11:10 counts 2 hours minus 40 minutes, 1:20.
            var minDiff = stop.Minute - start.Minute;
            //lets walk the hours step by step and see which of them are during worktime
            var prev = DateTime.MinValue;
            // Steps whole hours from start, stopping before stop's full hour.
            for (var loopDate = start; loopDate < stop.Date.AddHours(stop.Hour); loopDate = loopDate.AddHours(1))
            {
                // The workday check runs once per calendar day, not once per hour.
                if (loopDate.Date != prev.Date)
                    isWorkday = loopDate.IsWorkday(settings);
                prev = loopDate;

                if (loopDate.IsDuringWorkHoursTime(settings, isWorkday))
                {
                    result++;
                }
                else if (!isWorkday)
                {
                    // The loop's own AddHours(1) follows this jump, so the next slot checked is
                    // 01:00 of the following day.
                    loopDate = loopDate.Date.AddDays(1); //go to the next midnight
                                                         //next record will be the next day at midnight, so a next work date
                }
                else if (loopDate.Hour < workStart)
                {
                    // After the loop's increment the next slot is exactly workStart: at 02:00 with
                    // start 9 it jumps to 08:00, then checks 09:00.
                    loopDate = loopDate.Date.AddHours(workStart - 1); //go to the next record will be exactly worktime from
                }

                //upper limit
                if (result > upperLimitHours)
                    break; //partial result was already calculated, break in-place&return
            }
            return TimeSpan.FromHours(result).Add(TimeSpan.FromMinutes(minDiff));
        }


        /// <summary>
        /// A null end gives null, not zero.
        /// </summary>
        public static TimeSpan? TimeDiff(this InstanceSettings settings, DateTime? start, DateTime? stop)
        {
            if (start == null || stop == null)
                return null;
            return settings.TimeDiff(start.Value, stop.Value);
        }

        public static double GetUnixEpoch(this DateTime dateTime)
		{
			// ToUniversalTime treats an Unspecified kind as server local time.
			var unixTime = dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return unixTime.TotalSeconds;
		}

        static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime FromUnixTime(long unixTime)
		{
			// The result has Kind Utc.
			return epoch.AddSeconds(unixTime);
		}


		/// <summary>
		/// Requires WorkTimeFrom and WorkTimeTo to be set; .Value throws InvalidOperationException
		/// otherwise. For shifts crossing midnight, isWorkday is ignored and the day the shift
		/// began is checked instead.
		/// </summary>
		static bool IsDuringWorkHoursTime(this DateTime time, InstanceSettings settings, bool isWorkday)
        {
            var timeFrom = settings.WorkTimeFrom.Value;
            var timeTo = settings.WorkTimeTo.Value;

            if (timeFrom == timeTo) //the person works 24/7
                return true;

            var isMidnightCross = timeTo < timeFrom;
            // Stepping back by timeTo plus one second lands on the day the shift began: with
            // 22:00-05:00, Tuesday 03:00 becomes Monday 21:59:59, and Tuesday 23:00 becomes
            // Tuesday 17:59:59.
            var yesterdayWasAWorkday = !isMidnightCross && isWorkday || isMidnightCross && (time.Add(-timeTo).AddSeconds(-1)).IsWorkday(settings);

            if (!yesterdayWasAWorkday)
                return false;

            if (!isMidnightCross)
            {
                // Start inclusive, end exclusive: with 09:00-17:00, 17:00 is outside.
                if (time.TimeOfDay >= timeFrom
                    && time.TimeOfDay < timeTo)
                    return true;
            }
            else
            {
                //special work hours, for ex.: from 22 till 05
                if (time.TimeOfDay >= timeFrom
                    || (time.TimeOfDay < timeTo && time.TimeOfDay < timeFrom))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Checks if specified date is a workday according to Settings
        /// </summary>
        public static bool IsWorkday(this DateTime date, InstanceSettings settings)
		{
			// The weekend is always Saturday and Sunday, whatever the settings.
			var dow = date.DayOfWeekFast();
            if (dow == DayOfWeek.Saturday || dow == DayOfWeek.Sunday)
                return false;

            // With WorkHourFrom unset every weekday is a workday; otherwise public holidays
            // (unless disabled) and custom holidays are excluded. && binds tighter than ||.
            return settings.WorkHourFrom == null || 
                (settings.DisableDefaultHolidays || !IsPublicHoliday(date, settings.CountryCode))
                && !settings.CustomHolidays.Contains(date.Date);
		}

		/// <summary>
		/// Adds the given number of business days to the <see cref="DateTime"/>, excluding weekends and holidays. accepts negative numbers
		/// </summary>
		public static DateTime AddWorkDays(this DateTime date, int workingDays, InstanceSettings settings)
		{
			//from SO, modified
			//https://stackoverflow.com/questions/1044688/add-10-business-days-in-c-sharp
			int direction = workingDays < 0 ? -1 : 1;
			// The start day itself is never counted and zero returns date unchanged; Friday plus 1
			// gives Monday when no holiday intervenes.
			var newDate = date;
			while( workingDays != 0 )
			{
				newDate = newDate.AddDays( direction );

				if( newDate.IsWorkday(settings) )
				{
					workingDays -= direction;
				}
			}
			return newDate;
		}

		//from https://stackoverflow.com/questions/8587016/why-is-datetime-now-dayofweek-so-slow/8600563#8600563
		public static DayOfWeek DayOfWeekFast(this DateTime date)
		{
			// Ticks >> 14 divided by 52734375 gives whole days since 1 Jan 0001, because 16384 *
			// 52734375 = 864,000,000,000 ticks per day. That day was a Monday, hence the +1
			// against DayOfWeek's Sunday = 0.
			return (DayOfWeek) (int) ( ( ( date.Ticks >> 14 ) / 52734375L + 1L ) % 7L );
		}

		/// <summary>
		/// Adds the given number of business working hours to the <see cref="DateTime"/>, excluding weekends and holidays. accepts negative numbers
		/// </summary>
		public static DateTime AddWorkHours(this DateTime date, int workingHours, InstanceSettings settings)
        {
            if (!settings.WorkTimeFrom.HasValue || !settings.WorkTimeTo.HasValue)
                return date.AddHours(workingHours);

            if (!settings.WorkTimeFrom.HasValue || !settings.WorkTimeTo.HasValue)
                return date.AddHours(workingHours);

            if (settings.WorkTimeFrom == settings.WorkTimeTo)
                return date.AddHours(workingHours); //the person works 24/7

            int direction = workingHours < 0 ? -1 : 1;

            var newDate = date;

            var isItAWorkday = newDate.IsWorkday(settings);
            // True when the start lies outside work hours; the first work slot found then snaps to
            // the shift edge instead of using up an hour.
            var firstWorkHourOfTheDay = !newDate.IsDuringWorkHoursTime(settings, isItAWorkday);

            //first check if the time is not within worktime and move it to next available slot
            while (workingHours != 0 | firstWorkHourOfTheDay)
            {
                // Steps whole hours, so the start's minutes carry through until a snap.
                newDate = newDate.AddHours(direction);
                isItAWorkday = newDate.IsWorkday(settings);
                //then check the closest worktime
                if (isItAWorkday
                    && newDate.IsDuringWorkHoursTime(settings, isItAWorkday))
                {
                    if (firstWorkHourOfTheDay)
                    {
                        //special case - when users picks a time not during worktime - should be moved to either beginning or end of worktime, depending if in the future or past
                        firstWorkHourOfTheDay = false;
                        // Going forward lands on that date's WorkTimeFrom, going back on its
                        // WorkTimeTo.
                        newDate = direction > 0
                            ? newDate.Date.Add(settings.WorkTimeFrom.Value)
                            : newDate.Date.Add(settings.WorkTimeTo.Value);
                    }
                    else
                        workingHours -= direction;
                }
            }

            return newDate;
        }

		public static TimeZoneInfo FindTimeZoneById(string timezoneId)
		{
            // Takes Windows or IANA ids; an unrecognised id falls back to UTC instead of throwing.
            if (TZConvert.TryGetTimeZoneInfo(timezoneId, out var timezone))
                return timezone;
            return TimeZoneInfo.Utc;
        }

        /// <summary>
        /// Id comes from the resolved zone and is kept separate from WindowsName, the id it was
        /// looked up by.
        /// </summary>
        public class TimeZoneExt
        {
            public TimeZoneInfo TZ { get; private set; }
            public string WindowsName { get; set; }
            public string Id { get { return TZ.Id; } }
            public TimeSpan BaseUtcOffset { get { return TZ.BaseUtcOffset; } }

            public TimeZoneExt(TimeZoneInfo tz, string windowsName)
            {
                TZ = tz;
                WindowsName = windowsName;
            }
        }

        static private List<TimeZoneExt> _allTimeZones;
        public static List<TimeZoneExt> GetAllTimeZones()
        {
            if (_allTimeZones == null)
            {
                // Built once and reused, sorted by base offset without daylight saving; ids that
                // fail to resolve show up as UTC.
                _allTimeZones = TZConvert.KnownWindowsTimeZoneIds.Select(id => new
                    TimeZoneExt(FindTimeZoneById(id), id))
                    .OrderBy(t => t.BaseUtcOffset)
                    .ToList();
            }
            return _allTimeZones;
        }

        /// <summary>
        /// Converts an instance-time value to the current user's zone; any conversion error returns
        /// the input unchanged.
        /// </summary>
        public static DateTime ToU(this DateTime dateTime, string currentInstanceTimeZoneId)
        {
            var targetUserTimeZoneId = UserUtils.CurrentUserInfo.TimezoneID;
            if (string.IsNullOrWhiteSpace(targetUserTimeZoneId)) //if the user does NOT have a spec. timezone, don't convert
                return dateTime;

            if (targetUserTimeZoneId == currentInstanceTimeZoneId)  //if timezones are the same NO point international converting
                return dateTime;

            try
            {
                //if the user HAS a spec. timezone, convert from UTC to that timezone //#632
                return ToUtc(dateTime, currentInstanceTimeZoneId).FromUtc(targetUserTimeZoneId);
            }
            catch
            {
                return dateTime;
            }
        }

        public static string ToStringHhMm(this TimeSpan ts)
        {
            var prefix = ts < TimeSpan.Zero ? "-" : "";
            return prefix + ts.ToString("hh\\:mm");
        }

        /// <summary>
        /// Offsets are taken at the moment of caching, and ToUtc and FromUtc apply that one offset
        /// to any date passed in.
        /// </summary>
        static FastCache<string, TimeSpan> _utcOffsetsCache = new FastCache<string, TimeSpan>(60 * 60 * 1000);
        private static TimeSpan GetUtcOffset(string timeZoneId)
        {
            return _utcOffsetsCache.GetOrAdd(timeZoneId, tzId =>
            {
                var tZ = DateTimeUtils.FindTimeZoneById(tzId);
                var utcNow = DateTime.UtcNow;
                var offset = TimeZoneInfo.ConvertTimeFromUtc(utcNow, tZ) - utcNow;
                return offset;
            }, TimeSpan.FromHours(5));
        }

        public static DateTime ToUtc(this DateTime dateTime, string fromTimeZoneId)
        {
            var offset = GetUtcOffset(fromTimeZoneId);
            // 14:00 in a +02:00 zone gives 12:00. Kind is Unspecified so later conversions do not
            // treat it as local or UTC.
            return DateTime.SpecifyKind(dateTime - offset, DateTimeKind.Unspecified);
        }

        public static DateTime FromUtc(this DateTime utcDateTime, string toTimeZoneId)
        {
            var tZ = GetUtcOffset(toTimeZoneId);
            return DateTime.SpecifyKind(utcDateTime + tZ, DateTimeKind.Unspecified);
        }

        //http://stackoverflow.com/a/95829
        /// <summary>
        /// truncates the date down to the specified precision (in ticks)
        /// </summary>
        public static DateTime Trim(this DateTime date, long roundTicks)
        {
            // Keeps the input's Kind; a roundTicks of zero throws DivideByZeroException.
            return new DateTime(date.Ticks - (date.Ticks % roundTicks), date.Kind);
        }

        /// <summary>
        /// Reverse of ToU: converts from the current user's zone to the instance zone.
        /// </summary>
        public static DateTime FromU(this DateTime dateTime)
        {
            try
            {
                //#632
                var userInfo = UserUtils.CurrentUserInfo;
                if (string.IsNullOrEmpty(userInfo.TimezoneID)) return dateTime;

                var settings = Settings.Get(userInfo.InstanceID);
                return dateTime.ToUtc(userInfo.TimezoneID).FromUtc(settings.TimezoneID);
            }
            catch
            {
                //we call this function a LOT across application, so any error here will flood the logs and destroy HDD
                return dateTime;
            }
        }

        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // Adding 7 keeps the remainder non-negative: Wednesday with a Monday start gives
            // (7+3-1)%7 = 2 days back; Sunday gives 6.
            var diff = (7 + (dt.DayOfWeekFast() - startOfWeek)) % 7;
            return dt.AddDays(-1 * diff).Date;
        }

        /// <summary>
        /// returns current time in given instance's timezone
        /// </summary>
        public static DateTime GetCurrTime(int instanceId)
        {
            var instance = Settings.Get(instanceId);
            return GetCurrTime(instance);
        }

        /// <summary>
        /// returns current time in given instance's timezone
        /// </summary>
        public static DateTime GetCurrTime(this InstanceSettings settings)
        {
            return DateTime.UtcNow.FromUtc(settings.TimezoneID);
        }
    }
}
