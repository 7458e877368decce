/*
 * Marks a request to a probe path from the address set as WhitelistIP as malicious, then checks
 * that the ban lifts after five seconds.
 */
using System.Net;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace HelpDesk.Tests
{
	public class BanTests
	{
		[Fact]
		public async Task WhitelistedAddressIsBannedOnlyForFiveSeconds()
		{
			// ??= keeps a configuration already set by an earlier host and builds one from
			// appsettings.json only when none exists.
			Startup.StaticConfiguration ??= new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
			Startup.StaticConfiguration["WhitelistIP"] = "198.51.100.7";
			var ctx = new DefaultHttpContext();
			ctx.Request.Path = "/wp-login.php";
			ctx.Connection.RemoteIpAddress = IPAddress.Parse("198.51.100.7");

			WAF.MarkRequestAsMalicious(ctx.Request, "test", skipEmail: true);
			Assert.True(WAF.IsBanned(ctx.Request));
			await Task.Delay(5100);
			Assert.False(WAF.IsBanned(ctx.Request));
		}
	}
}
