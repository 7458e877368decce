/*
 * Defines the abstract base for automation conditions and names types with XmlInclude so
 * XmlSerializer can handle them when they are stored through this base type. A condition gets its
 * settings from the rule editor's JSON through InitFromDynamicObj, which copies matching
 * properties onto the instance, and is then evaluated with CheckCondition. CheckCondition runs the
 * synchronous check first, runs the asynchronous check only if the first one passed, and then
 * applies the NOT flag to the combined result.
 */
using Dapper;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.DirectoryServices;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Serialization;
using static HelpDesk.BusinessLayer.AutomationRule;

/* AutomationCondition.cs
 * the base class for CONDITIONS
 */

namespace HelpDesk.BusinessLayer
{
	// XmlSerializer only recognises derived types it has been told about, so a subclass left out
	// of this list fails to serialize through an AutomationCondition reference.
	[XmlInclude(typeof(OverdueCondition))]
	[XmlInclude(typeof(TicketUnansweredCondition))]
	[XmlInclude(typeof(TicketUpdByTechCondition))]
	[XmlInclude(typeof(TicketUnassignedCondition))]
	[XmlInclude(typeof(BeforeOverdueCondition))]
	[XmlInclude(typeof(CustomFieldCondition))]
	[XmlInclude(typeof(NotUpdatedCondition))]
	[XmlInclude(typeof(PriorityCondition))]
	[XmlInclude(typeof(CategoryCondition))]
	[XmlInclude(typeof(StatusCondition))]
	[XmlInclude(typeof(SubjectContainsCondition))]
	[XmlInclude(typeof(BodyContainsCondition))]
	[XmlInclude(typeof(EmailContainsCondition))]
	[XmlInclude(typeof(CompanyCondition))]
	[XmlInclude(typeof(TicketUpdByCustomerCondition))]
	[XmlInclude(typeof(DepartmentCondition))]
	[XmlInclude(typeof(ToEmailContainsCondition))]
	[XmlInclude(typeof(AssignedToCondition))]
	[XmlInclude(typeof(CurrentTimeBetweenCondition))]
	[XmlInclude(typeof(LatestResponderEmailContainsCondition))]
	[XmlInclude(typeof(LatestCommentContainsCondition))]
	[XmlInclude(typeof(DayOfWeekCondition))]
	[XmlInclude(typeof(LocationCondition))]
	[XmlInclude(typeof(LoggedByCondition))]
	[XmlInclude(typeof(UpdatedCustomFieldCondition))]
	[XmlInclude(typeof(TagCondition))]
	[XmlInclude(typeof(DueDateCondition))]
	[XmlInclude(typeof(TicketUpdForTechCondition))]
	[XmlInclude(typeof(NotifyDepartmentAction))]
	[XmlInclude(typeof(NotifySubscribersAction))]
	[XmlInclude(typeof(AssigneeOutOfOfficeCondition))]
	[XmlInclude(typeof(LatestCommentFromNonSubCondition))]
	[XmlInclude(typeof(OriginCondition))]
	[XmlInclude(typeof(UserLookupContainsCondition))]
	[XmlInclude(typeof(NoRepliesCondition))]
	[XmlInclude(typeof(TechIsViewingCondition))]
	[XmlInclude(typeof(CurrentDateBetweenCondition))]
	[XmlInclude(typeof(AssignedToDisabledCondition))]
	[XmlInclude(typeof(CreationDateCondition))]
	[XmlInclude(typeof(DayOffCondition))]
	[XmlInclude(typeof(SectionCondition))]
	[XmlInclude(typeof(AddedTagCondition))]
	public abstract class AutomationCondition
	{
		//implement all condition logic here. You'll get access to a ticket object and can work with it
		protected abstract bool CheckConditionInternal(AutomationTicketInfo ticket, ExtraTicketData extraTicketData = null);

		// By default the async check returns true, so a condition that only overrides the
		// synchronous check passes straight through; override this for checks that need to await
		// I/O.
		protected virtual Task<bool> CheckConditionInternalAsync(AutomationTicketInfo ticket, ExtraTicketData extraTicketData = null)
		{
			return Task.FromResult(true);
		}

		// When set, CheckCondition returns the opposite of the combined synchronous and
		// asynchronous result.
		public bool NOT { get; set; }		

		//takes the settings from the rule editor's JSON object (a JObject naming the properties)
		public virtual void InitFromDynamicObj(dynamic obj)
		{
			// Populate writes each JSON property whose name matches a settable property onto this
			// existing instance, and properties missing from the JSON keep their current values.
			// The cast throws if obj is not a JObject.
			JsonSerializer.CreateDefault().Populate(((JObject)obj).CreateReader(), this);
		}

		//inverts the check condition if selected
		public async Task<bool> CheckCondition(AutomationTicketInfo ticket, ExtraTicketData extraTicketData = null)
		{
			// The && short-circuits, so if the synchronous check fails the async check is never
			// awaited. For example, a synchronous false with NOT set returns true without the
			// async check running.
			var toReturn = CheckConditionInternal(ticket, extraTicketData)
				&& await CheckConditionInternalAsync(ticket, extraTicketData);

			return NOT ? !toReturn : toReturn;
		}
	}
}
