/*
 * Holds one cached settings object per helpdesk instance, loads it from the database and writes it
 * back. The first request for an instance ID runs the constructor, which reads the hdSettings row
 * (inserting it if missing) and then loads mail servers, email templates, integration settings and
 * custom holidays. Callers then share that one object, so changes made through its setters are
 * seen by every later caller. Several setters also keep derived state in step, such as the country
 * code, work times, CIDR lists and hashes. UpdateSettings writes the scalar columns back in a
 * single UPDATE, while templates and holidays are saved through their own methods.
 */
using Dapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Jitbit.Utils;
using MapDataReader;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Nager.Date;

#nullable enable
namespace HelpDesk.BusinessLayer
{
    public static class Settings
    {
        /// <summary>
        /// Default subject and body templates in #Name# placeholder form. The bodies begin with an
        /// HTML comment marker and end with a small-print note asking the recipient to keep the
        /// subject line.
        /// </summary>
        public const string DefaultEmailSubjectTemplate = "RE: #Subject#";

        public const string DefaultEmailTemplate = @"<!--html-->#What_Happened#<br><br>

<a href='#URL#'>#URL#</a><br><br>

#Recent_messages#<br><br>

#Body#<br>
<span style='color:#666;font-size:8px'>
#Category# | #Status# | #Priority# priority<br><br>
<i>NOTE: When replying to this email please leave the subject-line intact.</i></span>";

        public const string DefaultNewIssueEmailSubj = "RE: #Subject#";
        
        public const string DefaultNewIssueEmailTemplate = @"<!--html--><span style='font-size:18px;color=#34383E'>New ticket: <b>#Subject#</b></span><br><br>

#Body#<br><br>

<a href='#URL#'>#URL#</a><br><br>

<span style='color:#666;font-size:8px'><i>NOTE: When replying to this email please leave the subject-line intact.</i></span>";

        public const string DefaultWelcomeSubj = "Welcome to Helpdesk!";
        public const string DefaultWelcomeBody = @"<!--html-->Welcome to Helpdesk!<br><br>

Your username: #username#<br><br>

Login here: <a href='#URL#'>#URL#</a>";

        public const string DefaultNewIssueConfirmationSubj = "RE: #Subject#";
        public const string DefaultNewIssueConfirmationBody = @"<!--html-->Thank you for submitting your ticket to our helpdesk. One of our support agents will get back to you with more information shortly.<br><br>

#Suggested_KB_articles#<br><br>

#Body#<br><br>

<a href='#URL#'>#URL#</a><br><br>

<span style='color:#666;font-size:8px'><i>NOTE: When replying to this email please leave the subject-line intact.</i></span>";

        /// <summary>
        /// Shortcut to the cached per-instance settings object. Repeated calls with the same ID
        /// reach the same shared dictionary entry instead of reloading from the database.
        /// </summary>
        public static InstanceSettings Get(int instanceId)
        {
            return InstanceSettings.GetInstanceSettingsObject(instanceId);
        }

        /// <summary>
        /// Marked for the MapDataReader source generator, which builds data-reader mapping code for
        /// this type. InitPropertiesFromDataReader relies on that generated code to assign
        /// properties by column name.
        /// </summary>
        [GenerateDataReaderMapper]
        public class InstanceSettings
        {
            /// <summary>
            /// Process-wide cache keyed by instance ID. Entries are created through GetOrAdd in
            /// GetInstanceSettingsObject, and nothing in this class removes them.
            /// </summary>
            private static LazyConcurrentDictionary<int, InstanceSettings> _instanceSettingsList = new LazyConcurrentDictionary<int, InstanceSettings>();

            private int _mailCheckerNewIssuesCategoryID;
            private string? _language;
            private string? _title;
            private string? _titleNoHtml;
            private bool _hidePoweredBy;
            private int? _workHourFrom;
            private int? _workHourTo;
            private string? _customJs;
            private string? _reportPermissionsJson;
            /// <summary>
            /// Parsed form of ReportPermissionsJson. The JSON setter clears it, and the
            /// ReportPermissions getter rebuilds it on the next read.
            /// </summary>
            private Dictionary<string, int>? _reportPermissionsDictionary;
            private string? _appURL;
            private string? _ipRestrictions;
            private byte[]? _newTicketLayout;
            /// <summary>
            /// Culture built lazily by GetCulture from Language and kept for later calls.
            /// </summary>
            private CultureInfo? _culture;

            /// <summary>
            /// Set once in the constructor and used as the key for every query and update in this
            /// class.
            /// </summary>
            public int InstanceID { get; private set; }
            public string? FromAddress { get; set; }
            public string? SMTPServer { get; set; }
            public int SMTPPort { get; set; }
            public bool EmailNotificationsEnabled { get; set; }
            public string? SMTPUser { get; set; }
            [JsonIgnore]
            public string? SMTPPassword { get; set; }
            public bool SMTPUseSSL { get; set; }
            public bool AllowUserRegistration { get; set; }
            public bool RestrictIssueDeletion { get; set; }
            /// <summary>
            /// Setting the language also recomputes CountryCode, so the two are always assigned
            /// together. CountryCode has a private setter and changes nowhere else.
            /// </summary>
            public string? Language
            {
                get => _language;
                set
                {
                    _language = value;
                    CountryCode = GetCountryCodeByHDLang(value);
                }
            }

            /// <summary>
            /// Null when the language has no mapped country, including unknown codes, en-GB and
            /// es-ES.
            /// </summary>
            public CountryCode? CountryCode { get; private set; }

            public bool RestrictIssueClosing { get; set; }
            public int NewIssuesDefaultCategoryID { get; set; }

