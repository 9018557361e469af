namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Renders a Supplier Invoice as a printable PDF.
/// </summary>
public interface ITaxInvoicePdfService
{
    /// <summary>
    /// Looks the invoice up by invoice number and returns the PDF bytes.
    /// </summary>
    Task<byte[]> GenerateTaxInvoicePdfAsync(string invoiceNo);
}
