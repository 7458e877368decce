/*
 * Renames a ticket section. The two-argument constructor loads the current name within the
 * instance, and SaveToDb writes the name back scoped the same way, then clears the category cache.
 */
using Dapper;
using Jitbit.Utils;
using System.ComponentModel.DataAnnotations;

namespace HelpDesk.Models
{
    public class EditSectionModel
    {
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        public EditSectionModel() { }

        public EditSectionModel(int sectionId, int instanceId)
        {
            this.Id = sectionId;
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                // Name is null when no section with this id belongs to the instance.
                Name = conn.ExecuteScalar<string>("SELECT Name FROM hdSections WHERE SectionID=@sectionId AND InstanceID=@InstanceID", new
                {
                    sectionId,
                    InstanceID = instanceId
                });
            }
        }

        public void SaveToDb(int instanceId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute("UPDATE hdSections SET Name=@Name WHERE SectionID=@SectionID AND InstanceID=@InstanceID", new
                {
                    Name,
                    SectionID = Id,
                    InstanceID = instanceId
                });
            }
            // Sections are read through TicketCategories, so its cache is cleared after the
            // rename.
            HelpDesk.BusinessLayer.TicketCategories.ResetCategoryCache(instanceId);
        }
    }
}
