namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>A scanned load document sent along with a subcontractor invoice.</summary>
    public class AttachedDocumentDto
    {
        public int ScanType { get; set; }
        public string? FileName { get; set; }
        public string? DisplayName { get; set; }
        public string? Base64Content { get; set; }
    }
}
