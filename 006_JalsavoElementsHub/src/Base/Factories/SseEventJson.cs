/*
 * Builds one shared JsonSerializerOptions when the type is first initialised, using web defaults
 * (camelCase names, case-insensitive reading) plus an enum-string converter and plain and nullable
 * DateTimeOffset converters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalsavo.ElementsHub.Base.Factories;

public static class SseEventJson
{
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        o.Converters.Add(new JsonLowerCamelCaseStringEnumConverter());
        o.Converters.Add(new UtcDateTimeOffsetConverter());
        o.Converters.Add(new UtcNullableDateTimeOffsetConverter());
        return o;
    }
}
