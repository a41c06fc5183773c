using BlueHaze.Core;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <param name="ExposureMs">Camera exposure.</param>
/// <param name="Gain">Camera analogue gain.</param>
/// <param name="Average">Frames averaged per angle.</param>
/// <param name="StepDeg">Analyser angle step.</param>
public sealed record AxesRequest(double ExposureMs, double Gain, int Average, double StepDeg);

/// <summary>Calibration outcome: the axes and the fit details so a UI can plot them.</summary>
public sealed record AxesOutcome(
    AnalyserAxes            Axes,
    AnalyserFitResult       Fit,
    IReadOnlyList<string>   Warnings);

/// <param name="ExposureMs">Camera exposure, the same for both legs.</param>
/// <param name="Gain">Camera analogue gain.</param>
/// <param name="Average">Frames averaged per leg.</param>
public sealed record PairRequest(double ExposureMs, double Gain, int Average);

/// <summary>
///     Pair measurement outcome: both frames kept, so the UI can offer to save the raw
///     pair and re-analyse it later without rerunning anything.
/// </summary>
public sealed record PairOutcome(
    Frame                 Vertical,
    Frame                 Horizontal,
    HazeResult            Result,
    IReadOnlyList<string> Warnings);

/// <summary>
///     The two measurements, independent of any transport. Call them from a ui action
///     with the connected devices; errors propagate to the caller's catch-and-render.
/// </summary>
public static class BlueHazeProcedures
{
    /// <summary>
    ///     Finds the analyser's polariser axes with the supplied camera and analyser.
    ///     Warnings describe data that is technically usable but likely wrong
    ///     (light drift, scatter, patch near saturation, large axis uncertainty).
    /// </summary>
    public static async Task<AxesOutcome> CalibrateAxes(
            IBlueHazeCamera   camera,
            IBlueHazeAnalyser analyser,
            AxesRequest       request,
            CancellationToken cancellationToken = default)
    {
        camera.SetExposure(request.ExposureMs);
        camera.SetGain(request.Gain);

        await Task.Run(analyser.Home, cancellationToken);   //  §6 step 1: reproducible start

        var angles = new List<double>();
        var levels = new List<double>();
        Roi? roi = null;
        int  fullScale = 0;
        // The 1e-9 keeps exact divisors from gaining a step: 360 / 10 gives 36 steps, not 37,
        // while 360 / 7 gives 52 steps, the last at 357 deg.
        var steps = (int)Math.Ceiling(360.0 / request.StepDeg - 1e-9);

        for (int i = 0; i < steps; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double target = i * request.StepDeg;
            // Records the angle the analyser reports, not the target, so the fit uses where it
            // actually stopped.
            double at = await Task.Run(() => analyser.MoveTo(target), cancellationToken);
            Frame frame = await camera.Grab(request.Average, cancellationToken);
            // Overwritten each frame; only the last frame's MaxValue feeds the saturation check,
            // which assumes every frame shares one bit depth.
            fullScale = frame.MaxValue;

            //  §5.3: measure one patch, centred on the beam; the labsphere output is
            //  uniform, so a central patch reads the same axis intensity as the whole
            //  frame and keeps the rotated frame's corners out of the data.
            roi ??= Roi.FindPatch(frame, 0.7) ?? Roi.Centred(frame.Width, frame.Height,
                                                        Math.Min(frame.Width, frame.Height) / 4);

            angles.Add(at);
            // The roi is fixed from the first frame, so every angle reads the same pixels.
            levels.Add(RoiMedian(frame, roi.Value));
        }

        //  §5.4: recheck the first angle for drift
        await Task.Run(() => analyser.MoveTo(angles[0]), cancellationToken);
        Frame recheck = await camera.Grab(request.Average, cancellationToken);
        // The null-forgiving operator holds only if the loop ran at least once; with StepDeg above
        // 360 steps is still 1, but zero or negative StepDeg gives no angles and angles[0] throws
        // first.
        double drift = RoiMedian(recheck, roi!.Value);
        // Relative change of the first angle: 1000 then 1030 gives 0.03, which trips the 2%
        // warning below. A zero first level reports no drift.
        double driftFrac = levels[0] > 0 ? (drift - levels[0]) / levels[0] : 0;

        AnalyserFitResult fit = AnalyserFit.Fit(angles, levels);

        var warnings = new List<string>();
        if (Math.Abs(driftFrac) > 0.02)
            warnings.Add($"Light level drifted {driftFrac:P1} during the sweep: let the LED warm up (about 15 minutes) and repeat.");
        if (fit.ResidualRms > 0.05 * fit.Amplitude)
            warnings.Add("Scatter about the fit is over 5% of the signal swing: close the enclosure, check for stray light, movement or saturation.");
        if (fit.AngleUncertaintyDeg > 0.2)
            warnings.Add($"Axis uncertainty +/-{fit.AngleUncertaintyDeg:F2} deg is above the 0.2 deg target: close the enclosure and repeat.");
        // Compares the brightest roi median, not single pixels, so isolated saturated pixels
        // inside the patch do not trigger it.
        if (levels.Max() > 0.9 * fullScale)
            warnings.Add("Beam patch is close to full scale: shorten the exposure.");
        if (fit.Dolp < 0.1)
            warnings.Add("Polarised fraction is very low: is the analyser in front of the lens and the sample in the beam?");
        // TakeWarnings is called once per procedure so each analyser warning is reported with the
        // run that raised it.
        warnings.AddRange(analyser.TakeWarnings().Select(w => $"Analyser: {w}"));

        var axes = new AnalyserAxes(
                DateTimeOffset.UtcNow,
                analyser.Serial,
                fit.MaxAngleDeg,
                fit.MinAngleDeg,
                fit.AngleUncertaintyDeg,
                fit.Dolp,
                request.ExposureMs,
                request.Gain,
                request.StepDeg,
                driftFrac);

        // Parks at the max-intensity axis so a following pair measurement starts from the vertical
        // leg.
        await Task.Run(() => analyser.MoveTo(fit.MaxAngleDeg), cancellationToken);   //  leave it at vertical, the translucent default
        return new AxesOutcome(axes, fit, warnings);
    }

