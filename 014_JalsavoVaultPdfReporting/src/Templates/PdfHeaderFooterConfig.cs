namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// Header or footer definition.
/// </summary>
/// <param name="Show">Whether the header/footer band is injected at all.</param>
/// <param name="LeftText">Left-aligned text; supports {date}, {time}, {title}, {page}, {pages} tokens.</param>
/// <param name="CenterText">Center-aligned text; same token support.</param>
/// <param name="RightText">Right-aligned text; same token support.</param>
public record PdfHeaderFooterConfig()
{
    /// <summary>
    /// When false, the band is not injected at all and the three text slots below are ignored.
    /// </summary>
    public bool Show { get; init; } = true;
    /// <summary>
    /// Empty slots render nothing; each slot may mix literal text with {date}, {time}, {title},
    /// {page} and {pages} tokens.
    /// </summary>
    public string LeftText { get; init; } = "";
    public string CenterText { get; init; } = "";
    public string RightText { get; init; } = "";

    /// <summary>Default header: report title at left, generation date at right.</summary>
    public static PdfHeaderFooterConfig DefaultHeader => new()
    {
        LeftText = "{title}",
        RightText = "{date}"
    };

    /// <summary>Default footer: page number at right.</summary>
    public static PdfHeaderFooterConfig DefaultFooter => new()
    {
        LeftText = "",
        RightText = "{page} / {pages}"
    };
}
