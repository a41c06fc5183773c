/*
 * Sorts each numbered object of a label image into raised, sunken or flat by comparing its
 * heights, read from a chosen raw layer, with a ring of background heights around it. Execute
 * first finds every label's bounding box, then works label by label in a window around that box:
 * it marks the object, dilates it twice to cut out a ring, gathers object and ring heights and
 * turns them into percentiles. The per-object results then go to Report, which emits counts,
 * shares, extremes, a histogram and coloured overlays, and can save an outlined copy of the first
 * photo layer.
 */
using OpenCvSharp;
using Jalsavo.SolneLia.Business.Particles;
using Jalsavo.SolneLia.Entities;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Raised and sunken objects in a height map: looks at every numbered object of a label
/// image (a threshold followed by "Number objects") together with the height map as its
/// own layer, holds each object's height against its surroundings and classifies it. The
/// surroundings are a ring just outside the object, past a small gap so that the edge of
/// the object itself and a slope leading up to it do not count as its surroundings.
/// </summary>
[StepLayers(Input = LayerKind.Labels, Output = LayerOutput.None)]
public sealed class RaisedObjectsStep : ImageLabStep
{
    public const string StepTypeId = "raised-objects";

    /// <summary>
    /// Overlay colours for the three classes; the marked image draws raised and sunken with
    /// matching BGR scalars in Draw's callers.
    /// </summary>
    private const string RaisedColor = "#ef4444";
    private const string SunkenColor = "#3b82f6";
    private const string FlatColor = "#a3a3a3";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Raised and sunken objects";
    public override string Icon => "mountain";
    public override bool IsSupported => OpenCvSupport.IsAvailable;

    /// <summary>
    /// The height map the objects are held against. The texture map has to be added as one
    /// of the image's layers (the layers panel, or the recipe's sources) and chosen here.
    /// Values are height in <see cref="HeightUnit"/>; objects are left unclassified where
    /// there is no height.
    /// </summary>
    [StepParameter("Heights", Editor = StepParameterEditor.Layer, Layers = LayerKind.Raw)]
    public LayerReference Heights { get; set; } = LayerReference.Automatic;

    /// <summary>An object counts as raised when its top stands at least this much above its
    /// surroundings.</summary>
    [StepParameter("Raised from", Min = 0, Step = 0.1, HalfWidth = true,
        Description = "An object counts as raised when its top stands at least this much above its surroundings.")]
    public double RaisedFrom { get; set; } = 2.0;

    /// <summary>An object counts as sunken when its bottom lies at least this much below its
    /// surroundings.</summary>
    [StepParameter("Sunken from", Min = 0, Step = 0.1, HalfWidth = true,
        Description = "An object counts as sunken when its bottom lies at least this much below its surroundings.")]
    public double SunkenFrom { get; set; } = 2.0;

    /// <summary>Unit of the height map's values; the texture map of an Aesthetix is in µm.</summary>
    [StepParameter("Height unit", HalfWidth = true, Description = "Unit of the height map's values; the texture map of an Aesthetix is in µm.")]
    public string HeightUnit { get; set; } = "µm";

    /// <summary>Pixels left out between the object and the ring the surrounding height is
    /// taken from.</summary>
    [StepParameter("Gap", Unit = "px", Min = 0, Max = 50, HalfWidth = true,
        Description = "Pixels left out between the object and the ring the surrounding height is taken from.")]
    public int Gap { get; set; } = 2;

    /// <summary>Width of that ring, in pixels.</summary>
    [StepParameter("Ring width", Unit = "px", Min = 1, Max = 100, HalfWidth = true)]
    public int RingWidth { get; set; } = 6;

    /// <summary>Whether to keep a marked image with the classes drawn in; applied to a table
    /// it is stored with each measurement.</summary>
    [StepParameter("Keep a marked image", Description = "Keeps the photo with raised objects outlined red and sunken ones blue; applied to a table it is stored with each measurement.")]
    public bool KeepImage { get; set; } = true;

