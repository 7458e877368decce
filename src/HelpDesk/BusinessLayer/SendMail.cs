/*
 * Sends one notification email for a helpdesk instance. SendAsync drops invalid or filtered
 * messages, then chooses between the shared SMTP host from configuration and the instance's own
 * server. It builds plain-text and HTML bodies with embedded resources, adds suppression and
 * ticket-threading headers, and hands everything to AsyncSendMail. Sending is either
 * fire-and-forget or awaited, and an OAuth authentication failure triggers one token refresh and
 * one retry. Failures feed a per-instance counter that SendErrorHandler increments, SmtpIsFailed
 * reads and every successful send clears.
 */
using HelpDesk.Resources;
using Jitbit.Utils;
using MailKit.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace HelpDesk.BusinessLayer;

public static class SendMail
{
    /// <summary>
    /// Counts failures per instance since that instance's last successful send. A value above 15
    /// marks its SMTP server as failed.
    /// </summary>
    static ConcurrentDictionary<int, int> _instanceErrorCounters = new ConcurrentDictionary<int, int>();

    /// <summary>
    /// Counts qualifying sends through the shared host; every 100th one is routed to
    /// AdditionalSMTPHost.
    /// </summary>
    static int _hostedSMTPLoadBalanceCounter;

    /// <summary>
    /// Loaded once when the type initializes; it is null when the setting is absent or cannot be
    /// parsed. It is passed on only for instances with UseDefaultSmtp.
    /// </summary>
    static AsymmetricKeyParameter? _dkimPrivateKey = InitDkimKey();

    public static readonly string EmailErrorSMTPHost = Startup.StaticConfiguration["EmailErrorSMTPHost"];

    public static readonly string AdditionalSMTPHost = Startup.StaticConfiguration["AdditionalSMTPHost"]; //some hosted versions may have additional "relay"

    /// <summary>
    /// Compares against the empty string only, so an absent setting (null) also yields true.
    /// </summary>
    public static readonly bool EmailErrorSMTPAuth = Startup.StaticConfiguration["EmailErrorSMTPUser"] != "";

    public static readonly string EmailErrorSMTPUser = Startup.StaticConfiguration["EmailErrorSMTPUser"];

    public static readonly string EmailErrorSMTPPassword = Startup.StaticConfiguration["EmailErrorSMTPPassword"];

    /// <summary>
    /// An absent setting gives 0, while a value that is not an integer makes int.Parse throw during
    /// type initialization.
    /// </summary>
    public static readonly int EmailErrorSMTPPort = Startup.StaticConfiguration["EmailErrorSMTPPort"] != null ? int.Parse(Startup.StaticConfiguration["EmailErrorSMTPPort"]!) : 0; //=0 if no custom port

    /// <summary>
    /// Only the exact lowercase string "true" turns this on.
    /// </summary>
    public static readonly bool EmailErrorUseSSL = Startup.StaticConfiguration["EmailErrorUseSSL"] == "true";

    public static readonly string? EmailErrorFrom = Startup.StaticConfiguration["EmailErrorFrom"];

