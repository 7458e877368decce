/*
 * Loads one instance's ticket categories and sections, and writes their order back after a reset
 * or a drag-and-drop reorder. Each write runs on a fresh open connection and then calls
 * TicketCategories.ResetCategoryCache, so later reads through TicketCategories see the new order
 * rather than a cached one. The constructor keeps the instance id because AnyTagsExist queries
 * with it after the lists are loaded.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Resources;
using Jitbit.Utils;

namespace HelpDesk.Models
{
    public class CategoriesModel
    {
        /// <summary>
        /// Set once in the constructor; AnyTagsExist is the only member that reads it.
        /// </summary>
        private readonly int _instanceId;

        public IEnumerable<TicketCategory> Categories { get; set; }
        public IEnumerable<TicketSection> Sections { get; set; }

        public CategoriesModel(int instanceId)
        {
            Categories = TicketCategories.GetCategories(instanceId, CategoriesListType.AllCategories, null, includeKbOnly: false);
            Sections = TicketCategories.GetSections(instanceId, false);
            _instanceId = instanceId;
        }

        /// <summary>
        /// Gives every category and section of the instance the same OrderByNumber of 1, so no item
        /// keeps a custom position. The cache is cleared after the connection is disposed.
        /// </summary>
        public static void RestoreAlphabeticSort(int instanceId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute("UPDATE hdCategories SET OrderByNumber = 1 WHERE InstanceID=@instanceId", new { instanceId });
                conn.Execute("UPDATE hdSections SET OrderByNumber = 1 WHERE InstanceID=@instanceId", new { instanceId });
            }
            TicketCategories.ResetCategoryCache(instanceId);
        }

        public bool AnyTagsExist()
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                // All tag ids are fetched only to test for at least one, so this returns false
                // when the instance has no tags.
                return conn.Query<int>("SELECT TagID FROM hdTags WHERE InstanceID=@instanceId", new { instanceId = _instanceId }).Any();
            }
        }

        /// <summary>
        /// Builds one batch of UPDATE statements, numbering positions from 1 in array order, and
        /// sends it in a single Execute. For example, [7, 3] gives category 7 order 1 and category
        /// 3 order 2. The InstanceID filter leaves rows of other instances unchanged.
        /// </summary>
        public static void ChangeCategoriesOrderAfterDragAndDrop(int instanceId, int[] orderedCatIds)
        {
            string sql = "";
            for (int i = 0; i < orderedCatIds.Length; i++)
            {
                sql += $"UPDATE hdCategories SET OrderByNumber = {i + 1} WHERE CategoryID = {orderedCatIds[i]} AND InstanceID = @instanceId ";
            }

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute(sql, new { instanceId });
            }
            TicketCategories.ResetCategoryCache(instanceId);
        }

        public static string GetAccessTypeString(TicketCategory cat)
        {
            // ForTechsOnly is checked first, so a category with both flags is labelled techs-only.
            // With neither flag set, it is Everyone.
            if (cat.ForTechsOnly)
            {
                return LangStrings.TechsOnly;
            }
            if (cat.ForSpecificUsers)
            {
                return LangStrings.SpecificUsers;
            }
            return LangStrings.Everyone;
        }

        /// <summary>
        /// Same pattern as the category reorder, applied to hdSections. The category cache is reset
        /// here too, because sections are also read through TicketCategories.
        /// </summary>
        public static void ChangeSectionsOrderAfterDragAndDrop(int instanceId, int[] orderedSectIds)
        {
            string sql = "";
            for (int i = 0; i < orderedSectIds.Length; i++)
            {
                sql += $"UPDATE hdSections SET OrderByNumber = {i + 1} WHERE SectionID = {orderedSectIds[i]} AND InstanceID = @instanceId ";
            }

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute(sql, new { instanceId });
            }
            TicketCategories.ResetCategoryCache(instanceId);
        }
    }
}
