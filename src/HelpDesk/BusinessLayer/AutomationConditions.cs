/*
 * Defines the conditions a rule checks against a ticket. Each class keeps its settings in
 * properties and overrides CheckConditionInternal, which returns true when the ticket matches.
 * Time-based conditions compare against the instance's current time, using either calendar time or
 * working hours through DateTimeUtils.TimeDiff with the instance settings. The last two conditions
 * look only at the optional ExtraTicketData describing what changed in the update, and return
 * false when it is absent.
 */
using Dapper;
using Jitbit.Utils;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace HelpDesk.BusinessLayer
{
    #region ticket update conditions

    [Description("Ticket is overdue by...")]
    public class OverdueCondition : AutomationCondition
    {
        public int OverdueHours { get; set; }
        public bool ConsiderWorkingHours { get; set; }

        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            // A ticket without a due date is never overdue.
            if (ticket.DueDate == null) return false;

            if (ConsiderWorkingHours)
            {
                var instanceSettings = Settings.Get(ticket.InstanceID);

                // The working-hours difference is truncated to whole hours before the strict
                // comparison. With OverdueHours 4, a difference of 4.9 working hours gives 4 > 4,
                // which is false; 5.0 hours gives true.
                return (int)DateTimeUtils.TimeDiff(instanceSettings, ticket.DueDate.Value, DateTimeUtils.GetCurrTime(instanceSettings), OverdueHours).TotalHours > OverdueHours;
            }

            // Calendar check: the condition holds once the due date plus OverdueHours is earlier
            // than now.
            return ticket.DueDate.Value.AddHours(OverdueHours) < DateTimeUtils.GetCurrTime(ticket.InstanceID);
        }
    }

    [Description("Ticket was created more than X time ago...")]
    public class CreationDateCondition : AutomationCondition
    {
        public int HoursAgo { get; set; }

        /// <summary>
        /// Minutes part of the timespan
        /// </summary>
        public int Minutes { get; set; }
        /// <summary>
        /// Seconds part of the timespan
        /// </summary>
        public int Seconds { get; set; }
        public bool WorkingHours { get; set; }

        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            if (WorkingHours)
            {
                var instanceSettings = Settings.Get(ticket.InstanceID);

                // The threshold is HoursAgo, Minutes and Seconds combined; for example 1, 30, 0
                // means 90 minutes of working time must have passed since creation, strictly more.
                return DateTimeUtils.TimeDiff(instanceSettings, ticket.IssueDate, DateTimeUtils.GetCurrTime(instanceSettings), HoursAgo) > new TimeSpan(HoursAgo, Minutes, Seconds);
            }

            // Calendar check: true once creation time plus the same span is earlier than now.
            return ticket.IssueDate.Add( new TimeSpan(HoursAgo, Minutes, Seconds) ) < DateTimeUtils.GetCurrTime(ticket.InstanceID);
        }
    }

    [Description("Ticket is 'on-behalf', logged by technician X...")]
    public class LoggedByCondition : AutomationCondition
    {
        public int UserID { get; set; }

        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            using (var db = DBUtils.GetNewOpenConnection())
            {
                // No user configured means the condition never matches.
                if (UserID == 0) return false;
                // ExecuteScalar<int> returns 0 when the ticket has no on-behalf record, so such
                // tickets never match a nonzero UserID.
                var loggedById = db.ExecuteScalar<int>("SELECT SubmittedByUserID FROM hdOnBehalfIssues WHERE IssueID=@IssueID", new { IssueID = ticket.TicketID });
                return loggedById == UserID;
            }
        }
    }

    [Description("Ticket is assigned to a deactivated tech...")]
    public class AssignedToDisabledCondition : AutomationCondition
    {
        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            // An unassigned ticket never matches; otherwise the result is the assignee's Disabled
            // flag.
            if (ticket.AssignedToUserID.HasValue)
                return UserUtils.GetUserInfoById(ticket.AssignedToUserID.Value).Disabled;

            return false;
        }
    }

    [Description("Ticket has tag...")]
    public class TagCondition : AutomationCondition
    {
        public int TagID { get; set; }

        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            // TagID 0 never matches; otherwise the ticket's current tag ids must include it.
            return TagID != 0 && ticket.TagIDs.Contains(TagID);
        }
    }

    [Description("Custom field equals...")]
    public class CustomFieldCondition : AutomationCondition
    {
        public int FieldId { get; set; }
        public string FieldValue { get; set; }

        public bool GreaterThan { get; set; }

        /// <summary>
        /// Checks run in a fixed order: checkbox, both empty, wildcard text, numeric option id for
        /// combos, greater-than, then trimmed case-insensitive equality. The first check that
        /// applies decides the result.
        /// </summary>
        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            try
            {
                var customField = ticket.GetCustomField(FieldId);

                if (customField is null) return false;

                var cfValue = customField.Value;
                if (customField.Type == CustomFieldType.Checkbox)
                {
                    // Checkbox values are compared as booleans, so an unchecked box matches
                    // FieldValue "false".
                    if (Convert.ToBoolean(cfValue) == Convert.ToBoolean(FieldValue))
                        return true;
                    else
                        return false;
                }

                // A null field value matches an empty or blank FieldValue; if only one side is
                // missing, there is no match.
                if (cfValue is null && string.IsNullOrWhiteSpace(FieldValue))
                    return true; //both are empty, must be a match

                if (cfValue is null || FieldValue is null)
                    return false;

                if (customField.Type is CustomFieldType.Text or CustomFieldType.MultilineText)
                {
                    // A '*' in the pattern turns on wildcard matching for text fields, against the
                    // lowercased field value.
                    if (FieldValue.Contains('*'))
                        return StringUtils.Like(cfValue.ToString().ToLower(), FieldValue);
                }

                // For combo fields, a numeric FieldValue is compared with the selected option's id
                // instead of its text.
                if (customField.Type is CustomFieldType.SelectionCombo && StringUtils.IsNumeric(FieldValue))
                {
                    return Convert.ToInt32(FieldValue) == customField.OptionID;
                }

                // Greater-than applies only to number and date fields, parsed on both sides. For
                // example, value "12.5" against "10" is true; other types or unparsable values
                // give false.
                if (GreaterThan)
                {
                    if (customField.Type == CustomFieldType.Number)
                    {
                        if (double.TryParse(cfValue.ToString(), out var doubleValueCf) &&
                            double.TryParse(FieldValue, out var doubleValueTemplate))
                            return doubleValueCf > doubleValueTemplate;
                    }
                    else if (customField.Type is CustomFieldType.DateAndTime or CustomFieldType.Date)
                    {
                        if (DateTime.TryParse(cfValue.ToString(), out var doubleValueCf) &&
                            DateTime.TryParse(FieldValue, out var doubleValueTemplate))
                            return doubleValueCf > doubleValueTemplate;
                    }

                    return false;
                }

                // Example: field value " Yes " matches FieldValue "yes", assuming EqualsTrimmed
                // trims both sides.
                return cfValue.ToString().EqualsTrimmed(FieldValue, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any exception is reported and treated as no match, so one bad field does not
                // stop the rule.
                ExceptionHandler.SendErrorReport(ex);
                return false;
            }
        }
    }

    [Description("Custom field was updated and the field is...")]
    public class UpdatedCustomFieldCondition : AutomationCondition
    {
        public int FieldId { get; set; }

        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            try
            {
                // Matches only when the update carried field data and the changed field is the
                // configured one.
                return extraTicketData is not null && extraTicketData.FieldId == FieldId;
            }
            catch
            {
                return false;
            }
        }
    }

    [Description("Tag has been added to ticket and the tag is...")]
    public class AddedTagCondition : AutomationCondition
    {
        public int TagID { get; set; }

        protected override bool CheckConditionInternal(AutomationTicketInfo ticket, AutomationRule.ExtraTicketData? extraTicketData = null)
        {
            try
            {
                // Matches only when the update carried the added tag ids and they include TagID.
                return extraTicketData is not null && extraTicketData.TagIDs.Contains(TagID);
            }
            catch
            {
                return false;
            }
        }
    }

    #endregion
}
