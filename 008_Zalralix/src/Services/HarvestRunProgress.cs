namespace Zalralix.Services;

/// <summary>Progress snapshot for the bundle harvest runner.</summary>
public sealed record HarvestRunProgress(
    int Selected,
    int DealtWith,
    long BytesDownloaded,
    string Label,
    int Added,
    int Changed,
    int NotImported);