    public static async Task SendAsync(
        string[] to,
        string subject,
        string body,
        int instanceId,
        string? fromName = null,
        bool sendInBackground = true,
        IEnumerable<FileAttachment>? attachments = null,
        string? nonStandardFromAddress = null,
        bool useNonStandardFromAsReplyto = false,
        TicketBasicInfo? ticketInfo = null,
        bool highPriority = false,
        bool skipNonEmbeddedAttachments = false,
        Action<Exception>? extraErrorHandler = null,
        Dictionary<string, string>? extraEmailHeaders = null, //to support threading etc
        bool skipNoAttachmentsInNotificationsCheck = false)
    {
        // Returns silently, with no error, when there are no recipients, all recipients are blank,
        // or the subject or body is empty.
        if (to == null || to.Length == 0 || string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(body) || Array.TrueForAll(to, string.IsNullOrWhiteSpace)) { return; }

        if(Instance.IsInstanceExpired(instanceId)) { return; }

        // Control characters are replaced before HTML decoding, so characters produced by decoded
        // entities are not replaced.
        ReplaceInvalidSubjectCharsUnsafe(ref subject); //for MailStyle PCL
        subject = HttpUtility.HtmlDecode(subject); //because plain-traext
        string? sender = null;

        var instanceSettings = Settings.Get(instanceId); //cache helper

        if (Instance.IsMultiInstanceApp && Instance.IsTrial(instanceId))
        {

            // In a multi-instance app, a trial instance whose reply-to address is on the free-mail
            // list sends nothing at all.
            if (FreeEmailList.IsFreeEmail(instanceSettings.ReplyToAddress))        { return; }

            if (body.Contains("drive.google.com") || body.Contains("docs.google.com") || body.Contains("forms.yandex.ru"))
            {
                // A trial message is dropped only when it both links to one of these document or
                // form hosts and contains Cyrillic letters.
                if (Regex.IsMatch(body, @"\p{IsCyrillic}")) { return; }
            }
        }

        string replyto = instanceSettings.ReplyToAddress; //default
        // The caller's from address replaces the reply-to only when it is non-blank and the flag
        // is also set.
        if (!String.IsNullOrWhiteSpace(nonStandardFromAddress) & useNonStandardFromAsReplyto)
        {
            replyto = nonStandardFromAddress;
        }

        string from = !String.IsNullOrWhiteSpace(nonStandardFromAddress) ? nonStandardFromAddress : instanceSettings.FromAddress;
        if (String.IsNullOrEmpty(fromName)) { fromName = instanceSettings.FromName; }
        string instanceName = Instance.GetInstanceName(instanceId);

        string smtpServerAddress;
        bool smtpAuthentication;
        string smtpLogin;
        string smtpPassword;
        int smtpPort;
        bool smtpUseSSL;

        // Instance 0 always uses its own settings. Every other instance uses the shared host when
        // UseDefaultSmtp is set or no server is configured.
        if (instanceId != 0  //supportbot, use own smtp!
            && (instanceSettings.UseDefaultSmtp
            || String.IsNullOrWhiteSpace(instanceSettings.SMTPServer))) //no custom smtp in settings
        //OR `UseDefaultSmtp` is true. ignore your own smtp and send with ours
        {
            smtpServerAddress = EmailErrorSMTPHost;

            //if we've hit load balancing sequence
            if (AdditionalSMTPHost != null && from.Contains("jitbit.com"))
            {
                // For example, calls 1 to 99 keep the primary host, and on call 100 the counter
                // resets to 0 and this one message goes to the additional host.
                _hostedSMTPLoadBalanceCounter++;
                if (_hostedSMTPLoadBalanceCounter >= 100)
                {
                    _hostedSMTPLoadBalanceCounter = 0;
                    smtpServerAddress = AdditionalSMTPHost;
                }
            }

            smtpAuthentication = EmailErrorSMTPAuth;
            smtpLogin = EmailErrorSMTPUser;
            smtpPassword = EmailErrorSMTPPassword;
            smtpPort = EmailErrorSMTPPort;
            smtpUseSSL = EmailErrorUseSSL;

            if (String.IsNullOrWhiteSpace(replyto))
            {
                // The fallback reply-to address is derived from the instance name.
                replyto = "support@" + instanceName + ".jitbit.com";
            }
        }
        else
        {
            smtpServerAddress = instanceSettings.SMTPServer;
            // weird checks for now
            smtpAuthentication = !string.IsNullOrWhiteSpace(instanceSettings.SMTPUser) ||
                                 !string.IsNullOrWhiteSpace(instanceSettings.SMTPOAuthToken);
            smtpLogin = instanceSettings.SMTPUser;
            smtpPassword = instanceSettings.SMTPPassword;
            smtpPort = instanceSettings.SMTPPort;
            smtpUseSSL = instanceSettings.SMTPUseSSL;
        }

        //build plain text body here, before decoding image data
        string plainTextBody = HttpUtility.HtmlDecode(StringUtils.StripHTMLFast(body, false)); //yes double encoding

        body = StringUtils.ReplaceHttpWithLink(VariousUtils.DecodeHtmlImgs(body, instanceId)); //making sure manual URLs are active links

        List<LinkedAttachment>? linkedResources = null;
        // Hidden attachments are excluded from both inline embedding and the attached-file list.
        var emailAttachments = attachments?.Where(a => !a.HiddenFromTickets).ToList();
        try
        {
            // If embedding fails, the error is logged and reported, the body keeps its unembedded
            // form, and linkedResources stays null, but sending continues.
            var embedResult = await Attachments.ConvertToLocalResourcesAsync(body, emailAttachments, instanceId, instanceSettings.NoAttachmentsInNotifications).ConfigureAwait(false);
            linkedResources = embedResult.LinkedAttachments;
            body = embedResult.UpdatedBody;
        }
        catch (Exception ex)
        {
            ExceptionHandler.LogException(ex);
            ExceptionHandler.SendErrorReport(ex);
        }

        body = MakeEmailTemplate(body, instanceSettings);

        to = to.Select(x => x.ToLower()).Except(instanceSettings.MailServers.Select(x => x.Login?.ToLower()).Where(x => x?.IndexOf('@') > -1)).Where(x => !x.EndsWith("@" + instanceName + ".jitbit.com")).Distinct().ToArray(); // ignore our own unprocessed addresses to avoid infinite loops

        // The "reply above this line" marker is localized from the instance's language setting.
        string replyAboveThisLine = HelpDesk.Resources.LangStrings.ResourceManager.GetString("ReplyAboveThisLine",
            CultureInfo.CreateSpecificCulture(instanceSettings.Language))!;
        var headers = new Dictionary<string, string>();
        var appId = VariousUtils.GetUniqueHdAppId(instanceId);
        headers.Add("X-Mailer", appId);
        //https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcmail/0dc26202-c0d0-4517-a78a-5fe0112308c2
        //for out-of-office email bounces etc
        if (Startup.StaticConfiguration["disableUselessMessageFilter"] != "true")
        {
            // These headers are added unless configuration sets disableUselessMessageFilter to
            // exactly "true".
            headers.Add("X-Auto-Response-Suppress", "all");
            headers.Add("Auto-Submitted", "auto-generated"); 
        }

        //threading headers
        if (ticketInfo != null)
        {
            //https://learn.microsoft.com/en-us/previous-versions/office/developer/exchange-server-2010/aa494191(v=exchg.140)
            //https://stackoverflow.com/questions/15252148/rebuild-microsoft-outlook-thread-index-from-its-binary-encoded-references-string

            int ticketId = ticketInfo.TicketID;
            // Six fixed bytes followed by the four bytes of the ticket id make ten bytes;
            // Array.Resize then pads with zeros to 22. The result depends only on the ticket id,
            // so every message about one ticket carries the same index.
            var threadIndex = new byte[] { 1, 0, 0, 18, 52, 86}.Concat(BitConverter.GetBytes(ticketId)).ToArray();
            Array.Resize(ref threadIndex, 22); //needs to be exactly 22 length
            headers.Add("Thread-Index", Convert.ToBase64String(threadIndex)); //exchange

            string? origMsgId = null;
            if (ticketInfo.Origin == TicketOrigin.Email)
            {
                // Only tickets created from email look up their original Message-ID to reference.
                origMsgId = MailChecker.FindMessageIDByTicket(ticketId);
            }

            //https://en.wikipedia.org/wiki/Email#Header_fields
            if (!String.IsNullOrEmpty(origMsgId))
            {
                headers.Add("References", origMsgId);
            }
            else
            {
                // Without an original message, a synthetic reference built from the ticket id and
                // app id is used, which is again the same for every message about the ticket.
                headers.Add("References", $"<{ticketId}.{appId}@jitbit.com>");
            }
            headers.Add("X-Jitbit-TicketID", ticketId.ToString());
            // The doubled braces produce a literal "{guid}" token. For ticket 42 the value is
            // "<42." followed by appId, then ".{guid}" and the domain part.
            headers.Add("Message-Id", $"<{ticketId}.{appId}.{{guid}}@jitbit.com>"); //{{guid}} is for unique replacement later
        }

        //additional custom headers (other threading headers etc)
        if(extraEmailHeaders != null)
        {
            foreach(var header in extraEmailHeaders)
            {
                // Uses the indexer rather than Add, so caller-supplied headers overwrite built-in
                // ones such as References without throwing.
                headers[header.Key] = header.Value;
            }
        }

        // No attachments are passed when the instance disables them and the caller did not skip
        // that check, or when the caller asks to skip non-embedded attachments. The DKIM key goes
        // only to UseDefaultSmtp instances.
        var asm = new AsyncSendMail(smtpServerAddress, smtpAuthentication, smtpLogin, smtpPassword, smtpPort, smtpUseSSL, to, from,
            fromName, subject, body, replyto, true,
            (instanceSettings.NoAttachmentsInNotifications && !skipNoAttachmentsInNotificationsCheck) || skipNonEmbeddedAttachments ? null : emailAttachments,
            !instanceSettings.CcForOutgoingEmails,
            plainTextBody,
            sender,
            replyAboveThisLine,
            headers,
            linkedResources,
            dkimPk: instanceSettings.UseDefaultSmtp ? _dkimPrivateKey : null,
            highPriority: highPriority,
            smtpOAuthToken: instanceSettings.SMTPOAuthToken
        );

        // Tries one send. Only an AuthenticationException that does not mention
        // smtp_auth_disabled, raised when both an OAuth token and a refresh token exist, leads to
        // a token refresh and a single retry. Any other exception, or a failed retry, propagates
        // to the caller.
        async Task SendWithTokenRefresh()
        {
            var  i = 0;
            try
            {
                await asm.SendAsyncTask().ConfigureAwait(false);
                // Any success removes the instance's failure count, which resets SmtpIsFailed.
                _instanceErrorCounters.TryRemove(instanceId, out _); // !!! sending success

            }
            catch (AuthenticationException e) when (!e.Message.Contains("smtp_auth_disabled") && !string.IsNullOrEmpty(instanceSettings.SMTPOAuthToken) && !string.IsNullOrEmpty(instanceSettings.SMTPOAuthRefreshToken ))
            {
                i = 1;
            }
            if (i == 1)
            {
                try
                {
                    await instanceSettings.RefreshSmtpOAuthToken().ConfigureAwait(false);
                    asm.SmtpOAuthToken = instanceSettings.SMTPOAuthToken;
                    await asm.SendAsyncTask().ConfigureAwait(false);
                    _instanceErrorCounters.TryRemove(instanceId, out _); // !!! sending success
                }
                catch
                {
                    throw;
                }
            }
        }

        // Catches every exception from the send and routes it to SendErrorHandler and the optional
        // caller handler. The awaited path skips both of these, so its exceptions reach the caller
        // of SendAsync.
        async Task SendInBackground()
        {
            try
            {
                await SendWithTokenRefresh().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SendErrorHandler(ex, instanceId, smtpServerAddress);
                extraErrorHandler?.Invoke(ex);
            }
        }

        if (sendInBackground)
            _ = SendInBackground(); //fire-and-forget
	    else
		    await SendWithTokenRefresh().ConfigureAwait(false); //wait!
    }

