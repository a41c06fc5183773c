/*
 * Turns measurement data into chart and image data. Raw sample lists become histogram bars plus a
 * fitted bell curve, and a 3D plot becomes a PNG heightmap plus a line profile. The histogram path
 * reads values through GetData or GetFlatData, which drop anything that does not convert to a
 * number. It hands each sample array to CalculateHistogramData, whose two-element result is split
 * into the histogram and bell-curve fields of Graphs. The heightmap builders parse or reuse a
 * plot, render a profile, turn the plot into per-pixel display values, color them and encode them
 * with ToPngBytes; no state is kept between calls.
 */
using AutomaticInterface;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Zalralix.Helpers;
using Zalralix.Services.Gloss;

namespace Zalralix.Services
{
    /// <summary>
    /// The source generator builds IGraphService from the public members here, so changing a public
    /// signature also changes the interface.
    /// </summary>
    [GenerateAutomaticInterface]
    public class GraphService : IGraphService
    {
        /// <summary>
        /// Each row of the four list-of-lists families gets its own histogram and bell curve, with
        /// a slot width per family (0.1, 50, 1, 1); the two scratch families are flat and yield at
        /// most one entry each. The LED lists are always created, so a missing family leaves them
        /// empty rather than null.
        /// </summary>
        public Graphs CalculateAesthetixHistogramDataFromRaw(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement)
        {

            Graphs graphs = new Graphs();
            List<List<double>> dblLL0001 = GetData(measurement, "DblLL0001");
            graphs.LedVisibilityHistogramData = new List<GraphCoord[]>();
            graphs.LedVisibilityBellCurveData = new List<GraphCoord[]>();
            // When GetData returned null, `i < null` is false and the loop is skipped.
            for (int i = 0; i < dblLL0001?.Count; i++)
            {
                // Index 0 holds the histogram bars and index 1 the bell curve;
                // CalculateHistogramData returns exactly two lists on both of its paths.
                List<List<GraphCoord>> ledVisibilityData = CalculateHistogramData(dblLL0001[i].ToArray(), 0.1);
                graphs.LedVisibilityHistogramData.Add(ledVisibilityData[0].ToArray());
                graphs.LedVisibilityBellCurveData.Add(ledVisibilityData[1].ToArray());
            }

            List<List<double>> dblLL0002 = GetData(measurement, "DblLL0002");
            graphs.LedAreaHistogramData = new List<GraphCoord[]>();
            graphs.LedAreaBellCurveData = new List<GraphCoord[]>();
            for (int i = 0; i < dblLL0002?.Count; i++)
            {
                List<List<GraphCoord>> ledVisibilityData = CalculateHistogramData(dblLL0002[i].ToArray(), 50);
                graphs.LedAreaHistogramData.Add(ledVisibilityData[0].ToArray());
                graphs.LedAreaBellCurveData.Add(ledVisibilityData[1].ToArray());
            }

            List<List<double>> dblLL0004 = GetData(measurement, "DblLL0004");
            graphs.LedHueHistogramData = new List<GraphCoord[]>();
            graphs.LedHueBellCurveData = new List<GraphCoord[]>();
            for (int i = 0; i < dblLL0004?.Count; i++)
            {
                List<List<GraphCoord>> ledVisibilityData = CalculateHistogramData(dblLL0004[i].ToArray(), 1);
                graphs.LedHueHistogramData.Add(ledVisibilityData[0].ToArray());
                graphs.LedHueBellCurveData.Add(ledVisibilityData[1].ToArray());
            }

            List<List<double>> dblLL0003 = GetData(measurement, "DblLL0003");
            graphs.LedBrightnessHistogramData = new List<GraphCoord[]>();
            graphs.LedBrightnessBellCurveData = new List<GraphCoord[]>();
            for (int i = 0; i < dblLL0003?.Count; i++)
            {
                List<List<GraphCoord>> ledVisibilityData = CalculateHistogramData(dblLL0003[i].ToArray(), 1);
                graphs.LedBrightnessHistogramData.Add(ledVisibilityData[0].ToArray());
                graphs.LedBrightnessBellCurveData.Add(ledVisibilityData[1].ToArray());
            }

            // Scratch length distribution and scratch visibility.
            double[] scratchLengths = GetFlatData(measurement, "DblL0001");
            // With missing or empty data the scratch fields are not assigned here at all, unlike
            // the LED lists above.
            if (scratchLengths != null && scratchLengths.Length > 0)
            {
                var scratchLengthData = CalculateHistogramData(scratchLengths, 20);
                graphs.ScratchLengthHistogramData = new List<GraphCoord[]> { scratchLengthData[0].ToArray() };
                graphs.ScratchLengthBellCurveData = new List<GraphCoord[]> { scratchLengthData[1].ToArray() };
            }

            double[] scratchVisibility = GetFlatData(measurement, "DblL0002");
            if (scratchVisibility != null && scratchVisibility.Length > 0)
            {
                var scratchVisibilityData = CalculateHistogramData(scratchVisibility, 1);
                graphs.ScratchVisibilityHistogramData = new List<GraphCoord[]> { scratchVisibilityData[0].ToArray() };
                graphs.ScratchVisibilityBellCurveData = new List<GraphCoord[]> { scratchVisibilityData[1].ToArray() };
            }

            return graphs;
        }

