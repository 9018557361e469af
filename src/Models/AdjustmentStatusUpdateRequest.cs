namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Sign-off, mailing, archive, FreshServe and cancellation state written by
    /// ContractPriceAdjustmentsController update-status.
    /// </summary>
    public class AdjustmentStatusUpdateRequest
    {
        public bool IsSignedOff { get; set; }
        public bool IsUploadedToClientFiles { get; set; }
        public string? SignedOffBy { get; set; }
        public DateTime? SignedOffOn { get; set; }
        public bool EmailSent { get; set; }
        public string? EmailSentTo { get; set; }
        public DateTime? EmailSentOn { get; set; }
        public bool IsUploadedArchive { get; set; }
        public DateTime? UploadArchiveDate { get; set; }
        public bool IsLoggedOnFreshServe { get; set; }
        public string? FreshServeID { get; set; }
        public string? FreshServeStatus { get; set; }
        public bool IsCancelled { get; set; }
        public string? CancelledBy { get; set; }
        public DateTime? CancelledOn { get; set; }
        public string? CancellationReason { get; set; }
    }
}
