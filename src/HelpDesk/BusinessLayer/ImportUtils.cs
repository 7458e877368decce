/*
 * Imports tickets, knowledge-base articles and users from comma-separated text for one instance,
 * each run as a queued background work item. Each public entry point first checks and marks the
 * instance in a shared in-progress set, so only one import per instance runs at a time. It then
 * queues work that parses the CSV with Sep (no header, quotes unescaped, rows may differ in column
 * count) and processes rows one at a time, collecting per-line error messages. When the loop
 * finishes, CompleteImport clears the mark and mails the importing user. Users, categories,
 * companies and departments are loaded or cached in memory for the run, and newly created ones are
 * added so later rows reuse them.
 */
using Dapper;
using HelpDesk.Controllers;
using HelpDesk.Models;
using Jitbit.Utils;
using nietras.SeparatedValues;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;



namespace HelpDesk.BusinessLayer
{
    /// <summary>
    /// Static helpers whose only shared state is the in-progress set. Imports for different
    /// instances can run side by side, while a second import for the same instance is refused.
    /// </summary>
    public class ImportUtils
    {
        /// <summary>
        /// Holds the instance IDs whose import is running. It is created up front and guarded by its
        /// own lock, and an entry is removed only by CompleteImport, so an import that returns early
        /// on cancellation leaves its instance marked as in progress.
        /// </summary>
        private static HashSet<int> _importInProgress { get; set; } = new HashSet<int>();

        /// <summary>
        /// Returns true when an import for this instance is already marked as running. Otherwise
        /// returns false and, when setInProgress is true, marks the instance as running in the same
        /// call. The check and the add are done under the same lock taken in CompleteImport.
        /// </summary>
        public static bool IsAnotherImportInProgress(int instanceId, bool setInProgress = true)
        {
            // Locking on the set itself serializes this check-then-add with the removal in
            // CompleteImport, so two requests for the same instance cannot both see it as free.
            lock (_importInProgress)
            {
                if (_importInProgress.Contains(instanceId))
                    return true;

                // With setInProgress false the call only queries. The callers in this class pass
                // true or rely on the default, so every check here also claims the instance.
                if (setInProgress)
                    _importInProgress.Add(instanceId);

                return false;
            }
        }

        /// <summary>
        /// Clears the instance's mark before awaiting the mail, so the instance is free for a new
        /// import even if sending is slow or throws.
        /// </summary>
        public static async Task CompleteImport(int instanceId, string userEmail, List<string> errors)
        {
            lock (_importInProgress)
            {
                if (_importInProgress.Contains(instanceId))
                {
                    _importInProgress.Remove(instanceId);
                }
            }

            // A null or empty list counts as success. Errors are joined with br tags because the
            // mail body carries HTML line breaks.
            if (errors != null && errors.Count != 0)
            {
                // The capacity is only an estimate: 100 characters plus 60 per error, so 3 errors
                // reserve 280 characters. The builder grows if the messages are longer.
                var sb = new System.Text.StringBuilder("Import has been completed with errors:<br><br>\n\n", 100 + errors.Count * 60);
                foreach (var e in errors)
                    sb.Append(e).Append("<br>");

                await SendMail.SendAsync(new string[] { userEmail }, "Import completed with errors", sb.ToString(), instanceId);
            }
            else
            {
                await SendMail.SendAsync(new string[] { userEmail }, "Import completed", "Your recent data import has been successfully completed", instanceId);
            }
        }

        /// <summary>
        /// Runs in the caller to validate the whole text before anything is queued. The first row
        /// with fewer than 4 columns throws, and only after a clean pass is the instance marked and
        /// the background import queued.
        /// </summary>
        public static void ImportFromCSV(string csv, string currentUserEmail, int instanceId)
        {
            // No header row, quotes unescaped, and a varying column count allowed. The background
            // import builds a reader with the same options, so validation and import see the same
            // rows.
            using (var reader = Sep.New(',').Reader(o => o with { Unescape = true, HasHeader = false, DisableColCountCheck = true }).FromText(csv))
            {
                while (reader.MoveNext())
                {
                    try
                    {
                        var row = reader.Current;
                        if (row.ColCount < 4)
                            throw new Exception($"Every line must have at least 4 columns. Line number {row.RowIndex} has less.");
                    }
                    catch (Exception ex)
                    {
                        // The message is wrapped so the caller sees one exception whose text
                        // starts with the file-format notice.
                        throw new Exception("Invalid CSV file format: \n\n " + ex.Message);
                    }
                }
            }
            
            // The instance is marked only after validation passes, so a malformed file never
            // leaves it flagged as busy.
            if (IsAnotherImportInProgress(instanceId, true))
            {
                throw new Exception("Another import is in progress. Please wait until it's completed and try again");
            }


            // The closure captures the csv text and the user's email; the service supplies the
            // cancellation token.
            BackgroundLauncherService.QueueBackgroundWorkItem(async (cancellationToken) => await BackgroundImportFromCSV(cancellationToken, csv, instanceId, currentUserEmail));

        }

