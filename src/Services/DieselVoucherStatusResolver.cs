namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// The status a diesel settlement stamps on the partner's order rows: the invoiced slot
    /// and subcontractor lines are vouchered, as the toll row of the same settlement is.
    /// </summary>
    public static class DieselVoucherStatusResolver
    {
        public const string InvoiceStatus = "VOUCHERED";
        public const string IndusInvoiceStatus = "VOUCHERED";
    }
}
