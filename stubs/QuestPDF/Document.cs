// Stands in for QuestPDF's document: Document.Create collects the pages the code composes, and GeneratePdf
// lays their lines top to bottom and writes them onto pages through PDFsharp, breaking to a new page when one
// is full (header and footer repeat on every page).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class PageDescriptor
    {
        internal PageSize PageSize = new(595.28f, 841.89f);
        internal float MarginPoints;
        internal string Color = "#FFFFFF";
        internal TextStyle Style = TextStyle.Default;
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = Units.ToPoints(value, unit);
        public void PageColor(Color color) => Color = color.Hex;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    internal sealed class DocumentContainer : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();
    }

    public sealed class Document : IDocument
    {
        internal readonly DocumentContainer Container = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document.Container);
            return document;
        }
    }

    public static class PageExtensions
    {
        public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)container).Pages.Add(page);
            return container;
        }

        public static PageSize Landscape(this PageSize size) => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }

    public static class GenerateExtensions
    {
        private sealed record PlannedPage(PageDescriptor Spec, List<Line> Header, List<Line> Footer, List<Line> Content);

        public static byte[] GeneratePdf(this IDocument document)
        {
            var planned = new List<PlannedPage>();
            foreach (var spec in ((Document)document).Container.Pages)
                planned.AddRange(Plan(spec));

            using var pdf = new PdfDocument();
            for (int i = 0; i < planned.Count; i++)
                Draw(pdf, planned[i], i + 1, planned.Count);

            using var stream = new MemoryStream();
            pdf.Save(stream, false);
            return stream.ToArray();
        }

        private static IEnumerable<PlannedPage> Plan(PageDescriptor spec)
        {
            float width = spec.PageSize.Width - 2 * spec.MarginPoints;
            float height = spec.PageSize.Height - 2 * spec.MarginPoints;
            var ctx = new LayoutContext(spec.Style.Over(new TextStyle().FontSize(12).FontColor("#000000")), null, false, height);
            var header = spec.HeaderSlot.Layout(ctx, width);
            var footer = spec.FooterSlot.Layout(ctx, width);
            float area = height - header.Sum(l => l.Height) - footer.Sum(l => l.Height);
            if (area <= 0) throw new DocumentLayoutException("The header and footer leave no room for the page content.");

            var content = spec.ContentSlot.Layout(ctx with { PageHeight = area }, width);
            var current = new List<Line>();
            float used = 0;
            foreach (var line in content)
            {
                if (line.Height > area + 0.5f) throw new DocumentLayoutException("An element is taller than the page content area.");
                if (used + line.Height > area + 0.01f && current.Count > 0)
                {
                    yield return new PlannedPage(spec, header, footer, current);
                    current = new List<Line>();
                    used = 0;
                }
                current.Add(line);
                used += line.Height;
            }
            yield return new PlannedPage(spec, header, footer, current);
        }

        private static void Draw(PdfDocument pdf, PlannedPage page, int number, int total)
        {
            var spec = page.Spec;
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(spec.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(spec.PageSize.Height);
            using var gfx = XGraphics.FromPdfPage(pdfPage);
            if (!spec.Color.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase))
                gfx.DrawRectangle(new XSolidBrush(ToColor(spec.Color)), 0, 0, spec.PageSize.Width, spec.PageSize.Height);

            float x = spec.MarginPoints, y = spec.MarginPoints;
            float footerTop = spec.PageSize.Height - spec.MarginPoints - page.Footer.Sum(l => l.Height);
            DrawLines(gfx, page.Header, x, y, y + page.Header.Sum(l => l.Height), number, total);
            DrawLines(gfx, page.Content, x, y + page.Header.Sum(l => l.Height), footerTop, number, total);
            DrawLines(gfx, page.Footer, x, footerTop, spec.PageSize.Height - spec.MarginPoints, number, total);
        }

        private static void DrawLines(XGraphics gfx, List<Line> lines, float left, float top, float bottom, int number, int total)
        {
            float y = top;
            foreach (var line in lines)
            {
                foreach (var frag in line.Frags)
                {
                    switch (frag)
                    {
                        case TextFrag t:
                            var text = t.Kind switch
                            {
                                Placeholder.PageNumber => number.ToString(),
                                Placeholder.TotalPages => total.ToString(),
                                _ => t.Text,
                            };
                            if (text.Length > 0)
                                gfx.DrawString(text, PdfFonts.Font(t.Style), new XSolidBrush(ToColor(t.Style.Color)), left + t.X, y, XStringFormats.TopLeft);
                            break;
                        case ImageFrag i:
                            using (var image = XImage.FromStream(new MemoryStream(i.Bytes)))
                                gfx.DrawImage(image, left + i.X, y, i.Width, i.Height);
                            break;
                        case BoxFrag b:
                            // A box that runs on past the page is cut at the bottom of the area.
                            float h = Math.Min(b.Height, bottom - y), bx = left + b.X;
                            if (b.Fill != null) gfx.DrawRectangle(new XSolidBrush(ToColor(b.Fill)), bx, y, b.Width, h);
                            var stroke = new XSolidBrush(ToColor(b.Stroke));
                            if (b.Top > 0) gfx.DrawRectangle(stroke, bx, y, b.Width, b.Top);
                            if (b.Bottom > 0) gfx.DrawRectangle(stroke, bx, y + h - b.Bottom, b.Width, b.Bottom);
                            if (b.Left > 0) gfx.DrawRectangle(stroke, bx, y, b.Left, h);
                            if (b.Right > 0) gfx.DrawRectangle(stroke, bx + b.Width - b.Right, y, b.Right, h);
                            break;
                        case RuleFrag r when r.Width > 0 && r.Thickness > 0:
                            gfx.DrawRectangle(new XSolidBrush(ToColor(r.Color)), left + r.X, y, r.Width, r.Thickness);
                            break;
                    }
                }
                y += line.Height;
            }
        }

        private static XColor ToColor(string? hex)
        {
            var h = (hex ?? "").TrimStart('#');
            if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
            if (h.Length == 8) h = h[2..];
            if (h.Length != 6 || !int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var rgb)) return XColors.Black;
            return XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }
    }
}
