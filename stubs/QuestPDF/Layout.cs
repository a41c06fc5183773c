// Stand-in for QuestPDF: a small box layout (slots, decorations, rows, columns, tables, layers, text, images) drawn with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal sealed class DrawContext(XGraphics graphics, TextStyle textStyle)
{
    public XGraphics Graphics { get; } = graphics;
    public TextStyle TextStyle { get; } = textStyle;
    public int PageNumber { get; set; }
    public int TotalPages { get; set; }
}

/// <summary>Every container is an element that hosts at most one child; most elements pass layout on to it.</summary>
internal class Element : IContainer, ITableCellContainer, IDocumentContainer
{
    public Element? Child { get; set; }

    public virtual XSize Measure(DrawContext context, double width, double height) => Child?.Measure(context, width, height) ?? new XSize(0, 0);

    public virtual void Draw(DrawContext context, XRect area) => Child?.Draw(context, area);

    public T Attach<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }

    /// <summary>Blocks a page may break between: columns and tables break between their items and rows.</summary>
    public virtual IEnumerable<Element> Blocks() => Child is null ? [] : GetType() == typeof(Element) ? Child.Blocks() : [this];

    protected static XColor ToColor(Color color)
    {
        var hex = color.Hex.TrimStart('#');
        var argb = Convert.ToUInt32(hex.Length == 6 ? "FF" + hex : hex, 16);
        return XColor.FromArgb((int)argb);
    }
}

internal sealed class PaddingElement(double left, double top, double right, double bottom) : Element
{
    public override XSize Measure(DrawContext context, double width, double height)
    {
        var size = base.Measure(context, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
        return new XSize(size.Width + left + right, size.Height + top + bottom);
    }

    public override void Draw(DrawContext context, XRect area) =>
        base.Draw(context, new XRect(area.X + left, area.Y + top, Math.Max(0, area.Width - left - right), Math.Max(0, area.Height - top - bottom)));
}

internal sealed class BorderElement(double left, double top, double right, double bottom) : Element
{
    public Color Color { get; set; } = "#000000";

    public override void Draw(DrawContext context, XRect area)
    {
        base.Draw(context, area);
        var pen = new XPen(ToColor(Color), 1);
        if (top > 0) context.Graphics.DrawLine(new XPen(pen) { Width = top }, area.Left, area.Top, area.Right, area.Top);
        if (bottom > 0) context.Graphics.DrawLine(new XPen(pen) { Width = bottom }, area.Left, area.Bottom, area.Right, area.Bottom);
        if (left > 0) context.Graphics.DrawLine(new XPen(pen) { Width = left }, area.Left, area.Top, area.Left, area.Bottom);
        if (right > 0) context.Graphics.DrawLine(new XPen(pen) { Width = right }, area.Right, area.Top, area.Right, area.Bottom);
    }
}

internal sealed class BackgroundElement(Color color) : Element
{
    public override void Draw(DrawContext context, XRect area)
    {
        context.Graphics.DrawRectangle(new XSolidBrush(ToColor(color)), area);
        base.Draw(context, area);
    }
}

/// <summary>Horizontal: 0 left, 1 center, 2 right; vertical: 0 top, 1 middle, 2 bottom; null keeps the full extent.</summary>
internal sealed class AlignmentElement(int? horizontal, int? vertical) : Element
{
    public override void Draw(DrawContext context, XRect area)
    {
        var size = base.Measure(context, area.Width, area.Height);
        var width = horizontal is null ? area.Width : Math.Min(size.Width, area.Width);
        var height = vertical is null ? area.Height : Math.Min(size.Height, area.Height);
        var x = area.X + (horizontal ?? 0) * (area.Width - width) / 2;
        var y = area.Y + (vertical ?? 0) * (area.Height - height) / 2;
        base.Draw(context, new XRect(x, y, width, height));
    }
}

internal sealed class ConstraintElement : Element
{
    public double? MinWidth, MaxWidth, MinHeight, MaxHeight;
    public bool ExtendHorizontal;

    public override XSize Measure(DrawContext context, double width, double height)
    {
        var size = base.Measure(context, Math.Min(width, MaxWidth ?? width), Math.Min(height, MaxHeight ?? height));
        var w = ExtendHorizontal ? width : Math.Max(size.Width, MinWidth ?? 0);
        var h = Math.Max(size.Height, MinHeight ?? 0);
        return new XSize(Math.Min(w, MaxWidth ?? w), Math.Min(h, MaxHeight ?? h));
    }

    public override void Draw(DrawContext context, XRect area) =>
        base.Draw(context, new XRect(area.X, area.Y, Math.Min(area.Width, MaxWidth ?? area.Width), Math.Min(area.Height, MaxHeight ?? area.Height)));
}

internal sealed class ColumnElement : Element
{
    public List<Element> Items { get; } = [];

    public override XSize Measure(DrawContext context, double width, double height)
    {
        double used = 0, widest = 0;
        foreach (var item in Items)
        {
            var size = item.Measure(context, width, double.PositiveInfinity);
            used += size.Height;
            widest = Math.Max(widest, size.Width);
        }
        return new XSize(widest, used);
    }

