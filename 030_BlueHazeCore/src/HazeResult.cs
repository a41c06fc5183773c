using System;
using System.Collections.Generic;
using System.Linq;

namespace BlueHaze.Core;


/// <summary>
/// Summary metrics over an ROI. All DN-domain numbers are *gross* unless stated otherwise
/// (dark-subtracted when a dark frame was supplied). Display layers should report
/// "DN above (or below) local background" rather than calling these attoamps.
/// </summary>
public sealed record HazeResult(
    Roi Roi,
    bool FirstIsBrighter,
    double MeanBright, double MeanDark,
    /// <summary>Mode of the smoothed per-pixel difference histogram ("peak DN").</summary>
    double PeakDn,
    double MedianDn, double MeanDn,
    double P05Dn, double P95Dn,
    /// <summary>Peak DN divided by exposure in ms — comparable only within the same gain/cell state.</summary>
    double PeakDnPerMs,
    /// <summary>Median per-pixel (bright - dark) / (bright + dark); zero where the sum is not positive.</summary>
    double Dolp,
    double SaturatedFraction,
    IReadOnlyList<string> Warnings);

public static class HazeAnalysis
{
    /// <summary>Per-pixel A-B over an ROI, with summary statistics. Frames must share geometry.</summary>
    public static HazeResult Analyse(Frame a, Frame b, HazeOptions? options = null)
    {
        options ??= new HazeOptions();
        var warnings = new List<string>();
        if (a.Width != b.Width || a.Height != b.Height || a.BitDepth != b.BitDepth)
            throw new ArgumentException("Frames differ in size or bit depth.");
        // Frames are still compared when settings differ; only a warning is raised.
        if (Math.Abs(a.ExposureMs - b.ExposureMs) > 1e-6 || Math.Abs(a.Gain - b.Gain) > 1e-6)
            warnings.Add($"Exposure/gain differ between frames ({a.ExposureMs}/{a.Gain} vs {b.ExposureMs}/{b.Gain}); the difference is not valid.");

        Frame? dark = options.Dark;
        if (dark is not null && (dark.Width != a.Width || dark.Height != a.Height))
            throw new ArgumentException("Dark frame size differs.");

        Roi? autoRoi = options.AutoRoi
            ? Roi.FindPatch(Sum(a, b), fill: 0.7)
            : null;
        Roi roi = autoRoi is { } found
            ? (options.RoiSize > 0
                ? new Roi(Math.Clamp(found.X + found.Size / 2 - options.RoiSize / 2, 0, a.Width - options.RoiSize),
                          Math.Clamp(found.Y + found.Size / 2 - options.RoiSize / 2, 0, a.Height - options.RoiSize),
                          options.RoiSize)
                : found)
            : Roi.Centred(a.Width, a.Height,
                options.RoiSize > 0 ? options.RoiSize : Math.Min(a.Width, a.Height) / 4);
        if (options.AutoRoi && autoRoi is null)
            warnings.Add("Beam patch not found; analysing the frame centre.");

        int n = roi.Size * roi.Size;
        var da = new double[n];
        var db = new double[n];
        int saturated = 0, k = 0;
        // Pixels at or one below full scale count as saturated, so a pixel in either frame at
        // MaxValue - 1 is flagged.
        int albedoHi = a.MaxValue - 1;
        for (int y = roi.Y; y < roi.Y + roi.Size; y++)
        {
            int row = y * a.Width;
            for (int x = roi.X; x < roi.X + roi.Size; x++, k++)
            {
                int i = row + x;
                if (a.Pixels[i] >= albedoHi || b.Pixels[i] >= albedoHi) saturated++;
                // The same dark offset is removed from both frames, so it cancels in diff but
                // still shifts means and the contrast ratio.
                double offset = dark is null ? 0 : dark.Pixels[i];
                da[k] = a.Pixels[i] - offset;
                db[k] = b.Pixels[i] - offset;
            }
        }

        // Orient: "brighter" = higher mean. Report relabelled values.
        double ma = da.Average(), mb = db.Average();
        // Ties favour the first frame, so equal means keep the input order.
        bool firstIsBrighter = ma >= mb;
        (double[] bright, double[] dark2) = firstIsBrighter ? (da, db) : (db, da);
        var diff = new double[n];
        var dolp = new double[n];
        for (int i = 0; i < n; i++)
        {
            diff[i] = bright[i] - dark2[i];
            double s = bright[i] + dark2[i];
            // Where the dark-subtracted sum is zero or negative the ratio is meaningless and is
            // set to 0 rather than dividing.
            dolp[i] = s > 0 ? (bright[i] - dark2[i]) / s : 0;
        }

        double satFrac = (double)saturated / n;
        if (satFrac > 0.001)
            warnings.Add($"{satFrac:P1} of ROI pixels saturated; shorten exposure.");
        if (Math.Max(ma, mb) < 0.05 * a.MaxValue)
            warnings.Add("Brighter frame is under 5% of full scale; lengthen exposure for a usable signal.");

        // Percentiles from a sorted copy. The peak is the *mode* of the difference
        // distribution, not the brightest pixel: smooth with a Gaussian whose width is the
        // larger of the caller's histogram sigma and 2% of the 5 to 95% spread, then take
        // the fitted maximum.
        var sorted = (double[])diff.Clone();
        Array.Sort(sorted);
        double spread = Percentile(sorted, 0.95) - Percentile(sorted, 0.05);
        // Example: a 5 to 95% spread of 400 DN gives 8 DN, used unless the caller's sigma is
        // larger.
        double sigma = Math.Max(options.HistogramSigmaDn, 0.02 * spread);
        double peak = HistogramPeak(diff, sigma);
        // dolp is sorted in place for the median; it is not used per-pixel afterwards.
        Array.Sort(dolp);
        return new HazeResult(roi, firstIsBrighter, Math.Max(ma, mb), Math.Min(ma, mb),
            peak,
            Percentile(sorted, 0.5), diff.Average(), Percentile(sorted, 0.05), Percentile(sorted, 0.95),
            a.ExposureMs > 0 ? peak / a.ExposureMs : double.NaN,
            Percentile(dolp, 0.5), satFrac, warnings);
    }

