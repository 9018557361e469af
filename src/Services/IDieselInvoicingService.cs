/*
 * Declares diesel invoicing: listing and counting unposted supplier orders, supplier
 * match-and-post, subcontractor batch and single invoicing, Pastel export batches, intercompany
 * sync and settlement, draft approval, manual invoices, credit and debit notes, and invoice PDF
 * and email. A second group takes an open IDbConnection and IDbTransaction, so a caller running
 * its own transaction can archive orders, resolve periods, GL codes, cost prices and accounts, and
 * write audit rows inside that same unit of work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IDieselInvoicingService
    {
        /// <summary>
        /// All filters default to null, including the limit.
        /// </summary>
        Task<IEnumerable<UnpostedSupplierOrderDto>> GetUnpostedSupplierOrdersAsync(string? supplierCode = null, string? subCode = null, string? status = null, string? search = null, int? limit = null);
        /// <summary>
        /// Takes the listing's filters except status and limit, and returns counts.
        /// </summary>
        Task<OrderManagementCountsDto> GetOrderManagementCountsAsync(string? supplierCode = null, string? subCode = null, string? search = null);
        /// <summary>
        /// Supplier matching and posting are driven by one request DTO.
        /// </summary>
        Task<InvoicingOperationResult> SupplierMatchAndPostAsync(SupplierInvoicePostRequestDto request);
        Task<IEnumerable<SubcontractorUninvoicedOrderDto>> GetUninvoicedSubcontractorOrdersAsync(string? subCode = null);
        Task<InvoicingOperationResult> SubcontractorBatchInvoiceAsync(SubcontractorBatchInvoiceRequestDto request);
        /// <summary>
        /// Exports the given order numbers; the export user defaults to "SYSTEM".
        /// </summary>
        Task<InvoicingOperationResult> ExportPastelBatchAsync(List<int> orderNumbers, string exportUser = "SYSTEM");
        Task<SubcontractorStatementDto> GetSubcontractorStatementAsync(string subCode);
        Task<IEnumerable<PastelExportBatchDto>> GetPastelExportBatchesAsync();
        /// <summary>
        /// The partner supplier code is optional; trigger type and triggered-by default to MANUAL
        /// and SYSTEM.
        /// </summary>
        Task<InvoicingOperationResult> SyncAllPendingIntercompanyOrdersFromSupplierAsync(string? partnerSupplierCode = null, string triggerType = "MANUAL", string triggeredBy = "SYSTEM");
        Task<IEnumerable<DraftInvoiceDto>> GetDraftInvoicesAsync();
        /// <summary>
        /// The approving user defaults to "SYSTEM".
        /// </summary>
        Task<InvoicingOperationResult> ApproveAndPostDraftInvoiceAsync(int draftId, string user = "SYSTEM");
        Task<InvoicingOperationResult> CreateManualInvoiceAsync(ManualDieselInvoiceRequestDto request);
        Task<InvoicingOperationResult> CreateCreditDebitNoteAsync(CreditDebitNoteRequestDto request);
        Task<FuelInvoiceOrderDetailsDto> GetFuelInvoiceOrderDetailsAsync(int orderNo);
        Task<InvoicingOperationResult> PostSingleSubcontractorInvoiceAsync(SingleSubcontractorInvoiceRequestDto request);
        Task<InvoicingOperationResult> PostSingleSupplierInvoiceAsync(SingleSupplierInvoiceRequestDto request);

        /// <summary>
        /// Uses the caller's connection and transaction, so the archive joins that unit of work;
        /// histType defaults to 0.
        /// </summary>
        Task ArchiveDieselOrderToHistAsync(IDbConnection conn, IDbTransaction tran, int orderNo, int histType = 0);
        /// <summary>
        /// Resolves an int period for a transaction date inside the caller's transaction.
        /// </summary>
        Task<int> GetValidDieselPeriodAsync(IDbConnection conn, IDbTransaction tran, DateTime tranDate);
        /// <summary>
        /// The GL code depends on value type, system type, fleet type, cost group and registration
        /// number together.
        /// </summary>
        Task<string> GetGLCodeAsync(IDbConnection conn, IDbTransaction tran, int valueType, int systemType, int fleetType, int costGroup, string regNo);
        /// <summary>
        /// The cost price is keyed by depot and transaction date, the same inputs as the bulk fuel
        /// depot lookup.
        /// </summary>
        Task<decimal> GetCostPriceAsync(IDbConnection conn, IDbTransaction tran, int depotCode, DateTime tranDate);
        Task<string> GetDieselAccountAsync(IDbConnection conn, IDbTransaction tran, string subCode);
        /// <summary>
        /// Writes an odometer reading against a registration within the caller's transaction.
        /// </summary>
        Task UpdateCurrentKilosAsync(IDbConnection conn, IDbTransaction tran, string regNo, int odoRead);
        /// <summary>
        /// The success flag defaults to "Y" and the log text to empty; type, process, order, user
        /// and invoice are required.
        /// </summary>
        Task LogDieselSystemAuditAsync(IDbConnection conn, IDbTransaction tran, string tranType, string processType, int orderNo, string userCode, string invoiceNo, string tranSuccess = "Y", string logText = "");
        /// <summary>
        /// Records debit, credit, subtotal, VAT, quantity and unit price for one order and
        /// transaction type; linkedInvNo, finCodeOverride and reason default to empty strings.
        /// </summary>
        Task UpsertDieselAuditTrailAsync(IDbConnection conn, IDbTransaction tran, int orderNo, string tranType, string invoiceNo, string accountCode, DateTime tranDate, int tranPeriod, string userCode, decimal debitAmount, decimal creditAmount, decimal subTotal, decimal vatAmount, decimal qty, decimal unitPrice, string linkedInvNo = "", string finCodeOverride = "", string reason = "");

        /// <summary>
        /// Settles an intercompany order from the remote invoice number, litres, amount and unit
        /// price. externalConn and externalTran let it run inside a caller's transaction, and the
        /// other optional fields carry odometer, docket, slip path, dates and driver number. The
        /// user defaults to "SUPPORT".
        /// </summary>
        Task<InvoicingOperationResult> CompleteIntercompanySettlementAndEmailAsync(
            int orderNo,
            string remoteInvoiceNo,
            decimal litres,
            decimal amount,
            decimal unitPrice,
            string? supplierCode = null,
            string? targetSubCode = null,
            string? user = "SUPPORT",
            IDbConnection? externalConn = null,
            IDbTransaction? externalTran = null,
            int? odoReading = null,
            string? docketNo = null,
            string? slipPath = null,
            DateTime? supplierOrderDate = null,
            DateTime? supplierInvoiceDate = null,
            string? driverNumber = null);

        /// <summary>
        /// The optional external connection lets the email step reuse a caller's connection.
        /// </summary>
        Task<bool> SendDieselSubcontractorInvoiceEmailAsync(int orderNo, string invoiceNo, string subCode, IDbConnection? externalConn = null);
        /// <summary>
        /// Returns the invoice PDF as bytes and takes the same optional connection.
        /// </summary>
        Task<byte[]> GenerateDieselInvoicePdfAsync(int orderNo, string invoiceNo, IDbConnection? externalConn = null);
    }
}
