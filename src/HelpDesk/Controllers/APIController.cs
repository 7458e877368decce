/*
 * Serves the helpdesk's HTTP API: tickets, comments, statuses, users, companies, departments,
 * assets, knowledge-base articles, custom fields, automation rules and Zapier subscriptions, plus
 * inbound hooks for pushed e-mail, WhatsApp and Facebook verification and a few shared-secret
 * maintenance calls. Most actions are guarded by attribute filters for API authorization, role,
 * rate limit, output caching and instance ownership of id parameters; the method body then calls
 * static business-layer utilities scoped to CurrentInstanceID. Several endpoints come in three
 * forms: a form/query-string action holding the logic, a JSON-body wrapper that forwards to it,
 * and a Zapier wrapper that turns the plain-text id it returns into a JSON object. State shared
 * across requests lives only in static fields: the duplicate-mail cache, the SignalR token cache
 * and two lazily built JSON option sets.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using MimeKit;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace HelpDesk.Controllers
{
    /// <summary>
    /// ASP.NET Core creates a controller instance per request, so instance fields last for one
    /// request only; anything meant to outlive a request must be one of the static fields below.
    /// </summary>
    [EnableCors("MyPolicy")]
    [AddMissingContentType]
    public class APIController : CoreController
    {
        /// <summary>
        /// Set only by Push, to the ticket id returned from mail processing; nothing else in this
        /// controller reads it.
        /// </summary>
        public int LastPushedTicketId;
        /// <summary>
        /// Passes the injected settings service to the base controller, which supplies HdSettings,
        /// CurrentInstanceID and the ticket permission checks used throughout.
        /// </summary>
        public APIController(BusinessLayer.HdSettingsService hdSettingsService) : base(hdSettingsService)
        {
        }

        /// <summary>
        /// Built on the first call to Json and then reused by every request that serializes through
        /// it.
        /// </summary>
        private static JsonSerializerOptions _defaultJsonOptions = null;

        /// <summary>
        /// Serializes with System.Text.Json under the static type T, so a call like
        /// Json(list.Cast&lt;IUserInfoLiteForJson&gt;()) writes only the interface's members for
        /// each element; this is how several endpoints trim what they expose. The result is a
        /// ContentResult, which the Zapier wrappers depend on when they inspect responses.
        /// </summary>
        public IActionResult Json<T>(T data)
        {
            // Two requests reaching this check together may each build an options object; the last
            // assignment is kept and both are configured identically, so output does not depend on
            // which one wins.
            if (_defaultJsonOptions == null)
            {
                // Dates go through the UTC converter, enums are written by name rather than
                // number, and the relaxed encoder leaves HTML-sensitive and non-ASCII characters
                // unescaped in the JSON text.
                _defaultJsonOptions = new JsonSerializerOptions()
                {
                    Converters =
                    {
                        //tickets dates are stored in UTC, but the app *needs* to know this otherwise it breaks TimeZone calculations
                        new Jitbit.Utils.UtcDateTimeJsonConvertor(),
                        new System.Text.Json.Serialization.JsonStringEnumConverter()
                    },
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
            }

            // Serialization happens here rather than in the MVC formatter so the custom options
            // above apply regardless of the app's global JSON settings.
            var serializedData = System.Text.Json.JsonSerializer.Serialize(data, _defaultJsonOptions);
            // Content with no status code keeps whatever status the action already set on
            // Response, which is how Ticket and ZapierSubscribe return 400 or 201 while still
            // going through this path.
            return Content(serializedData, "application/json");
        }

        /// <summary>
        /// Keyed by the integer fingerprint computed in IsFlood; each entry lives seven seconds and
        /// only its presence matters, the bool value is never read.
        /// </summary>
        private static FastCache<int, bool> _floodCache = new FastCache<int, bool>(10_000);
        /// <summary>
        /// Lazily built for AddTicketFromEmail so a JSON body may send numbers as strings, for
        /// example "categoryId": "7" binds to 7.
        /// </summary>
        private static JsonSerializerOptions _jsonOptionsAllowNumberFromString = null;
        /// <summary>
        /// Keys have the form "token:ticketId", with ticket 0 meaning access not tied to one
        /// ticket; entries expire three hours after they were last written.
        /// </summary>
        private static FastCache<string, bool> _signalrAccessCache = new FastCache<string, bool>(600_000);

        //api/Push
        [HttpPost]
        [RequestSizeLimit(100_000_000)]
        [RequestFormLimits(ValueLengthLimit = 100_000_000, MultipartBodyLengthLimit = 100_000_000)]
        public async Task<IActionResult> Push(string message, string sharedSecret)
        {
            // The secret comes from application configuration, not from instance settings, so one
            // value serves every instance; an empty secret is refused even if the configured value
            // were empty. A refusal is reported in the body with a 200 status, so the caller has
            // to read the text.
            if (string.IsNullOrEmpty(sharedSecret) || sharedSecret != Startup.StaticConfiguration["pusherSecret"])
            {
                return Content("Auth failed: wrong shared secret: " + sharedSecret + "\n Instance: " + HdSettingsService.CurrentInstanceName);
            }

            // Declared outside the try so the generic catch can prefix its error text with the
            // instance id once it has been resolved.
            int? instanceId = null;

            // The UTF-8 byte count sizes the rented buffer; the pool may hand back a larger array,
            // which is why the stream below is bounded by byteCount and not by buffer.Length.
            var byteCount = Encoding.UTF8.GetByteCount(message);
            var buffer = ArrayPool<byte>.Shared.Rent(byteCount);

            try
            {
                // Encodes the whole message into the start of the rented array; bytes beyond
                // byteCount are leftovers from earlier users of the pool and must never be read.
                Encoding.UTF8.GetBytes(message, 0, message.Length, buffer, 0);

                // A new MemoryStream starts at position 0, which satisfies the MimeKit requirement
                // stated below, and covers exactly the encoded bytes.
                using var inputStream = new MemoryStream(buffer, 0, byteCount);

                //If the specified source is a stream, the caller must ensure that the stream has a Position of 0 prior to calling Load().
                using (var m = MimeMessage.Load(inputStream))
                {
                    // Every later step uses the first From mailbox, so a message without a sender
                    // is acknowledged and dropped here.
                    if (m is null || m.From.Count == 0)
                        return Content("Empty message or empty 'from', message ignored");

                    //ignore our own messages
                    try
                    {
                        // Mail whose first sender address ends with the relay suffix is answered
                        // "OK" and not processed, so messages the helpdesk sent itself do not come
                        // back as tickets. The empty catch lets a From list without a mailbox
                        // (such as a group-only header) fall through to normal processing.
                        if (m.From.Mailboxes.First().Address.EndsWith(".helpdesk-relay.example", StringComparison.OrdinalIgnoreCase))
                        {
                            return Content("OK");
                        }
                    }
                    catch { }

                    // The duplicate check runs before instance lookup, so a repeated message is
                    // logged and answered "OK" without touching any instance.
                    if (!IsFlood(m))
                    {
                        int? fwdId;
                        string sanitizedTo;
                        // Resolves which instance the message belongs to from its headers; the out
                        // values carry a forwarding id and the cleaned recipient address on to
                        // processing.
                        instanceId = Jitbit.Utils.Instance.GetInstanceIdFromEmail(m, out fwdId, out sanitizedTo);
                        // Only a resolved instance reaches processing; a null id is reported as an
                        // error text instead of "OK" so the pusher can tell it apart.
                        if (instanceId.HasValue)
                            LastPushedTicketId = await MailChecker.ProcessEmailObjectAsync(m, instanceId.Value, sanitizedTo, fwdId);
                        else
                            return Content("Error locating instance");
                    }
                    else
                    {
                        // The first sender address is safe to read here because the From count was
                        // checked above; the whole message is passed to the log for context.
                        Jitbit.Utils.ExceptionHandler.LogEmailInfo("An email from " + m.From.Mailboxes.First().Address + " was rejected because of the duplicate/flood protection", m);
                    }
                }
            }
            catch (MaxTrialUsersException)
            {
                // A trial instance that has hit its user limit is reported as success, so the
                // pusher does not treat the message as failed.
                return Content("OK");
            }
            catch (Exception ex)
            {
                // Any other failure returns the full exception text, with "InstanceID: n" on top
                // when resolution had already succeeded, still with a 200 status.
                return Content((instanceId.HasValue ? $"InstanceID: {instanceId}\n\n" : "") + ex.ToString());
            }
            finally
            {
                // Runs on every exit including the early returns inside the using block, so the
                // rented array always goes back to the pool; the stream over it has been disposed
                // by then.
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // Reached after normal processing and after a flood rejection alike; both answer "OK".
            return Content("OK");
        }

        /// <summary>
        /// Facebook webhook verification: the hub.verify_token query value must equal the fixed
        /// token string, in which case the hub.challenge value is echoed back; any other request
        /// gets 403.
        /// </summary>
        public IActionResult FbMessengerWebHook()
        {
            //Facebook - https://developers.facebook.com/tools/explorer/
            string vToken = "YOUR_FB_VERIFY_TOKEN";

            string vMode = Request.Query["hub.verify_token"];
            string vChallenge = Request.Query["hub.challenge"];

            if (vMode == vToken)
                return Content(vChallenge);
            else
            {
                return new StatusCodeResult(403);
            }
        }

        //WhatsApp webhook
        public async Task<IActionResult> Wa([Bind(Prefix = "hub.challenge")] string hubChallenge, [Bind(Prefix = "hub.verify_token")] string hubVerifyToken)
        {
            // With the WhatsApp integration switched off every call, including the verification
            // handshake, is answered 401.
            if (!HdSettings.Integration.WhatsAppEnabled) { return Unauthorized(); }

            // Verification handshake: a non-blank challenge plus a verify token equal to the
            // instance's AutoLoginSharedSecret makes the action echo the challenge and stop.
            if (!string.IsNullOrWhiteSpace(hubChallenge) && !string.IsNullOrEmpty(hubVerifyToken) && hubVerifyToken == HdSettings.AutoLoginSharedSecret)
            {
                return Content(hubChallenge);
            }

            // Message deliveries must carry the X-Hub-Signature-256 header; without it the request
            // is rejected before the body is read.
            if (!Request.Headers.TryGetValue("X-Hub-Signature-256", out StringValues signature))
            {
                return Unauthorized();
            }

            // The raw body is read as UTF-8 text and handed on unparsed; the integration layer
            // does the JSON parsing.
            string requestBody;
            using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // Messages are routed by CurrentInstanceID, i.e. the instance the request URL resolves
            // to, not by anything inside the payload.
            await BusinessLayer.Integrations.WhatsApp.ProcessIncomingMessage(requestBody, CurrentInstanceID);


            // The reply is 200 with no body once processing finishes; an exception thrown by
            // processing propagates instead.
            return Ok();
        }

        /// <summary>
        /// Carries no authorization or rate-limit attribute, so it answers "OK" to anyone and can
        /// serve as a liveness probe.
        /// </summary>
        public IActionResult Ping()
        {
            return Content("OK");
        }

        /// <summary>
        /// Shared-secret maintenance call: drops the cached plan information of the given instance
        /// id, which need not be the instance the request comes in on.
        /// </summary>
        [HttpGet]
        public IActionResult InvalidatePlanCache(int instanceId, string sharedSecret)
        {
            // VerifySharedSecret also records failed attempts and refuses once brute-force
            // detection trips, so repeated wrong secrets lock this call out.
            if (!VerifySharedSecret(sharedSecret))
            {
                return Content("Auth failed: wrong shared secret: " + sharedSecret);
            }

            // The next plan lookup for that instance reloads from the source instead of using the
            // cached copy.
            Jitbit.Utils.Instance.PlanInfo.InvalidateCache(instanceId);
            return Content("OK");
        }

        /// <summary>
        /// Shared-secret call that clears every ban held by the WAF component.
        /// </summary>
        [HttpGet]
        public IActionResult ResetAllBans(string sharedSecret)
        {
            if (!VerifySharedSecret(sharedSecret))
            {
                return Content("Auth failed: wrong shared secret: " + sharedSecret);
            }

            // Static call with no instance argument, so bans are cleared for the whole
            // application, not one instance.
            Jitbit.Utils.WAF.ResetAllBans();
            return Content("OK");
        }

        //for our own purposes only
        [HttpGet]
        public IActionResult GetAllActiveCustomDomains(string sharedSecret)
        {
            // Unlike the other shared-secret calls, a failed check here returns an empty 200
            // response instead of an error text.
            if (!VerifySharedSecret(sharedSecret))
            {
                return Empty;
            }

            // Result is serialized through Json, so the response is a JSON array even when no
            // custom domains are active.
            var allDomainsArr = VariousUtils.GetAllActiveCustomDomains();
            return Json(allDomainsArr);
        }

        //Compares 2 emails to find exactly identical messages. Used against duplicate/flood attempts
        private static bool IsFlood(MimeMessage m)
        {
            // Builds a fingerprint from sender, subject, body, attachments and the X-Original-To
            // header; two messages count as duplicates only when all of these hash the same, so
            // one message forwarded to two different original addresses is not treated as a flood.
            var senderAddress = m.From.Mailboxes.First().Address;
            var subject = m.Subject;
            // HtmlBody wins over TextBody; a message with neither hashes the empty string.
            // string.GetHashCode is randomized per process in .NET, which is fine here because
            // hashes are only compared inside this process's cache.
            var body = (m.HtmlBody ?? m.TextBody ?? "").GetHashCode();

            var attachments = m.Attachments;
            // MimeKit's header indexer yields null for a missing header, which interpolates as an
            // empty string below.
            var forwardHeader = m.Headers["X-Original-To"];

            // Only MimePart attachments count, each contributing its file name followed by the
            // size from its Content-Disposition; for example "report.pdf" of 1200 bytes adds
            // "report.pdf1200". A message without attachments contributes 0.
            int attachmentsHash = attachments == null || !attachments.Any() ? 0 : attachments.Where(a => a is MimePart).Cast<MimePart>().Select(a => a.FileName + a.ContentDisposition.Size).ToList().StringJoin("").GetHashCode();

            // All parts are joined into one string and hashed to an int, so distinct messages
            // whose strings happen to collide are also treated as duplicates.
            var hash = $"{subject}{senderAddress}{body}{attachmentsHash}{forwardHeader}".GetHashCode();

            // The lookup must come before the write: the first copy finds nothing and returns
            // false, a second identical copy within seven seconds finds the entry and returns
            // true.
            bool result = _floodCache.TryGet(hash, out _);
            // Every call rewrites the entry with a fresh seven-second lifetime, so copies arriving
            // every five seconds keep each other flagged as duplicates.
            _floodCache.AddOrUpdate(hash, true, TimeSpan.FromSeconds(7)); //cache duplicate for 7 seconds

            return result;
        }

        public IActionResult Test()
        {
            // In multi-instance mode the test view is refused with a text message; single-instance
            // deployments get the view.
            if (Jitbit.Utils.Instance.IsMultiInstanceApp)
                return Content("This method is not available in the SaaS version");

            return View();
        }

        /// <summary>
        /// Shared-secret ticket creation for callers without an API login; a failed check gives 401
        /// with a text message.
        /// </summary>
        public async Task<IActionResult> AddTicketFromEmail(string sharedSecret, string submitterEmail, int categoryId, string subject, string body)
        {
            if (!VerifySharedSecret(sharedSecret))
            {
                return StatusCode(401, "Auth failed: wrong shared secret: " + sharedSecret);
            }

            //parameters can also be passed as json in the body
            if (Request.ContentType?.Contains("application/json") ?? false)
            {
                // Buffering lets the body be read here and then rewound; without it the position
                // reset below would throw on a forward-only request stream.
                Request.EnableBuffering();
                // Same lazy initialization pattern as _defaultJsonOptions; concurrent first calls
                // build equivalent objects.
                if (_jsonOptionsAllowNumberFromString == null)
                {
                    _jsonOptionsAllowNumberFromString = new JsonSerializerOptions() { NumberHandling = JsonNumberHandling.AllowReadingFromString };
                }

                using (var reader = new StreamReader(Request.Body))
                {
                    string json = await reader.ReadToEndAsync();
                    // Rewinds so any later component reading the request body still sees the full
                    // JSON.
                    Request.Body.Position = 0;
                    // Property matching is case-sensitive with these options, so the JSON keys
                    // must be spelled exactly as in jsonTicketFromEmail, e.g. "submitterEmail"; a
                    // body of the literal null makes jsonModel null and the next line throw.
                    var jsonModel = System.Text.Json.JsonSerializer.Deserialize<jsonTicketFromEmail>(json, _jsonOptionsAllowNumberFromString);
                    submitterEmail = jsonModel.submitterEmail;
                    categoryId = jsonModel.categoryId;
                    subject = jsonModel.subject;
                    body = jsonModel.body;
                }
            }

            // Category is not checked here; 0 or an unknown id is passed straight to ticket
            // creation.
            if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(body) || string.IsNullOrEmpty(submitterEmail))
            {
                return StatusCode(400, "Empty body, subject or email passed.");
            }

            // A return of 0 means no user with that e-mail exists in this instance.
            int userId = UserUtils.GetUserIDByEmail(submitterEmail, CurrentInstanceID);
            if (userId == 0)
            {
                // An unknown submitter is created on the fly with the e-mail as both username and
                // e-mail and an empty password argument, without a welcome mail.
                userId = UserUtils.AddNewUser(submitterEmail, "", submitterEmail, null, null, null, null, null, CurrentInstanceID, false);
            }

            // Creates the ticket as that user with priority 0 and origin API; the new ticket id is
            // returned as plain text.
            int newTicketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, subject, body, 0, CurrentInstanceID, null, null, null, null, null, null, null, TicketOrigin.API, null, false, null, false, false, null, false, null);
            return Content(newTicketId.ToString());
        }

        /// <summary>
        /// Same as AddTicketFromEmail but the submitter must already exist; values come only from
        /// the query string or form, and subject and body are not checked for emptiness.
        /// </summary>
        public async Task<IActionResult> AddTicketFromUsername(string sharedSecret, string submitterUsername, int categoryId, string subject, string body)
        {
            if (!VerifySharedSecret(sharedSecret))
            {
                return StatusCode(401, "Auth failed: wrong shared secret: " + sharedSecret);
            }

            // Usernames are matched only within the current instance.
            int userId = UserUtils.GetUserIDByUsername(submitterUsername, CurrentInstanceID);
            if (userId == 0)
            {
                // An unknown username is reported as the text "0", not as an error status.
                return Content("0");
            }

            int newTicketId = await TicketUtils.AddNewTicketAsync(userId, categoryId, subject, body, 0, CurrentInstanceID, null, null, null, null, null, null, null, TicketOrigin.API, null, false, null, false, false, null, false, null);
            return Content(newTicketId.ToString());
        }

        /// <summary>
        /// Returns the profile of the user the API credentials belong to; the rate limit allows 300
        /// calls per minute.
        /// </summary>
        [APIAuthorize]
        [RateLimit(LimitTimes = 300, PeriodSeconds = 60)]
        public IActionResult Authorization()
        {
            return Json(UserUtils.CurrentUserInfo);
        }

        /// <summary>
        /// Checks a two-factor code for the current user with the instance's shared secret passed
        /// in as well, answering {"valid": true|false}.
        /// </summary>
        [APIAuthorize]
        [RateLimit(LimitTimes = 100, PeriodSeconds = 60)]
        public IActionResult ValidateTwoFactorCode(string code)
        {
            return Json(new { valid = UserUtils.ValidateTwoFactorCode(UserUtils.CurrentUserName, code, HdSettings.AutoLoginSharedSecret) });
        }

        /// <summary>
        /// Issues a 40-character random token, stores it as general SignalR access for three hours
        /// and returns it as {"token": ...}.
        /// </summary>
        [APIAuthorize]
        public IActionResult GetSignalrAuthToken()
        {
            string token = CryptoUtils.GenerateRandomCode(40, 0);
            // Saved with the default ticket id 0, so CheckSignalrAccess accepts this token for any
            // ticket.
            SaveSignalrAccess(token);
            return Json(new { token });
        }

        /// <summary>
        /// Writing the same token and ticket again resets its three-hour lifetime.
        /// </summary>
        public static void SaveSignalrAccess(string token, int ticketId = 0)
        {
            _signalrAccessCache.AddOrUpdate(token + ":" + ticketId, true, TimeSpan.FromHours(3));
        }

        /// <summary>
        /// Succeeds for the exact token/ticket pair or for the token's ticket-0 entry. Example: a
        /// token stored as "abc:0" passes for ticket 42 through the second lookup, while one stored
        /// only as "abc:42" passes for 42 but fails for 43.
        /// </summary>
        public static bool CheckSignalrAccess(string token, int ticketId = 0)
        {
            return _signalrAccessCache.TryGet(token + ":" + ticketId, out _) || _signalrAccessCache.TryGet(token + ":0", out _);
        }

        /// <summary>
        /// Builds the list of status buttons the current user may press on one ticket, combining
        /// the instance's custom statuses with built-in transitions for take over, back to
        /// in-process, reopen and close.
        /// </summary>
        [APIAuthorize]
        public IActionResult GetAvailableStatuses(int id)
        {
            var statuses = new List<TicketStatus>();

            // A missing ticket and one from another instance both yield 404, so the caller cannot
            // tell them apart.
            var ticket = TicketUtils.GetTicketBasicInfo(id);
            if (ticket == null)
                return NotFound();

            if (ticket.InstanceID != CurrentInstanceID)
                return NotFound();

            // Both flags are computed once and reused by the conditions below.
            bool isTechInCategory = TicketCategories.IsTechInCategory(UserUtils.CurrentUserID, ticket.CategoryID);
            bool isSubmitter = ticket.UserID == UserUtils.CurrentUserID;

            // Custom statuses are offered only when the ticket is neither closed nor new; new
            // tickets move on through Takeover and closed ones through Reopen.
            if (ticket.StatusID != (int)TicketStatusFlag.Solved && ticket.StatusID != (int)TicketStatusFlag.Fresh)
            {
                statuses.AddRange(TicketStatuses.GetStatuses(ticket.InstanceID, ticket.CategoryID));
            }

            // Non-techs keep only statuses open to everyone; techs who are not admins lose only
            // admin-only statuses; admins keep the full list.
            if (!UserUtils.IsCurrentUserTech())
            {
                statuses = statuses.Where(s => s.AccessType == AccessType.Everyone).ToList();
            }
            else if (!UserUtils.IsCurrentUserAdmin())
            {
                statuses = statuses.Where(s => s.AccessType != AccessType.ForAdminsOnly).ToList();
            }

            if (isTechInCategory || UserUtils.IsCurrentUserAdmin())
            {
                // A new ticket can be taken over by a tech of its category or an admin, which sets
                // it to the in-process status.
                if (ticket.StatusID == (int)TicketStatusFlag.Fresh)
                    statuses.Add(new TicketStatus { ButtonCaption = "Takeover", Name = "In process", StatusID = (int)TicketStatusFlag.Unsolved });
            }

            // A ticket sitting in a custom status can be returned to in-process by its submitter,
            // a tech of its category or an admin.
            if (ticket.StatusID != (int)TicketStatusFlag.Solved && ticket.StatusID != (int)TicketStatusFlag.Unsolved && ticket.StatusID != (int)TicketStatusFlag.Fresh)
            {
                if (isSubmitter || isTechInCategory || UserUtils.IsCurrentUserAdmin())
                    statuses.Add(new TicketStatus { ButtonCaption = "Back to in-process", Name = "In process", StatusID = (int)TicketStatusFlag.Unsolved });
            }

            // A closed ticket gets Reopen for the same three kinds of user.
            if (ticket.StatusID == (int)TicketStatusFlag.Solved)
            {
                if (isSubmitter || isTechInCategory || UserUtils.IsCurrentUserAdmin())
                    statuses.Add(new TicketStatus { ButtonCaption = "Reopen", Name = "In process", StatusID = (int)TicketStatusFlag.Unsolved });
            }

            // && binds tighter than ||, so this reads (not closed AND (category tech OR admin)) OR
            // (submitter AND closing not restricted). Example: a tech of the category on a closed
            // ticket gets Reopen but no Close.
            if (ticket.StatusID != (int)TicketStatusFlag.Solved && (isTechInCategory || UserUtils.IsCurrentUserAdmin())
                || isSubmitter && !HdSettings.RestrictIssueClosing)
            {
                statuses.Add(new TicketStatus { ButtonCaption = "Close", Name = "Closed", StatusID = (int)TicketStatusFlag.Solved });
            }

            // The list goes through Json, so enum-typed properties of TicketStatus are written as
            // names.
            return Json(statuses);
        }

        [APIAuthorize]
        public IActionResult GetAllStatuses()
        {
            // Lists every status defined for the instance, independent of any ticket or of the
            // caller's role.
            return Json(TicketStatuses.GetAvailableStatuses(CurrentInstanceID, false));
        }

        [APIAuthorize]
        [TechsOnlyOrHasPermissions(Order = 2)]
        public Task<IActionResult> SetTicketStatus(int id, int statusId)
        {
            // Routes through UpdateTicket with only id and status set, so the in-process rules
            // there (takeover for new tickets, reopen for closed ones) apply to this call too.
            return UpdateTicket(new ApiUpdateTicketModel { id = id, statusId = statusId });
        }

        [APIAuthorize]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues", BanIpIfViolated = false)]
        public Task AttachFile(int id)
        {
            // Without a multipart form or without files the call finishes quietly with no error.
            if (!Request.HasFormContentType || Request.Form.Files == null || Request.Form.Files.Count == 0)
                return Task.CompletedTask;

            // Only the first posted file is stored; any further files in the same request are
            // ignored.
            return Attachments.AddAttachmentAsync(id, UserUtils.CurrentUserID, Request.Form.Files[0], CurrentInstanceID, 0);
        }

        /// <summary>
        /// Target for AddTicketFromEmail's JSON body; property names are lower camel case so they
        /// match the JSON keys under case-sensitive matching.
        /// </summary>
        private class jsonTicketFromEmail
        {
            public string submitterEmail { get; set; }
            public int categoryId { get; set; }
            public string subject { get; set; }
            public string body { get; set; }
        }

        /// <summary>
        /// Bound from form or query string by Ticket and from the JSON body by TicketJson.
        /// </summary>
        public class ApiNewTicketModel
        {
            public string body { get; set; }
            public string subject { get; set; }
            public int categoryId { get; set; }
            public int priorityId { get; set; }
            public int userId { get; set; }
            /// <summary>
            /// A JSON object string mapping custom field ids to values, deserialized in Ticket.
            /// </summary>
            public string customFields { get; set; }
            public string tags { get; set; }
            public string submitterEmail { get; set; }
            /// <summary>
            /// Defaults to the API origin; Ticket uses the value only when it is a defined
            /// TicketOrigin member and viaMobileApp is false.
            /// </summary>
            public int origin { get; set; } = (int)TicketOrigin.API;
            public bool viaMobileApp { get; set; }
            public int? assignedToUserId { get; set; }
            public bool suppressConfirmation { get; set; }
        }

        /// <summary>
        /// Input for Comment: fromUserId is honored only for admins, recipientIds is a
        /// comma-separated list of user ids, and date, when set, is passed on as the comment date.
        /// </summary>
        public class ApiNewComment
        {
            public int id { get; set; }
            public string body { get; set; }
            public bool forTechsOnly { get; set; }
            public bool isSystem { get; set; }
            public int fromUserId { get; set; }
            public string recipientIds { get; set; }
            public DateTime? date { get; set; }
        }
        /// <summary>
        /// Input for CreateUser; only email is required, since username defaults to the e-mail and
        /// password to a random code.
        /// </summary>
        public class ApiCreateUserModel
        {
            public string username { get; set; }
            public string password { get; set; }
            public string email { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string phone { get; set; }
            public string location { get; set; }
            public bool sendWelcomeEmail { get; set; }
            public string department { get; set; }
            public string company { get; set; }
        }

        /// <summary>
        /// Input for UpdateTicket, where a null field or empty string means leave that property
        /// unchanged.
        /// </summary>
        public class ApiUpdateTicketModel
        {
            public int id { get; set; }
            public int? categoryId { get; set; }
            public int? priority { get; set; }
            public DateTime? date { get; set; }
            public DateTime? dueDate { get; set; }
            public int? assignedUserId { get; set; }
            public int? timeSpentInSeconds { get; set; }
            public int? statusId { get; set; }
            public string tags { get; set; }
            public int? userId { get; set; }
            public string subject { get; set; }
            public string body { get; set; }
        }

        /// <summary>
        /// Input for Asset creation and UpdateAsset; id is used only by the update.
        /// </summary>
        public class ApiAssetModel
        {
            public int id { get; set; }
            public string modelName { get; set; }
            public string manufacturer { get; set; }
            public string type { get; set; }
            public string supplier { get; set; }
            /// <summary>
            /// An omitted quantity binds as 1, and UpdateAsset writes it whenever it differs from
            /// the stored value.
            /// </summary>
            public int quantity { get; set; } = 1;
            public string serialNumber { get; set; }
            public string location { get; set; }
            public string comments { get; set; }
            public int? companyId { get; set; }
        }

        /// <summary>
        /// Get tickets list
        /// </summary>
        [APIAuthorize]
        [RateLimit(LimitTimes = 10, PeriodSeconds = 15, ThrottleInsteadOf429 = true)]
        public IActionResult Tickets(string mode, int[] categoryId, int[] statusId, int? fromUserid, int? fromCompanyId, int? handledByUserID, string tagName, int? sectionId, int? sortBy, int count = 10, int offset = 0, DateTime? dateFrom = null, DateTime? dateTo = null, DateTime? updatedFrom = null, DateTime? updatedTo = null, int? dueInDays = null, bool includeCustomFields = false)
        {
            // Custom field values are loaded only when requested, keeping the default list
            // cheaper.
            TicketsModel.CF customFields = TicketsModel.CF.None;
            if (includeCustomFields)
            {
                customFields = TicketsModel.CF.All;
            }

            // Larger pages are refused rather than trimmed; count itself has no lower bound check.
            if (count > 300)
            {
                return StatusCode(400, "The API rate-limit is maximum 300 tickets at a time");
            }

            // A negative offset is refused; 0 starts at the first ticket.
            if (offset < 0)
            {
                return StatusCode(400, "Offset should be a positive integer");
            }

            ListMode viewMode;
            
            if (!string.IsNullOrEmpty(mode))
            {
                // Mode matching ignores case, so "HandledByMe" works; an unknown or missing mode
                // lists all tickets the user may see.
                switch (mode.ToLower())
                {
                    case "unanswered":
                        {
                            viewMode = ListMode.Unanswered;
                            break;
                        }
                    case "unclosed":
                        {
                            viewMode = ListMode.Unclosed;
                            break;
                        }
                    case "all":
                        {
                            viewMode = ListMode.ShowAll;
                            break;
                        }
                    case "handledbyme":
                        {
                            viewMode = ListMode.AssignedToUser;
                            break;
                        }
                    case "unassigned":
                        {
                            viewMode = ListMode.Unassigned;
                            break;
                        }
                    default:
                        {
                            viewMode = ListMode.ShowAll;
                            break;
                        }
                }
            }
            else
            {
                viewMode = ListMode.ShowAll;
            }

            // Yields null for an unknown or empty name; the next check separates "no filter" from
            // "filter on a missing tag".
            int? tagId = TagUtils.GetTagID(tagName, CurrentInstanceID);

            if (!tagId.HasValue && !string.IsNullOrEmpty(tagName))
                return StatusCode(400, "A tag with the supplied name doesn't exist");
           
            // Admin results are shared under one "admin" prefix because they do not depend on who
            // asks, except in handled-by-me mode, which depends on the caller; everyone else gets
            // a key with their own user id.
            var cacheKey = User.IsAdmin() && viewMode != ListMode.AssignedToUser ? "admin" : User.GetUserID().ToString();
             // Every filter and paging value goes into the key, so two requests share a cached
             // page only when all parameters match, e.g. "admin.API.ShowAll" followed by the
             // remaining filter values and ending in count, offset and sortBy.
             cacheKey += $".API.{viewMode.ToStrFast()}.{categoryId.ToStr()}.{sectionId}.{statusId.ToStr()}.{fromUserid}.{fromCompanyId}.{handledByUserID}.{tagId}.{dateFrom}.{dateTo}.{updatedFrom}.{updatedTo}.{dueInDays}.{includeCustomFields}.{count}.{offset}.{sortBy}";

            // A cache miss builds the TicketsModel and keeps it for 30 minutes under a group name
            // unique to the instance, so later identical requests skip the database query.
            var m = CacheUtils.GetOrAdd(MemoryCache.Default, cacheKey, () => 
                                    new TicketsModel(CurrentInstanceID, 
                                    viewMode, 
                                    categoryId, sectionId, 
                                    statusId, fromUserid, 
                                    fromCompanyId, 
                                    handledByUserID == null ? null : new int[] { handledByUserID.Value }, 
                                    tagId == null ? null : new int[] { tagId.Value },
                                    dateFrom, 
                                    dateTo, 
                                    sortBy, 
                                    offset,
                                    customFields: customFields,
                                    dueDateFilter: dueInDays,
                                    limit: count,
                                    calledFromApi: true,
                                    updatedFrom: updatedFrom,
                                    updatedTo: updatedTo), 
                                    TimeSpan.FromMinutes(30), //Careful with long cache times! dahsboard widgets can come out wrong
                                    "gridcache" + CurrentInstanceID.ToString());

            // Only the grid's ticket rows are returned, not the rest of the model.
            return Json(m.Grid.Tickets);
        }

        /// <summary>
        /// Get ticket details
        /// </summary>
        [APIAuthorize]
        [RateLimit(LimitTimes = 100, PeriodSeconds = 60, ThrottleInsteadOf429 = true)]
        [AcceptVerbs("GET", "OPTIONS")]
        [JitbitOutputCache(Duration = 20)]
        public async Task<IActionResult> Ticket(int id = 0)
        {
            // Route value 0 is the default when id is not supplied at all.
            if (id == 0)
            {
                return StatusCode(400, "The parameter 'id' was not specified");
            }

            // Permission is checked before existence, so a ticket the caller cannot see is
            // indistinguishable from a missing one.
            if (CheckTicketViewPermissionsForCurrentUserId(id) == false)
            {
                return NotFound("Ticket not found");
            }

            if (!TicketUtils.TicketExists(id, CurrentInstanceID))
            {
                // A ticket merged into another resolves to the surviving id; any other missing id
                // comes back unchanged.
                int mergedId = TicketUtils.FindMergedTicketId(id, CurrentInstanceID);
                if (mergedId != id)
                {
                    // Sends a 301 to the surviving ticket so clients follow the merge; the
                    // redirect target again passes all the checks above.
                    return RedirectToActionPermanent("Ticket", new { id = mergedId });
                };
                return NotFound("Ticket not found");
            }

            // Wraps the full view model in the API shape before the fields below are filled in.
            var model = new TicketDetailsModelForAPI(await Models.ViewTicketModel.CreateModel(id, CurrentInstanceID));

            // Category name is looked up separately because the view model carries only the id.
            model.CategoryName = TicketCategories.GetCategoryName(CurrentInstanceID, model.CategoryID, true);

            // Assignee details are fetched only for assigned tickets; unassigned tickets leave the
            // property unset.
            if (model.AssignedToUserID != null)
                model.AssigneeUserInfo = UserUtils.GetUserInfoById((int)model.AssignedToUserID);

            // Absolute link to the ticket in the web UI, built from the instance's application
            // URL.
            model.Url = VariousUtils.GetApplicationURL(CurrentInstanceID) + "Ticket/" + id;

            // Trims only line-break characters from both ends (CR and LF on Windows, LF elsewhere,
            // per Environment.NewLine); a null body stays null.
            model.Body = model.Body?.Trim(Environment.NewLine.ToCharArray()).DecodeHtmlImgs(CurrentInstanceID);

            //integrations info
            model.Integrations = model.Integrations.Where(f => !string.IsNullOrEmpty(f.Value)).ToDictionary(f => f.Key, f => f.Value);

            //for active chat
            string viewingTechNamesAsString = ViewingTechs.GetViewingTechString(id, CurrentInstanceID, UserUtils.CurrentUserInfo);
            // The viewing-tech string is comma-separated, so each name becomes one list entry; an
            // empty string yields an empty list rather than a single blank name.
            if (!string.IsNullOrEmpty(viewingTechNamesAsString))
            {
                model.ViewingTechNames =
                    viewingTechNamesAsString.Split(',').ToList();
            }
            else
            {
                model.ViewingTechNames = new List<string>();
            }

            // Lets clients know whether a live chat is open on this ticket right now.
            model.IsActiveChat = HelpdeskSignalrHub.IsCurrentlyInChat(id);

            return Json(model);
        }

        /// <summary>
        /// Returns the parent ticket id as plain text; the instance filter rejects ids from other
        /// instances before the body runs.
        /// </summary>
        [APIAuthorize]
        [AcceptVerbs("GET", "OPTIONS")]
        [RateLimit(LimitTimes = 90, PeriodSeconds = 60)]
        [JitbitOutputCache(Duration = 20)]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult ParentTicket(int id)
        {
            // Whatever id the utility reports is written as-is, including its value for a ticket
            // without a parent.
            return Content(TicketUtils.GetParentTicketId(id).ToString());
        }

        [APIAuthorize]
        [AcceptVerbs("GET", "OPTIONS")]
        [RateLimit(LimitTimes = 90, PeriodSeconds = 60)]
        [JitbitOutputCache(Duration = 20)]
        public IActionResult TicketCustomFields(int id, bool returnUnset = false)
        {
            // The second out value is a category chosen during the permission check; when it is
            // null the ticket's own category is used below.
            if (CheckTicketViewPermissionsForCurrentUserId(id, out var isSubmitterOrAssignee, out var categoryThatIWantSubmitTo) == false)
            {
                return NotFound("Ticket not found");
            }

            // Same merge-redirect handling as the Ticket action, pointed back at this action.
            if (!TicketUtils.TicketExists(id, CurrentInstanceID))
            {
                int mergedId = TicketUtils.FindMergedTicketId(id, CurrentInstanceID);
                if (mergedId != id)
                {
                    return RedirectToActionPermanent("TicketCustomFields", new { id = mergedId });
                };
                return NotFound("Ticket not found");
            }

            if (!categoryThatIWantSubmitTo.HasValue)
                categoryThatIWantSubmitTo = TicketUtils.GetCategoryId(id);

            // The caller's role picks the visibility level: admins see admin-only fields, techs
            // see tech fields, everyone else only public ones; returnUnset decides whether fields
            // without a value are included.
            var fields = CustomFields.GetFieldValues(id, CurrentInstanceID, returnUnset,
                categoryThatIWantSubmitTo.Value,
                UserUtils.IsCurrentUserAdmin() ? AccessType.ForAdminsOnly : (UserUtils.IsCurrentUserTech() ? AccessType.ForTechsOnly : AccessType.Everyone));

            // Option lists are attached only to single- and multi-select fields, the only types
            // that have them.
            foreach (var f in fields.Where(f => f.Type == CustomFieldType.SelectionCombo || f.Type == CustomFieldType.Multiselect))
            {
                //get combo options (if combobox)
                f.SelectionComboOptions = CustomFields.GetFieldOptions(f.FieldID);
            }

            return Json(fields);
        }

        [APIAuthorize]
        [TechsOnly(Order = 2)]
        [RateLimit(LimitTimes = 60, PeriodSeconds = 60)]
        [AcceptVerbs("GET", "POST", "OPTIONS")]
        public IActionResult UserCustomFields(int id)
        {
            // Returns the custom field values of a user record; techs only.
            return Json(CustomFields.GetFieldValuesForObject(id, false, CurrentInstanceID, CustomFieldUsageType.User));
        }

        [APIAuthorize, AcceptVerbs("GET", "POST", "OPTIONS")]
        [TechsOnly(Order = 2)]
        [RateLimit(LimitTimes = 60, PeriodSeconds = 60)]
        public IActionResult CompanyCustomFields(int id)
        {
            // Returns the custom field values of a company record; techs only.
            return Json(CustomFields.GetFieldValuesForObject(id, false, CurrentInstanceID, CustomFieldUsageType.Company));
        }

        [APIAuthorize, AcceptVerbs("POST", "OPTIONS")]
        [RateLimit(LimitTimes = 90, PeriodSeconds = 60)]
        public async Task<IActionResult> Ticket(ApiNewTicketModel model)
        {
            // A null model means binding found nothing, often because of a content type mismatch,
            // which the message hints at.
            if (model == null || String.IsNullOrEmpty(model.subject) || String.IsNullOrEmpty(model.body))
            {
                // Setting the status on Response and returning Content keeps 400, since Content
                // carries no status of its own.
                Response.StatusCode = 400;
                return Content("Empty parameters passed. Please pass at least 'subject' and 'body' and make sure you specify correct content-type (for example 'application/json' if you're passing json in the body) or send parameters via query-srting");
            }

            // Lists only categories the caller may submit to; admins bypass the membership test
            // below.
            var categories = TicketCategories.GetCategories(CurrentInstanceID, CategoriesListType.WithSubmitPermissions, User, false);

            // categoryId 0 or one the user lacks permission for is refused for non-admins.
            if (!User.IsAdmin() && categories.All(c => c.CategoryID != model.categoryId))
            {
                Response.StatusCode = 400;
                return Content("You do not have permissions to submit tickets to this category");
            }

            //custom case for widget - you can assign the issue to a tech once you're a tech
            if (User.IsTech() == false) 
                model.assignedToUserId = null;

            Dictionary<int, object> customFieldsSerialized = null;
            // Parsed with Newtonsoft, so a value like {"12":"red","15":3} yields keys 12 and 15
            // with their raw values; malformed JSON throws and fails the request.
            if (model.customFields != null)
            {
                customFieldsSerialized =                        
                    Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<int, object>>(model.customFields);
            }

            List<FileAttachment> attachmentToAdd = null;
            // Attachments are read only from multipart or urlencoded posts; JSON posts through
            // TicketJson cannot carry files.
            if (Request.HasFormContentType)
            {
                if (Request.Form.Files != null || Request.Form.Files.Count > 0)
                {
                    attachmentToAdd = await GetAttachmentFromPostedFiles(Request.Form.Files);
                }
            }


            var newticketId = 0;

            // viaMobileApp wins; otherwise a defined origin number is used, and an undefined one
            // leaves the API origin.
            TicketOrigin origin = TicketOrigin.API;
            if (model.viaMobileApp)
                origin = TicketOrigin.MobileApp;
            else if (Enum.IsDefined(typeof(TicketOrigin), model.origin))
                origin = (TicketOrigin)model.origin; // cast int to enum

            //API key is capable of submitting ticket as multiple users
            if (UserUtils.IsCurrentUserTech())
            {
                // This branch runs when either an e-mail or a non-zero userId is supplied.
                if (!(String.IsNullOrEmpty(model.submitterEmail) && model.userId == 0))
                {
                    int? userId = null;

                    //try to find by email
                    if (!String.IsNullOrEmpty(model.submitterEmail))
                    {
                        // 0 means no user with that e-mail exists in this instance.
                        var userIdByEmail = UserUtils.GetUserIDByEmail(model.submitterEmail, CurrentInstanceID);
                        if (userIdByEmail != 0)
                        {
                            userId = userIdByEmail;
                        }
                        else
                        {
                            //if user with this email does not exist - create it on the fly!
                            userId = UserUtils.AddNewUser(model.submitterEmail, CryptoUtils.GenerateRandomCode(15), model.submitterEmail, "", "", "", "", "", CurrentInstanceID, false);
                        }
                    }

                    //if email-search didnt help - try to find if userId was passed explicitly
                    if (model.userId != 0) //overrides email search
                    {
                        if (UserUtils.GetUserInfoById(model.userId, CurrentInstanceID) == null)
                        {
                            Response.StatusCode = 400;
                            return Content("User with the specified 'userId' was not found");
                        }
                        userId = model.userId;
                    }

                    //otherwise, post as current user
                    if (userId == null || userId == 0)
                    {
                        userId = UserUtils.CurrentUserID;
                    }
                    
                    // Unlike the other two branches this one also passes the caller's id alongside
                    // the chosen submitter.
                    newticketId = await TicketUtils.AddNewTicketAsync(userId.Value, model.categoryId, model.subject, model.body, model.priorityId, CurrentInstanceID, attachmentToAdd, UserUtils.CurrentUserID, customFieldsSerialized, model.assignedToUserId, origin: origin, tagString: model.tags, suppressUserConfirmation: model.suppressConfirmation);
                }
                else //regular request
                {
                    newticketId = await TicketUtils.AddNewTicketAsync(UserUtils.CurrentUserID, model.categoryId, model.subject, model.body, model.priorityId, CurrentInstanceID, attachmentToAdd, customFieldValues: customFieldsSerialized, assigneeUserId: model.assignedToUserId, origin: origin, tagString: model.tags, suppressUserConfirmation: model.suppressConfirmation);
                }
            }
            else
            {
                newticketId = await TicketUtils.AddNewTicketAsync(UserUtils.CurrentUserID, model.categoryId, model.subject, model.body, model.priorityId, CurrentInstanceID, attachmentToAdd, customFieldValues: customFieldsSerialized, assigneeUserId: model.assignedToUserId, origin: origin, tagString: model.tags, suppressUserConfirmation: model.suppressConfirmation);
            }


            // The id is returned as plain text; TicketZapier parses this text, so changing the
            // format breaks that wrapper.
            return Content(newticketId.ToString());
        }

        [APIAuthorize, AcceptVerbs("POST", "OPTIONS")]
        [RateLimit(LimitTimes = 90, PeriodSeconds = 60)]
        public async Task<IActionResult> TicketZapier(ApiNewTicketModel model)
        {
            // Every path in Ticket returns a ContentResult, so the cast yields either the new id
            // text or an error message.
            var response = await Ticket(model) as ContentResult;
            // Numeric content means success and is wrapped as {"id": "123"}, with the id as a
            // string.
            if (int.TryParse(response.Content, out int _))
            {
                return Json(new { id = response.Content });
            }

            // Any other text becomes a 400 carrying Ticket's message, even if Ticket had set a
            // different status.
            return StatusCode(400, response.Content);
        }

        [APIAuthorize]
        [RateLimit(LimitTimes = 90, PeriodSeconds = 60)]
        [HttpPost("~/api/Ticket")]
        [ConsumesJson]
        public Task<IActionResult> TicketJson([FromBody] ApiNewTicketModel model)
        {
            // JSON-body variant on the fixed route api/Ticket; all checks live in Ticket.
            return Ticket(model);
        }

        [APIAuthorize]
        public IActionResult Categories()
        {
            // Lists only categories the caller may submit to, the same set Ticket uses for its
            // permission check.
            return Json(TicketCategories.GetCategories(CurrentInstanceID, CategoriesListType.WithSubmitPermissions, HttpContext.User, false));
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        public IActionResult Sections()
        {
            // Sections list for techs; the boolean argument is passed through as given.
            return Json(TicketCategories.GetSections(CurrentInstanceID, true));
        }

        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2)]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public Task DeleteTicket(int id)
        {
            // With deletion restricted, non-admins get a quiet success and nothing is deleted.
            if (HdSettings.RestrictIssueDeletion && !User.IsAdmin())
                return Task.CompletedTask;

            return TicketUtils.DeleteTicketAsync(id, false, false, 0, null);
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task MarkSpam(int id)
        {
            // Marking as spam follows the same deletion rule: allowed for anyone passing the
            // filters when deletion is unrestricted, otherwise admins only; others get a quiet
            // no-op.
            if (!HdSettings.RestrictIssueDeletion || UserUtils.IsCurrentUserAdmin())
            {
                await TicketUtils.MarkAsSpamAsync(id, UserUtils.CurrentUserID);
            }
        }


        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2)]
        [RateLimit(LimitTimes = 30, PeriodSeconds = 10, ThrottleInsteadOf429 = true)]
        [HttpPost("~/api/UpdateTicket"), ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ConsumesJson]
        public Task<IActionResult> UpdateTicketJson([FromBody] ApiUpdateTicketModel model)
        {
            // JSON-body variant on the fixed route api/UpdateTicket; the instance filter validates
            // the id before UpdateTicket runs.
            return UpdateTicket(model);
        }

        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2)]
        [RateLimit(LimitTimes = 30, PeriodSeconds = 10, ThrottleInsteadOf429 = true)]
        [AcceptVerbs("POST", "OPTIONS")]
        public async Task<IActionResult> UpdateTicket(ApiUpdateTicketModel model)
        {
            // 0 is what binding produces for a missing id.
            if (model.id == 0)
                return StatusCode(400, "id not passed");

            // Loaded once and handed to every change call below so they share one snapshot of the
            // ticket; the tag comment below depends on this happening first.
            var tickeInfo = TicketUtils.GetTicketInfoWithBody(model.id); //used later

            // Checks instance ownership itself, since the form-bound action has no
            // ValidateInstanceForParameter filter.
            if (tickeInfo is null || tickeInfo.InstanceID != CurrentInstanceID)
                return StatusCode(404, "Ticket not found");

            // Each block runs only when its field was supplied; category, priority, date, due date
            // and time spent are open to submitters as well as techs.
            if (model.categoryId.HasValue)
            {
                await TicketUtils.ChangeTicketCategory(model.id, model.categoryId.Value, UserUtils.CurrentUserID, false, tickeInfo);
            }

            if (model.priority.HasValue)
            {
                await TicketUtils.ChangeTicketPriority(model.id, UserUtils.CurrentUserID, model.priority.Value, tickeInfo);
            }

            if (model.date.HasValue)
            {
                TicketUtils.ChangeTicketDate(model.id, model.date.Value);
            }

            if (model.dueDate.HasValue)
            {
                await TicketUtils.ChangeTicketDueDate(model.id, UserUtils.CurrentUserID, model.dueDate.Value, CurrentInstanceID, tickeInfo);
            }

            //set spent time
            if (model.timeSpentInSeconds.HasValue)
            {
                // The value is passed in seconds as received.
                TicketUtils.ChangeTimeSpent(model.id, model.timeSpentInSeconds.Value);
            }
            //set tags
            //DO NOT PUT INSIDE IF BELOW! important that this lnie is AFTER ToicketUtils.GetTicketInfoWithBody()
            if (!String.IsNullOrEmpty(model.tags))
            {
                await TagUtils.MultitagTicket(model.tags, CurrentInstanceID, model.id);
            }

            //techs ony part
            if (UserUtils.IsCurrentUserTech())
            {
                //assign
                if (model.assignedUserId.HasValue)
                {
                    await TicketUtils.AssignTicketToUser(model.id, model.assignedUserId.Value, UserUtils.CurrentUserID, false, tickeInfo);
                }

                if (model.userId.HasValue)
                {
                    TicketUtils.ChangeTicketSubmitter(model.id, model.userId.Value, tickeInfo);
                }

                //update subject and or body
                if (!String.IsNullOrWhiteSpace(model.subject) || !String.IsNullOrWhiteSpace(model.body))
                {
                    await TicketUtils.UpdateTicketAsync(model.id, model.subject, model.body, UserUtils.CurrentUserID, false, tickeInfo);
                }
            }

            // Status is applied last so it sees the category, assignee and other changes made
            // above.
            if (model.statusId.HasValue)
            {
                //for current logged in tech - twe can only switch from new to "in progress" the most
                if (model.statusId == (int)TicketStatusFlag.Unsolved)
                {
                    // Requesting in-process depends on the current status: a new ticket is taken
                    // over by a tech, a closed ticket is reopened, and anything else, including a
                    // new ticket touched by a non-tech, gets a plain status change.
                    switch (tickeInfo.StatusID)
                    {
                        case (int)TicketStatusFlag.Fresh when User.IsTech():
                            {
                                //needs to be taken over before status can be set to "in progress"
                                await TicketUtils.TakeoverTicket(model.id, UserUtils.CurrentUserInfo, CurrentInstanceID, tickeInfo);
                                break;
                            }
                        case (int)TicketStatusFlag.Solved:
                            {
                                //for closedd tickets - we can reopen them
                                await TicketUtils.ReOpenTicket(model.id, UserUtils.CurrentUserID, tickeInfo);
                                break;
                            }
                        default:
                            {
                                await TicketUtils.ChangeStatus(model.id, model.statusId.Value, UserUtils.CurrentUserID, tickeInfo);
                                break;
                            }
                    }
                }
                else
                {
                    // Any other target status, including closed, goes straight to ChangeStatus.
                    await TicketUtils.ChangeStatus(model.id, model.statusId.Value, UserUtils.CurrentUserID, tickeInfo);
                }
            }
            // Success is an empty 200 response.
            return Empty;
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "id2", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> MergeTickets(int id, int id2)
        {
            // Both ids have already been checked against the instance by the two filters above.
            await TicketUtils.MergeTickets(id, id2, UserUtils.CurrentUserID, true, false, null).ConfigureAwait(false); ;
            return Content("ok");
        }

        [APIAuthorize, AdminsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        public IActionResult Company(string name, string emailDomains = null)
        {
            // Returns the existing company with that name or creates one, then answers with its id
            // as text.
            var result = UserUtils.GetOrCreateCompanyByName(CurrentInstanceID, name, emailDomains);
            return Content(result.ToString());
        }

        [APIAuthorize, AdminsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CompanyID", TableName = "hdCompanies")]
        public IActionResult UpdateCompany(int id, string name, string notes, string emailDomains = null)
        {
            // Name and notes are always written, so omitting them sends null for both.
            UserUtils.UpdateCompany(id, name, notes);
            // E-mail domains are updated only when supplied; an empty value leaves the existing
            // ones.
            if (!String.IsNullOrEmpty(emailDomains))
            {
                UserUtils.UpdateCompanyEmailDomains(id, emailDomains, CurrentInstanceID);
            }
            return Content("ok");
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult LinkedTickets(int id)
        {
            // Linked tickets of one ticket, tech only.
            return Json(TicketUtils.GetLinkedTickets(id));
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "id2", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult LinkTickets(int id, int id2)
        {
            // Both tickets are validated against the instance before they are linked.
            TicketUtils.LinkTickets(id, id2);
            return Content("ok");
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "id2", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult UnlinkTickets(int id, int id2)
        {
            // Removes the link between the two validated tickets.
            TicketUtils.UnlinkTickets(id, id2);
            return Content("ok");
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "parentId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        [ValidateInstanceForParameter(ParameterName = "childId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult AddSubTicket(int parentId, int childId)
        {
            // Makes childId a sub-ticket of parentId within this instance.
            TicketUtils.AddSubTicket(parentId, childId, CurrentInstanceID);
            return Content("ok");
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "childId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult RemovedSubTicket(int childId)
        {
            // Detaches the child from its parent.
            TicketUtils.RemoveSubTicket(childId, CurrentInstanceID);
            return Content("ok");
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult SubTickets(int id)
        {
            // Builds a fresh, uncached ticket grid with the id passed among the positional
            // arguments, returning its ticket rows like Tickets does.
            var model = new TicketsModel(CurrentInstanceID, ListMode.ShowAll, null, null, null, null, null, null, null, null, null, null, 0, null, TicketsModel.CF.None, null, false, 50, null, true, null, null, null, null, null, null, false, 0, false, id, true, false, false, null, null);
            return Json(model.Grid.Tickets);
        }

        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task SetPriority(int id, int priority)
        {
            // A null ticket snapshot makes the utility load the ticket itself, unlike UpdateTicket
            // which passes its own.
            await TicketUtils.ChangeTicketPriority(id, UserUtils.CurrentUserID, priority, null);
        }

        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task SetCategory(int id, int categoryId)
        {
            // Same null-snapshot pattern; the category is not checked against submit permissions
            // here.
            await TicketUtils.ChangeTicketCategory(id, categoryId, UserUtils.CurrentUserID, false, null);
        }

        [APIAuthorize, AdminsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public void SetTicketDate(int id, DateTime date)
        {
            // Admin-only call that changes the ticket's date.
            TicketUtils.ChangeTicketDate(id, date);
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task SetDueDate(int id, DateTime date)
        {
            // Due-date change recorded as made by the current user.
            await TicketUtils.ChangeTicketDueDate(id, UserUtils.CurrentUserID, date, CurrentInstanceID, null);
        }

        [APIAuthorize]
        [JitbitOutputCache(Duration = 10)]
        public IActionResult TechsForCategory(int id)
        {
            // Techs eligible for the given category; the cast limits each serialized entry to the
            // lite interface members.
            var techs = UserUtils.GetTechUsersForCategory(CurrentInstanceID, id, null, false, false);
            return Json(techs.Cast<IUserInfoLiteForJson>());
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task SetAssignee(int id, int userId)
        {
            // Assigns the ticket to userId with the remaining options at their defaults.
            await TicketUtils.AssignTicketToUser(id, userId, UserUtils.CurrentUserID, false, null, null, false);
        }

        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues", BanIpIfViolated = false)]
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers", BanIpIfViolated = false)]
        public void AddSubscriber(int id, int userId)
        {
            // Both the ticket and the user are checked against the instance; a violation is
            // rejected without banning the caller's IP.
            TicketSubscribers.AddSubscriber(id, userId, null, false, null);
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues", BanIpIfViolated = false)]
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers", BanIpIfViolated = false)]
        public void RemoveSubscriber(int id, int userId)
        {
            // Techs only, with the same two instance checks as AddSubscriber.
            TicketSubscribers.RemoveSubscriber(id, userId);
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult Subscribers(int id)
        {
            var subscribers = TicketSubscribers.GetTicketSubscribers(id);
            // Subscribers are serialized through the lite interface so only its members appear.
            return Json(subscribers.Cast<IUserInfoLiteForJson>());
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [RateLimit(LimitTimes = 60, PeriodSeconds = 60)]
        [AcceptVerbs("GET", "POST", "OPTIONS")]
        public IActionResult UserByEmail(string email)
        {
            // Exact e-mail lookup within the instance; no match gives 404 with a message.
            var user = UserUtils.GetUserInfoByEmail(email, CurrentInstanceID);
            if (user == null)
                return NotFound("User with this email address was not found");

            return Json(user);
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [RateLimit(LimitTimes = 60, PeriodSeconds = 60)]
        [AcceptVerbs("GET", "POST", "OPTIONS", Route = "~/api/User")]
        public IActionResult UserById(int userId)
        {
            // Served at api/User; a user from another instance is reported as not found.
            var user = UserUtils.GetUserInfoById(userId, CurrentInstanceID);
            if (user == null)
                return NotFound();

            return Json(user);
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [RateLimit(LimitTimes = 60, PeriodSeconds = 60)]
        [AcceptVerbs("GET", "POST", "OPTIONS")]
        public IActionResult UserByUsername(string username)
        {
            // Username lookup within the instance.
            var user = UserUtils.GetUserInfoByUsername(username, CurrentInstanceID, null);
            if (user == null)
                return NotFound("User with this username was not found");

            // Clears the password field on the returned object so it is not serialized.
            user.Password = null;
            return Json(user);
        }

        [APIAuthorize, AdminsOnly(Order = 2)]
        [RateLimit(LimitTimes = 120, PeriodSeconds = 60)]
        public IActionResult Users(int count = 500, int page = 1, string listMode = "all", int? companyId = null, int? departmentId = null)
        {
            UserListMode mode;
            // Unknown list modes fall back to all users.
            switch (listMode)
            {
                case "all":
                    mode = UserListMode.All;
                    break;
                case "techs":
                    mode = UserListMode.TechsOnly;
                    break;
                case "admins":
                    mode = UserListMode.AdminsOnly;
                    break;
                case "regular":
                    mode = UserListMode.RegularOnly;
                    break;
                case "disabled":
                    mode = UserListMode.ShowDisabled;
                    break;
                default:
                    mode = UserListMode.All;
                    break;
            }

            // Page numbers are one-based in the API and zero-based in the model: page=1 maps to
            // CurrentPageNumber 0.
            var model = new AdminUsersModel
            {
                PageSize = count,
                CurrentPageNumber = page - 1,
                ListMode = mode,
                OrderByColNum = 2,
                CompanyID = companyId,
                DepartmentID = departmentId
            };
            model.Search(CurrentInstanceID, false);

            // Users are serialized through the interface that includes company details.
            return Json(model.Users.Cast<IUserInfoLiteWithCompanyForJson>());
        }

        [APIAuthorize, AdminsOnly(Order = 2)]
        [RateLimit(LimitTimes = 120, PeriodSeconds = 60)]
        public IActionResult UserSearch(string query)
        {
            // A numeric query is first tried as a user id; no such user falls through to the text
            // search.
            if (int.TryParse(query, out int userId))
            {
                var user = UserUtils.GetUserInfoById(userId, CurrentInstanceID);
                if (user != null)
                    return Json(new object[] { user });
            }

            var model = new UserSearchModel { Query = query };
            model.Search(CurrentInstanceID);
            return Json(model.Users.Cast<IUserInfoLiteForJson>());
        }

        [APIAuthorize, AdminsOnly(Order = 2)]
        public IActionResult Companies()
        {
            // Company list for admins built from the instance-scoped model.
            var model = new AdminCompaniesModel(CurrentInstanceID, 3);
            return Json(model.Companies);
        }

        [APIAuthorize, AdminsOnly(Order = 2)]
        public IActionResult Departments()
        {
            // Department list for admins.
            var model = new DepartmentsModel(CurrentInstanceID);
            return Json(model.Departments);
        }

        [APIAuthorize]
        public IActionResult CustomFieldsForCategory(int categoryId)
        {
            // Ticket custom fields defined for a category, filtered by the caller's visibility
            // level the same way as in TicketCustomFields.
            var fields = CustomFields.GetCustomFields(CurrentInstanceID,
                UserUtils.IsCurrentUserAdmin() ? AccessType.ForAdminsOnly : (UserUtils.IsCurrentUserTech() ? AccessType.ForTechsOnly : AccessType.Everyone),
                false, categoryId, CustomFieldUsageType.Ticket, null, null);

            foreach (var f in fields.Where(f => f.Type == CustomFieldType.SelectionCombo || f.Type == CustomFieldType.Multiselect))
            {
                // Here option lists are loaded with an extra true argument, unlike
                // TicketCustomFields.
                f.SelectionComboOptions = CustomFields.GetFieldOptions(f.FieldID, true);
            }

            return Json(fields);
        }

        [APIAuthorize]
        [RateLimit(LimitTimes = 60, PeriodSeconds = 60)]
        [JitbitOutputCache(Duration = 60)]
        public async Task<IActionResult> Search(string query)
        {
            TicketSearchModel model = null;

            // A numeric query naming an existing ticket searches by that id; otherwise the text is
            // used if at least three non-space characters remain.
            if (int.TryParse(query, out int ticketId) && TicketUtils.TicketExists(ticketId, CurrentInstanceID))
            {
                model = new TicketSearchModel(CurrentInstanceID, true) { TicketId = ticketId };
                await model.FindTickets();
            }
            else if (query?.Trim().Length > 2)
            {
                model = new TicketSearchModel(CurrentInstanceID, true) { SearchQuery = query };
                await model.FindTickets();
            }

            // Both search paths return the same grid rows.
            if (model != null)
                return Json(model.Grid.Tickets);

            return StatusCode(400, "Search for 3 or more symbols");
        }

        [NonAction]
        public bool VerifySharedSecret(string sharedSecret)
        {
            // With no shared secret configured every check fails, so shared-secret endpoints are
            // closed until one is set.
            if (string.IsNullOrEmpty(HdSettings.AutoLoginSharedSecret))
                return false;

            bool isValid = HdSettings.AutoLoginSharedSecret == sharedSecret;
            // The failed attempt is logged before the brute-force test, so this very attempt
            // counts towards the limit.
            if (!isValid)
                LoginUtils.LogInvalidLoginAttempt(HttpContext);

            // Once brute-force detection trips, even the correct secret is refused until the
            // detector releases the caller.
            if (LoginUtils.IsBruteForce(HttpContext, 5))
                return false;

            return isValid;
        }

        [APIAuthorize, AcceptVerbs("GET", "OPTIONS")]
        public async Task<IActionResult> Attachment(int id)
        {
            // The attachment is looked up within the current instance.
            var att = await Attachments.GetAttachmentAsync(id, CurrentInstanceID, false);

            if (att == null)
                return new NotFoundResult();

            // An attachment whose IssueID names an existing knowledge-base article is served
            // without a ticket check; otherwise the caller must be allowed to view that ticket.
            if (!KBUtils.ArticleIdExists(att.IssueID, CurrentInstanceID, null) && !CheckTicketViewPermissionsForCurrentUserId(att.IssueID))
                return new NotFoundResult();

            var stream = await att.GetStream();
            // The MIME type is derived from the file's extension and the file name is sent for
            // download.
            return File(stream, MimeTypes.GetMimeType(att.FileName), att.FileName);
        }

        [APIAuthorize, AcceptVerbs("GET", "OPTIONS")]
        public IActionResult Articles(int? categoryId = null)
        {
            // Knowledge-base articles for the instance, optionally limited to one category.
            var model = new KBModel(CurrentInstanceID, null, categoryId);
            foreach (var article in model.Articles)
            {
                // Each article receives an absolute link built from the application URL and its
                // UrlId.
                article.Url = VariousUtils.GetApplicationURL(CurrentInstanceID) + "/KB/View/" + article.UrlId;
            }
            // The whole model is serialized, not only the article list.
            return Json(model);
        }

        [APIAuthorize, AcceptVerbs("GET", "OPTIONS")]
        [JitbitOutputCache(Duration = 120)]
        public IActionResult Article(int id)
        {
            // A null model means no article with that id in this instance.
            var model = KBArticleModel.CreateModel(id, CurrentInstanceID, false);
            if (model == null)
                return NotFound();

            model.Url = VariousUtils.GetApplicationURL(CurrentInstanceID) + "/KB/View/" + model.ArticleId;
            // Image references in the body are decoded the same way as ticket bodies.
            model.Body = VariousUtils.DecodeHtmlImgs(model.Body, CurrentInstanceID, null);
            return Json(model);
        }

        [APIAuthorize, AcceptVerbs("POST", "OPTIONS")]
        [TechsOnly]
        public async Task<IActionResult> Article(string body, string subject, int categoryId, bool forTechsOnly = false)
        {
            // Creates the article as the current tech and returns its new id as text.
            int articleId = await KBUtils.CreateKBArticleAsync(CurrentInstanceID, UserUtils.CurrentUserID, categoryId, subject, body, forTechsOnly, 0);
            return Content(articleId.ToString());
        }

        [APIAuthorize, TechsOnly(Order = 2), AcceptVerbs("GET", "OPTIONS")]
        [JitbitOutputCache(Duration = 60)]
        public async Task<IActionResult> Stats()
        {
            // Derived counts: with total 100, unclosed 30 and new 10, closed is 100 − 30 = 70 and
            // in progress 30 − 10 = 20.
            var stats = TicketStats.InstanceStats(CurrentInstanceID);
            // Each figure is awaited separately, so the same statistic may be fetched more than
            // once while building the object.
            return Json(new
            {
                totalTickets = await stats.Get(GlobalStat.TotalTicketsCount),
                closedTickets = await stats.Get(GlobalStat.TotalTicketsCount) - await stats.Get(GlobalStat.Unclosed),
                inProgressTickets = await stats.Get(GlobalStat.Unclosed) - await stats.Get(GlobalStat.NewTickets),
                newTickets = await stats.Get(GlobalStat.NewTickets),
                unansweredTickets = await stats.Get(GlobalStat.Unanswered),
                unassignedTickets = await stats.Get(GlobalStat.Unassigned),
                unclosedTickets = await stats.Get(GlobalStat.Unclosed),
                assignedToMe = await TicketStats.GetStatsForCurrUser(User, UserStat.AssignedToMe)
            });
        }

        [APIAuthorize]
        public async Task<IActionResult> ZapierSubscribe()
        {
            string json;
            // The body is read without buffering, so it can be read only once here.
            using (var reader = new StreamReader(Request.Body))
            {
                json = await reader.ReadToEndAsync();
            }

            // Expects a JSON object with "event" and "target_url"; a missing key gives null for
            // that value.
            dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(json);
            int subscriptionId = BusinessLayer.Integrations.ZapierIntegration.CreateSubscription(CurrentInstanceID, (string)data.@event, (string)data.target_url);

            // The 201 status survives because Json returns a ContentResult without a status of its
            // own.
            Response.StatusCode = 201;
            return Json(new { id = subscriptionId });
        }

        [APIAuthorize]
        public void ZapierUnsubscribe(int id)
        {
            // Deletes the subscription by id within the current instance.
            BusinessLayer.Integrations.ZapierIntegration.DeleteSubscription(CurrentInstanceID, id);
        }

        [APIAuthorize]
        public IActionResult ZapierPollingUrl()
        {
            Response.ContentType = "application/json";
            // Tickets for Zapier polling; Json sets the application/json type on its result as
            // well.
            return Json(BusinessLayer.Integrations.ZapierIntegration.GetTicketsForPolling(CurrentInstanceID));
        }

        /// <summary>
        /// Unauthenticated test call limited to three requests per minute.
        /// </summary>
        [RateLimit(LimitTimes = 3, PeriodSeconds = 60)]
        public IActionResult ApiTest()
        {
            return Content("OK");
        }

        [APIAuthorize, AdminsOnly]
        public IActionResult Rule(int id)
        {
            var rule = AutomationRule.GetRuleById(CurrentInstanceID, id);
            // Returns the rule's string form as XML; an unknown id gives null content.
            return Content(rule?.ToString(), "text/xml");
        }

        [APIAuthorize, AdminsOnly, HttpPost]
        public void DisableRule(int id)
        {
            // Loads the rule, flips Disabled and writes it back; an unknown id leaves rule null
            // and the next line throws.
            var rule = AutomationRule.GetRuleById(CurrentInstanceID, id);
            rule.Disabled = true;
            rule.SaveToDb();
        }

        [APIAuthorize, AdminsOnly, HttpPost]
        public void EnableRule(int id)
        {
            // Mirror of DisableRule, clearing the flag.
            var rule = AutomationRule.GetRuleById(CurrentInstanceID, id);
            rule.Disabled = false;
            rule.SaveToDb();
        }

        [APIAuthorize]
        public async Task AddViewingTech(int ticketId)
        {
            // Only techs are recorded as viewing a ticket; other callers get a quiet no-op.
            if (UserUtils.IsCurrentUserTech())
            {
                await ViewingTechs.AddViewingTech(ticketId, UserUtils.CurrentUserInfo, CurrentInstanceID, default);
            }
        }

        [APIAuthorize]
        public async Task RemoveViewingTech(int ticketId)
        {
            if (UserUtils.IsCurrentUserTech())
            {
                // Same tech-only rule when removing the viewer.
                await ViewingTechs.RemoveViewingTech(ticketId, UserUtils.CurrentUserInfo, CurrentInstanceID);
            }
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpGet]
        public IActionResult Assets(int? page, int? assignedToUserId, int? assignedToCompanyId, int? assignedToDepartmentId, int? assignedToTicketId, string namePrefix)
        {
            // Asset grid filtered by the optional assignment values and a name prefix; page may be
            // null.
            var model = new AssetsModel(CurrentInstanceID, page, 1, assignedToUserId, assignedToCompanyId, assignedToDepartmentId, false, null, true, assignedToTicketId, namePrefix, null, null, null);
            return Json(model.Grid.Assets);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpGet]
        [JitbitOutputCache(Duration = 120, GroupName = "Assets")]
        public IActionResult Asset(int id)
        {
            // Output is cached for 120 seconds in the "Assets" group.
            var asset = ViewAssetModel.Create(id, CurrentInstanceID);
            return Json(asset);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        public IActionResult Asset(ApiAssetModel input)
        {
            // modelName is the only required field; a null input fails the same check.
            if (string.IsNullOrEmpty(input?.modelName))
                return StatusCode(400, "Model name required");

            var asset = new ViewAssetModel
            {
                ModelName = input.modelName,
                Manufacturer = input.manufacturer,
                Type = input.type,
                Supplier = input.supplier,
                Quantity = input.quantity,
                SerialNumber = input.serialNumber,
                Location = input.location,
                Comments = input.comments,
                CompanyID = input.companyId
            };
            // Saving assigns the new ItemID, which is read back on the next line.
            asset.SaveToDB(CurrentInstanceID);

            return Json(new { id = asset.ItemID });
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [HttpPost("~/api/Asset")]
        [ConsumesJson]
        public IActionResult AssetJson([FromBody] ApiAssetModel input)
        {
            // JSON-body variant on api/Asset, forwarding to the form-bound action.
            return Asset(input);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        public IActionResult UpdateAsset(ApiAssetModel input)
        {
            // Both a null input and a missing id produce the 400.
            if ((input?.id ?? 0) == 0)
                return StatusCode(400, "Missing required parameters");

            var asset = ViewAssetModel.Create(input.id, CurrentInstanceID);
            if (asset == null)
                return NotFound();

            // String fields only overwrite when a non-empty value is supplied, so omitted fields
            // keep their stored values.
            if (!string.IsNullOrEmpty(input.modelName))
                asset.ModelName = input.modelName;
            if (!string.IsNullOrEmpty(input.manufacturer))
                asset.Manufacturer = input.manufacturer;
            if (!string.IsNullOrEmpty(input.type))
                asset.Type = input.type;
            if (!string.IsNullOrEmpty(input.supplier))
                asset.Supplier = input.supplier;
            if (!string.IsNullOrEmpty(input.serialNumber))
                asset.SerialNumber = input.serialNumber;
            if (!string.IsNullOrEmpty(input.comments))
                asset.Comments = input.comments;
            if (!string.IsNullOrEmpty(input.location))
                asset.Location = input.location;
            // Quantity is written whenever it differs, and an omitted quantity binds as 1; an
            // asset with quantity 5 updated without it therefore ends at 1.
            if (asset.Quantity != input.quantity)
                asset.Quantity = input.quantity;
            // companyId changes only when supplied.
            if (input.companyId.HasValue && asset.CompanyID != input.companyId.Value)
                asset.CompanyID = input.companyId.Value;

            // The updated asset itself is returned as JSON.
            asset.SaveToDB(CurrentInstanceID);
            return Json(asset);
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        [HttpPost("~/api/UpdateAsset")]
        [ConsumesJson]
        public IActionResult UpdateAssetJson([FromBody] ApiAssetModel model)
        {
            // JSON-body variant on api/UpdateAsset.
            return UpdateAsset(model);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        public void AssignAssetToUser(int assetId, int userId)
        {
            // Assignment is recorded together with the acting user's id.
            BusinessLayer.Assets.AssignAssetToUser(assetId, userId, UserUtils.CurrentUserID);
        }

        [APIAuthorize, AdminsOnly, HttpPost]
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        public void AddCategoryTechPermission(int userId, int categoryId)
        {
            // Grants a tech permission for a category; the user id is validated against the
            // instance.
            TicketCategories.AddCategoryPermission(userId, categoryId);
        }

        [APIAuthorize, AdminsOnly, HttpPost]
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        public void RemoveCategoryTechPermission(int userId, int categoryId)
        {
            // Revokes it, passing the instance id to the utility.
            TicketCategories.DelCategoryPermission(userId, categoryId, CurrentInstanceID);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        public void UnAssignAssetToUser(int assetId, int userId)
        {
            // Removes the asset from the user, recording the acting user.
            BusinessLayer.Assets.UnAssignAssetToUser(assetId, userId, UserUtils.CurrentUserID);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        public void AddAssetToTicket(int assetId, int ticketId)
        {
            // Links the asset to a ticket; the null argument is passed through as given.
            BusinessLayer.Assets.AddAssetToTicket(assetId, null, ticketId, CurrentInstanceID);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        [ValidateInstanceForParameter(ParameterName = "assetId", ParameterColumnMapping = "ItemID", TableName = "hdAssets")]
        public void DisableAsset(int assetId)
        {
            // Disabling records the acting user; the asset id is validated against the instance.
            BusinessLayer.Assets.DisableAsset(assetId, UserUtils.CurrentUserID);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        [ValidateInstanceForParameter(ParameterName = "assetId", ParameterColumnMapping = "ItemID", TableName = "hdAssets")]
        public void EnableAsset(int assetId)
        {
            // Re-enables the asset.
            BusinessLayer.Assets.EnableAsset(assetId, UserUtils.CurrentUserID);
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpGet]
        [ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public IActionResult TicketIntegrationData(int id)
        {
            // Stored integration data for one ticket, read through instance settings.
            return Json(HdSettings.Integration.GetIntegrationsData(id));
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpGet]
        public IActionResult UserLookup(string q)
        {
            // Autocomplete uses the caller's tech flag and company id as inputs to the lookup.
            var users = UserUtils.GetUsersAutoComplete(q, CurrentInstanceID, UserUtils.IsCurrentUserTech(), UserUtils.CurrentUserInfo.CompanyId, 0, false, 0, false);
            return Json(users.Cast<IUserInfoLiteForJson>());
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpGet]
        public IActionResult TagsLookup(string q)
        {
            // Tag name search within the instance.
            return Json(TagUtils.TagSearch(q, CurrentInstanceID));
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpPost]
        public async Task<IActionResult> TagTicket(string name, int ticketId)
        {
            // Adds a tag by name; 0 is passed as the tag id argument.
            await TagUtils.TagTicket(0, name, ticketId, CurrentInstanceID, UserUtils.CurrentUserID, null);
            return Ok();
        }

        [APIAuthorize, TechsOnly(Order = 2), HttpGet]
        public IActionResult CompanyLookup(string q)
        {
            // Company name autocomplete.
            return Json(UserUtils.GetCompaniesAutoComplete(q, CurrentInstanceID));
        }

        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2)]
        public async Task<IActionResult> SetCustomFields(int ticketId)
        {
            //Zapier/PowerAutomate send all the passed params via query-string. Other automations can pass via body. Support both.
            IEnumerable<System.Collections.Generic.KeyValuePair<string, StringValues>> allParamsEnumerable;
            // Query and form entries are combined, so a field may arrive through either.
            if (Request.HasFormContentType) {               
                allParamsEnumerable = Request.Query.Concat(Request.Form);
            }
            else
            {
                allParamsEnumerable = Request.Query;
            }


            // A key present in both the query string and the form makes ToDictionary throw on the
            // duplicate.
            var allParams = allParamsEnumerable.ToDictionary(p => p.Key, p => p.Value);

            if (allParams.Count == 0)
                return Empty;

            // One basic-info load serves every field update below through the cached automation
            // snapshot.
            var ticketInfo = TicketUtils.GetTicketBasicInfo(ticketId);

            if (ticketInfo == null || ticketInfo.InstanceID != CurrentInstanceID)
                return Empty;

            var cachedTicketInfo = AutomationTicketInfo.Create(ticketInfo);

            foreach (string key in allParams.Keys)
            {                
                // Keys of the form "cf" plus a number name a custom field, e.g. "cf15" sets field
                // 15; other keys such as ticketId are skipped.
                if (key.StartsWith("cf") && int.TryParse(key.Replace("cf", ""), out var customFieldId))
                {
                    string customFieldValue = allParams[key].ToString();
                    try
                    {
                        await CustomFields.SetFieldValueForTicket(ticketId, customFieldId, UserUtils.CurrentUserID, customFieldValue, cachedTicketInfo);
                    }
                    catch (Exception ex)
                    {
                        // The first failing field stops the loop with 400 and its message; fields
                        // set before it stay set.
                        return StatusCode(400, ex.Message);
                    }
                }
            }

            return Empty;
        }

        /// <summary>
        /// set assets custom field
        /// </summary>
        [APIAuthorize, TechsOnly(Order = 2), ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "ItemID", TableName = "hdAssets")]
        public IActionResult SetCustomFieldForAsset(int id, int fieldId, string value)
        {
           
            // Missing ids are ignored quietly.
            if (id == 0 || fieldId == 0)
                return Empty;

            // The default DateTime in either format is treated as "no value" and skipped.
            if (value == "0001-01-01" || value == "01/01/0001") //we HAVE to do this to fix A LOT of API calls
                return Empty;

            // A non-null result means a field was set; its name is used for the asset log.
            var f = CustomFields.SetFieldValue(id, fieldId, value, null, CustomFieldUsageType.Asset);

            if (f != null)
            {
                //asset log
                BusinessLayer.Assets.AddAssetLogEntry(id, User.GetUserID(), f.FieldName + " changed to " + value);
            }

            return Empty;
        }

        /// <summary>
        /// set user custom field
        /// </summary>
        [APIAuthorize, TechsOnly(Order = 2), ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        public IActionResult SetCustomFieldForUser(int id, int fieldId, string value)
        {
            // Sets one user custom field; the user id is validated against the instance.
            CustomFields.SetFieldValue(id, fieldId, value, null, CustomFieldUsageType.User);
            return Empty;
        }

        /// <summary>
        /// set company custom field
        /// </summary>
        [APIAuthorize, TechsOnly(Order = 2), ValidateInstanceForParameter(ParameterName = "id", ParameterColumnMapping = "CompanyID", TableName = "hdCompanies")]
        public IActionResult SetCustomFieldForCompany(int id, int fieldId, string value)
        {           
            // Company counterpart of the user version.
            CustomFields.SetFieldValue(id, fieldId, value, null, CustomFieldUsageType.Company);
            return Empty;
        }

        [APIAuthorize, AdminsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        public IActionResult CreateUser(ApiCreateUserModel model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.email))
            {
                return StatusCode(400, "Email field is required");
            }

            if (string.IsNullOrWhiteSpace(model.password))
            {
                // A missing password is replaced with a random 15-character code.
                model.password = CryptoUtils.GenerateRandomCode(15);
            }

            if (string.IsNullOrWhiteSpace(model.username))
            {
                // Without a username the e-mail doubles as the login name.
                model.username = model.email;
            }

            // Checked after defaults are filled in; the limits listed in the message match the
            // checks one for one.
            if (model.username?.Length > 200 || model.email?.Length > 200 || model.password?.Length > 50 || model.firstName?.Length > 255 || model.lastName?.Length > 255 || model.phone?.Length > 50 || model.location?.Length > 1000 || model.department?.Length > 255 || model.company?.Length > 255)
            {
                return StatusCode(400, "Some values are too long, please fix: username 200; email 200; password 50; firstName 255; lastName 255; phone 50; location 1000; department 255; company 255");
            }

            int? departmentId = null;
            if (!String.IsNullOrEmpty(model.department))
            {
                // A named department is looked up or created before the user exists so its id can
                // be passed in.
                departmentId = UserUtils.GetOrCreateDepartmentByName(CurrentInstanceID, model.department);
            }

            int newuserid;
            try
            {
                // Domain and user-count restrictions stay in force, and the admin making the call
                // is recorded as the one who added the user.
                newuserid = UserUtils.AddNewUser(
                    model.username,
                    model.password,
                    model.email,
                    model.firstName,
                    model.lastName,
                    model.phone,
                    model.location,
                    "",
                    CurrentInstanceID,
                    model.sendWelcomeEmail,
                    null,
                    departmentId,
                    byPassDomainRestriction: false,
                    byPassMaxUsersRestriction: false,
                    addedByUserId: User.GetUserID()
                );
            }
            catch(ArgumentException ex)
            {
                //"username already exists"
                return StatusCode(400, ex.Message);
            }
            catch(MaxTrialUsersException)
            {
                // Trial limit is reported as 400 with a readable message.
                return StatusCode(400, "You can't create more users in your trial account at this time");
            }

            if (!String.IsNullOrEmpty(model.company))
            {
                // The company is set after creation, by name.
                UserUtils.UpdateUserCompanyByCompanyName(CurrentInstanceID, newuserid, model.company);
            }

            return Content(newuserid.ToString());
        }

        [APIAuthorize, AdminsOnly(Order = 2), ConsumesJson]
        [HttpPost("~/api/CreateUser")]
        public IActionResult CreateUserJson([FromBody] ApiCreateUserModel model)
        {
            // JSON-body variant on api/CreateUser.
            return CreateUser(model);
        }

        [APIAuthorize, AdminsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]        
        public IActionResult CreateUserZapier(ApiCreateUserModel model)
        {
            var result = CreateUser(model);
            // Non-content results, such as the StatusCodeResults from CreateUser's checks, are
            // passed through unchanged.
            var response = result as ContentResult;
            if (response == null)
                return result;

            // A numeric body is the new user id and is wrapped as {"id": "..."}; other text
            // becomes a 400.
            if (int.TryParse(response.Content, out int _))
            {
                return Json(new { id = response.Content });
            }

            return StatusCode(400, response.Content);
        }

        [APIAuthorize, AdminsOnly(Order = 1), AcceptVerbs("POST", "OPTIONS")]
        public async Task<IActionResult> DeleteUser(int userId = 0)
        {
            if (userId == 0)
            {
                return StatusCode(400, "userId is required");
            }

            // Deletes the user within this instance; success is an empty 200 response.
            await UserUtils.DeleteUserAsync(userId, CurrentInstanceID);
            return Empty;
        }

        [APIAuthorize, AdminsOnly(Order = 1), ValidateInstanceForParameter(ParameterName = "fromUserId", ParameterColumnMapping = "UserID", TableName = "hdUsers"), ValidateInstanceForParameter(ParameterName = "toUserId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        [AcceptVerbs("POST", "OPTIONS")]
        public async Task<IActionResult> MergeUsers(int fromUserId, int toUserId)
        {
            // 0 is what binding yields for a missing id.
            if (fromUserId == 0 || toUserId == 0)
            {
                return StatusCode(400, "fromUserId and toUserId are required");
            }

            // Arguments go as (target, source): fromUserId is merged into toUserId, which is
            // returned.
            await UserUtils.MergeUsers(toUserId, fromUserId);
            return Json(new { userId = toUserId });
        }

        [APIAuthorize, AdminsOnly(Order = 2), AcceptVerbs("POST", "OPTIONS")]
        [ValidateInstanceForParameter(ParameterName = "userId", ParameterColumnMapping = "UserID", TableName = "hdUsers")]
        public IActionResult UpdateUser(
            int userId = 0,
            string username = null,
            string email = null,
            [AllowEmptyParam] string firstName = null,
            [AllowEmptyParam] string lastName = null,
            string notes = null,
            [AllowEmptyParam] string phone = null,
            [AllowEmptyParam] string location = null,
            string department = null,
            bool? disabled = null,
            string company = null,
            string password = null,
            bool? enableEmailNotifications = null,
            string greeting = null,
            string signature = null,
            bool? outOfOffice = null
        ) {
            if (userId == 0)
            {
                return StatusCode(400, "userId is required");
            }

            // 0 is passed when no department name is given.
            var departmentId = 0;
            if (!String.IsNullOrEmpty(department))
            {
                departmentId = (UserUtils.GetOrCreateDepartmentByName(CurrentInstanceID, department) ?? 0);
            }

            // Trial instances keep their e-mail: the value is nulled before the update.
            if (Jitbit.Utils.Instance.IsTrial(CurrentInstanceID))
                email = null; //disallow email changes in trial accounts

            try
            {
                // Null arguments are passed through as given; the AllowEmptyParam fields can
                // arrive as empty strings, so callers can clear them.
                UserUtils.UpdateUser(userId, username, email, firstName, lastName, notes, phone, location, enableEmail: enableEmailNotifications, departmentId: departmentId, disabled: disabled, outOfOffice: outOfOffice, signature: signature, greeting: greeting);
            }
            catch (ArgumentException) //username already taken
            {
                // Username conflicts surface as ArgumentException and e-mail conflicts as their
                // own exception type, each mapped to a 400 text.
                return StatusCode(400, "Username already taken");
            }
            catch (UserUtils.EmailAlreadyTakenException)
            {
                return StatusCode(400, "Email already taken");
            }

            if (!String.IsNullOrEmpty(company))
            {
                // Company and password are applied only after the main update succeeds.
                UserUtils.UpdateUserCompanyByCompanyName(CurrentInstanceID, userId, company);
            }

            if (!String.IsNullOrEmpty(password))
            {
                UserUtils.UpdatePassword(userId, CurrentInstanceID, password, false, true);
            }

            // Every successful update is written to the audit log with the user's name.
            AuditLog.Log("edited user " + UserUtils.GetUserNameById(userId) + " via API", CurrentInstanceID);
            return Empty;
        }

        /// <summary>
        /// Close
        /// </summary>
        [APIAuthorize, TechsOnlyOrSubmitter]
        public async Task<IActionResult> Close(int id, bool suppressNotification = false)
        {
            // Loads the ticket snapshot once for the instance check and passes it to CloseIssue.
            var tickeInfo = TicketUtils.GetTicketInfoWithBody(id);
            if (tickeInfo is null || tickeInfo.InstanceID != CurrentInstanceID)
                return StatusCode(404, "Ticket not found");

            // suppressNotification is forwarded, letting callers close quietly.
            await TicketUtils.CloseIssue(id, User.GetUserInfo(), suppressNotification, false, null, false, false, tickeInfo);
            return Empty;
        }

        /// <summary>
        /// Add new comment
        /// </summary>
        [APIAuthorize]
        [RateLimit(Order = 2, LimitTimes = 60, PeriodSeconds = 60)]
        [TechsOnlyOrHasPermissions(Order = 3)]
        public async Task<IActionResult> Comment(ApiNewComment model)
        {
            List<FileAttachment> attachmentToAdd = null;
            // Files are read only from form posts; JSON comments cannot carry attachments.
            if (Request.HasFormContentType && Request.Form.Files != null && Request.Form.Files.Count > 0)
            {
                attachmentToAdd = await GetAttachmentFromPostedFiles(Request.Form.Files);
            }

            TicketBasicInfoWithBody ticket = TicketUtils.GetTicketInfoWithBody(model.id);
            // A missing or foreign ticket is reported as text with status 200; CommentZapier turns
            // this into a 400.
            if (ticket is null || ticket.InstanceID != CurrentInstanceID)
                return Content("ticket not found");

            // Computed from the resolved date and settings; when false the comment is added
            // without reopening a closed ticket.
            bool canReopenIfClosed = TicketUtils.IsReopenByCustomerAllowed(ticket.ResolvedDate, HdSettings);

            //by default cant specify fromUserId - will use current logged in user
            if (model.fromUserId == 0 || !User.IsAdmin())
            {
                model.fromUserId = User.GetUserID();
            }

            UserInfo authorInfo = UserUtils.GetUserInfoById(model.fromUserId);
            // A posting user from another instance yields 401.
            if ((authorInfo.InstanceID != CurrentInstanceID))
                return StatusCode(StatusCodes.Status401Unauthorized);

            List<int> recipientsIdList = null;
            if (!String.IsNullOrEmpty(model.recipientIds))
            {
                // Each id must parse as an integer; "3,7" gives [3, 7], while a stray space or
                // empty item throws FormatException.
                recipientsIdList = model.recipientIds.Split(',').Select(x => int.Parse(x)).ToList();
            }

            // The new comment's id, or 0 when the call returns null, is answered as plain text.
            var commentId = (await TicketComments.AddCommentToTicketAsync(ticket, model.fromUserId, model.body, model.forTechsOnly, model.isSystem, recipientsIdList, suppressLastUpdatedWrite: false, model.isSystem, attachmentToAdd, doNotReopen: !canReopenIfClosed, fromUserInfo: authorInfo, commentDate: model.date))?.CommentID;

            return Content((commentId ?? 0).ToString());
        }

        [APIAuthorize]
        [RateLimit(Order = 2, LimitTimes = 60, PeriodSeconds = 60)]
        [TechsOnlyOrHasPermissions(Order = 3)]
        public async Task<IActionResult> CommentZapier(ApiNewComment model)
        {
            // Reuses Comment and reshapes its text reply the same way as CreateUserZapier.
            var result = await Comment(model);
            var response = result as ContentResult;
            if (response == null)
                return result;

            if (int.TryParse(response.Content, out int _))
            {
                return Json(new { id = response.Content });
            }

            return StatusCode(400, response.Content);
        }

        [APIAuthorize]
        [RateLimit(Order = 2, LimitTimes = 60, PeriodSeconds = 60)]
        [TechsOnlyOrHasPermissions(Order = 3), ConsumesJson, Route("~/api/Comment")]
        public Task<IActionResult> CommentJson([FromBody] ApiNewComment model)
        {
            // A body that fails to bind leaves model null, answered here with 400 before Comment
            // would dereference it.
            if (model == null)
                return Task.FromResult(StatusCode(400) as IActionResult);

            return Comment(model);
        }

        [APIAuthorize]
        [RateLimit(LimitTimes = 100, PeriodSeconds = 60, ThrottleInsteadOf429 = true)]
        [JitbitOutputCache(Duration = 20)]
        public IActionResult Comments(int id)
        {
            // The first out value decides whether tech-only comments are included; admins always
            // see them.
            if (CheckTicketViewPermissionsForCurrentUserId(id, out var canSeeTechComments, out _) == false)
            {
                return NotFound("Ticket not found");
            }
            List<TicketComment> comments = TicketCommentsModel.GetComments(id, User.IsAdmin() || canSeeTechComments, 0);

            if (comments.Count == 0)
            {
                // Short-circuits an empty list with a literal JSON array.
                return Content("[]", "application/json");
            }

            foreach (var comment in comments)
            {
                // Bodies are trimmed of line breaks and have image references decoded, as in the
                // Ticket action.
                comment.Body = comment.Body.Trim(Environment.NewLine.ToCharArray()).DecodeHtmlImgs(CurrentInstanceID);
            }

            // The cast limits each serialized comment to the lite interface members.
            return Json(comments.Cast<ITicketCommentLiteJson>());
        }

        [APIAuthorize, TechsOnly(Order = 2)]
        public IActionResult CommentTemplates()
        {
            // Repeats the tech check from the filter; non-techs get an empty array.
            if (!User.IsTech())
            {
                return Content("[]", "application/json");
            }
            var templates = TicketComments.GetCommentTemplates(CurrentInstanceID);
            foreach (var template in templates)
            {
                // Template bodies are percent-decoded before sending, e.g. "%20" becomes a space.
                template.Body = Uri.UnescapeDataString(template.Body);
            }
            return Json(templates);
        }
        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2), ValidateInstanceForParameter(ParameterName = "ticketid", ParameterColumnMapping = "IssueID", TableName = "hdIssues"), Obsolete("Use SetCategory instead")]
        public async Task ChangeCategory(int ticketid, int newCategoryId)
        {
            // Kept for older clients; SetCategory is the replacement.
            await TicketUtils.ChangeTicketCategory(ticketid, newCategoryId, UserUtils.CurrentUserID);
        }

        [APIAuthorize]
        public void SavePushToken(string token, string platform)
        {
            // Stores the device push token for the current user.
            UserUtils.SavePushToken(UserUtils.CurrentUserID, token);
        }

        [APIAuthorize, TechsOnlyOrSubmitter(Order = 2)]        
        [ValidateInstanceForParameter(ParameterName = "ticketId", ParameterColumnMapping = "IssueID", TableName = "hdIssues")]
        public async Task<IActionResult> SetCustomField(int ticketId, int fieldId, string value)
        {
            try
            {
                // Sets one ticket field; the ticket is validated against the instance by the
                // filter.
                await CustomFields.SetFieldValueForTicket(ticketId, fieldId, UserUtils.CurrentUserID, value);
            }
            catch (Exception ex)
            {
                // Validation failures come back as 400 with the exception's message.
                return StatusCode(400, ex.Message); //"The value for the custom field is invalid"
            }
            return Empty;
        }


        [APIAuthorize, HttpGet("~/api/Settings")]
        public IActionResult InstanceSettings()
        {
            // Only these four instance settings are exposed through the API.
            return Json(new SettingsForApi
            {
                RestrictIssueDeletion = HdSettings.RestrictIssueDeletion,
                TopAnnouncementHTML = HdSettings.TopAnnouncementHTML,
                NewIssuesDefaultCategoryID = HdSettings.NewIssuesDefaultCategoryID,
                NewTicketNote = HdSettings.NewTicketNote
            });
        }

        [APIAuthorize, AdminsOnly(Order = 2), AcceptVerbs("GET", "OPTIONS")]
        public IActionResult DownloadBackup()
        {
            // A null path means no backup file exists; that case is answered with a JSON error and
            // status 200.
            var (filePath, fileName) = AdminController.GetBackupPathAndFileName(CurrentInstanceID);
            if (filePath is null) return Json(new { error = "Backup file not found" });

            const string mimeType = "application/octet-stream";
            // Only the file name part is sent to the browser, never the server's directory path.
            var fileNameForBrowser = Path.GetFileName(fileName);
            return PhysicalFile(filePath, mimeType, fileNameForBrowser);
        }

        /// <summary>
        /// Answers with the application version and has no authorization attribute.
        /// </summary>
        [HttpGet("~/api/version")]
        public IActionResult AppVersion()
        {
            return Json(new { version = BusinessLayer.VariousUtils.GetVersion() });
        }

        /// <summary>
        /// Shape of the api/Settings response; property names are serialized as written.
        /// </summary>
        private class SettingsForApi
        {
            public bool RestrictIssueDeletion { get; set; }
            public string TopAnnouncementHTML { get; set; }
            public int NewIssuesDefaultCategoryID { get; set; }
            public string NewTicketNote { get; set; }
        }
    }
}
