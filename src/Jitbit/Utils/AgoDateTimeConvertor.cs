using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jitbit.Utils;

/// <summary>
/// Writes a UTC date of the last 48 hours as relative text ("5 minutes ago", "3 hours ago"), an older one as "yyyy-MM-dd".
/// </summary>
public class AgoDateTimeConvertor : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetDateTime();

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        var ago = DateTime.UtcNow - value;
        writer.WriteStringValue(
            ago >= TimeSpan.FromHours(48) ? value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : ago.TotalMinutes < 1 ? "just now"
            : ago.TotalHours < 1 ? $"{(int)ago.TotalMinutes} minute{((int)ago.TotalMinutes == 1 ? "" : "s")} ago"
            : $"{(int)ago.TotalHours} hour{((int)ago.TotalHours == 1 ? "" : "s")} ago");
    }
}
