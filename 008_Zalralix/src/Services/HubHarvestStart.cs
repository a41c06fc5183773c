namespace Zalralix.Services;

/// <summary>
///   What a harvest is asked to build: the scans in order, what each of them already holds, the level to build,
///   the address to reach the station at, and whether to download again.
/// </summary>
public sealed record HubHarvestStart( IReadOnlyList<string> MeasIds, IReadOnlyDictionary<string, string> Holdings,
	string Level = HubHarvestLevels.MapsSurface, string? Address = null, bool Redownload = false );