        /// <summary>
        /// Returns null when the id yields nothing enumerable, or a string, which is enumerable but
        /// would otherwise be read character by character. Inner rows that are not enumerable are
        /// skipped and values that do not convert to a number are dropped, so a row can come back
        /// empty; CalculateHistogramData then returns two empty lists for it.
        /// </summary>
        private static List<List<double>> GetData(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement, string id)
        {

            if (measurement.GetDataFor(id) is not System.Collections.IEnumerable rows || rows is string)
            {
                return null;
            }

            List<List<double>> data = new List<List<double>>();

            foreach (object rowObject in rows)
            {
                if (rowObject is not System.Collections.IEnumerable row || rowObject is string)
                {
                    continue;
                }

                data.Add(row
                    .Cast<object>()
                    .Select(value => NumericConversion.ToNullableDouble(value))
                    .Where(value => value.HasValue)
                    .Select(value => value!.Value)
                    .ToList());
            }

            return data;
        }

        // Scratch length / scratch visibility are flat lists of values, in contrast to the
        // histogram families above which come as a list of lists.
        private static double[] GetFlatData(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement, string id)
        {
            // Same null and string rules as GetData, applied to a single level of values.
            if (measurement.GetDataFor(id) is not System.Collections.IEnumerable values || values is string)
            {
                return null;
            }

            return values.Cast<object>()
                .Select(value => NumericConversion.ToNullableDouble(value))
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToArray();
        }

        /// <summary>
        /// Bars snap the range to whole slots by truncating min and max divided by the slot size,
        /// plus one slot above the max. Example with slotSize 50 and samples 120, 180, 260: topSlot
        /// = 2*50 = 100, botSlot = 5*50+50 = 300, slot count = ceil(200/50 + 0.5) = 5; the samples
        /// land in indices 0, 1 and 3, giving frequencies [1,1,0,1,0] at x = 100, 150, 200, 250,
        /// 300.
        /// </summary>
        private static List<List<GraphCoord>> CalculateHistogramData(double[] samples, double slotSize)
        {
            var histogramData = new List<List<GraphCoord>>();
            if (samples.Length == 0)
            {
                return new List<List<GraphCoord>>{new(), new()};
            }

            var topSlot = (int)(samples.Min() / slotSize) * slotSize;
            var botSlot = (int)(samples.Max() / slotSize) * slotSize + slotSize;
            int[] frequency = new int[(int)(Math.Ceiling((botSlot - topSlot) / slotSize + 0.5))];
            foreach (var sample in samples)
            {
                frequency[(int)((sample - topSlot) / slotSize)]++;
            }

            var histogram = new List<GraphCoord>();
            // Stepping x in decimal keeps slot positions such as 0.1 steps from drifting through
            // repeated double additions.
            decimal graphDataX = (decimal)topSlot;
            foreach (var frequencyValue in frequency)
            {
                histogram.Add(new GraphCoord((double)graphDataX, frequencyValue));
                graphDataX += (decimal)slotSize;
            }

            histogramData.Add(histogram);


            // Bell curve
            var mean = samples.Average();
            var stdDev = samples.StdDev();
            List<GraphCoord> bellCurve = new List<GraphCoord>();
            // A zero spread leaves the bell curve empty, which also avoids dividing by zero in the
            // scaling.
            if (stdDev > 0)
            {
                const int resN = 161;
                // Scales the normal density by sample count times slot width, so the curve's area
                // matches the total area of the bars; e.g. 100 samples, slot 1 and stdDev 2 give a
                // peak of 100/(2*2.5066) ≈ 19.9.
                var scaling = slotSize * samples.Length / stdDev / Math.Sqrt(Math.PI * 2);
                var yValues = new double[resN];
                for (int i = 0; i < resN; i++)
                {
                    // amount runs from -4 to +4 in steps of 0.05 (i = 0 gives -4, i = 80 gives 0,
                    // i = 160 gives 4), counted in standard deviations from the mean.
                    double amount = 2.0 * i * 4 / (resN - 1) - 4;
                    yValues[i] = Math.Exp(-amount * amount / 2) * scaling;
                }

                // The x axis spans mean ± 4 stdDev divided into 161 steps, so x starts at mean - 4
                // stdDev and its last point falls just short of mean + 4 stdDev.
                var xScaling = (mean + 4 * stdDev - (mean - 4 * stdDev)) / yValues.Length;
                for (int i = 0; i < yValues.Length; i++)
                {
                    var x = mean - 4 * stdDev + (xScaling * i);
                    var y = yValues[i];
                    // Points outside the histogram's x range are dropped so the curve never
                    // extends past the bars.
                    if (x >= topSlot && x <= botSlot)
                    {
                        bellCurve.Add(new GraphCoord(x, y));
                    }
                }
            }

            histogramData.Add(bellCurve);
            return histogramData;
        }

