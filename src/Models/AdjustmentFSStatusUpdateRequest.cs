namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// One adjustment's FreshServe logging state for ContractPriceAdjustmentsController freshserve-status.
    /// </summary>
    public class AdjustmentFSStatusUpdateRequest
    {
        public int Id { get; set; }
        public bool IsLoggedOnFreshServe { get; set; }
        public string? FreshServeID { get; set; }
    }
}
