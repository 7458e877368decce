using Jitbit.Utils;
using Nager.Date;
using Xunit;

namespace HelpDesk.Tests
{
	public class PublicHolidayTests
	{
		[Fact]
		public void NationwideHolidaysOfTheCountryCount()
		{
			Assert.True(DateTimeUtils.IsPublicHoliday(new DateTime(2026, 4, 6, 15, 30, 0), CountryCode.DE)); // Easter Monday
			Assert.False(DateTimeUtils.IsPublicHoliday(new DateTime(2026, 10, 31), CountryCode.DE)); // regional only
			Assert.True(DateTimeUtils.IsPublicHoliday(new DateTime(2026, 11, 26), CountryCode.US)); // Thanksgiving
			Assert.False(DateTimeUtils.IsPublicHoliday(new DateTime(2026, 11, 26), null));
		}
	}
}
