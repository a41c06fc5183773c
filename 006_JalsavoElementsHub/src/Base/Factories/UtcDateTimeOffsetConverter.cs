using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalsavo.ElementsHub.Base.Factories;

/// <summary>
/// Writes a DateTimeOffset as UTC ISO 8601 with milliseconds and a "Z" suffix, for example
/// 2024-01-02T03:04:05.678Z. Reading keeps whatever offset the JSON carries.
/// </summary>
public class UtcDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.GetDateTimeOffset();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        Write(writer, value);
    }

    public static void Write(Utf8JsonWriter writer, DateTimeOffset value)
    {
        writer.WriteStringValue(Format(value));
    }

    public static string Format(DateTimeOffset value)
    {
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }
}
