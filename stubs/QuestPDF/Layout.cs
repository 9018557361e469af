// Stands in for QuestPDF's layout engine, plainly: the composed elements (text, images, lines, columns,
// rows, tables) become lines of fragments laid top to bottom; Document.cs writes them onto pages through PDFsharp.
// Styling other than font size, weight, slant, colour, padding, alignment and widths is ignored.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    internal enum Placeholder { None, PageNumber, TotalPages }

    internal abstract record Frag(float X, float Width)
    {
        internal abstract Frag Shift(float dx);
    }

    internal sealed record TextFrag(float X, float Width, string Text, TextStyle Style, Placeholder Kind) : Frag(X, Width)
    {
        internal override Frag Shift(float dx) => this with { X = X + dx };
    }

    internal sealed record ImageFrag(float X, float Width, float Height, byte[] Bytes) : Frag(X, Width)
    {
        internal override Frag Shift(float dx) => this with { X = X + dx };
    }

    internal sealed record RuleFrag(float X, float Width, float Thickness, string Color) : Frag(X, Width)
    {
        internal override Frag Shift(float dx) => this with { X = X + dx };
    }

    /// <summary>A filled and/or bordered box drawn behind the lines it spans.</summary>
    internal sealed record BoxFrag(float X, float Width, float Height, string? Fill, float Top, float Bottom, float Left, float Right, string Stroke) : Frag(X, Width)
    {
        internal override Frag Shift(float dx) => this with { X = X + dx };
    }

    /// <summary>One horizontal band of the output: its height and what is drawn in it.</summary>
    internal sealed class Line
    {
        public float Height;
        public List<Frag> Frags = new();
        public float Extent => Frags.Count == 0 ? 0 : Frags.Max(f => f.X + f.Width);

        public static Line Gap(float height) => new() { Height = height };

        public Line Shifted(float dx) => dx == 0 ? this : new Line { Height = Height, Frags = Frags.Select(f => f.Shift(dx)).ToList() };

        /// <summary>Puts blocks side by side: band k of the result holds band k of every block.</summary>
        public static List<Line> Zip(List<(float X, List<Line> Lines)> blocks)
        {
            var result = new List<Line>();
            int count = blocks.Count == 0 ? 0 : blocks.Max(b => b.Lines.Count);
            for (int k = 0; k < count; k++)
            {
                var line = new Line();
                foreach (var (x, lines) in blocks)
                {
                    if (k >= lines.Count) continue;
                    line.Height = Math.Max(line.Height, lines[k].Height);
                    line.Frags.AddRange(lines[k].Frags.Select(f => f.Shift(x)));
                }
                result.Add(line);
            }
            return result;
        }
    }

    internal sealed record LayoutContext(TextStyle Style, float? MaxHeight, bool Measuring, float PageHeight)
    {
        public const float MeasureWidth = 100000;
        public LayoutContext ForMeasure() => this with { Measuring = true };
    }

    internal abstract class Element
    {
        internal abstract List<Line> Layout(LayoutContext ctx, float width);

        internal float NaturalWidth(LayoutContext ctx)
        {
            var lines = Layout(ctx.ForMeasure(), LayoutContext.MeasureWidth);
            return lines.Count == 0 ? 0 : lines.Max(l => l.Extent);
        }
    }

    internal enum Align { None, Center, Right }

    /// <summary>A slot holding one child, with at most the decorations that are set on it.</summary>
    internal class Container : Element, IContainer
    {
        public Element? Child;
        public float PadLeft, PadTop, PadRight, PadBottom;
        public Align Align;
        public TextStyle? DefaultStyle;
        public float? Width, Height, MaxHeight, MaxWidth;
        public string? Fill;
        public float BorderTop, BorderBottom, BorderLeft, BorderRight;
        public string? BorderColor;

        internal T Set<T>(T child) where T : Element
        {
            Child = child;
            return child;
        }

        internal override List<Line> Layout(LayoutContext ctx, float width)
        {
            if (DefaultStyle != null) ctx = ctx with { Style = DefaultStyle.Over(ctx.Style) };
            var limit = Height ?? MaxHeight;
            if (limit != null) ctx = ctx with { MaxHeight = Math.Min(ctx.MaxHeight ?? float.MaxValue, limit.Value - PadTop - PadBottom) };

            float w = width;
            if (Width != null) w = ctx.Measuring ? Width.Value : Math.Min(width, Width.Value);
            if (MaxWidth != null) w = Math.Min(w, MaxWidth.Value);
            float inner = Math.Max(0, w - PadLeft - PadRight);

            List<Line> lines;
            if (Child != null && Align != Align.None && !ctx.Measuring)
            {
                // An aligned child gets its natural width and is moved right or to the middle.
                float childWidth = Math.Min(Child.NaturalWidth(ctx), inner);
                float dx = Align == Align.Right ? inner - childWidth : (inner - childWidth) / 2;
                lines = Child.Layout(ctx, childWidth).Select(l => l.Shifted(dx)).ToList();
            }
            else lines = Child?.Layout(ctx, inner) ?? new List<Line>();
            if (PadLeft > 0) lines = lines.Select(l => l.Shifted(PadLeft)).ToList();
            if (PadTop > 0) lines.Insert(0, Line.Gap(PadTop));
            if (PadBottom > 0) lines.Add(Line.Gap(PadBottom));
            if (PadRight > 0 && ctx.Measuring && lines.Count > 0) lines[0].Frags.Add(new RuleFrag(lines.Max(l => l.Extent) + PadRight, 0, 0, "#FFFFFF"));
            if (Height != null)
            {
                float total = lines.Sum(l => l.Height);
                if (total < Height.Value) lines.Add(Line.Gap(Height.Value - total));
            }
            if ((Fill != null || BorderTop + BorderBottom + BorderLeft + BorderRight > 0) && lines.Count > 0)
            {
                float boxWidth = ctx.Measuring ? lines.Max(l => l.Extent) : w;
                lines[0].Frags.Insert(0, new BoxFrag(0, boxWidth, lines.Sum(l => l.Height), Fill, BorderTop, BorderBottom, BorderLeft, BorderRight, BorderColor ?? "#000000"));
            }
            return lines;
        }
    }

    internal sealed class ColumnElement : Element
    {
        public readonly List<Container> Items = new();
        public float Spacing;

        internal override List<Line> Layout(LayoutContext ctx, float width)
        {
            var result = new List<Line>();
            for (int i = 0; i < Items.Count; i++)
            {
                if (i > 0 && Spacing > 0) result.Add(Line.Gap(Spacing));
                result.AddRange(Items[i].Layout(ctx, width));
            }
            return result;
        }
    }

    internal enum SizeKind { Relative, Constant, Auto }

    internal sealed class RowElement : Element
    {
        public readonly List<(SizeKind Kind, float Size, Container Item)> Items = new();
        public float Spacing;

        internal override List<Line> Layout(LayoutContext ctx, float width)
        {
            var widths = new float[Items.Count];
            float used = Spacing * Math.Max(0, Items.Count - 1), relativeTotal = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                var (kind, size, item) = Items[i];
                if (kind == SizeKind.Constant) widths[i] = size;
                else if (kind == SizeKind.Auto || ctx.Measuring) widths[i] = item.NaturalWidth(ctx);
                else relativeTotal += size;
                if (kind != SizeKind.Relative || ctx.Measuring) used += widths[i];
            }
            float rest = Math.Max(0, width - used);
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Kind == SizeKind.Relative && !ctx.Measuring && relativeTotal > 0)
                    widths[i] = rest * Items[i].Size / relativeTotal;

            var blocks = new List<(float, List<Line>)>();
            float x = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                blocks.Add((x, Items[i].Item.Layout(ctx, widths[i])));
                x += widths[i] + Spacing;
            }
            return Line.Zip(blocks);
        }
    }

    internal sealed class TableCell : Container, ITableCellContainer
    {
        public int Span = 1;
    }

    internal sealed class TableElement : Element
    {
        public readonly List<(SizeKind Kind, float Size)> Columns = new();
        public readonly List<TableCell> HeaderCells = new();
        public readonly List<TableCell> Cells = new();

        internal override List<Line> Layout(LayoutContext ctx, float width)
        {
            int n = Math.Max(1, Columns.Count);
            var widths = new float[n];
            float used = 0, relativeTotal = 0;
            for (int i = 0; i < Columns.Count; i++)
            {
                if (Columns[i].Kind == SizeKind.Constant) { widths[i] = Columns[i].Size; used += widths[i]; }
                else relativeTotal += Columns[i].Size;
            }
            float rest = ctx.Measuring ? 100 * relativeTotal : Math.Max(0, width - used);
            for (int i = 0; i < Columns.Count; i++)
                if (Columns[i].Kind == SizeKind.Relative && relativeTotal > 0) widths[i] = rest * Columns[i].Size / relativeTotal;
            if (Columns.Count == 0) widths[0] = width;

            var result = new List<Line>();
            result.AddRange(LayoutCells(HeaderCells, widths, ctx));
            result.AddRange(LayoutCells(Cells, widths, ctx));
            return result;
        }

        private static List<Line> LayoutCells(List<TableCell> cells, float[] widths, LayoutContext ctx)
        {
            var result = new List<Line>();
            var row = new List<(float, List<Line>)>();
            int column = 0;
            foreach (var cell in cells)
            {
                int span = Math.Clamp(cell.Span, 1, widths.Length);
                if (column + span > widths.Length)
                {
                    result.AddRange(Line.Zip(row));
                    row.Clear();
                    column = 0;
                }
                float x = widths.Take(column).Sum();
                float w = widths.Skip(column).Take(span).Sum();
                row.Add((x, cell.Layout(ctx, w)));
                column += span;
            }
            result.AddRange(Line.Zip(row));
            return result;
        }
    }

    internal sealed class TextElement : Element
    {
        public readonly List<TextSpanDescriptor> Spans = new();
        public TextStyle? DefaultStyle;
        public Align Align;

        internal override List<Line> Layout(LayoutContext ctx, float width)
        {
            var baseStyle = DefaultStyle?.Over(ctx.Style) ?? ctx.Style;
            var lines = new List<Line>();
            var line = new Line();
            float x = 0;

            void Break()
            {
                if (line.Height == 0) line.Height = PdfFonts.LineHeight(baseStyle);
                lines.Add(line);
                line = new Line();
                x = 0;
            }

            foreach (var span in Spans)
            {
                var style = span.Style.Over(baseStyle);
                line.Height = Math.Max(line.Height, PdfFonts.LineHeight(style));
                if (span.Kind != Placeholder.None)
                {
                    float pw = PdfFonts.Measure("999", style);
                    if (x + pw > width && line.Frags.Count > 0) Break();
                    line.Frags.Add(new TextFrag(x, pw, "", style, span.Kind));
                    x += pw;
                    continue;
                }
                var paragraphs = (span.Text ?? "").Replace("\r", "").Split('\n');
                for (int p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0) { Break(); line.Height = PdfFonts.LineHeight(style); }
                    foreach (var word in SplitWords(paragraphs[p]))
                    {
                        float ww = PdfFonts.Measure(word, style);
                        if (x + ww > width && x > 0 && !ctx.Measuring)
                        {
                            Break();
                            line.Height = PdfFonts.LineHeight(style);
                            if (string.IsNullOrWhiteSpace(word)) continue;
                        }
                        if (line.Frags.Count > 0 && line.Frags[^1] is TextFrag last && ReferenceEquals(last.Style, style) && last.Kind == Placeholder.None)
                            line.Frags[^1] = last with { Text = last.Text + word, Width = last.Width + ww };
                        else
                            line.Frags.Add(new TextFrag(x, ww, word, style, Placeholder.None));
                        x += ww;
                    }
                }
            }
            Break();

            if (!ctx.Measuring && Align is Align.Center or Align.Right)
                lines = lines.Select(l =>
                {
                    float dx = Align == Align.Right ? width - l.Extent : (width - l.Extent) / 2;
                    return dx > 0 ? l.Shifted(dx) : l;
                }).ToList();
            return lines;
        }

        private static IEnumerable<string> SplitWords(string text)
        {
            int start = 0;
            for (int i = 1; i <= text.Length; i++)
                if (i == text.Length || (text[i] == ' ' && text[i - 1] != ' '))
                {
                    yield return text[start..i];
                    start = i;
                }
        }
    }

    internal sealed class ImageElement : Element
    {
        public readonly byte[] Bytes;
        private readonly int pixelWidth, pixelHeight;

        public ImageElement(byte[] bytes)
        {
            // Reading the image here makes bytes that are no image fail where the element is built.
            XImage image;
            try
            {
                image = XImage.FromStream(new MemoryStream(bytes));
            }
            catch (InvalidOperationException) when (PngToRgb.Convert(bytes) is { } rgb)
            {
                bytes = rgb;
                image = XImage.FromStream(new MemoryStream(bytes));
            }
            using (image)
            {
                pixelWidth = Math.Max(1, image.PixelWidth);
                pixelHeight = Math.Max(1, image.PixelHeight);
            }
            Bytes = bytes;
        }

        internal override List<Line> Layout(LayoutContext ctx, float width)
        {
            float ratio = (float)pixelHeight / pixelWidth;
            float w = ctx.Measuring ? pixelWidth * 0.75f : width;
            float h = w * ratio;
            float maxHeight = Math.Min(ctx.MaxHeight ?? float.MaxValue, ctx.PageHeight);
            if (h > maxHeight) { h = Math.Max(0, maxHeight); w = h / ratio; }
            var line = new Line { Height = h };
            line.Frags.Add(new ImageFrag(0, w, h, Bytes));
            return new List<Line> { line };
        }
    }

    internal sealed class RuleElement : Element
    {
        public float Thickness;
        public string Color = "#000000";

        internal override List<Line> Layout(LayoutContext ctx, float width)
        {
            var line = new Line { Height = Thickness };
            line.Frags.Add(new RuleFrag(0, ctx.Measuring ? 0 : width, Thickness, Color));
            return new List<Line> { line };
        }
    }
}
