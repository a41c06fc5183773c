/*
 * Thresholds the input to black and white, optionally clips it to a mask layer, and traces the
 * outer outline of each white region. Each outline passes an area filter and then a circularity
 * filter; accepted ones add their area, circularity, aspect ratio, eccentricity and Feret diameter
 * to lists, while rejected ones only raise a counter. The lists are averaged into metrics, scaled
 * to millimetres when both calibration values are present. The accepted outlines become an overlay
 * and, if ProduceMask is set, a new mask layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenCvSharp;
using Jalsavo.SolneLia.Entities;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Segments the image and measures every distinct object it finds — droplet counts and areas in a
/// contact angle test, particles in an analysis, and so on.
/// </summary>
[StepLayers(Input = LayerKind.Image, OutputKind = LayerKind.Mask, Output = LayerOutput.AddLayer, OutputName = "Objects")]
public sealed class BlobAnalysisStep : ImageLabStep
{
    public const string StepTypeId = "blob-analysis";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Object analysis";
    public override string Icon => "scan-search";
    public override bool IsSupported => OperatingSystem.IsWindows();

    [StepParameter("Min size (px)", Min = 0, HalfWidth = true)]
    public double MinAreaPixels { get; set; } = 10;

    [StepParameter("Max size (px)", Min = 0, Placeholder = "∞", HalfWidth = true)]
    public double? MaxAreaPixels { get; set; }

    [StepParameter("Min circularity", Min = 0, Max = 1, Step = 0.05)]
    public double MinCircularity { get; set; }

    [StepParameter("Overlay color", Editor = StepParameterEditor.Color)]
    public string OverlayColor { get; set; } = "#22c55e";

    [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask, Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    [StepParameter("Keep objects as a layer")]
    public bool ProduceMask { get; set; } = true;

    public override void Execute(StepContext context)
    {
        using var input = context.InputMat();
        using var gray = SegmentationMats.ToGray(input);
        // Pixels above 127 become 255 and the rest become 0, in place, so only bright regions
        // count as objects and dark objects on a light background are not found.
        Cv2.Threshold(gray, gray, 127, 255, ThresholdTypes.Binary);

        if (context.Region(Region) is { IsEmpty: false } region)
        {
            // Pixels outside the chosen region are zeroed, so objects outside it vanish and
            // objects straddling its edge are cut at the boundary.
            using var mask = region.ToMat(context.Height);
            Cv2.BitwiseAnd(gray, mask, gray);
        }

        // External retrieval returns only outermost outlines, so holes inside an object never
        // become objects of their own.
        Cv2.FindContours(gray, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        var areas = new List<double>();
        var circularities = new List<double>();
        var aspectRatios = new List<double>();
        var eccentricities = new List<double>();
        var feretDiameters = new List<double>();
        var overlayPolygons = new List<IReadOnlyList<PointInt>>();
        // Counts contours dropped by either filter; it is reported only when nonzero.
        var rejected = 0;

        foreach (var contour in contours)
        {
            context.CancellationToken.ThrowIfCancellationRequested();

            var area = Cv2.ContourArea(contour);
            // When MaxAreaPixels is null, the lifted comparison area > null is false, so there is
            // no upper bound.
            if (area < MinAreaPixels || area > MaxAreaPixels)
            {
                rejected++;
                continue;
            }

            var perimeter = Cv2.ArcLength(contour, closed: true);
            // 4πA/P² is 1 for a circle and smaller for other shapes, e.g. a 10×10 square gives
            // 4π·100/1600 ≈ 0.785; the result is capped at 1, and a zero perimeter gives 0.
            var circularity = perimeter > 0 ? Math.Min(1, 4 * Math.PI * area / (perimeter * perimeter)) : 0;
            if (circularity < MinCircularity)
            {
                rejected++;
                continue;
            }

            var rect = Cv2.MinAreaRect(contour);
            var rectLong = Math.Max(rect.Size.Width, rect.Size.Height);
            var rectShort = Math.Min(rect.Size.Width, rect.Size.Height);
            // Long side over short side of the rotated bounding box, so a square gives 1; a box
            // with a zero side also reports 1.
            aspectRatios.Add(rectShort > 0 ? rectLong / rectShort : 1);

            // FitEllipse needs at least five points, so smaller contours add no eccentricity and
            // that list can be shorter than the others.
            if (contour.Length >= 5)
            {
                var ellipse = Cv2.FitEllipse(contour);
                var major = Math.Max(ellipse.Size.Width, ellipse.Size.Height);
                var minor = Math.Min(ellipse.Size.Width, ellipse.Size.Height);
                if (major > 0)
                {
                    // 0 for a circle, approaching 1 as the ellipse flattens: major 10 and minor 6
                    // give √(1−0.36) = 0.8.
                    eccentricities.Add(Math.Sqrt(1 - (minor * minor) / (major * major)));
                }
            }

            feretDiameters.Add(MaxFeretDiameter(contour));

            areas.Add(area);
            circularities.Add(circularity);
            // Accepted outlines are kept as integer polygons for both the overlay and the optional
            // mask.
            overlayPolygons.Add(contour
                .Select(point => new PointInt(point.X, point.Y))
                .ToArray());
        }

        // Report in physical units when the image is calibrated, otherwise in pixels.
        var areaUnitsPerPixel = 1d;
        var areaUnit = "px";
        var lengthUnitsPerPixel = 1d;
        var lengthUnit = "px";
        // Both axes must be calibrated; areas use X·Y, while lengths use only the X scale.
        if (context is { MillimetersPerPixelX: { } scaleX, MillimetersPerPixelY: { } scaleY })
        {
            areaUnitsPerPixel = scaleX * scaleY;
            areaUnit = "mm²";
            lengthUnitsPerPixel = scaleX;
            lengthUnit = "mm";
        }

        context.Report(new ImageLabMetric("objects.count", "Object count", areas.Count));
        context.Report(new ImageLabMetric("objects.totalArea", "Total area", areas.Sum() * areaUnitsPerPixel, areaUnit));
        context.Report(new ImageLabMetric("objects.meanArea", "Mean area", Mean(areas) * areaUnitsPerPixel, areaUnit));
        // Equivalent diameter is that of a circle with the same area, √(4A/π): an area of 314.16
        // px gives 20 px.
        context.Report(new ImageLabMetric("objects.meanDiameter", "Mean equivalent diameter", Mean(areas.Select(area => Math.Sqrt(4 * area / Math.PI)).ToList()) * lengthUnitsPerPixel, lengthUnit));
        context.Report(new ImageLabMetric("objects.meanFeret", "Mean Feret diameter", Mean(feretDiameters) * lengthUnitsPerPixel, lengthUnit));
        context.Report(new ImageLabMetric("objects.meanCircularity", "Mean circularity", Mean(circularities)));
        context.Report(new ImageLabMetric("objects.meanAspectRatio", "Mean aspect ratio", Mean(aspectRatios)));
        context.Report(new ImageLabMetric("objects.meanEccentricity", "Mean eccentricity", Mean(eccentricities)));
        // Coverage stays in pixels against the whole image, not the region, so calibration does
        // not change it: 5,000 px of objects in a 100×100 image gives 50%.
        context.Report(new ImageLabMetric("objects.coveredArea", "Covered area", areas.Sum() * 100 / (context.Width * context.Height), "%"));

        if (rejected > 0)
        {
            context.Report(new ImageLabMetric("objects.rejected", "Rejected by filters", rejected));
        }

        context.AddOverlay(new ImageLabOverlay($"Objects ({areas.Count})", OverlayColor, overlayPolygons));

        if (ProduceMask)
        {
            // The mask is rebuilt from the accepted polygons, so objects rejected by the filters
            // are absent from it even though they survived thresholding.
            context.AddMask(null, SegmentationMats.MaskFromPolygons(overlayPolygons, context.Width, context.Height));
        }
    }

    /// <summary>
    /// Returns NaN for an empty list, so the mean metrics show NaN when no object is accepted,
    /// while the count and total area still report 0.
    /// </summary>
    private static double Mean(IReadOnlyCollection<double> values) => values.Count == 0 ? double.NaN : values.Average();

    /// <summary>Greatest distance between any two points of the shape's convex hull.</summary>
    private static double MaxFeretDiameter(Point[] contour)
    {
        // Only hull vertices can form the farthest pair, so checking them pairwise is exact;
        // squared distances are compared and one square root is taken at the end, e.g. hull points
        // (0,0) and (3,4) give 25, then 5.
        var hull = Cv2.ConvexHull(contour);
        double best = 0;
        for (var a = 0; a < hull.Length; a++)
        {
            for (var b = a + 1; b < hull.Length; b++)
            {
                double dx = hull[a].X - hull[b].X;
                double dy = hull[a].Y - hull[b].Y;
                best = Math.Max(best, dx * dx + dy * dy);
            }
        }
        // A hull with a single point leaves best at 0.
        return Math.Sqrt(best);
    }
}
