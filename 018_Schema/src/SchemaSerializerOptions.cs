/*
 * One shared options instance keeps serialization and deserialization consistent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Schema;

public static class SchemaSerializerOptions
{
    /// <summary>
    /// Reading accepts property names in any casing, while writing emits camelCase.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };
}
