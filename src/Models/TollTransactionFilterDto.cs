namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Query filters, sort and paging of the toll transaction list (GET api/tolls).
    /// </summary>
    public class TollTransactionFilterDto
    {
        public bool? InvoicedOrders { get; set; }
        public string? InvoicedStatus { get; set; }
        public bool FilterDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool FilterMerchant { get; set; }
        public string? MerchantName { get; set; }
        public bool FilterOrderNo { get; set; }
        public int? OrderNo { get; set; }
        public bool FilterRegNo { get; set; }
        public string? RegNo { get; set; }
        public string? SubCode { get; set; }
        public string? FleetNo { get; set; }
        public string? Search { get; set; }
        public bool ShowCancelled { get; set; }
        public string? SortBy { get; set; }
        public string? SortDirection { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }
}
