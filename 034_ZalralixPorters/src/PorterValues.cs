namespace Zalralix.Porters;

/// <summary>
/// A measurement a porter found in a vendor file: a named metric with a type.
/// </summary>
public sealed class PorterMetric
{
    /// <summary>
    /// Only the import context creates metrics, which keeps each id unique within one import.
    /// </summary>
    internal PorterMetric(string id, string name, PorterValueType type)
    {
        Id = id;
        Name = name;
        Type = type;
    }

    /// <summary>The metric's identifier, unique within an import.</summary>
    public string Id { get; }

    public string Name { get; }

    public PorterValueType Type { get; }

    public string? Unit { get; set; }

    public int? Decimals { get; set; }

    public PorterDisplay Display { get; set; }

    /// <summary>Free text describing the metric.</summary>
    public string? Description { get; set; }

    /// <summary>
    /// The category the vendor used; "custom" unless a porter sets one.
    /// </summary>
    public string Category { get; set; } = "custom";

    /// <summary>Further names for this metric, by key.</summary>
    public Dictionary<string, string> Names { get; } = [];
}

/// <summary>One series the vendor measures. Values appear in the order they were added.</summary>
public sealed class PorterMeasurement
{
    /// <summary>
    /// Repeated values for the same metric are kept as separate entries; nothing removes
    /// duplicates.
    /// </summary>
    private readonly List<PorterValue> _values = [];

    /// <summary>
    /// The index is the position in the context's list, counting from zero in creation order.
    /// </summary>
    internal PorterMeasurement(int index) => Index = index;

    public int Index { get; }

    public string? Name { get; set; }

    public DateTimeOffset? Timestamp { get; set; }

    public string? Batch { get; set; }

    public string? Comment { get; set; }

    /// <summary>The vendor's own identifier for this series.</summary>
    public string? SourceId { get; set; }

    public IReadOnlyList<PorterValue> Values => _values;

    public PorterMeasurement Value(string metricId, double value) => Add(metricId, value);

    public PorterMeasurement Value(string metricId, long value) => Add(metricId, value);

    /// <summary>
    /// A null string adds nothing and returns this measurement unchanged, so calls can still be
    /// chained.
    /// </summary>
    public PorterMeasurement Value(string metricId, string? value) =>
        value is null ? this : Add(metricId, value);

    public PorterMeasurement Value(string metricId, DateTime value) => Add(metricId, value);

    public PorterMeasurement Value(string metricId, bool value) => Add(metricId, value);

    /// <summary>
    /// The sequence is copied into a list at once, so later changes to the source are not seen.
    /// </summary>
    public PorterMeasurement Array(string metricId, IEnumerable<double> values) =>
        Add(metricId, values.ToList());

    public PorterMeasurement File(string metricId, string fileName, byte[] data, string mimeType) =>
        Add(metricId, new PorterFileValue(fileName, data, mimeType));

    /// <summary>A surface measurement as a row-major height map.</summary>
    public PorterMeasurement Heightmap(
        string metricId, int columns, int rows, IReadOnlyList<float> heights,
        double pixelSizeXmm, double pixelSizeYmm)
    {
        // Needs at least 1 x 1 and exactly columns * rows samples; for example 4 columns by 3 rows
        // need 12 heights.
        if (columns < 1 || rows < 1 || heights.Count != columns * rows) throw new ArgumentException($"A {columns} x {rows} height map needs {columns * rows} heights, not {heights.Count}.");
        // The heights are copied into a new array, so the caller may reuse its list afterwards.
        return Add(metricId, new PorterHeightmap(columns, rows, [.. heights], pixelSizeXmm, pixelSizeYmm));
    }

    private PorterMeasurement Add(string metricId, object value)
    {
        // Checked on every value kind; the id is not checked against defined metrics.
        if (string.IsNullOrWhiteSpace(metricId)) throw new ArgumentException("A value needs a metric id.");
        _values.Add(new PorterValue(metricId, value));
        return this;
    }
}

public sealed record PorterValue(string MetricId, object Value);

/// <summary>
/// A file stored as a value, with its bytes exactly as given.
/// </summary>
public sealed record PorterFileValue(string FileName, byte[] Data, string MimeType);

/// <summary>
/// A surface measurement: <c>Heights[row * Columns + column]</c>, one sample every
/// <see cref="PixelSizeXmm"/> x <see cref="PixelSizeYmm"/> millimetres.
/// </summary>
public sealed record PorterHeightmap(
    int Columns,
    int Rows,
    float[] Heights,
    double PixelSizeXmm,
    double PixelSizeYmm);
