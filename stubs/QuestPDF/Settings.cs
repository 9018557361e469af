// Stands in for QuestPDF: its global settings. The documents are handed on to PDFsharp; these settings just exist.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}
