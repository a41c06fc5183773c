namespace Jalsavo.SolneLia.Business;

/// <summary>
/// Classification of a single 2D profile from its height values:
/// flat zones (top/valley form, flanks between them) plus the edges at the flank ends.
/// All settings live in <see cref="ProfileMotifOptions"/>; adjust defaults there.
/// </summary>
public static class ProfileMotifCalculations
{
    // ---------------------------------------------------------------------
    // Types
    // ---------------------------------------------------------------------

    /// <summary>Form of a top profile element.</summary>
    public enum TopForm { Flat, Round, Sharp }

    /// <summary>Form of a valley profile element.</summary>
    public enum ValleyForm { Flat, UShape, VShape }

    /// <summary>Form of a flank between two profile elements.</summary>
    public enum FlankForm { Straight, Convex, Concave }

    /// <summary>Edge radius form.</summary>
    public enum EdgeForm { Round, Sharp }

    /// <summary>Kind of flat profile zone.</summary>
    public enum ProfileZoneKind { Top, Flank, Valley }

    /// <summary>One flat profile zone with its form classification (element indices).</summary>
    public sealed record ProfileZone(
        int StartIndex,
        int EndIndex,
        ProfileZoneKind Kind,
        TopForm? Top,
        ValleyForm? Valley,
        FlankForm? Flank,
        double? FlankAngleDegrees,
        double? WidthRatio);

    /// <summary>Kind of profile edge (see <see cref="ProfileEdge"/>).</summary>
    public enum ProfileEdgeKind { TopEdge, ValleyEdge }

    /// <summary>A profile edge with its radius and form category.</summary>
    public sealed record ProfileEdge(int Index, ProfileEdgeKind Kind, EdgeForm Form, double Radius);

    /// <summary>Result of the profile motif analysis: zones and edges.</summary>
    public sealed record ProfileMotifAnalysis(
        IReadOnlyList<ProfileZone> Zones,
        IReadOnlyList<ProfileEdge> Edges);

    // ---------------------------------------------------------------------
    // Options
    // ---------------------------------------------------------------------

    /// <summary>Tunable settings of the profile motif classification.</summary>
    /// <param name="MinSwingFraction">Minimum swing height between adjacent extrema, as a fraction
    /// of the profile height range.</param>
    /// <param name="ZoneBandFraction">Band below a top (above a valley) that still belongs to the
    /// element, as a fraction of the element's swing.</param>
    /// <param name="CrestWidthBand">Crest band for the width ratio, as a fraction of the swing.</param>
    /// <param name="ReferenceWidthBand">Reference band for the width ratio, as a fraction of the swing.</param>
    /// <param name="FlatWidthRatio">Width ratio at or above which an element is flat.</param>
    /// <param name="SharpWidthRatio">Width ratio at or below which an element is sharp (V-shaped).</param>
    /// <param name="FlankFormThreshold">Mean deviation from the straight connection, as a fraction
    /// of the height difference, above which a flank counts as convex/concave rather than straight.</param>
    /// <param name="SharpEdgeFactor">Multiple of the half-wavelength below which an edge radius is
    /// <see cref="EdgeForm.Sharp"/>.</param>
    /// <param name="EdgeWindowFraction">Fit window half-width as a fraction of the local half-wavelength.</param>
    public sealed record ProfileMotifOptions(
        double MinSwingFraction = 0.10,
        double ZoneBandFraction = 0.10,
        double CrestWidthBand = 0.05,
        double ReferenceWidthBand = 0.25,
        double FlatWidthRatio = 0.55,
        double SharpWidthRatio = 0.30,
        double FlankFormThreshold = 0.05,
        double SharpEdgeFactor = 0.10,
        double EdgeWindowFraction = 0.05)
    {
        /// <summary>Default settings.</summary>
        public static readonly ProfileMotifOptions Default = new();
    }

    // ---------------------------------------------------------------------
    // Algorithm
    // ---------------------------------------------------------------------

    private const int MinimumSamples = 10;

