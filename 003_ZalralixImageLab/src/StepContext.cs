using System.Runtime.InteropServices;
using OpenCvSharp;
using Jalsavo.SolneLia.Imaging.Business;

namespace Zalralix.ImageLab;

/// <summary>Everything a step needs to change the stack: its input layers, reporting, and the layer operations on it.</summary>
public sealed class StepContext
{
    private readonly StepLayersAttribute _declaration;
    private readonly string _stepName;
    private readonly List<ImageLabMetric> _metrics = [];
    private readonly List<string> _warnings = [];
    private readonly List<ImageLabHistogram> _histograms = [];
    private readonly List<ImageLabOverlay> _overlays = [];
    private string? _vectorLayerName;
    private readonly List<ImageLabText> _texts = [];
    private readonly List<ImageLabSavedImage> _savedImages = [];

    /// <summary>
    /// The input is held by name rather than by reference, because every write swaps in a new stack
    /// and a held layer would go stale.
    /// </summary>
    public StepContext(LayerStack stack, ImageLayer input, StepLayersAttribute declaration, string stepName, CancellationToken cancellationToken)
    {
        Stack = stack;
        InputName = input.Name;
        _declaration = declaration;
        _stepName = stepName;
        CancellationToken = cancellationToken;
    }

    /// <summary>The working stack; the host keeps the result of whatever the step writes.</summary>
    public LayerStack Stack { get; private set; }

    /// <summary>The layer this step declared as its input.</summary>
    public string InputName { get; private set; }

    /// <summary>That layer as it is now, which still is the running result if the step writes to it.</summary>
    public ImageLayer Input => Stack.Find(InputName) ?? Stack.Active;

    public CancellationToken CancellationToken { get; }

    public int Width => Stack.Width;
    public int Height => Stack.Height;
    public double? MillimetersPerPixelX => Stack.MillimetersPerPixelX;
    public double? MillimetersPerPixelY => Stack.MillimetersPerPixelY;

    public IReadOnlyList<ImageLabMetric> Metrics => _metrics;
    public IReadOnlyList<string> Warnings => _warnings;
    public IReadOnlyList<ImageLabHistogram> Histograms => _histograms;
    public IReadOnlyList<ImageLabOverlay> Overlays => _overlays;
    public IReadOnlyList<ImageLabText> Texts => _texts;
    public IReadOnlyList<ImageLabSavedImage> SavedImages => _savedImages;

    /// <summary>The declared input as three bytes per pixel, regardless of how its pixels are actually stored. Masks are expanded to gray; value and label maps are rendered as gray.</summary>
    public byte[] InputRgb24 => Input.Kind switch
    {
        LayerKind.Image => Input.Rgb24!,
        LayerKind.Mask => Expand(Input.Mask!),
        _ => Expand(Grayscale(Input)),
    };

    /// <summary>The measurements behind the declared input: its own values when it is a raw layer, otherwise those of the top raw layer.</summary>
    public float[]? InputValues => Input.Kind == LayerKind.Raw
        ? Input.Values
        : Stack.OfKind(LayerKind.Raw).LastOrDefault()?.Values;

    /// <summary>The declared input as an OpenCV Mat. The caller owns the Mat and has to dispose it.</summary>
    public Mat InputMat()
    {
        // A mask goes out as one channel of raw bytes; the copy assumes the mask holds exactly
        // Width × Height bytes.
        if (Input.Kind == LayerKind.Mask)
        {
            var single = new Mat(Height, Width, MatType.CV_8UC1);
            Marshal.Copy(Input.Mask!, 0, single.Data, Input.Mask!.Length);
            return single;
        }
        var bgr = ImagingMats.FromRgb24(InputRgb24, Width, Height);
        // Without alpha the converted Mat is handed over as is, so no extra copy is made.
        if (Input.Alpha is null)
        {
            return bgr;
        }
        // The three-channel Mat is only an intermediate once alpha is added, so it is disposed
        // here and the four-channel one is returned.
        using (bgr)
        {
            var bgra = new Mat();
            Cv2.CvtColor(bgr, bgra, ColorConversionCodes.BGR2BGRA);
            using var alpha = new Mat(Height, Width, MatType.CV_8UC1);
            Marshal.Copy(Input.Alpha, 0, alpha.Data, Input.Alpha.Length);
            Cv2.InsertChannel(alpha, bgra, coi: 3);
            return bgra;
        }
    }

