namespace Zalralix.Services;

/// <summary>
/// One image source a measurement offers: its id, label, whether it is a height
/// map, its unit, how many images it holds and the formats it can be had in.
/// </summary>
public sealed record MeasurementImageSource(
    string Id,
    string Label,
    bool IsHeightmap,
    string Unit,
    int ImageCount,
    System.Collections.Generic.IReadOnlyList<string> Formats);

/// <summary>
/// One decoded image: its bytes, dimensions and optional pixel size in millimetres.
/// </summary>
public sealed record MeasurementImageFile(
    byte[] Content,
    int Columns,
    int Rows,
    double? PixelSizeXMm = null,
    double? PixelSizeYMm = null);
