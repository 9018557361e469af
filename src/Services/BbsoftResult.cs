namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Outcome of a Bbsoft call: whether it succeeded, the message for the caller and the raw body
    /// the API sent back.
    /// </summary>
    public class BbsoftResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? RawContent { get; set; }
    }
}
