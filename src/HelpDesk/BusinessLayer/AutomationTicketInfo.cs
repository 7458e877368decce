using Dapper;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// The ticket as automation rules see it. What a rule may not need (body, submitter, tags, latest reply, custom
	/// field values) is loaded on first use; setting a value to null makes the next read load it again.
	/// </summary>
	public class AutomationTicketInfo : TicketBasicInfoWithBody
	{
		//the same object if it is one already, so the rules of one event share its state; null for no ticket
		public static AutomationTicketInfo Create(TicketBasicInfo ticket) => ticket == null ? null : ticket as AutomationTicketInfo ?? PropMapper.From(ticket);

		public static AutomationTicketInfo Create(TicketBasicInfoWithBody ticket) => ticket == null ? null : ticket as AutomationTicketInfo ?? PropMapper.From(ticket);

		public override string Body
		{
			get => base.Body ??= TicketID == 0 ? null : TicketUtils.GetTicketBody(TicketID, InstanceID);
			set => base.Body = value;
		}

		public string PlainTextBody => Body == null ? "" : StringUtils.StripHTMLFast(Body);

		public int? SectionId => TicketCategories.GetCategory(InstanceID, CategoryID)?.SectionID;

		private UserInfo _submitterUserInfo;
		public UserInfo SubmitterUserInfo
		{
			get => _submitterUserInfo ??= UserUtils.GetUserInfoById(UserID);
			set => _submitterUserInfo = value;
		}

		private List<int> _tagIDs;
		public List<int> TagIDs
		{
			get => _tagIDs ??= TagUtils.GetTicketTagIds(TicketID);
			set => _tagIDs = value;
		}

		//the body of the reply that triggered the rule; else the latest non-system reply
		private string _latestCommentBody;
		public string LatestCommentBody
		{
			get
			{
				if (_latestCommentBody == null)
				{
					using var cn = DBUtils.GetNewOpenConnection();
					_latestCommentBody = cn.ExecuteScalar<string>("SELECT TOP 1 Body FROM hdComments WHERE IssueID=@TicketID AND IsSystem=0 ORDER BY CommentID DESC", new { TicketID }) ?? "";
				}
				return _latestCommentBody;
			}
			set => _latestCommentBody = value;
		}

		//ids of nested rules queued for this ticket in this run, so each runs once
		public List<int> QueuedRulesLog { get; set; } = new List<int>();

		//set by actions: skip the remaining rules / the remaining email notifications of this event
		public bool AbortFurtherRules { get; set; }
		public bool AbortFurtherEmail { get; set; }

		private readonly Dictionary<int, TicketCustomField> _customFields = new Dictionary<int, TicketCustomField>();

		public TicketCustomField GetCustomField(int fieldId)
		{
			if (!_customFields.TryGetValue(fieldId, out var field))
				_customFields[fieldId] = field = CustomFields.GetFieldValue(TicketID, fieldId);
			return field;
		}

		//values already known to the caller (e.g. just saved with a new ticket)
		public void SetCustomFieldsCache(IEnumerable<TicketCustomField> fields)
		{
			if (fields == null)
				return;
			foreach (var field in fields)
				_customFields[field.FieldID] = field;
		}

		public void ClearCustomFieldCache(int fieldId)
		{
			_customFields.Remove(fieldId);
		}
	}
}
