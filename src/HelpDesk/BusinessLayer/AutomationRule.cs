using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Dapper;
using Jitbit.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HelpDesk.BusinessLayer
{
	//the event that runs a rule (the rule editor posts the number)
	public enum TriggerType
	{
		TicketCreated,
		TicketUpdated,
		TicketUpdatedByCustomer,
		TicketClosed,
		TicketReopened,
		TicketDeleted,
		TicketAssigneeChanged,
		TicketCategoryChanged,
		TicketStatusChanged,
		TicketPriorityChanged,
		DueDateChanged,
		TicketOverdue,
		TicketNotUpdated,
		TicketRated,
		TagAdded,
		CustomFieldEdited,
		TriggerManually
	}

	//whether all of a rule's conditions must hold, or any one of them
	public enum ConditionsMatchType
	{
		All,
		Any
	}

	/// <summary>
	/// An automation rule: on its trigger, if its conditions match (MatchType), its actions run on the ticket,
	/// otherwise its else-actions. Stored as XML in AutomationRules (RuleID, InstanceID, RuleXml, OrderByNumber).
	/// </summary>
	public class AutomationRule
	{
		//what the triggering event knows beyond the ticket: the tags just added, the custom field just edited
		public class ExtraTicketData
		{
			public int[] TagIDs { get; set; }
			public int FieldId { get; set; }
		}

		public int RuleID { get; set; }
		public string RuleName { get; set; }
		public string Description { get; set; }
		public TriggerType Type { get; set; }
		public ConditionsMatchType MatchType { get; set; }
		//runs only when another rule triggers it
		public bool Nested { get; set; }
		public bool Disabled { get; set; }
		public int InstanceID { get; set; }
		public DateTime? CreationDate { get; set; }
		public int? CreatorUserID { get; set; }
		public DateTime? UpdateDate { get; set; }
		public int? UpdatedUserID { get; set; }

		public List<AutomationCondition> Conditions { get; set; } = new List<AutomationCondition>();
		public List<AutomationAction> Actions { get; set; } = new List<AutomationAction>();
		public List<AutomationAction> ElseActions { get; set; } = new List<AutomationAction>();

		//every condition and action class, by name: the XML and the editor's JSON name them
		static readonly Dictionary<string, Type> _ruleParts = typeof(AutomationRule).Assembly.GetTypes()
			.Where(t => !t.IsAbstract && (t.IsSubclassOf(typeof(AutomationCondition)) || t.IsSubclassOf(typeof(AutomationAction))))
			.ToDictionary(t => t.Name);

		static readonly XmlSerializer _serializer = new XmlSerializer(typeof(AutomationRule), _ruleParts.Values.ToArray());

		static FastCache<int, List<AutomationRule>> _rulesCache = new(20_000);

		//nesting depth of the rules running in this flow: queued rules run when the outermost one ends
		static readonly AsyncLocal<int> _depth = new AsyncLocal<int>();

		public override string ToString()
		{
			var sb = new StringBuilder();
			using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true }))
				_serializer.Serialize(writer, this);
			return sb.ToString();
		}

		public static AutomationRule FromXml(string xml)
		{
			using var reader = new StringReader(xml);
			return (AutomationRule)_serializer.Deserialize(reader);
		}

		/// <summary>
		/// Replaces the conditions and actions with the editor's: JSON arrays of objects, each naming its class in "Type"
		/// and holding the class's settings, e.g. [{"Type":"CategoryCondition","CategoryId":5,"NOT":false}].
		/// </summary>
		public void UpdateActionsAndContidionsFromJson(string conditionsJson, string actionsJson, string elseActionsJson)
		{
			Conditions = ParseJson(conditionsJson).Select(o =>
			{
				var condition = (AutomationCondition)Activator.CreateInstance(_ruleParts[(string)o["Type"]]);
				condition.InitFromDynamicObj(o);
				return condition;
			}).ToList();
			Actions = ParseActions(actionsJson);
			ElseActions = ParseActions(elseActionsJson);
		}

		static List<AutomationAction> ParseActions(string json)
		{
			return ParseJson(json).Select(o =>
			{
				var action = (AutomationAction)Activator.CreateInstance(_ruleParts[(string)o["Type"]]);
				JsonSerializer.CreateDefault().Populate(o.CreateReader(), action);
				return action;
			}).ToList();
		}

		static IEnumerable<JObject> ParseJson(string json)
		{
			return string.IsNullOrWhiteSpace(json) ? Enumerable.Empty<JObject>() : JArray.Parse(json).Children<JObject>();
		}

		public void SaveToDb()
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				if (RuleID == 0)
					RuleID = cn.ExecuteScalar<int>(@"INSERT INTO AutomationRules (InstanceID, RuleXml, OrderByNumber)
						VALUES (@InstanceID, @RuleXml, (SELECT ISNULL(MAX(OrderByNumber), 0) + 1 FROM AutomationRules WHERE InstanceID=@InstanceID));
						SELECT CAST(SCOPE_IDENTITY() as int)", new { InstanceID, RuleXml = ToString() });
				else
					cn.Execute("UPDATE AutomationRules SET RuleXml=@RuleXml WHERE RuleID=@RuleID AND InstanceID=@InstanceID", new { RuleXml = ToString(), RuleID, InstanceID });
			}
			_rulesCache.Remove(InstanceID);
		}

		static AutomationRule Load(int ruleId, int instanceId, string xml)
		{
			var rule = FromXml(xml);
			rule.RuleID = ruleId;
			rule.InstanceID = instanceId;
			return rule;
		}

		//a fresh copy, so a caller may change and save it
		public static AutomationRule GetRuleById(int instanceId, int ruleId)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			var xml = cn.ExecuteScalar<string>("SELECT RuleXml FROM AutomationRules WHERE RuleID=@ruleId AND InstanceID=@instanceId", new { ruleId, instanceId });
			return xml == null ? null : Load(ruleId, instanceId, xml);
		}

		//the instance's rules in their order (cached: do not change them)
		public static List<AutomationRule> GetRulesByInstanceId(int instanceId)
		{
			return _rulesCache.GetOrAdd(instanceId, i =>
			{
				using var cn = DBUtils.GetNewOpenConnection();
				return cn.Query<(int RuleID, string RuleXml)>("SELECT RuleID, RuleXml FROM AutomationRules WHERE InstanceID=@instanceId ORDER BY OrderByNumber, RuleID", new { instanceId = i })
					.Select(r => Load(r.RuleID, i, r.RuleXml)).ToList();
			}, TimeSpan.FromMinutes(10));
		}

		public static void DeleteRuleById(int ruleId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM AutomationRules WHERE RuleID=@ruleId AND InstanceID=@instanceId", new { ruleId, instanceId });
			_rulesCache.Remove(instanceId);
		}

		public static void ChangeRulesOrderAfterDragAndDrop(int[] orderedRuleIds, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				for (int i = 0; i < orderedRuleIds.Length; i++)
					cn.Execute("UPDATE AutomationRules SET OrderByNumber=@order WHERE RuleID=@ruleId AND InstanceID=@instanceId",
						new { order = i + 1, ruleId = orderedRuleIds[i], instanceId });
			}
			_rulesCache.Remove(instanceId);
		}

		async Task<bool> ConditionsMatchAsync(AutomationTicketInfo ticket, ExtraTicketData extraTicketData)
		{
			foreach (var condition in Conditions)
			{
				var result = await condition.CheckCondition(ticket, extraTicketData);
				if (MatchType == ConditionsMatchType.Any && result)
					return true;
				if (MatchType == ConditionsMatchType.All && !result)
					return false;
			}
			return MatchType == ConditionsMatchType.All || Conditions.Count == 0;
		}

		/// <summary>
		/// Checks the conditions and runs the actions (or else-actions). Returns whether the conditions matched.
		/// A matched "not updated"/"overdue" rule is logged, so the job runs it once per ticket.
		/// </summary>
		public async Task<bool> ProcessRuleAsync(AutomationTicketInfo ticket, int originatorUserId = 0, ExtraTicketData extraTicketData = null)
		{
			if (Disabled || ticket == null || ticket.TicketID == 0 || ticket.AbortFurtherRules)
				return false;

			_depth.Value++;
			try
			{
				var matched = await ConditionsMatchAsync(ticket, extraTicketData);

				if (matched && Type is TriggerType.TicketNotUpdated or TriggerType.TicketOverdue)
				{
					var logTable = Type == TriggerType.TicketNotUpdated ? "NonupdatedAutomationLog" : "OverdueAutomationLog";
					using var cn = DBUtils.GetNewOpenConnection();
					cn.Execute($"INSERT INTO {logTable} (RuleID, IssueID) VALUES (@RuleID, @IssueID)", new { RuleID, IssueID = ticket.TicketID });
				}

				var actions = matched ? Actions : ElseActions;
				if (actions.Count > 0)
				{
					CommentBuffer.AddSystemComment(ticket, 0, $"Automation rule \"{RuleName}\" executed", true, true, null, comment =>
					{
						if (comment == null) return;
						using var cn = DBUtils.GetNewOpenConnection();
						cn.Execute("INSERT INTO AutomationExecutionLog (RuleID, CommentID) VALUES (@RuleID, @CommentID)", new { RuleID, comment.CommentID });
					});
					await RunActionsAsync(actions, ticket, originatorUserId);
				}

				return matched;
			}
			finally
			{
				if (--_depth.Value == 0)
					await RunQueuedRulesAsync(ticket, originatorUserId);
			}
		}

		async Task RunActionsAsync(List<AutomationAction> actions, AutomationTicketInfo ticket, int originatorUserId)
		{
			for (int i = 0; i < actions.Count && ticket.TicketID != 0; i++)
			{
				if (actions[i].RunAsynchronously)
				{
					var rest = actions.Skip(i).ToList();
					_ = Task.Run(async () =>
					{
						try
						{
							foreach (var action in rest.TakeWhile(_ => ticket.TicketID != 0))
								await action.ExecuteAsync(this, ticket, originatorUserId);
						}
						catch (Exception ex)
						{
							ExceptionHandler.SendErrorReport(ex);
						}
					});
					return;
				}
				await actions[i].ExecuteAsync(this, ticket, originatorUserId);
			}
		}

		//nested rules that TriggerAnotherRule queued for this ticket while other rules ran
		static async Task RunQueuedRulesAsync(AutomationTicketInfo ticket, int originatorUserId)
		{
			if (ticket.QueuedRulesLog.Count == 0 || ticket.TicketID == 0)
				return;

			List<int> ruleIds;
			using (var cn = DBUtils.GetNewOpenConnection())
				ruleIds = cn.Query<int>("DELETE FROM AutomationQueue OUTPUT deleted.RuleID WHERE IssueID=@IssueID", new { IssueID = ticket.TicketID }).AsList();

			foreach (var ruleId in ruleIds)
			{
				var rule = GetRuleById(ticket.InstanceID, ruleId);
				if (rule != null)
					await rule.ProcessRuleAsync(ticket, originatorUserId);
			}
		}
	}
}
