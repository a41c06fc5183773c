using System.Text.RegularExpressions;

namespace Jalsavo.AppearanceElements.Porters.Devices.QuickReport;

internal static class QuickReportMetricIds
{
    /// <summary>The metric id of a reading key: "QR_" and the key in capitals, e.g. "gloss60" gives "QR_GLOSS60".</summary>
    public static string ForKey(string key) =>
        "QR_" + Regex.Replace(key.Trim(), "[^A-Za-z0-9]+", "_").ToUpperInvariant();
}
