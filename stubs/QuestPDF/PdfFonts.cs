// Stands in for QuestPDF's font handling: every family the code names is written with the DejaVu Sans
// faces (Debian fonts-dejavu-core), which PDFsharp reads through this font resolver.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    internal static class PdfFonts
    {
        private const string Folder = "/usr/share/fonts/truetype/dejavu";
        private static readonly object Gate = new();
        private static readonly Dictionary<(float, bool, bool), XFont> Cache = new();
        private static XGraphics? measure;

        static PdfFonts()
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Resolver();
        }

        internal static float Size(TextStyle style) => style.Size ?? 12;

        internal static float LineHeight(TextStyle style) => Size(style) * (style.Height ?? 1.2f);

        internal static XFont Font(TextStyle style)
        {
            var key = (Size(style), style.IsBold == true, style.IsItalic == true);
            lock (Gate)
            {
                if (!Cache.TryGetValue(key, out var font))
                {
                    var fontStyle = (key.Item2 ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (key.Item3 ? XFontStyleEx.Italic : XFontStyleEx.Regular);
                    Cache[key] = font = new XFont("DejaVu Sans", key.Item1, fontStyle);
                }
                return font;
            }
        }

        internal static float Measure(string text, TextStyle style)
        {
            if (text.Length == 0) return 0;
            var font = Font(style);
            lock (Gate)
            {
                measure ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
                return (float)measure.MeasureString(text, font).Width;
            }
        }

        private sealed class Resolver : IFontResolver
        {
            public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
            {
                var face = (bold, italic) switch
                {
                    (true, true) => "DejaVuSans-BoldOblique",
                    (true, false) => "DejaVuSans-Bold",
                    (false, true) => "DejaVuSans-Oblique",
                    _ => "DejaVuSans",
                };
                return new FontResolverInfo(face);
            }

            public byte[]? GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
        }
    }
}