        /// <summary>
        /// Builds the HDR heightmap image and the gloss profile along the indicator line.
        /// <paramref name="includeHdrImage"/>: false skips building and encoding the image,
        /// e.g. when only the line has moved.
        /// </summary>
        public HeightmapGraphSnapshot BuildGlossInteractiveGraph(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement, double hdrImageModifier, int indicatorPixelX, int indicatorPixelY, bool horizontalSlice, bool includeHdrImage = true, GlossPlot3DData plot = null, HeightmapPalette palette = HeightmapPalette.GreyScale, (GlossPoint2d start, GlossPoint2d end)? freeLine = null)
        {
            // `plot` may be pre-parsed and passed in; otherwise it is parsed from the measurement.
            if (plot == null && !GlossCompactMeasurementParser.TryParseGlossPlot3D(measurement, out plot))
            {
                // This and the next failure path return an empty snapshot whose graph maximum
                // stays at 100.
                return new HeightmapGraphSnapshot(null, 0, 0, Array.Empty<GraphCoord>(), 100);
            }

            // Covers a parse that reports success but yields no plot.
            if (plot == null)
            {
                return new HeightmapGraphSnapshot(null, 0, 0, Array.Empty<GraphCoord>(), 100);
            }

            double? deviceGlossGu = GlossCompactMeasurementParser.TryParseGlossGu(measurement);
            // The success flag is not checked; comPixel is built from whatever value the out
            // parameter holds.
            GlossCompactMeasurementParser.TryParseComPixel(measurement, out GlossPoint2d comPixelValue);
            GlossPoint2d comPixel = new GlossPoint2d(comPixelValue.X, comPixelValue.Y);

            // The same maximum of 100 goes to the profile renderer and into the snapshot, so both
            // use one scale.
            double graphMax = 100;
            var glossPoint = new GlossPoint2d(indicatorPixelX, indicatorPixelY);
            // A free line gets its own profile; otherwise the horizontal/vertical slice renderer is used.
            var glossProfileData = freeLine is { } line
                ? GlossProfileGraphMath.RenderFreeLineProfile(plot, line.start, line.end, graphMax, deviceGlossGu)
                : GlossProfileGraphMath.Render2DGlossGraphFrom3DGraph(plot, horizontalSlice, comPixel, glossPoint, graphMax, deviceGlossGu);

            byte[] imageBytes = null;
            // Skipping the image leaves imageBytes null in the snapshot while the profile is still
            // computed.
            if (includeHdrImage)
            {
                var displayValues = GlossImagePipeline.BuildHdrDisplayFloats(plot, deviceGlossGu, hdrImageModifier);
                if (displayValues != null)
                {
                    if (palette == HeightmapPalette.GreyScale)
                    {
                        // Grey scale uses one byte per pixel (L8), other palettes go through
                        // HeightmapPalettes into three bytes per pixel; width is the plot's
                        // Columns and height its Rows, so the values are read row by row.
                        using var image = Image.LoadPixelData<L8>(GlossImagePipeline.ToL8Bytes(displayValues), plot.Columns, plot.Rows);
                        imageBytes = ToPngBytes(image);
                    }
                    else
                    {
                        using var image = Image.LoadPixelData<Rgb24>(HeightmapPalettes.ToRgb24(displayValues, palette), plot.Columns, plot.Rows);
                        imageBytes = ToPngBytes(image);
                    }
                }
            }

            return new HeightmapGraphSnapshot(imageBytes, plot.Columns, plot.Rows, glossProfileData, graphMax);
        }