    /// <summary>
    ///     Measures one pair at the analyser axes.
    ///     §5.5: put vertical and horizontal in one call so a sequence cannot
    ///     accidentally repeat or omit a leg.
    /// </summary>
    public static async Task<PairOutcome> MeasurePair(
            IBlueHazeCamera   camera,
            IBlueHazeAnalyser analyser,
            AnalyserAxes      axes,
            PairRequest       request,
            CancellationToken cancellationToken = default)
    {
        camera.SetExposure(request.ExposureMs);
        camera.SetGain(request.Gain);

        var warnings = new List<string>();
        // A serial mismatch only warns; the pair is still measured at the stored angles.
        if (!string.Equals(axes.RotatorSerial, analyser.Serial, StringComparison.OrdinalIgnoreCase))
            warnings.Add($"Calibration was made with analyser {axes.RotatorSerial}, connected is {analyser.Serial}: recalibrate.");

        await Task.Run(() => analyser.MoveTo(axes.MaxAngleDeg), cancellationToken);   //  §6 step 1
        Frame vertical = await camera.Grab(request.Average, cancellationToken);

        // The horizontal leg is grabbed after the vertical with the same exposure and gain, so the
        // two frames differ only in analyser angle.
        await Task.Run(() => analyser.MoveTo(axes.MinAngleDeg), cancellationToken);   //  §6 step 4
        Frame horizontal = await camera.Grab(request.Average, cancellationToken);

        HazeResult result = HazeAnalysis.Analyse(vertical, horizontal,
                            new HazeOptions { RoiSize = 0 });    //  whole frame first; rotate keeping a smaller central region

        warnings.AddRange(result.Warnings);
        warnings.AddRange(analyser.TakeWarnings().Select(w => $"Analyser: {w}"));

        return new PairOutcome(vertical, horizontal, result, warnings);
    }

    /// <summary>
    ///     Median of a roi, because a single busy sandpaper beam has speckle and saturated pixels.
    ///     §5.3: for a patch, the area of the patch in the image.
    /// </summary>
    public static double RoiMedian(Frame frame, Roi roi)
    {
        // Holds Size * Size samples, so the roi must lie wholly inside the frame or the indexer
        // read below runs outside it.
        var vals = new ushort[roi.Size * roi.Size];
        int i = 0;

        for (int y = roi.Y; y < roi.Y + roi.Size; y++)
        {
            for (int x = roi.X; x < roi.X + roi.Size; x++)
            {
                vals[i++] = frame[x, y];
            }
        }

        Array.Sort(vals);
        // Takes the upper middle element on even counts rather than averaging the two middles; for
        // a 4x4 roi that is vals[8] of 16.
        return vals[vals.Length / 2];
    }
}
