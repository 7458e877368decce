/*
 * Lets Razor views read help desk settings and the current instance directly. Every property
 * forwards to one HdSettingsService taken from the request's services.
 */
using HelpDesk.Controllers;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.DependencyInjection;

namespace HelpDesk.BusinessLayer
{
	//Razor view wrappers, so you don't have to do service.HdSettings.blah in all views
	public abstract class BaseViewPage<TModel> : RazorPage<TModel>, IHdView
	{
		#region property wrappers
		HdSettingsService _service;
		private HdSettingsService GetService()
		{
			// The service is resolved on first access and cached, so later reads in the same page
			// reuse one instance. GetRequiredService throws if none is registered.
			if (_service == null)
				_service = ServiceProviderServiceExtensions.GetRequiredService<HdSettingsService>(this.Context.RequestServices);

			return _service;
		}

		public Settings.InstanceSettings HdSettings => GetService().HdSettings;
		public int CurrentInstanceID => GetService().CurrentInstanceID;
		public string CurrentInstanceName => GetService().CurrentInstanceName;
		public HdSettingsService HdService => GetService();



		#endregion
	}
}
