/*
 * Loads every invoice whose status is 'DRAFT' from diesel_draft_invoices, newest first, and maps
 * each row to a DraftInvoiceDto through Dapper.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class DieselInvoicingService : IDieselInvoicingService
{
    public async Task<IEnumerable<DraftInvoiceDto>> GetDraftInvoicesAsync()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // Each column alias matches a DraftInvoiceDto property name, which is how Dapper maps it.
        var sql = @"
            SELECT 
                id AS Id,
                orderno AS OrderNo,
                suppliercode AS SupplierCode,
                invoiceno AS InvoiceNo,
                invoicedate AS InvoiceDate,
                orderliters AS OrderLiters,
                orderamount AS OrderAmount,
                costperliter AS CostPerLiter,
                apipriceperliter AS ApiPricePerLiter,
                status AS Status,
                draftreason AS DraftReason,
                createdat AS CreatedAt
            FROM diesel_draft_invoices
            WHERE status = 'DRAFT'
            ORDER BY createdat DESC";
        // Dapper buffers rows by default, so the result stays readable after the connection is
        // disposed; no drafts yields an empty sequence.
        return await connection.QueryAsync<DraftInvoiceDto>(sql);
    }
}
