namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// One active intercompany partner as IntercompanyLoadService resolves it: a row of
    /// intercompany_partners, or a record built from external_api_credentials or a legacy linked
    /// client. The flags hold "Y" or "N".
    /// </summary>
    public class IntercompanyPartnerRecord
    {
        public int Id { get; set; }
        public string PartnerName { get; set; } = string.Empty;
        public string? PartnerRole { get; set; }
        public string? ClientCode { get; set; }
        public string? SupplierCode { get; set; }
        public string? CarrierSubCode { get; set; }
        public string? ConnectionMode { get; set; }
        public string? TargetDatabase { get; set; }
        public string? ApiUrl { get; set; }
        public string? ApiKey { get; set; }
        public string? ApiSecret { get; set; }
        public string? AutoCreateOrders { get; set; }
        public string? AutoDispatchLoads { get; set; }
        public string? IsActive { get; set; }
    }
}
