namespace PdfExport
{
    /// <summary>
    /// A metric shown in the data table: Identifier is the component name it is looked up by, Name the
    /// label; Index picks one entry of an array value.
    /// </summary>
    public record PdfData(string Identifier, string Name, string? Unit = null, int? Index = null);

    /// <summary>A metric whose value is an RGB triple, shown as a colour swatch.</summary>
    public record PdfColorData(string Identifier, string Name) : PdfData(Identifier, Name);

    /// <summary>
    /// A file component shown as an image; SurfaceImage names a second file component drawn beneath it.
    /// </summary>
    public record PdfImage(string Identifier, string Name, string? SurfaceImage = null);

    public record PdfFooter(byte[] Logo, string LogoLink, string Text);

    /// <summary>Title block of the cover page, with an optional logo above it.</summary>
    public record PdfCover(string Title, byte[]? Logo = null);

    /// <summary>An image made by the caller for one measurement, shown after the captured images.</summary>
    public record PdfGeneratedImage(string Name, byte[] ImageData);
}
