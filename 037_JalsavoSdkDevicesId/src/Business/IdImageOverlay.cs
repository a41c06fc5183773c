/*
 * Builds the overlay that places measurement and transmission ROI rectangles on the measurement
 * image, with coordinates relative to a sampled area. Each ROI goes through SampledArea to get its
 * top-left box, and is then shifted by the area origin. Metric links tie each shape to a value
 * column and index, and the column ids are read by reflection from the DbInfo attributes on
 * IdCompositeResultDto properties. ForLiveFrame rescales a finished overlay to a resized preview
 * using IdLiveImage.Scaled and drops those links.
 */
using System.Reflection;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Id.Models;

namespace Jalsavo.Sdk.Devices.Id.Business;

/// <summary>
/// Builds image overlays from the ROI positions of a capture.
/// </summary>
public static class IdImageOverlay
{
    public const string MeasurementGroup = "Measurement ROIs";
    public const string TransmissionGroup = "Transmission ROIs";
    private const int WhiteTransmissionRois = 3;

    /// <summary>
    /// Resolved once when the type is initialised; a named property without a DbInfo attribute
    /// makes the null-forgiving chain in SourceId throw, so the class fails to initialise.
    /// </summary>
    private static readonly string MeasurementImageId = SourceId(nameof(IdCompositeResultDto.MeasurementImage));
    private static readonly string[] MeasurementRoiValues =
    {
        SourceId(nameof(IdCompositeResultDto.RoiHazeValues)),
        SourceId(nameof(IdCompositeResultDto.RoiSharpnessValues)),
        SourceId(nameof(IdCompositeResultDto.RoiClarityValues)),
        SourceId(nameof(IdCompositeResultDto.RoiWavinessValues)),
    };
    private static readonly string TransmissionRoiValues =
        SourceId(nameof(IdCompositeResultDto.RoiTransmissionValues));

    /// <summary>
    /// Builds the overlay of measurement and transmission ROIs, with positions
    /// relative to the sampled area.
    /// </summary>
    public static ImageOverlay Create(
        (int X, int Y, int Width, int Height) area,
        IReadOnlyList<RoiLocation> rois,
        int[][] transmissionRois,
        int transmissionRoiSize)
    {
        var shapes = new List<ImageOverlayShape>();
        // A null ROI list gives no measurement shapes, and the loop index is also the row index in
        // each value column, so label "ROI 1" points at index 0.
        for (var i = 0; i < (rois?.Count ?? 0); i++)
        {
            // The ToList below runs the Select right away, so each metric captures the current i
            // rather than the loop variable's final value.
            var (x, y, width, height) = SampledArea(rois![i]);
            // Connect each ROI to its entry in every measurement ROI value column.
            var metrics = MeasurementRoiValues
                .Select(id => new ImageOverlayMetric(id, i))
                .ToList();
            shapes.Add(new ImageOverlayShape(
                "rect",
                x - area.X,
                y - area.Y,
                width,
                height,
                MeasurementGroup,
                $"ROI {i + 1}",
                metrics));
        }
        // Up to three transmission ROIs share the same capture overlay as measurement ROIs.
        for (var i = 0; i < Math.Min(WhiteTransmissionRois, transmissionRois?.Length ?? 0); i++)
        {
            // Each entry is read as [x, y] for the top-left corner of a square whose side is
            // transmissionRoiSize; an entry with fewer than two items throws.
            var roi = transmissionRois![i];
            shapes.Add(new ImageOverlayShape(
                "rect",
                roi[0] - area.X,
                roi[1] - area.Y,
                transmissionRoiSize,
                transmissionRoiSize,
                TransmissionGroup,
                $"T{i + 1}",
                // A transmission ROI maps to exactly one transmission value.
                new[] { new ImageOverlayMetric(TransmissionRoiValues, i) }));
        }
        // The overlay has the sampled area's size, so shapes that lie partly outside the area can
        // have negative or oversized coordinates.
        return new ImageOverlay(
            MeasurementImageId,
            area.Width,
            area.Height,
            shapes);
    }

    /// <summary>
    /// Scales overlay geometry to a live-resized frame and drops the metric links.
    /// </summary>
    public static ImageOverlay ForLiveFrame(
        ImageOverlay overlay,
        string sourceKey,
        double scaleFactor)
        => new(
            sourceKey,
            IdLiveImage.Scaled(overlay.Width, scaleFactor),
            IdLiveImage.Scaled(overlay.Height, scaleFactor),
            overlay.Shapes
                .Select(shape => shape with
                {
                    X = (int)Math.Round(shape.X * scaleFactor),
                    Y = (int)Math.Round(shape.Y * scaleFactor),
                    Width = IdLiveImage.Scaled(shape.Width, scaleFactor),
                    Height = IdLiveImage.Scaled(shape.Height, scaleFactor),
                    Metrics = null,
                })
                .ToList());

    /// <summary>
    /// Returns the top-left box actually sampled: HorizontalRightAnchor with X=100, Width=20 gives
    /// left 80, and VerticalRightTopAnchor with X=100, Width=20, Height=5 swaps the sides, giving
    /// (96, Y, 5, 20).
    /// </summary>
    public static (int X, int Y, int Width, int Height) SampledArea(RoiLocation roi) => roi.Orientation switch
    {
        RoiOrientation.HorizontalRightAnchor =>
            (roi.X - roi.Width, roi.Y, roi.Width, roi.Height),
        RoiOrientation.VerticalRightTopAnchor =>
            (roi.X - roi.Height + 1, roi.Y, roi.Height, roi.Width),
        RoiOrientation.VerticalLeftBottomAnchor =>
            (roi.X, roi.Y - roi.Width + 1, roi.Height, roi.Width),
        _ => (roi.X, roi.Y, roi.Width, roi.Height),
    };

    private static string SourceId(string property) => typeof(IdCompositeResultDto)
        .GetProperty(property)!.GetCustomAttribute<DbInfo>()!.DbLocationId;
}
