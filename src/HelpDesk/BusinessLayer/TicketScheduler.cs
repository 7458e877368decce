/*
 * Creates tickets from recurring schedules. Each call to CreateScheduledTicketsAsync reads every
 * schedule joined to its template ticket, works out the next run with GetNextScheduleDate and
 * AddPeriodsToDate, and for runs due within 30 minutes queues a delayed task that creates or
 * reopens the ticket. The static queue of template IDs and the semaphore guarding it are shared by
 * the scan and all delayed tasks, so a template has at most one pending task. Each creation
 * updates hdIssueSchedule and records the new ticket in hdScheduledIssues, which the lookup and
 * delete methods use to map a generated ticket back to its template.
 */
using Dapper;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer {
	public class TicketScheduler {
		/// <summary>
		/// Schedule row as returned to callers; IssueID is the template ticket whose subject, body
		/// and fields each recurrence copies.
		/// </summary>
		public class ScheduledTicket {
			public int IssueID { get; set; }
			public string Subject { get; set; }
			public int FreqType { get; set; }
			public int PrevRepeatsCount { get; set; }
			public bool ReopenOriginal { get; set; }
			public DateTime FirstRecurrenceDate { get; set; }
		}

		/// <summary>
		/// Adds the template ticket's own columns needed to build the new ticket and its due date;
		/// used only by the scan.
		/// </summary>
		private class ScheduledTicketDto : ScheduledTicket {
			public int Priority { get; set; }
			public int InstanceID { get; set; }
			public int UserID { get; set; }
			public int CategoryID { get; set; }
			public int StatusID { get; set; }
			public string Body { get; set; }
			public DateTime? DueDate { get; set; }
			public DateTime IssueDate { get; set; }
			public DateTime? LastRecurrenceDate { get; set; }
		}

		/// <summary>
		/// Template IDs with a pending delayed creation; read and changed only while holding
		/// _schedulerLock, since HashSet is not thread-safe.
		/// </summary>
		static HashSet<int> _ticketQueue = new();
		/// <summary>
		/// A one-slot semaphore instead of lock because holders await while inside it.
		/// </summary>
		static SemaphoreSlim _schedulerLock = new(1, 1);

		public static void AddOrUpdateScheduledTicket(int instanceId, int ticketId, DateTime firstRecurrence, TicketSchedulePeriod period, bool reopenOriginal) {
			throw new UIFriendlyException("Sorry, adding recurring tickets not supported in trial/demo version.");
		}

		/// <summary>
		/// ticketId may be a generated ticket or the template: the lookup maps a generated ID to
		/// its template and yields 0 when there is no such row, in which case the ID itself is
		/// treated as the template. Links to past generated tickets and the schedule are then both
		/// removed.
		/// </summary>
		public static void DeleteScheduleById(int ticketId) {
			using var cn = DBUtils.GetNewOpenConnection();
			var originalTicketId = cn.ExecuteScalar<int>("SELECT OriginalIssueID FROM hdScheduledIssues WHERE ScheduledIssueID=@ScheduledIssueID", new { ScheduledIssueID = ticketId });
			if (originalTicketId == 0) { originalTicketId = ticketId; }
			cn.Execute("DELETE FROM hdScheduledIssues WHERE OriginalIssueID=@IssueID", new { IssueID = originalTicketId });
			cn.Execute("DELETE FROM hdIssueSchedule WHERE IssueID=@IssueID", new { IssueID = originalTicketId });
		}

		public static async Task CreateScheduledTicketsAsync(CancellationToken cancellationToken) {
			//let's take all the scheduled tickets in our database
			IEnumerable<ScheduledTicketDto> tickets;

			// First phase: snapshot all schedules, leaving out templates already queued so a
			// still-waiting task is not queued twice.
			await _schedulerLock.WaitAsync(cancellationToken);
			try {
				const string query =
					@"SELECT hdIssues.IssueID, hdIssues.Priority, hdIssues.InstanceID, hdIssues.UserID,
								hdIssues.CategoryID, hdIssues.StatusID, hdIssues.Subject, hdIssues.Body,
								hdIssueSchedule.FreqType, hdIssueSchedule.FirstRecurrenceDate, hdIssueSchedule.PrevRepeatsCount, hdIssueSchedule.ReopenOriginal,
								hdIssues.DueDate, hdIssues.IssueDate, hdIssueSchedule.LastRecurrenceDate
							FROM hdIssues
							INNER JOIN hdIssueSchedule ON hdIssues.IssueID = hdIssueSchedule.IssueID";

				using var cn = DBUtils.GetNewOpenConnection();
				tickets = DBUtils.Query<ScheduledTicketDto>(cn, query, null).Where(t => !_ticketQueue.Contains(t.IssueID)).ToList();
			} finally {
				_schedulerLock.Release();
			}

			//now, filter out and take the ones suitable for creation

			await _schedulerLock.WaitAsync(cancellationToken);
			try {
				// Second phase runs under the lock again because it changes the queue; releasing
				// it between phases lets pending tasks run during the database read.
				foreach (var t in tickets) {
					if (cancellationToken.IsCancellationRequested) {
						return;
					}
					// Per-ticket try, so one failing schedule is logged and reported without
					// stopping the rest.
					try {
						var instanceId = t.InstanceID;

						if (Instance.IsInstanceExpired(instanceId)) {
							continue;
						}

						if (t.StatusID == TicketStatus.Deleted) {
							continue;
						}

						var settings = Settings.Get(t.InstanceID);

						var now = DateTimeUtils.GetCurrTime(t.InstanceID);
						var warnTaskCreationTime = now.AddMinutes(30);

						// The next run falls on today or later; if it is on the same calendar day
						// as the last recurrence, the schedule already fired today and is skipped.
						var scheduledTime = GetNextScheduleDate(t.FirstRecurrenceDate, now, (TicketSchedulePeriod)t.FreqType, settings, t.PrevRepeatsCount);

						//sanity check
						if (t.LastRecurrenceDate != null && scheduledTime.Date == t.LastRecurrenceDate.Value.Date) {
							continue;
						}

						// Runs due within the next 30 minutes, or already past, are queued now;
						// later ones wait for a later scan.
						if (scheduledTime < warnTaskCreationTime)
						{
							// A past run gets no delay, so it is created as soon as its task gets
							// the lock.
							var extraWait = scheduledTime <= now ? TimeSpan.Zero : scheduledTime - now;

							// The due date keeps the template's offset from issue to due date,
							// measured from creation time, then is put back at the template's due
							// time of day. Example: issued at 09:00 and due two days later at
							// 17:00 gives an offset of 2 days 8 hours; with now at 10:00 and no
							// wait that lands at 18:00 two days ahead, reset to 17:00.
							DateTime? dueDate = t.DueDate;
							if (dueDate != null) {
								var dueTimeOfDay = dueDate.Value.TimeOfDay;
								dueDate = now.Add(dueDate.Value - t.IssueDate).Add(extraWait);
								dueDate = dueDate.Value.Date.Add(dueTimeOfDay);
							}


							// Add returns false when the ID is already queued, so a template never
							// gets a second pending task.
							if (_ticketQueue.Add(t.IssueID)) {
								// The delayed task is not awaited: the scan returns while tasks
								// wait on their own and reacquire the lock later.
								Task.Delay(extraWait, cancellationToken).ContinueWith(async task => {

									await _schedulerLock.WaitAsync(cancellationToken);
									try {
										if (cancellationToken.IsCancellationRequested) {
											return;
										}
										if (!_ticketQueue.Contains(t.IssueID)) {
											return;
										}

										// Runs while holding the lock, so ticket creations never
										// overlap each other or a scan phase.
										await AddScheduledTicketAsync(t.IssueID, t.InstanceID, t.CategoryID,
										   t.Priority, t.Subject, t.Body, t.UserID,
										   t.ReopenOriginal, dueDate, (TicketSchedulePeriod)t.FreqType);
										// AddScheduledTicketAsync catches its own exceptions, so
										// the entry is removed even when creation fails, letting a
										// later scan retry.
										_ticketQueue.Remove(t.IssueID);
									} finally {
										_schedulerLock.Release();
									}
								});
							}
						}
					} catch (Exception ex) {
						ExceptionHandler.LogException("Error in scheduling job", ex);
						ExceptionHandler.SendErrorReport(ex);
					}
				}
			} finally {
				_schedulerLock.Release();
			}
		}

		public static ScheduledTicket GetScheduledTicketOriginal(int ticketId) {
			using var cn = DBUtils.GetNewOpenConnection();
			// Finds the template for either a generated ticket or a template with past generated
			// tickets; with no link row the ID itself is used, and a template without a schedule
			// yields null.
			var originalTicketId = cn.ExecuteScalar<int?>("SELECT OriginalIssueID FROM hdScheduledIssues WHERE ScheduledIssueID=@ticketId OR OriginalIssueID=@ticketId", new { ticketId }) ?? ticketId;
			return DBUtils.Query<ScheduledTicket>(cn, "SELECT IssueID, FreqType, FirstRecurrenceDate, ReopenOriginal FROM hdIssueSchedule WHERE IssueID=@originalTicketId", new { originalTicketId }).FirstOrDefault();
		}

		private static async Task AddScheduledTicketAsync(int originalTicketId, int instanceId, int categoryId, int priority, string subject, string body, int userId, bool reopenOriginal, DateTime? dueDate, TicketSchedulePeriod period) {
			try {
				// Not opened here; Dapper opens and closes a closed connection around each
				// command.
				using var cn = DBUtils.GetNewConnection();
				await SqlApplicationLock.RunOrSkip(async () => {
					var curdate = DateTimeUtils.GetCurrTime(instanceId);

					const string updateIssueSchedule = "UPDATE hdIssueSchedule SET PrevRepeatsCount=PrevRepeatsCount+1, LastRecurrenceDate=@LastRecurrenceDate WHERE IssueID=@IssueID";

					//sanity check
					var lastRecurrenceDate = cn.ExecuteScalar<DateTime?>("SELECT LastRecurrenceDate FROM hdIssueSchedule WHERE IssueID=@IssueID", new { IssueID = originalTicketId });
					// Skips when the last recurrence is within 20 minutes either side of now;
					// Duration makes the gap positive whichever date is later.
					if (lastRecurrenceDate.HasValue && (curdate - lastRecurrenceDate.Value).Duration().TotalMinutes < 20) {
						return;
					}

					var newTicketId = 0;
					// Reopening reuses the template ticket, so no new ticket, link, tags or
					// hdScheduledIssues row is created.
					if (reopenOriginal) {
						await TicketUtils.ReOpenTicket(originalTicketId, userId);
					} else {
						// Only set custom field values are copied to the new ticket.
						var fieldValues = CustomFields.GetFieldValues(originalTicketId, instanceId: instanceId, returnUnsetFields: false, categoryId, AccessType.ForAdminsOnly)
							.SafeToDictionary(f => f.FieldID, f => f.Value);

						newTicketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, subject, body, priority, instanceId,
							customFieldValues: fieldValues, dueDate: dueDate, origin: TicketOrigin.Scheduler);

						// A zero ID means creation failed; the schedule is left unchanged, so a
						// later scan computes the same run and tries again.
						if (newTicketId == 0)
							return;

						TicketUtils.LinkTickets(originalTicketId, newTicketId);

						//copy tags from the original ticket to the new one
						await TagUtils.MultitagTicket(TagUtils.GetTicketTags(originalTicketId), instanceId, newTicketId, true, true);
					}
					// Counting the repeat and stamping this run is what makes the scan's same-day
					// check and the 20-minute check skip it afterwards.
					cn.Execute(updateIssueSchedule, new { IssueID = originalTicketId, LastRecurrenceDate = curdate });
					if (!reopenOriginal) {
						cn.Execute("INSERT INTO hdScheduledIssues (ScheduledIssueID, OriginalIssueID) VALUES (@ScheduledIssueID, @OriginalIssueID)", new { ScheduledIssueID = newTicketId, OriginalIssueID = originalTicketId });
					}
					// A once-only schedule is deleted after its single run.
					if (period == TicketSchedulePeriod.None) {
						cn.Execute("DELETE FROM hdIssueSchedule WHERE IssueID=@IssueID", new { IssueID = originalTicketId });
					}
				}, "Scheduler");
			} catch (Exception ex) {
				ExceptionHandler.LogException("Error in AddScheduledTicket", ex);
				ExceptionHandler.SendErrorReport(ex);
			}
		}

		/// <summary>
		/// Returns the first run on or after today's midnight, keeping the start's time of day, so
		/// it can be earlier than now. Example: daily, started five days ago at 08:00, now 10:00:
		/// moved to yesterday 08:00, one step gives today 08:00, which the scan treats as due at
		/// once.
		/// </summary>
		public static DateTime GetNextScheduleDate(DateTime taskRepeatStart, DateTime now, TicketSchedulePeriod period, Settings.InstanceSettings settings, int prevRepeatsCount) {
			if (period == TicketSchedulePeriod.None) {
				// Once-only: the start date until it has run, then DateTime.MaxValue so it never
				// falls inside the 30-minute window.
				return prevRepeatsCount > 0 ? DateTime.MaxValue : taskRepeatStart;
			}

			var result = taskRepeatStart;
			if (period is TicketSchedulePeriod.Day or TicketSchedulePeriod.Workday) {
				//if it's reccurent every day\workday - we need to cut the time from the scheduled time
				//for the ability to find the next ticket streak over
				if (taskRepeatStart < now.Date) {
					// Jumping to yesterday avoids walking day by day from a far past start; the
					// loop below then steps it forward.
					result = (now.AddDays(-1).Date).Add(taskRepeatStart.TimeOfDay);
				}
			}

			// Compares with the date, not the time, so a run earlier today is returned rather than
			// pushed to the next period.
			while (result < now.Date) {
				result = AddPeriodsToDate(result, period, 1, settings);
			}


			return result;
		}

		/// <summary>
		/// Month-based steps use AddMonths, which clamps to the month's last day, so a start on the
		/// 31st becomes the 30th in a 30-day month and stays there when steps are chained.
		/// </summary>
		public static DateTime AddPeriodsToDate(DateTime date, TicketSchedulePeriod period, int repeats, Settings.InstanceSettings settings) {
			switch (period) {
				case TicketSchedulePeriod.Month:
					return date.AddMonths(repeats);
				case TicketSchedulePeriod.Week:
					return date.AddDays(7 * repeats);
				case TicketSchedulePeriod.BiWeek:
					return date.AddDays(14 * repeats);
				case TicketSchedulePeriod.BiMonth:
					return date.AddMonths(2 * repeats);
				case TicketSchedulePeriod.Quarter:
					return date.AddMonths(3 * repeats);
				case TicketSchedulePeriod.HalfYear:
					return date.AddMonths(6 * repeats);
				case TicketSchedulePeriod.Year:
					return date.AddYears(repeats);
				case TicketSchedulePeriod.Day:
					return date.AddDays(repeats);
				case TicketSchedulePeriod.Workday:
					return DateTimeUtils.AddWorkDays(date, repeats, settings);
				case TicketSchedulePeriod.None:
					// Once-only has no next period: zero or fewer repeats keep the date, any more
					// give DateTime.MaxValue.
					return repeats <= 0 ? date : DateTime.MaxValue;
				case TicketSchedulePeriod.MonthlyFirstMonday:
				case TicketSchedulePeriod.MonthlyFirstTuesday:
				case TicketSchedulePeriod.MonthlyFirstWednesday:
				case TicketSchedulePeriod.MonthlyFirstThursday:
				case TicketSchedulePeriod.MonthlyFirstFriday:


				case TicketSchedulePeriod.MonthlySecondMonday:
				case TicketSchedulePeriod.MonthlySecondTuesday:
				case TicketSchedulePeriod.MonthlySecondWednesday:
				case TicketSchedulePeriod.MonthlySecondThursday:
				case TicketSchedulePeriod.MonthlySecondFriday:


				case TicketSchedulePeriod.MonthlyThirdMonday:
				case TicketSchedulePeriod.MonthlyThirdTuesday:
				case TicketSchedulePeriod.MonthlyThirdWednesday:
				case TicketSchedulePeriod.MonthlyThirdThursday:
				case TicketSchedulePeriod.MonthlyThirdFriday:

				case TicketSchedulePeriod.MonthlyFourthMonday:
				case TicketSchedulePeriod.MonthlyFourthTuesday:
				case TicketSchedulePeriod.MonthlyFourthWednesday:
				case TicketSchedulePeriod.MonthlyFourthThursday:
				case TicketSchedulePeriod.MonthlyFourthFriday:
					// Nth-weekday periods are read from the enum's number: the last digit is the
					// DayOfWeek value and the tens digit the 1-based occurrence, so a value ending
					// in 21 picks the second Monday of the month repeats months ahead, at the
					// input's time of day.
					return DateTimeUtils.AllDaysInMonth(date.AddMonths(repeats)).Where(d => (int)d.DayOfWeek == ((int)period) % 10)
						.ElementAt(((int)period / 10 % 10) - 1).Add(date.TimeOfDay);
			}

			// Any period value not listed above throws.
			throw new ArgumentOutOfRangeException();
		}

		/// <summary>
		/// Counts the k of at least 1 for which date plus k periods is not after now, both cut to
		/// the minute. Example: daily, date exactly three days ago gives 3; three days minus one
		/// hour ago gives 2.
		/// </summary>
		public static int GetNumberOfPeriodsSinceDate(DateTime date, TicketSchedulePeriod period, Settings.InstanceSettings settings) {
			var now = DateTimeUtils.Floor(DateTimeUtils.GetCurrTime(settings), TimeSpan.FromMinutes(1));
			date = DateTimeUtils.Floor(date, TimeSpan.FromMinutes(1));
			var repeats = 0;

			date = AddPeriodsToDate(date, period, 1, settings);
			while (date <= now) {
				date = AddPeriodsToDate(date, period, 1, settings);
				repeats++;
			}

			return repeats;
		}

		public static IEnumerable<ScheduledTicket> GetScheduledTicketsForInstance(int instanceId, int categoryId = 0) {
			using var cn = DBUtils.GetNewOpenReportsConnection();
			// The category filter is added only for a positive categoryId; the parameter is passed
			// either way.
			var query = @"SELECT hdIssueSchedule.*, Subject FROM hdIssueSchedule 
					JOIN hdIssues ON hdIssues.IssueID = hdIssueSchedule.IssueID
					WHERE hdIssues.InstanceID = @instanceId " + (categoryId > 0 ? "AND CategoryID=@categoryId" : "") + " ORDER BY Subject";
			return DBUtils.Query<ScheduledTicket>(cn, query, new { instanceId, categoryId });
		}

		public static string GetFreqTypeString(int freqType) {
			switch (freqType) {
				case (int)TicketSchedulePeriod.Workday: return "Daily on workdays";
				case (int)TicketSchedulePeriod.None: return "Repeat once";
				case (int)TicketSchedulePeriod.Day: return "Daily";
				case (int)TicketSchedulePeriod.Week: return "Weekly";
				case (int)TicketSchedulePeriod.BiWeek: return "Bi-Weekly";
				case (int)TicketSchedulePeriod.Month: return "Monthly";
				case (int)TicketSchedulePeriod.BiMonth: return "Bi-Monthly";
				case (int)TicketSchedulePeriod.Quarter: return "Quarterly";
				case (int)TicketSchedulePeriod.HalfYear: return "Half-year";
				case (int)TicketSchedulePeriod.Year: return "Yearly";

			}

			// Other values from 1001 to 1049 are read digit by digit as in AddPeriodsToDate: 1021
			// gives "2nd Monday of every month".
			if (freqType > 1000 && freqType < 1050) {
				return GetOrdinal((freqType / 10 % 10)) + " " + ((DayOfWeek)((int)freqType % 10)).ToString() + " of every month";
			} else {
				return string.Empty;
			}
		}

		/// <summary>
		/// The suffix is chosen from the last digit only.
		/// </summary>
		private static string GetOrdinal(int num) {
			switch (num % 10) {
				case 1: return num.ToString() + "st";
				case 2: return num.ToString() + "nd";
				case 3: return num.ToString() + "rd";
				default: return num.ToString() + "th";
			}
		}
	}
}
