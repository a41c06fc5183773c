// Stand-in for QuestPDF: the fluent API the callers use (document, pages, descriptors, container extensions, document operations).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document._pages));
        return document;
    }

    public byte[] GeneratePdf()
    {
        using var stream = new MemoryStream();
        GeneratePdf(stream);
        return stream.ToArray();
    }

    public void GeneratePdf(string filePath)
    {
        using var stream = File.Create(filePath);
        GeneratePdf(stream);
    }

    public void GeneratePdf(Stream stream)
    {
        FontSetup.Ensure();
        using var pdf = new PdfDocument();
        // First pass: break each page's content into physical pages, so TotalPages is known while drawing.
        var measure = new DrawContext(XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards), TextStyle.Default);
        var physical = new List<(PageDescriptor Page, List<(Element Block, double Y, double Height)> Blocks)>();
        foreach (var page in _pages)
        {
            var context = new DrawContext(measure.Graphics, page.Style);
            var width = page.Dimensions.Width - 2 * page.MarginPoints;
            var available = page.Dimensions.Height - 2 * page.MarginPoints - page.FooterSlot.Measure(context, width, double.PositiveInfinity).Height;
            var current = new List<(Element, double, double)>();
            double y = 0;
            foreach (var block in page.ContentSlot.Blocks())
            {
                var height = block.Measure(context, width, double.PositiveInfinity).Height;
                // A block taller than the space left between the margins and the footer still gets
                // a page of its own and is drawn at full height, so it runs down over the footer.
                // QuestPDF instead splits text and other content across pages, and it throws a
                // layout exception for content that can never fit.
                if (y > 0 && y + height > available)
                {
                    physical.Add((page, current));
                    current = [];
                    y = 0;
                }
                current.Add((block, y, height));
                y += height;
            }
            physical.Add((page, current));
        }

        for (var index = 0; index < physical.Count; index++)
        {
            var (page, blocks) = physical[index];
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.Dimensions.Width);
            pdfPage.Height = XUnit.FromPoint(page.Dimensions.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            var context = new DrawContext(graphics, page.Style) { PageNumber = index + 1, TotalPages = physical.Count };
            var margin = page.MarginPoints;
            var width = page.Dimensions.Width - 2 * margin;
            if (page.Background is { } background)
                new BackgroundElement(background).Draw(context, new XRect(0, 0, page.Dimensions.Width, page.Dimensions.Height));
            foreach (var (block, y, height) in blocks)
                block.Draw(context, new XRect(margin, margin + y, width, height));
            var footerHeight = page.FooterSlot.Measure(context, width, double.PositiveInfinity).Height;
            page.FooterSlot.Draw(context, new XRect(margin, page.Dimensions.Height - margin - footerHeight, width, footerHeight));
        }
        pdf.Save(stream, false);
    }
}

internal sealed class DocumentContainer(List<PageDescriptor> pages) : Element
{
    public List<PageDescriptor> Pages { get; } = pages;
}

public static class DocumentContainerExtensions
{
    public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
        return container;
    }
}

public sealed class PageDescriptor
{
    internal PageSize Dimensions { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal Color? Background { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;
    internal Element ContentSlot { get; } = new();
    internal Element FooterSlot { get; } = new();

    public void Size(PageSize pageSize) => Dimensions = pageSize;
    public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = unit.ToPoints(value);
    public void PageColor(Color color) => Background = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };
    public static TextStyle Bold(this TextStyle style) => style with { IsBold = true };
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Column { get; } = new();

    public IContainer Item()
    {
        var item = new Element();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();

    private IContainer Add(double? weight)
    {
        var item = new Element();
        Row.Items.Add((item, weight));
        return item;
    }

    public IContainer AutoItem() => Add(null);
    public IContainer RelativeItem(float size = 1) => Add(size);
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<double> Columns { get; } = [];

    public void ConstantColumn(float width) => Columns.Add(-width);
    public void RelativeColumn(float width = 1) => Columns.Add(width);
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        var descriptor = new TableColumnsDefinitionDescriptor();
        handler(descriptor);
        Table.Columns.AddRange(descriptor.Columns);
    }

    public ITableCellContainer Cell()
    {
        var cell = new TableCell(Table, Table.Cells.Count);
        Table.Cells.Add((null, null, cell));
        return cell;
    }
}

internal sealed class TableCell(TableElement table, int index) : Element
{
    public void Place(uint? row, uint? column)
    {
        var (oldRow, oldColumn, cell) = table.Cells[index];
        table.Cells[index] = (row ?? oldRow, column ?? oldColumn, cell);
    }
}

public sealed class LayersDescriptor
{
    internal LayersElement Layers { get; } = new();

    private IContainer Add(bool primary)
    {
        var layer = new Element();
        Layers.Layers.Add((layer, primary));
        return layer;
    }

    public IContainer Layer() => Add(false);
    public IContainer PrimaryLayer() => Add(true);
}

public sealed class ImageDescriptor
{
    internal ImageElement Image { get; }
    internal ImageDescriptor(ImageElement image) => Image = image;

    public ImageDescriptor FitArea()
    {
        Image.FitArea = true;
        return this;
    }

    public ImageDescriptor WithCompressionQuality(ImageCompressionQuality quality) => this;
}

public sealed class TextSpanDescriptor
{
    internal TextSpan Span { get; }
    internal TextSpanDescriptor(TextSpan span) => Span = span;

