// Stands in for QuestPDF's fluent API: the calls keep the text, table cells, images and lines that the code
// composes, in order (see Layout.cs); Document.cs hands them on to PDFsharp. Styling calls are accepted and,
// beyond font size, weight, slant, colour, padding, alignment and widths, ignored.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public interface ITableCellContainer : IContainer { }

    public class TextSpanDescriptor
    {
        internal string? Text;
        internal Placeholder Kind;
        internal TextStyle Style = TextStyle.Default;
    }

    public sealed class TextPageNumberDescriptor : TextSpanDescriptor { }

    public static class TextSpanDescriptorExtensions
    {
        private static T With<T>(T descriptor, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
        {
            descriptor.Style = change(descriptor.Style);
            return descriptor;
        }

        public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor => With(descriptor, s => s.FontSize(value));
        public static T FontColor<T>(this T descriptor, Color color) where T : TextSpanDescriptor => With(descriptor, s => s.FontColor(color));
        public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor => With(descriptor, s => s.Bold());
        public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor => With(descriptor, s => s.Bold());
        public static T ExtraBold<T>(this T descriptor) where T : TextSpanDescriptor => With(descriptor, s => s.Bold());
        public static T Italic<T>(this T descriptor) where T : TextSpanDescriptor => With(descriptor, s => s.Italic());
        public static T LetterSpacing<T>(this T descriptor, float spacing) where T : TextSpanDescriptor => descriptor;
    }

    public sealed class TextDescriptor
    {
        internal readonly TextElement Element = new();

        private T Add<T>(T span) where T : TextSpanDescriptor
        {
            Element.Spans.Add(span);
            return span;
        }

        public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor { Text = text });
        public TextSpanDescriptor Line(string? text) => Add(new TextSpanDescriptor { Text = (text ?? "") + "\n" });
        public TextPageNumberDescriptor CurrentPageNumber() => Add(new TextPageNumberDescriptor { Kind = Placeholder.PageNumber });
        public TextPageNumberDescriptor TotalPages() => Add(new TextPageNumberDescriptor { Kind = Placeholder.TotalPages });

        public void AlignRight() => Element.Align = Align.Right;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Element.DefaultStyle = style(TextStyle.Default);
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();

        public IContainer Item()
        {
            var item = new Container();
            Element.Items.Add(item);
            return item;
        }

        public void Spacing(float value, Unit unit = Unit.Point) => Element.Spacing = Units.ToPoints(value, unit);
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Element = new();

        private IContainer Add(SizeKind kind, float size)
        {
            var item = new Container();
            Element.Items.Add((kind, size, item));
            return item;
        }

        public IContainer RelativeItem(float size = 1) => Add(SizeKind.Relative, size);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(SizeKind.Constant, Units.ToPoints(size, unit));
        public IContainer AutoItem() => Add(SizeKind.Auto, 0);
        public IContainer ConstantColumn(float size, Unit unit = Unit.Point) => ConstantItem(size, unit);
        public void Spacing(float value, Unit unit = Unit.Point) => Element.Spacing = Units.ToPoints(value, unit);
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly TableElement Table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => Table = table;

        public void ConstantColumn(float width, Unit unit = Unit.Point) => Table.Columns.Add((SizeKind.Constant, Units.ToPoints(width, unit)));
        public void RelativeColumn(float size = 1) => Table.Columns.Add((SizeKind.Relative, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> cells;
        internal TableCellDescriptor(List<TableCell> cells) => this.cells = cells;

        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            cells.Add(cell);
            return cell;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Element = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Element));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.HeaderCells));
        public ITableCellContainer Cell() => new TableCellDescriptor(Element.Cells).Cell();
    }

    public sealed class ImageDescriptor
    {
        public ImageDescriptor FitArea() => this;
    }

    public sealed class LineDescriptor
    {
        internal readonly RuleElement Element = new();

        public LineDescriptor LineColor(Color color)
        {
            Element.Color = color.Hex;
            return this;
        }
    }

    internal static class Units
    {
        internal static float ToPoints(float value, Unit unit) => unit switch
        {
            Unit.Centimetre => value * 72 / 2.54f,
            Unit.Millimetre => value * 72 / 25.4f,
            _ => value,
        };
    }

    public static class TableExtensions
    {
        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
        {
            ((TableCell)cell).Span = (int)columns;
            return cell;
        }
    }

    public static class ElementExtensions
    {
        private static Container Nest(IContainer container, Action<Container> set)
        {
            var child = ((Container)container).Set(new Container());
            set(child);
            return child;
        }

        public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point)
        {
            var v = Units.ToPoints(value, unit);
            return Nest(c, x => { x.PadLeft = x.PadTop = x.PadRight = x.PadBottom = v; });
        }
        public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.PadTop = Units.ToPoints(value, unit));
        public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.PadBottom = Units.ToPoints(value, unit));
        public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.PadLeft = Units.ToPoints(value, unit));
        public static IContainer PaddingRight(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.PadRight = Units.ToPoints(value, unit));
        public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.PadTop = x.PadBottom = Units.ToPoints(value, unit));
        public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.PadLeft = x.PadRight = Units.ToPoints(value, unit));

        public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.Width = Units.ToPoints(value, unit));
        public static IContainer MaxWidth(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.MaxWidth = Units.ToPoints(value, unit));
        public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.Height = Units.ToPoints(value, unit));
        public static IContainer MaxHeight(this IContainer c, float value, Unit unit = Unit.Point) => Nest(c, x => x.MaxHeight = Units.ToPoints(value, unit));

        public static IContainer AlignCenter(this IContainer c) => Nest(c, x => x.Align = Align.Center);
        public static IContainer AlignRight(this IContainer c) => Nest(c, x => x.Align = Align.Right);
        public static IContainer AlignTop(this IContainer c) => c;
        public static IContainer AlignMiddle(this IContainer c) => c;

        public static IContainer Background(this IContainer c, Color color) => Nest(c, x => x.Fill = color.Hex);

        private static IContainer Border(IContainer c, Action<Container> set) => Nest(c, x => { x.BorderColor = ((Container)c).BorderColor; set(x); });
        public static IContainer Border(this IContainer c, float value, Unit unit = Unit.Point)
        {
            var v = Units.ToPoints(value, unit);
            return Border(c, x => { x.BorderTop = x.BorderBottom = x.BorderLeft = x.BorderRight = v; });
        }
        public static IContainer BorderTop(this IContainer c, float value, Unit unit = Unit.Point) => Border(c, x => x.BorderTop = Units.ToPoints(value, unit));
        public static IContainer BorderBottom(this IContainer c, float value, Unit unit = Unit.Point) => Border(c, x => x.BorderBottom = Units.ToPoints(value, unit));
        public static IContainer BorderLeft(this IContainer c, float value, Unit unit = Unit.Point) => Border(c, x => x.BorderLeft = Units.ToPoints(value, unit));
        public static IContainer BorderRight(this IContainer c, float value, Unit unit = Unit.Point) => Border(c, x => x.BorderRight = Units.ToPoints(value, unit));

        public static IContainer BorderColor(this IContainer c, Color color)
        {
            ((Container)c).BorderColor = color.Hex;
            return c;
        }

        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) => Nest(c, x => x.DefaultStyle = style(TextStyle.Default));

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            ((Container)c).Set(descriptor.Element);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            ((Container)c).Set(descriptor.Element);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            ((Container)c).Set(descriptor.Element);
        }

        public static TextSpanDescriptor Text(this IContainer c, string? text)
        {
            var descriptor = new TextDescriptor();
            ((Container)c).Set(descriptor.Element);
            return descriptor.Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> content)
        {
            var descriptor = new TextDescriptor();
            content(descriptor);
            ((Container)c).Set(descriptor.Element);
        }

        public static ImageDescriptor Image(this IContainer c, byte[] imageData)
        {
            ((Container)c).Set(new ImageElement(imageData));
            return new ImageDescriptor();
        }

        public static ImageDescriptor Image(this IContainer c, string filePath) => c.Image(File.ReadAllBytes(filePath));

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness, Unit unit = Unit.Point)
        {
            var descriptor = new LineDescriptor();
            descriptor.Element.Thickness = Units.ToPoints(thickness, unit);
            ((Container)c).Set(descriptor.Element);
            return descriptor;
        }
    }
}
