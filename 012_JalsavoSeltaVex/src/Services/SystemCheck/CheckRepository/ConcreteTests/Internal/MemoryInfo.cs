using System.Globalization;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests.Internal;

/// <summary>
/// Memory readings shared by the memory checks.
/// </summary>
internal static class MemoryInfo
{
    /// <summary>
    /// Reads a /proc/meminfo field (in KiB) as GiB; null when it cannot be read.
    /// </summary>
    public static double? ReadLinuxGib(string field)
    {
        try
        {
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith(field + ":", StringComparison.Ordinal));
            var value = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
            return value != null ? double.Parse(value, CultureInfo.InvariantCulture) / (1024.0 * 1024.0) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares a reading in GiB against the "minimum" option.
    /// </summary>
    public static (SystemCheckStatus, string?) Compare(double? gib, SystemCheckOptions? options, string detailKey, double defaultMinimum = 8)
    {
        var failStatus = options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed;
        if (gib == null)
            return (failStatus, "❌ " + RText.Get("Check.MemoryCheck.Unavailable"));

        var minimum = double.TryParse(options?.Options.GetValueOrDefault("minimum"), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : defaultMinimum;
        var passed = gib.Value >= minimum;
        var detail = (passed ? Constants.PassedSymbol : "❌") + " " + RText.Get(detailKey, Math.Round(gib.Value, 1), minimum);
        return (passed ? SystemCheckStatus.Passed : failStatus, detail);
    }
}
