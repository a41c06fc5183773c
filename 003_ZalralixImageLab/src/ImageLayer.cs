/*
 * Describes one layer of a workspace and how it is displayed. ImageLayer is an immutable record
 * whose Kind decides which payload is filled: interleaved RGB bytes with optional alpha, a byte
 * mask, float values, integer labels, or polygon shapes. Each factory sets one payload plus a
 * matching LayerDisplay, and the geometry code replaces layers with `with` copies rather than
 * editing them.
 */
namespace Zalralix.ImageLab;

/// <summary>
/// Default is opaque Normal, Mask is half transparent, and Hidden is switched off at full opacity.
/// </summary>
public sealed record LayerDisplay(bool Visible = true, double Opacity = 1, LayerBlendMode Blend = LayerBlendMode.Normal)
{
    public static readonly LayerDisplay Default = new(true, 1);
    public static readonly LayerDisplay Mask = new(true, 0.5);
    public static readonly LayerDisplay Hidden = new(false, 1);
}

public sealed record ImageLayer
{
    public required string Name { get; init; }
    public required LayerKind Kind { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public byte[]? Rgb24 { get; init; }
    public byte[]? Alpha { get; init; }
    public byte[]? Mask { get; init; }
    public float[]? Values { get; init; }
    public string? ValueLabel { get; init; }
    public int[]? Labels { get; init; }
    public int LabelCount { get; init; }
    public IReadOnlyList<ImageLabOverlay>? Shapes { get; init; }
    public LayerDisplay Display { get; init; } = LayerDisplay.Default;
    /// <summary>
    /// Only Vector layers lack pixel arrays; the others are indexed row by row as y * Width + x,
    /// times 3 for Rgb24.
    /// </summary>
    public bool HasPixels => Kind != LayerKind.Vector;
    public int PixelCount => Width * Height;

    public static ImageLayer FromImage(string name, int width, int height, byte[] rgb24, byte[]? alpha = null) => new()
    {
        Name = name,
        Kind = LayerKind.Image,
        Width = width,
        Height = height,
        Rgb24 = rgb24,
        Alpha = alpha,
    };

    public static ImageLayer FromMask(string name, int width, int height, byte[] mask) => new()
    {
        Name = name,
        Kind = LayerKind.Mask,
        Width = width,
        Height = height,
        Mask = mask,
        Display = LayerDisplay.Mask,
    };

    public static ImageLayer FromValues(string name, int width, int height, float[] values, string? valueLabel = null) => new()
    {
        Name = name,
        Kind = LayerKind.Raw,
        Width = width,
        Height = height,
        Values = values,
        ValueLabel = valueLabel,
        Display = LayerDisplay.Hidden,
    };

    /// <summary>
    /// Label layers start visible at 0.6 opacity, while FromValues layers start hidden.
    /// </summary>
    public static ImageLayer FromLabels(string name, int width, int height, int[] labels, int labelCount) => new()
    {
        Name = name,
        Kind = LayerKind.Labels,
        Width = width,
        Height = height,
        Labels = labels,
        LabelCount = labelCount,
        Display = new LayerDisplay(true, 0.6),
    };

    public static ImageLayer FromShapes(string name, int width, int height, IReadOnlyList<ImageLabOverlay> shapes) => new()
    {
        Name = name,
        Kind = LayerKind.Vector,
        Width = width,
        Height = height,
        Shapes = shapes,
    };
}
