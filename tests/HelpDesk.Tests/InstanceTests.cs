using Jitbit.Utils;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// The instance record and mail routing, against the database stand-in that .ci/run starts (a fresh install).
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

		[Fact]
		public void MailToAPlusAddressGoesToThatCategory()
		{
			var msg = new MimeMessage();
			msg.To.Add(MailboxAddress.Parse("support+7@helpdesk.example.com"));
			Assert.Equal(0, Instance.GetInstanceIdFromEmail(msg, out var categoryId, out var to));
			Assert.Equal(7, categoryId);
			Assert.Equal("support@helpdesk.example.com", to);

			msg.To.Clear();
			msg.To.Add(MailboxAddress.Parse("not-an-address"));
			Assert.Null(Instance.GetInstanceIdFromEmail(msg, out _, out _));
		}
	}
}
