/*
 * Supplies MVC filters and a JSON converter for controllers. One authorize filter answers CORS
 * preflight OPTIONS requests before any login check, and a variant of it skips authorization for
 * actions marked AllowAnonymous. The rest are a no-cache filter, a binder for nullable dates, and
 * a converter that writes DateTime values shifted from a given time zone to UTC.
 * AuthorizeWithExceptionsAttribute builds on ApiCompatibleAuthorizeAttribute, so the preflight
 * handling applies to it too; the other types stand alone.
 */
using System;
using System.Web;
using System.Reflection;
using System.Web.Mvc;
using HelpDesk.BusinessLayer;
using HelpDesk.Admin.Controllers;
using Jitbit.Utils;

namespace HelpDesk.Controllers
{
	public class ApiCompatibleAuthorizeAttribute : AuthorizeAttribute
	{
		public override void OnAuthorization(AuthorizationContext filterContext)
		{
			// A preflight is answered here with the CORS headers and an empty result and never
			// reaches base authorization. Suppressing the forms redirect keeps the response from
			// being turned into a redirect to the login page.
			if (filterContext.HttpContext.Request.RequestType == "OPTIONS")
			{
				AddAccessControlHeaders(filterContext.HttpContext);
				filterContext.Result = new EmptyResult();
				filterContext.HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
				return;
			}

			base.OnAuthorization(filterContext);
		}

		public static void AddAccessControlHeaders(HttpContextBase httpContext)
		{
			// Returns early when the header is already "*", so the response never carries the CORS
			// headers twice.
			if(httpContext.Response.Headers["Access-Control-Allow-Origin"] == "*")
			{
				//already added by web.config!
				return;
			}

			httpContext.Response.AddHeader("Access-Control-Allow-Origin", "*");
			httpContext.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
			httpContext.Response.AddHeader("Access-Control-Allow-Headers", "accept, authorization, content-type");
			httpContext.Response.AddHeader("Access-Control-Allow-Credentials", "true");
		}
	}

	public class AuthorizeWithExceptionsAttribute : ApiCompatibleAuthorizeAttribute
	{
		public override void OnAuthorization(AuthorizationContext filterContext)
		{
			// Checks the action, and with inherit set its overridden bases, for the marker
			// attribute below. When it is present no authorization runs at all, including the
			// OPTIONS handling.
			if (!filterContext.ActionDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true))
				base.OnAuthorization(filterContext);
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public class AllowAnonymousAttribute : Attribute
	{ }

	/*
	*  http://stackoverflow.com/questions/10772722/locks-and-performance-on-high-traffic-asp-net-mvc-applications
	*/
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public sealed class NoCacheAttribute : ActionFilterAttribute
	{
		/// <summary>
		/// Runs before the result writes its body. It sets an expiry already in the past, no-cache,
		/// no-store and revalidation for all caches, so neither browsers nor proxies reuse the
		/// response.
		/// </summary>
		public override void OnResultExecuting(ResultExecutingContext filterContext)
		{
			filterContext.HttpContext.Response.Cache.SetExpires(DateTime.UtcNow.AddDays(-1));
			filterContext.HttpContext.Response.Cache.SetValidUntilExpires(false);
			filterContext.HttpContext.Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
			filterContext.HttpContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			filterContext.HttpContext.Response.Cache.SetNoStore();
			base.OnResultExecuting(filterContext);
		}
	}

	/*
	*  http://stackoverflow.com/a/4759467
	*/
	public class NullableDateTimeBinder : IModelBinder
	{
		public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
		{
			ValueProviderResult valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);

			try
			{
				// A missing value binds to null. A value that fails to convert with the current
				// culture falls through to the retry below, which uses the result's own culture.
				return valueResult == null
						? null
						: valueResult.ConvertTo(typeof(DateTime), System.Globalization.CultureInfo.CurrentCulture);
			}
			catch
			{}

			return valueResult.ConvertTo(typeof(DateTime));
		}
	}

	//http://stackoverflow.com/a/26193384
	public class UtcDateTimeConvertor : Newtonsoft.Json.Converters.DateTimeConverterBase
	{
		private TimeZoneInfo _timezone;

		public UtcDateTimeConvertor(TimeZoneInfo timezone)
		{
			this._timezone = timezone;
		}

		public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			var date = (DateTime)value;

			// DateTime.MinValue is written as JSON null, so an unset date shows as empty instead
			// of year 1.
			if(date == DateTime.MinValue)
			{
				writer.WriteNull();
				return;
			}

			// The value is read as local time in _timezone. ConvertTimeToUtc rejects times that do
			// not exist there, so invalid and ambiguous times are written unchanged. Example: in a
			// fixed UTC+2 zone, 10:00 is written as 08:00 UTC.
			if(_timezone.IsInvalidTime(date) || _timezone.IsAmbiguousTime(date))
			{
				writer.WriteValue(date);
			}
			else
			{
				writer.WriteValue(TimeZoneInfo.ConvertTimeToUtc((DateTime)value, _timezone));
			}
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return typeof(DateTime) == objectType || typeof(DateTime?) == objectType;
		}
	}
}
