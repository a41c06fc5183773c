using System.Security.Cryptography;

namespace Schema;

/// <summary>
/// Deterministic content hash for schemas.
/// </summary>
public static class SchemaHash
{
    /// <summary>
    /// Only identifiers count; edits to names, units or types leave it unchanged.
    /// </summary>
    public static string Compute(IEnumerable<string> metricIds)
    {
        // Duplicates are dropped and ids sorted ordinally, so input order and repeats never change
        // the hash.
        var ordered = string.Join('\n', metricIds
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal));

        var bytes = System.Text.Encoding.UTF8.GetBytes(ordered); // UTF-8, no BOM
        return Convert.ToHexStringLower(SHA256.HashData(bytes)); // 64 lowercase hex chars
    }
}
