/*
 * Converts nullable DateTimeOffset values: JSON null reads and writes as null, and any present
 * value is written through UtcDateTimeOffsetConverter.Write so both converters emit the same text.
 */
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalsavo.ElementsHub.Base.Factories;

public class UtcNullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Non-null tokens go through the reader's own date parsing, which throws on non-date
        // input.
        return reader.TokenType == JsonTokenType.Null ? null : reader.GetDateTimeOffset();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            UtcDateTimeOffsetConverter.Write(writer, value.Value);
    }
}
