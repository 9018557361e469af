namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// A generated report file: the bytes, how to serve them, and whether generation succeeded.
    /// </summary>
    public class ReportExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Format { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public byte[]? FileBytes { get; set; }
        public string Base64Data { get; set; } = string.Empty;
    }
}
