namespace Zalralix.Porters;

/// <summary>
/// One measurement point produced by an importer (a file-mode porter such as GoCator/XYZ) or by
/// the say-based extractor. Immutable, so a list of readings can be edited with <c>with</c>
/// expressions and handed back whole.
/// </summary>
public sealed record PorterJobReading
{
    /// <summary>
    /// The measurement this point belongs to. Importers may leave it empty.
    /// </summary>
    public String MeasurementId { get; init; } = "";

    /// <summary>The point's name, e.g. <c>FIXX</c> or <c>ULZX</c>.</summary>
    public String? Name { get; init; }

    /// <summary>When the point was taken, or <c>null</c> if the source had no timestamp.</summary>
    public DateTimeOffset? Timestamp { get; init; }

    /// <summary>
    /// Numeric data keyed by name — <c>x</c>/<c>y</c>/<c>z</c> for a coordinate point, the capture
    /// group names for a roughness parameter, and so on.
    /// </summary>
    public IReadOnlyDictionary<String, Double> Values { get; init; } = new Dictionary<String, Double>();

    /// <summary>Text data keyed by name — e.g. the say-based extractor's <c>STDO</c>.</summary>
    public IReadOnlyDictionary<String, String> Texts { get; init; } = new Dictionary<String, String>();
}
