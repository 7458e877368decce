/*
 * Checks which address is taken as the client's, and how addresses are matched against CIDR
 * subnets.
 */
using System.Net;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace HelpDesk.Tests
{
	public class WebHelpersTests
	{
		[Fact]
		public void LimitsAndBansUseTheConnectionAddressWhileLogsMayTakeTheForwardedOne()
		{
			var ctx = new DefaultHttpContext();
			// An IPv4-mapped IPv6 address, expected back in plain dotted form.
			ctx.Connection.RemoteIpAddress = IPAddress.Parse("::ffff:10.0.0.5");
			ctx.Request.Headers["X-Forwarded-For"] = "203.0.113.7, 10.0.0.1";

			// The extension form takes the connection address and ignores X-Forwarded-For.
			Assert.Equal("10.0.0.5", ctx.Request.GetUserIpAddress());
			Assert.Equal("10.0.0.5", WebHelpers.GetUserIpAddress(ctx.Request, false));
			// With true, the leftmost forwarded address is used.
			Assert.Equal("203.0.113.7", WebHelpers.GetUserIpAddress(ctx.Request, true));
		}

		[Fact]
		public void HealthChecksFromTheAppServerSubnetAreRecognised()
		{
			Assert.True(WebHelpers.IsInSubnet(IPAddress.Parse("172.30.5.9"), "172.30.0.0/16"));
			// Mapped IPv6 addresses are matched as IPv4.
			Assert.True(WebHelpers.IsInSubnet(IPAddress.Parse("::ffff:172.30.200.1"), "172.30.0.0/16"));
			Assert.False(WebHelpers.IsInSubnet(IPAddress.Parse("172.31.0.1"), "172.30.0.0/16"));
			// A /31 covers only .0 and .1, so .3 falls outside.
			Assert.False(WebHelpers.IsInSubnet(IPAddress.Parse("10.1.2.3"), "10.1.2.0/31"));
			// An IPv6 address against an IPv4 range, and a null address, both give false rather
			// than an exception.
			Assert.False(WebHelpers.IsInSubnet(IPAddress.Parse("2001:db8::1"), "172.30.0.0/16"));
			Assert.False(WebHelpers.IsInSubnet(null, "172.30.0.0/16"));
		}
	}
}
