/*
 * Predicts a harvest's duration by summing a time for each measurement. Each measurement counts
 * the longer of its transfer time at the link speed and a conversion time, plus one round trip and
 * a small rows overhead. The result is null unless the link has a positive speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services;

public static class HarvestEstimate
{
    private const double ConvertSecondsWithFiles = 0.6;
    private const double ConvertSecondsRowsOnly = 0.05;
    private const double RowsSecondsBeyondRoundTrip = 0.03;

    private const double OptimapConvertBytesPerSecond = 11.0e6;

    public static TimeSpan? For(IEnumerable<HubHarvestMeasurement> measurements, string level,
        HubLinkSpeed? link, string? deviceClass = null)
        => For(measurements.Select(measurement => measurement.BytesAt(level)), level, link, deviceClass);

    public static TimeSpan? For(IEnumerable<long> bytesPerMeasurement, string level,
        HubLinkSpeed? link, string? deviceClass = null)
    {
        if (link?.MegabytesPerSecond is not double megabytes || megabytes <= 0)
        {
            return null;
        }

        double bytesPerSecond = megabytes * 1_000_000;
        double convert = level == "rows" ? ConvertSecondsRowsOnly : ConvertSecondsWithFiles;
        double rows = link.LatencyMilliseconds / 1000d + RowsSecondsBeyondRoundTrip;
        // For optimap devices outside the rows level, conversion also scales with bytes but never
        // drops below the fixed time.
        bool optimap = level != "rows"
            && string.Equals(deviceClass, "optimap", StringComparison.OrdinalIgnoreCase);
        // For example, 5 MB on a 10 MB/s link with files gives max(0.5, 0.6) = 0.6 s plus the rows
        // term.
        return TimeSpan.FromSeconds(bytesPerMeasurement.Sum(bytes =>
            Math.Max(bytes / bytesPerSecond,
                optimap ? Math.Max(convert, bytes / OptimapConvertBytesPerSecond) : convert) + rows));
    }
}
