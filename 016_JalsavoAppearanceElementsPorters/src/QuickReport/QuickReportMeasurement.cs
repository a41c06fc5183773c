namespace Jalsavo.AppearanceElements.Porters.Devices.QuickReport;

/// <summary>
/// One parsed Quick Report measurement, from a CSV row or a job file, before it becomes a tuple.
/// </summary>
internal sealed class QuickReportMeasurement
{
    public string? Name { get; set; }
    public string? Comment { get; set; }
    public string? Project { get; set; }
    public string? Device { get; set; }
    public string? SerialNumber { get; set; }
    public DateTimeOffset? Timestamp { get; set; }

    /// <summary>Stands in for serial and time in the source id when there is no timestamp.</summary>
    public string FallbackId { get; set; } = "";

    public string? GroupIdentifier { get; set; }
    public string? GroupLabel { get; set; }
    public string[]? Tags { get; set; }

    /// <summary>The readings as the device wrote them, keyed by measurement key.</summary>
    public List<(string Key, string Raw)> Values { get; } = [];

    /// <summary>The sensor traces, each an optional key with its (axis, value) points.</summary>
    public List<(string? Key, List<(double Axis, double Value)> Points)> Curves { get; } = [];

    public (byte[] Bytes, string MimeType)? PartImage { get; set; }
}
