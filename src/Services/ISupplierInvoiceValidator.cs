using System.Data;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Checks that a (supplier + invoice_no) pair is unique across the documents that carry
/// a supplier invoice number.
/// </summary>
public interface ISupplierInvoiceValidator
{
    /// <summary>
    /// Check whether (supplierCode, invoiceNo) is already used on another document.
    /// The exclude parameters skip rows the caller already owns.
    /// </summary>
    Task<DuplicateSupplierInvoiceResult> CheckDuplicateSupplierInvoiceAsync(
        string supplierCode, string invoiceNo,
        int? excludeLoadconNo = null, int? excludeJobCardNo = null, int? excludeOrderNo = null,
        IDbConnection? existingConn = null, IDbTransaction? existingTran = null,
        int? excludeDieselOrderNo = null, int? excludeWashbayOrderNo = null,
        int? excludeDraftId = null);

    /// <summary>
    /// Enforces that the (supplier, invoice) pair is not already used on another document.
    /// </summary>
    Task EnforceUniqueSupplierInvoiceAsync(
        string supplierCode, string invoiceNo,
        int? excludeLoadconNo = null, int? excludeJobCardNo = null, int? excludeOrderNo = null,
        IDbConnection? existingConn = null, IDbTransaction? existingTran = null,
        int? excludeDieselOrderNo = null, int? excludeWashbayOrderNo = null,
        int? excludeDraftId = null);
}
