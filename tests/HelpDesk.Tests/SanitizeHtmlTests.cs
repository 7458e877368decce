/*
 * Checks StringUtils.SanitizeHtml: dangerous markup is removed, allowed markup is kept, and output
 * treated as HTML starts with the <!--html--> marker.
 */
using Jitbit.Utils;
using Xunit;

namespace HelpDesk.Tests
{
	public class SanitizeHtmlTests
	{
		[Fact]
		public void ScriptsAndEventHandlersAreStrippedAllowedMarkupKept()
		{
			// The javascript: link hides a tab entity inside the scheme. The output may not
			// contain script or alert anywhere.
			var html = StringUtils.SanitizeHtml("<p onclick=\"alert(1)\">Hi <b>there</b><script>alert(2)</script> <a href=\"java&#x09;script:alert(3)\">x</a> <a href=\"https://example.com/\">y</a><img src=x onerror=alert(4) width=50></p>");
			Assert.StartsWith("<!--html-->", html);
			Assert.DoesNotContain("script", html);
			Assert.DoesNotContain("alert", html);
			Assert.Contains("<b>there</b>", html);
			Assert.Contains("<a href=\"https://example.com/\" target=\"_blank\">y</a>", html);
			// The unquoted attribute values stay as they were; only onerror is dropped.
			Assert.Contains("<img src=x width=50>", html);
		}

		[Fact]
		public void OptionsEncodePlainTextDropVideosAndUseSemanticTags()
		{
			// The input is decoded and then encoded again, and the newline becomes <br> followed
			// by the newline.
			Assert.Equal("<!--html-->a &amp; b<br>\nc", StringUtils.SanitizeHtml("a &amp; b\nc", htmlDecode: true, encodeHTML: true));
			Assert.Equal("<!--html--><strong>x</strong>", "<b>x</b><video src=\"v.mp4\"></video>".SanitizeHtml(allowVideos: false, useSemanticTags: true));
			Assert.Equal("", StringUtils.SanitizeHtml(null));
			Assert.Equal("SN-42 & [b]x[/b]\nnext", StringUtils.SanitizeHtml("SN-42 & [b]x[/b]\nnext")); //no markup: stored as it is, unmarked
		}
	}
}
