using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;

namespace HelpDesk.Controllers
{
	//fix the DateTime binder to support both dd/mm/yyyy and mm/dd/yyyy correctly, in ambiguous cases
	//stupid microsoft ignores the dd/mm/yyyy format in culture
	public class DateTimeBinder : IModelBinder
	{
		public Task BindModelAsync(ModelBindingContext bindingContext)
		{
			// Check for a request for a DateTime binding should only be sent to this binder
			if (bindingContext.ModelType != typeof(DateTime) && bindingContext.ModelType != typeof(DateTime?)) // We can handle nullable type together with DateTime
				return Task.CompletedTask;

			var modelName = bindingContext.ModelName;

			// Try to fetch the value of the argument by name
			ValueProviderResult val = bindingContext.ValueProvider.GetValue(modelName);

			// Returning without a result leaves the value unbound and lets other binders proceed.
			if (val == ValueProviderResult.None)
				return Task.CompletedTask;

			bindingContext.ModelState.SetModelValue(modelName, val);

			string dateTimeStr = val.FirstValue;
			if (String.IsNullOrEmpty(dateTimeStr))
				return Task.CompletedTask;

			// Current culture is tried first, so an ambiguous "03/04/2024" is read by the user's
			// day/month order; invariant culture is the fallback.
			DateTime? dateTime = null; //local var!

			// The dateTimeStr contains the value passed in from the request; you should validate this before use
			try
			{
				// Parse model as DateTime
				dateTime = DateTime.Parse(dateTimeStr, CultureInfo.CurrentCulture);
			}
			catch
			{
				//try the invariant (mm/dd) culture as the opposite of dd/mm
				try { dateTime = DateTime.Parse(dateTimeStr, CultureInfo.InvariantCulture); } catch { }
			}

			// Unparseable input still reports success with a null value, so a non-nullable
			// DateTime gets no model error from this binder.
			bindingContext.Result = ModelBindingResult.Success(dateTime);

			return Task.CompletedTask;
		}

	}

	public class DateTimeBinderProvider : IModelBinderProvider
	{
		public IModelBinder GetBinder(ModelBinderProviderContext context)
		{
			ArgumentNullException.ThrowIfNull(context);

			// Only DateTime and DateTime? get this binder; null lets other providers handle other
			// types.
			if (context.Metadata.ModelType == typeof(DateTime) || context.Metadata.ModelType == typeof(DateTime?))
				return new BinderTypeModelBinder(typeof(DateTimeBinder));

			return null;
		}
	}
}
