namespace BlueHaze.Core;

/// <summary>A square pixel region of interest.</summary>
public readonly record struct Roi(int X, int Y, int Size)
{
    /// <summary>Centred square ROI clipped to the frame.</summary>
    public static Roi Centred(int width, int height, int size)
    {
        size = Math.Min(size, Math.Min(width, height));
        return new Roi((width - size) / 2, (height - size) / 2, size);
    }

    /// <summary>
    /// Find a square ROI on the flare's bright patch: threshold a row profile (median
    /// of each row over a central column band) to find the patch's rows, then a column
    /// profile (median of each column over those rows) to find its columns.  `fill`
    /// shrinks the square relative to the detected extent so the corners are less
    /// likely to pick up dimmer flare tails at the extremes.  Returns null when
    /// detection fails, e.g. an empty frame.
    /// </summary>
    public static Roi? FindPatch(Frame f, double fill = 0.7)
    {
        int width = f.Width, height = f.Height;
        // At least 16 columns on each side of centre, so narrow frames still get a usable median
        // band.
        int halfBand = Math.Max(16, f.Width / 8);
        var yRun = Run(Profile(f, rowsProfile: true, width / 2 - halfBand, width / 2 + halfBand), chosenRow: height / 2);
        if (yRun is null) return null;
        // The column profile is taken only over the rows found first, so the row search must run
        // before it.
        var xRun = Run(Profile(f, rowsProfile: false, yRun.Value.Start, yRun.Value.End), chosenRow: width / 2);
        if (xRun is null) return null;
        // Takes the smaller extent so the square fits inside both runs; e.g. runs of 100 and 80
        // with fill 0.7 give 56.
        int size = (int)(fill * Math.Min(yRun.Value.End - yRun.Value.Start, xRun.Value.End - xRun.Value.Start));
        if (size < 16) return null;
        int cx = (xRun.Value.Start + xRun.Value.End) / 2;
        int cy = (yRun.Value.Start + yRun.Value.End) / 2;
        // Clamping keeps the square inside the frame even when the patch touches an edge; size
        // never exceeds the run lengths, so width-size stays non-negative.
        int X = Math.Clamp(cx - size / 2, 0, width - size);
        int Y = Math.Clamp(cy - size / 2, 0, height - size);
        return new Roi(X, Y, size);
    }

    /// <summary>
    /// Per-row (or per-column) median of pixels over the given column (or row) band.
    /// </summary>
    private static double[] Profile(Frame f, bool rowsProfile, int wideLow, int wideHigh)
    {
        wideLow = Math.Max(0, wideLow);
        wideHigh = Math.Min(rowsProfile ? f.Width : f.Height, wideHigh);
        int len = rowsProfile ? f.Height : f.Width;
        var profile = new double[len];
        var samples = new ushort[wideHigh - wideLow];
        for (int i = 0; i < len; i++)
        {
            for (int w = wideLow; w < wideHigh; w++)
                samples[w - wideLow] = rowsProfile ? f[w, i] : f[i, w];

            Array.Sort(samples);
            // Upper median for even counts; taking the median rejects isolated hot pixels in the
            // band.
            profile[i] = samples[samples.Length / 2];
        }
        return profile;
    }

    /// <summary>
    /// The contiguous run of indices at or nearest `chosenRow` where the profile is
    /// above half the way from the profile's dimmest 10% (background) to its peak
    /// within 15% of the length around `chosenRow` (flare).  Null if there's no
    /// actual rise above background here — a dark/empty frame, or one with no flare.
    /// </summary>
    private static (int Start, int End)? Run(double[] profile, int chosenRow)
    {
        var sorted = (double[])profile.Clone();
        int window = profile.Length * 15 / 100;
        Array.Sort(sorted);
        // The 10th-percentile value stands for background, so up to 90% of the profile may be
        // flare.
        double background = sorted[sorted.Length / 10];
        double peak = 0;
        // Only the peak near chosenRow counts, so a brighter patch elsewhere does not set the
        // threshold.
        for (int b = Math.Max(0, chosenRow - window); b < Math.Min(profile.Length, chosenRow + window); b++)
            peak = Math.Max(peak, profile[b]);
        // Needs a rise of at least 20 DN over background, otherwise there is no patch to find.
        if (peak - background < 20) return null;
        double threshold = background + 0.5 * (peak - background);
        int center = chosenRow;
        if (profile[center] < threshold)
        {
            int radius = -1;
            // Scans outwards and prefers the lower index when both sides are equally near; the
            // search stops at the first hit.
            for (int r = 1; r < profile.Length && radius < 0; r++)
            {
                if (center - r >= 0 && profile[chosenRow - r] >= threshold) radius = center - r;
                else if (center + r < profile.Length && profile[center + r] >= threshold) radius = center + r;
            }
            if (radius >= 0) center = radius;
            else return null;
        }
        int start = center;
        while (start > 0 && profile[start - 1] >= threshold) start--;
        int end = center;
        while (end < profile.Length - 1 && profile[end + 1] >= threshold) end++;
        return (start, end + 1);
    }
}
