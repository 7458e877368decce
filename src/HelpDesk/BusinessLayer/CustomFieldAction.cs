using Jitbit.Utils;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;
using static HelpDesk.BusinessLayer.AutomationRule;

namespace HelpDesk.BusinessLayer
{
    ///<summary>
    ///Sets custom field value
    ///</summary>
    [Description("Set custom field value...")]
    public class CustomFieldAction : AutomationAction
    {
        public int FieldId { get; set; }

        public bool SetToCurrentDate { get; set; }
        public string FieldValue { get; set; }

        protected override Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            // If the field no longer exists, the action does nothing.
            if (!(CustomFields.GetFieldInfo(FieldId) is CustomFieldInfo fieldInfo))
                return Task.CompletedTask; //just to handle if a field was deleted

            // For any field that is not a date, the stored FieldValue is used instead.
            if (SetToCurrentDate)  //set to current date, but ONLY if it's a date field
			{
                if (fieldInfo.Type == CustomFieldType.Date || fieldInfo.Type == CustomFieldType.DateAndTime)
                {
                    // This overwrites the property on the action object itself, not only a local
                    // value.
                    FieldValue = DateTimeUtils.GetCurrTime(ticket.InstanceID).ToString("yyyy-MM-dd HH:mm");
                }
            }

            return CustomFields.SetFieldValueForTicket(ticket.TicketID, FieldId, 0, FieldValue, ticket, fieldInfo);
        }
    }
}
