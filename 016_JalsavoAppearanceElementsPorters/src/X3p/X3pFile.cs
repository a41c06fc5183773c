/*
 * Holds one X3P measurement as an immutable record: feature type, three axes, grid sizes, optional
 * instrument metadata, the measured heights with optional X and Y reference values, plus checksum
 * status and warnings. PointCount derives the expected point count from the sizes.
 */
namespace Jalsavo.AppearanceElements.Porters.Devices.X3p;

public sealed record X3pFile
{
    public string Revision { get; init; } = "ISO5436 - 2000";

    public required X3pFeatureType FeatureType { get; init; }

    public required X3pAxis X { get; init; }
    public required X3pAxis Y { get; init; }
    public required X3pAxis Z { get; init; }
    public double[]? Rotation { get; init; }
    public required long SizeX { get; init; }
    /// <summary>
    /// SizeY and SizeZ default to 1, so a record that sets only SizeX gives a PointCount equal to
    /// SizeX.
    /// </summary>
    public long SizeY { get; init; } = 1;
    public long SizeZ { get; init; } = 1;
    public bool IsList { get; init; }

    public DateTimeOffset? Date { get; init; }
    public string? Creator { get; init; }
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? Serial { get; init; }
    public string? Version { get; init; }
    public DateTimeOffset? CalibrationDate { get; init; }
    public string? ProbingType { get; init; }
    public string? ProbingIdentification { get; init; }
    public string? Comment { get; init; }
    public string? VendorSpecificId { get; init; }

    /// <summary>The measured heights, one per point.</summary>
    public required double[] Heights { get; init; }

    /// <summary>The X reference values, when present.</summary>
    public double[]? XValues { get; init; }

    /// <summary>The Y reference values, when present.</summary>
    public double[]? YValues { get; init; }

    /// <summary>False means at least one checksum did not match.</summary>
    public bool ChecksumsValid { get; init; } = true;
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// A list counts SizeX points alone; a grid multiplies all three sizes, e.g. 100 × 50 × 1 gives
    /// 5000.
    /// </summary>
    public long PointCount => IsList ? SizeX : SizeX * SizeY * SizeZ;
}