            /// <summary>
            /// Reading this property can rewrite the stored value. A stored 1 in a multi-instance
            /// app is replaced by the first category returned for this instance, or by 0 if there
            /// are none. The replacement is cached in the field, so the lookup happens only once
            /// per object unless the setter puts 1 back.
            /// </summary>
            public int MailCheckerNewIssuesCategoryID
            {
                get
                {
                    if ((_mailCheckerNewIssuesCategoryID == 1) && Instance.IsMultiInstanceApp) // "1" is the default new-but-empty neroll
                    {
                        _mailCheckerNewIssuesCategoryID = TicketCategories.GetCategories(this.InstanceID).FirstOrDefault()?.CategoryID ?? 0;
                    }

                    return _mailCheckerNewIssuesCategoryID;
                }
                set => _mailCheckerNewIssuesCategoryID = value;
            }

            public bool MailCheckerAllowUnregisteredUsers { get; set; }
            public bool AllowGuestSubmission { get; set; }
            public bool AllowAnonymousKBAccess { get; set; }
            public bool SeeEveryonesIssues { get; set; }
            public bool UseDefaultSmtp { get; set; }
            public string? HeaderBGColor { get; set; }
            public string? MenuBarBGColor { get; set; }
            public byte[]? LogoImage { get; set; }
            public byte[]? FaviconImage { get; set; }
            public bool SendTechniciansEmailOnNewIssue { get; set; }
            public string? TimezoneID { get; set; }
            public string? ReplyToAddress { get; set; }
            public string? FromName { get; set; }
            public bool DisableKB { get; set; }
            [JsonIgnore]
            public string? AutoLoginSharedSecret { get; set; }
            public string? MenuBarTextColor { get; set; }
            public bool DisableCloseNotification { get; set; }
            /// <summary>
            /// Each Enable/Disable pair, here and below, stores only the Disable flag, and the
            /// Enable property is its negation. Setting either one changes both, and only the
            /// Disable column is persisted.
            /// </summary>
            public bool EnableCloseNotification { get => !DisableCloseNotification; set => DisableCloseNotification = !value; }
            public bool DisableTicketConfirmationNotification { get; set; }
            public bool EnableTicketConfirmationNotification { get => !DisableTicketConfirmationNotification; set => DisableTicketConfirmationNotification = !value; }
            /// <summary>
            /// Read-only. It changes only when Title is assigned, so it always matches the last
            /// title set through the property.
            /// </summary>
            public string? TitleNoHtml => _titleNoHtml;

            /// <summary>
            /// Also stores an HTML-stripped copy of the title for use where markup must not appear.
            /// </summary>
            public string? Title
            {
                get => _title;
                set
                {
                    _title = value;
                    _titleNoHtml = value.StripHTMLFast();
                }
            }

            public bool DisableAssets { get; set; }
            public int DaysToCloseAfter { get; set; }
            public bool UseFromNameForUserOriginatedMsgs { get; set; }
            public string? HeaderTextColor { get; set; }
            public bool SameCompanyUserPermission { get; set; }

            /// <summary>
            /// Returns true only when the instance plan includes the feature and the stored flag is
            /// set. UpdateSettings saves the result of this getter, so an instance without the
            /// feature writes false even if the field holds true.
            /// </summary>
            public bool HidePoweredBy
            {
                get => Instance.PlanInfo.IsFeatureAvailable(Features.HidePoweredBy, InstanceID) && _hidePoweredBy;
                set => _hidePoweredBy = value;
            }

            public bool DisableAvatars { get; set; }
            public bool SendAdminEmailOnNewIssue { get; set; }
            public bool AutoAssignFirstReplier { get; set; }
            public bool NotifyAllTechsOnReply { get; set; }
            public string? NewTicketNote { get; set; }
            public string? CustomCSS { get; set; }
            public bool DisableAutoTimer { get; set; }
            public bool DontAddCCToSubscribers { get; set; }
            public bool AddCCToSubscribers { get => !DontAddCCToSubscribers; set => DontAddCCToSubscribers = !value; }

            /// <summary>
            /// Stored as an HHMM integer, and the setter also fills WorkTimeFrom. For example, 930
            /// gives TimeSpan(9, 30, 0), and null clears both.
            /// </summary>
            public int? WorkHourFrom
            {
                get => _workHourFrom;
                set
                {
                    _workHourFrom = value;

                    WorkTimeFrom = value == null ? null : new TimeSpan(value.Value/100, value.Value%100, 0);
                }
            }

            /// <summary>
            /// Same HHMM encoding as WorkHourFrom: 1745 gives 17 hours 45 minutes in WorkTimeTo,
            /// and null clears both.
            /// </summary>
            public int? WorkHourTo
            {
                get => _workHourTo;
                set
                {
                    _workHourTo = value;

                    WorkTimeTo = value == null ? null : new TimeSpan(value.Value / 100, value.Value % 100, 0);
                }
            }

            /// <summary>
            /// Derived only through the WorkHourFrom and WorkHourTo setters, and never assigned
            /// directly.
            /// </summary>
            public TimeSpan? WorkTimeFrom { get; private set; }
            public TimeSpan? WorkTimeTo { get; private set; }

            public bool EmailOtherTechsOnTakeover { get; set; }
            public bool EmailOnTakeoverIncludeAdmins { get; set; }
            public bool EnableSaml { get; set; }
            public string? SamlEndpoint { get; set; }
            [JsonIgnore]
            public string? SamlCertificate { get; set; }

            /// <summary>
            /// Starts as an empty IntegrationSettings in the constructor. The row loaded in
            /// InitInstanceSettings replaces it, or a fresh default object does if no row exists.
            /// </summary>
            [JsonIgnore] public IntegrationSettings Integration { get; private set; }
            public string? ActiveTabTextColor { get; set; }
            public string? RemoteLoginURL { get; set; }
            public bool NoAttachmentsInNotifications { get; set; }
            public bool AttachmentsInNotifications { get => !NoAttachmentsInNotifications; set => NoAttachmentsInNotifications = !value; }
            public bool DisableAutologinLinks { get; set; }
            public bool EnableAutologinLinks { get => !DisableAutologinLinks; set => DisableAutologinLinks = !value; }
            public bool ExtractOriginalSenderFromFwd { get; set; }
            public bool EnableGoogleLogin { get; set; }
            public bool DisableUsernameEmailEdit { get; set; }
            public bool EnableUsernameEmailEdit { get => !DisableUsernameEmailEdit; set => DisableUsernameEmailEdit = !value; }
            public string? KBTitle { get; set; }
            public string? KBCss { get; set; }
            public string? KBHeadCode { get; set; }
            public bool KBBotEnabled { get; set; }
            public bool SendTechEmailOnKBUpdate { get; set; }
            public bool HideLoginButtonWhenSAML { get; set; }

