// Stand-in for QuestPDF: infrastructure types (containers, units, colours, styles, settings) that the callers name.
using QuestPDF.Layout;

namespace QuestPDF
{
    /// <summary>
    /// A License left null does not stop GeneratePdf in this stub, unlike QuestPDF, which throws at
    /// generation until a license type is set.
    /// </summary>
    public static class Settings
    {
        /// <summary>Kept only because callers set it; the stand-in has no licensing of its own.</summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    /// <summary>Accepted for API parity; PDFsharp embeds images as given.</summary>
    public enum ImageCompressionQuality { Best, VeryHigh, High, Medium, Low, VeryLow }

    /// <summary>A slot that takes exactly one child element.</summary>
    public interface IContainer { }

    public interface ITableCellContainer : IContainer { }

    public interface IDocumentContainer { }

    public readonly record struct Color(string Hex)
    {
        public static Color FromRGB(byte red, byte green, byte blue) => new($"#{red:X2}{green:X2}{blue:X2}");
        public static implicit operator Color(string hex) => new(hex);
        public static implicit operator string(Color color) => color.Hex;
        public override string ToString() => Hex;
    }

    public record TextStyle
    {
        public static TextStyle Default { get; } = new();
        internal float? Size { get; init; }
        internal bool? IsBold { get; init; }
        internal Color? FontColor { get; init; }

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            IsBold = IsBold ?? parent.IsBold,
            FontColor = FontColor ?? parent.FontColor
        };
    }

    internal static class UnitExtensions
    {
        public static float ToPoints(this Unit unit, float value) => unit switch
        {
            Unit.Millimetre => value * 72f / 25.4f,
            Unit.Centimetre => value * 72f / 2.54f,
            Unit.Inch => value * 72f,
            _ => value
        };
    }
}

namespace QuestPDF.Helpers
{
    using QuestPDF.Infrastructure;

    public record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.4f, 842f);
        public static readonly PageSize A3 = new(842f, 1190.7f);
        public static readonly PageSize Letter = new(612f, 792f);
    }

    public static class Colors
    {
        public static readonly Color White = "#FFFFFF";
        public static readonly Color Black = "#000000";

        public static class Grey
        {
            public static readonly Color Lighten5 = "#FAFAFA";
            public static readonly Color Lighten4 = "#F5F5F5";
            public static readonly Color Lighten3 = "#EEEEEE";
            public static readonly Color Lighten2 = "#E0E0E0";
            public static readonly Color Lighten1 = "#BDBDBD";
            public static readonly Color Medium = "#9E9E9E";
            public static readonly Color Darken1 = "#757575";
            public static readonly Color Darken2 = "#616161";
            public static readonly Color Darken3 = "#424242";
        }
    }
}
