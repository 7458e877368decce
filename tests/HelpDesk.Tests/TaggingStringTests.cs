/*
 * Splits a tag box value on commas into name and id pairs: no id gives 0, %7C a pipe, blanks drop.
 */
using Jitbit.Utils;
using Xunit;

namespace HelpDesk.Tests
{
	public class TaggingStringTests
	{
		[Fact]
		public void TagBoxValueSplitsIntoNamesAndIds()
		{
			Assert.Equal(new List<(string, int)> { ("urgent", 5), ("new tag", 0), ("A|B Ltd", 7) },
				StringUtils.GetPairsFromTaggingString("urgent|5, new tag,A%7CB Ltd|7,,"));
		}
	}
}