    /// <summary>The layer a reference names, or the top layer of a kind when the reference is automatic. Null when no such layer exists, which the step is expected to say.</summary>
    public ImageLayer? Layer(LayerReference? reference, LayerKind kind = LayerKind.Any)
    {
        // A named layer counts only when it exists and its kind shares a flag with the requested
        // kinds; otherwise the automatic choice applies.
        if (reference is { IsAutomatic: false } && Stack.Find(reference.Name) is { } named && (named.Kind & kind) != 0)
        {
            return named;
        }
        // A name that was given but not matched, whether missing or of the wrong kind, is reported
        // rather than failing the step.
        if (reference is { IsAutomatic: false })
        {
            Warn($"The layer \"{reference.Name}\" is not in the stack; using the automatic choice instead.");
        }
        return Stack.OfKind(kind).LastOrDefault();
    }

    /// <summary>The region of a mask layer, bounded by the box around its selected pixels.</summary>
    public MaskRegion? Region(LayerReference? reference = null)
    {
        var layer = Layer(reference, LayerKind.Mask);
        return layer?.Mask is null ? null : BuildRegion(layer.Mask, layer.Width, layer.Height);
    }

    public static MaskRegion BuildRegion(byte[] mask, int width, int height)
    {
        // The bounds start inverted so that the first selected pixel sets all four of them at
        // once.
        var left = width;
        var right = -1;
        var top = height;
        var bottom = -1;
        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                // Only bytes above 127 count as selected, so anything from 128 to 255 is inside
                // the region.
                if (mask[row * width + column] > 127)
                {
                    left = Math.Min(left, column);
                    right = Math.Max(right, column);
                    top = Math.Min(top, row);
                    bottom = Math.Max(bottom, row);
                }
            }
        }
        // With no selected pixel the region is empty at the origin, with zero width and height,
        // rather than null.
        if (right < 0)
        {
            return new MaskRegion(mask, 0, 0, 0, 0, width);
        }
        // Right and bottom are inclusive, so a single pixel at column 5 gives a width of 5 - 5 + 1
        // = 1.
        return new MaskRegion(mask, left, top, right - left + 1, bottom - top + 1, width);
    }

    /// <summary>Writes the declared input back as an image. The size of the image must still match the stack.</summary>
    public void SetImage(byte[] rgb24, byte[]? alpha = null)
    {
        // Every buffer not belonging to an image is cleared, so the layer holds one kind of data
        // only.
        Replace(Input with { Kind = LayerKind.Image, Rgb24 = rgb24, Alpha = alpha, Mask = null, Values = null, Labels = null });
    }

    /// <summary>Writes the declared input back as an image at a size of its own; every layer is resampled to that size first.</summary>
    public void SetImage(int width, int height, byte[] rgb24, byte[]? alpha = null)
    {
        // The stack is resized before writing, so the new buffer already matches every layer's
        // size.
        Resize(width, height);
        SetImage(rgb24, alpha);
    }

    public void SetMask(byte[] mask)
    {
        Replace(Input with { Kind = LayerKind.Mask, Mask = mask, Rgb24 = null, Alpha = null, Values = null, Labels = null });
    }

    public void SetValues(float[] values, string? valueLabel = null)
    {
        // Without a new label the value label of the input is kept, so units survive a rewrite.
        Replace(Input with { Kind = LayerKind.Raw, Values = values, ValueLabel = valueLabel ?? Input.ValueLabel, Rgb24 = null, Alpha = null, Mask = null, Labels = null });
    }

    /// <summary>Writes the declared input back as a Mat, resizing the stack when the Mat's size differs. A single-channel Mat becomes a gray image, or a mask when that is what came in.</summary>
    public void SetMat(Mat mat)
    {
        // Resizing comes first, so Width and Height below already describe the Mat's size.
        if (mat.Cols != Width || mat.Rows != Height)
        {
            Resize(mat.Cols, mat.Rows);
        }
        var pixelCount = Width * Height;
        switch (mat.Type())
        {
            // The order of the cases matters: a one-channel Mat becomes a mask only when the input
            // was one, and a gray image otherwise.
            case var type when type == MatType.CV_8UC1 && Input.Kind == LayerKind.Mask:
                SetMask(MatBytes(mat, pixelCount));
                break;
            case var type when type == MatType.CV_8UC4:
                using (var bgr = new Mat())
                using (var alpha = new Mat())
                {
                    // RGBA2BGR only swaps the channel order; the three-byte buffer therefore holds
                    // the Mat's colour channels in reverse order.
                    Cv2.CvtColor(mat, bgr, ColorConversionCodes.RGBA2BGR);
                    Cv2.ExtractChannel(mat, alpha, coi: 3);
                    SetImage(MatBytes(bgr, pixelCount * 3), MatBytes(alpha, pixelCount));
                }
                break;
            case var type when type == MatType.CV_8UC1:
                using (var bgr = new Mat())
                {
                    Cv2.CvtColor(mat, bgr, ColorConversionCodes.GRAY2BGR);
                    // A gray write keeps the input's existing alpha, while a four-channel write
                    // replaces it.
                    SetImage(MatBytes(bgr, pixelCount * 3), Input.Alpha);
                }
                break;
            case var type when type == MatType.CV_8UC3:
                using (var bgr = new Mat())
                {
                    Cv2.CvtColor(mat, bgr, ColorConversionCodes.RGB2BGR);
                    SetImage(MatBytes(bgr, pixelCount * 3), Input.Alpha);
                }
                break;
            default:
                throw new InvalidOperationException(
                    $"A step must write CV_8UC3 (BGR), CV_8UC1 (gray or mask) or CV_8UC4 (BGRA); this Mat is {mat.Type()}.");
        }
    }

    public ImageLayer AddImage(string name, byte[] rgb24, byte[]? alpha = null, bool? activate = null)
        => Add(ImageLayer.FromImage(Name(name, "Image"), Width, Height, rgb24, alpha), activate);

    public ImageLayer AddMask(string name, byte[] mask, bool? activate = null)
        => Add(ImageLayer.FromMask(Name(name, "Mask"), Width, Height, mask), activate);

    public ImageLayer AddValues(string name, float[] values, string? valueLabel = null, bool? activate = null)
        => Add(ImageLayer.FromValues(Name(name, "Values"), Width, Height, values, valueLabel), activate);

    public ImageLayer AddLabels(string name, int[] labels, int labelCount, bool? activate = null)
        => Add(ImageLayer.FromLabels(Name(name, "Objects"), Width, Height, labels, labelCount), activate);

    /// <summary>Adds the step's mask under the name its declaration gives, unless one is given.</summary>
    public ImageLayer AddMask(byte[] values, string? name = null, bool? activate = null) => AddMask(name!, values, activate);

    /// <summary>Adds the step's label map under the name its declaration gives, unless one is given.</summary>
    public ImageLayer AddLabels(int[] values, int count, string? name = null, bool? activate = null) => AddLabels(name!, values, count, activate);

    /// <summary>Adds a Mat of the stack's size: a single-channel Mat as a mask, any other as an image.</summary>
    public ImageLayer AddMat(string name, Mat mat, bool? activate = null)
    {
        // A layer added here is never resampled, so a Mat whose size differs from the stack is
        // refused.
        if (mat.Cols != Width || mat.Rows != Height)
        {
            throw new InvalidOperationException("A layer must have the size of the stack; resize the stack first or crop the Mat.");
        }
        if (mat.Type() == MatType.CV_8UC1)
        {
            return AddMask(name, MatBytes(mat, Width * Height), activate);
        }
        using var bgr = new Mat();
        // Anything that is not a one-channel or four-channel Mat is converted as three channels;
        // other types fail in the conversion.
        Cv2.CvtColor(mat, bgr, mat.Type() == MatType.CV_8UC4 ? ColorConversionCodes.RGBA2BGR : ColorConversionCodes.RGB2BGR);
        return AddImage(name, MatBytes(bgr, Width * Height * 3), activate: activate);
    }

    /// <summary>Adds a layer the step made itself, at the size of the stack.</summary>
    public ImageLayer AddLayer(ImageLayer layer, bool? activate = null) => Add(layer, activate);

    /// <summary>Removes a layer, falling back to the top layer when it was the one in use.</summary>
    public void Remove(string name)
    {
        Stack = Stack.Without(name);
        // The active layer is moved only when the removed layer was the active one and the stack
        // still has layers.
        if (Stack.Layers.Count > 0 && Stack.Find(Stack.ActiveLayerName) is null)
        {
            Stack = Stack.WithActive(Stack.Layers[^1].Name);
        }
    }

    /// <summary>Records an overlay and adds it to the step's vector layer, creating that layer when there is none yet.</summary>
    public void AddOverlay(ImageLabOverlay overlay)
    {
        _overlays.Add(overlay);
        // All overlays of one step go to the same vector layer, which is named after the declared
        // output or the step.
        var vectorName = _declaration.OutputName ?? _stepName;
        var existing = Stack.Find(_vectorLayerName ?? vectorName);
        // A layer of that name but of another kind is left alone; a new vector layer is added
        // under a unique name instead.
        if (existing is not null && existing.Kind == LayerKind.Vector)
        {
            // Shapes are appended into a new array and the layer is swapped, never changed in
            // place.
            Stack = Stack.With(existing with { Shapes = (existing.Shapes ?? Array.Empty<ImageLabOverlay>()).Concat([overlay]).ToArray() });
            return;
        }
        // The vector layer never takes over as the active layer.
        _vectorLayerName = Add(ImageLayer.FromShapes(Stack.UniqueName(vectorName), Width, Height, [overlay]), activate: false).Name;
    }

    /// <summary>Crops every layer to one rectangle, dropping what lies outside it.</summary>
    public void Crop(int left, int top, int width, int height)
    {
        Stack = LayerGeometry.Crop(Stack, left, top, width, height);
    }

    /// <summary>Resamples every layer to a new size.</summary>
    public void Resize(int width, int height)
    {
        Stack = LayerGeometry.Resize(Stack, width, height);
    }

    /// <summary>Gives the stack a scale, so every step behind this one reports real widths rather than pixels.</summary>
    public void SetCalibration(double? millimetersPerPixel)
    {
        Stack = Stack.WithCalibration(millimetersPerPixel);
    }

    public void Report(string id, string label, double value, string? unit = null, bool unreliable = false)
    {
        _metrics.Add(new ImageLabMetric(id, label, value, unit, unreliable));
    }

    public void Report(ImageLabMetric metric) => _metrics.Add(metric);

    public void Warn(string message) => _warnings.Add(message);

    /// <summary>Reports a result that is text rather than a number.</summary>
    public void ReportText(string id, string label, string text) => _texts.Add(new ImageLabText(id, label, text));

    /// <summary>Keeps an image the step made as a result of its own (not a layer of the stack); a Mat of any size.</summary>
    public void SaveImage(string id, string label, Mat image)
    {
        var pixels = image.Cols * image.Rows;
        ImageLayer layer;
        if (image.Type() == MatType.CV_8UC1)
        {
            layer = ImageLayer.FromMask(label, image.Cols, image.Rows, MatBytes(image, pixels));
        }
        else
        {
            using var rgb = new Mat();
            Cv2.CvtColor(image, rgb, image.Type() == MatType.CV_8UC4 ? ColorConversionCodes.BGRA2RGB : ColorConversionCodes.BGR2RGB);
            layer = ImageLayer.FromImage(label, image.Cols, image.Rows, MatBytes(rgb, pixels * 3));
        }
        _savedImages.Add(new ImageLabSavedImage(id, label, layer));
    }

    public void AddHistogram(ImageLabHistogram histogram) => _histograms.Add(histogram);

    public void AddHistogram(string id, string label, string unit, IReadOnlyList<double> edges, IReadOnlyList<int> counts)
        => _histograms.Add(new ImageLabHistogram(id, label, unit, edges, counts));

    private ImageLayer Add(ImageLayer layer, bool? activate)
    {
        // A name already used in the stack is made unique, and the returned layer carries the name
        // actually stored.
        var unique = layer with { Name = Stack.UniqueName(layer.Name) };
        Stack = Stack.With(unique);
        // An explicit activate argument overrides the step's declaration; only AddAndActivate
        // activates by default.
        if (activate ?? _declaration.Output == LayerOutput.AddAndActivate)
        {
            Stack = Stack.WithActive(unique.Name);
        }
        return unique;
    }

    private void Replace(ImageLayer layer)
    {
        Stack = Stack.With(layer);
        // InputName is updated so that Input keeps finding the layer that was just written.
        InputName = layer.Name;
    }

    /// <summary>
    /// An explicit name wins, then the declared output name, then the kind's fallback.
    /// </summary>
    private string Name(string? proposed, string fallback) => proposed ?? _declaration.OutputName ?? fallback;

    private static byte[] MatBytes(Mat mat, int length)
    {
        var bytes = new byte[length];
        // Only length bytes are copied from the start of the Mat's data; a view into a larger Mat
        // is cloned first, so that its rows lie back to back.
        using var continuous = mat.IsContinuous() ? null : mat.Clone();
        Marshal.Copy((continuous ?? mat).Data, bytes, 0, length);
        return bytes;
    }

    private static byte[] Expand(byte[] single)
    {
        var rgb24 = new byte[single.Length * 3];
        for (var i = 0; i < single.Length; i++)
        {
            rgb24[i * 3] = single[i];
            rgb24[i * 3 + 1] = single[i];
            rgb24[i * 3 + 2] = single[i];
        }
        return rgb24;
    }

    /// <summary>A value map stretched to its own range; an id map given one gray level per id; anything else black.</summary>
    private static byte[] Grayscale(ImageLayer layer)
    {
        var single = new byte[layer.PixelCount];
        if (layer.Kind == LayerKind.Raw && layer.Values is { } values)
        {
            var minimum = float.MaxValue;
            // NaN values are skipped, so one of them cannot spoil the range.
            var maximum = float.MinValue;
            foreach (var value in values)
            {
                if (!float.IsNaN(value))
                {
                    minimum = Math.Min(minimum, value);
                    maximum = Math.Max(maximum, value);
                }
            }
            var range = maximum - minimum;
            for (var i = 0; i < single.Length; i++)
            {
                var value = values[i];
                // A flat or all-NaN map, where the range is zero or less, renders fully black;
                // otherwise minimum maps to 0 and maximum to 255.
                single[i] = range <= 0f || float.IsNaN(value) ? (byte)0 : (byte)Math.Clamp((value - minimum) / range * 255f, 0f, 255f);
            }
            return single;
        }
        if (layer.Kind == LayerKind.Labels && layer.Labels is { } labels)
        {
            for (var i = 0; i < single.Length; i++)
            {
                // Id 0 stays black, and other ids map to 1..255 in a cycle, so 255 → 1 and 256 →
                // 2.
                single[i] = labels[i] == 0 ? (byte)0 : (byte)((labels[i] % 255) + 1);
            }
        }
        return single;
    }
}
