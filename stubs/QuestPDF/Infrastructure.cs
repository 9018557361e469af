// Stands in for QuestPDF: its infrastructure types (units, colours, text style, page size, containers).
// The composed document is handed on to PDFsharp by Fluent/Document.cs.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point, Centimetre, Millimetre }

    public readonly struct Color
    {
        internal string Hex { get; }
        private Color(string hex) => Hex = hex;

        public static Color FromHex(string hex) => new(hex);
        public static implicit operator Color(string hex) => new(hex);
        public override string ToString() => Hex;
    }

    public sealed class PageSize
    {
        internal float Width { get; }
        internal float Height { get; }
        internal PageSize(float width, float height) { Width = width; Height = height; }
    }

    /// <summary>The text style: every property left null is taken from the enclosing default style.</summary>
    public sealed record TextStyle
    {
        internal static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal float? Height { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontColor(Color color) => this with { Color = color.Hex };
        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle LineHeight(float factor) => this with { Height = factor };
        internal TextStyle Bold() => this with { IsBold = true };
        internal TextStyle Italic() => this with { IsItalic = true };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            Family = Family ?? parent.Family,
            IsBold = IsBold ?? parent.IsBold,
            IsItalic = IsItalic ?? parent.IsItalic,
            Height = Height ?? parent.Height,
        };
    }

    /// <summary>A slot that takes one element (text, image, column, row, table, line) and its decorations.</summary>
    public interface IContainer { }

    public interface IDocumentContainer { }

    public interface IDocument { }
}