    public TextSpanDescriptor FontSize(float value)
    {
        Span.Style = Span.Style.FontSize(value);
        return this;
    }

    public TextSpanDescriptor Bold()
    {
        Span.Style = Span.Style.Bold();
        return this;
    }
}

public sealed class TextDescriptor
{
    internal TextElement Text { get; } = new();

    private TextSpanDescriptor Add(TextSpan span)
    {
        Text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan(text ?? ""));
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan("", SpanKind.PageNumber));
    public TextSpanDescriptor TotalPages() => Add(new TextSpan("", SpanKind.TotalPages));
}

public static class ElementExtensions
{
    private static Element E(IContainer container) => (Element)container;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(E(container).Attach(new Element()));
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(E(container).Attach(new Element()));

    public static ITableCellContainer Row(this ITableCellContainer cell, uint row)
    {
        ((TableCell)cell).Place(row, null);
        return cell;
    }

    public static ITableCellContainer Column(this ITableCellContainer cell, uint column)
    {
        ((TableCell)cell).Place(null, column);
        return cell;
    }

    public static IContainer Padding(this IContainer container, float value) => E(container).Attach(new PaddingElement(value, value, value, value));
    public static IContainer PaddingVertical(this IContainer container, float value) => E(container).Attach(new PaddingElement(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => E(container).Attach(new PaddingElement(value, 0, value, 0));
    public static IContainer PaddingLeft(this IContainer container, float value) => E(container).Attach(new PaddingElement(value, 0, 0, 0));
    public static IContainer PaddingTop(this IContainer container, float value) => E(container).Attach(new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer container, float value) => E(container).Attach(new PaddingElement(0, 0, 0, value));

    public static IContainer Border(this IContainer container, float value) => E(container).Attach(new BorderElement(value, value, value, value));
    public static IContainer BorderBottom(this IContainer container, float value) => E(container).Attach(new BorderElement(0, 0, 0, value));

    /// <summary>Colours the border just added; on any other container it adds a border of zero width.</summary>
    public static IContainer BorderColor(this IContainer container, Color color)
    {
        var border = container as BorderElement ?? E(container).Attach(new BorderElement(0, 0, 0, 0));
        border.Color = color;
        return border;
    }

    public static IContainer Background(this IContainer container, Color color) => E(container).Attach(new BackgroundElement(color));

    public static IContainer AlignLeft(this IContainer container) => E(container).Attach(new AlignmentElement(0, null));
    public static IContainer AlignCenter(this IContainer container) => E(container).Attach(new AlignmentElement(1, null));
    public static IContainer AlignRight(this IContainer container) => E(container).Attach(new AlignmentElement(2, null));
    public static IContainer AlignMiddle(this IContainer container) => E(container).Attach(new AlignmentElement(null, 1));

    public static IContainer Width(this IContainer container, float value) => E(container).Attach(new ConstraintElement { MinWidth = value, MaxWidth = value });
    public static IContainer MinWidth(this IContainer container, float value) => E(container).Attach(new ConstraintElement { MinWidth = value });
    public static IContainer MaxWidth(this IContainer container, float value) => E(container).Attach(new ConstraintElement { MaxWidth = value });
    public static IContainer Height(this IContainer container, float value) => E(container).Attach(new ConstraintElement { MinHeight = value, MaxHeight = value });
    public static IContainer MaxHeight(this IContainer container, float value) => E(container).Attach(new ConstraintElement { MaxHeight = value });
    public static IContainer ExtendHorizontal(this IContainer container) => E(container).Attach(new ConstraintElement { ExtendHorizontal = true });

    /// <summary>Layout hints without effect here: pages break between blocks only.</summary>
    public static IContainer Shrink(this IContainer container) => E(container).Attach(new Element());
    public static IContainer ShowEntire(this IContainer container) => E(container).Attach(new Element());

    /// <summary>The link target is kept out of the stand-in; the content is drawn as is.</summary>
    public static IContainer Hyperlink(this IContainer container, string? url) => E(container).Attach(new Element());

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        E(container).Attach(descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        E(container).Attach(descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        E(container).Attach(descriptor.Table);
    }

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler)
    {
        var descriptor = new LayersDescriptor();
        handler(descriptor);
        E(container).Attach(descriptor.Layers);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] data) => new(E(container).Attach(new ImageElement(data)));

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        E(container).Attach(descriptor.Text);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        E(container).Attach(descriptor.Text);
    }
}

/// <summary>Changes to an existing PDF file; here only file attachments.</summary>
public sealed class DocumentOperation
{
    private readonly PdfDocument _document;

    private DocumentOperation(PdfDocument document) => _document = document;

    public static DocumentOperation LoadFile(string filePath) => new(PdfReader.Open(filePath, PdfDocumentOpenMode.Modify));

    public DocumentOperation AddAttachment(DocumentAttachment attachment)
    {
        // Only the name and the file path reach the PDF here, and Description and MimeType are
        // ignored, while QuestPDF writes both into the attachment entry.
        _document.AddEmbeddedFile(attachment.AttachmentName ?? Path.GetFileName(attachment.FilePath), attachment.FilePath);
        return this;
    }

    public void Save(string filePath)
    {
        _document.Save(filePath);
        _document.Dispose();
    }

    public sealed class DocumentAttachment
    {
        public required string FilePath { get; init; }
        public string? AttachmentName { get; init; }
        public string? Description { get; init; }
        public string? MimeType { get; init; }
    }
}
