namespace Zalralix.Services.CodeTrust;

using System.Text;

/// <summary>
/// What changed between the code approved and the code now loaded, kept as three groups.
/// </summary>
/// <param name="Added">In the code now, but not in what was approved.</param>
/// <param name="Changed">In both, but no longer the same.</param>
/// <param name="Removed">Approved before, gone now.</param>
public sealed record CodeChanges(IReadOnlyList<string> Added, IReadOnlyList<string> Changed, IReadOnlyList<string> Removed)
{
    /// <summary>
    /// True only when all three groups are empty, which is what CodeFingerprint.Same treats as
    /// "nothing to review".
    /// </summary>
    public bool IsEmpty => Added.Count == 0 && Changed.Count == 0 && Removed.Count == 0;
    public int Count => Added.Count + Changed.Count + Removed.Count;

    /// <summary>
    /// A null approval is treated as empty, so every current file lands in Added and nothing in
    /// Changed or Removed.
    /// </summary>
    public static CodeChanges Between(IReadOnlyDictionary<string, string>? approved,
        IReadOnlyDictionary<string, string> current)
    {
        var before = approved ?? new Dictionary<string, string>();
        var now = current;

        // Each group is sorted ordinally so the lists are stable for display and comparison;
        // hashes compare case-insensitively, so "AB" and "ab" are not a change. Example: approved
        // {a=1,b=2}, current {b=3,c=4} gives Added [c], Changed [b], Removed [a].
        return new(now.Keys.Where(file => !before.ContainsKey(file)).Order(StringComparer.Ordinal).ToList(),
            now.Where(file => before.TryGetValue(file.Key, out var hash)
                              && !string.Equals(hash, file.Value, StringComparison.OrdinalIgnoreCase))
               .Select(file => file.Key).Order(StringComparer.Ordinal).ToList(),
            before.Keys.Where(file => !now.ContainsKey(file)).Order(StringComparer.Ordinal).ToList());
    }
}

/// <summary>
/// The identity of what's being reviewed — a user tool or a porter.
/// </summary>
/// <param name="Path">
/// The file type's root, or "" when its files live loose in it.
/// </param>
/// <param name="NeverApproved">
/// Nothing here has been judged before, so the review reads the existing code rather than a diff
/// against a state that never existed.
/// </param>
/// <param name="Fingerprint">
/// Each file's SHA-256 when the review formed, keyed relative-and-slash-separated. An unreadable
/// file is recorded as unreadable rather than omitted.
/// </param>
public sealed record CodeReview(CodeReviewKind Kind, string Path, string Name, bool NeverApproved, CodeChanges? Changes,
    IReadOnlyDictionary<string, string> Fingerprint)
{
    /// <summary>The process that wrote <see cref="Fingerprint"/>'s hashes, when known.</summary>
    public string? WrittenBy { get; init; }

    /// <summary>
    /// Stable across re-renders while the work is the same, so dismissing it survives the props
    /// being rebuilt; a new edit changes a hash and so a new signature.
    /// </summary>
    public string Signature =>
        $"{Kind}|{Path}|{string.Join(",", Fingerprint.OrderBy(file => file.Key, StringComparer.Ordinal).Select(file => $"{file.Key}={file.Value}"))}";
}

/// <summary>
/// A folder's code files as read from disk, held as raw bytes and keyed by relative,
/// slash-separated path, together with their fingerprint.
/// </summary>
public sealed class CodeSnapshot
{
    /// <summary>
    /// Raw bytes are kept alongside the fingerprint so content can be shown later exactly as it was
    /// hashed, without re-reading a file that may since have changed.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files;

    private CodeSnapshot(string root, Dictionary<string, byte[]> files)
    {
        Root = root;
        _files = files;
        // Computed once at construction; a null entry becomes the unreadable sentinel here.
        Fingerprint = files.ToDictionary(file => file.Key, file => CodeFingerprint.Hash(file.Value), StringComparer.Ordinal);
    }

    public string Root { get; }

    /// <summary>Each file's hash, keyed relative and slash-separated; an unreadable file maps to
    /// <see cref="CodeFingerprint.Unreadable"/>.</summary>
    public IReadOnlyDictionary<string, string> Fingerprint { get; }

    public IEnumerable<string> Keys => _files.Keys;
    public int Count => _files.Count;

    /// <summary>
    /// If two paths map to the same key, the later one overwrites the earlier.
    /// </summary>
    public static CodeSnapshot Read(string root, IEnumerable<string> files)
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var file in files)
            entries[CodeFingerprint.Key(root, file)] = ReadOnce(file);
        return new CodeSnapshot(root, entries);
    }

    /// <summary>A snapshot of texts held in memory rather than read from disk, fingerprinted by
    /// their UTF-8 bytes.</summary>
    public static CodeSnapshot FromTexts(string root, IReadOnlyDictionary<string, string> texts) =>
        new(root, texts.ToDictionary(text => text.Key, text => Encoding.UTF8.GetBytes(text.Value), StringComparer.Ordinal));

    public bool Contains(string key) => _files.ContainsKey(key);
    public byte[]? Content(string key) => _files.GetValueOrDefault(key);
    /// <summary>
    /// Reverses Key: slashes are turned back into the platform separator before joining with Root.
    /// </summary>
    public string PathOf(string key) => Path.Combine(Root, key.Replace('/', Path.DirectorySeparatorChar));
    public string KeyOf(string path) => CodeFingerprint.Key(Root, path);

    /// <summary>The files below one folder only, keyed relative to that folder.</summary>
    public CodeSnapshot Below(string folderKey)
    {
        // An empty key means the root itself, so the whole snapshot is returned unchanged.
        if (folderKey.Length == 0) return this;
        // The trailing slash keeps "ab" from matching files under "abc"; a key such as "ab/" is
        // normalised first.
        var prefix = folderKey.TrimEnd('/') + "/";
        return new CodeSnapshot(PathOf(folderKey),
            _files.Where(file => file.Key.StartsWith(prefix, StringComparison.Ordinal))
                  .ToDictionary(file => file.Key[prefix.Length..], file => file.Value, StringComparer.Ordinal));
    }

    // A file that can't be read — missing, locked or denied — becomes null, which hashes as
    // unreadable rather than crashing the card.
    private static byte[]? ReadOnce(string file)
    {
        try
        {
            // Sharing read-write and delete lets the file be read while an editor or compiler
            // holds it open.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException
            or IOException or UnauthorizedAccessException)
        { return null; }
    }
}

/// <summary>What kind of code waits for review.</summary>
public enum CodeReviewKind
{
    StepProject,
    EmbeddedRecipe,
    PorterFolder
}
