/*
 * Names five AI ingestion features, numbered 0 to 4, one per source of loads or supplier invoices.
 */
namespace Talnomex.Dashboard.Backend.Services
{
    public enum AiIngestionFeature
    {
        LoadsFromDriver = 0,
        LoadsFromScanOrUpload = 1,
        LoadsFromSubContractor = 2,
        SupplierInvoicesFromJobcards = 3,
        SupplierInvoicesMisc = 4
    }
}
