/*
 * Writes a TicketDetailsModelForAPI as a JSON object one property at a time through a
 * Utf8JsonWriter. Nested members such as user info, string lists, tags, string dictionaries and
 * attachments go to sibling handlers on this same context, and nullable dates and ints go to
 * JsonSerializer with their own type info. Constructor metadata for TicketDetailsModelForAPI
 * describes a single ViewTicketModel parameter. The ViewTicketModel contract is looked up once
 * through Options.GetTypeInfo and cached, and Create_ViewTicketModel builds it and marks this
 * context as its resolver.
 */
#nullable disable annotations // Disable the nullable annotation warnings.

namespace Jitbit.Utils
{
    internal partial class HdJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Default implementation for <see cref="global::HelpDesk.Models.TicketDetailsModelForAPI"/>.
        /// </summary>
        private void TicketDetailsModelForAPISerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::HelpDesk.Models.TicketDetailsModelForAPI value)
        {
            // A null model becomes the JSON null token and nothing else is written, rather than an
            // empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Properties appear in the output in exactly the order of the calls below, from
            // CategoryName down to ResolvedDate, so reordering the calls reorders the JSON.
            writer.WriteStartObject();

            writer.WriteString(PropName_CategoryName, value.CategoryName);
            // The nested handlers write only a value, so the property name must be written first;
            // a bare value inside an object makes a validating Utf8JsonWriter throw.
            writer.WritePropertyName(PropName_SubmitterUserInfo);
            IUserInfoLiteForJsonSerializeHandler(writer, value.SubmitterUserInfo);
            writer.WritePropertyName(PropName_AssigneeUserInfo);
            IUserInfoLiteForJsonSerializeHandler(writer, value.AssigneeUserInfo);
            writer.WriteString(PropName_Url, value.Url);
            writer.WriteString(PropName_Status, value.Status);
            writer.WriteString(PropName_Body, value.Body);
            writer.WritePropertyName(PropName_ViewingTechNames);
            ListStringSerializeHandler(writer, value.ViewingTechNames);
            writer.WriteString(PropName_Origin, value.Origin);
            writer.WriteNumber(PropName_Priority, value.Priority);
            writer.WriteBoolean(PropName_IsActiveChat, value.IsActiveChat);
            writer.WritePropertyName(PropName_Tags);
            IEnumerableTagSerializeHandler(writer, value.Tags);
            writer.WriteString(PropName_OnBehalfUserName, value.OnBehalfUserName);
            writer.WritePropertyName(PropName_Integrations);
            DictionaryStringStringSerializeHandler(writer, value.Integrations);
            writer.WriteBoolean(PropName_IsCurrentUserTechInThisCategory, value.IsCurrentUserTechInThisCategory);
            writer.WriteBoolean(PropName_SubmittedByCurrentUser, value.SubmittedByCurrentUser);
            writer.WritePropertyName(PropName_Attachments);
            ListFileAttachmentSerializeHandler(writer, value.Attachments);
            writer.WriteBoolean(PropName_StatusStopTimeSpent, value.StatusStopTimeSpent);
            writer.WriteString(PropName_Subject, value.Subject);
            writer.WriteNumber(PropName_TicketID, value.TicketID);
            writer.WriteNumber(PropName_CategoryID, value.CategoryID);
            writer.WriteString(PropName_IssueDate, value.IssueDate);
            writer.WritePropertyName(PropName_DueDate);
            // A nullable DateTime goes through JsonSerializer with the NullableDateTime type info,
            // so a missing due date is written as the JSON null token and the property is still
            // present.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DueDate, NullableDateTime);
            writer.WriteString(PropName_LastUpdated, value.LastUpdated);
            writer.WriteNumber(PropName_InstanceID, value.InstanceID);
            writer.WriteNumber(PropName_UserID, value.UserID);
            writer.WritePropertyName(PropName_AssignedToUserID);
            // A null AssignedToUserID is likewise written as the null token, keeping the property
            // in the output.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AssignedToUserID, NullableInt32);
            writer.WriteNumber(PropName_StatusID, value.StatusID);
            writer.WriteNumber(PropName_TimeSpentInSeconds, value.TimeSpentInSeconds);
            writer.WriteString(PropName_StatusName, value.StatusName);
            writer.WriteBoolean(PropName_UpdatedByUser, value.UpdatedByUser);
            writer.WriteBoolean(PropName_UpdatedForTechView, value.UpdatedForTechView);
            writer.WriteBoolean(PropName_UpdatedByPerformer, value.UpdatedByPerformer);
            writer.WritePropertyName(PropName_StartDate);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StartDate, NullableDateTime);
            writer.WritePropertyName(PropName_ResolvedDate);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ResolvedDate, NullableDateTime);

            // This must pair with WriteStartObject above, or the writer is left inside an unclosed
            // object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Default constructor parameter metadata initializer for <see cref="global::HelpDesk.Models.TicketDetailsModelForAPI"/>.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TicketDetailsModelForAPICtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // The single entry, at position 0, is a required ViewTicketModel parameter with no
                // default value. It is used when the object is built through a parameterized
                // constructor.
                Name = "baseModel",
                ParameterType = typeof(global::HelpDesk.Models.ViewTicketModel),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HelpDesk.Models.ViewTicketModel> ViewTicketModel
        {
            // The ??= caches the first lookup, so later reads return the same instance without
            // asking the options again. The cast assumes the options resolve this type to a typed
            // JsonTypeInfo<ViewTicketModel>.
            get => _ViewTicketModel ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HelpDesk.Models.ViewTicketModel>)Options.GetTypeInfo(typeof(global::HelpDesk.Models.ViewTicketModel));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HelpDesk.Models.ViewTicketModel> Create_ViewTicketModel(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Object metadata is built below only when this helper returns false; otherwise the
            // type info it returns is used as is.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::HelpDesk.Models.ViewTicketModel>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::HelpDesk.Models.ViewTicketModel> jsonTypeInfo))
            {
                // No object creator or constructor metadata is supplied, only property metadata
                // and the serialize handler. The property metadata is built lazily with the same
                // options.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::HelpDesk.Models.ViewTicketModel> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ViewTicketModelPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ViewTicketModelSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::HelpDesk.Models.ViewTicketModel>(options, objectInfo);
                // A null NumberHandling leaves the number handling of the options in force for
                // this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // This runs on both paths, so the type info records this context as its originating
            // resolver even when it came from the helper.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
