#pragma warning disable CS8618

using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using System.Text.Json.Serialization;

namespace Jitbit.Utils;

using System.Text.Json.Serialization;
using System.Collections.Generic;



[JsonSerializable(typeof(Dictionary<int, CategoryTicketCount>.ValueCollection))]
[JsonSerializable(typeof(IEnumerable<ISubscriberForJson>))]
[JsonSerializable(typeof(TicketComment))]
[JsonSerializable(typeof(Office365Utils.BatchJsonRespopnse))]
[JsonSerializable(typeof(Office365Utils.JsonO365messages))]
[JsonSerializable(typeof(TicketDetailsModelForAPI))]
[JsonSerializable(typeof(AIUtils.AISimilarArticles))]
[JsonSerializable(typeof(UserInfo))]
[JsonSerializable(typeof(IUserInfoLiteForJson))]
internal partial class HdJsonContext : JsonSerializerContext {
}
