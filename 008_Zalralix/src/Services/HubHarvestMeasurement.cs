namespace Zalralix.Services;

/// <summary>One measurement of a batch on the instrument, with its size at each harvest level and per content kind.</summary>
public sealed record HubHarvestMeasurement
{
    public required string MeasId { get; init; }

    /// <summary>0 for a batch average, otherwise the measurement's number.</summary>
    public int Count { get; init; }

    public string? Timestamp { get; init; }
    public string? Algorithm { get; init; }
    public string? Surface { get; init; }
    public string? Project { get; init; }
    public bool HashPending { get; init; }
    public long RowsBytes { get; init; }
    public long MapsBytes { get; init; }
    public long MapsSurfaceBytes { get; init; }
    public long FullBytes { get; init; }

    /// <summary>Bytes per content kind (<see cref="HubHarvestContents"/>).</summary>
    public IReadOnlyDictionary<string, long> Contents { get; init; } = new Dictionary<string, long>();

    /// <summary>The bytes a harvest at <paramref name="level"/> fetches.</summary>
    public long BytesAt(string level) => level switch
    {
        HubHarvestLevels.Rows => RowsBytes,
        HubHarvestLevels.Maps => MapsBytes,
        HubHarvestLevels.MapsSurface => MapsSurfaceBytes,
        _ => FullBytes
    };

    /// <summary>Whether the instrument holds content of this kind for the measurement.</summary>
    public bool Holds(string kind) => BytesOf(kind) > 0;

    public long BytesOf(string kind) => Contents.TryGetValue(kind, out var bytes) ? bytes : 0;
}

/// <summary>One batch on the instrument.</summary>
public sealed record HubHarvestBatch
{
    public required int Batch { get; init; }
    public string? Name { get; init; }
    public int MeasurementCount { get; init; }
    public bool HasAverage { get; init; }
    public string? FirstTimestamp { get; init; }
    public string? LastTimestamp { get; init; }
    public IReadOnlyList<string> Surfaces { get; init; } = [];
    public IReadOnlyList<string> Algorithms { get; init; } = [];
    public IReadOnlyList<string> Projects { get; init; } = [];
    public int HashPending { get; init; }
    public long RowsBytes { get; init; }
    public long MapsBytes { get; init; }
    public long MapsSurfaceBytes { get; init; }
    public long FullBytes { get; init; }
    public IReadOnlyList<HubHarvestMeasurement> Measurements { get; init; } = [];
}

/// <summary>The content kinds a harvest fetches, and at which level each is fetched.</summary>
public static class HubHarvestContents
{
    public const string Data = "data";
    public const string Maps = "maps";
    public const string SurfaceImage = "surfaceImage";
    public const string ResultImages = "resultImages";
    public const string Captures = "captures";

    public static readonly IReadOnlyList<string> All = [Data, Maps, SurfaceImage, ResultImages, Captures];

    /// <summary>Whether a harvest at <paramref name="level"/> fetches content of <paramref name="kind"/>.</summary>
    public static bool FetchedAt(string level, string kind) => level switch
    {
        HubHarvestLevels.Rows => kind == Data,
        HubHarvestLevels.Maps => kind is Data or Maps,
        HubHarvestLevels.MapsSurface => kind is Data or Maps or SurfaceImage,
        _ => true
    };

    /// <summary>Whether a device of this class sends its data export files with the rows (every harvesting class does).</summary>
    public static bool SendsDataExports(string? deviceClass) => !string.IsNullOrEmpty(deviceClass);
}
