using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jitbit.Utils;

/// <summary>
/// Dates from the database are UTC without a kind; they are written with the "Z" so that clients convert them to local time.
/// </summary>
public class UtcDateTimeJsonConvertor : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetDateTime().ToUniversalTime();

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