        /// <summary>
        /// Builds the texture topography image and profile from a <c>Pd3D0001</c> plot.
        /// </summary>
        public HeightmapGraphSnapshot BuildTextureInteractiveGraph(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement, int indicatorPixelX, int indicatorPixelY, bool horizontalSlice, bool includeImage = true, GlossPlot3DData plot = null, HeightmapPalette palette = HeightmapPalette.GreyScale, (GlossPoint2d start, GlossPoint2d end)? freeLine = null, (float lo, float hi)? colorRange = null)
        {
            // Reads the plot stored under Pd3D0001 unless one is passed in; failures return an
            // empty snapshot with graph maximum 0, the same value stored on success.
            if (plot == null && !GlossCompactMeasurementParser.TryParsePlot3D(measurement, "Pd3D0001", out plot))
            {
                return new HeightmapGraphSnapshot(null, 0, 0, Array.Empty<GraphCoord>(), 0);
            }

            if (plot == null)
            {
                return new HeightmapGraphSnapshot(null, 0, 0, Array.Empty<GraphCoord>(), 0);
            }

            // The reference point is fixed at column 0 and the row count rather than parsed from
            // the measurement.
            GlossPoint2d comPixel = new GlossPoint2d(0, plot.Rows);
            var pixelIndicator = new GlossPoint2d(indicatorPixelX, indicatorPixelY);
            // A free line gets its own profile; otherwise the horizontal/vertical slice renderer is used.
            var glossProfileData = freeLine is { } line
                ? GlossProfileGraphMath.RenderFreeLineProfile(plot, line.start, line.end)
                : GlossProfileGraphMath.Render2DGlossGraphFrom3DGraph(plot, horizontalSlice, comPixel, pixelIndicator);

            byte[] imageBytes = null;
            if (includeImage)
            {
                // A given color range drives the normalization; otherwise the default grading is used.
                var displayValues = colorRange is { } range
                    ? GlossImagePipeline.BuildNormalizedDisplayFloats(plot, range.lo, range.hi)
                    : GlossImagePipeline.BuildNormalizedDisplayFloats(plot);
                if (displayValues != null)
                {
                    // Unlike the gloss image, every palette, grey scale included, is colored
                    // through ToRgb24.
                    using var image = Image.LoadPixelData<Rgb24>(Zalralix.Services.Gloss.HeightmapPalettes.ToRgb24(displayValues, palette), plot.Columns, plot.Rows);
                    imageBytes = ToPngBytes(image);
                }
            }

            return new HeightmapGraphSnapshot(imageBytes, plot.Columns, plot.Rows, glossProfileData, 0);
        }

        /// <summary>
        /// Encodes a heightmap as PNG at the plot's native resolution. A shared min/max maps
        /// every member of a comparison set to the same colors.
        /// </summary>
        public byte[] BuildHeightmapComparePng(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement, GlossPlot3DData plot, bool useHdr, HeightmapPalette palette, float? sharedMin = null, float? sharedMax = null)
        {
            // HDR takes precedence over a shared range; the shared range applies only when both
            // ends are given, otherwise each plot is normalized on its own.
            float[] displayValues;
            if (useHdr)
            {
                double? deviceGlossGu = GlossCompactMeasurementParser.TryParseGlossGu(measurement);
                // The HDR modifier is fixed at 1 here.
                displayValues = GlossImagePipeline.BuildHdrDisplayFloats(plot, deviceGlossGu, 1);
            }
            else if (sharedMin.HasValue && sharedMax.HasValue)
            {
                displayValues = GlossImagePipeline.BuildNormalizedDisplayFloats(plot, sharedMin.Value, sharedMax.Value);
            }
            else
            {
                displayValues = GlossImagePipeline.BuildNormalizedDisplayFloats(plot);
            }

            if (displayValues == null)
            {
                // Null tells the caller that no image could be built.
                return null;
            }

            using var image = Image.LoadPixelData<Rgb24>(HeightmapPalettes.ToRgb24(displayValues, palette), plot.Columns, plot.Rows);
            return ToPngBytes(image);
        }

        /// <summary>
        /// Encodes with default PNG encoder settings through an in-memory stream; the caller keeps
        /// ownership of the image and disposes it.
        /// </summary>
        private static byte[] ToPngBytes<TPixel>(Image<TPixel> image)
            where TPixel : unmanaged, SixLabors.ImageSharp.PixelFormats.IPixel<TPixel>
        {
            using var ms = new MemoryStream();
            image.Save(ms, new PngEncoder());
            return ms.ToArray();
        }
    }
}
