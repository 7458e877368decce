using System.ComponentModel.DataAnnotations;
using HelpDesk.BusinessLayer;
using HelpDesk.Resources;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;

namespace HelpDesk.Models;

/// <summary>
/// Bound from the create-ticket form. CreateTicket resolves the ticket author first, creates the
/// ticket, then links it to comments, parent, linked tickets and assets, which all need the new ID.
/// </summary>
public class NewTicketModel //post data for /tickets/create
{
    public string YourEmail { get; set; }
    public int? OnBehalfUserId { get; set; } //provide this to create issue for this other user, not for the logged-in tech
    public bool OnBehalf { get; set; }
    public bool SuppressConfirmation { get; set; }
    public bool SuppressTechNotification { get; set; }

    [Required]
    public string Subject { get; set; }

    [Required]
    public string Body { get; set; }

    /// <summary>
    /// An unbound or zero category fails validation, since the range starts at 1.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessageResourceType = typeof(LangStrings),
        ErrorMessageResourceName = "Please_specify_a_category")]
    public int CategoryID { get; set; }

    public int PriorityID { get; set; }
    public string Tags { get; set; }
    public string AssetsStr { get; set; }
    public bool Repeat { get; set; }
    public int? ParentTicketId { get; set; }
    public int? LinkedTicketId { get; set; }
    public int? AssigneeID { get; set; }
    public string DueDate { get; set; }
    public int? FromCommentId { get; set; }
    public bool DeleteOriginalComment { get; set; }
    public string ReferrerUrl { get; set; }
    public TicketOrigin Origin { get; set; }

    //special fields that are used if we create a user for the customer
    public string NewUsername { get; set; }
    public string NewEmail { get; set; }
    public string NewLastname { get; set; }
    public string NewFirstame { get; set; }
    public int? NewCompanyId { get; set; }
    public string NewCompanyId_txt { get; set; }

    /// <summary>
    /// Set only by CreateTicket, so model binding cannot supply it; callers can read the resolved
    /// author afterwards.
    /// </summary>
    public int issueUserID { get; private set; }

    /// <summary>
    /// comma-sep string of userIds or email-addresses e.g. "5,2342,6,7,[user|123],[user|22]"
    /// </summary>
    public string Subscribers { get; set; }

    public bool LightWidget { get; set; } //a simplified version of ticket form - for widget only

    public async Task<int> CreateTicket(Controllers.TicketsController controller)
    {
        var request = controller.Request;
        //first we need to create/get the TicketAuthor - the end user who submits just as issue
        //options are:
        //1. form with email. create new user if such email doesn't exist
        //2. new TicketsController().create with logged-in agent/admin, "onBehalfOf" = true and new/existing user)
        issueUserID = 0;
        // Runs before the author checks, so session attachments are cleared even when a pending
        // guest's ticket is dropped.
        var attachedFiles = await controller.GetAndClearAttachmentFromSession();
        var subscribers = new List<int>();

        if (UserUtils.CurrentUserID ==
            0) //a guest wants to create a ticket. No logined agent/admin. Either with EMAIL-field or without
        {
            issueUserID = UserUtils.GetUserIDByEmail(YourEmail, controller.CurrentInstanceID, out var approved);
            // Returning 0 means no ticket was created.
            if (issueUserID != 0 && !approved)
                return 0; //pending guest. Ignore ticket

            if (issueUserID == 0) //no such user by email - create a new one
            {
                var availableUsername = UserUtils.FindAvailableUsername(YourEmail, controller.CurrentInstanceID);
                try
                {
                    issueUserID = UserUtils.AddNewUser(availableUsername, Jitbit.Utils.CryptoUtils.GenerateRandomCode(8),
                        YourEmail, "", "", "", "", "", controller.CurrentInstanceID, !LightWidget);
                }
                catch (ArgumentException ex)
                {
                    // Rethrown so the message from AddNewUser can be shown to the guest.
                    throw new UIFriendlyException(ex.Message);
                }
            }
        }
        else //a guest or an agent submits a TICKET, but it might be an ONBEHALFOF ticket by a TECH
        {
            if (OnBehalf) //we need to find/create a user targeted by OnBehalfId fields
            {
                //1. was this user pre-selected in the dropdown/form? if yes - we'll have its ID
                if (OnBehalfUserId != null)
                    issueUserID = OnBehalfUserId.Value;
                else if (!string.IsNullOrEmpty(NewUsername) && !string.IsNullOrEmpty(NewEmail) &&
                         NewEmail.IsValidEmail())
                {
                    //admin/tech has NOT selected a user from the dropdown, instead it just found or created a new profile
                    //this happens if the tech typed in the tag-editor the name of a user, with email,
                    //instead of selecting from the dropdown

                    var existingUserId2 = UserUtils.GetUserIDByEmail(NewEmail, controller.CurrentInstanceID);

                    // An email match wins over a username match; a new user is created only when
                    // both lookups miss.
                    if (existingUserId2 != 0)
                        issueUserID = existingUserId2;
                    else
                    {
                        var existigUserId3 = UserUtils.GetUserIDByUsername(NewUsername, controller.CurrentInstanceID);
                        if (existigUserId3 != 0)
                            issueUserID = existigUserId3;
                        else //definitely a new user
                        {
                            // A company is created only when none was picked and a name was typed.
                            if (NewCompanyId == null && !string.IsNullOrWhiteSpace(NewCompanyId_txt))
                                NewCompanyId =
                                    UserUtils.CreateCompany(controller.CurrentInstanceID, NewCompanyId_txt, null);

                            issueUserID = UserUtils.AddNewUser(NewUsername,
                                Jitbit.Utils.CryptoUtils.GenerateRandomCode(15), NewEmail, NewFirstame, NewLastname,
                                "", "", "",
                                controller.CurrentInstanceID, false, NewCompanyId);
                        }
                    }
                }
                else //onbehalf is specified, but user not found in the dropdown/not found in typeahead - had to create a new one
                {
                    //take the typed-in text and, if it is an email, find or create a user by it
                    string onBehalf = request.Form[key: "OnBehalfUserId_txt"];
                    // Typed text that is not a valid email leaves issueUserID at 0, and the ticket
                    // falls back to the logged-in user below.
                    if (!string.IsNullOrEmpty(onBehalf) && onBehalf.IsValidEmail())
                    {
                        var existingUserId2 = UserUtils.GetUserIDByEmail(onBehalf, controller.CurrentInstanceID);

                        if (existingUserId2 != 0)
                            issueUserID = existingUserId2;
                        else
                        {
                            var availableUsername2 =
                                UserUtils.FindAvailableUsername(onBehalf, controller.CurrentInstanceID);

                            issueUserID = UserUtils.AddNewUser(availableUsername2,
                                Jitbit.Utils.CryptoUtils.GenerateRandomCode(15), onBehalf, "", "", "", "", "",
                                controller.CurrentInstanceID, false);
                        }
                    }
                }
            }
            else
                SuppressConfirmation = false;

            // Also reached when the on-behalf lookup found nobody.
            if (issueUserID == 0)
                issueUserID =
                    UserUtils.CurrentUserID; //otherwise just submit as normal. This request is NOT ONBEHALF of a user
        }

        // Each pair is (text, id). A non-zero id wins; entries with neither an id nor an '@' are
        // ignored.
        foreach (var s in StringUtils.GetPairsFromTaggingString(Subscribers))
            if (s.Item2 != 0)
                subscribers.Add(s.Item2); //by ID
            else if (s.Item1.Contains('@'))
            {
                //no id, just email. Doh
                var userId = UserUtils.GetUserIDByEmail(s.Item1, controller.CurrentInstanceID);
                // Without user registration an unknown email keeps userId at 0, and that 0 is
                // still added below.
                if (userId == 0 && controller.HdSettings.AllowUserRegistration)
                {
                    //user not found by email, create a new user with random username

                    var availableUsername2 = UserUtils.FindAvailableUsername(s.Item1, controller.CurrentInstanceID);
                    userId = UserUtils.AddNewUser(availableUsername2,
                        Jitbit.Utils.CryptoUtils.GenerateRandomCode(15), s.Item1, "", "", "", "", "", controller.CurrentInstanceID,
                        false);
                }

                subscribers.Add(userId);
            }

        // The submitter's ID is passed only when a logged-in user files for someone else. An
        // unparseable due date becomes null without an error.
        var newIssueID = await TicketUtils.AddNewTicketAsync(issueUserID, CategoryID, Subject, Body, PriorityID,
            controller.CurrentInstanceID, attachedFiles,
            issueUserID == UserUtils.CurrentUserID || UserUtils.CurrentUserID == 0 ? null : UserUtils.CurrentUserID,
            CustomFields.ReadCustomFieldsFromPostBack(controller), AssigneeID, null,
            !string.IsNullOrEmpty(DueDate) && DateTime.TryParse(DueDate, out var dueDate)
                ? dueDate.FromU()
                : (DateTime?)null, ReferrerUrl.EnsureValidUrl(), Origin, Tags, false, subscribers,
            SuppressTechNotification, SuppressConfirmation);

        if (FromCommentId != null)
            using (var cn = DBUtils.GetNewOpenConnection())
            {
                // The comment is looked up by ID alone, so the instance check happens on its
                // ticket below.
                var cmt = cn.Query<TicketComment>("SELECT IssueID, Body, ForTechsOnly FROM hdComments WHERE CommentID=@FromCommentId",
                    new { FromCommentId }).FirstOrDefault();

                if (cmt != null && TicketUtils.TicketExists(cmt.IssueID, controller.CurrentInstanceID))
                {
                    TicketUtils.LinkTickets(cmt.IssueID, newIssueID); //link tickets

                    // The source comment is either deleted or kept with a note. For new ticket
                    // 1234 the appended text ends "cloned to a new ticket ##1234".
                    if (DeleteOriginalComment)
                        await TicketComments.DeleteCommentByIDAsync(FromCommentId.Value, cmt.IssueID,
                            controller.CurrentInstanceID);
                    else
                        TicketComments.UpdateCommentByID(FromCommentId.Value,
                            cmt.Body + "<br><br>comment has been cloned to a new ticket ##" + newIssueID, cmt.ForTechsOnly);
                }
            }

        // Parent and linked IDs from other instances or missing tickets are silently ignored.
        if (ParentTicketId != null && TicketUtils.TicketExists(ParentTicketId.Value, controller.CurrentInstanceID))
            TicketUtils.AddSubTicket(ParentTicketId.Value, newIssueID,
                controller.CurrentInstanceID); //add this as a subtask issue

        if (LinkedTicketId != null && TicketUtils.TicketExists(LinkedTicketId.Value, controller.CurrentInstanceID))
            TicketUtils.LinkTickets(LinkedTicketId.Value, newIssueID); //link tickets

        // Each entry has the form "text|id", and only the part after '|' is used; "a|17" adds
        // asset 17. A malformed entry ends the loop. Assets added before it stay, and no error
        // reaches the caller.
        if (!string.IsNullOrEmpty(AssetsStr))
            try
            {
                var assets = AssetsStr.Split(',');
                foreach (var asset in assets)
                    Assets.AddAssetToTicket(int.Parse(asset.Split('|')[1]), null, newIssueID,
                        controller.CurrentInstanceID);
            }
            catch
            {
            }

        return newIssueID;
    }
}
