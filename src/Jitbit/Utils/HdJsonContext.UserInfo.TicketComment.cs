/*
 * Supplies System.Text.Json with serialization metadata and direct write routines for user and
 * ticket-comment objects, as one part of the partial HdJsonContext that also declares the other
 * types listed in its JsonSerializable attributes. A caller gets a type's JsonTypeInfo through a
 * lazily cached property such as TicketComment, which asks the context's Options to resolve the
 * type. That resolution reaches Create_TicketComment, which builds the object metadata. The
 * property list is built only when the library needs it, by TicketCommentPropInit. Writing can
 * bypass the property list and go straight to TicketCommentSerializeHandler or
 * UserInfoSerializeHandler, which emit each member through the shared PropName_* names. The
 * nullable members are written through the context's nullable type infos.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Net.Http.Headers;
using Jitbit.Models;
using Microsoft.AspNetCore.SignalR;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime;

namespace Jitbit.Utils
{
    [JsonSerializable(typeof(Dictionary<int, HelpDesk.BusinessLayer.CategoryTicketCount>.ValueCollection))]

    [JsonSerializable(typeof(IEnumerable<HelpDesk.BusinessLayer.ISubscriberForJson>))]
    
    
    [JsonSerializable(typeof(HelpDesk.Models.TicketComment))]


    [JsonSerializable(typeof(Office365Utils.BatchJsonRespopnse))]
    [JsonSerializable(typeof(Office365Utils.JsonO365messages))]


    [JsonSerializable(typeof(HelpDesk.Models.TicketDetailsModelForAPI))]

    [JsonSerializable(typeof(HelpDesk.BusinessLayer.AIUtils.AISimilarArticles))]
    
    
    [JsonSerializable(typeof(HelpDesk.BusinessLayer.UserInfo))]

    [JsonSerializable(typeof(HelpDesk.BusinessLayer.IUserInfoLiteForJson))]
    


    internal partial class HdJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Writes one UserInfo as a flat JSON object, one member after another in a fixed order,
        /// without going through per-property metadata. Only the members listed below reach the
        /// output, so a new UserInfo property appears in JSON only once a line is added here.
        /// Writers that reuse this handler get the same key order.
        /// </summary>
        private void UserInfoSerializeHandler(Utf8JsonWriter writer, HelpDesk.BusinessLayer.UserInfo value)
        {
            // A null UserInfo becomes a single JSON null rather than an empty object, so a null
            // entry inside a list still leaves the list well formed.
            if (value is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                // The start-object call here must be balanced by the end-object call at the bottom
                // of this branch. Every write between them needs a property name, either passed to
                // WriteX or written just before the value.
                writer.WriteStartObject();
                writer.WriteNumber(PropName_UserID, value.UserID);
                // For the string members, a null value is written as a JSON null under its key, so
                // a missing username or email yields "Username":null and the key is not dropped.
                writer.WriteString(PropName_Username, value.Username);
                writer.WriteString(PropName_Email, value.Email);
                // The JSON key comes from PropName_IsAdmin while the value is read from
                // IsAdministrator, so renaming either side changes a different thing: the field
                // name changes the output key, the property name only the source.
                writer.WriteBoolean(PropName_IsAdmin, value.IsAdministrator);
                writer.WriteBoolean(PropName_Disabled, value.Disabled);
                writer.WriteString(PropName_FirstName, value.FirstName);
                writer.WriteString(PropName_LastName, value.LastName);
                writer.WriteString(PropName_Notes, value.Notes);
                writer.WriteString(PropName_Location, value.Location);
                writer.WriteString(PropName_Phone, value.Phone);
                writer.WriteString(PropName_CompanyName, value.CompanyName);
                writer.WriteString(PropName_DepartmentName, value.DepartmentName);
                writer.WriteString(PropName_IPAddress, value.IPAddress);
                writer.WriteString(PropName_HostName, value.HostName);
                writer.WriteString(PropName_Lang, value.Lang);
                writer.WriteString(PropName_UserAgent, value.UserAgent);
                writer.WriteString(PropName_AvatarURL, value.AvatarURL);
                writer.WriteString(PropName_Signature, value.Signature);
                writer.WriteString(PropName_Greeting, value.Greeting);
                // Nullable members are written in two steps: the key first, then the value through
                // JsonSerializer with the context's int? type info. A CompanyId of 42 gives
                // "CompanyId":42 and a missing one gives "CompanyId":null, with no extra nesting.
                writer.WritePropertyName(PropName_CompanyId);
                JsonSerializer.Serialize(writer, value.CompanyId, NullableInt32);
                writer.WritePropertyName(PropName_DepartmentID);
                JsonSerializer.Serialize(writer, value.DepartmentID, NullableInt32);

                // From here the output goes back to single-call writes for plain booleans and
                // strings. The nullable date members further down repeat the two-step pattern.
                writer.WriteBoolean(PropName_DarkMode, value.DarkMode);
                writer.WriteString(PropName_CompanyNotes, value.CompanyNotes);
                writer.WriteBoolean(PropName_SendEmail, value.SendEmail);
                writer.WriteBoolean(PropName_IsTech, value.IsTech);
                // LastSeen is a DateTime?, so it goes through the context's nullable DateTime type
                // info. When it has no value the key is still emitted, with null.
                writer.WritePropertyName(PropName_LastSeen);
                JsonSerializer.Serialize(writer, value.LastSeen, NullableDateTime);
                writer.WriteBoolean(PropName_IsManager, value.IsManager);
                writer.WriteBoolean(PropName_IsDepartmentManager, value.IsDepartmentManager);
                writer.WriteBoolean(PropName_TwoFactorAuthEnabled, value.TwoFactorAuthEnabled);

                writer.WriteBoolean(PropName_OutOfOffice, value.OutOfOffice);
                writer.WritePropertyName(PropName_LastPasswordChange);
                JsonSerializer.Serialize(writer, value.LastPasswordChange, NullableDateTime);
                // FullNameAndLogin and FullName are written as-is at the end of the object. They
                // are read through their getters at write time, so they reflect the object's state
                // at the moment of serialization.
                writer.WriteString(PropName_FullNameAndLogin, value.FullNameAndLogin);
                writer.WriteString(PropName_FullName, value.FullName);

                // Closes the object opened above. Leaving it out would leave the writer inside an
                // open object, so the next value written would land inside this user.
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Resolves the TicketComment type info on first read and keeps it in the backing field. It
        /// asks Options rather than calling Create_TicketComment directly, so the options' resolver
        /// chain and cache take part. Once the field is set, later reads return that same instance
        /// without touching Options again.
        /// </summary>
        public JsonTypeInfo<HelpDesk.Models.TicketComment> TicketComment { get { return _TicketComment ?? (_TicketComment = (JsonTypeInfo<HelpDesk.Models.TicketComment>)Options.GetTypeInfo(typeof(HelpDesk.Models.TicketComment))); } }
        /// <summary>
        /// Builds the JsonTypeInfo for TicketComment that Options hands back when the TicketComment
        /// property resolves it. If TryGetTypeInfoForRuntimeCustomConverter already produced a type
        /// info, that one is used as-is. Otherwise object metadata is built from the pieces below.
        /// Either way the result is tagged with this context before it is returned.
        /// </summary>
        private JsonTypeInfo<HelpDesk.Models.TicketComment> Create_TicketComment(JsonSerializerOptions options)
        {
            // Only when the helper reports false does the code fall through to hand-built
            // metadata. When it returns true, jsonTypeInfo already holds its result and the block
            // below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<HelpDesk.Models.TicketComment>(options, out JsonTypeInfo<HelpDesk.Models.TicketComment> jsonTypeInfo))
            {
                // Reading JSON into a TicketComment follows one path: the parameterless
                // constructor creates the object, then each property is assigned through its
                // setter. Both parameterized-constructor entries are null, so no constructor
                // arguments are matched against JSON keys. The property list is supplied lazily
                // through the initializer lambda, and writes can go straight to
                // TicketCommentSerializeHandler.
                JsonObjectInfoValues<HelpDesk.Models.TicketComment> objectInfo = new()
                {
                    ObjectCreator = static () => new HelpDesk.Models.TicketComment(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TicketCommentPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = TicketCommentSerializeHandler
                };

                // The library combines the options with the values above into a
                // JsonTypeInfo<TicketComment>. This result replaces whatever the out parameter
                // held from the failed try.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<HelpDesk.Models.TicketComment>(options, objectInfo);
                // A null NumberHandling sets no type-level override, so number reading and writing
                // for this type follow whatever the options say.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs in both branches so the returned type info always names this context as where
            // it came from, whether it was built here or came from the helper.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns one JsonPropertyInfo per TicketComment member, in the same order the serialize
        /// handler writes them. Each entry pairs a static getter and setter with the CLR property
        /// name. JsonPropertyName is left null, so the JSON key follows the property name as
        /// adjusted by the options' naming policy.
        /// </summary>
        private static JsonPropertyInfo[] TicketCommentPropInit(JsonSerializerOptions options)
        {
            // The array length must match the number of entries filled below. There are 19
            // members, stored at indexes 0 through 18, so adding a property means growing this
            // size and adding one more slot.
            var properties = new JsonPropertyInfo[19];
            // The getter and setter lambdas are static and take the object untyped, casting it to
            // TicketComment. Passing any other type fails at the cast, not here.
            JsonPropertyInfoValues<int> propertyInfo1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).CommentID,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).CommentID = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CommentID",
                JsonPropertyName = null
            };

            // Each CreatePropertyInfo call turns one values block into a property descriptor bound
            // to the same options, then stores it at the next index.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo1);

            JsonPropertyInfoValues<int> propertyInfo2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).IssueID,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).IssueID = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IssueID",
                JsonPropertyName = null
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo2);

            // UserID is an int? here, unlike the plain int IDs above. JSON null can therefore be
            // read into it and leaves the comment with no user.
            JsonPropertyInfoValues<int?> propertyInfo3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).UserID,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).UserID = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserID",
                JsonPropertyName = null
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo3);

            JsonPropertyInfoValues<string> propertyInfo4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).UserName,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).UserName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserName",
                JsonPropertyName = null
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo4);

            JsonPropertyInfoValues<string> propertyInfo5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).Email,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).Email = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo5);

            JsonPropertyInfoValues<string> propertyInfo6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).FirstName,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).FirstName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FirstName",
                JsonPropertyName = null
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo6);

            JsonPropertyInfoValues<string> propertyInfo7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).LastName,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).LastName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastName",
                JsonPropertyName = null
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo7);

            JsonPropertyInfoValues<bool> propertyInfo8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).IsSystem,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).IsSystem = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsSystem",
                JsonPropertyName = null
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo8);

            // CommentDate is a non-nullable DateTime, so incoming JSON must carry a date string. A
            // JSON null for it cannot be stored.
            JsonPropertyInfoValues<DateTime> propertyInfo9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).CommentDate,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).CommentDate = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CommentDate",
                JsonPropertyName = null
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo9);

            JsonPropertyInfoValues<bool> propertyInfo10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).ForTechsOnly,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).ForTechsOnly = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ForTechsOnly",
                JsonPropertyName = null
            };

            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo10);

            JsonPropertyInfoValues<string> propertyInfo11 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).Body,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).Body = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Body",
                JsonPropertyName = null
            };

            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo11);

            JsonPropertyInfoValues<string> propertyInfo12 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).TicketSubject,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).TicketSubject = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TicketSubject",
                JsonPropertyName = null
            };

            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo12);

            JsonPropertyInfoValues<string> propertyInfo13 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).Recipients,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).Recipients = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Recipients",
                JsonPropertyName = null
            };

            properties[12] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo13);

            JsonPropertyInfoValues<string> propertyInfo14 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).BouncedRecipients,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).BouncedRecipients = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BouncedRecipients",
                JsonPropertyName = null
            };

            properties[13] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo14);

            JsonPropertyInfoValues<string> propertyInfo15 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).BounceReason,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).BounceReason = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BounceReason",
                JsonPropertyName = null
            };

            properties[14] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo15);

            JsonPropertyInfoValues<string> propertyInfo16 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).EmailHeaders,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).EmailHeaders = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EmailHeaders",
                JsonPropertyName = null
            };

            properties[15] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo16);

            JsonPropertyInfoValues<int> propertyInfo17 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).InstanceID,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).InstanceID = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstanceID",
                JsonPropertyName = null
            };

            properties[16] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo17);

            // Attachments is typed as IEnumerable<FileAttachment>. On reading, the library has to
            // pick a concrete collection to create, and the setter receives that collection.
            JsonPropertyInfoValues<IEnumerable<HelpDesk.BusinessLayer.FileAttachment>> propertyInfo18 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).Attachments,
                Setter = static (obj, value) => ((HelpDesk.Models.TicketComment)obj).Attachments = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Attachments",
                JsonPropertyName = null
            };

            properties[17] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo18);

            // FirstNameOrUsername has a getter but a null Setter. It is written out, but a value
            // for it in incoming JSON has nowhere to go and is not stored.
            JsonPropertyInfoValues<string> propertyInfo19 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(HelpDesk.Models.TicketComment),
                Converter = null,
                Getter = static obj => ((HelpDesk.Models.TicketComment)obj).FirstNameOrUsername,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FirstNameOrUsername",
                JsonPropertyName = null
            };

            // The nineteenth entry, propertyInfo19, fills the last slot, index 18. After this
            // every element of the array is set.
            properties[18] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo19);

            return properties;
        }

        /// <summary>
        /// Writes one TicketComment as a JSON object with keys in the same order as
        /// TicketCommentPropInit, reading each property once. Nullable and collection members are
        /// handed to other serializers after their key is written.
        /// </summary>
        private void TicketCommentSerializeHandler(Utf8JsonWriter writer, HelpDesk.Models.TicketComment? value)
        {
            // A null comment becomes JSON null and the method returns at once, so no start-object
            // is written that would need closing.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            
            // Everything from here to the end-object call forms one object. Each value is preceded
            // by its key, either inside a WriteX call or through WritePropertyName.
            writer.WriteStartObject();
            writer.WriteNumber(PropName_CommentID, value.CommentID);
            writer.WriteNumber(PropName_IssueID, value.IssueID);
            // UserID may be null, so the key is written alone and the value goes through the
            // context's int? type info. A UserID of 7 yields "UserID":7 and an unset one yields
            // "UserID":null.
            writer.WritePropertyName(PropName_UserID);
            JsonSerializer.Serialize(writer, value.UserID, NullableInt32);
            writer.WriteString(PropName_UserName, value.UserName);
            writer.WriteString(PropName_Email, value.Email);
            writer.WriteString(PropName_FirstName, value.FirstName);
            writer.WriteString(PropName_LastName, value.LastName);
            writer.WriteBoolean(PropName_IsSystem, value.IsSystem);
            // Writing a DateTime through WriteString produces an ISO 8601 text value, not a
            // number, so readers see the date as a string.
            writer.WriteString(PropName_CommentDate, value.CommentDate);
            writer.WriteBoolean(PropName_ForTechsOnly, value.ForTechsOnly);
            writer.WriteString(PropName_Body, value.Body);
            writer.WriteString(PropName_TicketSubject, value.TicketSubject);
            writer.WriteString(PropName_Recipients, value.Recipients);
            writer.WriteString(PropName_BouncedRecipients, value.BouncedRecipients);
            writer.WriteString(PropName_BounceReason, value.BounceReason);
            writer.WriteString(PropName_EmailHeaders, value.EmailHeaders);
            // InstanceID is a plain int, so it is always written as a number, including zero.
            writer.WriteNumber(PropName_InstanceID, value.InstanceID);

            // The Attachments key is written first, and the attachment handler then writes exactly
            // one value after it, an array or null. A handler that wrote nothing or wrote a key of
            // its own would break the object.
            writer.WritePropertyName(PropName_Attachments);
            IEnumerableFileAttachmentSerializeHandler(writer, value.Attachments);

            // FirstNameOrUsername is read through its getter at this moment. It appears in the
            // output even though reading JSON back cannot set it.
            writer.WriteString(PropName_FirstNameOrUsername, value.FirstNameOrUsername);

            // Balances the start-object above. It has to come last so that every member, including
            // the attachments written by the other handler, ends up inside this comment's object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Uses the same lazy pattern as TicketComment. The first read asks Options for the
        /// TicketDetailsModelForAPI type info and stores it in the backing field, and later reads
        /// return the stored instance.
        /// </summary>
        public JsonTypeInfo<HelpDesk.Models.TicketDetailsModelForAPI> TicketDetailsModelForAPI { get { return _TicketDetailsModelForAPI ?? (_TicketDetailsModelForAPI = (JsonTypeInfo<HelpDesk.Models.TicketDetailsModelForAPI>)Options.GetTypeInfo(typeof(HelpDesk.Models.TicketDetailsModelForAPI))); } }
    }
}
