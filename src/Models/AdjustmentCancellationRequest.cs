namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Cancellation state written by ContractPriceAdjustmentsController cancel.
    /// </summary>
    public class AdjustmentCancellationRequest
    {
        public bool IsCancelled { get; set; }
        public string? CancelledBy { get; set; }
        public DateTime? CancelledOn { get; set; }
        public string? CancellationReason { get; set; }
    }
}
