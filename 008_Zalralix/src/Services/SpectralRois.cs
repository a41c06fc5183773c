/*
 * Stores region shapes in full-image pixels and measures them on a binned spectral preview cube,
 * where each cell covers Binning × Binning image pixels. InArea, Compute and Spread all test a
 * cell by passing its centre, scaled back to image pixels, to Contains, so every path shares one
 * membership rule. Compute and Spread scan only the cells around the region's bounding box. Csv
 * formats the statistics that Compute returns, one row per band index. The static Changed event is
 * raised only through NotifyChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>Named colour regions of the currently displayed spectral preview cube.</summary>
public static class SpectralRois
{
    /// <summary>region shapes</summary>
    public const string Rectangle = "Rectangle";
    public const string Ellipse = "Ellipse";
    public const string Point = "Point";
    public const string Crop = "Crop";

    /// <summary>raised with the measurement id whenever its regions change</summary>
    public static event Action<string>? Changed;

    /// <summary>
    /// Invocation is synchronous, so every handler has run before this returns; a static event
    /// keeps its subscribers until they unsubscribe.
    /// </summary>
    public static void NotifyChanged(string measurementId) => Changed?.Invoke(measurementId);

    /// <summary>distinct colours handed to regions in creation order</summary>
    public static readonly string[] Colours =
    [
        "#e6194b", "#3cb44b", "#4363d8", "#f58231", "#911eb4", "#42d4f4", "#f032e6", "#bfef45", "#469990",
        "#9a6324", "#800000", "#000075"
    ];

    /// <summary>
    /// A null crop admits every cell; otherwise the cell's centre is tested, e.g. with binning 4
    /// cell (2,3) is tested at image point (10,14).
    /// </summary>
    public static bool InArea(StoredSpectralRoi? crop, SpectralPreviewCube cube, int x, int y) =>
        crop == null || Contains(crop, (x + 0.5) * cube.Binning, (y + 0.5) * cube.Binning);

    /// <summary>band indices inside the crop's optional wavelength window</summary>
    public static int[] Bands(SpectralPreviewCube cube, StoredSpectralRoi? crop) =>
        Enumerable.Range(0, cube.Bands)
            .Where(b => (crop?.WavelengthMin is not { } lo || cube.Wavelengths[b] >= lo) &&
                        (crop?.WavelengthMax is not { } hi || cube.Wavelengths[b] <= hi))
            .ToArray();

    /// <summary>pixel size of the full image covered by the preview cube</summary>
    public static (double W, double H) ImageSize(SpectralPreviewCube cube) =>
        (cube.Width * cube.Binning, cube.Height * cube.Binning);

    /// <summary>true when an image pixel is inside the drawn boundary</summary>
    public static bool Contains(StoredSpectralRoi roi, double x, double y)
    {
        // Only Ellipse has its own test; any other shape value, including Point and Crop, falls
        // through to the rectangle test below.
        if (roi.Shape == Ellipse)
        {
            var rx = roi.Width / 2;
            var ry = roi.Height / 2;
            // A zero or negative size contains nothing, which also keeps the divisions below from
            // dividing by zero.
            if (rx <= 0 || ry <= 0) return false;
            var dx = (x - (roi.X + rx)) / rx;
            var dy = (y - (roi.Y + ry)) / ry;
            // The ellipse fills the bounding box; e.g. Width 10, Height 4 at (0,0) gives rx 5, ry
            // 2, and point (8,2) gives dx 0.6, dy 0, so 0.36 ≤ 1 is inside.
            return dx * dx + dy * dy <= 1;
        }

        // The right and bottom edges are exclusive, so two rectangles sharing an edge do not both
        // claim a point on it.
        return x >= roi.X && x < roi.X + roi.Width && y >= roi.Y && y < roi.Y + roi.Height;
    }

    /// <summary>Averages every pixel inside the region whose bands are all finite.</summary>
    public static SpectralRoiStatistics? Compute(SpectralPreviewCube cube, StoredSpectralRoi roi)
    {
        var bands = cube.Bands;
        var binning = cube.Binning;
        var sum = new double[bands];
        var sumSquare = new double[bands];
        var min = Enumerable.Repeat(double.PositiveInfinity, bands).ToArray();
        var max = Enumerable.Repeat(double.NegativeInfinity, bands).ToArray();
        long r = 0, g = 0, b = 0;
        var spots = 0;

        // padded by one cell so a boundary crossing a cell edge stays whole
        var minX = Math.Max(0, (int) Math.Floor(roi.X / binning) - 1);
        var minY = Math.Max(0, (int) Math.Floor(roi.Y / binning) - 1);
        // For example X 10, Width 20 and binning 4 give minX floor(2.5)−1 = 1 and maxX ceil(7.5)+1
        // = 9, clamped to the last cell.
        var maxX = Math.Min(cube.Width - 1, (int) Math.Ceiling((roi.X + roi.Width) / binning) + 1);
        var maxY = Math.Min(cube.Height - 1, (int) Math.Ceiling((roi.Y + roi.Height) / binning) + 1);

        for (var yy = minY; yy <= maxY; yy++)
        {
            for (var xx = minX; xx <= maxX; xx++)
            {
                if (!Contains(roi, (xx + 0.5) * binning, (yy + 0.5) * binning)) continue;
                // Reflectance holds all bands of one cell next to each other, row by row, so a
                // cell's first band is at (row × Width + column) × bands.
                var position = (yy * cube.Width + xx) * bands;
                var valid = true;
                // A cell with any non-finite band is dropped whole, so every band's statistics
                // come from the same set of cells.
                for (var band = 0; band < bands && valid; band++) valid = float.IsFinite(cube.Reflectance[position + band]);
                if (!valid) continue;
                // accumulated in double so summing thousands of cells keeps full precision
                for (var band = 0; band < bands; band++)
                {
                    double value = cube.Reflectance[position + band];
                    sum[band] += value;
                    sumSquare[band] += value * value;
                    if (value < min[band]) min[band] = value;
                    if (value > max[band]) max[band] = value;
                }
                // Rgb holds three values per cell in R, G, B order.
                var rgb = (yy * cube.Width + xx) * 3;
                r += cube.Rgb[rgb];
                g += cube.Rgb[rgb + 1];
                b += cube.Rgb[rgb + 2];
                spots++;
            }
        }

        // Null when no cell centre falls inside, e.g. a region smaller than one cell lying between
        // centres, or when every such cell had a non-finite band.
        if (spots == 0) return null;

        var mean = sum.Select(s => s / spots).ToArray();
        // Sample deviation from the running sums, (Σx² − n·mean²)/(n−1), floored at zero against
        // rounding; e.g. 0.2 and 0.4 give mean 0.3, (0.2 − 0.18)/1 = 0.02, deviation ≈ 0.141. A
        // single cell gives 0.
        var deviation = sumSquare.Select((square, band) => spots > 1
            ? Math.Sqrt(Math.Max(0, (square - spots * mean[band] * mean[band]) / (spots - 1)))
            : 0d).ToArray();
        // The area is the cell count times binning squared, in image pixels; the mean colour uses
        // integer division, so it rounds down.
        return new SpectralRoiStatistics(spots, spots * binning * binning, mean, deviation, min, max,
            ((byte) (r / spots), (byte) (g / spots), (byte) (b / spots)));
    }

    /// <summary>mean distance of the region's perceived colours from their mean colour</summary>
    public static double? Spread(SpectralPreviewCube cube, float[] lab, StoredSpectralRoi roi)
    {
        var binning = cube.Binning;
        var values = new List<(double L, double A, double B)>();
        // padded by one cell so a boundary crossing a cell edge stays whole
        var minX = Math.Max(0, (int) Math.Floor(roi.X / binning) - 1);
        var minY = Math.Max(0, (int) Math.Floor(roi.Y / binning) - 1);
        var maxX = Math.Min(cube.Width - 1, (int) Math.Ceiling((roi.X + roi.Width) / binning) + 1);
        var maxY = Math.Min(cube.Height - 1, (int) Math.Ceiling((roi.Y + roi.Height) / binning) + 1);
        for (var yy = minY; yy <= maxY; yy++)
        {
            for (var xx = minX; xx <= maxX; xx++)
            {
                var lIndex = (yy * cube.Width + xx) * 3;
                // Lab holds three floats per cell; cells beyond the array's end are skipped rather
                // than read.
                if (lIndex + 2 >= lab.Length) continue;
                if (!Contains(roi, (xx + 0.5) * binning, (yy + 0.5) * binning)) continue;
                float l = lab[lIndex], a = lab[lIndex + 1], b = lab[lIndex + 2];
                if (!float.IsFinite(l) || !float.IsFinite(a) || !float.IsFinite(b)) continue;
                values.Add((l, a, b));
            }
        }
        // A spread needs at least two colours, so fewer valid cells give null.
        if (values.Count < 2) return null;
        var meanL = values.Average(v => v.L);
        var meanA = values.Average(v => v.A);
        var meanB = values.Average(v => v.B);
        // For example colours (50,0,0) and (60,0,0) have mean (55,0,0) and distances 5 and 5, so
        // the spread is 5.
        return values.Average(v => Math.Sqrt((v.L - meanL) * (v.L - meanL) + (v.A - meanA) * (v.A - meanA) + (v.B - meanB) * (v.B - meanB)));
    }

    /// <summary>one row per wavelength, a mean and a deviation column per region</summary>
    public static string Csv(SpectralPreviewCube cube, IReadOnlyList<(StoredSpectralRoi Roi, SpectralRoiStatistics Stats)> regions, string? basis, IReadOnlyList<int>? bands = null)
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"# Preview cube, binning {cube.Binning}{(basis == null ? "" : "; colour: " + basis)}");
        stringBuilder.Append("Wavelength [nm]");
        foreach (var (roi, _) in regions)
        {
            // An unnamed region is titled by its Id, so every column pair has a heading.
            var title = Quote(string.IsNullOrWhiteSpace(roi.Name) ? roi.Id : roi.Name);
            stringBuilder.Append(CultureInfo.InvariantCulture, $",{title} mean [%],{title} sd [%]");
        }

        stringBuilder.AppendLine();
        // Each index is used into Wavelengths and into every region's Mean and Deviation, so all
        // must be below those lengths.
        foreach (var band in bands ?? Enumerable.Range(0, cube.Bands).ToList())
        {
            stringBuilder.Append(cube.Wavelengths[band].ToString("0.###", CultureInfo.InvariantCulture));
            // Values are written as percentages, multiplied by 100, to at most four decimals in
            // the invariant culture.
            foreach (var (_, stats) in regions)
                stringBuilder.Append(CultureInfo.InvariantCulture, $",{stats.Mean[band] * 100:0.####},{stats.Deviation[band] * 100:0.####}");
            stringBuilder.AppendLine();
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// For example a"b becomes "a""b", and a,b becomes "a,b"; text with neither character is
    /// written unchanged.
    /// </summary>
    static string Quote(string text) => text.Contains(',') || text.Contains('"')
        ? $"\"{text.Replace("\"", "\"\"")}\""
        : text;
}
