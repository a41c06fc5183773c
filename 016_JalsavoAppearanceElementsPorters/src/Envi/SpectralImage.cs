namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// A rectangle of a spectral image, named.
/// </summary>
/// <remarks>
/// Regions are what is measured: a patch of a colour card, a sample against its surround, the white reference of a calibration target.
///
/// The rectangle's position is its top-left corner rather than its centre, so that it lines up with the edges of the pixels it covers.
/// </remarks>
public sealed record SpectralImageRegion(string Name, string Shape, double X, double Y, double Width, double Height, double ImageWidth, double ImageHeight)
{
    /// <summary>The region is this wide and high.</summary>
    public const string Rectangle = "Rectangle";

    /// <summary>The region is an ellipse that touches this box.</summary>
    public const string Ellipse = "Ellipse";

    /// <summary>The region is this one pixel.</summary>
    public const string Point = "Point";

    /// <summary>
    /// The rectangle this region covers for an image of <paramref name="width"/> by <paramref name="height"/> pixels.
    /// </summary>
    /// <remarks>
    /// A region belongs to the measurement rather than to a cube, so when the cube is read at a different size, as a preview is, the region has to be scaled to meet it.
    /// </remarks>
    public SpectralImageRegion ScaledTo(double width, double height)
    {
        // An unknown original size cannot be scaled from, and a size within half a pixel of the
        // original counts as the same image.
        if (ImageWidth <= 0 || ImageHeight <= 0 || Math.Abs(ImageWidth - width) < 0.5 && Math.Abs(ImageHeight - height) < 0.5)
            return this;

        var scaleX = width / ImageWidth;
        var scaleY = height / ImageHeight;

        // A point keeps its size: only its centre is scaled, and held inside the image.
        if (Shape == Point)
        {
            // The upper bound is held at least at half the width so Clamp never gets a maximum
            // below its minimum when the point is wider than the image.
            var centreX = Math.Clamp((X + Width / 2) * scaleX, Width / 2, Math.Max(Width / 2, width - Width / 2));
            var centreY = Math.Clamp((Y + Height / 2) * scaleY, Height / 2, Math.Max(Height / 2, height - Height / 2));

            return this with { X = centreX - Width / 2, Y = centreY - Height / 2, ImageWidth = width, ImageHeight = height };
        }

        // Width and height scale separately, so a region on a preview with a different aspect
        // ratio is stretched with it.
        return this with { X = X * scaleX, Y = Y * scaleY, Width = Width * scaleX, Height = Height * scaleY, ImageWidth = width, ImageHeight = height };
    }

    /// <summary>
    /// Whether the point (<paramref name="x"/>, <paramref name="y"/>) belongs to the region.
    /// </summary>
    public bool Contains(double x, double y)
    {
        // An ellipse covers the points inside the oval its box touches; every other shape covers its whole rectangle.
        if (Shape == Ellipse)
        {
            var radiusX = Width / 2;
            var radiusY = Height / 2;

            // A degenerate ellipse of zero or negative size contains nothing, and this also avoids
            // dividing by zero.
            if (radiusX <= 0 || radiusY <= 0)
                return false;

            var dx = (x - (X + radiusX)) / radiusX;
            var dy = (y - (Y + radiusY)) / radiusY;

            return dx * dx + dy * dy <= 1;
        }

        // Edges are half-open: a pixel at X + Width belongs to the next region, so adjoining
        // rectangles never share a pixel.
        return x >= X && x < X + Width && y >= Y && y < Y + Height;
    }
}

/// <summary>
/// What to do with a spectral image's spatial layout when it is imported.
/// </summary>
/// <remarks>
/// Two ways to measure a scene as more than its average: as a grid, or as named regions, one spectrum each.
/// </remarks>
public sealed record SpectralImageImportOptions(bool Grid, IReadOnlyList<SpectralImageRegion> Regions, string? TemplateName = null)
{
    /// <summary>To measure what is in the file and nothing more.</summary>
    public static SpectralImageImportOptions WholeImageOnly { get; } = new(false, [], null);

    /// <summary>
    /// Defaults to Automatic, the first member, when not set.
    /// </summary>
    public ReflectanceScale Scale { get; init; }
}

/// <summary>
/// Whether the reflectance scale of a region or of a grid is given or found.
/// </summary>
public enum ReflectanceScale
{
    /// <summary>Found from the values themselves.</summary>
    Automatic,

    /// <summary>A fraction: 0 to 1, where a reflectance of 1 is a white card.</summary>
    Fraction,

    /// <summary>A percentage: 0 to 100.</summary>
    Percent,
}

/// <summary>
/// The options the next Envi file imported in this process is imported with: whether the scene is a grid and which regions it is over.
/// </summary>
public static class SpectralImageImport
{
    /// <summary>The options the next cube imported in this process is measured with, until they are changed.</summary>
    public static SpectralImageImportOptions Options
    {
        get => _options;
        set => _options = value;
    }

    /// <summary>
    /// Volatile so a value set on one thread is seen by an import on another; the options object
    /// itself is replaced whole, never changed in place.
    /// </summary>
    static volatile SpectralImageImportOptions _options = SpectralImageImportOptions.WholeImageOnly;
}
