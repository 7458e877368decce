/*
 * Sets up the web application: the constructor publishes configuration statically,
 * ConfigureServices registers authentication, sessions, MVC binding, SignalR and CORS, and
 * Configure builds the request pipeline in a fixed order. The pipeline runs forwarded headers,
 * path base, a catch-all middleware for HTTPS redirects, ACME challenges and error pages, then
 * static files, legacy URL redirects, routing, auth, session, user and culture middleware, a
 * keep-alive starter and the endpoints. After startup, a one-shot 90-second delay registers the
 * recurring background jobs. IsNumericConstraint, RedirectOldUrls and CultureMiddleware are the
 * routing rule, rewrite rule and per-request culture step used by that pipeline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HelpDesk.BusinessLayer;
using HelpDesk.Controllers;
using Jitbit.Utils;
using static Jitbit.Utils.WAF;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;

// ReSharper disable IncompleteCapture

namespace HelpDesk
{
	public class Startup
	{

		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
			// Static copy so code without access to this instance, such as the background jobs and
			// the exception middleware, reads the same settings.
			StaticConfiguration = configuration;

			// Raises the number of patterns that the static Regex methods keep compiled in cache.
			Regex.CacheSize = 30;

			// Outbound connections that go through ServicePointManager accept a server certificate
			// only when no SSL policy error was reported.
			ServicePointManager.ServerCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None;
		}

		public IConfiguration Configuration { get; }
		public static IConfiguration StaticConfiguration { get; set; }

		public static string WebRootPath { get; private set; }

		/// <summary>
		/// Captured once when the type initializes, so elapsed time is measured from roughly
		/// process start.
		/// </summary>
		private static readonly long _appStartupTicks = Environment.TickCount64;
		/// <summary>
		/// TickCount64 counts milliseconds, so 150000 ms elapsed gives 150000 / 60000 = 2 whole
		/// minutes.
		/// </summary>
		public static long MinutesSinceAppStart => (Environment.TickCount64 - _appStartupTicks) / 60000;

		public static bool IsAppStartingOrShuttingDown()
		{
			// True during the first three whole minutes (0, 1 or 2) after start, or once the
			// background service reports shutdown.
			return MinutesSinceAppStart < 3L || BackgroundLauncherService.IsAppShuttingDown;
		}

		// This method gets called by the runtime. Use this method to add services to the container.
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSession(options =>
			{
				// A session expires after 10 minutes without a request.
				options.IdleTimeout = TimeSpan.FromMinutes(10);
				options.Cookie.HttpOnly = true;
				options.Cookie.IsEssential = true;
				options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
			});

			services.AddHsts(options =>
			{
				options.IncludeSubDomains = true;
				// Applies only where UseHsts runs, which Configure limits to multi-instance mode.
				options.MaxAge = TimeSpan.FromDays(200);
			});

			services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

			services.AddScoped<HdSettingsService>();

			services.AddHostedService<BackgroundLauncherService>();

			//not necessary for our app since we have auth cookie. See https://docs.microsoft.com/en-us/aspnet/core/security/data-protection/using-data-protection?view=aspnetcore-3.1&tabs=aspnetcore2x
			//but it helps in docker: see  "You can use the SetApplicationName API with Docker containers, for example"
			services.AddDataProtection()
				.SetApplicationName("Jitbit Helpdesk");

			// With Windows auth no cookie scheme or cookie policy is registered; every other
			// value, including a missing key, selects cookie auth.
			if (Configuration["Auth"] == "Windows")
				services.AddAuthentication("Windows");
			else
			{
				services.Configure<CookiePolicyOptions>(options =>
				{
					// SameSite None lets the auth cookie travel on cross-site requests.
					options.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.None;
					options.Secure = CookieSecurePolicy.SameAsRequest;
				});

				services.AddAuthentication("Cookies")
					.AddCookie(options =>
					{
						options.LoginPath = "/User/Login";
						options.Cookie.IsEssential = true;
						options.Cookie.Name = "JitbitAuthCore";
						options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
						// Each request past the halfway point of the cookie lifetime reissues it,
						// so active users stay signed in.
						options.SlidingExpiration = true;
						// Without this the cookie path defaults to the request's path base; "/"
						// lets one cookie cover every path base on the host.
						if (Jitbit.Utils.Instance.IsMultiInstanceApp)
							options.Cookie.Path = "/";
					});
			}

			services.Configure<FormOptions>(options =>
			{
				// Reading a posted form with more value entries than this fails; the default limit
				// is 1024.
				options.ValueCountLimit = 16384;
			});

			services.AddControllersWithViews(option =>
			{
				// Inserting at index 0 gives this provider precedence over the built-in DateTime
				// binding.
				option.ModelBinderProviders.Insert(0, new DateTimeBinderProvider());

				// The complex object provider is fetched before the insert below, so the settings
				// binder can hand work back to the standard binder.
				var complexTypeModelBinderProvider = (ComplexObjectModelBinderProvider)option.ModelBinderProviders.Last(p => p is ComplexObjectModelBinderProvider);
				option.ModelBinderProviders.Insert(0, new SettingsBinderProvider(complexTypeModelBinderProvider));

				option.ModelMetadataDetailsProviders.Add(new SettingsBinderEmptyStringProvider());

				// Removing this factory stops jQuery-style bracket keys from being translated, so
				// form keys are read as posted.
				option.ValueProviderFactories.RemoveType<Microsoft.AspNetCore.Mvc.ModelBinding.JQueryFormValueProviderFactory>();

				//WAF
				option.Filters.Add(typeof(ResultFilter));
			}).AddJsonOptions(option =>
			{
				// A null policy keeps C# property names as they are (PascalCase) in JSON, matching
				// the SignalR setting below.
				option.JsonSerializerOptions.PropertyNamingPolicy = null;
			});

			services.AddSignalR().AddJsonProtocol(options =>
			{
				//default is true, we want false
				options.PayloadSerializerOptions.PropertyNamingPolicy = null;
			});

			services.AddSingleton<IUserIdProvider, NameUserIdProvider>();

			services.AddAntiforgery(o =>
			{
				// Antiforgery would otherwise add an X-Frame-Options header, which would block the
				// pages from being framed.
				o.SuppressXFrameOptionsHeader = true;
				o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
			});

			// This policy is attached only to the SignalR hub endpoint below; UseCors has no
			// default policy.
			services.AddCors(o => o.AddPolicy("MyPolicy", builder =>
			{
				builder.AllowAnyOrigin()
					.AllowAnyMethod()
					.AllowAnyHeader();
			}));

			services.AddSingleton<StaticCacheBuster>();
		}

		// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
		public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
		{
			// Runs first so the scheme and remote IP that later steps check come from
			// X-Forwarded-Proto and X-Forwarded-For; an invalid ProxyIP value makes
			// IPAddress.Parse throw at startup.
			var forwardOptions = new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto };
			if (!string.IsNullOrEmpty(Configuration["ProxyIP"]))
				forwardOptions.KnownProxies.Add(IPAddress.Parse(Configuration["ProxyIP"]));
			app.UseForwardedHeaders(forwardOptions);

			// When set, this prefix is moved from Path into PathBase, and redirects below rebuild
			// URLs with it.
			var domainName = Environment.GetEnvironmentVariable("HELPDESK_BASE_PATH");
			if (!string.IsNullOrEmpty(domainName))
				app.UsePathBase(domainName);

			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
			}
			else
			{
				app.UseExceptionHandler("/Error");
				// Registered after UseExceptionHandler, so it wraps everything downstream, and an
				// exception it rethrows still reaches the /Error handler.
				app.Use(async (context, next) =>
				{
					try
					{
						if (context.Request.Scheme != "https" && Jitbit.Utils.Instance.IsMultiInstanceApp)
						{
							// The HTTPS redirect is skipped for the CDN host, for requests from
							// the internal subnet and for ACME challenge paths, so those keep
							// working over plain HTTP.
							if (
								!context.Request.Host.Value.Contains("cdn.jitbit.com")
								&& !WebHelpers.IsInSubnet(context.Connection.RemoteIpAddress, "172.30.0.0/16") //don't redirect from appserver (health check) requests
								&& !context.Request.Path.Value.Contains("acme-challenge") //don't redirect from let's encrypt (new multitenant servers) requests
							){
								context.Response.Redirect(UriHelper.BuildAbsolute("https", context.Request.Host, context.Request.PathBase, context.Request.Path, context.Request.QueryString));
								return;
							}
						}

						//LetsEncrypt
						if (context.Request.Path.Value.Contains(".well-known/acme-challenge/"))
						{
							var url = context.Request.GetDisplayUrl();
							var token = StaticConfiguration["CertbotToken"];
							if (!string.IsNullOrEmpty(token))
							{
								// Answers with the last path segment, a dot and the configured
								// token; for example a request ending in /acme-challenge/abc
								// returns "abc.<token>". With no token configured, the request
								// falls through to the static file handler for .well-known.
								await context.Response.WriteAsync(string.Concat(url.AsSpan(url.LastIndexOf('/') + 1), ".", token));
								return;
							}
						}

						await next.Invoke(context);

						// The error view is written only if nothing has been sent yet, since
						// headers can't change once the response has started.
						if(context.Response.StatusCode == 404 && !context.Response.HasStarted)
							await context.WriteViewAsync("Error", new Dictionary<string, object>{{"Message", "Page not found"}});
					}
					catch (Jitbit.Utils.InstanceNotFoundException e) //dedicated handling for multiple instances all on the same IIS site
					{
						if(e.RedirectToJitbitCom)
							context.Response.Redirect("https://www.jitbit.com/helpdesk-closed/", permanent: true);
						else
							await context.WriteViewAsync("Error", new Dictionary<string, object>{{"Message", e.Message}});
					}
					catch (Jitbit.Utils.UIFriendlyException e)
					{
						await context.WriteViewAsync("Error", new Dictionary<string, object> {{"Message", e.Message}, {"AdditionalText", e.AdditionalText}});
					}
					catch (Microsoft.AspNetCore.Connections.ConnectionResetException) //happens with logout for some reason, ignore
					{ }
					catch (Microsoft.AspNetCore.Http.BadHttpRequestException) //invalid request, garbage given by bot/exploit. Ignore.
					{ }
					catch (Exception e)
					{
						if (OperatingSystem.IsLinux())
							ExceptionHandler.LogException(e); //our app doesn't use try/catch, put everying in our logs

						ExceptionHandler.SendErrorReport("GlobalErr"
															+ "\n\nURL:" + context.Request.GetDisplayUrl()
															+ "\n\nIP:" + WebHelpers.GetUserIpAddress(context.Request!), e);
						// Rethrowing after the report lets the outer exception handler render the
						// error page.
						throw;
					}
				});
			}

			//initialize our global http context wrapper - that is used by non-web code that needs http request/context
			HttpContextHelper.Configure(app.ApplicationServices.GetRequiredService<IHttpContextAccessor>());

			WebRootPath = env.WebRootPath;

			// The hub type must match the one mapped at /hdHub in UseEndpoints, so both places
			// make the same Windows auth check.
			if (ADUtils.IsWindowsAuthentication())
				HelpdeskSignalrHub.InitHubContext(app.ApplicationServices.GetRequiredService<IHubContext<WinSignalrHub>>());
			else
				HelpdeskSignalrHub.InitHubContext(app.ApplicationServices.GetRequiredService<IHubContext<FormsSignalrHub>>());

			if (Jitbit.Utils.Instance.IsMultiInstanceApp)
				app.UseHsts();

			app.UseMiddleware<Jitbit.Utils.WAF.Middleware>();

			// Challenge files have no extension, so ServeUnknownFileTypes is needed to serve them;
			// they go out as JSON.
			app.UseStaticFiles(new StaticFileOptions //serving LetsEncrypt on-the-fly challenges. A bit hacky, but better than writing to a disk :)
			{
				FileProvider = new PhysicalFileProvider(Path.Combine(env.WebRootPath, ".well-known")),
				RequestPath = "/.well-known",
				// Without setting this when Windows will map the file extension it will be wrong: https://stackoverflow.com/a/70103631
				DefaultContentType = "application/json",
				ServeUnknownFileTypes = true
			});

			app.UseStaticFiles();
			// Only .js is mapped here, and unknown types are not served by default, so Razor views
			// and other files under Views stay unreachable.
			app.UseStaticFiles(new StaticFileOptions
			{
				FileProvider = new PhysicalFileProvider(Path.Combine(env.ContentRootPath, "Views")),
				RequestPath = $"/Views",
				ContentTypeProvider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider(
					new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
						{ ".js", "application/javascript" }
					})
			});

			var options = new RewriteOptions();
			options.Add(new RedirectOldUrls());

			// Runs before routing, so the slash cleanup and 301 redirects take effect before any
			// endpoint is chosen.
			app.UseRewriter(options);
			app.UseRouting();
			app.UseAuthentication();
			app.UseAuthorization();
			app.UseCors();
			app.UseSession();  //.net6: must be after cors?
			app.UseMiddleware<HDUserMiddleware>();
			app.UseMiddleware<CultureMiddleware>();


			// In single-instance mode, the first request supplies the public application URL that
			// the keep-alive pinger needs; once IsKeepingAlive is set, the later requests skip
			// this.
			app.Use((context, next) =>
			{
				if (!Jitbit.Utils.Instance.IsMultiInstanceApp
						&& !KeepAlive.IsKeepingAlive
					)
				{
					KeepAlive.Start(context.Request.GetApplicationURL() + "api/ping");
					VariousUtils.GetApplicationURL(Jitbit.Utils.Instance.CurrentInstanceID);
				}

				return next.Invoke(context);
			});


			app.UseEndpoints(endpoints =>
			{
				// Declared before the default route, so "Ticket/123" reaches ViewTicket, while
				// "Ticket/New" fails the numeric constraint and falls through to the default route
				// as controller Ticket, action New.
				endpoints.MapControllerRoute(
					name: "ViewTicket",
					pattern: "Ticket/{ticketId}",
					defaults: new {controller = "Ticket", action = "ViewTicket"},
					constraints: new {ticketId = new IsNumericConstraint()});

				endpoints.MapControllerRoute(
					name: "default",
					pattern: "{controller=Tickets}/{action=Index}/{id?}");

				if (ADUtils.IsWindowsAuthentication())
				{
					endpoints.MapHub<WinSignalrHub>("/hdHub").RequireCors("MyPolicy");
				}
				else
				{
					endpoints.MapHub<FormsSignalrHub>("/hdHub").RequireCors("MyPolicy");
				}
			});


			ExceptionHandler.LogDebugInfo("HelpDesk app started");

			// Runs once, 90 seconds after startup; if any step throws, the jobs after it are not
			// registered and the error is logged and reported.
			Task.Delay(90*1000).ContinueWith(task =>
			{
				try
				{
					OneTimeChecks.Go();

					// Returning here after the one-time checks also skips KBUtils.PurgeLogs at the
					// end.
					if (Configuration["DisableAllJobs"] == "true")
						return;

					if (StaticConfiguration["DisableMailChecker"] != "true")
					{
						// The value is in seconds; when it is missing or not a number, the default
						// is 3 in multi-instance mode and 15 otherwise.
						if (!int.TryParse(StaticConfiguration["mailCheckerInterval"], out var mailCheckerInterval))
							mailCheckerInterval = Jitbit.Utils.Instance.IsMultiInstanceApp ? 3 : 15;

						PeriodicTask.Run("CheckEmails", MailChecker.Run, TimeSpan.FromSeconds(mailCheckerInterval));
					}

					PeriodicTask.Run("TicketAutoCloser", t =>
					{
						// Scheduled hourly, but the work is done only on runs that fall in the
						// 04:00 hour of server local time, so tickets are closed at most about
						// once a day.
						return DateTime.Now.Hour == 4
								? TicketAutoCloser.FindAndCloseTickets(t)
								: Task.CompletedTask;
					}, TimeSpan.FromHours(1));

					PeriodicTask.Run("TicketAutoDeleter", t =>
					{
						return DateTime.Now.Hour == 5
								? TicketAutoCloser.DeleteClosedTickets(t)
								: Task.CompletedTask;
					}, TimeSpan.FromHours(1));

					PeriodicTask.Run("AutomationJob", AutomationJob.Run, TimeSpan.FromMinutes(30), true, TimeSpan.FromMinutes(10));
					PeriodicTask.Run("TicketScheduler", TicketScheduler.CreateScheduledTicketsAsync, TimeSpan.FromMinutes(30), true, TimeSpan.FromMinutes(15));
					PeriodicTask.Run("ReportScheduler", ReportScheduler.OnTimer, TimeSpan.FromHours(12), true, TimeSpan.FromMinutes(15));

					PeriodicTask.Run("Deleted tickets purging", t =>
					{
						// Of the 6-hourly runs, only those before 10:00 local time purge.
						return DateTime.Now.Hour < 10
								? PurgeDeletedTicketsJob.PurgeDeletedTickets(t)
								: Task.CompletedTask;
					}, TimeSpan.FromHours(6));

					PeriodicTask.Run("Pertech calculation", PerTechPricingCalculationJob.Start, TimeSpan.FromMinutes(30), true, TimeSpan.FromMinutes(5));
					PeriodicTask.Run("Purge event log", t =>
					{
						if (DateTime.Now.Hour < 10)
							AuditLog.PurgeLog();
						return Task.CompletedTask;
					}, TimeSpan.FromHours(6), true, TimeSpan.FromMinutes(8));

					PeriodicTask.Run("Purge unused tags", t => TagUtils.DeleteUnusedTags(), TimeSpan.FromMinutes(20), true, TimeSpan.FromMinutes(10));

					if (Jitbit.Utils.Instance.IsMultiInstanceApp)
					{
						PeriodicTask.Run("KB AI Reindex", async t => await AIUtils.KBGPTReindexJob(t), TimeSpan.FromMinutes(15), true, TimeSpan.FromMinutes(5));
						PeriodicTask.Run("Email pinger", SendMail.PingEmailJob, TimeSpan.FromMinutes(5), initialDelay: TimeSpan.FromMinutes(5));

						PeriodicTask.Run("Purge S3", Attachments.PurgeS3DeletedInstancesJob, TimeSpan.FromHours(2));
					}

					KBUtils.PurgeLogs();
				}
				catch (Exception e)
				{
					ExceptionHandler.LogException(e);
					ExceptionHandler.SendErrorReport(e);
				}
			});

			// Unless DisableWeakCiphers is "true", outbound connections may use TLS 1.0, 1.1 or
			// 1.2; with it, only TLS 1.2.
			if (StaticConfiguration["DisableWeakCiphers"] != "true")
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			else
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

		}
	}


	/// <summary>
	/// Used on the ViewTicket route so that only numeric ticket ids match it.
	/// </summary>
	public class IsNumericConstraint : Microsoft.AspNetCore.Routing.IRouteConstraint
	{
		public bool Match(HttpContext httpContext, Microsoft.AspNetCore.Routing.IRouter route, string parameterName, Microsoft.AspNetCore.Routing.RouteValueDictionary values, Microsoft.AspNetCore.Routing.RouteDirection routeDirection)
		{
			// A missing parameter is a non-match; the value is formatted with the invariant
			// culture before the numeric check.
			if (!values.TryGetValue(parameterName, out var inputValue))
				return false;

			return StringUtils.IsNumeric(Convert.ToString(inputValue, System.Globalization.CultureInfo.InvariantCulture));
		}
	}


	//these are here, because we can't rewrite querystring
	public class RedirectOldUrls : IRule
	{
		/// <summary>
		/// Returns without setting a result when nothing matches, so the request carries on.
		/// </summary>
		public void ApplyRule(RewriteContext context)
		{
			// The 301 status and EndResponse stop the pipeline here, so the browser follows the
			// Location header.
			void MakeRedirect(string path)
			{
				context.HttpContext.Response.StatusCode = 301;
				context.Result = RuleResult.EndResponse;
				context.HttpContext.Response.Headers[HeaderNames.Location] = path;
			}

			var request = context.HttpContext.Request;

			//fix redundant slashes
			if ((request.Path.Value ?? "").Contains("//"))
				request.Path = request.Path.Value!.Replace("//", "/");

			var requestPath = request.Path.Value!;

			if (requestPath.Contains(".aspx"))
			{
				if (requestPath.Contains("AutoLogin.aspx"))
				{
					MakeRedirect(request.PathBase + "/User/AutoLogin" + request.QueryString.ToString());
					return;
				}
				// Matching "efault.aspx" catches both "Default.aspx" and "default.aspx", since
				// Contains is case-sensitive.
				if (requestPath.Contains("efault.aspx"))
				{
					MakeRedirect(request.PathBase + "/Tickets");
					return;
				}
			}

			// This check is outside the .aspx block; if FileID is missing, the redirect ends in
			// "/File/Get/" with no id.
			if (requestPath.Contains("GetAttachment.ashx"))
				MakeRedirect(request.PathBase + "/File/Get/" + request.Query["FileID"]);
		}
	}

	/// <summary>
	/// Conventional middleware is built once, so the scoped settings service comes in as an
	/// InvokeAsync parameter instead of through the constructor.
	/// </summary>
	public class CultureMiddleware
	{
		private readonly RequestDelegate _next;

		public CultureMiddleware(RequestDelegate next)
		{
			_next = next;
		}

		public Task InvokeAsync(HttpContext httpContext, HdSettingsService hdService)
		{
			// Hub requests keep the thread culture; every other request gets a specific culture
			// built from the user's language, so a neutral code such as "de" becomes "de-DE".
			if (httpContext.Request.Path.Value?.Contains("/hdHub") != true)
				Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(UserUtils.GetCurrentUserLanguage(hdService.HdSettings));

			return _next(httpContext);
		}
	}
}
