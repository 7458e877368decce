/*
 * Checks against the test database that a padded, upper-cased tag name is stored trimmed and
 * lowercased, that adding it again returns the same row, and that id and name lookups agree.
 */
using HelpDesk.BusinessLayer;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// Tags stored through DBUtils, against the database stand-in that .ci/run starts.
	/// </summary>
	public class TagStorageTests
	{
		public TagStorageTests()
		{
			// ??= keeps any configuration an earlier test already set and builds one from the
			// output folder's appsettings.json only when none exists.
			Startup.StaticConfiguration ??= new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
		}

		[Fact]
		public void TagIsStoredOnceAndFoundAgainByItsName()
		{
			// The random suffix keeps the name new on every run, so the first AddOrGetTag has to
			// insert.
			var name = "printer-" + Guid.NewGuid().ToString("N")[..8];
			var tag = TagUtils.AddOrGetTag(" " + name.ToUpper() + " ", 0);
			Assert.True(tag.TagID > 0);
			Assert.Equal(tag.TagID, TagUtils.AddOrGetTag(name, 0).TagID);
			Assert.Equal(tag.TagID, TagUtils.GetTagID(name, 0));
			Assert.Equal(name, TagUtils.GetTagName(tag.TagID, 0));
		}
	}
}