            /// <summary>
            /// Setting the script also recomputes CustomJSHash. A null script is hashed as an empty
            /// string, so the hash is always defined.
            /// </summary>
            public string? CustomJS
            {
                get { return _customJs; }
                set {
                    _customJs = value;
                    CustomJSHash = (_customJs ?? "").GetDeterministicHashCode();
                }
            }

            /// <summary>
            /// Changes whenever the CustomJS text changes. It comes from GetDeterministicHashCode
            /// rather than string.GetHashCode.
            /// </summary>
            public int CustomJSHash { get; private set; }

            public bool EnableMultiAsssign { get; set; }
            public string? LogoURL { get; set; }
            public int DaysToAllowReopen { get; set; }
            public string? SamlEntityId { get; set; }
            public int KBHomeArticleCount { get; set; }
            public bool DisableIdeas { get; set; }
            public bool EnableIdeas { get => !DisableIdeas; set => DisableIdeas = !value; }
            public string? MailcheckerUnregDomains { get; set; }
            public string? GoogleLoginDomains { get; set; }
            public bool ExtractCompaniesFromDomains { get; set; }
            public string? ExtractCompaniesExceptions { get; set; }
            /// <summary>
            /// Loaded from CustomHolidays by InitInstanceSettings. Because it is a set, duplicate
            /// dates from the table collapse to one entry. SaveHolidays writes it back.
            /// </summary>
            public HashSet<DateTime> CustomHolidays { get; private set; } = new();
            public bool RestrictPriority { get; set; }
            public string? IdeasName { get; set; }
            public string? TopAnnouncementHTML { get; set; }
            public string? MailcheckerRestrictedDomains { get; set; }

            [JsonIgnore]
            public EmailTemplates EmailTemplates {get; private set;}
            /// <summary>
            /// Templates keyed by non-zero CategoryID. GetEmailTemplate falls back to the general
            /// EmailTemplates when a category has no entry here.
            /// </summary>
            public Dictionary<int, EmailTemplates> CategorySpecificEmailTemplates { get; private set; } = new();

            public bool CcForOutgoingEmails { get; set; }
            public int TicketMinChars { get; set; }
            public string? SamlButtonText { get; set; }
            public string? TopTechAnnouncementHTML { get; set; }
            public string? TopAdminAnnouncementHTML { get; set; }
            public bool SamlAutoRedirect { get; set; }

            /// <summary>
            /// Assigning new JSON drops the parsed dictionary, so the next ReportPermissions read
            /// parses the new text.
            /// </summary>
            public string? ReportPermissionsJson
            {
                get {return _reportPermissionsJson; }
                set
                {
                    _reportPermissionsJson = value;
                    _reportPermissionsDictionary = null;
                }
            }

            [JsonIgnore]
            public Dictionary<string, int> ReportPermissions
            { 
                get
                {
                    if (_reportPermissionsDictionary != null && _reportPermissionsDictionary.Any())
                        return _reportPermissionsDictionary;

                    if(!string.IsNullOrEmpty(ReportPermissionsJson))
                    {
                        try
                        {
                            // Deserializing the JSON text "null" returns null. The following Any()
                            // call then throws into the empty catch, so that case also ends at the
                            // defaults.
                            _reportPermissionsDictionary = JsonSerializer.Deserialize<Dictionary<string, int>>(ReportPermissionsJson);
                            if (_reportPermissionsDictionary.Any())
                                return _reportPermissionsDictionary;
                        }
                        catch{ }
                    }

                    //README: technician-reports = 1, manager&above reports  = 2

                    _reportPermissionsDictionary = new()
                    {
                        {"Summary", 2},
                        {"Dynamics", 2},
                        {"CustomReport", 1},
                        {"Speed", 1},
                        {"DueCalendar", 1},
                        {"TechnicianStat", 1},
                        {"KB", 1},
                        {"Satisfaction", 1}
                    };

                    return _reportPermissionsDictionary;
                }
                set => ReportPermissionsJson = JsonSerializer.Serialize(value);
            }

            public bool DisableRememberMe { get; set; }
            public bool RestrictAdminAssignment { get; set; }
            public bool DisableDefaultHolidays { get; set; }
            public bool SameDepartmentUserPermission { get; set; }
            public int DaysToDeleteAfter { get; set; }
            public bool TechOnlyEmailReplies { get; set; }
            public bool HideSystemComments { get; set; }
            public string? ThankYouText { get; set; }
            [JsonIgnore]
            public string? SMTPOAuthToken { get; set; }
            [JsonIgnore]
            public string? SMTPOAuthRefreshToken { get; set; }
            public bool RequireMFA { get; set; }
            public string? UselessFilterWhitelist { get; set; }

            /// <summary>
            /// Resolution order: the per-instance database value, then the AppURL configuration
            /// key, then null. UpdateSettings saves this getter's result, so a configuration
            /// fallback is written to the instance row when settings are saved.
            /// </summary>
            public string? AppURL
            {
                get
                {
                    if (!string.IsNullOrEmpty(_appURL))//if instance is set in the database
                    {
                        return _appURL;
                    }

                    var configUrl = Startup.StaticConfiguration!["AppURL"];
                    if (!string.IsNullOrEmpty(configUrl))//if web app url is set in the configuration
                    {
                        return configUrl;
                    }

                    return null;
                }
                set => _appURL = value;
            }

