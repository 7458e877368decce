using Dapper;
using HelpDesk.Controllers;
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// A helper class for working with ticket categories
	/// </summary>
	public static class TicketCategories
	{
		private static FastCache<int, List<TicketCategory>> _instanceCategories = new FastCache<int, List<TicketCategory>>(120_000);

		/// <summary>
		/// Create a new tickt category
		/// </summary>
		/// <param name="name">Name of the sub-category</param>
		/// <param name="instanceId">Helpdesk ID the category (line 'INT to PROD' for example)</param>
		/// <returns>ID of the created category</returns>
		public static int CreateCategory(string name, int instanceId, int? sectionId = null)
		{
			var categoryId = 0;
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				categoryId = (int)cn.Query<int>("INSERT INTO hdCategories (Name, InstanceID, SectionID) VALUES (@name, @instanceId, @sectionId); SELECT CAST(SCOPE_IDENTITY() as int)", new { name, instanceId, sectionId }).Single();
			}
			// Clears the cached list so the new category shows up before the 20 minute expiry.
			ResetCategoryCache(instanceId);
			return categoryId;
		}

		public static void DeleteSection(int sectionId) //unsafe delete
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var catIds = cn.Query<int>("SELECT CategoryID FROM hdCategories WHERE SectionID=@sectionId", new { sectionId });
				// A section is deleted only when no category refers to it; otherwise the call
				// silently returns and leaves the section in place.
				if (catIds.Any()) return; //section deletion only perform if section has not categories
				cn.Execute(@"DELETE FROM hdSections WHERE SectionID=@sectionId", new { sectionId });
			}
		}

		/// <summary>
		/// Create a new tickt category BASED, based on an existing category, by cloning it (and copying all permissions)
		/// </summary>
		/// <param name="originalCatId">ID of the existing category</param>
		/// <param name="instanceId"></param>
		/// <returns>New category ID</returns>
		public static int CloneCategory(int originalCatId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// The clone keeps the same section, instance and flags, and gets " copy" appended
				// to its name, for example "Billing" becomes "Billing copy".
				var newCategoryId = (int)cn.Query<int>(@"INSERT INTO hdCategories (Name,SectionID,InstanceID,ForTechsOnly,ForSpecificUsers,OrderByNumber,FromAddress,FromName,KBOnly,FromAddressInReplyTo,Notes)
					SELECT Name + ' copy',SectionID,InstanceID,ForTechsOnly,ForSpecificUsers,OrderByNumber,FromAddress,FromName,KBOnly,FromAddressInReplyTo,Notes
					FROM hdCategories
					WHERE CategoryID=@originalCatId;
					SELECT CAST(SCOPE_IDENTITY() as int)", new { originalCatId }).Single();

				//set category permissions, post as the same techs
				//there are no security implications, since users can only see the copied category in which they can submit tickets from the first place
				cn.Execute(@"INSERT INTO hdCategoryPermissions (UserID, CategoryID)
					SELECT UserID, @catId FROM hdCategoryPermissions WHERE CategoryID=@originalCatId", new { catId = newCategoryId, originalCatId });

				// Submit permissions for users and companies are copied too, so the same people
				// can submit into the clone as into the original.
				cn.Execute(@"INSERT INTO hdCategorySubmitPermissions (UserID, CategoryID)
					SELECT UserID, @catId FROM hdCategorySubmitPermissions WHERE CategoryID=@originalCatId", new { catId = newCategoryId, originalCatId });

				cn.Execute(@"INSERT INTO hdCategorySubmitPermissionsByCompany (CompanyID, CategoryID)
					SELECT CompanyID, @catId FROM hdCategorySubmitPermissionsByCompany WHERE CategoryID=@originalCatId", new { catId = newCategoryId, originalCatId });

				cn.Execute(@"INSERT INTO CustomFieldCategories (FieldID, CategoryID)
					SELECT FieldID, @catId FROM CustomFieldCategories WHERE CategoryID=@originalCatId", new { catId = newCategoryId, originalCatId });

				cn.Execute(@"INSERT INTO TicketTemplates (CategoryID, Subject, Body)
					SELECT @catId, Subject, Body FROM TicketTemplates WHERE CategoryID=@originalCatId", new { catId = newCategoryId, originalCatId });

				//if there's category-specific EmailTemplates copy them too
				var s = Settings.Get(instanceId);
				// Only categories that have their own email template get one copied; otherwise the
				// clone falls back to whatever the help desk uses by default.
				EmailTemplates prevEmailTemplate;
				if (s.CategorySpecificEmailTemplates.TryGetValue(originalCatId, out prevEmailTemplate))
				{
					var newTemplate = new EmailTemplates();
					PropMapper.CopyTo(prevEmailTemplate, newTemplate);
					newTemplate.CategoryID = newCategoryId;
					newTemplate.SaveToDb();
					// Both the database row and the in-memory Settings dictionary are updated, so
					// the new template is usable without reloading settings.
					s.CategorySpecificEmailTemplates[newCategoryId] = newTemplate;
				}

				// The new category must appear in cached lists straight away.
				ResetCategoryCache(instanceId);
				return newCategoryId;
			}
		}

		/// <summary>
		/// Create a new ticket section
		/// </summary>
		/// <param name="name">Name of the ticket sections (Ukraine projects) for example</param>
		/// <param name="instanceId">Helpdesk ID the category (line 'INT to PROD' for example)</param>
		/// <returns>ID of the created section</returns>
		public static int CreateSection(string name, int instanceId)
		{
			var sectionId = 0;
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Section lists are not cached here, so nothing needs resetting after insert.
				sectionId = (int)cn.Query<int>("INSERT INTO hdSections (Name, InstanceID) VALUES (@name, @instanceId); SELECT CAST(SCOPE_IDENTITY() as int)", new { name, instanceId }).Single();
			}
			return sectionId;
		}

		public static async Task DeleteCategory(int categoryId, int newCategoryId = 0)
		{
			// Moving tickets into the category being deleted would leave them pointing at a
			// removed row, so this case does nothing.
			if (newCategoryId == categoryId)
				return; //cannot delete category to itself

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var names = cn.Query("SELECT Name, InstanceID FROM hdCategories WHERE CategoryID=@categoryId", new { categoryId });
				if (!names.Any())
					return; //category does not exists

				int instanceId = names.First().InstanceID;
				string catName = names.First().Name;

				//if no tickets in this category - delete without a question
				if (newCategoryId == 0)
				{
					// With no target category, deletion is refused while any ticket still uses
					// this category; the caller gets no signal that nothing happened.
					if (cn.Query("SELECT TOP 1 IssueID FROM hdIssues WHERE InstanceID=@instanceId AND CategoryID=@categoryId", new { categoryId, instanceId }).Any())
						return;
				}

				// Tickets are moved before the category row is removed, so no ticket is left
				// pointing at a missing category; the 60 second timeout allows for large ticket
				// tables.
				if (newCategoryId != 0)
					await cn.ExecuteAsync("UPDATE hdIssues SET CategoryID=@newCategoryId WHERE InstanceID=@instanceId AND CategoryID=@categoryId", new { newCategoryId, categoryId, instanceId }, null, 60);

				//delete from auxilary tables
				await cn.ExecuteAsync("DELETE FROM hdCategoryPermissions WHERE CategoryID=@categoryId", new { categoryId }, null, 60);
				// Each table keyed by CategoryID is cleared before the category row itself, so the
				// delete order would suit foreign keys pointing at hdCategories.
				await cn.ExecuteAsync("DELETE FROM hdCategorySubmitPermissions WHERE CategoryID=@categoryId", new { categoryId }, null, 60);
				await cn.ExecuteAsync("DELETE FROM hdCategorySubmitPermissionsByCompany WHERE CategoryID=@categoryId", new { categoryId }, null, 60);

				await cn.ExecuteAsync("DELETE FROM CustomFieldCategories WHERE CategoryID=@categoryId", new { categoryId }, null, 60);

				await cn.ExecuteAsync("DELETE FROM StatusCategories WHERE CategoryID=@categoryId", new { categoryId });
				await cn.ExecuteAsync("DELETE FROM KBSubscribers WHERE CategoryID=@categoryId", new { categoryId });

				await cn.ExecuteAsync("DELETE FROM TicketTemplates WHERE CategoryID=@categoryId", new { categoryId });
				await cn.ExecuteAsync("DELETE FROM EmailTemplates WHERE CategoryID=@categoryId", new { categoryId });
				await cn.ExecuteAsync("DELETE FROM CommentTemplateCategories WHERE CategoryID=@categoryId", new { categoryId });

				//delete the category itself
				await cn.ExecuteAsync("DELETE FROM hdCategories WHERE CategoryID=@categoryId", new { categoryId });

				//remove this category from mailservers
				await cn.ExecuteAsync("UPDATE hdPOPServers SET NewTicketsCategoryID=NULL WHERE NewTicketsCategoryID=@categoryId", new { categoryId });

				//remove this category from mailservers (in cache)
				Settings.Get(instanceId).MailServers.Where(s => s.NewTicketsCategoryID == categoryId).ToList().ForEach(s => s.NewTicketsCategoryID = null);

				//remove it from DDL cache
				TicketUtils.ClearTicketExistsCache();
				// Stats, category lists and plan info are all invalidated after the rows are gone,
				// so a reload cannot repopulate them with the deleted category.
				TicketStats.ResetAllStats(instanceId);
				ResetCategoryCache(instanceId);

				//NOTE: PLAN INFO CACHE INVALIDATION
				Jitbit.Utils.Instance.PlanInfo.InvalidateCache(instanceId);

				// The name is read before deletion because the row no longer exists at this point.
				AuditLog.Log("deleted " + catName + " category", instanceId);
			}
		}

		public static TicketTemmplate GetTicketTemplate(int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				return DBUtils.Query<TicketTemmplate>(cn, @"SELECT Subject, Body FROM TicketTemplates WHERE CategoryID=@categoryId", new { categoryId }).FirstOrDefault();
			}
		}

		public static void SetTicketTemplate(int categoryId, TicketTemmplate template)
		{
			// The old template is always removed first, so passing null or an empty template
			// clears the category's template.
			DeleteTicketTemplate(categoryId);

			if (template == null) return;
			if (template.IsEmpty()) return;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Null subject or body is stored as an empty string rather than NULL.
				cn.Execute(@"INSERT INTO TicketTemplates (CategoryID, Subject, Body) VALUES (@categoryId, @Subject, @Body)", new { categoryId, Subject = template.Subject ?? "", Body = template.Body ?? "" });
			}
		}

		private static void DeleteTicketTemplate(int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"DELETE FROM TicketTemplates WHERE CategoryID=@categoryId", new { categoryId });
			}
		}

		public static string GetCategoryName(int instanceId, int categoryId, bool withSection = true)
		{
			// A category missing from the active list may be KB-only or no longer active, so the
			// database is queried directly as a fallback.
			var tc = GetCategories(instanceId).Where(c => c.CategoryID == categoryId).FirstOrDefault();
			if (tc != null)
				return withSection ? tc.NameWithSection : tc.Name;

			//if category not found - search in all categories, probably SOFT deleted
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var category = withSection ?
					cn.Query(@"SELECT hdCategories.Name, hdSections.Name AS SectionName
						FROM hdCategories
						LEFT OUTER JOIN hdSections ON hdSections.SectionID = hdCategories.SectionID
						WHERE CategoryID=@catId", new Params { { "catId", categoryId } }).FirstOrDefault() :
					cn.Query(@"SELECT hdCategories.Name, '' AS SectionName
						FROM hdCategories
						WHERE CategoryID=@catId", new Params { { "catId", categoryId } }).FirstOrDefault();

				if (category == null) return null;
				// With no section, or when withSection is false, only the bare name is returned;
				// otherwise the result looks like "Branches / Printers".
				if (string.IsNullOrEmpty(category.SectionName)) return category.Name;
				return category.SectionName + " / " + category.Name;
			}
		}

		public static TicketCategory GetCategory(int instanceId, int categoryId)
		{
			var tc = GetCategories(instanceId).Where(c => c.CategoryID == categoryId).FirstOrDefault();
			if (tc != null)
				return tc;
			//if category not found - search in all categories, probably SOFT deleted
			else
				using (var cn = DBUtils.GetNewOpenConnection())
				{
					// Builds NameWithSection the same way the list query does, so both paths
					// return a name of the same shape.
					return cn.Query<TicketCategory>(@"SELECT hdCategories.*, hdSections.Name AS Section, ISNULL(hdSections.Name + ' / ','') + hdCategories.Name as NameWithSection
						FROM hdCategories
						LEFT OUTER JOIN hdSections ON hdSections.SectionID = hdCategories.SectionID
						WHERE CategoryID=@categoryId", new { categoryId }).FirstOrDefault();
				}
		}

		/// <summary>
		/// Get all categories for all techs
		/// </summary>
		/// <param name="instanceId">Helpdesk ID the category (line 'INT to PROD' for example)</param>
		/// <returns></returns>
		public static List<TicketCategory> GetCategories(int instanceId)
		{
			return GetCategories(instanceId, CategoriesListType.AllCategories, null);
		}

		/// <summary>
		/// Get all categories, filterting by user permissions (only accessible categories returned)
		/// </summary>
		/// <param name="instanceId">Helpdesk ID the category (line 'INT to PROD' for example)</param>
		/// <param name="listType">listType specifies, if we need full list (for techs), only see-able (for their profile) or can-submit-from (only for end-ysers)</param>
		/// <param name="user">current tech</param>
		/// <param name="includeKbOnly">include knowledgebase-only categories, used internally in KB editing (because we need to edit KB-only articles)</param>
		/// <returns></returns>
		public static List<TicketCategory> GetCategories(int instanceId, CategoriesListType listType, IPrincipal user, bool includeKbOnly = false)
		{
			//we do not allow this combination of args
			if (user == null && listType != CategoriesListType.AllCategories) return new List<TicketCategory>();
			// Runs even when user is null with AllCategories, so GetUserID and IsTech must
			// tolerate a null principal for the default overload to work.
			var currentUserId = user.GetUserID();
			var isTech = user.IsTech();
			if (!isTech)
				if (listType == CategoriesListType.WithViewPermissions)
					return new List<TicketCategory>();

			//we store full cats only for admins
			if (listType == CategoriesListType.AllCategories || user.IsAdmin())
			{
				// The cache only holds the unfiltered non-KB list, so it is shared by the
				// AllCategories callers and by admins, who get the same full list whatever
				// listType they ask for.
				if (!includeKbOnly) //never cache KB-only categories
					if (_instanceCategories.TryGet(instanceId, out var cats)) return cats;
			}

			//select categories for techs and perwhatever
			string query = @"SELECT hdCategories.*, hdSections.Name as Section,
							ISNULL(hdSections.Name + ' / ','') + hdCategories.Name as NameWithSection, ISNULL(hdSections.OrderByNumber, -10000) as SectionOrder 
						FROM hdCategories WITH(NOLOCK)
						LEFT OUTER JOIN hdSections WITH(NOLOCK) ON hdCategories.SectionID = hdSections.SectionID
						WHERE hdCategories.InstanceID=@InstanceID ";

			if (!includeKbOnly)
				query += " AND hdCategories.KBOnly=0 ";

			var dp = new DynamicParameters();
			dp.Add("@UserID", currentUserId); dp.Add("@InstanceID", instanceId);

			switch (listType)
			{
				case CategoriesListType.WithSubmitPermissions:

					if (!user.IsAdmin())
					{
						var companyId = user.GetUserInfo().CompanyId;

						// Non-admins see public categories, categories granted to them or their
						// company, and for techs the tech-only categories they may view.
						query += "AND (";
						query += "(hdCategories.ForSpecificUsers=0 AND hdCategories.ForTechsOnly=0)"; //public for all
																									  //add categories allowed just for him|her
						if (currentUserId != 0)
						{
							// Users with ID 0 skip the per-user and company branches and get
							// public categories only.
							query += " OR (hdCategories.ForSpecificUsers=1 AND CategoryID IN (SELECT CategoryID FROM hdCategorySubmitPermissions WHERE UserID = @UserID";

							if (companyId != null)
							{
								// UNION merges user grants with company grants, and the parameter
								// is added only when the company is known.
								query += " UNION SELECT CategoryID FROM hdCategorySubmitPermissionsByCompany WHERE CompanyID = @CompanyID "; //include company permissions as well
								dp.Add("@CompanyID", companyId.Value);
							}
							query += ") )";
						}

						//add view permissions for techs (techs can submit tickets as all other users)
						if (isTech)
							query += " OR (hdCategories.ForTechsOnly=1 AND CategoryID IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID = @UserID)) ";
						query += " ) ";
					}
					break;
				case CategoriesListType.WithViewPermissions:
					//view permission - strictly tech only, check for view permissions (and return nothing for non-techs)
					if (!user.IsAdmin())
					{
						query += " AND (CategoryID IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID = @UserID)) ";
					}
					break;
				case CategoriesListType.AllCategories:
					break;
			}
			// Categories with no section sort first, because SectionOrder falls back to -10000.
			query += " ORDER BY SectionOrder, hdSections.Name, hdCategories.OrderByNumber, hdCategories.Name";

			//if not found - let's load them from DB

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var cats = cn.Query<TicketCategory>(query, dp).AsList();

				// Must mirror the read condition above: caching a filtered list here would hand
				// one user's permission-filtered list to every admin and AllCategories caller of
				// this help desk.
				if (listType == CategoriesListType.AllCategories || user.IsAdmin())
				{
					// A KB-inclusive list stored under the same key would leak KB-only categories
					// into ordinary category lists.
					if (!includeKbOnly) //never cache KB-only cats
						_instanceCategories.AddOrUpdate(instanceId, cats, TimeSpan.FromMinutes(20));
				}

				return cats;
			}
		}

		public static void ResetCategoryCache(int instanceId)
		{
			_instanceCategories.Remove(instanceId);
		}

		/// <summary>
		/// Get ticket sections (i.e. "Branches", "Ukrane projects") - the are needed to further divide ticket categories in the helpdesk
		/// </summary>
		/// <param name="instanceId">Helpdesk ID the category (line 'INT to PROD' for example)</param>
		/// <returns></returns>
		public static IEnumerable<TicketSection> GetSections(int instanceId, bool orderByName = true)
		{
			// orderByName is a bool, so only the two fixed ORDER BY texts can ever be appended to
			// the query.
			string query = $@"SELECT hdSections.Name, hdSections.SectionID, ISNULL(hdSections.OrderByNumber, -10000) as SectionOrder
						FROM hdSections
						WHERE hdSections.InstanceID=@InstanceID ORDER BY " + (orderByName ? "Name" : "SectionOrder, Name");

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				return DBUtils.Query<TicketSection>(cn, query, new { instanceId });
			}
		}

		public static string GetAllowedCategoriesStringForCurrentTech() 
			=> string.Join(",", GetAllowedCategoriesForCurrentTech());

		public static List<int> GetAllowedCategoriesForCurrentTech()
		{
			// A list holding just 0 keeps an "IN (...)" built from the joined string valid when
			// nothing is granted.
			if (UserUtils.CurrentUserID == 0) return new List<int>(1) { 0 };

			//RETURN CACHED CATEGORIES
			return UserUtils.CurrentUserInfo.GetAllowedTechCategories();
		}

		public static List<int> GetAllowedCategoriesForTech(int userId)
		{
			if (userId == 0) return new List<int>(1) { 0 };
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var catIds = DBUtils.Query<int>(cn, "SELECT CategoryID FROM hdCategoryPermissions WHERE UserID=@UserID", new Params { { "UserID", userId } });
				if (catIds.Count > 0) return catIds;
			}
			// Returns the same single-0 list when the tech has no grants, so the joined string is
			// never empty.
			return new List<int>(1) { 0 };
		}

		public static bool IsTechInCategory(int userId, int categoryId)
		{
			//IMPORTANT: 0 is system tech
			if (userId == 0) return false;

			//optimization, if we're checking the current user's permissions - no need to do sql select
			if (HttpContextHelper.Current != null)
				if (userId == UserUtils.CurrentUserID)
					return GetAllowedCategoriesForCurrentTech().Contains(categoryId);

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				return cn.Query(@"SELECT hdCategoryPermissions.UserID
					FROM hdCategoryPermissions
					WHERE hdCategoryPermissions.CategoryID = @CategoryID AND hdCategoryPermissions.UserID=@UserID", new { categoryId, userId }).Any();
			}
		}

		public static void DelCategoryPermission(int userId, int categoryId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute("DELETE FROM hdCategoryPermissions WHERE CategoryID=@categoryId AND UserID=@userId", new { categoryId, userId });
			}

			// The user info cache and the grid and techs caches all depend on category permissions
			// and must be reset after every change.
			UserUtils.ResetUserInfoCacheForUserId(userId);
			//reset cache
			TicketsController.ResetGridCache(instanceId);
			TicketsController.ResetTechsCache(instanceId);
		}

		public static void DelCategorySubmitPermission(int userId, int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"DELETE FROM hdCategorySubmitPermissions WHERE CategoryID=@categoryId AND UserID=@userId", new { categoryId, userId });
			}
		}

		public static void DelCategorySubmitPermissionByCompany(int companyId, int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"DELETE FROM hdCategorySubmitPermissionsByCompany WHERE CategoryID=@categoryId AND CompanyID=@companyId", new { categoryId, companyId });
			}
		}

		public static void AddCategoryPermission(int userId, int categoryId)
		{
			// The system tech, user 0, is skipped here; category 0 is skipped as invalid.
			if (userId == 0) return; //system tech must always have permissions, added at creation time
			if (categoryId == 0) return;

			int instanceId;
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Looks up the instance first, both to reject unknown categories and to know which
				// help desk's caches to reset.
				var instanceIds = DBUtils.Query<int>(cn, "SELECT InstanceID FROM hdCategories WHERE CategoryID=@categoryId", new { categoryId });

				if (instanceIds.Count == 0)
					return; //no such categories

				instanceId = instanceIds[0];

				//add it
				cn.Execute(@"if not exists (SELECT UserID FROM hdCategoryPermissions WHERE UserID=@UserID and CategoryID=@CategoryID)
					INSERT INTO hdCategoryPermissions (UserID, CategoryID) VALUES (@UserID, @CategoryID)", new { userId, categoryId });
			}

			UserUtils.ResetUserInfoCacheForUserId(userId);
			//reset cache
			TicketsController.ResetGridCache(instanceId);
			TicketsController.ResetTechsCache(instanceId);
			Jitbit.Utils.Instance.PlanInfo.InvalidateCache(instanceId); //the tech count may have grown
		}

		public static void AddCategorySubmitPermission(int userId, int categoryId)
		{
			if (userId == 0) return; //system tech must always have permissions, added at creation time
			if (categoryId == 0) return;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				//add it
				cn.Execute(@"if not exists (SELECT UserID FROM hdCategorySubmitPermissions WHERE UserID=@UserID and CategoryID=@CategoryID)
					INSERT INTO hdCategorySubmitPermissions (UserID, CategoryID) VALUES (@UserID, @CategoryID)", new { userId, categoryId });
			}
		}

		public static void AddCategorySubmitPermissionByCompany(int companyId, int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				//add it
				cn.Execute($@"if not exists (SELECT CompanyID FROM hdCategorySubmitPermissionsByCompany WHERE CompanyID=@CompanyID and CategoryID=@CategoryID)
					INSERT INTO hdCategorySubmitPermissionsByCompany (CompanyID, CategoryID) VALUES (@CompanyID, @CategoryID)", new { companyId, categoryId });
			}
		}

		public static void AddAllCategoryPermissionsToUser(int userId, int instanceId)
		{
			// Grants every category of the help desk that the user lacks, so running it again adds
			// nothing.
			var query = @"INSERT INTO hdCategoryPermissions (UserID, CategoryID) 
				SELECT @userId as UserID, CategoryID
				FROM hdCategories WHERE InstanceID=@instanceId AND CategoryID NOT IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID=@userId)";

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(query, new { userId, instanceId });
			}

			UserUtils.ResetUserInfoCacheForUserId(userId);
			//reset cache
			TicketsController.ResetGridCache(instanceId);
			TicketsController.ResetTechsCache(instanceId);
		}

		public static void DelAllCategoryPermissionsFromUser(int userId, int instanceId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM hdCategoryPermissions WHERE UserID=@userId", new { userId });

			UserUtils.ResetUserInfoCacheForUserId(userId);
			//reset cache
			TicketsController.ResetGridCache(instanceId);
			TicketsController.ResetTechsCache(instanceId);
		}
	}
}