        /// <summary>
        /// Copies each column of the current row into a new string array. Sep rows are spans over
        /// the reader's buffer, so converting them gives plain strings that can be indexed and
        /// kept.
        /// </summary>
        public static string[] SepRowToStringArray(SepReader.Row row)
        {
            string[] result = new string[row.ColCount];
            for (int i = 0; i < row.ColCount; i++)
            {
                result[i] = row[i].Span.ToString();
            }
            return result;
        }

        /// <summary>
        /// Loads users, categories and ticket custom fields once, then creates one closed ticket
        /// per valid row. Columns are: 0 subject, 1 body, 2 requester email or username, 3 category
        /// ID or name, optional 4 company, 5 assignee username, 6 issue date, and 7 onward custom
        /// field values in the order the fields were loaded.
        /// </summary>
        private static async Task BackgroundImportFromCSV(System.Threading.CancellationToken cancellationToken, string csv, int instanceId, string currentUserEmail)
        {
            // Counts every row, including skipped ones, so error messages give 1-based positions
            // in the file.
            int lineNumber = 0;

            var usersModel = new AdminUsersModel
            {
                ListMode = UserListMode.All,
                UsePaging = false
            };

            // Loads all users without paging, so requester and assignee lookups below run in
            // memory instead of querying per row.
            usersModel.Search(instanceId, false);
            var allUsers = usersModel.Users.ToList();
            var allCats = TicketCategories.GetCategories(instanceId);
            var cfields = CustomFields.GetCustomFields(instanceId, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Ticket);

            // Combo options are fetched up front so each row's combo value can be matched to an
            // option ID without a lookup per row.
            foreach (var f in cfields.Where(f => f.Type == CustomFieldType.SelectionCombo))
            {
                f.SelectionComboOptions = CustomFields.GetFieldOptions(f.FieldID, true);
            }

            List<string> errors = new List<string>();

            using var reader = Sep.New(',').Reader(o => o with { Unescape = true, HasHeader = false, DisableColCountCheck = true }).FromText(csv);

            IEnumerable<string[]> importenumerable = reader.Enumerate(SepRowToStringArray);

            foreach (var line in importenumerable)
            {
                lineNumber++;
                // Rows with fewer than 4 columns are passed over silently; the validation pass in
                // ImportFromCSV has already refused files that contain them.
                if (line.Length >= 4)
                {
                    var subject = line[0];
                    var body = line[1];
                    var email = line[2];
                    var categoryNameOrId = line[3];

                    var companyName = line.Length > 4 ? line[4] : null;
                    var assigneeUsername = (line.Length > 5) ? line[5] : null;

                    //required fields: subject, body, email and categoryID
                    if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(categoryNameOrId))
                    {
                        // Whitespace-only values count as missing. The row is reported and the
                        // loop moves on at once, without the pause or the cancellation check.
                        errors.Add("Line " + lineNumber + ": missing required field (subject, body, email or categoryId)");
                    }
                    else
                    {
                        try
                        {
                            DateTime? issueDate = default(DateTime?);
                            // A date that DateTime.Parse rejects is ignored, and the ticket falls
                            // back to the instance's current time for both its issue and resolved
                            // dates.
                            if (line.Length > 6)
                            {
                                try
                                {
                                    issueDate = DateTime.Parse(line[6]);
                                }
                                catch { }
                            }


                            //find requester
                            var user = allUsers.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Username, email, StringComparison.OrdinalIgnoreCase));
                            // Column 2 matches a user by email or username, ignoring case. An
                            // unknown value becomes a new user built from that value and a
                            // generated random code, and is added to the list so later rows with
                            // the same value reuse it.
                            int requesterId = 0;
                            if (user == null)
                            {
                                //user doesn't exist. Create
                                requesterId = UserUtils.AddNewUser(email, CryptoUtils.GenerateRandomCode(15), email, "", "", "", "", "", instanceId);
                                // The cached entry sets only Email and UserID, so it matches later
                                // requester lookups by email but not the assignee lookup, which
                                // compares usernames.
                                allUsers.Add(new UserInfo { Email = email, UserID = requesterId });
                            }
                            else
                            {
                                requesterId = user.UserID;
                            }


                            // A numeric value is tried as a category ID first. For example, "12"
                            // matches category 12 if one exists; otherwise it falls through to the
                            // name match, so a category named "12" is still found.
                            var category = !StringUtils.IsNumeric(categoryNameOrId) ? null : allCats.FirstOrDefault(c => c.CategoryID == StringUtils.IntParseFast(categoryNameOrId));

                            //try searching by name
                            if (category == null)
                            {
                                category = allCats.FirstOrDefault(c => string.Equals(c.Name, categoryNameOrId, StringComparison.OrdinalIgnoreCase));
                            }

                            int categoryId = 0;

                            //category doesn't exist? create it!
                            if (category == null)
                            {
                                // A value that matches neither an ID nor a name becomes a new
                                // category named after it, even if numeric, and is cached for
                                // later rows.
                                categoryId = TicketCategories.CreateCategory(categoryNameOrId, instanceId);
                                allCats.Add(new TicketCategory() { Name = categoryNameOrId, CategoryID = categoryId });
                            }
                            else
                            {
                                categoryId = category.CategoryID;
                            }


                            //company name update
                            if (!string.IsNullOrEmpty(companyName))
                            {
                                // The company is set on the requester, not the ticket, and only
                                // when column 4 is non-empty.
                                UserUtils.UpdateUserCompanyByCompanyName(instanceId, requesterId, companyName);
                            }

                            int? assigneeId = null;
                            if (!string.IsNullOrEmpty(assigneeUsername))
                            {
                                // The assignee is matched on username only. An unknown username
                                // leaves the ticket unassigned and adds no error.
                                var assignee = allUsers.FirstOrDefault(u => string.Equals(u.Username, assigneeUsername, StringComparison.OrdinalIgnoreCase));
                                if (assignee != null)
                                {
                                    assigneeId = assignee.UserID;
                                }
                            }

                            int issueID;
                            // Each ticket opens its own connection. Dapper's ExecuteScalar returns
                            // the new ID from SCOPE_IDENTITY, which the custom-field writes below
                            // need.
                            using (var c = DBUtils.GetNewOpenConnection())
                            {
                                // Tickets are inserted closed with normal priority. The resolved
                                // date equals the issue date, and LastUpdated is the current
                                // instance time.
                                issueID = c.ExecuteScalar<int>(@"INSERT INTO hdIssues (UserID, CategoryID, Subject, Body, Priority, InstanceID, IssueDate, LastUpdated, StatusID, AssignedToUserID, ResolvedDate)
							VALUES (@UserID, @CategoryID, @Subject, @Body, @Priority, @InstanceID, @IssueDate, @LastUpdated, @StatusID, @AssignedToUserID, @ResolvedDate)
							SELECT CAST(SCOPE_IDENTITY() as int)", new
                                {
                                    UserID = requesterId,
                                    CategoryID = categoryId,
                                    Subject = subject,
                                    Body = body,
                                    Priority = (int)PriorityLevel.Normal,
                                    InstanceID = instanceId,
                                    IssueDate = issueDate == null ? DateTimeUtils.GetCurrTime(instanceId) : issueDate.Value,
                                    LastUpdated = DateTimeUtils.GetCurrTime(instanceId),
                                    StatusID = (int)IssueStatus.Closed,
                                    AssignedToUserID = assigneeId,
                                    ResolvedDate = issueDate == null ? DateTimeUtils.GetCurrTime(instanceId) : issueDate.Value
                                }, commandTimeout: 200);
                            }

                            //custom fields
                            if (line.Length > 7 && cfields.Count > 0)
                            {
                                // Column 7 maps to the first loaded field, column 8 to the second,
                                // and so on, and columns beyond the field count are ignored. With
                                // 3 fields and 12 columns, columns 7 to 9 are written and 10 and
                                // 11 are dropped.
                                for (int i = 7; i < line.Length && (i - 7) < cfields.Count; i++)
                                {
                                    var fieldValue = line[i];
                                    var f = cfields[i - 7];

                                    int? comboOptionId = null;

                                    if (f.Type == CustomFieldType.SelectionCombo)
                                    {
                                        // Combo values match options by exact, case-sensitive
                                        // text. With no match, the raw value is still stored, with
                                        // a null option ID.
                                        var comboOption = f.SelectionComboOptions.Where(o => o.OptionValue == fieldValue).FirstOrDefault();
                                        comboOptionId = comboOption?.OptionID;
                                    }

                                    CustomFields.SetFieldValue(issueID, f.FieldID, fieldValue, f.Type, CustomFieldUsageType.Ticket, comboOptionId);
                                }
                            }

                        }
                        catch (MaxTrialUsersException)
                        {
                            // Hitting the trial-user limit ends the whole import rather than just
                            // the row. The remaining rows are skipped, but the completion mail
                            // still goes out.
                            errors.Add("MAXIMUM TRIAL USERS EXCEEDED, ABORTING");
                            break;
                        }
                        catch (Exception ex)
                        {
                            errors.Add("Line " + lineNumber + ": " + ex.Message);
                            // More than 50 errors stops the import: once the 51st message is
                            // added, the loop breaks and the user is mailed the list.
                            if (errors.Count > 50)
                                break;
                        }

                        //wait for a while, if the task is cancelled - stop the import (user cancelled it)
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // Pauses 300 ms after each processed row. The token lets a cancellation
                        // interrupt the wait.
                        await Task.Delay(300, cancellationToken);
                    }
                }
            }

            // The ticket grid cache is reset before the mail is sent, so the imported tickets
            // appear in the list.
            TicketsController.ResetGridCache(instanceId);
            await CompleteImport(instanceId, currentUserEmail, errors);
        }




        /// <summary>
        /// Unlike the ticket import, nothing is validated up front: the instance is marked and the
        /// work queued at once. Rows with fewer than 3 columns are reported per line. The columns
        /// are title, body and category name.
        /// </summary>
        public static void ImportKbFromCSV(string csv, string currentUserEmail, int instanceId, int currentUserId)
        {
            if (IsAnotherImportInProgress(instanceId))
            {
                throw new Exception("Another import is in progress. Please wait until it's completed and try again");
            }




            BackgroundLauncherService.QueueBackgroundWorkItem(async (cancellationToken) =>
            {

                // Categories are loaded once and new ones appended, so repeated names in the file
                // create only one category.
                var allCats = TicketCategories.GetCategories(instanceId);
                List<string> errors = new List<string>();

                using var reader = Sep.New(',').Reader(o => o with { Unescape = true, HasHeader = false, DisableColCountCheck = true }).FromText(csv);

                while (reader.MoveNext())
                {
                    try
                    {

                        if (reader.Current.ColCount < 3)
                        {
                            throw new System.ArgumentOutOfRangeException("csv","Number of fields in the csv file supplied does not match the expected value. Make sure the file is in the correct format.");
                        }

                        var title = reader.Current[0].Span.ToString();
                        var body = reader.Current[1].Span.ToString();
                        var categoryName = reader.Current[2].Span.ToString();

                        int categoryId = 0;
                        // Matching here uses the exact, case-sensitive name, unlike the ticket
                        // import's ID-or-name, case-insensitive match.
                        var category = allCats.FirstOrDefault(c => c.Name == categoryName);

                        //category doesn't exist? create it!
                        if (category == null)
                        {
                            categoryId = TicketCategories.CreateCategory(categoryName, instanceId);
                            allCats.Add(new TicketCategory() { Name = categoryName, CategoryID = categoryId });
                        }
                        else
                        {
                            categoryId = category.CategoryID;
                        }

                        
                        // Each article is awaited before the next row is read. This loop has no
                        // pause between rows and no error limit.
                        await KBUtils.CreateKBArticleAsync(instanceId, currentUserId, categoryId, title, body, false,0);

                    }
                    catch (Exception ex)
                    {
                        // The line number is Sep's RowIndex for the current row rather than a
                        // counter kept by this loop.
                        errors.Add("Line " + reader.Current.RowIndex + ": " + ex.Message);
                    }

                    //wait for a while, if the task is cancelled - stop the import (user cancelled it)
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                }

                // The mark is cleared and the mail sent before the article list cache is cleared.
                await CompleteImport(instanceId, currentUserEmail, errors);
                KBUtils.ClearArticleListCache(instanceId);
            });
        }





        /// <summary>
        /// Columns are: 0 full name, 1 password, 2 email, then optional job title, phone extension,
        /// company, mobile, notes and department. Users found by email are updated, including their
        /// password; the others are created, optionally with a welcome message.
        /// </summary>
        public static void ImportUsersCSV(string csvStr, bool sendWelcome, string currentUserEmail, int instanceId)
        {
            // Trial instances are limited by counting newline characters: text with more than 100
            // of them is refused before the instance is marked or anything is queued.
            if (Jitbit.Utils.Instance.IsTrial(instanceId) && StringUtils.CountOccurences(csvStr, '\n', 102) > 100)
            {
                throw new Exception("You cannot import more than 100 users in a trial");
            }


            if (IsAnotherImportInProgress(instanceId, true))
            {
                throw new Exception("Another import is in progress. Please wait until it's completed and try again");
            }

            BackgroundLauncherService.QueueBackgroundWorkItem(async (cancellationToken) =>
            {
                List<string> errors = new List<string>();

                using var reader = Sep.New(',').Reader(o => o with { Unescape = true, HasHeader = false, DisableColCountCheck = true }).FromText(csvStr);

                //caching
                var companiesCache = new Dictionary<string, int?>();
                // Both caches map a name to its ID, so each distinct company or department name is
                // resolved or created once per import. Keys compare case-sensitively.
                var departmentsCache = new Dictionary<string, int?>();

                IEnumerable<string[]> enumerable = reader.Enumerate(SepRowToStringArray);


                int lineNumber = 0;

                foreach (string[] line in enumerable)
                {
                    lineNumber++;

                    try
                    {
                        // Values are cut to fixed lengths before use. Columns 1 and 2 are read
                        // unconditionally, so a row with fewer than 3 columns throws and is
                        // recorded as a line error.
                        var fullname = line[0]?.Truncate(200);
                        var password = line[1];
                        var email = line[2]?.Truncate(200);
                        var jobitle = line.Length > 3 ? line[3]?.Truncate(255) : "";
                        var phoneExt = line.Length > 4 ? line[4]?.Truncate(255) : "";
                        var companyName = line.Length > 5 ? line[5]?.Truncate(255) : "";
                        var mobile = line.Length > 6 ? line[6]?.Truncate(50) : "";
                        var notes = line.Length > 7 ? line[7]?.Truncate(1000) : "";
                        var department = line.Length > 8 ? line[8]?.Truncate(1000) : "";

                        //skip self
                        if (email == currentUserEmail)
                        {
                            // Skipping moves straight to the next row, without the pause or the
                            // cancellation check.
                            continue;
                        }


                        int? companyId = default;
                        if (!string.IsNullOrWhiteSpace(companyName))
                        {
                            if (!companiesCache.TryGetValue(companyName, out companyId))
                            {
                                companyId = UserUtils.GetOrCreateCompanyByName(instanceId, companyName);
                                companiesCache.Add(companyName, companyId);
                            }
                        }


                        int? departmentId = default;
                        if (!string.IsNullOrWhiteSpace(department))
                        {
                            if (!departmentsCache.TryGetValue(department, out departmentId))
                            {
                                departmentId = UserUtils.GetOrCreateDepartmentByName(instanceId, department);
                                departmentsCache.Add(department, departmentId);
                            }
                        }


                        // A result of 0 means no user with this email was found, which selects the
                        // create branch.
                        var userId = UserUtils.GetUserIDByEmail(email, instanceId);

                        //user not found? - create
                        if (userId == 0)
                        {
                                UserUtils.AddNewUser(fullname, password, email, jobitle, phoneExt, mobile, notes,
                            "", instanceId, sendWelcome, companyId, departmentId);
                        }
                        else //found - update
                        {
                                UserUtils.UpdateUser(userId, fullname, email, jobitle, phoneExt, null, mobile, notes,
                                                        null, null, companyId, departmentId);
                                // The row's password replaces the existing user's password on
                                // every update.
                                UserUtils.UpdatePassword(userId, instanceId, password, false, true);
                        }
                    }
                    catch (MaxTrialUsersException)
                    {
                        errors.Add("MAXIMUM TRIAL USERS EXCEEDED, ABORTING");
                        break;
                    }
                    catch (Exception ex)
                    {
                        errors.Add("Line " + lineNumber + ": " + ex.Message);
                        if (errors.Count > 50)
                            break;
                    }

                    // Pauses half a second between rows. After a cancellation the loop returns
                    // without calling CompleteImport.
                    await Task.Delay(500, cancellationToken);

                    //wait for a while, if the task is cancelled - stop the import (user cancelled it)
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                }

                await CompleteImport(instanceId, currentUserEmail, errors);
            });
        }
    }
}
