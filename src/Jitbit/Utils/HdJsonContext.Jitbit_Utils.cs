/*
 * Registers types with the System.Text.Json source generator, which fills in the rest of this
 * partial class at compile time with serialization metadata for each type listed in the
 * attributes. Serializer calls that pass this context, or its generated type info, can then read
 * and write these types without reflection. Types reachable through the listed types' properties
 * are included as well.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using HelpDesk.Models;

namespace Jitbit.Utils;

// Each attribute adds one exact type. Because of that, List, IEnumerable, arrays, nullable and
// non-nullable forms are listed separately when both are needed.
[JsonSerializable(typeof(HelpDesk.BusinessLayer.IUserInfoLiteForJson))]
[JsonSerializable(typeof(HelpDesk.BusinessLayer.UserInfo))]
[JsonSerializable(typeof(HelpDesk.BusinessLayer.Tag))]
[JsonSerializable(typeof(HelpDesk.BusinessLayer.AIUtils.AISimilarArticles))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(DateTime?))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(int?))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(int[]))]
[JsonSerializable(typeof(TicketComment))]
[JsonSerializable(typeof(TicketDetailsModelForAPI))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(ViewTicketModel))]

[JsonSerializable(typeof(Office365Utils.Response))]
[JsonSerializable(typeof(Office365Utils.Response[]))]
[JsonSerializable(typeof(Office365Utils.JsonO365messages))]
[JsonSerializable(typeof(Office365Utils.JsonO365messages.Value[]))]
[JsonSerializable(typeof(Office365Utils.BatchJsonRespopnse))]
[JsonSerializable(typeof(Office365Utils.JsonO365messages.Value))]
[JsonSerializable(typeof(List<HelpDesk.BusinessLayer.FileAttachment>))]
[JsonSerializable(typeof(IEnumerable<HelpDesk.BusinessLayer.FileAttachment>))]
[JsonSerializable(typeof(Dictionary<int,HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection))]
[JsonSerializable(typeof(IEnumerable<HelpDesk.BusinessLayer.ISubscriberForJson>))]
[JsonSerializable(typeof(IEnumerable<HelpDesk.BusinessLayer.Tag>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
partial class HdJsonContext : JsonSerializerContext { }
