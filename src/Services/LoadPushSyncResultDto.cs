namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Summary of one push run of pending intercompany load invoices.
    /// </summary>
    public class LoadPushSyncResultDto
    {
        public bool Success { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public int FetchedCount { get; set; }
        public int ProcessedCount { get; set; }
        public int ErrorCount { get; set; }
        public List<string> PushedInvoices { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }
}
