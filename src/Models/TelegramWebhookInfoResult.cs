using System;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>The bot's webhook state as getWebhookInfo reports it.</summary>
    public class TelegramWebhookInfoResult
    {
        public bool Success { get; set; }
        public string? Url { get; set; }
        public bool HasCustomCertificate { get; set; }
        public int PendingUpdateCount { get; set; }
        public string? LastErrorMessage { get; set; }
        public DateTime? LastErrorDate { get; set; }
    }
}
