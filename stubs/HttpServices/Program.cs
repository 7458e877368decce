// Stand-in for the outside HTTP services whose address the help desk reads from a setting: one web server on 127.0.0.1,
// each service in a file of its own that maps its calls under its own path (UserLookup.cs: /userlookup, Jira.cs: /jira...).
// Port: the first argument, or the environment HTTPSERVICES_PORT (14380).
using HttpServices;

var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("HTTPSERVICES_PORT") ?? "14380";
var app = WebApplication.CreateBuilder().Build();

UserLookup.Map(app);
Jira.Map(app);
GitLab.Map(app);
SnipeIt.Map(app);
Highrise.Map(app);
DevOps.Map(app);
Webhooks.Map(app);

app.Run("http://127.0.0.1:" + port);
