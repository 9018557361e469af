// Stands in for QuestPDF: its helper constants (colours, page sizes, font names). Pages are written by PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public static readonly Color White = Color.FromHex("#FFFFFF");

        public static class Grey
        {
            public static readonly Color Lighten2 = Color.FromHex("#EEEEEE");
            public static readonly Color Medium = Color.FromHex("#9E9E9E");
            public static readonly Color Darken1 = Color.FromHex("#757575");
            public static readonly Color Darken3 = Color.FromHex("#424242");
        }
    }

    public static class PageSizes
    {
        // A4 in points (210 x 297 mm).
        public static PageSize A4 => new(595.28f, 841.89f);
    }

    public static class Fonts
    {
        public const string Arial = "Arial";
    }
}
