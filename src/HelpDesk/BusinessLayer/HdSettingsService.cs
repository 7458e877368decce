/*
 * Gives one request-scoped view of the current instance: its ID, settings and current time, each
 * loaded on first use and then cached in fields. ToAgoString turns a date into relative text by
 * comparing it with the cached CurrTime and picks the wording from LangCache.
 * GetPriorityDescription serves the four built-in levels from the same cache and passes other
 * values on with the instance ID.
 */
using System;
using HelpDesk.Resources;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	//helpdesk features common to both MSP and supportdesk single instance
	public class HdSettingsService
	{
		private Settings.InstanceSettings _settings = null;
		public Settings.InstanceSettings HdSettings
		{
			get
			{
				if (_settings == null)
					_settings = Settings.Get(CurrentInstanceID);
				return _settings;
			}
		}

		/// <summary>
		/// -1 means not yet resolved; the first read loads and keeps the ID.
		/// </summary>
		private int _currentInstanceId = -1;
		public int CurrentInstanceID
		{
			get
			{
				if (_currentInstanceId == -1)
					_currentInstanceId = Instance.GetCurrentInstanceID();
				return _currentInstanceId;
			}
		}

		public string CurrentInstanceName => Instance.GetInstanceName(CurrentInstanceID);

		public string ToAgoString(DateTime date, string defaultFormatString = "d", int agoThresholdDays = 30, bool withTime = false, bool showInUserTimeZone = false)
		{
			// CurrTime is fixed on first read, so all calls on one service compare against the
			// same moment.
			var currTime = CurrTime;
			var diff = currTime - date;

			var totalSecondsDiff = Math.Abs(diff.TotalSeconds);
			
			if (totalSecondsDiff < 60)
				return diff.Seconds + " " + LangCache.SecondsAgo;

			// 3000 seconds is 50 minutes. For example, a 90-second gap gives diff.Minutes = 1.
			if (totalSecondsDiff < 3000)
				return diff.Minutes + " " + LangCache.MinutesAgo; 

			// Up to 12 hours, hours are shown. A 55-minute gap has diff.Hours = 0, which is shown
			// as 1.
			if (totalSecondsDiff < 12 * 3600)
				return (diff.Hours == 0 ? 1 : diff.Hours) + " " + LangCache.HoursAgo; 

			// The calendar-day checks below use the user's time zone only when asked; the
			// thresholds above use raw times.
			if (showInUserTimeZone)
			{
				currTime = currTime.ToU(HdSettings.TimezoneID);
				date = date.ToU(HdSettings.TimezoneID);
			}

			// A gap over 12 hours but still on the same calendar date is also given in hours.
			if (currTime.Date == date.Date)
				return (diff.Hours == 0 ? 1 : diff.Hours) + " " + LangCache.HoursAgo; 

			if (currTime.Date == date.Date.AddDays(1))
				return LangCache.Yesterday + (withTime ? ", " + date.ToString("t") : "");

			// The default threshold is 30 days, or 2,592,000 seconds. The count comes from
			// calendar dates, so a date three midnights back gives 3.
			if (totalSecondsDiff < agoThresholdDays * 24 * 3600)
				return (currTime.Date - date.Date).Days + " " + LangCache.DaysAgo + (withTime ? ", " + date.ToString("t") : "");

			return date.ToString(defaultFormatString);
		}

		private DateTime? _currTime = null;
		public DateTime CurrTime
		{
			get
			{
				if (_currTime.HasValue)
					return _currTime.Value;

				_currTime = HdSettings.GetCurrTime();

				return _currTime.Value;
			}
		}


		public class LangStringsCache
		{
			private string _secondsAgo;
			/// <summary>
			/// Each text is read from LangStrings once per cache instance; a null result would be
			/// fetched again on the next access.
			/// </summary>
			public string SecondsAgo => _secondsAgo ?? (_secondsAgo = LangStrings.SecondsAgo);
			private string _minutesAgo;
			public string MinutesAgo => _minutesAgo ?? (_minutesAgo = LangStrings.MinutesAgo);
			private string _hoursAgo;
			public string HoursAgo => _hoursAgo ?? (_hoursAgo = LangStrings.HoursAgo);
			private string _daysAgo;
			public string DaysAgo => _daysAgo ?? (_daysAgo = LangStrings.DaysAgo);
			private string _yesterday;
			public string Yesterday => _yesterday ?? (_yesterday = LangStrings.Yesterday);

			private string _new;
			public string New => _new ?? (_new = LangStrings.New);
			private string _updByCust;
			public string UpdByCust => _updByCust ?? (_updByCust = LangStrings.UpdByCust);
			private string _updByTech;
			public string UpdByTech => _updByTech ?? (_updByTech = LangStrings.UpdByTech);
			private string _updForTech;
			public string UpdForTech => _updForTech ?? (_updForTech = LangStrings.UpdForTech);
			private string _statusClosed;
			public string StatusClosed => _statusClosed ?? (_statusClosed = LangStrings.StatusClosed);
			private string _cancel;
			public string Cancel => _cancel ?? (_cancel = LangStrings.Cancel);


			private string _priorityLow;
			public string PriorityLow => _priorityLow ?? (_priorityLow = LangStrings.PriorityLow);
			private string _priorityNormal;
			public string PriorityNormal => _priorityNormal ?? (_priorityNormal = LangStrings.PriorityNormal);
			private string _priorityHigh;
			public string PriorityHigh => _priorityHigh ?? (_priorityHigh = LangStrings.PriorityHigh);
			private string _priorityCritical;
			public string PriorityCritical => _priorityCritical ?? (_priorityCritical = LangStrings.PriorityCritical);
		}
		public LangStringsCache LangCache { get; } = new LangStringsCache();

		public string GetPriorityDescription(int priority)
		{
			switch (priority)
			{
				case -1: return LangCache.PriorityLow;
				case 0: return LangCache.PriorityNormal;
				case 1: return LangCache.PriorityHigh;
				case 2: return LangCache.PriorityCritical;
				default:
					// Values other than -1 to 2 are looked up for the current instance.
					return TicketPriority.GetPriorityDescription(priority, CurrentInstanceID);
			}
		}
	}
}
