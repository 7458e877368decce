/*
 * Binds one query value with DateTimeBinder under a chosen current culture and returns the model,
 * restoring the culture afterwards. The value provider itself is invariant, so differences between
 * cultures come from the binder.
 */
using System.Globalization;
using HelpDesk.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace HelpDesk.Tests
{
	public class DateTimeBinderTests
	{
		private static object Bind(string value, string culture, Type type)
		{
			var old = CultureInfo.CurrentCulture;
			// Changed only for this call; the finally block puts the old culture back even when an
			// assertion throws.
			CultureInfo.CurrentCulture = new CultureInfo(culture);
			try
			{
				var ctx = new DefaultModelBindingContext
				{
					ModelName = "date",
					ModelMetadata = new EmptyModelMetadataProvider().GetMetadataForType(type),
					ModelState = new ModelStateDictionary(),
					ValueProvider = new QueryStringValueProvider(BindingSource.Query,
						new Microsoft.AspNetCore.Http.QueryCollection(new Dictionary<string, StringValues> { ["date"] = value }),
						CultureInfo.InvariantCulture)
				};
				new DateTimeBinder().BindModelAsync(ctx).Wait();
				Assert.True(ctx.Result.IsModelSet);
				return ctx.Result.Model;
			}
			finally { CultureInfo.CurrentCulture = old; }
		}

		[Fact]
		public void AmbiguousDateIsReadInTheUsersDayMonthOrder()
		{
			// "03/04/2024" is read as 3 April under en-GB and as 4 March under en-US.
			Assert.Equal(new DateTime(2024, 4, 3), Bind("03/04/2024", "en-GB", typeof(DateTime)));
			Assert.Equal(new DateTime(2024, 3, 4), Bind("03/04/2024", "en-US", typeof(DateTime?)));
		}

		[Fact]
		public void MonthFirstDateFallsBackToInvariantCulture()
		{
			// There is no 25th month, so under en-GB the value falls back to month-first and reads
			// as 25 December.
			Assert.Equal(new DateTime(2024, 12, 25), Bind("12/25/2024", "en-GB", typeof(DateTime)));
		}

		[Fact]
		public void UnparseableDateBindsNull()
		{
			Assert.Null(Bind("not a date", "en-US", typeof(DateTime?)));
		}
	}
}