            public string? Office365GccClientId { get; set; }
            [JsonIgnore]
            public string? Office365GccClientSecret { get; set; }
            public bool DisableAutoTimerPause { get; set; }
            public bool AutoTimerOnlyWhenAssigned { get; set; }
            public bool AllowFreeEmails { get; set; }
            public bool RestrictAssetsToAdmins { get; set; }
            public string? IPRestrictions
            {
                get => _ipRestrictions;
                set
                {
                    IPRestrictionsCidrs = (value ?? "")
                                            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                                            .Select(ip => IPNetwork.TryParse(ip.Contains('/') ? ip : ip + (ip.Contains(':') ? "/128" : "/32"), out var net) ? net : default)
                                            .Where(cidr => cidr != default)
                                            .ToArray();

                    _ipRestrictions = IPRestrictionsCidrs.Select(c => c.ToString()).StringJoin('\n');
                }
            }

            /// <summary>
            /// Parsed form of IPRestrictions. It is assigned only by that setter.
            /// </summary>
            public IPNetwork[] IPRestrictionsCidrs { get; private set; }
            /// <summary>
            /// When nothing is stored, the getter returns a fresh five-byte default, so it never
            /// returns null and UpdateSettings always writes a layout.
            /// </summary>
            public byte[] NewTicketLayout {
                get => _newTicketLayout ?? new byte[]{0, 1, 2, 3, 4};
                set => _newTicketLayout = value;
            }

            /// <summary>
            /// A non-empty GCC client ID switches to a custom OAuth client that uses the stored
            /// secret and that token endpoint. Otherwise the shared O365 client is returned.
            /// </summary>
            public OAuthUtils.OAuthSettiungs GetOAuthClientForEmail()
            {
                if(!string.IsNullOrEmpty(Office365GccClientId))
                {
                    return new OAuthUtils.OAuthSettiungs(Office365GccClientId, Office365GccClientSecret!, "https://login.microsoftonline.us/common/oauth2/v2.0/token");
                }
                else
                {
                    return OAuthUtils.O365;
                }
            }

            /// <summary>
            /// Category 0 always gets the general templates. Any other ID gets its own templates if
            /// one was loaded, and otherwise falls back to the general ones. For example, category
            /// 5 with no row of its own uses EmailTemplates.
            /// </summary>
            public EmailTemplates GetEmailTemplate(int categoryId)
            {
                if (categoryId == 0)
                {
                    return EmailTemplates;
                }
                else
                {
                    return CategorySpecificEmailTemplates.TryGetValue(categoryId, out var specificTemplates) ? specificTemplates : EmailTemplates;
                }
            }

            /// <summary>
            /// Marked null-forgiving because it stays unset until InitInstanceSettings assigns it
            /// from hdPOPServers.
            /// </summary>
            public List<MailServerSettings> MailServers { get; private set; } = null!;

            /// <summary>
            /// Maps a helpdesk locale code to the Nager.Date country used for public holidays.
            /// Several locales map to null on purpose in the table, and any unlisted code also
            /// yields null.
            /// </summary>
            static CountryCode? GetCountryCodeByHDLang(string? lang)
            {
                //Map country based on default language. Used when holidays are enabled.
                return lang switch
                {
                    "en-US" => Nager.Date.CountryCode.US,
                    "en-GB" => null,
                    "de-DE" => Nager.Date.CountryCode.DE,
                    "en-AU" => Nager.Date.CountryCode.AU,
                    "cs-CZ" => Nager.Date.CountryCode.CZ,
                    "da-DK" => Nager.Date.CountryCode.DK,
                    "en-CA" => Nager.Date.CountryCode.CA,
                    "es-ES" => null,
                    "et-EE" => Nager.Date.CountryCode.EE,
                    "fi-FI" => Nager.Date.CountryCode.FI,
                    "fr-FR" => Nager.Date.CountryCode.FR,
                    "hr-HR" => Nager.Date.CountryCode.HR,
                    "it-IT" => Nager.Date.CountryCode.IT,
                    "lv-LV" => Nager.Date.CountryCode.LV,
                    "lt-LT" => Nager.Date.CountryCode.LT,
                    "nb-NO" => Nager.Date.CountryCode.NO,
                    "nl-NL" => Nager.Date.CountryCode.NL,
                    "pl-PL" => Nager.Date.CountryCode.PL,
                    "pt-BR" => Nager.Date.CountryCode.BR,
                    "pt-PT" => Nager.Date.CountryCode.PT,
                    "ro-RO" => Nager.Date.CountryCode.RO,
                    "ru-RU" => Nager.Date.CountryCode.RU,
                    "sk-SK" => Nager.Date.CountryCode.SK,
                    "sl-SI" => Nager.Date.CountryCode.SI,
                    "sv-SE" => Nager.Date.CountryCode.SE,
                    "tr-TR" => Nager.Date.CountryCode.TR,
                    _ => null
                };
            }

            /// <summary>
            /// Private so that instances are created only through GetInstanceSettingsObject. The
            /// default templates and integration are assigned before InitInstanceSettings, so those
            /// members are set even when the database has no matching rows.
            /// </summary>
            private InstanceSettings(int instanceId)
            {
                this.InstanceID = instanceId;
                this.EmailTemplates = new EmailTemplates() { InstanceID = instanceId };

                this.Integration = new IntegrationSettings();

                InitInstanceSettings();
            }

            /// <summary>
            /// The factory runs only when the ID is not yet in the shared dictionary. Afterwards
            /// every caller receives and mutates the same object.
            /// </summary>
            public static InstanceSettings GetInstanceSettingsObject(int instanceId)
            {
                return _instanceSettingsList.GetOrAdd(instanceId, (a) => new InstanceSettings(a));
            }

