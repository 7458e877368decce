using System;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin;
using Owin;
using Jitbit.Utils;
using System.Collections.Generic;
[assembly: OwinStartup(typeof(HelpDesk.BusinessLayer.Startup))] //to enable SignalR Chat in helpdesk
namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// OWIN locates this class through the OwinStartup attribute and calls Configuration at
	/// startup.
	/// </summary>
	public class Startup
	{
		public void Configuration(IAppBuilder app)
		{
			// Any connection or hub wire up and configuration should go here
			GlobalHost.HubPipeline.AddModule(new SignalrErrorHandlingPipelineModule()); //Hook the exceptions from SignalR
			// JSONP allows hub clients from other domains that cannot use CORS.
			app.MapSignalR(new HubConfiguration { EnableJSONP = true }); //to enable SignalR Chat in helpdesk
			// Hub discovery is limited to the executing assembly, so hubs in other loaded
			// assemblies are not found.
			GlobalHost.DependencyResolver.Register(
				typeof(IAssemblyLocator),
				() => new MyAssemblyLocator()
			);
		}
	}

	public class SignalrErrorHandlingPipelineModule : HubPipelineModule
	{
		protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
		{
			string msg = "Signalr Exception " + exceptionContext.Error.ToString();
			// The inner exception is appended so the wrapped cause appears in the same report.
			if (exceptionContext.Error.InnerException != null) msg += "=> Inner Exception " + exceptionContext.Error.InnerException.ToString();
			ExceptionHandler.SendErrorReport(msg);
			// SignalR's default error handling still runs after reporting.
			base.OnIncomingError(exceptionContext, invokerContext); //pass it on
		}
	}

	class MyAssemblyLocator : IAssemblyLocator
	{
		public IList<Assembly> GetAssemblies()
		{
			return new List<Assembly>(new[] { Assembly.GetExecutingAssembly() });
		}
	}
}
