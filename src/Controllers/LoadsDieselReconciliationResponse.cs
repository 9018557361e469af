namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The loads or diesel statement reconciliation of LoadsDieselReconciliationController: one entry per
    /// client, subcontractor, fleet vehicle or depot, with the summary over them.
    /// </summary>
    public class LoadsDieselReconciliationResponse
    {
        public string Section { get; set; } = "LOADS";
        public string Perspective { get; set; } = "CLIENT";
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public ReconciliationSummaryDto Summary { get; set; } = new();
        public List<ReconciliationEntityDto> Entities { get; set; } = new();
    }
}
