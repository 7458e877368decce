using Jitbit.Utils;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jitbit.Utils;

[JsonSerializable(typeof(HelpDesk.Models.TicketDetailsModelForAPI))]
[JsonSerializable(typeof(Office365Utils.BatchJsonRespopnse))]
[JsonSerializable(typeof(Office365Utils.JsonO365messages))]
[JsonSerializable(typeof(Dictionary<int, HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection))]
[JsonSerializable(typeof(HelpDesk.Models.TicketComment))]
[JsonSerializable(typeof(IEnumerable<HelpDesk.BusinessLayer.ISubscriberForJson>))]
[JsonSerializable(typeof(HelpDesk.BusinessLayer.AIUtils.AISimilarArticles))]
[JsonSerializable(typeof(HelpDesk.BusinessLayer.UserInfo))]
[JsonSerializable(typeof(HelpDesk.BusinessLayer.IUserInfoLiteForJson))]
partial class HdJsonContext : JsonSerializerContext;