    /// <summary>
    /// Mode of the distribution: smooth the histogram with a Gaussian then take its maximum,
    /// refined by a three-point parabola over its bin counts.
    /// </summary>
    public static double HistogramPeak(double[] values, double sigma)
    {
        // Bins are 1 DN wide, rounded to nearest; lo sits one below the floor so a value rounding
        // down still lands at index 0 or above. Two spare bins on top keep the maximum's
        // neighbours in range.
        int lo = (int)Math.Floor(values.Min()) - 1, hi = (int)Math.Ceiling(values.Max());
        var counts = new double[hi - lo + 2];
        foreach (double v in values) counts[(int)Math.Round(v) - lo]++;
        if (sigma > 0)
        {
            // The kernel is truncated at three sigma and not normalised; only the location of the
            // maximum matters, not its height.
            int r = (int)Math.Ceiling(3 * sigma);
            var kernel = Enumerable.Range(-r, 2 * r + 1).Select(i => Math.Exp(-0.5 * i * i / (sigma * sigma))).ToArray();
            var smoothed = new double[counts.Length];
            for (int i = 0; i < counts.Length; i++)
                for (int d = -r; d <= r; d++)
                {
                    int j = i + d;
                    // Bins near the ends lose the kernel tail that falls outside, so they are
                    // damped relative to interior bins.
                    if (j >= 0 && j < counts.Length) smoothed[i] += counts[j] * kernel[d + r];
                }
            counts = smoothed;
        }
        int best = 0;
        for (int i = 1; i < counts.Length; i++) if (counts[i] > counts[best]) best = i;
        // A maximum on the first or last bin has no neighbour on one side, so it is returned
        // unrefined.
        if (best == 0 || best == counts.Length - 1) return best + lo;
        // Vertex of the parabola through the three bins around the maximum (units of 1 DN).
        double denom = counts[best - 1] - 2 * counts[best] + counts[best + 1];
        // With flat neighbours the parabola is degenerate; fall back to the bin centre. Example:
        // counts 4, 10, 6 give denom -10 and vertex best + 0.5*(4-6)/(-10) = best + 0.1.
        return lo + (denom == 0 ? best : best + 0.5 * (counts[best - 1] - counts[best + 1]) / denom);
    }

    static Frame Sum(Frame a, Frame b)
    {
        var px = new ushort[a.Pixels.Length];
        // Averaging rather than summing keeps the combined value within ushort range for patch
        // finding.
        for (int i = 0; i < px.Length; i++) px[i] = (ushort)((a.Pixels[i] + b.Pixels[i]) / 2);
        return a with { Pixels = px };
    }

    static double Percentile(double[] sorted, double p)
    {
        // Linear interpolation between neighbouring sorted values; p = 0.5 on 4 items gives pos
        // 1.5, halfway between items 1 and 2.
        double pos = p * (sorted.Length - 1);
        int lo = (int)pos, hi = Math.Min(lo + 1, sorted.Length - 1);
        return sorted[lo] + (pos - lo) * (sorted[hi] - sorted[lo]);
    }
}
