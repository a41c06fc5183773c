/*
 * Counts and measures coloured particles in a BGR image, producing one result per colour class.
 * The image is optionally median-blurred into a copy and converted to HSV once. Each class then
 * builds its own HSV range mask, cleans it with opening and closing, and splits it into connected
 * components. Those components are filtered by area and turned into records holding the area,
 * centroid, bounding box and outer contour in full-image coordinates. The caller's Mat is only
 * read, never written.
 */
using Jalsavo.SolneLia.Entities;
using Jalsavo.SolneLia.Imaging.Entities;
using Jalsavo.SolneLia.Imaging.Models;
using OpenCvSharp;

namespace Jalsavo.SolneLia.Imaging.Business;

public static class ParticleAnalysis
{
    public static ParticleAnalysisResult AnalyzeBgr(
        Mat bgr,
        IReadOnlyList<ColorClassDefinition> classes,
        ParticleDetectionOptions? options = null)
    {
        if (bgr.Empty() || bgr.Type() != MatType.CV_8UC3)
        {
            throw new ArgumentException("Source image must be a non-empty CV_8UC3 (BGR) Mat.", nameof(bgr));
        }

        options ??= ParticleDetectionOptions.Default;
        using Mat preprocessed = PreprocessSource(bgr, options);
        using Mat hsv = new();
        Cv2.CvtColor(preprocessed, hsv, ColorConversionCodes.BGR2HSV);

        ColorClassResult[] results = new ColorClassResult[classes.Count];
        for (int i = 0; i < classes.Count; i++)
        {
            results[i] = AnalyzeClass(hsv, classes[i], options);
        }

        return new ParticleAnalysisResult
        {
            ImageWidth = bgr.Width,
            ImageHeight = bgr.Height,
            Classes = results,
        };
    }

    private static Mat PreprocessSource(Mat bgr, ParticleDetectionOptions options)
    {
        if (options.MedianBlurKernelSize >= 3)
        {
            Mat blurred = new();
            // Median blur needs an odd kernel, so OR-ing with 1 turns 4 into 5 and leaves 5
            // unchanged.
            Cv2.MedianBlur(bgr, blurred, options.MedianBlurKernelSize | 1);
            return blurred;
        }

        // A clone is returned so the caller's using block can dispose the result in both branches
        // without disposing the caller's image.
        return bgr.Clone();
    }

    private static ColorClassResult AnalyzeClass(Mat hsv, ColorClassDefinition definition, ParticleDetectionOptions options)
    {
        using Mat mask = BuildClassMask(hsv, definition);
        ApplyMorphology(mask, options);

        using Mat labels = new();
        using Mat stats = new();
        using Mat centroids = new();
        // labels holds each pixel's component id, stats holds one row of left, top, width, height
        // and area per label, and centroids holds one x,y row per label.
        int components = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids);

        List<DetectedParticle> accepted = [];
        int rejected = 0;
        double totalArea = 0;
        // Label 0 is the background, and components includes it in the count, so the scan starts
        // at 1.
        for (int label = 1; label < components; label++)
        {
            int area = stats.At<int>(label, (int)ConnectedComponentsTypes.Area);
            // A null maximum means no upper bound. For example, with MinAreaPixels 20 a 12-pixel
            // speck is counted in rejected rather than in the particle list.
            if (area < definition.MinAreaPixels || area > (definition.MaxAreaPixels ?? double.MaxValue))
            {
                rejected++;
                continue;
            }

            int x = stats.At<int>(label, (int)ConnectedComponentsTypes.Left);
            int y = stats.At<int>(label, (int)ConnectedComponentsTypes.Top);
            int width = stats.At<int>(label, (int)ConnectedComponentsTypes.Width);
            int height = stats.At<int>(label, (int)ConnectedComponentsTypes.Height);
            accepted.Add(new DetectedParticle
            {
                AreaPixels = area,
                Centroid = new PointFloat((float)centroids.At<double>(label, 0), (float)centroids.At<double>(label, 1)),
                BoundingBoxOrigin = new PointInt(x, y),
                BoundingBoxSize = new SizeInt(width, height),
                Contour = ExtractContour(labels, label, x, y, width, height),
            });
            totalArea += area;
        }

        return new ColorClassResult
        {
            ClassName = definition.Name,
            Count = accepted.Count,
            TotalAreaPixels = totalArea,
            MeanAreaPixels = accepted.Count > 0 ? totalArea / accepted.Count : double.NaN,
            RejectedByAreaCount = rejected,
            Particles = accepted,
        };
    }

    private static Mat BuildClassMask(Mat hsv, ColorClassDefinition definition)
    {
        Scalar Lower(int hue) => new(hue, definition.SaturationMin, definition.ValueMin);
        Scalar Upper(int hue) => new(hue, definition.SaturationMax, definition.ValueMax);
        // OpenCV 8-bit hue runs from 0 to 179, so HueMin above HueMax marks a range that wraps
        // through red. For example, 170..10 is built as the union of 170..179 and 0..10.
        if (definition.HueMin <= definition.HueMax)
        {
            Mat m = new();
            Cv2.InRange(hsv, Lower(definition.HueMin), Upper(definition.HueMax), m);
            return m;
        }

        Mat low = new();
        Mat high = new();
        // The high mask is freed in finally, while low carries the combined mask and is returned
        // for the caller to dispose.
        try
        {
            Cv2.InRange(hsv, Lower(definition.HueMin), Upper(179), low);
            Cv2.InRange(hsv, Lower(0), Upper(definition.HueMax), high);
            Cv2.BitwiseOr(low, high, low);
            return low;
        }
        finally
        {
            high.Dispose();
        }
    }

    private static void ApplyMorphology(Mat mask, ParticleDetectionOptions options)
    {
        // Opening first removes specks smaller than the elliptical kernel, then closing fills
        // small gaps. Both edit the mask in place before labelling, so they change which
        // components exist and their areas.
        if (options.MorphologyOpenKernelSize >= 2)
        {
            using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(options.MorphologyOpenKernelSize, options.MorphologyOpenKernelSize));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernel);
        }

        if (options.MorphologyCloseKernelSize >= 2)
        {
            using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(options.MorphologyCloseKernelSize, options.MorphologyCloseKernelSize));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel);
        }
    }

    private static PointInt[] ExtractContour(Mat labels, int label, int x, int y, int width, int height)
    {
        using Mat roi = new(labels, new Rect(x, y, width, height));
        using Mat binary = new();
        // Comparing the bounding-box view against this label keeps only this component's pixels
        // (255 where equal) and drops neighbouring components that overlap the box.
        Cv2.Compare(roi, label, binary, CmpTypes.EQ);
        Cv2.FindContours(binary, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        if (contours.Length == 0)
        {
            return Array.Empty<PointInt>();
        }

        // If several outer contours are found, the one enclosing the largest area is kept.
        Point[] largest = contours.Length == 1
            ? contours[0]
            : contours.MaxBy(c => Cv2.ContourArea(c, false))!;
        PointInt[] translated = new PointInt[largest.Length];
        for (int i = 0; i < largest.Length; i++)
        {
            // Contour points are relative to the bounding-box view, so adding x and y moves them
            // into full-image coordinates.
            translated[i] = new PointInt(largest[i].X + x, largest[i].Y + y);
        }

        return translated;
    }
}
