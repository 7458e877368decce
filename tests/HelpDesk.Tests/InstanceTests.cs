using Jitbit.Utils;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The instance record, against the database stand-in that .ci/run starts (a fresh install).
	/// </summary>
	public class InstanceTests
	{
		public InstanceTests()
		{
			Startup.StaticConfiguration ??= new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
		}

		[Fact]
		public void FreshInstallIsASingleInstanceTrialInItsValidityPeriod()
		{
			Assert.False(Instance.IsMultiInstanceApp);
			Assert.True(Instance.IsTrial(0));
			Assert.False(Instance.IsInstanceExpired(0));
		}
	}
}
