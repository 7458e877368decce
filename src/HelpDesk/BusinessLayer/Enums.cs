using System.ComponentModel;

namespace HelpDesk.BusinessLayer
{
	//stored in hdCustomFields.Type; 0 is no type
	public enum CustomFieldType
	{
		Text = 1,
		MultilineText = 2,
		SelectionCombo = 3,
		Checkbox = 4,
		Date = 5,
		Number = 6,
		DateAndTime = 7,
		Multiselect = 8,
		Address = 9
	}

	//stored in hdCustomFields.UsageType; ticket fields are 1 whatever list they show in
	public enum CustomFieldUsageType
	{
		Ticket = 1,
		/// <summary>
		/// The aliases share 1, so they are stored and compared as the same value.
		/// </summary>
		Tickets = Ticket,
		TicketGrid = Ticket,
		Asset = 2,
		User = 3,
		Company = 4
	}

	//stored in hdCustomFields.AccessType and hdStatus.AccessType (100/200), compared with <= as the viewer's level
	public enum AccessType
	{
		ForEveryone = 0,
		Everyone = ForEveryone,
		EveryOne = ForEveryone,
		Normal = ForEveryone,
		User = ForEveryone,
		Customer = ForEveryone,
		View = ForEveryone,
		/// <summary>
		/// A value of 50 sits between everyone and techs, so a field at this level is seen by
		/// managers, techs and admins.
		/// </summary>
		ForManagersOnly = 50,
		ForTechsOnly = 100,
		ForTechsAndAdmins = ForTechsOnly,
		AgentsOnly = ForTechsOnly,
		Tech = ForTechsOnly,
		ForAdminsOnly = 200,
		Admin = ForAdminsOnly,
		Editor = ForAdminsOnly,
		Edit = ForAdminsOnly
	}

	//hdIssueSchedule.FreqType: days in the period; monthly rules are 1000 + week ordinal * 10 + DayOfWeek
	public enum TicketSchedulePeriod
	{
		None = 0,
		Day = 1,
		/// <summary>
		/// Not a day count; a negative value marks the workday rule.
		/// </summary>
		Workday = -1,
		Week = 7,
		BiWeek = 14,
		Month = 30,
		BiMonth = 60,
		Quarter = 90,
		HalfYear = 182,
		Year = 365,
		/// <summary>
		/// Tuesday to Friday take the next values after each Monday, matching DayOfWeek. Example:
		/// MonthlySecondWednesday = 1000 + 2 * 10 + 3 = 1023.
		/// </summary>
		MonthlyFirstMonday = 1011, MonthlyFirstTuesday, MonthlyFirstWednesday, MonthlyFirstThursday, MonthlyFirstFriday,
		MonthlySecondMonday = 1021, MonthlySecondTuesday, MonthlySecondWednesday, MonthlySecondThursday, MonthlySecondFriday,
		MonthlyThirdMonday = 1031, MonthlyThirdTuesday, MonthlyThirdWednesday, MonthlyThirdThursday, MonthlyThirdFriday,
		MonthlyFourthMonday = 1041, MonthlyFourthTuesday, MonthlyFourthWednesday, MonthlyFourthThursday, MonthlyFourthFriday
	}

	public enum NotificationType
	{
		NewTicketCreated,
		NewReply,
		/// <summary>
		/// Having the same value, the two cannot be separate cases in one switch.
		/// </summary>
		CommentAdded = NewReply, //the reply's notification: sent as NewReply, read as CommentAdded (recipients, template parts)
		TechnicianAssigned,
		TicketClosed,
		EmailOtherTechsOnTakeover,
		AutomationRule
	}

	//hdIssues.Origin
	public enum TicketOrigin
	{
		[Description("Web app")] WebApp = 0,
		[Description("Email")] Email = 1,
		[Description("Widget")] Widget = 2,
		[Description("API")] API = 3,
		[Description("Scheduler")] Scheduler = 4,
		[Description("Mobile app")] MobileApp = 5,
		[Description("Live chat")] LiveChat = 6,
		/// <summary>
		/// The numbers are stored in hdIssues, so existing members must keep theirs; 7 and 8 have
		/// no name here.
		/// </summary>
		[Description("WhatsApp")] WhatsApp = 9
	}

	public enum TicketEvents
	{
		NewTicket,
		UpdateTicket,
		CloseTicket,
		ReopenTicket,
		TakeTicket,
		TechAssigned,
		CategoryChange,
		AddFile,
		DelFile
	}

	public enum UserStat
	{
		NewTickets,
		Unanswered,
		Unassigned,
		Unclosed,
		AssignedToMe,
		SubmittedByMe
	}

	public enum GlobalStat
	{
		NewTickets,
		TotalTicketsCount,
		Unanswered,
		Unassigned,
		Unclosed
	}

	//0 to 6 follow EnumExtensions.ToStrFast's names
	public enum ListMode
	{
		Unanswered = 0,
		/// <summary>
		/// New is the same stored value as Unanswered.
		/// </summary>
		New = Unanswered,
		Unclosed = 1,
		AssignedToUser = 2,
		SubmittedByUser = 3,
		ShowAll = 4,
		Unassigned = 5,
		Deleted = 6,
		/// <summary>
		/// Standard and ForUser take 7 and 8 implicitly; inserting a member above them would
		/// renumber them.
		/// </summary>
		Standard,
		ForUser
	}

	public enum UserListMode
	{
		All,
		AllIncludingDisabled,
		ShowDisabled,
		AdminsOnly,
		TechsOnly,
		RegularOnly,
		Managers
	}

	//Ideas.Status
	public enum IdeaStatus
	{
		[Description("New")] New = 0,
		[Description("Considering")] Considering = 1,
		[Description("In progress")] InProgress = 2,
		[Description("Implemented")] Implemented = 3,
		[Description("Declined")] Declined = 4
	}

	public enum MenuElements
	{
		Tickets,
		KB,
		Reports,
		Assets,
		Admin
	}

	public enum CategoriesListType
	{
		AllCategories,
		WithSubmitPermissions,
		WithViewPermissions
	}

	//the three built-in hdStatus ids
	public enum TicketStatusFlag
	{
		/// <summary>
		/// 1 and 3 are the same ids as IssueStatus.Unanswered and IssueStatus.Closed.
		/// </summary>
		Fresh = 1,
		Unsolved = 2,
		Solved = 3
	}

	//hdIssues.StatusID; an unanswered ticket is a new one
	public enum IssueStatus
	{
		Unanswered = 1,
		Closed = 3
	}

	//hdIssues.Rating: the rating links in closing emails send 1 to 3
	public enum TicketRating
	{
		None = 0,
		Bad = 1,
		Ok = 2,
		Good = 3
	}

	//hdIssues.Priority (TicketPriority.Normal)
	public enum PriorityLevel
	{
		Normal = 0
	}
}
