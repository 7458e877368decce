/*
 * Backs the automation rule editor. Create loads a rule by instance and id, together with its ten
 * most recent executions. SaveRule copies the form values onto Rule and persists them with
 * SaveToDb. The parameterless constructor supplies a new AutomationRule, so SaveRule also works
 * for a rule that does not exist yet.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System;
using System.Collections.Generic;

namespace HelpDesk.Models
{
    public class EditRuleModel
    {
        public int RuleId { get; set; }
        public AutomationRule Rule { get; private set; }
        public IEnumerable<RuleExecutionLogEntry> ExecutionLogEntries { get; set; }

        /// <summary>
        /// One execution, identified by the comment it produced. TicketID and ExecutionDate come
        /// from that comment's IssueID and CommentDate.
        /// </summary>
        public class RuleExecutionLogEntry
        {
            public int CommentID { get; set; }
            public int RuleID { get; set; }
            public DateTime ExecutionDate { get; set; }
            public int TicketID { get; set; }
        }

        public static EditRuleModel Create(int ruleId, int instanceId)
        {
            var model = new EditRuleModel();

            model.RuleId = ruleId;
            model.Rule = AutomationRule.GetRuleById(instanceId, ruleId);

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                // Newest first by comment id, limited to 10 rows. The join drops log entries whose
                // comment row is missing.
                model.ExecutionLogEntries = conn.Query<RuleExecutionLogEntry>(@"SELECT TOP 10 RuleID, AutomationExecutionLog.CommentID, IssueID as TicketID, CommentDate as ExecutionDate
					FROM dbo.AutomationExecutionLog 
					JOIN hdComments on hdComments.CommentID = AutomationExecutionLog.CommentID
					WHERE RuleID = @ruleId ORDER BY AutomationExecutionLog.CommentID DESC
					", new { ruleId });
            }

            return model;
        }

        public EditRuleModel()
        {
            Rule = new AutomationRule();
        }

        public void SaveRule(int instanceId, string name, string hdnConditions, string hdnActions, string hdnElseActions, int TriggerType, int MatchType, string description, bool nested)
        {
            Rule.RuleName = name;
            // The three JSON strings are applied before the scalar properties. The two int
            // arguments are cast straight to their enums.
            Rule.UpdateActionsAndContidionsFromJson(hdnConditions, hdnActions, hdnElseActions);
            Rule.Type = (TriggerType)TriggerType;
            Rule.MatchType = (ConditionsMatchType)MatchType;
            Rule.InstanceID = instanceId;
            Rule.Description = description;
            Rule.Nested = nested;

            Rule.SaveToDb();
        }
    }
}
