using System.Collections.Generic;
using System.Text.Json.Serialization;
using Jitbit.Utils;
using Office365Utils;
using HelpDesk.BusinessLayer;
using HelpDesk.BusinessLayer.AIUtils;
using HelpDesk.Models;

namespace Jitbit.Utils
{
	[JsonSerializable(typeof(TicketComment))]
	[JsonSerializable(typeof(BatchJsonRespopnse))]
	[JsonSerializable(typeof(JsonO365messages))]
	[JsonSerializable(typeof(TicketDetailsModelForAPI))]
	[JsonSerializable(typeof(AISimilarArticles))]
	[JsonSerializable(typeof(UserInfo))]
	[JsonSerializable(typeof(IUserInfoLiteForJson))]
	[JsonSerializable(typeof(IEnumerable<ISubscriberForJson>))]
	[JsonSerializable(typeof(Dictionary<int,CategoryTicketCount>.ValueCollection))]
	internal partial class HdJsonContext : JsonSerializerContext
	{

	}
}
