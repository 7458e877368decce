using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Office365Utils;
using HelpDesk.BusinessLayer;
using HelpDesk.BusinessLayer.AIUtils;
using HelpDesk.Models;

namespace Jitbit.Utils;

[JsonSerializable(typeof(Dictionary<int, CategoryTicketCount>.ValueCollection))]
[JsonSerializable(typeof(IEnumerable<ISubscriberForJson>))]
[JsonSerializable(typeof(TicketComment))]
[JsonSerializable(typeof(BatchJsonRespopnse))]
[JsonSerializable(typeof(JsonO365messages))]
[JsonSerializable(typeof(TicketDetailsModelForAPI))]
[JsonSerializable(typeof(AISimilarArticles))]
[JsonSerializable(typeof(UserInfo))]
[JsonSerializable(typeof(IUserInfoLiteForJson))]
internal partial class HdJsonContext : JsonSerializerContext;
