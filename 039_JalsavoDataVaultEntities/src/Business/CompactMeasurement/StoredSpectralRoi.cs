namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Persists spectral plot markers (ROIs) on the wavelength axis for a measurement.
/// Coordinates are stored in plot units: X = wavelength in nm, Y = value on that series' vertical (Y1, left) axis.
/// </summary>
public record StoredSpectralRoi
{
    /// <summary>Gets the store-local stable identity.</summary>
    public required string Id { get; set; }

    /// <summary>Gets the measurement that this region belongs to.</summary>
    public required string MeasurementId { get; set; }

    /// <summary>Gets the optional label shown on the plot.</summary>
    public string Name { get; set; } = "";

    /// <summary>Gets the geometry kind understood by the spectral plot editor.</summary>
    public string Shape { get; set; } = "Rectangle";

    /// <summary>Gets the region origin on the wavelength axis, in nanometres.</summary>
    public double X { get; set; }

    /// <summary>Gets the region origin on the response axis.</summary>
    public double Y { get; set; }

    /// <summary>Gets the width in wavelength, in nanometres (only for a rectangle shape).</summary>
    public double Width { get; set; }

    /// <summary>Gets the height in response-axis units (only for a rectangle shape).</summary>
    public double Height { get; set; }

    /// <summary>Gets the CSS colour for the polygon edge and fill.</summary>
    public string? Colour { get; set; }

    /// <summary>Gets a value indicating whether the plot hides this region by default.</summary>
    public bool Hidden { get; set; }

    /// <summary>Gets the lower wavelength bound of the integration window, independent of the polygon.</summary>
    public double? WavelengthMin { get; set; }

    /// <summary>Gets the upper wavelength bound of the integration window, independent of the polygon.</summary>
    public double? WavelengthMax { get; set; }

    /// <summary>Gets the external row identity, never exposed as a service id.</summary>
    public string? RowSourceId { get; set; }
}
