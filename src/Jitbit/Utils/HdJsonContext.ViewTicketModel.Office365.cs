/*
 * Supplies System.Text.Json metadata and direct writers for a ticket view model, a batch reply
 * type with its Response array, a message list type with its nested Value array, and the value
 * collection of an int-keyed CategoryTicketCount dictionary. Each public accessor asks Options for
 * its type info on first use and keeps it in a backing field. Each Create_ method builds object or
 * collection metadata unless a helper already supplies one, and on both paths it marks this
 * context as the originating resolver. Object metadata defers its property list to a PropInit
 * method. Writing goes through SerializeHandler methods that nest: a container handler writes its
 * brackets and calls the handler for each element or member. Every handler writes a JSON null for
 * a null input.
 */
#nullable disable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612

namespace Jitbit.Utils
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    using System.Runtime.CompilerServices;
    using HelpDesk.BusinessLayer;
    using HelpDesk.BusinessLayer.AIUtils;
    using HelpDesk.Models;
    using Office365Utils;

    internal partial class HdJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a ViewTicketModel as one JSON object with its members in a fixed order. The order
        /// of these lines is the order of keys in the output, so moving a line changes the JSON
        /// text but not its meaning for a reader that matches keys by name.
        /// </summary>
        private void ViewTicketModelSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::HelpDesk.Models.ViewTicketModel value)
        {
            // A null model becomes the JSON literal null and nothing else, so a caller writing it
            // as a property value still gets valid JSON.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every early return happens before this point, so each WriteStartObject here is
            // matched by the WriteEndObject at the end.
            writer.WriteStartObject();

            // Plain bool, number and string members are written straight to the writer. The
            // PropName_ fields hold the keys, so renaming a key in this output means changing that
            // field.
            writer.WriteBoolean(PropName_IsCurrentUserTechInThisCategory, value.IsCurrentUserTechInThisCategory);
            writer.WriteBoolean(PropName_SubmittedByCurrentUser, value.SubmittedByCurrentUser);
            // The key is written first, and the list handler is then called to write the value at
            // that position.
            writer.WritePropertyName(PropName_Attachments);
            ListFileAttachmentSerializeHandler(writer, value.Attachments);
            writer.WriteBoolean(PropName_StatusStopTimeSpent, value.StatusStopTimeSpent);
            writer.WriteString(PropName_Subject, value.Subject);
            writer.WriteNumber(PropName_TicketID, value.TicketID);
            writer.WriteNumber(PropName_CategoryID, value.CategoryID);
            writer.WriteString(PropName_IssueDate, value.IssueDate);
            // Nullable members such as DueDate go through JsonSerializer.Serialize with a nullable
            // type info, which writes either the date or JSON null. Serialize emits only a value,
            // so WritePropertyName must come right before it.
            writer.WritePropertyName(PropName_DueDate);
            System.Text.Json.JsonSerializer.Serialize(writer, value.DueDate, NullableDateTime);
            writer.WriteString(PropName_LastUpdated, value.LastUpdated);
            writer.WriteNumber(PropName_Priority, value.Priority);
            writer.WriteNumber(PropName_InstanceID, value.InstanceID);
            writer.WriteNumber(PropName_UserID, value.UserID);
            // AssignedToUserID may be null, so it uses the nullable int type info. A ticket with
            // no value writes the key followed by null, while an id of 7 writes the key followed
            // by 7.
            writer.WritePropertyName(PropName_AssignedToUserID);
            System.Text.Json.JsonSerializer.Serialize(writer, value.AssignedToUserID, NullableInt32);
            writer.WriteNumber(PropName_StatusID, value.StatusID);
            writer.WriteNumber(PropName_TimeSpentInSeconds, value.TimeSpentInSeconds);
            writer.WriteString(PropName_StatusName, value.StatusName);
            writer.WriteBoolean(PropName_UpdatedByUser, value.UpdatedByUser);
            writer.WriteBoolean(PropName_UpdatedForTechView, value.UpdatedForTechView);
            writer.WriteBoolean(PropName_UpdatedByPerformer, value.UpdatedByPerformer);
            writer.WritePropertyName(PropName_StartDate);
            System.Text.Json.JsonSerializer.Serialize(writer, value.StartDate, NullableDateTime);
            writer.WritePropertyName(PropName_ResolvedDate);
            System.Text.Json.JsonSerializer.Serialize(writer, value.ResolvedDate, NullableDateTime);
            // Origin is written through the TicketOrigin type info rather than a direct writer
            // call, so its JSON form is decided by that metadata and the options, not here.
            writer.WritePropertyName(PropName_Origin);
            System.Text.Json.JsonSerializer.Serialize(writer, value.Origin, TicketOrigin);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Office365Utils.BatchJsonRespopnse> BatchJsonRespopnse
        {
            // Returns the metadata for BatchJsonRespopnse. It resolves through Options on the
            // first read and reuses the cached field afterwards; the cast holds because the
            // requested type is the same type named in the generic argument.
            get => _BatchJsonRespopnse ??= (JsonTypeInfo<global::Office365Utils.BatchJsonRespopnse>)Options.GetTypeInfo(typeof(global::Office365Utils.BatchJsonRespopnse));
        }

        /// <summary>
        /// Builds the metadata for BatchJsonRespopnse: an object contract with a parameterless
        /// creator, a deferred property list and a direct writer.
        /// </summary>
        private JsonTypeInfo<global::Office365Utils.BatchJsonRespopnse> Create_BatchJsonRespopnse(JsonSerializerOptions options)
        {
            // If the helper yields a type info for these options, that one is used as is and the
            // object contract below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Office365Utils.BatchJsonRespopnse>(options, out JsonTypeInfo<global::Office365Utils.BatchJsonRespopnse> jsonTypeInfo))
            {
                // The PropertyMetadataInitializer lambda ignores its argument and captures
                // options, so the property list is built with the same options as this type info,
                // and only when it is first needed.
                JsonObjectInfoValues<global::Office365Utils.BatchJsonRespopnse> objectInfo = new JsonObjectInfoValues<global::Office365Utils.BatchJsonRespopnse>
                {
                    // When reading, an empty instance is created with the parameterless
                    // constructor, and members are then assigned through the setters from
                    // BatchJsonRespopnsePropInit.
                    ObjectCreator = () => new global::Office365Utils.BatchJsonRespopnse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BatchJsonRespopnsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = BatchJsonRespopnseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Office365Utils.BatchJsonRespopnse>(options, objectInfo);
                // Null number handling sets no override at type level, leaving numeric reading and
                // writing to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, so the returned info always records this context as
            // its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the single responses member: its declared array type, its getter and setter,
        /// and its JSON name.
        /// </summary>
        private static JsonPropertyInfo[] BatchJsonRespopnsePropInit(JsonSerializerOptions options)
        {
            // The array length must match the number of infos filled in below; here that is one.
            var properties = new JsonPropertyInfo[1];

            // JsonPropertyName is null, so the key comes from PropertyName "responses", passed
            // through any naming policy in the options. A null IgnoreCondition keeps the options'
            // default ignore rule for this member.
            JsonPropertyInfoValues<global::Office365Utils.Response[]> info0 = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Office365Utils.BatchJsonRespopnse),
                    Converter = null,
                    Getter = static obj => ((global::Office365Utils.BatchJsonRespopnse)obj).responses,
                    Setter = static (obj, value) => ((global::Office365Utils.BatchJsonRespopnse)obj).responses = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "responses",
                    JsonPropertyName = null
                };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::Office365Utils.Response[]>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes BatchJsonRespopnse as an object with one key whose value is the responses array.
        /// Because the array handler writes null for a null array, the key is still present in that
        /// case.
        /// </summary>
        private void BatchJsonRespopnseSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Office365Utils.BatchJsonRespopnse value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_responses);
            ResponseArraySerializeHandler(writer, value.responses);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Office365Utils.JsonO365messages> JsonO365messages
        {
            // Uses the same lazy, cached lookup as BatchJsonRespopnse, here for JsonO365messages.
            get => _JsonO365messages ??= (JsonTypeInfo<global::Office365Utils.JsonO365messages>)Options.GetTypeInfo(typeof(global::Office365Utils.JsonO365messages));
        }

        /// <summary>
        /// Builds the object contract for JsonO365messages the same way as
        /// Create_BatchJsonRespopnse; its single member is the value array.
        /// </summary>
        private JsonTypeInfo<global::Office365Utils.JsonO365messages> Create_JsonO365messages(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Office365Utils.JsonO365messages>(options, out JsonTypeInfo<global::Office365Utils.JsonO365messages> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Office365Utils.JsonO365messages> objectInfo = new JsonObjectInfoValues<global::Office365Utils.JsonO365messages>
                {
                    ObjectCreator = () => new global::Office365Utils.JsonO365messages(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => JsonO365messagesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = JsonO365messagesSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Office365Utils.JsonO365messages>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Declares one member, value, of type Value[], read and written through the static getter
        /// and setter below.
        /// </summary>
        private static JsonPropertyInfo[] JsonO365messagesPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            JsonPropertyInfoValues<global::Office365Utils.JsonO365messages.Value[]> info0 = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Office365Utils.JsonO365messages),
                    Converter = null,
                    Getter = static obj => ((global::Office365Utils.JsonO365messages)obj).value,
                    Setter = static (obj, value) => ((global::Office365Utils.JsonO365messages)obj).value = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "value",
                    JsonPropertyName = null
                };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::Office365Utils.JsonO365messages.Value[]>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes JsonO365messages as an object with a single key that holds the Value array, or
        /// writes null for a null instance.
        /// </summary>
        private void JsonO365messagesSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Office365Utils.JsonO365messages value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // ValueArraySerializeHandler in turn calls ValueSerializeHandler for each entry, so
            // the written shape of each entry is set in ValueSerializeHandler.
            writer.WritePropertyName(PropName_value);
            ValueArraySerializeHandler(writer, value.value);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Office365Utils.JsonO365messages.Value> Value
        {
            // Caches the metadata for the nested Value type of JsonO365messages on first access.
            get => _Value ??= (JsonTypeInfo<global::Office365Utils.JsonO365messages.Value>)Options.GetTypeInfo(typeof(global::Office365Utils.JsonO365messages.Value));
        }

        /// <summary>
        /// Builds the object contract for Value with a parameterless creator; its only member is
        /// the string id.
        /// </summary>
        private JsonTypeInfo<global::Office365Utils.JsonO365messages.Value> Create_Value(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Office365Utils.JsonO365messages.Value>(options, out JsonTypeInfo<global::Office365Utils.JsonO365messages.Value> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Office365Utils.JsonO365messages.Value> objectInfo = new JsonObjectInfoValues<global::Office365Utils.JsonO365messages.Value>
                {
                    ObjectCreator = () => new global::Office365Utils.JsonO365messages.Value(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ValuePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ValueSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Office365Utils.JsonO365messages.Value>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ValuePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            // id is a string with no custom converter, so the string converter from the options
            // reads and writes it.
            JsonPropertyInfoValues<string> info0 = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Office365Utils.JsonO365messages.Value),
                    Converter = null,
                    Getter = static obj => ((global::Office365Utils.JsonO365messages.Value)obj).id,
                    Setter = static (obj, value) => ((global::Office365Utils.JsonO365messages.Value)obj).id = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "id",
                    JsonPropertyName = null
                };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes a Value as an object that holds only id.
        /// </summary>
        private void ValueSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Office365Utils.JsonO365messages.Value value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // A null id is written as the JSON literal null, because WriteString treats a null
            // string that way.
            writer.WriteString(PropName_id, value.id);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Office365Utils.JsonO365messages.Value[]> ValueArray
        {
            // Caches the metadata for Value[] on first access.
            get => _ValueArray ??= (JsonTypeInfo<global::Office365Utils.JsonO365messages.Value[]>)Options.GetTypeInfo(typeof(global::Office365Utils.JsonO365messages.Value[]));
        }

        /// <summary>
        /// Builds array metadata for Value[]; CreateArrayInfo is given Value as the element type
        /// argument.
        /// </summary>
        private JsonTypeInfo<global::Office365Utils.JsonO365messages.Value[]> Create_ValueArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Office365Utils.JsonO365messages.Value[]>(options, out JsonTypeInfo<global::Office365Utils.JsonO365messages.Value[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Office365Utils.JsonO365messages.Value[]> collectionInfo = new JsonCollectionInfoValues<global::Office365Utils.JsonO365messages.Value[]>
                {
                    // No creator is supplied, because construction of the array is left to
                    // CreateArrayInfo.
                    ObjectCreator = null,
                    SerializeHandler = ValueArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Office365Utils.JsonO365messages.Value>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes each element in index order inside one JSON array. A null array becomes null, and
        /// a null element becomes null inside the array; an array of one Value followed by a null
        /// yields an array of one object followed by null.
        /// </summary>
        private void ValueArraySerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Office365Utils.JsonO365messages.Value[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ValueSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Office365Utils.Response> Response
        {
            // Caches the Response metadata on first access.
            get => _Response ??= (JsonTypeInfo<global::Office365Utils.Response>)Options.GetTypeInfo(typeof(global::Office365Utils.Response));
        }

        /// <summary>
        /// Builds the object contract for Response the same way as the others, with three members.
        /// </summary>
        private JsonTypeInfo<global::Office365Utils.Response> Create_Response(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Office365Utils.Response>(options, out JsonTypeInfo<global::Office365Utils.Response> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Office365Utils.Response> objectInfo = new JsonObjectInfoValues<global::Office365Utils.Response>
                {
                    ObjectCreator = () => new global::Office365Utils.Response(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ResponseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Office365Utils.Response>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists id, status and body in that order; array slots 0 to 2 must each be filled before
        /// the array is returned.
        /// </summary>
        private static JsonPropertyInfo[] ResponsePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            JsonPropertyInfoValues<string> info0 = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Office365Utils.Response),
                    Converter = null,
                    Getter = static obj => ((global::Office365Utils.Response)obj).id,
                    Setter = static (obj, value) => ((global::Office365Utils.Response)obj).id = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "id",
                    JsonPropertyName = null
                };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // status is a non-nullable int, so reading a JSON null into it with the default int
            // converter fails rather than producing a value.
            JsonPropertyInfoValues<int> info1 = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Office365Utils.Response),
                    Converter = null,
                    Getter = static obj => ((global::Office365Utils.Response)obj).status,
                    Setter = static (obj, value) => ((global::Office365Utils.Response)obj).status = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "status",
                    JsonPropertyName = null
                };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            // body is declared as string, so the default string converter accepts only a JSON
            // string or null in that position, not a nested object or array.
            JsonPropertyInfoValues<string> info2 = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Office365Utils.Response),
                    Converter = null,
                    Getter = static obj => ((global::Office365Utils.Response)obj).body,
                    Setter = static (obj, value) => ((global::Office365Utils.Response)obj).body = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "body",
                    JsonPropertyName = null
                };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes a Response as an object with id, status and body in that order. For example, id
        /// "1", status 200 and a null body produce the three keys with the values "1", 200 and
        /// null.
        /// </summary>
        private void ResponseSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Office365Utils.Response value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_id, value.id);
            writer.WriteNumber(PropName_status, value.status);
            writer.WriteString(PropName_body, value.body);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Office365Utils.Response[]> ResponseArray
        {
            // Caches the Response[] metadata on first access.
            get => _ResponseArray ??= (JsonTypeInfo<global::Office365Utils.Response[]>)Options.GetTypeInfo(typeof(global::Office365Utils.Response[]));
        }

        /// <summary>
        /// Builds the array contract for Response[], following the same pattern as
        /// Create_ValueArray.
        /// </summary>
        private JsonTypeInfo<global::Office365Utils.Response[]> Create_ResponseArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Office365Utils.Response[]>(options, out JsonTypeInfo<global::Office365Utils.Response[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Office365Utils.Response[]> collectionInfo = new JsonCollectionInfoValues<global::Office365Utils.Response[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ResponseArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Office365Utils.Response>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Follows the same walk as ValueArraySerializeHandler: index order, a null array written
        /// as null, and each element passed to ResponseSerializeHandler.
        /// </summary>
        private void ResponseArraySerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Office365Utils.Response[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ResponseSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection> ValueCollectionInt32CategoryTicketCount
        {
            // Caches the metadata for the ValueCollection of a Dictionary<int,
            // CategoryTicketCount>, which is the type a dictionary's Values property returns.
            get => _ValueCollectionInt32CategoryTicketCount ??= (JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection));
        }

        /// <summary>
        /// Builds the collection contract for that value collection; CreateICollectionInfo receives
        /// both the collection type and CategoryTicketCount as the element type.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection> Create_ValueCollectionInt32CategoryTicketCount(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection> collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection>
                {
                    // No creator is supplied; ValueCollection is a view over a dictionary and has
                    // no parameterless constructor to call.
                    ObjectCreator = null,
                    SerializeHandler = ValueCollectionInt32CategoryTicketCountSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateICollectionInfo<global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection, global::HelpDesk.BusinessLayer.CategoryTicketCount>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the dictionary's values as a JSON array and drops the int keys. A dictionary
        /// holding keys 3 and 8 with values a and b yields an array of a and b, each written by
        /// CategoryTicketCountSerializeHandler.
        /// </summary>
        private void ValueCollectionInt32CategoryTicketCountSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<int, global::HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // Elements come in the dictionary's own enumeration order, which is not defined as key
            // order, so positions in the array should not be read as matching particular keys.
            foreach (global::HelpDesk.BusinessLayer.CategoryTicketCount element in value)
            {
                CategoryTicketCountSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
        {
            // Lazily resolves the Dictionary<string, string> metadata through Options and keeps it
            // in its backing field for later reads.
            get => _DictionaryStringString ??= (JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
        }
    }
}
