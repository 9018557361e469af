using System.Data;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Contract for the Intercompany Washbay Invoicing flow.
/// </summary>
public interface IWashbayInvoicingService
{
    /// <summary>Pushes a washbay order to its linked supplier.</summary>
    Task<WashbayIntercompanyOrderPushResult> PushIntercompanyWashbayOrderAsync(
        int localOrderNo,
        IDbConnection? externalConn = null);

    /// <summary>
    /// Records the supplier invoice on the washbay order and sends the acknowledgement email.
    /// </summary>
    Task<WashbayInvoicingOperationResult> CompleteIntercompanySettlementAndEmailAsync(
        int orderNo,
        string remoteInvoiceNo,
        decimal amount,
        string? supplierCode = null,
        string? user = null,
        IDbConnection? externalConn = null,
        DateTime? remoteInvoiceDate = null,
        decimal? remoteVatAmount = null,
        decimal? remoteInclAmount = null,
        IDbTransaction? externalTran = null);

    /// <summary>Syncs a completed invoice from the supplier for an intercompany order.</summary>
    Task<WashbayInvoicingOperationResult> SyncInterCompanyWashbayInvoiceAsync(
        int orderNo,
        string triggerType = "MANUAL",
        string triggeredBy = "SYSTEM");

    /// <summary>Syncs all pending intercompany orders from a supplier.</summary>
    Task<WashbayInvoicingOperationResult> SyncAllPendingIntercompanyWashbayOrdersFromSupplierAsync(
        string? partnerSupplierCode = null,
        string triggerType = "MANUAL",
        string triggeredBy = "SYSTEM");

    /// <summary>
    /// Forwards a washbay invoice settlement to the supplier.
    /// </summary>
    Task PushIntercompanyWashbayInvoiceSettlementAsync(
        IDbConnection connection,
        int localOrderNo,
        int remoteOrderNo,
        string invoiceNo,
        decimal amount,
        string user);

    /// <summary>
    /// Renders a PDF of a Washbay Invoice.
    /// </summary>
    Task<byte[]> GenerateWashbayInvoicePdfAsync(int orderNo, string invoiceNo, IDbConnection? externalConn = null);

    /// <summary>
    /// Sends the invoice email with the invoice PDF attached.
    /// </summary>
    Task<bool> SendWashbaySubcontractorInvoiceEmailAsync(
        int orderNo,
        string invoiceNo,
        string subCode,
        IDbConnection? externalConn = null);
}