            /// <summary>
            /// Load order: the settings row, then mail servers, templates, integrations and
            /// holidays, all on one connection. Each step uses the same InstanceID parameter.
            /// </summary>
            private void InitInstanceSettings()
            {
                var parameters = new DynamicParameters();
                parameters.Add("@InstanceID", this.InstanceID);

                using var connection = DBUtils.GetNewOpenConnection();
                IDataReader dr = connection.ExecuteReader("SELECT * FROM hdSettings WHERE InstanceID=@InstanceID", parameters);

                //this is a new instance
                if (!dr.Read())
                {
                    // The reader must be closed before other commands run on this connection.
                    dr.Close();

                    // A new instance row starts with notifications disabled and a random
                    // 20-character auto-login shared secret. It is then read back so the mapping
                    // below sees the table defaults for every other column.
                    string randomAutoFwdHash = CryptoUtils.GenerateRandomCode(20);

                    connection.Execute("INSERT INTO hdSettings (EmailNotificationsEnabled, InstanceID, AutoLoginSharedSecret) VALUES(0, @instanceId, @secret)", new { instanceId=InstanceID, secret = randomAutoFwdHash });

                    dr = connection.ExecuteReader("SELECT * FROM hdSettings WHERE InstanceID=@InstanceID", parameters);
                    dr.Read();
                }

                InitPropertiesFromDataReader(dr);

                dr.Close();

                // POPLogin and POPPassword are aliased so the column names match the
                // MailServerSettings members the mapper fills.
                this.MailServers = connection.ExecuteReader(@"SELECT InstanceID, ServerID, HostName, Port, POPLogin AS Login, POPPassword AS PasswordFromDb, UseSSL, NewTicketsCategoryID, Disabled, ImapMarkSeenNotDelete, Protocol, EwsImpersonatedUserEmail, LastConnectResult, Office365Token, Office365RefreshToken
							FROM hdPOPServers WHERE InstanceID=@InstanceID", parameters)
                    .ToMailServerSettings();


                foreach (var et in connection.ExecuteReader("SELECT * FROM EmailTemplates WHERE InstanceID=@InstanceID", parameters).ToEmailTemplates())
                {
                    // CategoryID 0 marks the general templates. Every other category goes into the
                    // per-category dictionary, and a later row with the same category overwrites
                    // an earlier one.
                    if(et.CategoryID == 0)
                    {
                        this.EmailTemplates = et;
                    }
                    else
                    {
                        this.CategorySpecificEmailTemplates[et.CategoryID] = et;
                    }

                    et.FixUrlBug();
                }

                var integration = connection.ExecuteReader("SELECT * FROM Integrations WHERE InstanceID=@InstanceID", parameters).ToIntegrationSettings().FirstOrDefault();

                // A missing Integrations row is created with only the instance ID, and the
                // in-memory object starts at its own defaults.
                if (integration == null)
                {
                    connection.Execute("INSERT INTO Integrations (InstanceID) VALUES (@InstanceID)", parameters);
                    integration = new IntegrationSettings();
                }

                this.Integration = integration;

                this.CustomHolidays = connection.Query<DateTime>("SELECT Holiday FROM CustomHolidays WHERE InstanceID=@InstanceID", parameters).ToHashSet();
            }

            private void InitPropertiesFromDataReader(IDataReader dr)
            {
                // Each column is assigned by name through the generated setter. Null strings
                // become empty strings, so string settings loaded from the row are "" rather than
                // null.
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    string columnName = dr.GetName(i);
                    var v = DBUtils.DBNullToNull(dr[i]);

                    if ((v == null) && (dr.GetFieldType(i) == typeof (System.String)))
                        v = "";

                    this.SetPropertyByName(columnName, v);
                }

                //static fields
                this.SMTPUser = dr["SMTPUserName"].ToString();
                this.Language = dr["Lang"].ToString();

                // Fallback colours when the row leaves the header or menu-bar colour empty.
                // ResetDesign uses the same values.
                if (string.IsNullOrEmpty(HeaderBGColor))
                    HeaderBGColor = "34383E";
                if (string.IsNullOrEmpty(MenuBarBGColor))
                    MenuBarBGColor = "4C5B6B";

                // Values below 25 are treated as whole hours and scaled to HHMM. For example, 9
                // becomes 900, which the setter turns into 9:00. Values already in HHMM form, such
                // as 930, are left alone.
                if (WorkHourFrom != null && WorkHourFrom.Value < 25)
                    WorkHourFrom = WorkHourFrom * 100;

                if (WorkHourTo != null && WorkHourTo.Value < 25)
                    WorkHourTo = WorkHourTo * 100;

                // Whitespace-only names also fall back to the default sender name.
                if(string.IsNullOrWhiteSpace(FromName))
                    FromName = "Support Team";

                // An empty entity ID falls back to the RelyingPartyId configuration value, and
                // then to a fixed URL.
                if (string.IsNullOrEmpty(SamlEntityId))
                    SamlEntityId = Startup.StaticConfiguration!["RelyingPartyId"] ?? "https://www.jitbit.com/web-helpdesk/";  

                //migrating SMTPPassword to the encrypted format.
                try
                {
                    SMTPPassword = CryptoUtils.Decrypt(SMTPPassword!, MailServerSettings.DBEncryptionKey);//will wrap in a try-catch when wrong password format, then encrypt with the new-format
                }
                catch
                {
                    // Decryption failed, so the loaded value is treated as plain text. Its
                    // encrypted form is written straight to the row on a separate connection,
                    // while the in-memory SMTPPassword keeps the loaded value.
                    using var c = DBUtils.GetNewOpenConnection();
                    c.Execute("UPDATE hdSettings SET SMTPPassword = @smtpEncryptedPsw WHERE InstanceID=@InstanceID", new { smtpEncryptedPsw = CryptoUtils.Encrypt(SMTPPassword!, MailServerSettings.DBEncryptionKey), this.InstanceID });
                }
            }

            /// <summary>
            /// Replaces the logo only when ReadFile returns bytes. A null upload or a non-image
            /// file name keeps the current logo.
            /// </summary>
            public void SetLogoImage(IFormFile postedFile)
            {
                this.LogoImage = ReadFile(postedFile) ?? this.LogoImage;
            }

            public void SetFaviconImage(IFormFile postedFile)
            {
                this.FaviconImage = ReadFile(postedFile) ?? this.FaviconImage;
            }

