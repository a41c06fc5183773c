using System.Security.Cryptography;
using System.Text;

namespace Zalralix.Services.CodeTrust;

/// <summary>
/// SHA-256 fingerprints of a folder's code files, keyed by relative, slash-separated path, and the
/// comparison of a current fingerprint against an approved one.
/// </summary>
public static class CodeFingerprint
{
    /// <summary>
    /// Sentinel stored in place of a hash for a file that couldn't be read, so it compares as
    /// different from any real hash and from a missing key.
    /// </summary>
    public const string Unreadable = "unreadable";

    /// <summary>
    /// One folder's files as review sees them — relative, slash-separated path to the SHA-256 that
    /// fingerprints. An unreadable file is a distinct value rather than being skipped (which would
    /// turn it into a deletion) or hashing its name (which would read as an edit).
    /// </summary>
    public static Dictionary<string, string> Of(string root, IEnumerable<string> files) =>
        new(CodeSnapshot.Read(root, files).Fingerprint, StringComparer.Ordinal);

    /// <summary>
    /// Keys must come out the same on every platform, so backslashes become slashes; a file outside
    /// root yields a "../" key rather than failing.
    /// </summary>
    public static string Key(string root, string file) =>
        Path.GetRelativePath(root, file).Replace('\\', '/');

    /// <summary>Whether the current fingerprint matches an approved one exactly — no file added,
    /// changed or removed; false when nothing was approved.</summary>
    public static bool Same(IReadOnlyDictionary<string, string>? approved, IReadOnlyDictionary<string, string> current) =>
        approved is not null && CodeChanges.Between(approved, current).IsEmpty;

    /// <summary>
    /// Null content means the read failed and maps to the sentinel; hashes are lowercase hex, 64
    /// characters.
    /// </summary>
    public static string Hash(byte[]? content) =>
        content is null ? Unreadable : Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    /// <summary>
    /// One value for the whole folder, independent of file order.
    /// </summary>
    public static string Combined(IReadOnlyDictionary<string, string> fingerprint)
    {
        var builder = new StringBuilder();
        // Ordinal sort fixes the order, so two dictionaries with equal entries give the same
        // combined hash whatever their insertion order.
        foreach (var file in fingerprint.OrderBy(file => file.Key, StringComparer.Ordinal))
            builder.Append(file.Key).Append('=').Append(file.Value.ToLowerInvariant()).Append('\n');
        // Each line is "key=hash\n"; lowercasing the value lets an uppercase stored hash match a
        // freshly computed one.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }
}
