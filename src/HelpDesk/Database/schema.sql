-- The tables, columns and seed rows that the code's SQL reads and writes (T-SQL), for an empty database.
-- The SQL Server stand-in (stubs/SqlServer) applies it through its translation on first start.

CREATE TABLE AssetLog (
	LogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Description nvarchar(max) NULL,
	EntryDate datetime NULL,
	ItemID int NULL,
	OriginatorID int NULL
)

CREATE TABLE AssetTags (
	AssetID int NULL,
	TagID int NULL
)

CREATE TABLE AuditLog (
	LogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Date datetime NULL,
	Description nvarchar(max) NULL,
	InstanceID int NOT NULL DEFAULT (0),
	UserID int NULL
)

CREATE TABLE AutomationExecutionLog (
	CommentID int NULL,
	RuleID int NOT NULL DEFAULT (0)
)

CREATE TABLE AutomationQueue (
	IssueID int NULL,
	RuleID int NULL
)

CREATE TABLE AutomationRules (
	RuleID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	OrderByNumber int NOT NULL DEFAULT (0),
	RuleXml nvarchar(max) NULL
)

CREATE TABLE BannedEmails (
	Email nvarchar(450) NOT NULL PRIMARY KEY
)

CREATE TABLE CommentTemplateCategories (
	CategoryID int NULL,
	TemplateID int NULL
)

