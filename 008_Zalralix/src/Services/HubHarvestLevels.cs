namespace Zalralix.Services;

/// <summary>
///   What the station's harvest endpoint will build, least to most.
/// </summary>
public static class HubHarvestLevels
{
	/// <summary>
	/// The order in All sets the rank, not these strings. Rank ignores case, so "MAPS" ranks 1.
	/// </summary>
	public const string Rows = "rows";
	public const string Maps = "maps";
	public const string MapsSurface = "mapsSurface";
	/// <summary>
	/// Ranks 3, the top. So Covers("full", "maps") is true (3 &gt;= 1), while Covers(null, "rows")
	/// is false because null ranks -1.
	/// </summary>
	public const string Full = "full";

	/// <summary>The ladder, least to most.</summary>
	public static readonly IReadOnlyList<string> All = [Rows, Maps, MapsSurface, Full];

	/// <summary>
	///   Where a level sits in the ladder - -1 for a word the ladder does not hold.
	/// </summary>
	public static int Rank( string? level ) => level == null ? -1 : All.ToList().FindIndex( known =>
		string.Equals( known, level, StringComparison.OrdinalIgnoreCase ) );

	/// <summary>
	///   Whether what a scan already holds is enough for what an analysis wants. A word the ladder does not hold covers
	///   nothing and is covered by nothing.
	/// </summary>
	public static bool Covers( string? held, string wanted ) => Rank( held ) >= Rank( wanted ) && Rank( wanted ) >= 0;
}
