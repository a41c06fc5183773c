namespace Zalralix.Services;

/// <summary>
/// A picture and the cells spanning it.
/// </summary>
public sealed record ShapeOverlay(string Image, int Width, int Height, IReadOnlyList<OverlayShape> Shapes);

/// <summary>
/// One cell's rectangle, its group and label, and the metrics that measured it, each with the index
/// it holds in the flat metric list.
/// </summary>
public sealed record OverlayShape(string Kind, int X, int Y, int Width, int Height, string Group, string Label, IReadOnlyList<OverlayMetric>? Metrics = null);

/// <summary>A metric a cell measures, and the index it holds in the flat metric list.</summary>
public sealed record OverlayMetric(string Id, int Index);
