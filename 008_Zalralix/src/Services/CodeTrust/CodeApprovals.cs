using System.Text.Json;

namespace Zalralix.Services.CodeTrust;

/// <summary>
/// The code the user has allowed, as the SHA-256 fingerprint of each file per project folder, kept in a JSON
/// file so an approval holds across sessions until a file changes.
/// </summary>
public sealed class CodeApprovals(string filePath)
{
    private readonly Lock _lock = new();
    private Dictionary<string, Dictionary<string, string>>? _approved;

    /// <summary>The approved fingerprint of the folder, null when it was never approved.</summary>
    public IReadOnlyDictionary<string, string>? Of(string folder)
    {
        using var hold = _lock.EnterScope();
        return Load().GetValueOrDefault(Path.GetFullPath(folder));
    }

    public void Approve(string folder, IReadOnlyDictionary<string, string> fingerprint)
    {
        using var hold = _lock.EnterScope();
        var approved = Load();
        approved[Path.GetFullPath(folder)] = new Dictionary<string, string>(fingerprint, StringComparer.Ordinal);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        AtomicFile.WriteAllText(filePath, JsonSerializer.Serialize(approved));
    }

    /// <summary>What waits for the user in the folder: nothing when its files match the approved fingerprint.</summary>
    public CodeReview? Review(CodeReviewKind kind, string folder, string name, IEnumerable<string> files, string? writtenBy = null)
    {
        var snapshot = CodeSnapshot.Read(folder, files);
        var approved = Of(folder);
        var changes = CodeChanges.Between(approved, snapshot.Fingerprint);
        return approved is not null && changes.IsEmpty
            ? null
            : new CodeReview(kind, Path.GetFullPath(folder), name, approved is null, changes, snapshot.Fingerprint) { WrittenBy = writtenBy };
    }

    private Dictionary<string, Dictionary<string, string>> Load()
    {
        if (_approved is not null) return _approved;
        try
        {
            _approved = File.Exists(filePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(filePath))
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            RLog.Warning(exception, "The code approvals {File} could not be read; every project asks again", filePath);
        }
        return _approved = new Dictionary<string, Dictionary<string, string>>(_approved ?? [], StringComparer.OrdinalIgnoreCase);
    }
}
