namespace Zalralix.Services;

/// <summary>A table a catalogue target already sits in, which the operator may add it to again.</summary>
public record PlacementTable(string BundleId, string Name, int Count);

/// <summary>What a catalogue target is worth asking about being brought in.</summary>
public record PlacementContext(
    string FileName,
    string TargetName,
    int Count,
    IReadOnlyList<PlacementTable> Tables);
