using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Builds the plotted points for the Elements' colour map. A 2500×2000 cube has five million
/// pixels, and the graph side and the browser graph cooperate to draw 6,000 — the same points
/// and the same order, so a point read in either one names the pixel it is. See
/// <c>docs/spectrophotometer-paper-format.md</c>.
/// </summary>
public static class ColourDistributionPoints
{
    /// <summary>At most this many, so the browser's table and graph stay small.</summary>
    public const int MaxPoints = 6000;

    /// <summary>
    /// The pixel numbers at or above this are the first pixel of a row of the reference below
    /// the distribution: <c>2147483647 - row</c>. Far above the largest pixel number a cube can
    /// hold, so no plotted point is ever one of them.
    /// </summary>
    public const int FirstRow = int.MaxValue - 10000;

    /// <summary>True for a pixel number that is a row of the reference below the distribution.</summary>
    public static bool IsRow(int pixel) => pixel >= FirstRow;

    /// <summary>
    /// The points to plot, one per <c>pixel / 6000</c>, over the area the choice leaves indoors,
    /// whole: evenly over the image when it is empty, and wherever else it is placed. A pixel the
    /// choice has no value at is left out, the count permitting. The pixel number is each point's
    /// identity into what the paper printed of <see cref="MeasuredColour"/>.
    /// </summary>
    public static List<ColourPoint> Build(SpectralPreviewCube cube, float[] values, StoredSpectralRoi? crop, int maxPoints = MaxPoints)
    {
        // Width times height is computed in int, so a cube of more than int.MaxValue pixels would
        // overflow here; 2500×2000 gives 5,000,000.
        int pixels = cube.Width * cube.Height;
        // The stride keeps the count near maxPoints: 5,000,000 / 6000 = 833, about 6,003 points; a
        // cube smaller than maxPoints gives a stride of 1 and every pixel.
        int step = Math.Max(1, pixels / maxPoints);
        List<ColourPoint> built = [];
        // Pixels are visited in increasing order, so the list comes out sorted by pixel, which the
        // binary search in IndexOf relies on.
        for (int pixel = 0; pixel < pixels; pixel += step)
        {
            // Only the first of a pixel's three values is checked; a NaN or infinite first value
            // drops the pixel, so the result can hold fewer points than the stride suggests.
            if (!float.IsFinite(values[pixel * 3]))
            {
                continue;
            }

            // The area test is applied after sampling, so a small crop keeps only the sampled
            // pixels inside it rather than a denser sample of the crop.
            if (!SpectralRois.InArea(crop, cube, pixel % cube.Width, pixel / cube.Width))
            {
                // The rest of the image the choice leaves out, nothing read.
                continue;
            }

            // Values and Rgb are read three per pixel, so both arrays must hold at least 3 × width
            // × height entries.
            built.Add(new ColourPoint(
                pixel,
                values[pixel * 3],
                values[pixel * 3 + 1],
                values[pixel * 3 + 2],
                cube.Rgb[pixel * 3],
                cube.Rgb[pixel * 3 + 1],
                cube.Rgb[pixel * 3 + 2]));
        }

        return built;
    }

    /// <summary>
    /// The place in the plotted points of the pixel a mirrored point on the graph names, or
    /// nothing when no point names it. The points are in pixel order, so this is a search, on
    /// the identity the graph echoes back; drawn evenly by step, a pixel is a product, which
    /// would find nothing of it.
    /// </summary>
    public static int? IndexOf(IReadOnlyList<ColourPoint> points, int? pixel)
    {
        // A null pixel, nothing echoed back, finds no point.
        if (pixel is not { } target)
        {
            return null;
        }

        int low = 0;
        // An empty list gives high = -1, so the loop never runs and the result is null.
        int high = points.Count - 1;
        while (low <= high)
        {
            // low + high stays below int.MaxValue for any list a List can hold, so the midpoint
            // does not overflow.
            int middle = (low + high) / 2;
            int found = points[middle].Pixel;
            if (found == target)
            {
                return middle;
            }

            if (found < target)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return null;
    }

    /// <summary>
    /// Where, on the cube's image, that pixel sits, for the point's thumbnail: its row and column
    /// through the camera the thumbnail came from, binned into it.
    /// </summary>
    public static (int X, int Y) ImagePosition(SpectralPreviewCube cube, int pixel)
    {
        // The pixel's column and row are scaled by the binning and moved to the centre of the bin:
        // with Binning 4, column 10 maps to 40 + 2 = 42.
        return (
            (pixel % cube.Width * cube.Binning) + (cube.Binning / 2),
            (pixel / cube.Width * cube.Binning) + (cube.Binning / 2));
    }
}
