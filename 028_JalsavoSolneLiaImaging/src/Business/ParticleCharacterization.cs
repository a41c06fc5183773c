/*
 * Finds and measures particles in a BGR image. AnalyzeBgr converts it to grayscale, then either
 * reuses it as the mask when it is already pure black and white, or builds a mask by median blur
 * and a fixed or Otsu threshold, optionally cutting touching blobs apart with a watershed.
 * SeparateTouching edits that mask in place before ExtractParticles and MeanBackgroundBrightness
 * read it. Each connected component that passes the area filter is measured from its outer
 * contour, and the unmasked pixels give the background brightness.
 */
using OpenCvSharp;
using Jalsavo.SolneLia.Entities;
using Jalsavo.SolneLia.Imaging.Entities;
using Jalsavo.SolneLia.Imaging.Models;

namespace Jalsavo.SolneLia.Imaging.Business;

public static class ParticleCharacterization
{
    public static ParticleFieldResult AnalyzeBgr(Mat bgr, ParticleCharacterizationOptions? options = null)
    {
        if (bgr.Empty() || bgr.Type() != MatType.CV_8UC3)
        {
            throw new ArgumentException("Source image must be a non-empty CV_8UC3 (BGR) Mat.", nameof(bgr));
        }
        options ??= ParticleCharacterizationOptions.Default;
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        // Binary detection runs only when AcceptBinaryMask is set.
        var usedExistingMask = options.AcceptBinaryMask && IsBinary(gray);
        using var mask = new Mat();
        double threshold;
        if (usedExistingMask)
        {
            // A threshold of 0 maps every nonzero pixel to 255. NaN reports that no threshold was
            // computed.
            Cv2.Threshold(gray, mask, 0, 255, ThresholdTypes.Binary);
            threshold = double.NaN;
        }
        else
        {
            threshold = BuildMask(gray, options, mask);
            if (options.UseWatershed)
            {
                SeparateTouching(mask, options.WatershedStrength);
            }
        }
        var particles = ExtractParticles(gray, mask, options, out var rejected);
        var background = MeanBackgroundBrightness(gray, mask);
        return new ParticleFieldResult
        {
            ImageWidth = bgr.Width,
            ImageHeight = bgr.Height,
            Particles = particles,
            RejectedByFilterCount = rejected,
            BackgroundMeanBrightness = background,
            UsedThreshold = threshold,
            UsedExistingMask = usedExistingMask
        };
    }

    private static bool IsBinary(Mat gray)
    {
        using var intermediateValues = new Mat();
        // Marks pixels from 1 to 254, so a zero count means only 0 and 255 occur. An all-black or
        // all-white image also passes.
        Cv2.InRange(gray, new Scalar(1), new Scalar(254), intermediateValues);
        return Cv2.CountNonZero(intermediateValues) == 0;
    }

    private static double BuildMask(Mat gray, ParticleCharacterizationOptions options, Mat mask)
    {
                        using var smoothed = new Mat();
        if (options.BlurKernelSize >= 3)
        {
            // OR with 1 forces an odd kernel size, so 4 becomes 5. Sizes below 3 skip blurring.
            Cv2.MedianBlur(gray, smoothed, options.BlurKernelSize | 1);
        }
        else
        {
            gray.CopyTo(smoothed);
        }
        // BinaryInv is used for dark particles so that particles are always 255 in the mask.
        var type = options.ForegroundIsBright ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv;
        if (options.UseOtsu)
        {
            // With Otsu the given 0 is ignored, and the returned value is the threshold Otsu
            // chose.
            return Cv2.Threshold(smoothed, mask, 0, 255, type | ThresholdTypes.Otsu);
        }
        var manual = Math.Clamp(options.ManualThreshold, 0, 255);
        return Cv2.Threshold(smoothed, mask, manual, 255, type);
    }

    private static void SeparateTouching(Mat mask, double strength)
    {
        using var distance = new Mat();
        // Each foreground pixel gets its distance to the nearest zero pixel.
        Cv2.DistanceTransform(mask, distance, DistanceTypes.L2, DistanceTransformMasks.Mask5);
        Cv2.MinMaxLoc(distance, out _, out double maximum);
        // A zero maximum means the mask has no foreground, so it is left unchanged.
        if (maximum <= 0)
        {
            return;
        }
        using var sure = new Mat();
        // Keeps cores farther from the edge than a clamped fraction of the peak distance. For
        // example, strength 0.5 with a peak of 20 keeps pixels beyond 10. The float result is
        // converted to 8-bit before labelling.
        Cv2.Threshold(distance, sure, Math.Clamp(strength, 0.05, 0.95) * maximum, 255, ThresholdTypes.Binary);
        sure.ConvertTo(sure, MatType.CV_8UC1);
        using var markers = new Mat();
        Cv2.ConnectedComponents(sure, markers);
        // Shifts labels so that background is 1 and cores are 2 and up, leaving 0 free for unknown
        // pixels.
        Cv2.Add(markers, Scalar.All(1), markers);
        using var unknown = new Mat();
        // Foreground outside the cores becomes label 0, which the watershed floods from the
        // neighbouring cores.
        Cv2.Subtract(mask, sure, unknown);
        markers.SetTo(Scalar.All(0), unknown);
        using var color = new Mat();
        Cv2.CvtColor(mask, color, ColorConversionCodes.GRAY2BGR);
        // Watershed needs a 3-channel 8-bit image, hence the conversion above.
        Cv2.Watershed(color, markers);
        using var boundaries = new Mat();
        // Watershed labels boundary pixels -1. Zeroing them in the mask splits touching blobs.
        Cv2.Compare(markers, Scalar.All(-1), boundaries, CmpTypes.EQ);
        mask.SetTo(Scalar.All(0), boundaries);
    }