CREATE TABLE CommentTemplateGroups (
	GroupID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE CompanyDomains (
	CompanyID int NULL,
	Domain nvarchar(max) NULL
)

CREATE TABLE CustomFieldCategories (
	CategoryID int NULL,
	FieldID int NULL
)

CREATE TABLE CustomHolidays (
	Holiday datetime NULL,
	InstanceID int NOT NULL DEFAULT (0)
)

CREATE TABLE DeletedInstances (
	InstanceID int NOT NULL DEFAULT (0)
)

CREATE TABLE DeletionLog (
	LogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Date datetime NULL,
	Description nvarchar(max) NULL,
	InstanceID int NOT NULL DEFAULT (0),
	UserID int NULL
)

CREATE TABLE Departments (
	DepartmentID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE DuplicateFiles (
	CommentID int NULL,
	FileID int NULL
)

CREATE TABLE EmailTemplates (
	InstanceID int NOT NULL DEFAULT (0),
	EmailTemplate nvarchar(max) NULL,
	EmailSubjectTemplate nvarchar(max) NULL,
	NewIssueEmailSubject nvarchar(max) NULL,
	NewIssueEmailTemplate nvarchar(max) NULL,
	WelcomeEmailBody nvarchar(max) NULL,
	WelcomeEmailSubj nvarchar(max) NULL,
	NewIssueConfirmationSubj nvarchar(max) NULL,
	NewIssueConfirmationBody nvarchar(max) NULL,
	UnregUserBounceBody nvarchar(max) NULL,
	UnregUserBounceSubj nvarchar(max) NULL,
	ClosedTicketEmailSubject nvarchar(max) NULL,
	ClosedTicketEmailTemplate nvarchar(max) NULL,
	CategoryID int NOT NULL DEFAULT (0)
)

CREATE TABLE hdAssetManufacturers (
	ManufacturerID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE hdAssets (
	ItemID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ModelName nvarchar(max) NULL,
	TypeID int NOT NULL DEFAULT (0),
	ManufacturerID int NOT NULL DEFAULT (0),
	SupplierID int NOT NULL DEFAULT (0),
	SerialNumber nvarchar(max) NULL,
	Location nvarchar(max) NULL,
	Comments nvarchar(max) NULL,
	Quantity int NOT NULL DEFAULT (0),
	CompanyID int NULL,
	Disabled bit NOT NULL DEFAULT (0),
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE hdAssetsIssues (
	AssetID int NULL,
	IssueID int NULL
)

CREATE TABLE hdAssetSuppliers (
	SupplierID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE hdAssetTypes (
	TypeID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE hdAssetUsers (
	ItemID int NULL,
	UserID int NULL
)

CREATE TABLE hdCategories (
	CategoryID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Name nvarchar(max) NULL,
	SectionID int NULL,
	ForTechsOnly bit NOT NULL DEFAULT (0),
	ForSpecificUsers bit NOT NULL DEFAULT (0),
	FromAddress nvarchar(max) NULL,
	FromName nvarchar(max) NULL,
	KBOnly bit NOT NULL DEFAULT (0),
	Notes nvarchar(max) NULL,
	FromAddressInReplyTo bit NOT NULL DEFAULT (0),
	Disabled bit NOT NULL DEFAULT (0),
	InstanceID int NOT NULL DEFAULT (0),
	OrderByNumber int NULL
)

CREATE TABLE hdCategoryPermissions (
	CategoryID int NULL,
	UserID int NULL
)

CREATE TABLE hdCategorySubmitPermissions (
	CategoryID int NULL,
	UserID int NULL
)

CREATE TABLE hdCategorySubmitPermissionsByCompany (
	CategoryID int NULL,
	CompanyID int NULL
)

CREATE TABLE hdChangeLog (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Type int NOT NULL DEFAULT (0),
	IsImportant bit NOT NULL DEFAULT (0),
	Body nvarchar(max) NULL,
	IsPublished bit NOT NULL DEFAULT (0)
)

CREATE TABLE hdComments (
	CommentID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Body nvarchar(max) NULL,
	BouncedRecipients nvarchar(max) NULL,
	BounceReason nvarchar(max) NULL,
	CommentDate datetime NOT NULL DEFAULT (GETDATE()),
	EmailHeaders nvarchar(max) NULL,
	ForTechsOnly bit NOT NULL DEFAULT (0),
	FTS_Body nvarchar(max) NULL,
	InstanceID int NOT NULL DEFAULT (0),
	IssueID int NULL,
	IsSystem bit NOT NULL DEFAULT (0),
	Recipients nvarchar(max) NULL,
	UserID int NULL
)

CREATE TABLE hdCommentTemplates (
	TemplateID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Body nvarchar(max) NULL,
	GroupID int NULL,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE hdCompanies (
	CompanyID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Name nvarchar(max) NULL,
	Notes nvarchar(max) NULL,
	CRMID int NOT NULL DEFAULT (0),
	InstanceID int NOT NULL DEFAULT (0)
)

CREATE TABLE hdCustomFieldOptions (
	OptionID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	OptionValue nvarchar(max) NULL,
	IsDefault bit NOT NULL DEFAULT (0),
	IsDisabled bit NOT NULL DEFAULT (0),
	OrderByNumber int NOT NULL DEFAULT (0),
	ParentOptionID int NULL,
	FieldID int NULL
)

CREATE TABLE hdCustomFields (
	FieldID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FieldName nvarchar(max) NULL,
	Type int NOT NULL DEFAULT (0),
	UsageType int NOT NULL DEFAULT (0),
	AccessType int NOT NULL DEFAULT (0),
	Mandatory bit NOT NULL DEFAULT (0),
	ShowInGrid bit NOT NULL DEFAULT (0),
	ParentFieldID int NULL,
	InstanceID int NOT NULL DEFAULT (0),
	OrderByNumber int NULL
)

CREATE TABLE hdCustomFieldValues (
	FieldID int NULL,
	IssueID int NULL,
	OptionID int NULL,
	Value nvarchar(max) NULL
)

CREATE TABLE hdCustomFieldValuesForAssets (
	FieldID int NULL,
	ItemID int NULL,
	OptionID int NULL,
	Value nvarchar(max) NULL
)

CREATE TABLE hdCustomFieldValuesForCompanies (
	FieldID int NULL,
	OptionID int NULL,
	Value nvarchar(max) NULL,
	CompanyID int NOT NULL DEFAULT (0)
)

CREATE TABLE hdCustomFieldValuesForUsers (
	FieldID int NULL,
	OptionID int NULL,
	Value nvarchar(max) NULL,
	UserID int NOT NULL DEFAULT (0)
)

CREATE TABLE hdFileAttachments (
	FileID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FileName nvarchar(max) NULL,
	FileData varbinary(max) NULL,
	CommentID int NOT NULL DEFAULT (0),
	FileHash varbinary(max) NULL,
	FileSize int NOT NULL DEFAULT (0),
	HiddenFromKB bit NOT NULL DEFAULT (0),
	HiddenFromTickets bit NOT NULL DEFAULT (0),
	IssueID int NOT NULL DEFAULT (0),
	InstanceID int NOT NULL DEFAULT (0),
	AssetID int NULL,
	UserID int NOT NULL DEFAULT (0),
	GoogleDriveUrl nvarchar(max) NULL
)

CREATE TABLE hdIssues (
	IssueID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AssignedToUserID int NULL,
	Body nvarchar(max) NULL,
	CategoryID int NULL,
	DueDate datetime NULL,
	InstanceID int NOT NULL DEFAULT (0),
	IssueDate datetime NOT NULL DEFAULT (GETDATE()),
	LastUpdated datetime NOT NULL DEFAULT (GETDATE()),
	LastUpdatedByUserID int NULL,
	Origin int NULL,
	Priority int NOT NULL DEFAULT (0),
	Rating int NULL,
	ResolvedDate datetime NULL,
	StartDate datetime NULL,
	StatusID int NOT NULL DEFAULT (1),
	Subject nvarchar(max) NULL,
	TimeSpentInSeconds int NOT NULL DEFAULT (0),
	TimesReopened int NOT NULL DEFAULT (0),
	UpdatedByPerformer bit NOT NULL DEFAULT (0),
	UpdatedByUser bit NOT NULL DEFAULT (0),
	UpdatedForTechView bit NOT NULL DEFAULT (0),
	UserID int NULL
)

CREATE TABLE hdIssueSchedule (
	FirstRecurrenceDate datetime NULL,
	FreqType int NULL,
	IssueID int NULL,
	LastRecurrenceDate datetime NULL,
	PrevRepeatsCount int NOT NULL DEFAULT (0),
	ReopenOriginal bit NULL
)

CREATE TABLE hdIssueSubscribers (
	IssueID int NULL,
	UserID int NOT NULL DEFAULT (0)
)

CREATE TABLE hdIssueTags (
	IssueID int NULL,
	TagID int NULL
)

CREATE TABLE hdLinkedIssues (
	Issue1ID int NULL,
	Issue2ID int NULL
)

CREATE TABLE hdMergedIssues (
	IssueID int NULL,
	IssueMergedID int NULL
)

CREATE TABLE hdOnBehalfIssues (
	IssueID int NULL,
	SubmittedByUserID int NULL
)

CREATE TABLE hdPOPServers (
	ServerID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	HostName nvarchar(max) NULL,
	Port int NOT NULL DEFAULT (0),
	UseSSL bit NOT NULL DEFAULT (0),
	Office365Token nvarchar(max) NULL,
	Office365RefreshToken nvarchar(max) NULL,
	InstanceID int NOT NULL DEFAULT (0),
	NewTicketsCategoryID int NULL,
	Protocol int NOT NULL DEFAULT (0),
	Disabled bit NOT NULL DEFAULT (0),
	ImapMarkSeenNotDelete bit NOT NULL DEFAULT (0),
	EwsImpersonatedUserEmail nvarchar(max) NULL,
	LastConnectResult nvarchar(max) NULL,
	Login nvarchar(max) NULL,
	PasswordFromDb nvarchar(max) NULL,
	POPLogin nvarchar(max) NULL,
	POPPassword nvarchar(max) NULL
)

CREATE TABLE hdScheduledIssues (
	OriginalIssueID int NULL,
	ScheduledIssueID int NULL
)

CREATE TABLE hdSections (
	SectionID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL,
	OrderByNumber int NULL
)

CREATE TABLE hdSettings (
	InstanceID int NOT NULL DEFAULT (0),
	FromAddress nvarchar(max) NULL,
	SMTPServer nvarchar(max) NULL,
	SMTPPort int NOT NULL DEFAULT (0),
	EmailNotificationsEnabled bit NOT NULL DEFAULT (0),
	SMTPPassword nvarchar(max) NULL,
	SMTPUseSSL bit NOT NULL DEFAULT (0),
	AllowUserRegistration bit NOT NULL DEFAULT (0),
	RestrictIssueDeletion bit NOT NULL DEFAULT (0),
	RestrictIssueClosing bit NOT NULL DEFAULT (0),
	NewIssuesDefaultCategoryID int NOT NULL DEFAULT (0),
	MailCheckerAllowUnregisteredUsers bit NOT NULL DEFAULT (0),
	AllowGuestSubmission bit NOT NULL DEFAULT (0),
	AllowAnonymousKBAccess bit NOT NULL DEFAULT (0),
	SeeEveryonesIssues bit NOT NULL DEFAULT (0),
	UseDefaultSmtp bit NOT NULL DEFAULT (0),
	HeaderBGColor nvarchar(max) NULL,
	MenuBarBGColor nvarchar(max) NULL,
	LogoImage varbinary(max) NULL,
	FaviconImage varbinary(max) NULL,
	SendTechniciansEmailOnNewIssue bit NOT NULL DEFAULT (0),
	TimezoneID nvarchar(max) NULL,
	ReplyToAddress nvarchar(max) NULL,
	FromName nvarchar(max) NULL,
	DisableKB bit NOT NULL DEFAULT (0),
	AutoLoginSharedSecret nvarchar(max) NULL,
	MenuBarTextColor nvarchar(max) NULL,
	DisableCloseNotification bit NOT NULL DEFAULT (0),
	DisableTicketConfirmationNotification bit NOT NULL DEFAULT (0),
	DisableAssets bit NOT NULL DEFAULT (0),
	DaysToCloseAfter int NOT NULL DEFAULT (0),
	UseFromNameForUserOriginatedMsgs bit NOT NULL DEFAULT (0),
	HeaderTextColor nvarchar(max) NULL,
	SameCompanyUserPermission bit NOT NULL DEFAULT (0),
	DisableAvatars bit NOT NULL DEFAULT (0),
	SendAdminEmailOnNewIssue bit NOT NULL DEFAULT (0),
	AutoAssignFirstReplier bit NOT NULL DEFAULT (0),
	NotifyAllTechsOnReply bit NOT NULL DEFAULT (0),
	NewTicketNote nvarchar(max) NULL,
	CustomCSS nvarchar(max) NULL,
	DisableAutoTimer bit NOT NULL DEFAULT (0),
	DontAddCCToSubscribers bit NOT NULL DEFAULT (0),
	EmailOtherTechsOnTakeover bit NOT NULL DEFAULT (0),
	EmailOnTakeoverIncludeAdmins bit NOT NULL DEFAULT (0),
	EnableSaml bit NOT NULL DEFAULT (0),
	SamlEndpoint nvarchar(max) NULL,
	SamlCertificate nvarchar(max) NULL,
	ActiveTabTextColor nvarchar(max) NULL,
	RemoteLoginURL nvarchar(max) NULL,
	NoAttachmentsInNotifications bit NOT NULL DEFAULT (0),
	DisableAutologinLinks bit NOT NULL DEFAULT (0),
	ExtractOriginalSenderFromFwd bit NOT NULL DEFAULT (0),
	EnableGoogleLogin bit NOT NULL DEFAULT (0),
	DisableUsernameEmailEdit bit NOT NULL DEFAULT (0),
	KBTitle nvarchar(max) NULL,
	KBCss nvarchar(max) NULL,
	KBHeadCode nvarchar(max) NULL,
	KBBotEnabled bit NOT NULL DEFAULT (0),
	SendTechEmailOnKBUpdate bit NOT NULL DEFAULT (0),
	HideLoginButtonWhenSAML bit NOT NULL DEFAULT (0),
	EnableMultiAsssign bit NOT NULL DEFAULT (0),
	LogoURL nvarchar(max) NULL,
	DaysToAllowReopen int NOT NULL DEFAULT (0),
	SamlEntityId nvarchar(max) NULL,
	KBHomeArticleCount int NOT NULL DEFAULT (0),
	DisableIdeas bit NOT NULL DEFAULT (0),
	MailcheckerUnregDomains nvarchar(max) NULL,
	GoogleLoginDomains nvarchar(max) NULL,
	ExtractCompaniesFromDomains bit NOT NULL DEFAULT (0),
	ExtractCompaniesExceptions nvarchar(max) NULL,
	RestrictPriority bit NOT NULL DEFAULT (0),
	IdeasName nvarchar(max) NULL,
	TopAnnouncementHTML nvarchar(max) NULL,
	MailcheckerRestrictedDomains nvarchar(max) NULL,
	CcForOutgoingEmails bit NOT NULL DEFAULT (0),
	TicketMinChars int NOT NULL DEFAULT (0),
	SamlButtonText nvarchar(max) NULL,
	TopTechAnnouncementHTML nvarchar(max) NULL,
	TopAdminAnnouncementHTML nvarchar(max) NULL,
	SamlAutoRedirect bit NOT NULL DEFAULT (0),
	DisableRememberMe bit NOT NULL DEFAULT (0),
	RestrictAdminAssignment bit NOT NULL DEFAULT (0),
	DisableDefaultHolidays bit NOT NULL DEFAULT (0),
	SameDepartmentUserPermission bit NOT NULL DEFAULT (0),
	DaysToDeleteAfter int NOT NULL DEFAULT (0),
	TechOnlyEmailReplies bit NOT NULL DEFAULT (0),
	HideSystemComments bit NOT NULL DEFAULT (0),
	ThankYouText nvarchar(max) NULL,
	SMTPOAuthToken nvarchar(max) NULL,
	SMTPOAuthRefreshToken nvarchar(max) NULL,
	RequireMFA bit NOT NULL DEFAULT (0),
	UselessFilterWhitelist nvarchar(max) NULL,
	Office365GccClientId nvarchar(max) NULL,
	Office365GccClientSecret nvarchar(max) NULL,
	DisableAutoTimerPause bit NOT NULL DEFAULT (0),
	AutoTimerOnlyWhenAssigned bit NOT NULL DEFAULT (0),
	AllowFreeEmails bit NOT NULL DEFAULT (0),
	RestrictAssetsToAdmins bit NOT NULL DEFAULT (0),
	SMTPUserName nvarchar(max) NULL,
	MailCheckerNewIssuesCategoryID int NOT NULL DEFAULT (0),
	Lang nvarchar(max) NULL,
	Title nvarchar(max) NULL,
	HidePoweredBy bit NOT NULL DEFAULT (0),
	WorkHourFrom int NULL,
	WorkHourTo int NULL,
	CustomJS nvarchar(max) NULL,
	ReportPermissionsJson nvarchar(max) NULL,
	AppURL nvarchar(max) NULL,
	IPRestrictions nvarchar(max) NULL,
	NewTicketLayout varbinary(max) NULL
)

CREATE TABLE hdSharedIssues (
	IssueID int NULL
)

CREATE TABLE hdStatus (
	StatusID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	AccessType int NOT NULL DEFAULT (0),
	ButtonCaption nvarchar(max) NULL,
	Color nvarchar(max) NULL,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL,
	OrderByNumber int NOT NULL DEFAULT (0),
	StopTimeSpent bit NOT NULL DEFAULT (0)
)

CREATE TABLE hdSubIssues (
	ChildID int NULL,
	ParentID int NULL
)

CREATE TABLE hdTags (
	TagID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Name nvarchar(max) NULL,
	AssetCount int NULL,
	InstanceID int NOT NULL DEFAULT (0)
)

CREATE TABLE hdUserLogonHistory (
	LogonDate datetime NULL,
	UserID int NULL,
	InstanceID int NOT NULL DEFAULT (0),
	IPAddress nvarchar(max) NULL
)

CREATE TABLE hdUsers (
	UserID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Username nvarchar(max) NULL,
	Password nvarchar(max) NULL,
	Email nvarchar(max) NULL,
	IsAdministrator bit NOT NULL DEFAULT (0),
	Disabled bit NOT NULL DEFAULT (0),
	InstanceID int NOT NULL DEFAULT (0),
	FirstName nvarchar(max) NULL,
	LastName nvarchar(max) NULL,
	Notes nvarchar(max) NULL,
	Location nvarchar(max) NULL,
	Phone nvarchar(max) NULL,
	IPAddress nvarchar(max) NULL,
	HostName nvarchar(max) NULL,
	Lang nvarchar(max) NULL,
	UserAgent nvarchar(max) NULL,
	AvatarURL nvarchar(max) NULL,
	Signature nvarchar(max) NULL,
	Greeting nvarchar(max) NULL,
	CompanyId int NULL,
	DepartmentID int NULL,
	DarkMode bit NOT NULL DEFAULT (0),
	SendEmail bit NOT NULL DEFAULT (0),
	LastSeen datetime NULL,
	AdminTutorialShown bit NOT NULL DEFAULT (0),
	PushToken nvarchar(max) NULL,
	TwoFactorAuthEnabled bit NOT NULL DEFAULT (0),
	TimezoneID nvarchar(max) NULL,
	OutOfOffice bit NOT NULL DEFAULT (0),
	LastPasswordChange datetime NULL,
	LastLogoutDate datetime NULL,
	DateCreated datetime NULL DEFAULT (GETDATE()),
	Domain nvarchar(max) NULL,
	SendNewTicketTechEmail bit NULL DEFAULT (1),
	IsManager bit NOT NULL DEFAULT (0),
	IsDepartmentManager bit NOT NULL DEFAULT (0),
	AdSid nvarchar(max) NULL
)

CREATE TABLE IdeaComments (
	CommentID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Body nvarchar(max) NULL,
	CommentDate datetime NULL,
	ForTechsOnly bit NULL,
	IdeaID int NULL,
	UserID int NULL
)

CREATE TABLE Ideas (
	IdeaID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Body nvarchar(max) NULL,
	IdeaDate datetime NULL,
	InstanceID int NOT NULL DEFAULT (0),
	Status int NOT NULL DEFAULT (0),
	Subject nvarchar(max) NULL,
	UpvoteIpHashes nvarchar(max) NULL,
	Upvotes int NOT NULL DEFAULT (0),
	UpvoteUserIds nvarchar(max) NULL,
	UserID int NULL
)

CREATE TABLE IdeaSubscribers (
	IdeaID int NULL,
	UserID int NULL
)

CREATE TABLE IdeaTags (
	IdeaID int NULL,
	TagID int NULL
)

CREATE TABLE Instances (
	InstanceID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	BackupPath nvarchar(max) NULL,
	CustomDomain nvarchar(max) NULL,
	CustomerID int NULL,
	IsActive bit NOT NULL DEFAULT (0),
	ValidTill datetime NULL,
	WidgetInstalled bit NOT NULL DEFAULT (0),
	InstanceName nvarchar(max) NULL,
	IsTrial bit NOT NULL DEFAULT (1),
	MaxTechs int NOT NULL DEFAULT (0),
	IsPaidViaPO bit NOT NULL DEFAULT (0)
)

CREATE TABLE Integrations (
	InstanceID int NOT NULL DEFAULT (0),
	BitbucketEnabled bit NOT NULL DEFAULT (0),
	BitbucketUsername nvarchar(max) NULL,
	BitbucketPassword nvarchar(max) NULL,
	JiraEnabled bit NOT NULL DEFAULT (0),
	JiraUsername nvarchar(max) NULL,
	JiraPassword nvarchar(max) NULL,
	JiraUrl nvarchar(max) NULL,
	DropboxEnabled bit NOT NULL DEFAULT (0),
	SlackEnabled bit NOT NULL DEFAULT (0),
	SlackWebhookURL nvarchar(max) NULL,
	GitHubEnabled bit NOT NULL DEFAULT (0),
	GitHubUsername nvarchar(max) NULL,
	GitHubPassword nvarchar(max) NULL,
	GithubEnterpriseUrl nvarchar(max) NULL,
	GitHubToken nvarchar(max) NULL,
	UserLookupEnabled bit NOT NULL DEFAULT (0),
	UserLookupBasicAuthEnabled bit NOT NULL DEFAULT (0),
	UserLookupURL nvarchar(max) NULL,
	UserLookupUsername nvarchar(max) NULL,
	UserLookupPassword nvarchar(max) NULL,
	AsanaEnabled bit NOT NULL DEFAULT (0),
	AsanaAccessToken nvarchar(max) NULL,
	AsanaRefreshToken nvarchar(max) NULL,
	TrelloEnabled bit NOT NULL DEFAULT (0),
	VSOEnabled bit NOT NULL DEFAULT (0),
	VSOSelfHosted bit NOT NULL DEFAULT (0),
	VSOAccountName nvarchar(max) NULL,
	VSOUsername nvarchar(max) NULL,
	VSOToken nvarchar(max) NULL,
	VSOCollectionName nvarchar(max) NULL,
	HarvestEnabled bit NOT NULL DEFAULT (0),
	HarvestUsername nvarchar(max) NULL,
	HarvestPassword nvarchar(max) NULL,
	HarvestAccount nvarchar(max) NULL,
	ZapierEnabled bit NOT NULL DEFAULT (0),
	GoogleDriveEnabled bit NOT NULL DEFAULT (0),
	HighriseEnabled bit NOT NULL DEFAULT (0),
	HighriseUrl nvarchar(max) NULL,
	HighriseToken nvarchar(max) NULL,
	GitLabEnabled bit NOT NULL DEFAULT (0),
	GitLabToken nvarchar(max) NULL,
	GitLabBaseUrl nvarchar(max) NULL,
	SurveyMonkeyEnabled bit NOT NULL DEFAULT (0),
	SurveyMonkeyToken nvarchar(max) NULL,
	StripeEnabled bit NOT NULL DEFAULT (0),
	StripeToken nvarchar(max) NULL,
	BasecampEnabled bit NOT NULL DEFAULT (0),
	BasecampToken nvarchar(max) NULL,
	BasecampAccID nvarchar(max) NULL,
	MsTeamsEnabled bit NOT NULL DEFAULT (0),
	MsTeamsWebhookUrl nvarchar(max) NULL,
	OneDriveEnabled bit NOT NULL DEFAULT (0),
	BoxEnabled bit NOT NULL DEFAULT (0),
	TeamViewerEnabled bit NOT NULL DEFAULT (0),
	TeamViewerFieldID int NULL,
	ClickUpEnabled bit NOT NULL DEFAULT (0),
	ClieckUpToken nvarchar(max) NULL,
	WhatsAppEnabled bit NOT NULL DEFAULT (0),
	WhatsAppPhoneNumberId nvarchar(max) NULL,
	WhatsAppToken nvarchar(max) NULL,
	SnipeItEnabled bit NOT NULL DEFAULT (0),
	SnipeItUrl nvarchar(max) NULL,
	SnipeItToken nvarchar(max) NULL,
	GPTEnabled bit NOT NULL DEFAULT (0),
	GPTApiKey nvarchar(max) NULL,
	GPTIncludeKB bit NOT NULL DEFAULT (0),
	LansweeperEnabled bit NOT NULL DEFAULT (0),
	LansweeperToken nvarchar(max) NULL,
	LansweeperSiteId nvarchar(max) NULL
)

CREATE TABLE IntegrationTicketData (
	IssueID int NULL,
	AsanaTaskUrl nvarchar(max) NULL,
	BasecampTodoUrl nvarchar(max) NULL,
	BitbucketIssueUrl nvarchar(max) NULL,
	ClickUpTaskUrl nvarchar(max) NULL,
	GitHubIssueUrl nvarchar(max) NULL,
	GitLabIssueUrl nvarchar(max) NULL,
	HarvestProjectUrl nvarchar(max) NULL,
	JiraIssueUrl nvarchar(max) NULL,
	LansweeperIds nvarchar(max) NULL,
	SnipeItIds nvarchar(max) NULL,
	TrelloCardUrl nvarchar(max) NULL,
	VSOWorkItemUrl nvarchar(max) NULL
)

CREATE TABLE IssueEmailMessageID (
	IssueID int NULL,
	MessageID nvarchar(max) NULL
)

CREATE TABLE KBArticles (
	ArticleId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Subject nvarchar(max) NULL,
	Body nvarchar(max) NULL,
	ForTechsOnly bit NOT NULL DEFAULT (0),
	CategoryID int NOT NULL DEFAULT (0),
	DateCreated datetime NULL,
	LastUpdated datetime NULL,
	CreatedByUserID int NULL,
	LastUpdatedByUserID int NULL,
	InstanceID int NOT NULL DEFAULT (0),
	GPTIndexed bit NOT NULL DEFAULT (0),
	OrderByNumber int NULL
)

CREATE TABLE KBArticleSubscribers (
	ArticleID int NULL,
	UserID int NULL
)

CREATE TABLE KBArticleTags (
	ArticleID int NULL,
	TagID int NULL
)

CREATE TABLE KBSearchLog (
	SearchID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Date datetime NULL,
	InstanceID int NOT NULL DEFAULT (0),
	NumResults int NULL,
	NumSearches int NOT NULL DEFAULT (1),
	Query nvarchar(max) NULL
)

CREATE TABLE KBSubscribers (
	CategoryID int NULL,
	UserID int NULL
)

CREATE TABLE KBSuggestionsCache (
	ArticleID int NULL,
	IssueID int NULL
)

CREATE TABLE KBViewLog (
	ArticleID int NULL,
	Date datetime NULL,
	NumViews int NOT NULL DEFAULT (0)
)

CREATE TABLE MergedComments (
	CommentID int NULL,
	IssueMergedID int NULL
)

CREATE TABLE NonupdatedAutomationLog (
	IssueID int NULL,
	RuleID int NOT NULL DEFAULT (0)
)

CREATE TABLE OneTimeChecks (
	CheckID nvarchar(max) NULL
)

CREATE TABLE OverdueAutomationLog (
	IssueID int NULL,
	RuleID int NOT NULL DEFAULT (0)
)

CREATE TABLE OverdueLog (
	IssueID int NULL,
	TimesOverDue int NOT NULL DEFAULT (1)
)

CREATE TABLE PasswordPolicies (
	MinLength int NOT NULL DEFAULT (0),
	Numbers bit NOT NULL DEFAULT (0),
	Lowercase bit NOT NULL DEFAULT (0),
	Uppercase bit NOT NULL DEFAULT (0),
	SpecialChars bit NOT NULL DEFAULT (0),
	InstanceID int NOT NULL DEFAULT (0)
)

CREATE TABLE Priorities (
	PriorityID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	Name nvarchar(max) NULL
)

CREATE TABLE ReportSchedule (
	ReportID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT (0),
	LastSent datetime NULL,
	ReportModelXml nvarchar(max) NULL
)

CREATE TABLE SecondaryAssignees (
	IssueID int NULL,
	UserID int NULL
)

CREATE TABLE SecondaryEmails (
	UserID int NOT NULL,
	Email nvarchar(max) NULL
)

CREATE TABLE StatusCategories (
	CategoryID int NULL,
	StatusID int NULL
)

CREATE TABLE TicketTemplates (
	TemplateID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Body nvarchar(max) NULL,
	CategoryID int NULL,
	Subject nvarchar(max) NULL
)

CREATE TABLE UserAvatars (
	UserID int NOT NULL PRIMARY KEY,
	ImageData varbinary(max) NULL,
	ImageUrl nvarchar(max) NULL
)

CREATE TABLE UserSavedFilters (
	SavedFiltersJson nvarchar(max) NULL,
	UserID int NULL
)

CREATE TABLE YearInReviewReport (
	InstanceID int NOT NULL DEFAULT (0),
	Json nvarchar(max) NULL
)

CREATE TABLE ZapierSubscriptions (
	SubscriptionID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	EventID int NULL,
	InstanceID int NOT NULL DEFAULT (0),
	TargetURL nvarchar(max) NULL
)

GO
-- Working minutes from @start to @end: the minutes inside the daily work hours (@hourFrom to @hourTo, as HHMM; a shift may
-- cross midnight) of the shifts that begin Monday to Friday. Without work hours (NULL or equal) every minute counts.
CREATE FUNCTION dbo.GetWorkingMinutesDiff(@start datetime, @end datetime, @hourFrom int, @hourTo int)
RETURNS int
AS
BEGIN
	RETURN CASE
		WHEN @start IS NULL OR @end IS NULL THEN NULL
		WHEN @end <= @start THEN 0
		WHEN @hourFrom IS NULL OR @hourTo IS NULL OR @hourFrom = @hourTo THEN DATEDIFF(minute, @start, @end)
		ELSE (SELECT SUM(CASE WHEN ShiftEnd > ShiftStart THEN DATEDIFF(minute, ShiftStart, ShiftEnd) ELSE 0 END)
			FROM (SELECT CASE WHEN DayStart > @start THEN DayStart ELSE @start END AS ShiftStart,
					CASE WHEN DayEnd < @end THEN DayEnd ELSE @end END AS ShiftEnd
				FROM (SELECT DayStart, DATEADD(minute, (@hourTo / 100 * 60 + @hourTo % 100 - @hourFrom / 100 * 60 - @hourFrom % 100 + 1440) % 1440, DayStart) AS DayEnd
					FROM (SELECT DATEADD(minute, @hourFrom / 100 * 60 + @hourFrom % 100, DATEADD(day, value, CAST(CAST(@start AS date) AS datetime))) AS DayStart
						FROM GENERATE_SERIES(-1, DATEDIFF(day, @start, @end)) AS Days) AS Shifts
					WHERE DATEDIFF(day, '19000101', DayStart) % 7 < 5) AS WorkShifts) AS Worked)
	END
END
GO

-- Seed rows of a fresh install: the single instance (id 0, a trial until its record says otherwise), its settings,
-- notifications on, mailed through the SMTP stand-in of stubs/Mail/start-mail.sh from the help desk's own mailbox there,
-- the built-in statuses (Deleted -1, New 1, In progress 2, Closed 3) and priorities (Low -1, Normal 0, High 1, Critical 2),
-- one category and the administrator (password "admin", stored in the legacy MD5 form that the first login upgrades).
SET IDENTITY_INSERT Instances ON
INSERT INTO Instances (InstanceID, InstanceName, IsTrial, ValidTill, IsActive, MaxTechs) VALUES (0, N'helpdesk', 1, GETDATE(), 1, 5)
SET IDENTITY_INSERT Instances OFF

INSERT INTO hdSettings (InstanceID, EmailNotificationsEnabled, FromAddress, SMTPServer, SMTPPort, AutoLoginSharedSecret, FromName, Title, HeaderBGColor, MenuBarBGColor, MenuBarTextColor, HeaderTextColor, ActiveTabTextColor)
VALUES (0, 1, N'helpdesk@localhost', N'127.0.0.1', 2525, CONVERT(nvarchar(36), NEWID()), N'Support Team', N'Help Desk', N'34383E', N'4C5B6B', N'C7D4E2', N'FFFFFF', N'FFFFFF')

SET IDENTITY_INSERT hdStatus ON
INSERT INTO hdStatus (StatusID, InstanceID, Name, StopTimeSpent) VALUES (-1, 0, N'Deleted', 0), (1, 0, N'New', 0), (2, 0, N'In progress', 0), (3, 0, N'Closed', 1)
SET IDENTITY_INSERT hdStatus OFF

SET IDENTITY_INSERT Priorities ON
INSERT INTO Priorities (PriorityID, InstanceID, Name) VALUES (-1, 0, N'Low'), (0, 0, N'Normal'), (1, 0, N'High'), (2, 0, N'Critical')
SET IDENTITY_INSERT Priorities OFF

INSERT INTO hdCategories (InstanceID, Name) VALUES (0, N'General')

INSERT INTO hdUsers (InstanceID, UserName, Password, Email, FirstName, LastName, IsAdministrator, SendEmail)
VALUES (0, N'admin', '21232f297a57a5a743894a0e4a801fc3', N'admin@localhost', N'Admin', N'', 1, 1)

-- The one-time data migrations have nothing to migrate in a fresh database.
INSERT INTO OneTimeChecks (CheckID) VALUES (N'RefactorAccessTypes'), (N'ExtractCompaniesFromDomains'), (N'CopyCFOptionsToValues'), (N'DeleteScheduledOnceTickets')
