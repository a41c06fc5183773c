namespace Zalralix.ImageLab;

/// <summary>
/// Workspace state: layers over a shared raster size, which layer the next operation reads, and which one the
/// on-screen result lands in.
/// </summary>
/// <remarks>
/// Two names are load-bearing and easy to conflate: the layer an operation *reads* (<see cref="ActiveLayerName"/>)
/// and the layer its output *lands* in (<see cref="ResultLayerName"/>). Kept apart, the source stays put and only
/// the result is replaced.
/// </remarks>

public sealed record LayerStack
{
    /// <summary>The layer the project was imported onto.</summary>
    public const string SourceLayerName = "Image";

    public required int Width { get; init; }
    public required int Height { get; init; }
    public required IReadOnlyList<ImageLayer> Layers { get; init; }

    /// <summary>Which layer the next operation reads.</summary>
    public required string ActiveLayerName { get; init; }

    /// <summary>Which layer the result of a step lands in.</summary>
    public string ResultLayerName { get; init; }

    public double? MillimetersPerPixelX { get; init; }
    public double? MillimetersPerPixelY { get; init; }

    public string SourceLabel { get; init; } = "";

    /// <summary>
    /// Falls back to the first layer when the active name matches nothing, so a stale name still
    /// yields a layer; only an empty stack throws.
    /// </summary>
    public ImageLayer Active => Find(ActiveLayerName) ?? Layers.FirstOrDefault() ?? throw new InvalidOperationException("The stack has no layers.");

    public static LayerStack FromImage(int width, int height, byte[] rgb24, byte[]? alpha = null, string sourceLabel = "")
    {
        return new LayerStack
        {
            Width = width, Height = height,
            Layers = [ImageLayer.FromImage(SourceLayerName, width, height, rgb24, alpha)],
            ActiveLayerName = SourceLayerName,
            SourceLabel = sourceLabel
        };
    }

    public ImageLayer? Find(string name)
    {
        // A null name finds nothing rather than matching a layer.
        return name == null ? null : Layers.FirstOrDefault(layer => layer.Name == name);
    }

    /// <summary>
    /// Every layer carrying <paramref name="kind"/>'s data, in stack order. A layer can carry several kinds at
    /// once, so this is where a pipeline reads a derivative from rather than the layer name.
    /// </summary>
    public IEnumerable<ImageLayer> OfKind(LayerKind kind)
    {
        // Kind is a flag set, so any shared bit counts; asking for a combined kind matches layers
        // carrying either part.
        return Layers.Where(layer => (layer.Kind & kind) != 0);
    }

    /// <summary>
    /// A step's input: the active layer when it carries <paramref name="kind"/>, otherwise the topmost layer that
    /// does.
    /// </summary>
    public ImageLayer? Resolve(LayerKind kind)
    {
        ImageLayer? active = Find(ActiveLayerName);
        // Later layers sit higher in the stack, so LastOrDefault picks the topmost carrier; null
        // when no layer carries the kind.
        return active != null && (active.Kind & kind) != 0 ? active : OfKind(kind).LastOrDefault();
    }

    public LayerStack With(ImageLayer layer)
    {
        List<ImageLayer> replacement = Layers.ToList();
        // Names act as keys: a layer with an existing name replaces it in place and keeps its
        // position, otherwise it goes on top.
        int existing = replacement.FindIndex(candidate => candidate.Name == layer.Name);
        if (existing >= 0)
        {
            replacement[existing] = layer;
        }
        else
        {
            replacement.Add(layer);
        }

        return this with { Layers = replacement };
    }

    public LayerStack Without(string name)
    {
        // Active and result names are left as they were, so they can point at a missing layer
        // afterwards; Active then falls back.
        return this with { Layers = Layers.Where(layer => layer.Name != name).ToList() };
    }

    public LayerStack WithActive(string name) => this with { ActiveLayerName = name };

    public LayerStack WithResult(string name) => this with { ResultLayerName = name };

    public LayerStack WithCalibration(double? millimetersPerPixel)
    {
        return this with { MillimetersPerPixelX = millimetersPerPixel, MillimetersPerPixelY = millimetersPerPixel };
    }

    public LayerStack Reorder(string name, int index)
    {
        List<ImageLayer> replacement = Layers.ToList();
        int from = replacement.FindIndex(layer => layer.Name == name);
        if (from < 0)
        {
            return this;
        }

        ImageLayer moved = replacement[from];
        replacement.RemoveAt(from);
        // The index counts positions after removal and is clamped, so 99 on a three-layer stack
        // puts the layer last.
        replacement.Insert(Math.Clamp(index, 0, replacement.Count), moved);
        return this with { Layers = replacement };
    }

    public LayerStack Rename(string name, string newName)
    {
        // An unknown name or a rename to itself leaves the stack unchanged.
        if (Find(name) == null || name == newName)
        {
            return this;
        }

        // The new name is made unique against every layer, so renaming onto a taken name yields
        // "Name 2" and so on.
        string unique = UniqueName(newName);
        return this with
        {
            Layers = Layers.Select(existing => existing.Name == name ? existing with { Name = unique } : existing).ToList(),
            ActiveLayerName = ActiveLayerName == name ? unique : ActiveLayerName,
            ResultLayerName = ResultLayerName == name ? unique : ResultLayerName
        };
    }

    public string UniqueName(string proposed)
    {
        // Blank proposals become "Layer", and surrounding spaces are dropped before checking.
        string baseName = string.IsNullOrWhiteSpace(proposed) ? "Layer" : proposed.Trim();
        if (Find(baseName) == null)
        {
            return baseName;
        }

        // Suffixes start at 2, so with "Mask" and "Mask 2" taken the result is "Mask 3"; the loop
        // ends because the layer count is finite.
        for (int suffix = 2; ; suffix++)
        {
            string candidate = $"{baseName} {suffix}";
            if (Find(candidate) == null)
            {
                return candidate;
            }
        }
    }
}