    public override void Draw(DrawContext context, XRect area)
    {
        var y = area.Y;
        foreach (var item in Items)
        {
            var height = item.Measure(context, area.Width, double.PositiveInfinity).Height;
            item.Draw(context, new XRect(area.X, y, area.Width, height));
            y += height;
        }
    }

    public override IEnumerable<Element> Blocks() => Items.SelectMany(item => item.Blocks());
}

internal sealed class RowElement : Element
{
    /// <summary>Weight null = auto width.</summary>
    public List<(Element Item, double? Weight)> Items { get; } = [];

    private double[] Widths(DrawContext context, double width)
    {
        var widths = new double[Items.Count];
        var remaining = width;
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Weight is null) widths[i] = Items[i].Item.Measure(context, remaining, double.PositiveInfinity).Width;
            remaining -= widths[i];
        }
        var totalWeight = Items.Where(item => item.Weight > 0).Sum(item => item.Weight!.Value);
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Weight > 0) widths[i] = Math.Max(0, remaining) * Items[i].Weight!.Value / totalWeight;
        return widths;
    }

    public override XSize Measure(DrawContext context, double width, double height)
    {
        var widths = Widths(context, width);
        var tallest = Items.Select((item, i) => item.Item.Measure(context, widths[i], height).Height).DefaultIfEmpty(0).Max();
        return new XSize(widths.Sum(), tallest);
    }

    public override void Draw(DrawContext context, XRect area)
    {
        var widths = Widths(context, area.Width);
        var x = area.X;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(context, new XRect(x, area.Y, widths[i], area.Height));
            x += widths[i];
        }
    }
}

internal sealed class TableElement : Element
{
    /// <summary>Positive = relative weight, negative = constant width of -value points.</summary>
    public List<double> Columns { get; } = [];
    public List<(uint? Row, uint? Column, Element Cell)> Cells { get; } = [];

    private List<(int Row, int Column, Element Cell)> Placed()
    {
        var placed = new List<(int, int, Element)>();
        var taken = new HashSet<(int, int)>();
        int row = 1, column = 1;
        foreach (var (r, c, cell) in Cells)
        {
            if (r is not null || c is not null)
            {
                placed.Add(((int)(r ?? 1), (int)(c ?? 1), cell));
                taken.Add(((int)(r ?? 1), (int)(c ?? 1)));
                continue;
            }
            while (taken.Contains((row, column)))
                if (++column > Columns.Count) { column = 1; row++; }
            placed.Add((row, column, cell));
            taken.Add((row, column));
        }
        return placed;
    }

    public double[] Widths(double width)
    {
        var constant = Columns.Where(c => c < 0).Sum(c => -c);
        var weights = Columns.Where(c => c > 0).Sum();
        return Columns.Select(c => c < 0 ? -c : Math.Max(0, width - constant) * c / weights).ToArray();
    }

    public double RowHeight(DrawContext context, double width, int row)
    {
        var widths = Widths(width);
        return Placed().Where(p => p.Row == row).Select(p => p.Cell.Measure(context, widths[p.Column - 1], double.PositiveInfinity).Height).DefaultIfEmpty(0).Max();
    }

    public void DrawRow(DrawContext context, XRect area, int row)
    {
        var widths = Widths(area.Width);
        foreach (var (_, column, cell) in Placed().Where(p => p.Row == row))
            cell.Draw(context, new XRect(area.X + widths.Take(column - 1).Sum(), area.Y, widths[column - 1], area.Height));
    }

    private IEnumerable<int> Rows() => Placed().Select(p => p.Row).Distinct().Order();

    public override XSize Measure(DrawContext context, double width, double height) =>
        new(width, Rows().Sum(row => RowHeight(context, width, row)));

    public override void Draw(DrawContext context, XRect area)
    {
        var y = area.Y;
        foreach (var row in Rows())
        {
            var height = RowHeight(context, area.Width, row);
            DrawRow(context, new XRect(area.X, y, area.Width, height), row);
            y += height;
        }
    }

    public override IEnumerable<Element> Blocks() => Rows().Select(row => new TableRowBlock(this, row)).ToList();
}

internal sealed class TableRowBlock(TableElement table, int row) : Element
{
    public override XSize Measure(DrawContext context, double width, double height) => new(width, table.RowHeight(context, width, row));
    public override void Draw(DrawContext context, XRect area) => table.DrawRow(context, area, row);
}

internal sealed class LayersElement : Element
{
    public List<(Element Layer, bool Primary)> Layers { get; } = [];

    /// <summary>
    /// With no layer marked primary, the layers measure as zero size, and with several only the
    /// first one counts. QuestPDF rejects a Layers element that has no primary layer or more than
    /// one.
    /// </summary>
    public override XSize Measure(DrawContext context, double width, double height) =>
        Layers.FirstOrDefault(layer => layer.Primary).Layer?.Measure(context, width, height) ?? new XSize(0, 0);

    public override void Draw(DrawContext context, XRect area)
    {
        foreach (var (layer, _) in Layers) layer.Draw(context, area);
    }
}

internal sealed class ImageElement : Element
{
    private readonly XImage _image;

