/*
 * Edits a ticket status and the categories it is limited to. SaveToDb clears the instance's status
 * caches and passes Name and ButtonCaption through StripHTMLFast. On one connection, it then
 * updates or inserts the hdStatus row and rewrites its StatusCategories links. CreateModel reads a
 * status with its links and returns null when no row has that id.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk.Models
{
    public class EditCustomStatusModel : TicketStatus
    {
        public List<int> Categories { get; set; }

        public EditCustomStatusModel()
        {
            Categories = new List<int>();
        }

        public void SaveToDb(int instanceId)
        {
            // The caches are reset before the write, not after it.
            TicketStatuses.ResetCaches(instanceId);

            Name = Name.StripHTMLFast();
            ButtonCaption = ButtonCaption.StripHTMLFast();

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                // A nonzero StatusID updates an existing row. The update is also filtered by
                // InstanceID.
                if (StatusID != 0)
                {
                    int updated = conn.Execute("UPDATE hdStatus SET Name=@Name, AccessType=@AccessType, ButtonCaption=@ButtonCaption, StopTimeSpent=@StopTimeSpent, Color=@Color WHERE StatusID=@StatusID AND InstanceID=@InstanceID", new
                    {
                        Name,
                        AccessType,
                        ButtonCaption,
                        StopTimeSpent,
                        Color,
                        StatusID,
                        InstanceID = instanceId
                    });

                    // Zero rows means no status with this id exists in the instance. Returning
                    // here leaves that id's category links untouched.
                    if (updated == 0)
                        return;
                }
                else
                {
                    // The insert and SELECT @@IDENTITY run as one command. The identity comes back
                    // as decimal and is cast to int, and storing it in StatusID lets the link rows
                    // below use it.
                    StatusID = (int)conn.ExecuteScalar<decimal>("INSERT INTO hdStatus (Name,AccessType,ButtonCaption,StopTimeSpent,Color,InstanceID) VALUES (@Name,@AccessType,@ButtonCaption,@StopTimeSpent,@Color,@InstanceID); SELECT @@IDENTITY", new
                    {
                        Name,
                        AccessType,
                        ButtonCaption,
                        StopTimeSpent,
                        Color,
                        InstanceID = instanceId
                    });
                }

                conn.Execute("DELETE FROM StatusCategories WHERE StatusID=@StatusID", new { StatusID });

                // As with custom fields, selecting all categories writes no links, which stores
                // the same as selecting none. Unlike custom fields, no dependent rows are purged.
                if (Categories.Count != TicketCategories.GetCategories(instanceId).Count)
                {
                    foreach (var catId in Categories)
                    {
                        conn.Execute("INSERT INTO StatusCategories (CategoryID, StatusID) VALUES (@c, @StatusID)",
                            new
                            {
                                c = catId,
                                StatusID
                            });
                    }
                }
            }
        }

        public static EditCustomStatusModel CreateModel(int statusId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                var model = conn.Query<EditCustomStatusModel>($"SELECT StatusID, Name, ButtonCaption, AccessType, StopTimeSpent, Color FROM hdStatus WHERE StatusID={statusId}").FirstOrDefault();

                // Links are read only when the status row exists.
                if (model != null)
                    model.Categories = conn.Query<int>($"SELECT CategoryID FROM StatusCategories WHERE StatusID={statusId}").AsList();

                return model;
            }
        }
    }
}
