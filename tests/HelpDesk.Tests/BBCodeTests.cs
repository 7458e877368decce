/*
 * Checks the text-to-HTML helpers against exact strings: BBCode tags become HTML, raw markup is
 * encoded, line breaks become <br> plus a newline, and bare URLs become links.
 */
using Jitbit.Utils;
using Xunit;

namespace HelpDesk.Tests
{
	public class BBCodeTests
	{
		[Fact]
		public void BBCodeBecomesHtmlAndRawHtmlIsEncoded()
		{
			Assert.Equal("<b>bold</b> &lt;script&gt;<br>\n<a href=\"https://example.com/?a=1&amp;b=2\" target=\"_blank\">site</a>",
				StringUtils.BBCode2HTML("[b]bold[/b] <script>\n[url=https://example.com/?a=1&b=2]site[/url]"));
			// With isAgent false a link gets rel="nofollow" and no target, and backslash-escaped
			// brackets are left as a literal [b].
			Assert.Equal("<a href=\"http://x.org\" rel=\"nofollow\">http://x.org</a> <img src=\"http://x.org/a.png\" width=\"20\"> [b]",
				StringUtils.BBCode2HTML("[url]http://x.org[/url] [img width=20]http://x.org/a.png[/img] \\[b\\]", "", isAgent: false));
			// Text that begins with <!--html--> is left untouched.
			Assert.Equal("<!--html--><i>kept</i>", StringUtils.BBCode2HTML("<!--html--><i>kept</i>"));
		}

		[Fact]
		public void PlainTextAndUnknownTextBecomeHtml()
		{
			Assert.Equal("<!--html-->a &lt;b&gt;<br>\nsee <a href=\"https://x.org/p\">https://x.org/p</a>.", "a <b>\r\nsee https://x.org/p.".PlainTextToHtml(true));
			Assert.Equal("<p>html</p>", "<p>html</p>".UnknownToHtml());
			Assert.Equal("<u>bb</u><br>\ncode", "[u]bb[/u]\ncode".UnknownToHtml());
			Assert.Equal("<a href=\"https://x.org\">x</a> and <a href=\"https://y.org\">https://y.org</a>",
				StringUtils.ReplaceHttpWithLink("<a href=\"https://x.org\">x</a> and https://y.org"));
		}
	}
}
