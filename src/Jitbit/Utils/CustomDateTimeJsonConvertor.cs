/*
 * A System.Text.Json converter that writes and reads DateTime values as text in one settable
 * format, always with the invariant culture.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jitbit.Utils;

/// <summary>
/// Writes and reads dates in <see cref="DateFormatString"/>.
/// </summary>
public class CustomDateTimeJsonConvertor : JsonConverter<DateTime>
{
    /// <summary>
    /// Read and Write both use this format, so text written under one value reads back only while
    /// the format is unchanged.
    /// </summary>
    public string DateFormatString { get; set; }

    /// <summary>
    /// ParseExact throws FormatException on any text that does not follow the format exactly.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTime.ParseExact(reader.GetString(), DateFormatString, CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(DateFormatString, CultureInfo.InvariantCulture));
}