            /// <summary>
            /// Accepts only file names ending in png, jpg or jpeg, ignoring case, and sizes the
            /// buffer to the upload's reported length. Anything else returns null.
            /// </summary>
            private static byte[]? ReadFile(IFormFile postedFile)
            {
                if (postedFile != null)
                {
                    if (
                        postedFile.FileName.EndsWith("png", StringComparison.OrdinalIgnoreCase) ||
                        postedFile.FileName.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) ||
                        postedFile.FileName.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        byte[] f = new byte[postedFile.Length];
                        postedFile.OpenReadStream().Read(f, 0, f.Length);
                        return f;
                    }
                }

                return null;
            }

            /// <summary>
            /// Admins pass every report. Technicians pass when the report's level is above 0, and
            /// managers only when it is exactly 2. For example, "Speed" (1) passes a technician but
            /// not a manager alone. Report IDs not in the dictionary fail for everyone except
            /// admins.
            /// </summary>
            public bool IsReportAllowed(string reportId)
            {
                if (UserUtils.IsCurrentUserAdmin())
                    return true;

                if (UserUtils.IsCurrentUserTech() && ReportPermissions.TryGetValue(reportId, out var v) && v > 0)
                    return true;

                if (UserUtils.CurrentUserInfo.IsManager && ReportPermissions.TryGetValue(reportId, out var m) && m == 2)
                    return true;

                return false;
            }

            /// <summary>
            /// Same role rules as IsReportAllowed, applied to the whole permission map: true if any
            /// single report would be allowed for the current user.
            /// </summary>
            public bool IsAnyReportAllowed()
            {
                if (UserUtils.IsCurrentUserAdmin())
                    return true;

                if (UserUtils.IsCurrentUserTech() && ReportPermissions.Values.Any(i => i > 0)) 
                    return true;

                if (UserUtils.CurrentUserInfo.IsManager && ReportPermissions.Values.Any(i => i == 2))
                    return true;

                return false;
            }

            /// <summary>
            /// Clears both images and restores the fixed colour values in memory. Nothing is saved
            /// until UpdateSettings runs.
            /// </summary>
            public void ResetDesign()
            {
                LogoImage = null;
                FaviconImage = null;
                HeaderBGColor = "34383E";
                MenuBarBGColor = "4C5B6B";
                MenuBarTextColor = "C7D4E2";
                HeaderTextColor = "FFFFFF";
                ActiveTabTextColor = "FFFFFF";
            }

