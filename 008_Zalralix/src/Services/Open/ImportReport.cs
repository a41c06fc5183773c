namespace Zalralix.Services.Open;

/// <summary>
/// What an import actually wrote, and where the source bundle demanded
/// something else. Shared across concurrent measurement imports, so
/// every mutation takes the lock.
/// </summary>
public sealed class ImportReport
{
    private readonly Lock _lock = new();
    private readonly List<string> _measurementIds = [];
    private readonly List<ImportDuplicate> _duplicates = [];

    public IReadOnlyList<string> MeasurementIds
    {
        // Imports may report the same id more than once, so the getter removes duplicates, keeping
        // first-seen order, and returns a copy taken under the lock.
        get { lock (_lock) return _measurementIds.Distinct().ToList(); }
    }

    /// <summary>
    /// Duplicate references the source bundle declared, for user review.
    /// </summary>
    public IReadOnlyList<ImportDuplicate> Duplicates
    {
        // A copy is returned so callers can enumerate it while other imports keep adding.
        get { lock (_lock) return _duplicates.ToList(); }
    }

    public void Wrote(IEnumerable<string> measurementIds)
    {
        // The ids are enumerated inside the lock, so a lazy sequence runs while other imports
        // wait.
        lock (_lock) _measurementIds.AddRange(measurementIds);
    }

    public void Found(ImportDuplicate duplicate)
    {
        lock (_lock) _duplicates.Add(duplicate);
    }
}

/// <summary>
/// One duplicate the source bundle declared, whatever was done about it,
/// so a user can review what an import did. The source measurement and
/// its bundle are always recorded, and <see cref="CopySourceId"/> names
/// the measurement a copy was taken from.
/// </summary>
public sealed record ImportDuplicate(string SourceId, string Action, string MeasurementId, string BundleId, string? CopySourceId = null);
