using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using Office365Utils;

namespace Jitbit.Utils
{
	[JsonSerializable(typeof(IUserInfoLiteForJson))]
	[JsonSerializable(typeof(UserInfo))]
	[JsonSerializable(typeof(HelpDesk.BusinessLayer.AIUtils.AISimilarArticles))]
	[JsonSerializable(typeof(TicketDetailsModelForAPI))]
	[JsonSerializable(typeof(JsonO365messages))]
	[JsonSerializable(typeof(BatchJsonRespopnse))]
	[JsonSerializable(typeof(TicketComment))]
	[JsonSerializable(typeof(IEnumerable<ISubscriberForJson>))]
	[JsonSerializable(typeof(Dictionary<int, CategoryTicketCount>.ValueCollection))]
	internal partial class HdJsonContext : JsonSerializerContext
	{
	}
}
