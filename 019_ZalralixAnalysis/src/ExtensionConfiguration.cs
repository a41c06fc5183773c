/*
 * Holds extension settings as normalized JSON text: the input is parsed and re-serialized, so
 * formatting differences disappear, and blank or unparsable input becomes "{}". A short SHA-256
 * fingerprint of that normalized text is kept beside it. Read<T> deserializes the stored text
 * without regard to property-name case and returns a new T instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalralix.Analysis;

public sealed record ExtensionConfiguration
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public ExtensionConfiguration(string json)
    {
        Json = Normalize(json);
        // Hashing the normalized text makes inputs that differ only in whitespace share a hash;
        // keeping the first 8 digest bytes gives 16 lowercase hex characters.
        Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json))[..8]).ToLowerInvariant();
    }

    public static ExtensionConfiguration Empty { get; } = new("{}");

    public string Json { get; }

    public string Hash { get; }

    public T Read<T>() where T : new()
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(Json, ReadOptions);
            // A JSON array or number in Json makes Deserialize throw for object types, which lands
            // in the catch below.
            return value ?? new T();
        }
        catch (JsonException)
        {
            return new T();
        }
    }

    private static string Normalize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "{}";
        }

        try
        {
            // The literal null parses to a null node, which also falls back to "{}".
            return JsonNode.Parse(json)?.ToJsonString() ?? "{}";
        }
        catch (JsonException)
        {
            return "{}";
        }
    }
}
