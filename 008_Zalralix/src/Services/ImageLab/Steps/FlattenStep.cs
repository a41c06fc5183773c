using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Composites a set of layers down into one image layer. The result goes
/// through <see cref="LayerImaging.Compose"/>, optionally with the vector
/// layers drawn onto it, and the merged layers can be removed afterwards.
/// </summary>
[StepLayers(Input = LayerKind.Any, Output = LayerOutput.ReplaceInput, OutputKind = LayerKind.Image,
    OutputName = "Flattened")]
public sealed class FlattenStep : ImageLabStep
{
    public const string StepTypeId = "flatten";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Flatten layers";
    public override string Icon => "layers";

    [StepParameter("Layers")]
    public FlattenScope Scope { get; set; }

    /// <summary>
    /// Whether the shapes of vector overlay layers are drawn into the result
    /// as pixels.
    /// </summary>
    [StepParameter("Draw vector layers")]
    public bool DrawShapes { get; set; } = true;

    /// <summary>
    /// Whether each vector shape is filled rather than stroked as its outline.
    /// </summary>
    [StepParameter("Fill shapes", HalfWidth = true)]
    [VisibleWhen(nameof(DrawShapes), true)]
    public bool FillShapes { get; set; }

    /// <summary>
    /// Outline thickness in pixels.
    /// </summary>
    [StepParameter("Line width", Min = 1, Max = 20, HalfWidth = true)]
    [VisibleWhen(nameof(DrawShapes), true)]
    public int LineWidth { get; set; } = 2;

    [StepParameter("Remove merged layers")]
    public bool RemoveMerged { get; set; } = true;

    /// <summary>
    /// The name the result takes. Empty falls back to "Flattened".
    /// </summary>
    [StepParameter("Result name")]
    public string ResultName { get; set; } = "Flattened";

    public override void Execute(StepContext context)
    {
        // The selection is fixed in a list before anything is removed, so that later removals
        // cannot change what was merged or counted.
        List<ImageLayer> merged = Select(context.Stack).ToList();
        if (merged.Count == 0)
        {
            context.Warn("No layers matched the selection, so there was nothing to merge.");
            return;
        }

        // Only the selected layers are composed; the rest of the stack's settings are kept
        // unchanged by the with-copy.
        byte[] flattened = LayerImaging.Compose(context.Stack with { Layers = merged });

        if (DrawShapes)
        {
            flattened = DrawVectorLayers(flattened, context, merged);
        }

        // A whitespace-only name counts as empty, and any other name is trimmed before use.
        ImageLayer result = LayerImaging.FromRgba(
            string.IsNullOrWhiteSpace(ResultName) ? "Flattened" : ResultName.Trim(),
            context.Stack, flattened);

        // Merged layers are removed by name before the result is added, so a result named like a
        // merged layer does not get removed with it.
        if (RemoveMerged)
        {
            foreach (ImageLayer layer in merged)
            {
                context.Remove(layer.Name);
            }
        }

        context.AddLayer(result);
        // The count covers every selected layer, including those that contributed no pixels.
        context.Report("flatten.layers", "Merged layers", merged.Count);
    }

    /// <summary>
    /// The layers a run merges.
    /// </summary>
    private IEnumerable<ImageLayer> Select(LayerStack stack) => Scope switch
    {
        FlattenScope.All => stack.Layers,
        FlattenScope.Below => stack.Layers.TakeWhile(layer => layer.Name != stack.ActiveLayerName)
            .Append(stack.Active),
        _ => stack.Layers.Where(layer => layer.Display.Visible),
    };

    /// <summary>
    /// Draws the vector shapes of the merged overlay layers onto the flattened
    /// raster. <see cref="FillShapes"/> fills, otherwise strokes.
    /// </summary>
    private byte[] DrawVectorLayers(byte[] rgba, StepContext context, IEnumerable<ImageLayer> layers)
    {
        // Only Shapes layers among the merged ones carry vectors; a null Shapes list counts as
        // empty.
        IReadOnlyList<ImageLabOverlay> shapes = layers
            .Where(layer => layer.Kind == LayerKind.Vector)
            .SelectMany(layer => layer.Shapes ?? [])
            .ToList();
        if (shapes.Count == 0)
        {
            // With nothing to draw, the composed buffer is returned as it is, and no Mat or copy
            // is made.
            return rgba;
        }

        // Four 8-bit channels per pixel; this assumes rgba holds exactly Width × Height × 4 bytes
        // in row order.
        using var target = new Mat(context.Height, context.Width, MatType.CV_8UC4);
        global::System.Runtime.InteropServices.Marshal.Copy(rgba, 0, target.Data, rgba.Length);

        foreach (ImageLabOverlay shape in shapes)
        {
            // Contours with fewer than two points are dropped because they cannot form a line or
            // an area.
            Point[][] contours = shape.Polygons
                .Select(polygon => polygon.Select(point => new Point(point.X, point.Y)).ToArray())
                .Where(contour => contour.Length >= 2)
                .ToArray();
            if (contours.Length == 0)
            {
                continue;
            }

            // The scalar is in R, G, B, A order to match the RGBA buffer, not the BGR order OpenCV
            // uses elsewhere.
            Scalar color = ParseColor(shape.CssColor);

            if (FillShapes)
            {
                Cv2.FillPoly(target, contours, color);
            }
            else
            {
                // The width is clamped to at least one pixel, because a zero or negative thickness
                // would change how Polylines draws.
                Cv2.Polylines(target, contours, isClosed: true, color, Math.Max(1, LineWidth));
            }
        }

        var result = new byte[rgba.Length];
        global::System.Runtime.InteropServices.Marshal.Copy(target.Data, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Parses a #RRGGBB (or #RGB) colour to an opaque RGBA scalar. An
    /// unparseable value falls back to white.
    /// </summary>
    private static Scalar ParseColor(string cssColor)
    {
        string hex = cssColor.TrimStart('#');
        if (hex.Length == 3)
        {
            // The short form doubles each digit, e.g. "f80" becomes "ff8800".
            hex = string.Concat(hex.Select(character => new string(character, 2)));
        }

        // Only the first six hex digits are read, so anything after them, such as an alpha pair,
        // is ignored.
        if (hex.Length < 6 ||
            !int.TryParse(hex.AsSpan(0, 2), global::System.Globalization.NumberStyles.HexNumber,
                global::System.Globalization.CultureInfo.InvariantCulture, out int red) ||
            !int.TryParse(hex.AsSpan(2, 2), global::System.Globalization.NumberStyles.HexNumber,
                global::System.Globalization.CultureInfo.InvariantCulture, out int green) ||
            !int.TryParse(hex.AsSpan(4, 2), global::System.Globalization.NumberStyles.HexNumber,
                global::System.Globalization.CultureInfo.InvariantCulture, out int blue))
        {
            return new Scalar(255, 255, 255, 255);
        }

        return new Scalar(red, green, blue, 255);
    }
}