    private static List<ParticleFeature> ExtractParticles(Mat gray, Mat mask, ParticleCharacterizationOptions options, out int rejected)
    {
        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        // With 4-connectivity, pixels that touch only diagonally become separate components.
        var count = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids, PixelConnectivity.Connectivity4);
        var particles = new List<ParticleFeature>();
        rejected = 0;
        // Label 0 is the background and is skipped.
        for (int i = 1; i < count; i++)
        {
            var area = stats.At<int>(i, (int)ConnectedComponentsTypes.Area);
            // A null MaxAreaPixels means no upper bound.
            if (area < options.MinAreaPixels || (options.MaxAreaPixels is { } maximumArea && area > maximumArea))
            {
                rejected++;
                continue;
            }
            var x = stats.At<int>(i, (int)ConnectedComponentsTypes.Left);
            var y = stats.At<int>(i, (int)ConnectedComponentsTypes.Top);
            var width = stats.At<int>(i, (int)ConnectedComponentsTypes.Width);
            var height = stats.At<int>(i, (int)ConnectedComponentsTypes.Height);
            var roi = new Rect(x, y, width, height);
            using var component = new Mat();
            using (var crop = new Mat(labels, roi))
            {
                // Comparing against i keeps only this component's pixels, even where other labels
                // fall inside the bounding box.
                Cv2.Compare(crop, i, component, CmpTypes.EQ);
            }
            var contours = LargestContour(component, x, y);
            // Contours with fewer than 3 points count as rejected.
            if (contours.Length < 3)
            {
                rejected++;
                continue;
            }
            var perimeter = Cv2.ArcLength(contours, true);
            // 4πA/P² is about 1 for a disc, for example A≈314 and P≈62.8 at radius 10. Pixel area
            // and contour perimeter differ, so the value is capped at 1.
            var circularity = perimeter > 0 ? Math.Min(1, 4 * Math.PI * area / (perimeter * perimeter)) : 0;
            var rect = Cv2.MinAreaRect(contours);
            var major = Math.Max(rect.Size.Width, rect.Size.Height);
            var minor = Math.Min(rect.Size.Width, rect.Size.Height);
            var hull = Cv2.ConvexHull(contours);
            var hullArea = Cv2.ContourArea(hull);
            // Pixel count can exceed the polygon hull area, so solidity is capped at 1.
            var solidity = hullArea > 0 ? Math.Min(1, area / hullArea) : 1;
            double brightness;
            using (var local = new Mat(gray, roi))
            {
                // Averages gray values only over this component's pixels.
                brightness = Cv2.Mean(local, component).Val0;
            }
            // Equivalent diameter is √(4A/π), so an area of 314 gives about 20. The minimum Feret
            // diameter is the shorter side of the minimum-area rectangle.
            particles.Add(new ParticleFeature
            {
                AreaPixels = area,
                EquivalentDiameterPixels = Math.Sqrt(4 * area / Math.PI),
                FeretMaxPixels = MaxFeretDiameter(hull),
                FeretMinPixels = minor,
                Circularity = circularity,
                AspectRatio = minor > 0 ? major / minor : 1,
                Solidity = solidity,
                MeanBrightness = brightness,
                Centroid = new PointFloat((float)centroids.At<double>(i, 0), (float)centroids.At<double>(i, 1)),
                Contour = contours.Select(point => new PointInt(point.X, point.Y)).ToArray()
            });
        }
        return particles;
    }

    private static Point[] LargestContour(Mat componentMask, int offsetX, int offsetY)
    {
        // Contours come back in crop coordinates. The offsets translate them to image coordinates,
        // and only the largest-area contour is kept.
        Cv2.FindContours(componentMask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        if (contours.Length == 0)
        {
            return Array.Empty<Point>();
        }
        var contour = contours.Length == 1 ? contours[0] : contours.MaxBy(c => Cv2.ContourArea(c))!;
        var translated = new Point[contour.Length];
        for (int j = 0; j < contour.Length; j++)
        {
            translated[j] = new Point(contour[j].X + offsetX, contour[j].Y + offsetY);
        }
        return translated;
    }

    /// <summary>
    /// Checks every pair of hull points using squared distances, taking one square root at the end.
    /// A hull with fewer than two points gives 0.
    /// </summary>
    private static double MaxFeretDiameter(Point[] hull)
    {
        double maximum = 0;
        for (int i = 0; i < hull.Length; i++)
        {
            for (int j = i + 1; j < hull.Length; j++)
            {
                double dx = hull[i].X - hull[j].X;
                double dy = hull[i].Y - hull[j].Y;
                maximum = Math.Max(maximum, dx * dx + dy * dy);
            }
        }
        return Math.Sqrt(maximum);
    }

    private static double MeanBackgroundBrightness(Mat gray, Mat mask)
    {
        using var background = new Mat();
        // Inverting the mask counts background and watershed cut lines. It returns NaN when the
        // mask covers the whole image.
        Cv2.BitwiseNot(mask, background);
        return Cv2.CountNonZero(background) > 0 ? Cv2.Mean(gray, background).Val0 : double.NaN;
    }
}
