namespace Jalsavo.AppearanceElements.Porters.Devices.QuickReport;

/// <summary>
/// The header labels Quick Report writes, in English and German, for each key and unit.
/// </summary>
internal static class QuickReportLabels
{
    public static readonly Dictionary<string, string[]> Measurement = new()
    {
        ["localId"] = ["Local ID", "Local Id", "ID", "Lokale ID"],
        ["name"] = ["Name"],
        ["device"] = ["Device", "Gerät"],
        ["serialNumber"] = ["Serial number", "Serial Number", "Seriennummer"],
        ["timestamp"] = ["Timestamp", "Date", "Zeitstempel", "Datum"],
        ["thickness"] = ["Thickness", "Schichtdicke"],
        ["haze"] = ["Haze"],
    };

    public static readonly Dictionary<string, string[]> Unit = new()
    {
        ["mm"] = ["mm", "millimetre", "millimeter"],
        ["mil"] = ["mil", "mils"],
        ["inch"] = ["inch", "in", "\""],
        ["µm"] = ["µm", "um", "micron"],
    };
}