            public void UpdateSettings()
            {
                //prepare the update query SQL
                List<SqlParameter> par = new List<SqlParameter>();
                var sql = new StringBuilder("UPDATE hdSettings SET ");

                // The password is encrypted with the shared database key on every save. Properties
                // hold plain values in memory and the row holds the encrypted form.
                string encryptedSmtpPassword = this.SMTPPassword!.Encrypt(MailServerSettings.DBEncryptionKey);

                // Parameters without an explicit type go through Param's null-to-empty-string
                // rule. Passing NullToDBNull first, as some of the calls below do, keeps those
                // columns able to be written as NULL.
                Param("@EmailNotificationsEnabled", EmailNotificationsEnabled, null, ref par, ref sql);
                Param("@FromAddress", FromAddress.NullToDBNull(), null, ref par, ref sql);
                Param("@SMTPServer", SMTPServer.NullToDBNull(), null, ref par, ref sql);
                Param("@SMTPUserName", SMTPUser.NullToDBNull(), null, ref par, ref sql);
                Param("@SMTPPassword", encryptedSmtpPassword.NullToDBNull(), null, ref par, ref sql);
                Param("@SMTPPort", SMTPPort, null, ref par, ref sql);
                Param("@SMTPUseSSL", SMTPUseSSL, null, ref par, ref sql);
                Param("@AllowUserRegistration", AllowUserRegistration, null, ref par, ref sql);
                Param("@MailCheckerNewIssuesCategoryID", MailCheckerNewIssuesCategoryID, null, ref par, ref sql);
                Param("@MailCheckerAllowUnregisteredUsers", MailCheckerAllowUnregisteredUsers, null, ref par, ref sql);
                Param("@RestrictIssueDeletion", RestrictIssueDeletion, null, ref par, ref sql);
                Param("@Lang", Language, null, ref par, ref sql);
                Param("@RestrictIssueClosing", RestrictIssueClosing, null, ref par, ref sql);
                Param("@NewIssuesDefaultCategoryID", NewIssuesDefaultCategoryID, null, ref par, ref sql);
                Param("@AllowGuestSubmission", AllowGuestSubmission, null, ref par, ref sql);
                Param("@AllowAnonymousKBAccess", AllowAnonymousKBAccess, null, ref par, ref sql);
                Param("@SeeEveryonesIssues", SeeEveryonesIssues, null, ref par, ref sql);
                Param("@UseDefaultSmtp", UseDefaultSmtp, null, ref par, ref sql);
                Param("@HeaderBGColor", HeaderBGColor.NullToDBNull(), null, ref par, ref sql);
                Param("@MenuBarBGColor", MenuBarBGColor.NullToDBNull(), null, ref par, ref sql);
                Param("@SendTechniciansEmailOnNewIssue", SendTechniciansEmailOnNewIssue, null, ref par, ref sql);
                Param("@TimezoneID", TimezoneID, null, ref par, ref sql);
                Param("@ReplyToAddress", ReplyToAddress, null, ref par, ref sql);
                Param("@FromName", FromName, null, ref par, ref sql);
                Param("@DisableKB", DisableKB, null, ref par, ref sql);
                Param("@AutoLoginSharedSecret", AutoLoginSharedSecret, null, ref par, ref sql);
                Param("@MenuBarTextColor", MenuBarTextColor, null, ref par, ref sql);
                Param("@DisableCloseNotification", DisableCloseNotification, null, ref par, ref sql);
                Param("@DisableTicketConfirmationNotification", DisableTicketConfirmationNotification, null, ref par, ref sql);
                Param("@Title", Title, null, ref par, ref sql);
                Param("@DisableAssets", DisableAssets, null, ref par, ref sql);
                Param("@DaysToCloseAfter", DaysToCloseAfter, null, ref par, ref sql);
                Param("@UseFromNameForUserOriginatedMsgs", UseFromNameForUserOriginatedMsgs, null, ref par, ref sql);
                Param("@HeaderTextColor", HeaderTextColor, null, ref par, ref sql);
                Param("@SameCompanyUserPermission", SameCompanyUserPermission, null, ref par, ref sql);
                Param("@HidePoweredBy", HidePoweredBy, null, ref par, ref sql);
                Param("@DisableAvatars", DisableAvatars, null, ref par, ref sql);
                Param("@SendAdminEmailOnNewIssue", SendAdminEmailOnNewIssue, null, ref par, ref sql);
                Param("@AutoAssignFirstReplier", AutoAssignFirstReplier, null, ref par, ref sql);
                Param("@NotifyAllTechsOnReply", NotifyAllTechsOnReply, null, ref par, ref sql);
                Param("@NewTicketNote", NewTicketNote, null, ref par, ref sql);
                Param("@CustomCSS", CustomCSS, null, ref par, ref sql);
                Param("@DisableAutoTimer", DisableAutoTimer, null, ref par, ref sql);
                Param("@DontAddCCToSubscribers", DontAddCCToSubscribers, null, ref par, ref sql);
                Param("@WorkHourFrom", WorkHourFrom.NullToDBNull(), null, ref par, ref sql);
                Param("@WorkHourTo", WorkHourTo.NullToDBNull(), null, ref par, ref sql);
                Param("@EmailOtherTechsOnTakeover", EmailOtherTechsOnTakeover, null, ref par, ref sql);
                Param("@EnableSaml", EnableSaml, null, ref par, ref sql);
                Param("@SamlEndpoint", SamlEndpoint, null, ref par, ref sql);
                Param("@SamlCertificate", SamlCertificate, null, ref par, ref sql);
                Param("@ActiveTabTextColor", ActiveTabTextColor, null, ref par, ref sql);
                Param("@RemoteLoginURL", RemoteLoginURL, null, ref par, ref sql);
                Param("@NoAttachmentsInNotifications", NoAttachmentsInNotifications, null, ref par, ref sql);
                Param("@DisableAutologinLinks", DisableAutologinLinks, null, ref par, ref sql);
                Param("@ExtractOriginalSenderFromFwd", ExtractOriginalSenderFromFwd, null, ref par, ref sql);
                Param("@EnableGoogleLogin", EnableGoogleLogin, null, ref par, ref sql);
                Param("@DisableUsernameEmailEdit", DisableUsernameEmailEdit, null, ref par, ref sql);
                Param("@KBTitle", KBTitle, null, ref par, ref sql);
                Param("@KBCss", KBCss, null, ref par, ref sql);
                Param("@KBHeadCode", KBHeadCode, null, ref par, ref sql);
                Param("@KBBotEnabled", KBBotEnabled, null, ref par, ref sql);
                Param("@SendTechEmailOnKBUpdate", SendTechEmailOnKBUpdate, null, ref par, ref sql);
                Param("@HideLoginButtonWhenSAML", HideLoginButtonWhenSAML, null, ref par, ref sql);
                Param("@CustomJS", CustomJS, null, ref par, ref sql);
                Param("@EnableMultiAsssign", EnableMultiAsssign, null, ref par, ref sql);
                Param("@LogoURL", LogoURL, null, ref par, ref sql);
                Param("@DaysToAllowReopen", DaysToAllowReopen, null, ref par, ref sql);
                Param("@SamlEntityId", SamlEntityId, null, ref par, ref sql);
                Param("@KBHomeArticleCount", KBHomeArticleCount, null, ref par, ref sql);
                Param("@DisableIdeas", DisableIdeas, null, ref par, ref sql);
                Param("@MailcheckerUnregDomains", MailcheckerUnregDomains, null, ref par, ref sql);
                Param("@GoogleLoginDomains", GoogleLoginDomains, null, ref par, ref sql);
                Param("@ExtractCompaniesFromDomains", ExtractCompaniesFromDomains, null, ref par, ref sql);
                Param("@ExtractCompaniesExceptions", ExtractCompaniesExceptions, null, ref par, ref sql);
                Param("@RestrictPriority", RestrictPriority, null, ref par, ref sql);
                Param("@IdeasName", IdeasName, null, ref par, ref sql);
                Param("@TopAnnouncementHTML", TopAnnouncementHTML, null, ref par, ref sql);
                Param("@MailcheckerRestrictedDomains", MailcheckerRestrictedDomains, null, ref par, ref sql);
                Param("@CcForOutgoingEmails", CcForOutgoingEmails, null, ref par, ref sql);
                Param("@TicketMinChars", TicketMinChars, null, ref par, ref sql);
                Param("@SamlButtonText", SamlButtonText, null, ref par, ref sql);
                Param("@TopTechAnnouncementHTML", TopTechAnnouncementHTML, null, ref par, ref sql);
                Param("@TopAdminAnnouncementHTML", TopAdminAnnouncementHTML, null, ref par, ref sql);
                Param("@SamlAutoRedirect", SamlAutoRedirect, null, ref par, ref sql);
                Param("@ReportPermissionsJson", ReportPermissionsJson, null, ref par, ref sql);
                Param("@DisableRememberMe", DisableRememberMe, null, ref par, ref sql);
                Param("@RestrictAdminAssignment", RestrictAdminAssignment, null, ref par, ref sql);
                Param("@DisableDefaultHolidays", DisableDefaultHolidays, null, ref par, ref sql);
                Param("@SameDepartmentUserPermission", SameDepartmentUserPermission, null, ref par, ref sql);
                Param("@DaysToDeleteAfter", DaysToDeleteAfter, null, ref par, ref sql);
                Param("@TechOnlyEmailReplies", TechOnlyEmailReplies, null, ref par, ref sql);
                Param("@HideSystemComments", HideSystemComments, null, ref par, ref sql);
                Param("@ThankYouText", ThankYouText, null, ref par, ref sql);
                Param("@SMTPOAuthToken", SMTPOAuthToken, null, ref par, ref sql);
                Param("@SMTPOAuthRefreshToken", SMTPOAuthRefreshToken, null, ref par, ref sql);
                Param("@UselessFilterWhitelist", UselessFilterWhitelist, null, ref par, ref sql);
                Param("@AppURL", AppURL, null, ref par, ref sql);
                Param("@RequireMFA", RequireMFA, null, ref par, ref sql);
                Param("@EmailOnTakeoverIncludeAdmins", EmailOnTakeoverIncludeAdmins, null, ref par, ref sql);
                Param("@Office365GccClientId", Office365GccClientId, null, ref par, ref sql);
                Param("@Office365GccClientSecret", Office365GccClientSecret, null, ref par, ref sql);
                Param("@DisableAutoTimerPause", DisableAutoTimerPause, null, ref par, ref sql);
                Param("@AutoTimerOnlyWhenAssigned", AutoTimerOnlyWhenAssigned, null, ref par, ref sql);
                Param("@AllowFreeEmails", AllowFreeEmails, null, ref par, ref sql);
                Param("@RestrictAssetsToAdmins", RestrictAssetsToAdmins, null, ref par, ref sql);
                Param("@IPRestrictions", IPRestrictions, null, ref par, ref sql);
                // Binary columns are passed with an explicit VarBinary type of unlimited size, so
                // their values go through unchanged, including DBNull.
                Param("@NewTicketLayout", NewTicketLayout.NullToDBNull(), SqlDbType.VarBinary, ref par, ref sql);

                Param("@LogoImage", this.LogoImage.NullToDBNull(), SqlDbType.VarBinary, ref par, ref sql);
                Param("@FaviconImage", this.FaviconImage.NullToDBNull(), SqlDbType.VarBinary, ref par, ref sql);
                // Drops the trailing comma left by the last Param call.
                sql.Length--;
                // The instance ID is an int, so it is interpolated directly rather than passed as
                // a parameter.
                sql.Append($" WHERE InstanceID={this.InstanceID}");

                using var connection = DBUtils.GetNewOpenConnection();
                using var command = new SqlCommand(sql.ToString(), connection);

                command.Parameters.AddRange(par.ToArray());
                command.ExecuteNonQuery();

                // Local helper that keeps each parameter and its SET clause in step. Adding a
                // column needs just one call to it.
                static void Param(string parameterName, object? value, SqlDbType? dbType, ref List<SqlParameter> parameters, ref StringBuilder sql)
                {
                    // Without a type, a null value is sent as an empty string. With a type, the
                    // value is sent as given with size -1.
                    if (dbType == null)
                        parameters.Add(new SqlParameter(parameterName, value ?? string.Empty));
                    else
                        parameters.Add(new SqlParameter(parameterName, dbType.Value, -1) { Value = value });

                    // The column name is the parameter name without its leading "@". For example,
                    // "@Title" appends " Title=@Title,".
                    sql.Append($" {parameterName[1..]}={parameterName},");
                }
            }

