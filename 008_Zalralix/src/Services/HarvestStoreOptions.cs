namespace Zalralix.Services;

/// <summary>
/// How a harvested result is stored: whole, or partially with only the accepted changes.
/// </summary>
public sealed record HarvestStoreOptions(bool Partial = false, IReadOnlySet<string>? AcceptedChanges = null)
{
    /// <summary>
    /// Shared instance for the default: stored whole, with no accepted-change filter.
    /// </summary>
    public static HarvestStoreOptions Complete { get; } = new(false, null);
}
