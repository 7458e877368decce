using System.Text.Json.Serialization;

using HelpDesk.BusinessLayer;
using HelpDesk.Models;

using Jitbit.Utils;

using Office365Utils;

namespace Jitbit.Utils;

[JsonSerializable(typeof(IEnumerable<ISubscriberForJson>))]
[JsonSerializable(typeof(Dictionary<int, CategoryTicketCount>.ValueCollection))]
[JsonSerializable(typeof(TicketComment))]
[JsonSerializable(typeof(JsonO365messages))]
[JsonSerializable(typeof(BatchJsonRespopnse))]
[JsonSerializable(typeof(TicketDetailsModelForAPI))]
[JsonSerializable(typeof(HelpDesk.BusinessLayer.AIUtils.AISimilarArticles))]
[JsonSerializable(typeof(IUserInfoLiteForJson))]
[JsonSerializable(typeof(UserInfo))]
internal partial class HdJsonContext : JsonSerializerContext
{
}