            /// <summary>
            /// Drops every category-specific template in memory and in the database, then resets
            /// the general templates and saves them. After this, GetEmailTemplate returns the
            /// general set for all categories.
            /// </summary>
            public void ResetEmailTemplatesToDefault()
            {
                CategorySpecificEmailTemplates.Clear();

                using var connection = DBUtils.GetNewOpenConnection();
                connection.Execute("DELETE FROM EmailTemplates WHERE InstanceID=@InstanceID AND CategoryID<>0", new { InstanceID });

                EmailTemplates.ResetEmailTemplatesToDefault();
                EmailTemplates.SaveToDb();
            }

            /// <summary>
            /// Replaces the stored holidays with the current set: it deletes every row for the
            /// instance and then inserts each date once. An empty set leaves the table with no rows
            /// for the instance.
            /// </summary>
            public void SaveHolidays()
            {
                using var connection = DBUtils.GetNewOpenConnection();
                connection.Execute("DELETE FROM CustomHolidays WHERE InstanceID=@InstanceID", new { InstanceID });

                foreach (var holiday in CustomHolidays)
                {
                    connection.Execute("INSERT INTO CustomHolidays (InstanceID, Holiday) VALUES (@InstanceID, @Holiday)", new { InstanceID, holiday });
                }
            }

            /// <summary>
            /// Created on first use from Language and then cached. Changing Language later does not
            /// clear the cached culture.
            /// </summary>
            public CultureInfo GetCulture()
            {
                if (_culture == null)
                    _culture = CultureInfo.CreateSpecificCulture(Language);

                return _culture;
            }

            /// <summary>
            /// Does nothing without a refresh token. Otherwise it exchanges the refresh token for
            /// new access and refresh tokens, stores both, and saves them through UpdateSettings,
            /// which rewrites the whole settings row.
            /// </summary>
            public async Task RefreshSmtpOAuthToken()
            {
                if(string.IsNullOrEmpty(SMTPOAuthRefreshToken))
                    return;

                await Debouncer.RunOnce((this.InstanceID).ToString(), async () =>//ensure no concurrent requests from 2+ threads
                {
                    // The empty first argument and the refresh token are passed to the OAuth
                    // client chosen by GetOAuthClientForEmail, so GCC instances refresh against
                    // their own endpoint.
                    var response = await this.GetOAuthClientForEmail().GetTokenJsonResponse("", SMTPOAuthRefreshToken).ConfigureAwait(false);
                    this.SMTPOAuthToken = response.access_token;
                    this.SMTPOAuthRefreshToken = response.refresh_token;
                    UpdateSettings();
                }).ConfigureAwait(false);
                    
            }
        }
    }
}
