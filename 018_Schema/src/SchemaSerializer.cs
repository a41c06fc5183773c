/*
 * Writes a schema as indented camelCase JSON and omits null-valued properties.
 */
using System.Text.Json;

namespace Schema;

public class SchemaSerializer
{
    public static string Serialize(Schema schema)
    {
        return JsonSerializer.Serialize(schema, SchemaSerializerOptions.Default);
    }
}