    /// <summary>
    /// Stops with a warning, and reports nothing, when either the labels or the height layer is
    /// missing. The heights are indexed with the same row-major index as the labels, so both arrays
    /// must cover width times height values.
    /// </summary>
    public override void Execute(StepContext context)
    {
        var labels = context.Input.Labels;
        var count = context.Input.LabelCount;
        if (labels == null || count == 0)
        {
            context.Warn("There are no numbered objects; add \"Number objects\" after a threshold first.");
            return;
        }

        var heights = context.Layer(Heights, LayerKind.Raw)?.Values;
        if (heights == null)
        {
            context.Warn("No height map among the layers. Add the texture map as a layer (layers panel, or the recipe's sources) and choose it under Heights.");
            return;
        }

        var width = context.Width;
        var height = context.Height;
        var boxes = Boxes(labels, width, height, count);
        // Distance from the object's edge to the ring's outer edge; with Gap 2 and RingWidth 6 it
        // is 8, giving a 17 by 17 elliptical kernel for reach and a 5 by 5 one for skip.
        var outside = Gap + RingWidth;
        var objects = new List<MeasuredObject>(count);

        using var reach = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size((2 * outside) + 1, (2 * outside) + 1));
        // With Gap 0 there is no kernel, and the object mask itself becomes the excluded area
        // further down.
        using var skip = Gap > 0
            ? Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size((2 * Gap) + 1, (2 * Gap) + 1))
            : null;

        for (var label = 1; label <= count; label++)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            var box = boxes[label];
            // Labels within 1..count that have no pixels come back as null boxes and produce no
            // entry at all.
            if (box == null)
            {
                continue;
            }

            // The box is widened by the full reach so the dilated mask fits in the window, and
            // clamped to the image so the window never indexes outside the label array.
            var left = Math.Max(0, box.Left - outside);
            var top = Math.Max(0, box.Top - outside);
            var right = Math.Min(width - 1, box.Right + outside);
            var bottom = Math.Min(height - 1, box.Bottom + outside);
            var window = right - left + 1;
            var rows = bottom - top + 1;

            // Mask of this object only, in window coordinates; pixels of other objects in the same
            // window stay 0.
            using var inside = new Mat(rows, window, MatType.CV_8UC1, Scalar.All(0));
            var objectHeights = new List<double>();
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < window; column++)
                {
                    var index = ((top + row) * width) + left + column;
                    if (labels[index] == label)
                    {
                        inside.Set(row, column, (byte)255);
                        // Non-finite heights (NaN or infinity) are left out, so an object with no
                        // usable height ends up unmeasured.
                        if (float.IsFinite(heights[index]))
                        {
                            objectHeights.Add(heights[index]);
                        }
                    }
                }
            }

            // The ring is what the large dilation reaches and the gap dilation does not;
            // background-only pixels are kept, so neighbouring objects never count as
            // surroundings.
            using var grown = new Mat();
            Cv2.Dilate(inside, grown, reach);
            using var keptOut = new Mat();
            if (skip != null)
            {
                Cv2.Dilate(inside, keptOut, skip);
            }
            else
            {
                inside.CopyTo(keptOut);
            }

            var surroundingHeights = new List<double>();
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < window; column++)
                {
                    var index = ((top + row) * width) + left + column;
                    if (grown.At<byte>(row, column) != 0 && keptOut.At<byte>(row, column) == 0
                        && labels[index] == 0 && float.IsFinite(heights[index]))
                    {
                        surroundingHeights.Add(heights[index]);
                    }
                }
            }

            // The offset moves contour points from window to image coordinates, so outlines line
            // up with the full image.
            Cv2.FindContours(inside, out var contours, out _,
                RetrievalModes.External, ContourApproximationModes.ApproxSimple, new Point(left, top));
            var outline = contours.Select(contour => contour.Select(point => new PointInt(point.X, point.Y)).ToArray()).ToList();
            // The outline is built before this check, so unmeasured objects still keep theirs and
            // their box.
            if (objectHeights.Count == 0 || surroundingHeights.Count == 0)
            {
                objects.Add(new MeasuredObject(label, ObjectClass.NotMeasured, double.NaN, double.NaN, outline, box));
                continue;
            }

            // Percentile needs sorted, non-empty lists, which the check above guarantees.
            objectHeights.Sort();
            surroundingHeights.Sort();
            // The ring's median is the reference level; the object's 90th and 10th percentiles are
            // used instead of its max and min, so a few extreme pixels move the result less.
            var surroundings = Percentile(surroundingHeights, 0.5);
            var top90 = Percentile(objectHeights, 0.9) - surroundings;
            var bottom10 = Percentile(objectHeights, 0.1) - surroundings;
            // Raised is tested first, so an object past both thresholds counts as raised. Example:
            // ring median 10.0, object 90th percentile 12.5 gives top90 2.5, raised at RaisedFrom
            // 2.0; a 90th of 11.0 and 10th of 7.5 gives bottom10 -2.5, sunken at SunkenFrom 2.0.
            var objectClass = top90 >= RaisedFrom ? ObjectClass.Raised
                            : bottom10 <= -SunkenFrom ? ObjectClass.Sunken : ObjectClass.Flat;
            objects.Add(new MeasuredObject(label, objectClass, top90, bottom10, outline, box));
        }

        Report(context, objects);
    }

    /// <summary>
    /// Turns the per-object results into metrics, a warning, overlays, a histogram and the optional
    /// marked image; all share uses measured objects only as its base.
    /// </summary>
    private void Report(StepContext context, List<MeasuredObject> objects)
    {
        var raised = objects.Where(item => item.Class == ObjectClass.Raised).ToList();
        var sunken = objects.Where(item => item.Class == ObjectClass.Sunken).ToList();
        var flat = objects.Count(item => item.Class == ObjectClass.Flat);
        var measured = objects.Count(item => item.Class != ObjectClass.NotMeasured);
        var notMeasured = objects.Count - measured;
        context.Report(new ImageLabMetric("raised.count", "Raised objects", raised.Count, null, false, 0));
        context.Report(new ImageLabMetric("sunken.count", "Sunken objects", sunken.Count, null, false, 0));
        context.Report(new ImageLabMetric("flat.count", "Flat objects", flat, null, false, 0));
        // Share of measured objects that are raised; 3 raised of 12 measured gives 25. NaN when
        // nothing could be measured.
        context.Report(new ImageLabMetric("raised.share", "Raised share", measured == 0 ? double.NaN : raised.Count * 100.0 / measured, "%", false, 1));
        context.Report(new ImageLabMetric("raised.max", "Highest object", raised.Count == 0 ? double.NaN : raised.Max(item => item.Top), HeightUnit, false, 2));
        context.Report(new ImageLabMetric("sunken.max", "Deepest object", sunken.Count == 0 ? double.NaN : sunken.Min(item => item.Bottom), HeightUnit, false, 2));
        if (context.MillimetersPerPixelX is { } perX && context.MillimetersPerPixelY is { } perY)
        {
            // Millimetres times millimetres gives mm², and dividing by 100 gives cm²; 2000 by 1500
            // pixels at 0.01 mm each is 20 by 15 mm, 300 mm², so 3 cm². Only reported when both
            // pixel sizes are known.
            var areaCm2 = context.Width * perX * context.Height * perY / 100.0;
            context.Report(new ImageLabMetric("raised.density", "Raised objects per cm²", raised.Count / areaCm2, "1/cm²", false, 2));
        }

        if (notMeasured > 0)
        {
            context.Report(new ImageLabMetric("objects.notMeasured", "Objects without heights", notMeasured, null, false, 0));
            context.Warn($"{notMeasured} of {objects.Count} objects lie outside the height map or have no surroundings with heights; they are not classified.");
        }

        // Ranks by the larger of rise and depth; MaxBy returns null when no object is raised or
        // sunken, which prints "none".
        var worst = objects.Where(item => item.Class is ObjectClass.Raised or ObjectClass.Sunken)
            .MaxBy(item => Math.Max(item.Top, -item.Bottom));
        // The position is the box centre with integer division; a box from x 10 to 19 has width 10
        // and centre x 15.
        context.ReportText("objects.worst", "Most prominent object",
            worst == null ? "none" : $"{(worst.Class == ObjectClass.Raised ? "raised" : "sunken")} {(worst.Class == ObjectClass.Raised ? worst.Top : worst.Bottom):+0.00;-0.00} {HeightUnit} at x {worst.Box.Left + (worst.Box.Width / 2)}, y {worst.Box.Top + (worst.Box.Height / 2)}");

        AddOverlay(context, "Raised objects", RaisedColor, raised);
        AddOverlay(context, "Sunken objects", SunkenColor, sunken);
        AddOverlay(context, "Flat objects", FlatColor, objects.Where(item => item.Class == ObjectClass.Flat).ToList());
        // Sunken objects contribute their negative bottom offset, the others their top offset, so
        // the histogram spans both sides of zero; it needs at least two values.
        var heights = objects.Where(item => item.Class != ObjectClass.NotMeasured)
            .Select(item => item.Class == ObjectClass.Sunken ? item.Bottom : item.Top).ToList();
        if (heights.Count > 1)
        {
            var bins = ParticleStatistics.Histogram(heights, 20);
            context.AddHistogram("objects.prominence", "Height over surroundings", HeightUnit, bins.Edges, bins.Counts);
        }

        if (KeepImage)
        {
            KeepMarkedImage(context, raised, sunken);
        }
    }

    /// <summary>
    /// Skips empty classes so no overlay without outlines is added; each object may contribute
    /// several outlines.
    /// </summary>
    private static void AddOverlay(StepContext context, string label, string color, List<MeasuredObject> objects)
    {
        if (objects.Count > 0)
        {
            context.AddOverlay(new ImageLabOverlay(label, color, objects.SelectMany(item => item.Outline).ToList()));
        }
    }

    /// <summary>
    /// Keeps the photo with the classes drawn in, raised red and sunken blue. The thickness
    /// of the outlines is worked out from the photo's own size.
    /// </summary>
    private static void KeepMarkedImage(StepContext context, List<MeasuredObject> raised, List<MeasuredObject> sunken)
    {
        var photo = context.Stack.Layers.FirstOrDefault(layer => layer.Kind == LayerKind.Image);
        if (photo?.Rgb24 == null)
        {
            return;
        }
        // Wraps the layer's RGB bytes as a 3-channel image of the photo's height and width, then
        // converts to BGR, the order OpenCV drawing expects, which is why the scalars below are
        // given blue first.
        using var image = Mat.FromPixelData(photo.Height, photo.Width, MatType.CV_8UC3, photo.Rgb24);
        using var canvas = new Mat();
        Cv2.CvtColor(image, canvas, ColorConversionCodes.RGB2BGR);
        // One pixel of line per 500 pixels of the shorter side, at least 1; a 3000 by 2000 photo
        // gets 4, a 400 pixel one gets 1.
        var thickness = Math.Max(1, Math.Min(photo.Width, photo.Height) / 500);
        Draw(canvas, raised, new Scalar(68, 68, 239), thickness);
        Draw(canvas, sunken, new Scalar(246, 130, 59), thickness);
        context.SaveImage("objects.marked", "Raised and sunken objects", canvas);
    }

    private static void Draw(Mat image, List<MeasuredObject> objects, Scalar color, int thickness)
    {
        var outlines = objects.SelectMany(item => item.Outline)
            .Select(outline => (IEnumerable<Point>)outline.Select(point => new Point(point.X, point.Y))).ToList();
        if (outlines.Count > 0)
        {
            // Index -1 draws every outline in the list.
            Cv2.DrawContours(image, outlines, -1, color, thickness);
        }
    }

    /// <summary>
    /// Bounding box of every numbered object's pixels in the label image; null for a label
    /// that has no pixels.
    /// </summary>
    private static Box?[] Boxes(int[] labels, int width, int height, int count)
    {
        // int.MaxValue in left marks a label that has not been seen; right and bottom can start at
        // 0 because they are only read when left was set.
        var left = Enumerable.Repeat(int.MaxValue, count + 1).ToArray();
        var top = Enumerable.Repeat(int.MaxValue, count + 1).ToArray();
        var right = new int[count + 1];
        var bottom = new int[count + 1];
        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                var label = labels[(row * width) + column];
                // Values outside 1..count, including background 0, are ignored.
                if (label > 0 && label <= count)
                {
                    left[label] = Math.Min(left[label], column);
                    top[label] = Math.Min(top[label], row);
                    right[label] = Math.Max(right[label], column);
                    bottom[label] = Math.Max(bottom[label], row);
                }
            }
        }

        var boxes = new Box?[count + 1];
        for (var label = 1; label <= count; label++)
        {
            boxes[label] = left[label] == int.MaxValue ? null : new Box(left[label], top[label], right[label], bottom[label]);
        }
        return boxes;
    }

    /// <summary>
    /// Linear interpolation between the two nearest ranks of a sorted, non-empty list. With 5
    /// values and 0.9 the index is 3.6, giving sorted[3] + 0.6 × (sorted[4] − sorted[3]); a single
    /// value is returned as is.
    /// </summary>
    private static double Percentile(List<double> sorted, double fraction)
    {
        var index = (sorted.Count - 1) * fraction;
        var lower = (int)Math.Floor(index);
        var upper = (int)Math.Ceiling(index);
        return sorted[lower] + ((sorted[upper] - sorted[lower]) * (index - lower));
    }

    private enum ObjectClass { Raised, Sunken, Flat, NotMeasured }

    /// <summary>
    /// Top and Bottom are offsets from the ring median, not absolute heights, and are NaN for
    /// unmeasured objects.
    /// </summary>
    private sealed record MeasuredObject(int Id, ObjectClass Class, double Top, double Bottom, IReadOnlyList<IReadOnlyList<PointInt>> Outline, Box Box);

    /// <summary>
    /// Right and Bottom are inclusive pixel positions, hence the +1 in width and height.
    /// </summary>
    private sealed record Box(int Left, int Top, int Right, int Bottom)
    {
        public int Width => Right - Left + 1;
        public int Height => Bottom - Top + 1;
    }
}
