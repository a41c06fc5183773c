/*
 * Estimates the time left in a harvest from timed progress samples, by bytes downloaded and by
 * measurements dealt with. Callers pass cumulative totals to Add and ask Remaining for an
 * estimate. Both methods share a sliding window of samples, the first sample seen, and the point
 * where the dealt count first rose. Until enough history exists, Remaining counts down the start
 * estimate instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services;

public sealed class HarvestCountdown
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MinimumHistory = TimeSpan.FromSeconds(5);

    private long _plannedBytes;
    private int _plannedMeasurements;
    private TimeSpan? _startEstimate;
    private readonly Queue<(TimeSpan Elapsed, long BytesDownloaded, int DealtWith)> _samples = new();
    /// <summary>
    /// MinValue marks that no sample has arrived yet; the first Add replaces it.
    /// </summary>
    private TimeSpan _first = TimeSpan.MinValue;
    private int _firstDealt;
    /// <summary>
    /// Set once, at the first sample whose dealt count exceeds the first sample's, so the
    /// measurement rate skips the idle stretch before dealing began.
    /// </summary>
    private (TimeSpan Elapsed, int DealtWith)? _dealingSince;

    public HarvestCountdown(long plannedBytes, int plannedMeasurements, TimeSpan? startEstimate = null)
    {
        _plannedBytes = plannedBytes;
        _plannedMeasurements = plannedMeasurements;
        _startEstimate = startEstimate;
    }

    public void Add(TimeSpan elapsed, long bytesDownloaded, int dealtWith)
    {
        if (_first == TimeSpan.MinValue)
        {
            _first = elapsed;
            _firstDealt = dealtWith;
        }

        if (!_dealingSince.HasValue && dealtWith > _firstDealt)
        {
            _dealingSince = (elapsed, dealtWith);
        }

        _samples.Enqueue((elapsed, bytesDownloaded, dealtWith));
        // Drops the oldest sample only while the second oldest is already a full Window old, so at
        // least two samples remain and the span still covers the window.
        while (_samples.Count > 2 && elapsed - _samples.ElementAt(1).Elapsed >= Window)
        {
            _samples.Dequeue();
        }
    }

    public TimeSpan? Remaining(TimeSpan elapsed)
    {
        if (_samples.Count >= 2)
        {
            (TimeSpan first, long bytesFirst, int dealtFirst) = _samples.Peek();
            (TimeSpan last, long bytesLast, int dealtLast) = _samples.Last();
            TimeSpan span = last - first;
            double seconds = span.TotalSeconds;
            if (last - _first >= MinimumHistory && seconds > 0)
            {
                if (_plannedBytes > 0)
                {
                    double? byBytes = bytesLast <= bytesFirst
                        ? null
                        : Math.Max(0, _plannedBytes - bytesLast) / ((bytesLast - bytesFirst) / seconds);
                    double? byMeasurements = null;
                    if (_dealingSince is { } dealing)
                    {
                        // If dealing began before the window start, the window start and its dealt
                        // count are used instead.
                        TimeSpan start = dealing.Elapsed <= first ? first : dealing.Elapsed;
                        int dealtStart = dealing.Elapsed <= first ? dealtFirst : dealing.DealtWith;
                        span = last - start;
                        double dealingSeconds = span.TotalSeconds;
                        if (dealtLast > dealtStart && dealingSeconds > 0)
                        {
                            byMeasurements = Math.Max(0, _plannedMeasurements - dealtLast) / ((dealtLast - dealtStart) / dealingSeconds);
                        }
                    }

                    if (byBytes.HasValue || byMeasurements.HasValue)
                    {
                        // Takes the larger, slower estimate of the two.
                        return TimeSpan.FromSeconds(Math.Max(byBytes ?? 0, byMeasurements ?? 0));
                    }
                }

                if (_plannedBytes == 0 && dealtLast > dealtFirst)
                {
                    double rate = (dealtLast - dealtFirst) / seconds;
                    return TimeSpan.FromSeconds(Math.Max(0, _plannedMeasurements - dealtLast) / rate);
                }
            }
        }

        // Falls back to the start estimate minus elapsed, floored at zero, or null when no start
        // estimate was given.
        return _startEstimate?.Subtract(elapsed).Ticks is { } ticks ? TimeSpan.FromTicks(Math.Max(0, ticks)) : null;
    }
}
