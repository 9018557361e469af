/*
 * Plain data classes with public get/set properties and no behaviour. They cover invoice requests
 * keyed by an integer OrderNo, status counts, an export setting row, a fuel import row, a document
 * attachment record, several fuel provider results, AI ingestion settings and a monthly AI scan
 * usage summary. The types link to one another only through list properties, such as the depot and
 * product lists in FuelU2SyncResult. Initialisers give a new object empty strings instead of
 * nulls, today's date for invoice dates, and empty lists and dictionaries that are ready to use.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Carries one subcontractor invoice keyed by OrderNo. InvoicePrice, InvoiceLiters and
    /// InvoiceAmount are independent decimals, so nothing here keeps the amount equal to price
    /// times liters; any consistency check happens where the object is consumed.
    /// </summary>
    public class SingleSubcontractorInvoiceRequestDto
    {
        public int OrderNo { get; set; }

        public decimal InvoicePrice { get; set; }

        public decimal InvoiceLiters { get; set; }

        public decimal InvoiceAmount { get; set; }

        /// <summary>
        /// Defaults to DateTime.Today, the local date at midnight, taken when the object is
        /// constructed. A request built without an explicit date therefore carries its construction
        /// date, not DateTime.MinValue.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.Today;

        public int InvoicePeriod { get; set; }

        public int OdoReading { get; set; }

        /// <summary>
        /// String fields start as string.Empty, so readers can call string methods without null
        /// checks unless a caller explicitly assigns null.
        /// </summary>
        public string InvoiceByUser { get; set; } = string.Empty;

        public string DriverNumber { get; set; } = string.Empty;

        public string DocketNo { get; set; } = string.Empty;

        public string AdditionalRef { get; set; } = string.Empty;

        public string SiteCode { get; set; } = string.Empty;

        public string VehTypes { get; set; } = string.Empty;

        /// <summary>
        /// FuelFullType is the only nullable field in this class, so null stays distinct from zero;
        /// every other numeric field reads 0 when unset.
        /// </summary>
        public int? FuelFullType { get; set; }

        public int CostGroup { get; set; }

        public int VehGroup { get; set; }

        public decimal PumpOpening { get; set; }

        public decimal PumpClosing { get; set; }

        /// <summary>
        /// OilPrice, OilQty, OilExcl, OilVat and OilAmount are stored separately, and none of them
        /// is recomputed when another changes.
        /// </summary>
        public decimal OilPrice { get; set; }

        public decimal OilQty { get; set; }

        public decimal OilExcl { get; set; }

        public decimal OilVat { get; set; }

        public decimal OilAmount { get; set; }

        /// <summary>
        /// HandlingFeeSub, HandlingFeeVat and HandlingFeeTotal are independent setters, so a caller
        /// that changes one must update the others itself.
        /// </summary>
        public decimal HandlingFeeSub { get; set; }

        public decimal HandlingFeeVat { get; set; }

        public decimal HandlingFeeTotal { get; set; }
    }

    /// <summary>
    /// Supplier-side counterpart keyed by OrderNo. Its invoice date also defaults to DateTime.Today
    /// at construction, and the coil excl, VAT and incl values are not derived from one another.
    /// </summary>
    public class SingleSupplierInvoiceRequestDto
    {
        public int OrderNo { get; set; }
        public string SupplierCode { get; set; } = string.Empty;
        public string SupplierInvoiceNo { get; set; } = string.Empty;
        public DateTime SupplierInvoiceDate { get; set; } = DateTime.Today;
        public int Period { get; set; }

        public decimal CostPrice { get; set; }
        public decimal CostAmount { get; set; }

        public decimal CoilQty { get; set; }
        public decimal CoilCost { get; set; }
        public decimal CoilExcl { get; set; }
        public decimal CoilVat { get; set; }
        public decimal CoilIncl { get; set; }
        public string User { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds counts only. All is set independently, so nothing here makes it equal to, or at least,
    /// the sum of the other counts.
    /// </summary>
    public class OrderManagementCountsDto
    {
        public int Pending { get; set; }
        public int PendingSupplier { get; set; }
        public int PendingSubcontractor { get; set; }
        public int Invoiced { get; set; }
        public int All { get; set; }
    }

    /// <summary>
    /// One row per field name. SortOrder is a plain int, so ordering and ties are left to whatever
    /// sorts a list of these.
    /// </summary>
    public class ExcelExportConfigDto
    {
        public string UserCode { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public int SystemCode { get; set; }
        public int SortOrder { get; set; }
        public string DebCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Provider starts as the literal GENERIC rather than empty, so a row built without a provider
    /// is still tagged. OrderDate and OrderTime stay raw strings, so parsing them and handling
    /// failures happens outside this class.
    /// </summary>
    public class FuelImportRowDto
    {
        public string Provider { get; set; } = "GENERIC";
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string OrderDate { get; set; } = string.Empty;
        public string OrderTime { get; set; } = string.Empty;
        public string DepotName { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public decimal Liters { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// ContentType defaults to application/pdf, so an attachment whose type is never set is
    /// described as a PDF. ScanDate is nullable, while ScanType defaults to 0.
    /// </summary>
    public class DocumentAttachmentDto
    {
        public string EntityKey { get; set; } = string.Empty;
        public int ScanType { get; set; } = 0;
        public DateTime? ScanDate { get; set; }
        public long FileSize { get; set; }
        public string FileDisplayName { get; set; } = string.Empty;
        public string ContentType { get; set; } = "application/pdf";
        public int AutoNo { get; set; }
    }

    /// <summary>
    /// StatusCode starts at 200 while Success starts false, so an untouched result reports a 200
    /// status alongside failure; the two are set independently and neither implies the other.
    /// </summary>
    public class FuelProviderSingleSyncResultDto
    {
        public bool Success { get; set; }
        public int OrderNo { get; set; }
        public int StatusCode { get; set; } = 200;
        public string RemoteStatus { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool Finalized { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// These nullable figures stay null when not set, which keeps an absent reading distinct
        /// from a zero one.
        /// </summary>
        public decimal? DispensedLitres { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? TotalAmount { get; set; }
        public string? InvoiceRef { get; set; }
        public string? GeneratedInvoiceNumber { get; set; }
        public string? RawPayload { get; set; }
    }

    /// <summary>
    /// Status starts as SUCCESS while Success starts false, and the counters are set independently,
    /// so consistency between them depends on whatever fills the object. The two lists start empty,
    /// so entries can be added without a null check.
    /// </summary>
    public class FuelU2PullResultDto
    {
        public bool Success { get; set; }
        public string Status { get; set; } = "SUCCESS";
        public int OpenOrdersChecked { get; set; }
        public int FetchedCount { get; set; }
        public int ProcessedCount { get; set; }
        public int MatchedOrdersCount { get; set; }
        public int CancelledCount { get; set; }
        public int PendingCount { get; set; }
        public int ErrorCount { get; set; }
        public List<string> GeneratedInvoiceNumbers { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
        public string Message { get; set; } = string.Empty;
    }

    public class FuelU2Response
    {
        public bool Status { get; set; }
        public string Msg { get; set; } = string.Empty;
        public int? OrderId { get; set; }
        public string? Otp { get; set; }
    }

    /// <summary>
    /// DepotsCount and ProductsCount are stored apart from the Depots and Products lists, so they
    /// do not track the list lengths automatically.
    /// </summary>
    public class FuelU2SyncResult
    {
        public bool Status { get; set; }
        public string Msg { get; set; } = string.Empty;
        public int DepotsCount { get; set; }
        public int ProductsCount { get; set; }
        public List<FuelU2DepotDto> Depots { get; set; } = new();
        public List<FuelU2ProductDto> Products { get; set; } = new();
        public string? LoginEmail { get; set; }
        public string? BaseUrl { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerId { get; set; }
    }

    /// <summary>
    /// The amounts here are double, unlike the decimals elsewhere, so converting them can carry
    /// binary rounding; for example, 0.1 as a double is not exactly one tenth. OrderNumber is a
    /// string while OrderNo elsewhere is an int, so matching the two needs a conversion.
    /// </summary>
    public class FuelU2InvoiceDto
    {
        public string ReferenceCustomer { get; set; } = string.Empty;
        public string CustomerRef { get; set; } = string.Empty;
        public double ActualFillAmount { get; set; } = 0;
        public DateTime? ActualFillDate { get; set; } = null;
        public string OrderNumber { get; set; } = string.Empty;
        public int OrderStatus { get; set; } = 0;
        public double PricePerLiter { get; set; } = 0;
        public double OdometerReading { get; set; } = 0;
        public double Price { get; set; } = 0;
    }

    /// <summary>
    /// MasterAiEnabled and the five per-source flags are separate booleans; nothing here makes the
    /// source flags depend on the master flag.
    /// </summary>
    public class CompanyAiIngestionSettingsDto
    {
        public string CompanyDb { get; set; } = string.Empty;
        public int? AccountNo { get; set; }
        public string? CompanyName { get; set; }
        public bool MasterAiEnabled { get; set; }
        public bool LoadsFromDriver { get; set; }
        public bool LoadsFromScanOrUpload { get; set; }
        public bool LoadsFromSubContractor { get; set; }
        public bool SupplierInvoicesFromJobcards { get; set; }
        public bool SupplierInvoicesMisc { get; set; }
    }

    /// <summary>
    /// BillableRateZar and RatePerScanZar both default to 1.50 but are separate fields, and
    /// TotalBillableZar is not computed here. For example, 40 billable scans at the default rate
    /// make 60.00 only if whatever fills the object multiplies them.
    /// </summary>
    public class AiScanMonthlyUsageDto
    {
        public string BilledMonth { get; set; } = string.Empty;
        public string CompanyDb { get; set; } = string.Empty;
        public int? AccountNo { get; set; }
        public int TotalScans { get; set; }
        public int BillableScans { get; set; }
        public int FailedScans { get; set; }
        public int TotalPages { get; set; }
        public int TotalTokens { get; set; }
        public decimal TotalDirectCostZar { get; set; }
        public decimal BillableRateZar { get; set; } = 1.50m;
        public decimal TotalBillableZar { get; set; }
        public decimal RatePerScanZar { get; set; } = 1.50m;

        // Breakdown counts for each AI flow
        public int LoadsDriverCount { get; set; }
        public int LoadsScanUploadCount { get; set; }
        public int LoadsSubcontractorCount { get; set; }
        public int SuppInvJobcardCount { get; set; }
        public int SuppInvMiscCount { get; set; }
        public int FinancialsPurchaseCount { get; set; }
        public int DieselSlipCount { get; set; }
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so driver and DRIVER land in the same entry.
        /// Assigning a new dictionary through the setter replaces this comparer with whatever
        /// comparer that dictionary uses.
        /// </summary>
        public Dictionary<string, int> ScansBySource { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

}