    public ImageElement(byte[] data) => _image = XImage.FromStream(new MemoryStream(data));

    /// <summary>
    /// FitArea is stored but never read in this stub. Measure always scales the image to the given
    /// width and, when the height is bounded, shrinks it to fit that height too, whereas in
    /// QuestPDF the height fit happens only with FitArea.
    /// </summary>
    public bool FitArea { get; set; }

    public override XSize Measure(DrawContext context, double width, double height)
    {
        double pixelWidth = Math.Max(1, _image.PixelWidth), pixelHeight = Math.Max(1, _image.PixelHeight);
        var scale = width / pixelWidth;
        if (!double.IsInfinity(height) && pixelHeight * scale > height) scale = height / pixelHeight;
        return new XSize(pixelWidth * scale, pixelHeight * scale);
    }

    public override void Draw(DrawContext context, XRect area)
    {
        var size = Measure(context, area.Width, area.Height);
        context.Graphics.DrawImage(_image, area.X, area.Y, size.Width, size.Height);
    }
}

internal enum SpanKind { Text, PageNumber, TotalPages }

internal sealed class TextSpan(string text, SpanKind kind = SpanKind.Text)
{
    public string Text { get; } = text;
    public SpanKind Kind { get; } = kind;
    public TextStyle Style { get; set; } = new();
}

internal sealed class TextElement : Element
{
    public List<TextSpan> Spans { get; } = [];

    private static readonly Dictionary<(double, bool), XFont> Fonts = [];

    internal static XFont Font(double size, bool bold)
    {
        lock (Fonts)
        {
            if (!Fonts.TryGetValue((size, bold), out var font))
                Fonts[(size, bold)] = font = new XFont(FontSetup.Family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.WinAnsi));
            return font;
        }
    }

    private List<List<(string Text, XFont Font, XColor Color, double Width)>> Lines(DrawContext context, double width)
    {
        var lines = new List<List<(string, XFont, XColor, double)>> { new() };
        double x = 0;
        foreach (var span in Spans)
        {
            var style = span.Style.Over(context.TextStyle);
            var font = Font(style.Size ?? 12, style.IsBold ?? false);
            var color = ToColor(style.FontColor ?? "#000000");
            var text = span.Kind switch
            {
                SpanKind.PageNumber => context.PageNumber.ToString(),
                SpanKind.TotalPages => context.TotalPages.ToString(),
                _ => span.Text
            };
            // Words keep their trailing space; a word that does not fit starts a new line.
            foreach (var word in System.Text.RegularExpressions.Regex.Split(text, @"(?<=[ \n])"))
            {
                if (word.Length == 0) continue;
                var wordWidth = context.Graphics.MeasureString(word.TrimEnd('\n'), font).Width;
                if (x > 0 && x + wordWidth > width + 0.01)
                {
                    lines.Add(new());
                    x = 0;
                }
                lines[^1].Add((word.TrimEnd('\n'), font, color, wordWidth));
                x += wordWidth;
                if (word.EndsWith('\n'))
                {
                    lines.Add(new());
                    x = 0;
                }
            }
        }
        return lines;
    }

    private static double LineHeight(List<(string Text, XFont Font, XColor Color, double Width)> line, DrawContext context) =>
        line.Count == 0 ? Font(context.TextStyle.Size ?? 12, false).GetHeight() : line.Max(fragment => fragment.Font.GetHeight());

    public override XSize Measure(DrawContext context, double width, double height)
    {
        var lines = Lines(context, width);
        return new XSize(Math.Min(width, lines.Max(line => line.Sum(f => f.Width))), lines.Sum(line => LineHeight(line, context)));
    }

    public override void Draw(DrawContext context, XRect area)
    {
        var y = area.Y;
        foreach (var line in Lines(context, area.Width))
        {
            var x = area.X;
            // Neighbouring words of one style are drawn as one string, so the text reads back whole.
            for (var i = 0; i < line.Count;)
            {
                var (_, font, color, _) = line[i];
                var run = line.Skip(i).TakeWhile(fragment => fragment.Font == font && fragment.Color == color).ToList();
                context.Graphics.DrawString(string.Concat(run.Select(fragment => fragment.Text)), font, new XSolidBrush(color), x, y, XStringFormats.TopLeft);
                x += run.Sum(fragment => fragment.Width);
                i += run.Count;
            }
            y += LineHeight(line, context);
        }
    }
}

/// <summary>PDFsharp needs a font resolver off Windows: every family is served from the DejaVu Sans files that Debian ships.</summary>
internal sealed class FontSetup : IFontResolver
{
    public static readonly string Family = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";
    private static readonly string[] Folders = ["/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF"];

    public static void Ensure()
    {
        lock (Folders)
        {
            if (GlobalFontSettings.FontResolver is null && !OperatingSystem.IsWindows())
                GlobalFontSettings.FontResolver = new FontSetup();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "DejaVuSans-Bold" : "DejaVuSans");

    public byte[]? GetFont(string faceName) =>
        Folders.Select(folder => Path.Combine(folder, faceName + ".ttf")).Where(File.Exists).Select(File.ReadAllBytes).FirstOrDefault();
}
