/*
 * Cancels supplier invoice holds and holds the shared data shapes and SQL-building helpers for the
 * maintenance invoicing controller. The cancel endpoint runs one conditional UPDATE and uses the
 * affected-row count to choose between a 404 and a 200 response. The request classes carry
 * supplier order, jobcard, direct, adjustment, customer, draft and hold-fix input, and three of
 * them accept the invoice number under either of two JSON keys. The print classes are one document
 * and its lines, with defaults so that unset fields render as empty text. The static helpers
 * normalize supplier names and build WHERE fragments and column lists from the flags on a
 * SupplierInvoicesSearchParams value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
            /// <summary>
            /// The int route constraint means a non-numeric id does not match this action at all,
            /// rather than reaching it with a bad value.
            /// </summary>
            [HttpDelete("holds/{id:int}")]
            public async Task<IActionResult> CancelInvoiceHold(int id)
            {
                // The using declaration disposes the connection when the method returns, on both
                // the NotFound and the Ok path.
                using var conn = _dbConnectionFactory.CreateConnection();
                // The hold_status guard in the WHERE clause means only rows still ON_HOLD change,
                // so a repeat call on the same id updates nothing and falls into the NotFound
                // branch.
                const string sql = """
            UPDATE maintenance_invoice_holds
            SET hold_status = 'CANCELLED'
            WHERE id = @Id AND hold_status = 'ON_HOLD';
            """;
                // Dapper's ExecuteAsync returns the number of affected rows, which is 0 or 1 here
                // when id is unique.
                var rows = await conn.ExecuteAsync(sql, new { Id = id });
                // Zero rows covers two cases that get the same response: no hold with this id, or
                // a hold already in another status.
                if (rows == 0)
                    return NotFound(new { message = "Hold not found or already resolved." });
                return Ok(new { message = $"Invoice hold #{id} cancelled." });
            }
        /// <summary>
        /// The set compares case-insensitively, so ".PDF" and ".pdf" both match; there are five
        /// entries, each with its leading dot.
        /// </summary>
        private static readonly HashSet<string> AllowedSupplierDocExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".pdf", ".jpg", ".jpeg", ".png", ".webp"
        };

        /// <summary>
        /// Static and concurrent, so one instance is shared by every request on every thread, and
        /// keys differing only by case map to the same entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _verifiedTablesCache = new(StringComparer.OrdinalIgnoreCase);

        public class LookupOptionDto
        {
            public string Code { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        public class VehicleLookupItemDto
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string Make { get; set; } = string.Empty;
            public int? CostGroup { get; set; }
            public int? VehGroup { get; set; }
            public int? VehCategory { get; set; }
        }

        public class TrailerLookupItemDto
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string Make { get; set; } = string.Empty;
            public int? CostGroup { get; set; }
            public int? VehGroup { get; set; }
        }

        public class GlAccountLookupItemDto
        {
            public string GlCode { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        public class SupplierLookupItemDto
        {
            public string Code { get; set; } = string.Empty;
            public string SubCode { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string SubName { get; set; } = string.Empty;
            public string VatNo { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string ContactPerson { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public int SubType { get; set; }
        }

        public class ClientLookupItemDto
        {
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
            public string VatNo { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string ContactPerson { get; set; } = string.Empty;
            public decimal InvoiceBalance { get; set; }
        }

        public class SiteLookupItemDto
        {
            public string SiteCode { get; set; } = string.Empty;
            public string SiteName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Defaults give a new line a quantity of 1, VAT applied at 15.00 and DiscPercCheck "N", so
        /// a client that omits these fields gets those values rather than zeros.
        /// </summary>
        public class InvoiceItemLineDto
        {
            public int? LineId { get; set; }
            public string? StockCode { get; set; }
            public string? ItemRefNo { get; set; }
            public string Description { get; set; } = string.Empty;
            public decimal Qty { get; set; } = 1m;
            public decimal UnitPrice { get; set; }
            public decimal DiscPerc { get; set; }
            /// <summary>
            /// A string flag rather than a bool; it starts as "N" when the field is absent.
            /// </summary>
            public string DiscPercCheck { get; set; } = "N";
            public decimal DiscTotal { get; set; }
            public decimal AmountExcl { get; set; }
            public bool VatItem { get; set; } = true;
            public decimal VatPerc { get; set; } = 15.00m;
            public decimal VatAmount { get; set; }
            public decimal AmountIncl { get; set; }
            /// <summary>
            /// Requested internal category for supplier order/jobcard capture.
            /// </summary>
            public string? Category { get; set; }
            /// <summary>
            /// Requested system type for filtering maintenance work.
            /// </summary>
            public int? SystemType { get; set; }
            /// <summary>
            /// Cost group for GL allocation.
            /// </summary>
            public int? CostGroup { get; set; }
            /// <summary>
            /// Vehicle registration for the vehicle this part is installed on.
            /// </summary>
            public string? TruckRegNo { get; set; }
            /// <summary>
            /// Trailer registration for the unit this part is installed on.
            /// </summary>
            public string? TrailerRegNo { get; set; }
            /// <summary>
            /// Vehicle sub-category.
            /// </summary>
            public int? VehCategory { get; set; }
            /// <summary>
            /// Vehicle group.
            /// </summary>
            public int? VehGroup { get; set; }
            /// <summary>
            /// GL account for direct supplier invoice line.
            /// </summary>
            public string? GlAccount { get; set; }
        }

        /// <summary>
        /// InvoiceNo and SupplierInvoiceNo share one effective value: each key writes its own
        /// backing field, and both getters return the same resolved number.
        /// </summary>
        public class SupplierOrderInvoiceRequest
        {
            // Controller may receive either invoice number key from the UI.
            private string? _supplierInvoiceNo;
            public int OrderNo { get; set; }
            private string _invoiceNo = string.Empty;
            public string InvoiceNo
            {
                // Falls back to the supplier-invoice key when the invoice-number key is null,
                // empty or whitespace. Example: a body with only SupplierInvoiceNo "INV-9" reads
                // back as InvoiceNo "INV-9". If both are blank, the result is the empty string,
                // never null.
                get => string.IsNullOrWhiteSpace(_invoiceNo) ? (_supplierInvoiceNo ?? string.Empty) : _invoiceNo;
                set => _invoiceNo = value;
            }
            /// <summary>
            /// The getter returns InvoiceNo, not the value this setter stored, so when both keys
            /// are sent with different values, reading SupplierInvoiceNo yields the InvoiceNo
            /// value.
            /// </summary>
            public string? SupplierInvoiceNo { get => InvoiceNo; set => _supplierInvoiceNo = value; }
            public DateTime? InvoiceDate { get; set; }
            public DateTime? DueDate { get; set; }
            public int? FinPeriod { get; set; }
            /// <summary>
            /// Initialized to an empty list, so Lines is not null when the body omits it.
            /// </summary>
            public List<InvoiceItemLineDto> Lines { get; set; } = [];
            public int? DraftId { get; set; }
            public int? ExistingDocumentAutoNo { get; set; }
            public string? SupplierCode { get; set; }
            /// <summary>
            /// The totals are nullable, so a request can leave them unset as distinct from sending
            /// zero.
            /// </summary>
            public decimal? TotalExcl { get; set; }
            public decimal? VatAmount { get; set; }
            public decimal? TotalIncl { get; set; }
            public decimal? VatPerc { get; set; }
            public string? Remarks { get; set; }
            public string? Notes { get; set; }
            public string? UserCode { get; set; }
            public string? SlnCode { get; set; }
            /// <summary>
            /// Token returned by the upload endpoint after staging a supplier-invoice attachment.
            /// </summary>
            public string? StagedDocumentToken { get; set; }
            public string? StagedDocumentFileName { get; set; }
            /// <summary>
            /// When true, skip supplier balance-hold checks.
            /// </summary>
            public bool BypassBalanceHold { get; set; } = false;
            /// <summary>
            /// Explicit capture method for process-flow documents.
            /// </summary>
            public string? CaptureMode { get; set; }
        }

        /// <summary>
        /// Same dual-key invoice number scheme as the supplier order request, keyed by JobCardNo
        /// instead of OrderNo.
        /// </summary>
        public class SupplierJobcardInvoiceRequest
        {
            // Controller may receive either invoice number key from the UI.
            private string? _supplierInvoiceNo;
            public int JobCardNo { get; set; }
            private string _invoiceNo = string.Empty;
            public string InvoiceNo
            {
                // Same fallback as the order request: the supplier-invoice key is used only when
                // the invoice-number key is blank.
                get => string.IsNullOrWhiteSpace(_invoiceNo) ? (_supplierInvoiceNo ?? string.Empty) : _invoiceNo;
                set => _invoiceNo = value;
            }
            /// <summary>
            /// Reading this returns the resolved InvoiceNo, so a non-blank InvoiceNo hides a
            /// different SupplierInvoiceNo.
            /// </summary>
            public string? SupplierInvoiceNo { get => InvoiceNo; set => _supplierInvoiceNo = value; }
            public DateTime? InvoiceDate { get; set; }
            public DateTime? DueDate { get; set; }
            public int? FinPeriod { get; set; }
            public List<InvoiceItemLineDto> Lines { get; set; } = [];
            public int? DraftId { get; set; }
            public int? ExistingDocumentAutoNo { get; set; }
            public string? SupplierCode { get; set; }
            public decimal? TotalExcl { get; set; }
            public decimal? VatAmount { get; set; }
            public decimal? TotalIncl { get; set; }
            public decimal? VatPerc { get; set; }
            public string? Remarks { get; set; }
            public string? Notes { get; set; }
            public string? UserCode { get; set; }
            public string? SlnCode { get; set; }
            public string? StagedDocumentToken { get; set; }
            public string? StagedDocumentFileName { get; set; }
            /// <summary>See SupplierOrderInvoiceRequest.BypassBalanceHold.</summary>
            public bool BypassBalanceHold { get; set; } = false;
            /// <summary>Explicit capture method for process-flow documents.</summary>
            public string? CaptureMode { get; set; }
        }

        /// <summary>
        /// Unlike the order and jobcard requests, SupplierCode is a non-nullable string defaulting
        /// to empty, and there are vehicle, site and docket fields for invoices with no linked
        /// order or jobcard.
        /// </summary>
        public class DirectSupplierInvoiceRequest
        {
            // Controller may receive either invoice number key from the UI.
            private string? _supplierInvoiceNo;
            public string SupplierCode { get; set; } = string.Empty;
            private string _invoiceNo = string.Empty;
            public string InvoiceNo
            {
                // Same blank-check fallback: a whitespace InvoiceNo yields the SupplierInvoiceNo
                // value, or empty if that is null too.
                get => string.IsNullOrWhiteSpace(_invoiceNo) ? (_supplierInvoiceNo ?? string.Empty) : _invoiceNo;
                set => _invoiceNo = value;
            }
            public string? SupplierInvoiceNo { get => InvoiceNo; set => _supplierInvoiceNo = value; }
            public DateTime? InvoiceDate { get; set; }
            public DateTime? DueDate { get; set; }
            public int? FinPeriod { get; set; }
            /// <summary>
            /// Defaults to "STANDARD" when the body leaves it out.
            /// </summary>
            public string TaxOption { get; set; } = "STANDARD";
            /// <summary>
            /// Nullable but defaulted to 15.00, so it is null only when the client sends an
            /// explicit null.
            /// </summary>
            public decimal? VatPerc { get; set; } = 15.00m;
            public List<InvoiceItemLineDto> Lines { get; set; } = [];
            public int? DraftId { get; set; }
            public int? ExistingDocumentAutoNo { get; set; }
            public string? RegNo { get; set; }
            public string? FleetNo { get; set; }
            public string? TrailerRegNo { get; set; }
            /// <summary>
            /// SiteCode is an int here, while SiteLookupItemDto carries SiteCode as a string.
            /// </summary>
            public int? SiteCode { get; set; }
            public string? DocketNo { get; set; }
            public string? RefNo { get; set; }
            public string? Remarks { get; set; }
            public decimal? TotalExcl { get; set; }
            public decimal? VatAmount { get; set; }
            public decimal? TotalIncl { get; set; }
            public string? UserCode { get; set; }
            public string? SlnCode { get; set; }
            public string? StagedDocumentToken { get; set; }
            public string? StagedDocumentFileName { get; set; }
            /// <summary>See SupplierOrderInvoiceRequest.BypassBalanceHold.</summary>
            public bool BypassBalanceHold { get; set; } = false;
            /// <summary>Explicit capture method for process-flow documents.</summary>
            public string? CaptureMode { get; set; }
        }

        /// <summary>
        /// The three amounts are non-nullable and default to 0; JobCardNo and OrderNo are both
        /// optional, so an adjustment may reference either, both or neither.
        /// </summary>
        public class SupplierAdjustmentRequest
        {
            public string SupplierCode { get; set; } = string.Empty;
            public string OriginalInvoiceNo { get; set; } = string.Empty;
            public string DocNo { get; set; } = string.Empty;
            public DateTime? DocDate { get; set; }
            public int? FinPeriod { get; set; }
            public decimal AmountExcl { get; set; }
            public decimal VatAmount { get; set; }
            public decimal AmountIncl { get; set; }
            /// <summary>
            /// Defaults to the text "Adjustment" when no reason is supplied.
            /// </summary>
            public string Reason { get; set; } = "Adjustment";
            public int? JobCardNo { get; set; }
            public int? OrderNo { get; set; }
            public List<InvoiceItemLineDto> Lines { get; set; } = [];
            public string? UserCode { get; set; }
            public string? SlnCode { get; set; }
        }

        /// <summary>
        /// OrderNo is a string here, while the supplier requests use an int OrderNo.
        /// </summary>
        public class CustomerJobcardInvoiceRequest
        {
            public int JobCardNo { get; set; }
            public string DebCode { get; set; } = string.Empty;
            /// <summary>
            /// An optional ClientCode alongside the required DebCode; both are strings.
            /// </summary>
            public string? ClientCode { get; set; }
            public DateTime? InvoiceDate { get; set; }
            public string? OrderNo { get; set; }
            public string? Notes { get; set; }
            public List<InvoiceItemLineDto> Lines { get; set; } = [];
            public decimal? TotalExcl { get; set; }
            public decimal? VatPerc { get; set; }
            public decimal? VatAmount { get; set; }
            public decimal? TotalIncl { get; set; }
            public int? TemplateId { get; set; }
        }

        /// <summary>
        /// One shape for every capture mode: both OrderNo and JobCardNo are present and nullable,
        /// and SourceMode defaults to "direct".
        /// </summary>
        public class SupplierInvoiceDraftSaveRequest
        {
            public int? Id { get; set; }
            public string SourceMode { get; set; } = "direct";
            public string? SupplierCode { get; set; }
            public string? InvoiceNo { get; set; }
            public DateTime? InvoiceDate { get; set; }
            public int? FinPeriod { get; set; }
            public DateTime? DueDate { get; set; }
            public int? OrderNo { get; set; }
            public int? JobCardNo { get; set; }
            public int? SiteCode { get; set; }
            public string? DocketNo { get; set; }
            public string? RefNo { get; set; }
            public string? RegNo { get; set; }
            public string? TrailerRegNo { get; set; }
            public string TaxOption { get; set; } = "STANDARD";
            /// <summary>
            /// Like the direct request, VAT defaults to 15.00 and the tax option to "STANDARD"
            /// unless the body says otherwise.
            /// </summary>
            public decimal? VatPerc { get; set; } = 15.00m;
            public List<InvoiceItemLineDto> Lines { get; set; } = [];
            public decimal? TotalExcl { get; set; }
            public decimal? VatAmount { get; set; }
            public decimal? TotalIncl { get; set; }
            public string? Remarks { get; set; }
            public string? Notes { get; set; }
            public string? StagedDocumentToken { get; set; }
            public string? StagedDocumentFileName { get; set; }
            /// <summary>
            /// DocumentAutoNo sits next to the staged token and file name fields in the same
            /// request.
            /// </summary>
            public int? DocumentAutoNo { get; set; }
            public string? UserCode { get; set; }
            public string? SlnCode { get; set; }
        }

        /// <summary>
        /// Every string defaults to empty, Category to "Parts" and Qty to 1, so a line built from
        /// partial data still has printable values.
        /// </summary>
        private sealed class MaintenancePrintLineItem
        {
            public int LineNo { get; set; }
            public string StockCode { get; set; } = string.Empty;
            public string Category { get; set; } = "Parts";
            public string Description { get; set; } = string.Empty;
            public string TruckRegNo { get; set; } = string.Empty;
            public string TrailerRegNo { get; set; } = string.Empty;
            public string GlAccount { get; set; } = string.Empty;
            public decimal Qty { get; set; } = 1m;
            public decimal Rate { get; set; }
            public decimal Subtotal { get; set; }
            public decimal VatPerc { get; set; }
            public decimal Vat { get; set; }
            public decimal Total { get; set; }
        }

        /// <summary>
        /// Defaults describe a supplier tax invoice with a company name filled in, so only the
        /// fields that differ need to be set.
        /// </summary>
        private sealed class MaintenanceDocumentBundle
        {
            public string NormDocType { get; set; } = "SUPPLIER_INVOICE";
            public string DocTitle { get; set; } = "SUPPLIER MAINTENANCE TAX INVOICE";
            public string DocNo { get; set; } = string.Empty;
            /// <summary>
            /// DateTime.Today is read when the object is constructed, giving the local date with
            /// the time at midnight.
            /// </summary>
            public DateTime DocDate { get; set; } = DateTime.Today;
            public int? FinPeriod { get; set; }
            public string EntityCode { get; set; } = string.Empty;
            public string EntityName { get; set; } = string.Empty;
            public string EntityVatNo { get; set; } = string.Empty;
            public string EntityRegNo { get; set; } = string.Empty;
            public string EntityAddress { get; set; } = string.Empty;
            public string EntityContact { get; set; } = string.Empty;
            public string EntityTel { get; set; } = string.Empty;
            public string OrderNo { get; set; } = string.Empty;
            public string DocketNo { get; set; } = string.Empty;
            public string RefNo { get; set; } = string.Empty;
            public int? JobCardNo { get; set; }
            /// <summary>
            /// KmReading is a non-nullable int, so an unknown reading shows as 0 rather than blank.
            /// </summary>
            public int KmReading { get; set; }
            public string OriginalInvNo { get; set; } = string.Empty;
            public string VehicleReg { get; set; } = string.Empty;
            public string TrailerReg { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public decimal SubtotalExcl { get; set; }
            public decimal VatAmount { get; set; }
            public decimal TotalIncl { get; set; }
            public decimal CreditTotal { get; set; }
            public decimal DebitTotal { get; set; }
            /// <summary>
            /// Nullable, so a bundle can carry no balance figure at all, unlike the other totals,
            /// which default to 0.
            /// </summary>
            public decimal? BalanceDue { get; set; }
            public List<MaintenancePrintLineItem> Lines { get; set; } = [];
            public string CompanyName { get; set; } = "TALNOMEX WORKSHOP SERVICES";
            public string CompanyRegNo { get; set; } = string.Empty;
            public string CompanyVatNo { get; set; } = string.Empty;
            public string CompanyTel { get; set; } = string.Empty;
            public string CompanyFax { get; set; } = string.Empty;
            public string CompanyEmail { get; set; } = string.Empty;
            public string CompanyPhys1 { get; set; } = string.Empty;
            public string CompanyPhys2 { get; set; } = string.Empty;
            public string CompanyPhysCode { get; set; } = string.Empty;
            public string CompanyPostal { get; set; } = string.Empty;
            /// <summary>
            /// The logo can be held as a base64 string, as raw bytes, or both; each is nullable.
            /// </summary>
            public string? LogoBase64 { get; set; }
            public byte[]? LogoBytes { get; set; }
            public string BankName { get; set; } = string.Empty;
            public string BranchName { get; set; } = string.Empty;
            public string BranchCode { get; set; } = string.Empty;
            public string AccountNo { get; set; } = string.Empty;
            /// <summary>
            /// Templates are held as dynamic objects, so their members are resolved only at run
            /// time.
            /// </summary>
            public List<dynamic> AvailableTemplates { get; set; } = [];
            public object? SelectedTemplate { get; set; }
        }

        public class ReleaseHoldRequest
        {
            public string? UserCode { get; set; }
            public string? ReleaseNotes { get; set; }
        }

        /// <summary>
        /// Every field is nullable, and Lines has no initializer, so a body without lines leaves it
        /// null rather than an empty list.
        /// </summary>
        public class FixHoldRequest
        {
            public string? UserCode { get; set; }
            public string? InvoiceNo { get; set; }
            public DateTime? InvoiceDate { get; set; }
            public decimal? TotalExcl { get; set; }
            public decimal? VatAmount { get; set; }
            public decimal? TotalIncl { get; set; }
            public List<InvoiceItemLineDto>? Lines { get; set; }
        }

        /// <summary>
        /// Strips common business-suffix tokens (T/A, TRADING AS, PTY, LTD, CC, etc.)
        /// plus all non-alphanumerics so equivalent business names compare equal.
        /// </summary>
        internal static string NormalizeSupplierName(string? raw)
        {
            // Null, empty or whitespace-only input returns the empty string before the regex runs.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            // Each suffix token must stand as a whole word because of \b, so "CO" is removed from
            // "Acme Co" but not from "COASTAL". The match ignores case and any run of whitespace
            // is allowed in "TRADING AS". Example: "Acme (Pty) Ltd" becomes "Acme ( )  " before
            // the last step; "Acme Trading" keeps "Trading", since it matches only when followed
            // by "AS".
            var noSuffix = Regex.Replace(
                raw,
                @"\b(T/A|TRADING\s+AS|PTY|PROPRIETARY|LTD|LIMITED|CC|INC|INCORPORATED|CORP|CO)\b",
                " ",
                RegexOptions.IgnoreCase);
            // The result of the suffix removal goes through NormalizeAlphanumeric, which gives the
            // returned value.
            return NormalizeAlphanumeric(noSuffix);
        }

        // Shared WHERE helpers for supplier invoice searches.
        private static string BuildSupplierInvoicesWhereClause(string alias, ref SupplierInvoicesSearchParams q)
        {
            // The TRANTYPE 'CI' condition is always present, so with no filters set the clause
            // still limits rows to that type.
            var parts = new List<string>
            {
                $"{alias}.TRANTYPE = 'CI'",
            };
            // Each filter adds only a named parameter placeholder; the values themselves must be
            // bound to the query separately. The alias is inserted into the SQL text as given.
            if (q.hasSuppFilter)
                parts.Add($"{alias}.ACCOUNT = @SupplierCode");
            if (q.dateFrom.HasValue)
                parts.Add($"{alias}.TRANDATE >= @DateFrom");
            if (q.dateTo.HasValue)
                parts.Add($"{alias}.TRANDATE <= @DateTo");
            // Example with alias "i", a supplier filter and a start date set: "i.TRANTYPE = 'CI'
            // AND i.ACCOUNT = @SupplierCode AND i.TRANDATE >= @DateFrom".
            if (q.hasInvFilter)
                parts.Add($"{alias}.TRANNO LIKE @InvoiceNo");
            return string.Join(" AND ", parts);
        }

        /// <summary>
        /// Unlike the WHERE builder, each fragment begins with "AND" and the alias is fixed as po,
        /// so the result is meant to be appended after an existing condition; with no filters it
        /// returns the empty string.
        /// </summary>
        private static string BuildSupplierInvoiceDetailsNestedFilter(ref SupplierInvoicesSearchParams q)
        {
            var parts = new List<string>();
            // The po columns are ACCOUNTCODE and INVOICENO, not the ACCOUNT and TRANNO names used
            // by the main WHERE clause.
            if (q.hasSuppFilter) parts.Add("AND po.ACCOUNTCODE = @SupplierCode");
            if (q.hasInvFilter) parts.Add("AND po.INVOICENO LIKE @InvoiceNo");
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Same leading-AND form as the nested filter but with a caller-supplied alias, matching
        /// the invoice number against TRANNO while the supplier match uses ACCOUNTCODE.
        /// </summary>
        private static string BuildSupplierInvoicesDetailsFilter(string alias, ref SupplierInvoicesSearchParams q)
        {
            var parts = new List<string>();
            if (q.hasSuppFilter) parts.Add($"AND {alias}.ACCOUNTCODE = @SupplierCode");
            if (q.hasInvFilter) parts.Add($"AND {alias}.TRANNO LIKE @InvoiceNo");
            return string.Join(" ", parts);
        }

        private static string BuildSupplierInvoicesJsonCols(string @alias, ref SupplierInvoicesSearchParams q)
        {
            // The five base columns are always selected; the returned text is a comma-separated
            // list for a SELECT clause.
            var cols = new List<string>
            {
                $"{@alias}.AUTONO",
                $"{@alias}.TRANDATE",
                $"{@alias}.SUBTOTAL",
                $"{@alias}.VATAMOUNT",
                $"{@alias}.CREDITAMOUNT"
            };
            // With the order filter, five more columns are added, giving ten in all.
            if (q.hasOrderFilter)
            {
                cols.Add($"{@alias}.ACCOUNT");
                cols.Add($"{@alias}.TRANNO");
                cols.Add($"{@alias}.LINKEDINVNO");
                cols.Add($"{@alias}.LOADDIESELORDER");
                cols.Add($"{@alias}.REASON");
            }
            return string.Join(", ", cols);
        }
        /// <summary>
        /// Returns a predicate that keeps rows whose LINKEDINVNO does not start with "PO-" or
        /// "JC-"; COALESCE turns NULL into an empty string, so rows with no linked number stay in.
        /// Rows with SYSTEMTYPE 4 or 6 and a LOADDIESELORDER above 0 are left out. Example:
        /// LINKEDINVNO NULL, SYSTEMTYPE 4, LOADDIESELORDER 0 passes, while the same row with
        /// LOADDIESELORDER 12 does not.
        /// </summary>
        internal static string BuildSupplierInvoiceLegacyMatchSql(string @alias)
        {
            return $"COALESCE({@alias}.LINKEDINVNO, '') NOT LIKE 'PO-%' AND COALESCE({@alias}.LINKEDINVNO, '') NOT LIKE 'JC-%' AND NOT ({@alias}.SYSTEMTYPE IN (4, 6) AND COALESCE({@alias}.LOADDIESELORDER, 0) > 0)";
        }
    }
}
