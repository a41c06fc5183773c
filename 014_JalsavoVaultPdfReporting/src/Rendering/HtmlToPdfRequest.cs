namespace Jalsavo.Vault.PdfReporting.Rendering;

/// <summary>
/// One composed HTML document and the page settings an <see cref="IHtmlToPdfEngine"/> prints it with.
/// </summary>
public record HtmlToPdfRequest
{
    public required string Html { get; init; }

    /// <summary>Paper format name, see <see cref="PdfPaperFormat"/>.</summary>
    public string Format { get; init; } = "A4";

    public bool Landscape { get; init; }

    public double MarginTopMm { get; init; }
    public double MarginBottomMm { get; init; }
    public double MarginLeftMm { get; init; }
    public double MarginRightMm { get; init; }

    /// <summary>Header band on every page; null prints none.</summary>
    public PdfHeaderFooterLine? Header { get; init; }

    /// <summary>Footer band on every page; null prints none.</summary>
    public PdfHeaderFooterLine? Footer { get; init; }

    /// <summary>Script expression the engine waits for to become true before printing, e.g. "window.__pdfReady === true".</summary>
    public string? ReadyExpression { get; init; }

    public TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Left, center and right text of a header or footer band; {page} and {pages} are filled in by the engine.
/// </summary>
public record PdfHeaderFooterLine(string Left, string Center, string Right, string Color);
