/*
 * Loads a help desk category from the database with its linked custom fields, permitted
 * technicians, users and companies, and its ticket template, then writes edits back. The
 * parameterless constructor leaves everything unset so a posted form can fill it. The other
 * constructor fills the object from the database and per-instance settings. SaveToDb updates the
 * category row, clears submit permissions when ForSpecificUsers is off and drops the category's
 * email template when CustomEmailTemplate is off. It then stores the ticket template and resets
 * the instance's category cache.
 */
using System.ComponentModel.DataAnnotations;
using HelpDesk.BusinessLayer;
using Microsoft.Data.SqlClient;
using Dapper;
using Jitbit.Utils;

namespace HelpDesk.Models;

/// <summary>
/// The three Allowed lists have private setters, so only the loading constructor fills them; on a
/// form-bound instance they stay null.
/// </summary>
public class EditCategoryModel
{
    public int Id { get; set; }

    [Required]
    public string Name { get; set; } //required

    public bool ForTechsOnly { get; set; }

    public bool ForSpecificUsers { get; set; }

    public int? SectionId { get; set; }

    public string FromAddress { get; set; }

    public string FromName { get; set; }    

    public bool KBOnly { get; set; }

    public bool FromAddressInReplyTo { get; set; }

    public bool Disabled { get; set; }

    public string Notes { get; set; }

    /// <summary>
    /// Field ID and name pairs for custom fields linked to this category through
    /// CustomFieldCategories; only the loading constructor fills them.
    /// </summary>
    public List<(int CustomFieldID, string FieldName)> CustomFields { get; set; }

    public TicketTemmplate TicketTemmplate { get; set; }

    public IEnumerable<UserInfo> AllowedUsers { get; private set; }

    public IEnumerable<CompanyInfo> AllowedCompanies { get; private set; }

    public IEnumerable<UserInfo> AllowedTechs { get; private set; }    

    /// <summary>
    /// True when the instance settings hold a category-specific email template for this Id; false
    /// makes SaveToDb delete that template.
    /// </summary>
    public bool CustomEmailTemplate { get; set; }

    public EditCategoryModel()
    {
    }

    public EditCategoryModel(int categoryId, int instanceId)
    {
        using (var conn = DBUtils.GetNewOpenConnection())
        {
            var dbRow = conn.Query("SELECT Name, ForTechsOnly, ForSpecificUsers, SectionID, FromAddress, KBOnly, FromAddressInReplyTo, Notes, FromName, Disabled " +
                                "FROM hdCategories WHERE CategoryID=@categoryId", new { categoryId }).FirstOrDefault();

            // An unknown categoryId leaves the object at its defaults: Id stays 0, and the lists
            // and TicketTemmplate stay null, because this return also skips the template load
            // below.
            if (dbRow == null)
                return;

            //from DB
            Id = categoryId;
            Name = dbRow.Name;
            ForTechsOnly = dbRow.ForTechsOnly;
            ForSpecificUsers = dbRow.ForSpecificUsers;
            SectionId = dbRow.SectionID;
            FromAddress = dbRow.FromAddress;
            KBOnly = dbRow.KBOnly;
            FromAddressInReplyTo = dbRow.FromAddressInReplyTo;
            Notes = dbRow.Notes;
            FromName = dbRow.FromName;
            Disabled = dbRow.Disabled;
            CustomEmailTemplate = Settings.Get(instanceId).CategorySpecificEmailTemplates.ContainsKey(Id);
            CustomFields = DBUtils.Query<(int CustomFieldID, string FieldName)>(conn, "SELECT FieldID, FieldName FROM hdCustomFIelds WHERE FieldID IN " +
                "(SELECT FieldID FROM CustomFieldCategories WHERE CategoryID = @categoryId)", new { categoryId }).AsList();

            // Technicians come from hdCategoryPermissions and users from
            // hdCategorySubmitPermissions; both skip disabled users and sort by UserName.
            AllowedTechs = DBUtils.Query<UserInfo>(conn, "SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName " +
                            "FROM hdCategoryPermissions INNER JOIN hdUsers ON hdCategoryPermissions.UserID = hdUsers.UserID " +
                            "WHERE hdUsers.Disabled=0 AND CategoryID=@categoryId ORDER BY hdUsers.UserName", new { categoryId });

            AllowedUsers = DBUtils.Query<UserInfo>(conn, "SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName " +
                                "FROM hdCategorySubmitPermissions INNER JOIN hdUsers ON hdCategorySubmitPermissions.UserID = hdUsers.UserID " +
                                "WHERE hdUsers.Disabled=0 AND CategoryID=@categoryId ORDER BY hdUsers.UserName", new { categoryId });

            AllowedCompanies = DBUtils.Query<CompanyInfo>(conn, @"SELECT CompanyID, Name FROM hdCompanies WHERE CompanyID IN 
                (SELECT CompanyID FROM hdCategorySubmitPermissionsByCompany WHERE CategoryID=@categoryId) ORDER BY Name", new { categoryId });
        }

        TicketTemmplate = TicketCategories.GetTicketTemplate(categoryId);
    }

    public void SaveToDb(int instanceId)
    {
        // The object itself keeps the cleaned Name and Notes after saving, not the values as
        // posted.
        Name = StringUtils.StripHTMLFast(Name, false);
        Notes = StringUtils.SanitizeHtml(Notes, false);

        using (var conn = DBUtils.GetNewOpenConnection())
        {
            conn.Execute("UPDATE hdCategories " +
                "SET Name=@Name, SectionID=@SectionID, ForTechsOnly=@ForTechsOnly, ForSpecificUsers=@ForSpecificUsers, FromAddress=@FromAddress, FromAddressInReplyTo=@FromAddressInReplyTo, KBOnly=@KBOnly, Notes=@Notes, " +
                "FromName=@FromName, Disabled=@Disabled WHERE CategoryID=@CategoryID", new
                {
                    Name,
                    SectionId,
                    ForTechsOnly,
                    ForSpecificUsers,
                    CategoryID = Id,
                    FromAddress,
                    KBOnly,
                    FromAddressInReplyTo,
                    Notes,
                    FromName,
                    Disabled
                });

            // Both per-user and per-company submit permissions are removed, so turning
            // ForSpecificUsers back on starts from empty lists.
            if (ForSpecificUsers == false)//delete permissions
            {
                conn.Execute("DELETE FROM hdCategorySubmitPermissions WHERE CategoryID=@CategoryID", new { CategoryID = Id });
                conn.Execute("DELETE FROM hdCategorySubmitPermissionsByCompany WHERE CategoryID=@CategoryID", new { CategoryID = Id });
            }

            //if CategorySpecificEmailTemplate is disabled - delete it from DB
            if (CustomEmailTemplate == false && Id != 0) //don't bother doing this on New? operation
            {
                conn.Execute("DELETE FROM EmailTemplates WHERE CategoryID=@CategoryID", new { CategoryID = Id });
                // The loading constructor reads this dictionary, so removing the entry makes
                // CustomEmailTemplate load as false next time.
                Settings.Get(instanceId).CategorySpecificEmailTemplates.Remove(Id);
            }
        }

        TicketCategories.SetTicketTemplate(Id, TicketTemmplate);        
        // Runs last so the cache is rebuilt from the row and template already written.
        TicketCategories.ResetCategoryCache(instanceId);
    }
}