    /// <summary>
    /// Classifies a profile. <paramref name="heightValues"/> lie equidistantly at
    /// <paramref name="spacing"/>; the data is leveled and, for a positive
    /// <paramref name="smoothingCutoff"/>, smoothed with <see cref="GaussianLowPass"/>.
    /// Returns <c>null</c> for too few samples or a non-positive spacing.
    /// </summary>
    public static ProfileMotifAnalysis? Analyze(
        ReadOnlySpan<double> heightValues,
        double spacing,
        double smoothingCutoff = 0,
        ProfileMotifOptions? options = null)
    {
        var opts = options ?? ProfileMotifOptions.Default;
        // The negated form also rejects a NaN spacing.
        if (heightValues.Length < MinimumSamples || !(spacing > 0)) return null;

        var z = heightValues.ToArray();
        SurfaceCalculations.LevelProfile(z);
        if (smoothingCutoff > 0)
            z = GaussianLowPass(z, spacing, smoothingCutoff);

        // Height range
        var (min, max) = (double.PositiveInfinity, double.NegativeInfinity);
        foreach (var value in z)
        {
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }
        var heightRange = max - min;
        // A constant profile (or NaN values) yields an empty analysis rather than dividing by
        // zero.
        if (!(heightRange > 0))
            return new([], []);

        var extrema = FindAlternatingExtrema(z, heightRange * opts.MinSwingFraction);
        // At least one top and one valley are needed to form an element pair and a flank.
        if (extrema.Count < 2)
            return new([], []);

        return BuildZonesAndEdges(z, spacing, extrema, opts);
    }

    /// <summary>
    /// Gaussian low-pass filter applied as a convolution with a finite weighting interval.
    /// The weights use sigma = sqrt(ln 2 / π) · <paramref name="cutoff"/> and are truncated after
    /// one cutoff length on each side. Near the ends the interval is clipped and the weights
    /// renormalized.
    /// </summary>
    public static double[] GaussianLowPass(double[] values, double spacing, double cutoff)
    {
        var count = values.Length;
        // The kernel reaches one cutoff length each side. Example: cutoff 0.8 and spacing 0.1 give
        // 8 samples.
        var half = (int)Math.Ceiling(cutoff / spacing);
        if (half < 1 || count < 3)
            return values;

        // With this sigma the weight exp(−π(x/σ)²) makes the filter pass 50 % amplitude at the
        // cutoff wavelength.
        var sigma = Math.Sqrt(Math.Log(2) / Math.PI) * cutoff;
        var weights = new double[half + 1];
        for (var i = 0; i <= half; i++)
        {
            var r = i * spacing / sigma;
            weights[i] = Math.Exp(-Math.PI * r * r);
        }
        var fullWeight = weights[0];
        for (var i = 1; i <= half; i++)
            fullWeight += 2 * weights[i];

        var filtered = new double[count];
        for (var index = 0; index < count; index++)
        {
            var from = Math.Max(0, index - half);
            var to = Math.Min(count - 1, index + half);
            // Only a fully covered window can reuse the precomputed sum of weights; clipped
            // windows sum their own weights to renormalize.
            var interior = to - from == 2 * half;

            double sum = 0, weight = interior ? fullWeight : 0;
            for (var i = from; i <= to; i++)
            {
                var w = weights[Math.Abs(i - index)];
                sum += w * values[i];
                if (!interior) weight += w;
            }
            filtered[index] = sum / weight;
        }
        return filtered;
    }

    /// <summary>Walks along the profile, returning alternating extrema as (index, isMax);
    /// only a swing between consecutive extrema of at least <paramref name="minSwing"/> counts.</summary>
    public static List<(int Index, bool IsMax)> FindAlternatingExtrema(double[] z, double minSwing)
    {
        var result = new List<(int, bool)>();
        // Only one of currentMax/currentMin is tracked once a direction is set; the other is reset
        // at each turn.
        int currentMax = 0, currentMin = 0, direction = 0; // 0: undecided, 1: on max, -1: on min

        for (var i = 1; i < z.Length; i++)
        {
            if (direction >= 0 && z[i] > z[currentMax]) currentMax = i;
            if (direction <= 0 && z[i] < z[currentMin]) currentMin = i;

            if (direction == 0)
            {
                if (z[currentMax] - z[currentMin] >= minSwing)
                {
                    // Whichever of max or min came first becomes the first extremum; the search
                    // then looks for the opposite kind.
                    if (currentMax < currentMin) { result.Add((currentMax, true)); direction = -1; }
                    else { result.Add((currentMin, false)); direction = 1; }
                }
            }
            else if (direction > 0)
            {
                if (z[currentMax] - z[i] >= minSwing)
                {
                    result.Add((currentMax, true));
                    direction = -1;
                    // The running minimum restarts at the sample that confirmed the turn, so
                    // earlier lows cannot be reused.
                    currentMin = i;
                }
            }
            else
            {
                if (z[i] - z[currentMin] >= minSwing)
                {
                    result.Add((currentMin, false));
                    direction = 1;
                    currentMax = i;
                }
            }
        }
        // The last pending extremum is added without a swing check, so the final one may have a
        // smaller swing than minSwing.
        if (direction > 0) result.Add((currentMax, true));
        else if (direction < 0) result.Add((currentMin, false));
        return result;
    }

