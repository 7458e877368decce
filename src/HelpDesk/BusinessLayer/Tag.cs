using System.Text.Json.Serialization;
using Dapper;
using Jitbit.Utils;
using MapDataReader;

namespace HelpDesk.BusinessLayer
{
	[GenerateDataReaderMapper]
	public class Tag
	{
		public int TagID { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Usage counts are kept out of JSON output; only the ID and name are serialized.
		/// </summary>
		[JsonIgnore]
		public int TicketCount { get; set; }
		[JsonIgnore]
		public int KBArticleCount { get; set; }
		[JsonIgnore]
		public int IdeaCount { get; set; }
		[JsonIgnore]
		public int AssetCount { get; set; }
	}

	//used for querying lists of tags attached to articles, ideas, and asseta - or detaching all tags from an artile
	public class ArticleTag
	{
		public int ArticleID { get; set; }
		public int TagID { get; set; }
		public string Name { get; set; }
	}
}