    /// <summary>
    /// Writes through a fixed pointer into the existing string's characters. Every character at or
    /// below 0x1F, including tab, CR and LF, becomes a space; for example, "A\r\nB" becomes "A  B".
    /// </summary>
    public static unsafe void ReplaceInvalidSubjectCharsUnsafe(ref string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return;
        }

        fixed (char* p = input)
        {
            for (int i = 0; i < input.Length; i++)
            {
                if (*(p + i) <= 0x1f) // Unicode control codes from 0x0000 to 0x001F
                {
                    *(p + i) = ' ';
                }
            }
        }
    }

    /// <summary>
    /// The PEM text may hold a key pair, in which case its private half is used, or a bare key. Any
    /// other object or any parse error yields null.
    /// </summary>
    static AsymmetricKeyParameter? InitDkimKey()
    {
        string? key = Startup.StaticConfiguration["DKIMKey"];
        if(key != null)
        {
            try
            {
                var reader = new PemReader(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(key))));
                object pemObject = reader.ReadObject();

                var keyPair = pemObject as AsymmetricCipherKeyPair;
                if(keyPair != null) 
                    return keyPair.Private;

                if(pemObject is AsymmetricKeyParameter)
                    return (AsymmetricKeyParameter)pemObject;
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// In a multi-instance app, failures on the shared hosts are only logged, and the function
    /// returns before the counter is touched. Otherwise nonzero instances are logged and the
    /// counter grows.
    /// </summary>
    static void SendErrorHandler(Exception ex, int instanceId, string? smtpServer)
    {
        if (Instance.IsMultiInstanceApp)
        {
            if (smtpServer == EmailErrorSMTPHost || smtpServer == AdditionalSMTPHost)
            {
                string msg = $"Error sending email for instance {instanceId}";
                // Names the failed recipient when the exception carries one.
                if (ex is System.Net.Mail.SmtpFailedRecipientException e) { msg += " to " + e.FailedRecipient; }
                ExceptionHandler.LogException(msg, ex);
                return; //don't notify admins
            }
        }

        if (instanceId != 0) //0 means "support bot" on a hosted version
        {
            ExceptionHandler.LogException($"Error sending email for instance {instanceId} via {smtpServer}", ex);
        }

        // The first failure stores 1, and each later failure adds 1.
        var counter = _instanceErrorCounters.AddOrUpdate(instanceId, 1,
                       (key, val) => { return val + 1; });

        //counting..
        if (counter > 15 || instanceId == 0) //skip counter for example mailbot
        {
            // Instance 0 logs the exception on every failure, whatever the count.
            if (instanceId == 0) //special log for supportbot errors
            {
                ExceptionHandler.LogException(ex);
            }
            else
            {
                // For other instances using their own server, admins with SendEmail enabled are
                // mailed when the count reaches 16 and again at 17; from 18 on, nothing more is
                // sent.
                if (smtpServer != EmailErrorSMTPHost && smtpServer != AdditionalSMTPHost && counter < 18) //only send one email and never retry it
                {
                    var recepients = UserUtils.GetAdminUsers(instanceId).Where(a => a.SendEmail).Select(a => a.Email).ToArray();
                    string url = $"{VariousUtils.GetApplicationURL(instanceId)}Admin/Email/";
                    ExceptionHandler.TrySend("Jitbit Support", "SMTP server down",
                        $"The SMTP server you have set up in your Jitbit Helpdesk account seems down. Please log in and check: {url}\n\n" +
                        $"The error message we received: <i>{ex.Message}</i>"
                        , recepients);
                }
            }
        }
    }

    /// <summary>
    /// False for instances on the shared SMTP host. Otherwise it is true after 16 or more failures
    /// with no success in between.
    /// </summary>
    public static bool SmtpIsFailed(int instanceId)
    {
        var settings = Settings.Get(instanceId);
        if (settings.UseDefaultSmtp) { return false; } //if using default smtp, just skip checks
        return _instanceErrorCounters.TryGetValue(instanceId, out var value) && value > 15;
    }

    /// <summary>
    /// Turns comment tags into styled boxes and wraps the body in a font container, with a footer
    /// whose inclusion depends on HidePoweredBy.
    /// </summary>
    static string MakeEmailTemplate(string template, Settings.InstanceSettings instanceSettings)
    {
        template = template
            .Replace("<comment>",
                "<div style='border-radius: 4px;box-shadow: 0 3px 24px -6px #bbb;border: 1px solid #ccc;padding: 10px;margin: 3px 0 0 5px;'>");
        template = template.Replace("</comment>", "</div>");
        template = $@"
				<div style=""font-family: Helvetica Neue, Arial, Helvetica, Geneva, sans-serif;"">
					{template}
					{instanceSettings.HidePoweredBy.Else("<p style='color:#888;'> &#128640; <b>Powered by <a style='color:#282' href=\"https://www.jitbit.com/helpdesk/?utm_source=hd_email_notifications&utm_medium=email&utm_campaign=hd_powered_by\">Jitbit Helpdesk</a></b></p>")}
				</div>";
        return template;
    }

    /// <summary>
    /// Only multi-instance apps run this probe. The send is made with sendInBackground false, so a
    /// failure shows up as an exception on the task instead of going to SendErrorHandler.
    /// </summary>
    public static async Task PingEmailJob(CancellationToken cancellationToken)
    {
        if (!Instance.IsMultiInstanceApp) { return; }

        // The send is awaited, with a 10-second limit. If it times out or fails, one more try is made,
        // and the alert fires only when both time out or fail.
        Task sendTask = SendAsync(new[] { "emailping@mailinator.com" }, "test", "test", 621, "test", false);
        // WhenAny returns whichever finishes first. The timed-out send is not stopped, and a
        // cancelled token ends the delay early, which this check also treats as a timeout.
        var completedTask = await Task.WhenAny(sendTask, Task.Delay(10 * 1000, cancellationToken));
        if (completedTask != sendTask || sendTask.Exception != null)//time limit for sendAsync
        {
            sendTask = SendAsync(new[] { "emailping@mailinator.com" }, "test", "test", 621, "test", false);
            if (await Task.WhenAny(sendTask, Task.Delay(10 * 1000, cancellationToken)) != sendTask || sendTask.Exception != null)
            {
                if (!String.IsNullOrEmpty(Startup.StaticConfiguration["TelegramAlertBotKey"]))
                {
                    string emailAlert = "https://api.telegram.org/bot" + Startup.StaticConfiguration["TelegramAlertBotKey"] + "/sendMessage?chat_id=TELEGRAM_CHAT_ID&text=email_down";
                    // The alert request is fire-and-forget with its own 10-second timeout, and it
                    // is sent only when the bot key setting is non-empty.
                    _ = JitbitHttpClient.SendAsyncMsg(new HttpMessage { RequestUri = new Uri(emailAlert) }, timeout: 10000);
                }
            }
        }
    }
}