    // ---------------------------------------------------------------------
    // Zones and edges
    // ---------------------------------------------------------------------

    /// <summary>Builds the zones (top/valley elements with their band extension, flanks)
    /// from the alternating extrema, analyzes widths, angles and edges.</summary>
    private static ProfileMotifAnalysis BuildZonesAndEdges(
        double[] z,
        double spacing,
        List<(int Index, bool IsMax)> extrema,
        ProfileMotifOptions options)
    {
        var count = z.Length;
        var numExtrema = extrema.Count;

        // Element extents: from the extremum out to the band level, limited
        // by the neighbouring extrema (or the profile ends).
        var extentStart = new int[numExtrema];
        var extentEnd = new int[numExtrema];
        for (var k = 0; k < numExtrema; k++)
        {
            var (index, isMax) = extrema[k];
            // The smaller swing to the neighbours is used so the band does not reach past the
            // lower neighbour; end extrema have only one neighbour.
            var swing = LocalSwing(z, extrema, k);
            var band = options.ZoneBandFraction * swing;
            var level = isMax ? z[index] - band : z[index] + band;

            var leftLimit = k > 0 ? extrema[k - 1].Index : 0;
            var rightLimit = k < numExtrema - 1 ? extrema[k + 1].Index : count - 1;

            var start = index;
            while (start - 1 >= leftLimit && (isMax ? z[start - 1] >= level : z[start - 1] <= level)) start--;
            var end = index;
            while (end + 1 <= rightLimit && (isMax ? z[end + 1] >= level : z[end + 1] <= level)) end++;

            extentStart[k] = start;
            extentEnd[k] = end;
        }

        // Width ratio per element
        var widthRatios = new double?[numExtrema];
        for (var k = 0; k < numExtrema; k++)
            widthRatios[k] = WidthRatio(z, extrema, k, options);

        var zones = new List<ProfileZone>();
        var edges = new List<ProfileEdge>();

        for (var k = 0; k < numExtrema; k++)
        {
            var isMax = extrema[k].IsMax;
            var ratio = widthRatios[k];
            TopForm? top = null;
            ValleyForm? valley = null;
            if (ratio is { } r && isMax)
                top = r >= options.FlatWidthRatio ? TopForm.Flat : r <= options.SharpWidthRatio ? TopForm.Sharp : TopForm.Round;
            else if (ratio is { } r2)
                valley = r2 >= options.FlatWidthRatio ? ValleyForm.Flat : r2 <= options.SharpWidthRatio ? ValleyForm.VShape : ValleyForm.UShape;

            zones.Add(new(extentStart[k], extentEnd[k], isMax ? ProfileZoneKind.Top : ProfileZoneKind.Valley, top, valley, null, null, ratio));

            // Flank between consecutive element extents
            if (k >= numExtrema - 1) continue;
            var flankStart = extentEnd[k];
            var flankEnd = extentStart[k + 1];
            // Extents of neighbours can meet at a shared extremum index, leaving no flank between
            // them.
            if (flankEnd <= flankStart) continue;

            // Flank form and edges are reported only when both adjacent elements got a width
            // ratio.
            var hasRatios = widthRatios[k] is not null && widthRatios[k + 1] is not null;
            var (flank, angle) = ClassifyFlank(z, spacing, flankStart, flankEnd, options);
            zones.Add(new(flankStart, flankEnd, ProfileZoneKind.Flank, null, null, hasRatios ? flank : null, angle, null));

            // Edges at both ends of the flank
            if (hasRatios)
            {
                // Distance between the centres of the two element extents, taken as half a motif
                // wavelength. Example: extents [10,20] and [50,60] at spacing 0.5 give (55 −
                // 15)·0.5 = 20.
                var halfWavelength = ((extentStart[k + 1] + extentEnd[k + 1] - extentStart[k] - extentEnd[k]) / 2.0) * spacing;
                // The flank start is the end of element k, so its edge kind follows element k; the
                // far end belongs to the opposite kind.
                AddEdge(edges, z, spacing, flankStart, isMax, halfWavelength, options);
                AddEdge(edges, z, spacing, flankEnd, !isMax, halfWavelength, options);
            }
        }

        // Zones are emitted element, flank, element, … and flanks lie between extents, so this
        // sort mainly guards the order against overlapping extents.
        zones.Sort((a, b) => a.StartIndex.CompareTo(b.StartIndex));

        return new(zones, edges);
    }

