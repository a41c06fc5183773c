/*
 * Parses schema JSON from a stream or string, using the shared serializer options.
 */
using System.Text.Json;

namespace Schema;

public class SchemaDeserializer
{
    public static async Task<Schema> Deserialize(Stream schema)
    {
        var result = await JsonSerializer.DeserializeAsync<Schema>(schema, SchemaSerializerOptions.Default);

        // The ! only silences the nullable warning, so a JSON null literal still returns null.
        return result!;
    }

    public static Schema Deserialize(string schema)
    {
        var result = JsonSerializer.Deserialize<Schema>(schema, SchemaSerializerOptions.Default);

        return result!;
    }
}