    /// <summary>Local swing of an extremum: the smaller of its height distances to the
    /// neighbouring extrema on either side.</summary>
    private static double LocalSwing(double[] z, List<(int Index, bool IsMax)> extrema, int k)
    {
        var value = z[extrema[k].Index];
        var swing = k > 0 ? Math.Abs(value - z[extrema[k - 1].Index]) : double.PositiveInfinity;
        if (k < extrema.Count - 1) swing = Math.Min(swing, Math.Abs(value - z[extrema[k + 1].Index]));
        return swing;
    }

    /// <summary>Width ratio of an element: profile width at the crest band divided by the
    /// profile width at the reference band level, via linear crossings towards the neighbouring
    /// extrema. <c>null</c> when a crossing is missing or the reference width is not positive.</summary>
    private static double? WidthRatio(
        double[] z,
        List<(int Index, bool IsMax)> extrema,
        int k,
        ProfileMotifOptions options)
    {
        var (index, isMax) = extrema[k];
        var swing = LocalSwing(z, extrema, k);
        var leftLimit = k > 0 ? extrema[k - 1].Index : 0;
        var rightLimit = k < extrema.Count - 1 ? extrema[k + 1].Index : z.Length - 1;

        var crest = isMax ? z[index] - options.CrestWidthBand * swing : z[index] + options.CrestWidthBand * swing;
        var reference = isMax ? z[index] - options.ReferenceWidthBand * swing : z[index] + options.ReferenceWidthBand * swing;

        var crestLeft = CrossingOffset(z, index, leftLimit, crest, isMax);
        var crestRight = CrossingOffset(z, index, rightLimit, crest, isMax);
        var refLeft = CrossingOffset(z, index, leftLimit, reference, isMax);
        var refRight = CrossingOffset(z, index, rightLimit, reference, isMax);
        if (crestLeft is null || crestRight is null || refLeft is null || refRight is null) return null;

        var crestWidth = crestRight.Value - crestLeft.Value;
        var referenceWidth = refRight.Value - refLeft.Value;
        // A ratio near 1 means the crest band is as wide as the reference band (flat); small
        // values mean a pointed element.
        return !(referenceWidth > 0) ? null : crestWidth / referenceWidth;
    }

    /// <summary>First point away from the extremum with a profile value on the opposite side of
    /// the level (searched up to the limit), linearly interpolated between the flanking data slots.</summary>
    private static double? CrossingOffset(double[] z, int from, int limit, double level, bool isMax)
    {
        var step = limit >= from ? 1 : -1;
        // The search stops at the limit without checking beyond it, so a level never crossed
        // before the neighbouring extremum yields null.
        for (var i = from; i != limit; i += step)
        {
            var next = i + step;
            var onSide = isMax ? z[next] >= level : z[next] <= level;
            if (!onSide)
            {
                var a = z[i] - level;
                var b = z[next] - level;
                // a and b have opposite signs here unless both are zero; the fraction is in [0,1],
                // measured from i toward next.
                var fraction = a == b ? 0 : a / (a - b);
                return i + step * fraction;
            }
        }
        return null;
    }

    /// <summary>Classifies a flank by its mean deviation from the straight connection of its ends:
    /// convex above, concave below. The flank angle is computed from the full height difference.</summary>
    private static (FlankForm? Form, double AngleDegrees) ClassifyFlank(
        double[] z,
        double spacing,
        int start,
        int end,
        ProfileMotifOptions options)
    {
        var heightDifference = z[end] - z[start];
        var horizontal = (end - start) * spacing;
        var angle = Math.Atan2(Math.Abs(heightDifference), horizontal) * 180 / Math.PI;

        // Fewer than two interior points or a zero height difference leave the form undefined
        // while the angle is still returned.
        if (end - start < 3 || Math.Abs(heightDifference) <= 0)
            return (null, angle);

        double bulge = 0;
        for (var i = start + 1; i < end; i++)
        {
            var line = z[start] + heightDifference * (i - start) / (double)(end - start);
            bulge += z[i] - line;
        }
        bulge /= end - start - 1;
        // The bulge is relative to the height difference. Example: a mean bulge of 0.3 over a rise
        // of 4 gives 0.075, above the default 0.05, so the flank is convex.
        var relative = bulge / Math.Abs(heightDifference);

        // Positive means above the chord, regardless of whether the flank rises or falls.
        var form = relative > options.FlankFormThreshold ? FlankForm.Convex : relative < -options.FlankFormThreshold ? FlankForm.Concave : FlankForm.Straight;
        return (form, angle);
    }

    /// <summary>Classifies an edge by a quadratic least-squares fit: parabola z(x) over a
    /// window of <c>2·window + 1</c> data slots, the window half-width being
    /// <see cref="ProfileMotifOptions.EdgeWindowFraction"/> of the half-wavelength (at least 2),
    /// edge radius <c>R = (1 + z′²)^{3/2} / |z″|</c>, smallest over fit centres within
    /// <c>2·window</c> of the edge. <see cref="EdgeForm.Sharp"/> below
    /// <c>max(2·window·spacing, SharpEdgeFactor · half-wavelength)</c>.</summary>
    private static void AddEdge(
        List<ProfileEdge> edges,
        double[] z,
        double spacing,
        int index,
        bool isTopEdge,
        double halfWavelength,
        ProfileMotifOptions options)
    {
        // The window never drops below 2, so every fit uses at least 5 points; with
        // EdgeWindowFraction 0.05, a half-wavelength of 100 and spacing 1 the window is 5.
        var window = Math.Max(2, (int)Math.Round(options.EdgeWindowFraction * halfWavelength / spacing));
        var offset = 2 * window;
        var radius = double.PositiveInfinity;
        var valid = false;
        // Fit centres range over ±2·window around the edge; the minimum radius over them is kept
        // so a corner slightly off the flank end is still caught.
        for (var i = index - offset; i <= index + offset; i++)
        {
            // Centres whose window would run past either profile end are skipped; if all are
            // skipped, no edge is reported.
            if (i - window < 0 || i + window >= z.Length) continue;
            if (FitRadius(z, spacing, i, window) is { } r) { valid = true; radius = Math.Min(radius, r); }
        }
        if (!valid) return;

        // Radii below about the fit window width cannot be resolved from the data, so that width
        // is a floor on the sharp limit. Example: window 5, spacing 1 and SharpEdgeFactor 0.1 with
        // a half-wavelength of 100 give max(10, 10) = 10.
        var sharpLimit = Math.Max(2 * window * spacing, options.SharpEdgeFactor * halfWavelength);
        var form = radius < sharpLimit ? EdgeForm.Sharp : EdgeForm.Round;
        edges.Add(new(index, isTopEdge ? ProfileEdgeKind.TopEdge : ProfileEdgeKind.ValleyEdge, form, radius));
    }

    /// <summary><c>R = (1 + z′²)^{3/2} / |z″|</c> of a parabola fitted to
    /// <c>z(i)</c> for <c>i − center ∈ [−window, window]</c>; <c>null</c> when the fit is not
    /// possible, infinite for a vanishing curvature.</summary>
    private static double? FitRadius(double[] z, double spacing, int center, int window)
    {
        double n = 0, sx2 = 0, sx4 = 0, sz = 0, sxz = 0, sx2z = 0;
        for (var i = center - window; i <= center + window; i++)
        {
            var x = (i - center) * spacing;
            var x2 = x * x;
            n++; sx2 += x2; sx4 += x2 * x2;
            sz += z[i]; sxz += x * z[i]; sx2z += x2 * z[i];
        }
        // For window ≥ 1 the points are distinct and this stays positive; zero would mean a single
        // point, so the fit is refused rather than divided by zero.
        var denominator = n * sx4 - sx2 * sx2;
        var essential = denominator != 0 && sx2 != 0;
        if (!essential) return null;

        // Symmetric abscissae make the odd sums vanish, so the fit splits into even and odd parts;
        // this is the coefficient c of z = a + b·x + c·x², half the second derivative, hence the
        // factor 2 below.
        var secondDerivative = (n * sx2z - sx2 * sz) / denominator;
        // With odd sums zero, the slope at the centre comes from the odd part alone: sum of x·z
        // over sum of x².
        var firstDerivativeAtCenter = sxz / sx2;
        var magnitude = Math.Abs(2 * secondDerivative);
        // Example: c = 0.5 gives z″ = 1; with slope 0 the radius is 1, with slope 1 it is 2^1.5 ≈
        // 2.83.
        return magnitude > 0 ? Math.Pow(1 + firstDerivativeAtCenter * firstDerivativeAtCenter, 1.5) / magnitude : double.PositiveInfinity;
    }
}
