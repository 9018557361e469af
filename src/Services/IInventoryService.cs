/*
 * Defines the data shapes a dashboard backend passes around, with no behaviour beyond a name
 * lookup and two computed values. ProcessRunKeys names the background processes, and the run-log
 * and status-card types describe their runs. The remaining classes are request and response bodies
 * for purchase orders, deliveries, supplier invoices, supplier returns, stock pricing, BOMs and an
 * RPS reply. Requests point back to earlier documents through plain numbers: a delivery carries an
 * OrderNo, and an invoice carries both a DelNo and an OrderNo. Collection properties start as
 * empty lists, and most defaults are set in property initialisers.
 */
namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Every key constant is upper-case with underscores, which is why GetDefaultName upper-cases its
/// input before matching.
/// </summary>
public static class ProcessRunKeys
{
    public const string TalnomexDieselPull = "TALNOMEX_DIESEL_PULL";
    public const string TalnomexWashbayPull = "TALNOMEX_WASHBAY_PULL";
    public const string TalnomexLoadPush = "TALNOMEX_LOAD_PUSH";
    public const string TfnInvoicePull = "TFN_INVOICE_PULL";
    public const string FuelU2InvoicePull = "FUELU2_INVOICE_PULL";
    public const string FmsInvoicePull = "FMS_INVOICE_PULL";
    public const string MelnezoInvoicePull = "MELNEZO_INVOICE_PULL";
    public const string TfflInvoicePull = "TFFL_INVOICE_PULL";
    public const string BbsoftInvoicePull = "BBSOFT_INVOICE_PULL";
    public const string RpsInvoicePull = "RPS_INVOICE_PULL";
    public const string DepotFlowInvoicePull = "DEPOTFLOW_INVOICE_PULL";
    public const string TungstenInvoicePull = "TUNGSTEN_INVOICE_PULL";

    /// <summary>
    /// Maps a process key to a readable name, ignoring case and surrounding spaces. For example, "
    /// tfn_invoice_pull " is trimmed and upper-cased to "TFN_INVOICE_PULL" and returns "TFN Invoice
    /// Pulling".
    /// </summary>
    public static string GetDefaultName(string processKey)
    {
        // A null key is turned into an empty string so Trim cannot throw. An unknown key falls to
        // the default arm, which returns the caller's original, untrimmed string. Only a null key
        // yields "Background Process"; an empty or blank key comes back unchanged.
        return (processKey ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            TalnomexDieselPull => "TalnoMex Diesel Pulling",
            TalnomexWashbayPull => "TalnoMex Washbay Pulling",
            TalnomexLoadPush => "TalnoMex Load Invoice Pushing",
            TfnInvoicePull => "TFN Invoice Pulling",
            FuelU2InvoicePull => "Fuel U 2 Invoice Pulling",
            FmsInvoicePull => "FMS Fuel System Invoice Pulling",
            MelnezoInvoicePull => "Premi Point Invoice Pulling",
            TfflInvoicePull => "TFFL Fuel Order Invoice Pulling",
            BbsoftInvoicePull => "BB Soft Invoice Pulling",
            RpsInvoicePull => "RPS Invoice Pulling",
            DepotFlowInvoicePull => "Depot Flow Invoice Pulling",
            TungstenInvoicePull => "Tungsten Invoice Pulling",
            _ => processKey ?? "Background Process"
        };
    }
}

/// <summary>
/// The defaults describe an automatic, successful run triggered by the system with zero counts. A
/// caller that sets nothing else logs exactly that.
/// </summary>
public class ProcessRunLogWriteRequest
{
    public string ProcessKey { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    public string TriggerType { get; set; } = "AUTO";
    public string TriggeredBy { get; set; } = "SYSTEM";
    public string Status { get; set; } = "SUCCESS";
    /// <summary>
    /// Each initialiser reads DateTime.Now separately and in local time, so the two defaults can
    /// differ by a few ticks. DurationMs is not derived from them and stays 0 unless the caller
    /// sets it.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public DateTime CompletedAt { get; set; } = DateTime.Now;
    public int DurationMs { get; set; }
    public int FetchedCount { get; set; }
    public int ProcessedCount { get; set; }
    public int ErrorCount { get; set; }
    public string? AccountOrPartner { get; set; }
    public string? SummaryMessage { get; set; }
    public string? ErrorDetails { get; set; }
    public string? DetailsJson { get; set; }
}

/// <summary>
/// Holds per-run fields and aggregate fields (TotalRuns, LastSuccessAt, LastErrorAt) in one shape,
/// so a row can carry either kind of data. EntryType is a free string whose values come from
/// whatever code fills the row. The timestamps are nullable here, unlike the write request.
/// </summary>
public class ProcessRunLogRowDto
{
    public string EntryType { get; set; } = string.Empty;
    public long Id { get; set; }
    public string ProcessKey { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    public string TriggerType { get; set; } = string.Empty;
    public string TriggeredBy { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int DurationMs { get; set; }
    public int FetchedCount { get; set; }
    public int ProcessedCount { get; set; }
    public int ErrorCount { get; set; }
    public int TotalRuns { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public DateTime? LastErrorAt { get; set; }
    public string? AccountOrPartner { get; set; }
    public string? SummaryMessage { get; set; }
    public string? ErrorDetails { get; set; }
    public string? DetailsJson { get; set; }
}

/// <summary>
/// A card built with no run data reads as never run: HasRun is false, Status is "NEVER_RUN" and
/// every count is 0. IntervalMinutes starts at 15 unless it is overwritten.
/// </summary>
public class ProcessStatusCardDto
{
    public string ProcessKey { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public int IntervalMinutes { get; set; } = 15;
    public bool IsMasterPullDisabled { get; set; }
    public bool HasRun { get; set; }
    public string Status { get; set; } = "NEVER_RUN";
    public string? TriggerType { get; set; }
    public string? TriggeredBy { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int DurationMs { get; set; }
    public int FetchedCount { get; set; }
    public int ProcessedCount { get; set; }
    public int ErrorCount { get; set; }
    public int TotalRuns { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public DateTime? LastErrorAt { get; set; }
    public string? AccountOrPartner { get; set; }
    public string? SummaryMessage { get; set; }
    public string? ErrorDetails { get; set; }
    public string? DetailsJson { get; set; }
}

/// <summary>
/// Processes is created empty, so a response with no cards serialises as an empty list rather than
/// null.
/// </summary>
public class ProcessRunSummaryResponseDto
{
    public bool MasterPullDisabled { get; set; }
    public int ErrorsLast24Hours { get; set; }
    public int ProcessedToday { get; set; }
    public List<ProcessStatusCardDto> Processes { get; set; } = new();
}

/// <summary>
/// Approved and Completed are single-character string flags that default to "N", not booleans. The
/// excl, VAT and incl totals are separate stored values and are not computed here.
/// </summary>
public class PurchaseOrderSummaryDto
{
    public int OrderNo { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostVat { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int SiteCode { get; set; }
    public string? SiteName { get; set; }
    public string? DocketNo { get; set; }
    public string? RefNo { get; set; }
    public string Approved { get; set; } = "N";
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public string Completed { get; set; } = "N";
    public string? InvoiceNo { get; set; }
    public int LineCount { get; set; }
}

/// <summary>
/// A new line defaults to a VAT-able stock item at 15.00 percent in warehouse 1. DelQty tracks how
/// much of StockQty has been received so far.
/// </summary>
public class PurchaseOrderLineDto
{
    public int AutoNo { get; set; }
    public int OrderNo { get; set; }
    public string StockItem { get; set; } = "Y";
    public string StockCode { get; set; } = string.Empty;
    public string StockDescription { get; set; } = string.Empty;
    public string VatItem { get; set; } = "Y";
    public decimal VatPerc { get; set; } = 15.00m;
    public int WarehouseNo { get; set; } = 1;
    public decimal StockQty { get; set; }
    public decimal StockUnitPrice { get; set; }
    public decimal TotalExcl { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalIncl { get; set; }
    public decimal DelQty { get; set; }
    /// <summary>
    /// Computed on every read and never stored, and it is clamped at zero when more was delivered
    /// than ordered. For example, StockQty 10 and DelQty 4 give 6, while 10 and 12 give 0 instead
    /// of -2.
    /// </summary>
    public decimal RemainingQty => Math.Max(0, StockQty - DelQty);
    public string Completed { get; set; } = "N";
    public int? Category { get; set; }
    public string? Reason { get; set; }
    public string? CostDescription { get; set; }
    public bool Serialized { get; set; }
}

/// <summary>
/// Inherits every summary field, so a detail response is a summary plus remarks and the full line
/// list.
/// </summary>
public class PurchaseOrderDetailDto : PurchaseOrderSummaryDto
{
    public string? Remarks { get; set; }
    public List<PurchaseOrderLineDto> Lines { get; set; } = new();
}

/// <summary>
/// Carries no order number, totals or approval fields, so those are left to whatever code saves the
/// order. OrderDate defaults to DateTime.Today, which is local midnight, and SiteCode defaults to
/// 1.
/// </summary>
public class SavePurchaseOrderRequest
{
    public string AccountCode { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; } = DateTime.Today;
    public int SiteCode { get; set; } = 1;
    public string? DocketNo { get; set; }
    public string? RefNo { get; set; }
    public string? Remarks { get; set; }
    public List<SavePurchaseOrderLineRequest> Lines { get; set; } = new();
}

/// <summary>
/// Unlike PurchaseOrderLineDto, a saved line has no AutoNo, DelQty or total fields. The caller
/// sends only quantity, unit price and VAT percentage.
/// </summary>
public class SavePurchaseOrderLineRequest
{
    public string StockItem { get; set; } = "Y";
    public string StockCode { get; set; } = string.Empty;
    public string StockDescription { get; set; } = string.Empty;
    public string VatItem { get; set; } = "Y";
    public decimal VatPerc { get; set; } = 15.00m;
    public int WarehouseNo { get; set; } = 1;
    public decimal StockQty { get; set; }
    public decimal StockUnitPrice { get; set; }
    public int? Category { get; set; }
    public string? Reason { get; set; }
    public string? CostDescription { get; set; }
}

/// <summary>
/// Points at an existing order through OrderNo, and SuppRefNo holds the supplier's reference for
/// this delivery. DelDate defaults to today in local time.
/// </summary>
public class PostDeliveryRequest
{
    public int OrderNo { get; set; }
    public string SuppRefNo { get; set; } = string.Empty;
    public DateTime DelDate { get; set; } = DateTime.Today;
    public int SiteCode { get; set; } = 1;
    public string? Remarks { get; set; }
    public List<PostDeliveryLineRequest> Lines { get; set; } = new();
}

public class PostDeliveryLineRequest
{
    /// <summary>
    /// Identifies which order line a received quantity belongs to, as a plain integer with no check
    /// made here.
    /// </summary>
    public int OrderLineAutoNo { get; set; }
    public string StockCode { get; set; } = string.Empty;
    public string StockDescription { get; set; } = string.Empty;
    public decimal ReceivedQty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal VatPerc { get; set; } = 15.00m;
    public int WarehouseNo { get; set; } = 1;
    public int? Location { get; set; }
    /// <summary>
    /// Nullable, so a line can arrive with null, an empty list or a list of serials. The count is
    /// not tied to ReceivedQty in this type.
    /// </summary>
    public List<string>? SerialNumbers { get; set; }
}

/// <summary>
/// Completed and Invoiced follow the same "N"-defaulting string flag style as the order summary.
/// </summary>
public class DeliverySummaryDto
{
    public int DelNo { get; set; }
    public int OrderNo { get; set; }
    public string SuppRefNo { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public DateTime DelDate { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostVat { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int SiteCode { get; set; }
    public string? SiteName { get; set; }
    public string Completed { get; set; } = "N";
    public string Invoiced { get; set; } = "N";
}

/// <summary>
/// Mirrors DeliverySummaryDto without the two flags and adds ItemCount.
/// </summary>
public class UninvoicedDeliveryDto
{
    public int DelNo { get; set; }
    public int OrderNo { get; set; }
    public string SuppRefNo { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public DateTime DelDate { get; set; }
    public int SiteCode { get; set; }
    public string? SiteName { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostVat { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int ItemCount { get; set; }
}

/// <summary>
/// Links the invoice to both a delivery (DelNo) and an order (OrderNo). DueDate and JobCardNo may
/// be absent.
/// </summary>
public class PostSupplierInvoiceRequest
{
    public string InvoiceNo { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    public int DelNo { get; set; }
    public int OrderNo { get; set; }
    public int SiteCode { get; set; } = 1;
    public DateTime? DueDate { get; set; }
    public string? JobCardNo { get; set; }
    public List<PostSupplierInvoiceLineRequest> Lines { get; set; } = new();
}

/// <summary>
/// Each line carries the invoiced unit price and the order's unit price side by side, so both
/// figures travel together in one request.
/// </summary>
public class PostSupplierInvoiceLineRequest
{
    public string StockCode { get; set; } = string.Empty;
    public string StockDescription { get; set; } = string.Empty;
    public decimal InvoicedQty { get; set; }
    public decimal InvoicedUnitPrice { get; set; }
    public decimal PoUnitPrice { get; set; }
    public decimal VatPerc { get; set; } = 15.00m;
    public int WarehouseNo { get; set; } = 1;
}

public class SupplierInvoiceSummaryDto
{
    public string InvoiceNo { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public int OrderNo { get; set; }
    public int DelNo { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostVat { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int SiteCode { get; set; }
    public string? SiteName { get; set; }
    public string? JobCardNo { get; set; }
}

/// <summary>
/// StockQty and AvailableQty are separate values, so the quantity offered for return can be lower
/// than the quantity on hand. AvailableSerials may be null.
/// </summary>
public class ReturnableItemDto
{
    public string StockCode { get; set; } = string.Empty;
    public string StockDesc { get; set; } = string.Empty;
    public int SiteCode { get; set; }
    public int Warehouse { get; set; }
    public decimal StockQty { get; set; }
    public decimal AvailableQty { get; set; }
    public decimal CurrentCost { get; set; }
    public bool Serialized { get; set; }
    public List<string>? AvailableSerials { get; set; }
}

/// <summary>
/// Reason defaults to "Defective" when the caller omits it. CreditNoteNo is optional.
/// </summary>
public class PostSupplierReturnRequest
{
    public string SupplierCode { get; set; } = string.Empty;
    public DateTime ReturnDate { get; set; } = DateTime.Today;
    public int SiteCode { get; set; } = 1;
    public string Reason { get; set; } = "Defective";
    public string? CreditNoteNo { get; set; }
    public string? Remarks { get; set; }
    public List<PostSupplierReturnLineRequest> Lines { get; set; } = new();
}

public class PostSupplierReturnLineRequest
{
    public string StockCode { get; set; } = string.Empty;
    public decimal ReturnQty { get; set; }
    public decimal UnitCreditPrice { get; set; }
    public decimal VatPerc { get; set; } = 15.00m;
    public int Warehouse { get; set; } = 1;
    public List<string>? SerialNumbers { get; set; }
}

/// <summary>
/// Carries three cost bases: CostPrice, AvgCost and CurrentFifoCost. ActiveCostingMethod names the
/// one in force and defaults to "LATEST", and EffectiveCostPrice holds the resulting cost. Each
/// selling price has a nullable site value beside a non-nullable global value, where null means no
/// site figure. PriceSource defaults to "GLOBAL".
/// </summary>
public class StockPricingItemDto
{
    public string StockCode { get; set; } = string.Empty;
    public string StockDesc { get; set; } = string.Empty;
    public int? Category { get; set; }
    public int? SystemType { get; set; }

    public int SiteCode { get; set; }
    public string? SiteName { get; set; }
    public decimal StockQty { get; set; }

    public decimal CostPrice { get; set; }
    public decimal AvgCost { get; set; }
    public decimal CurrentFifoCost { get; set; }
    public DateTime? LastPurchaseDate { get; set; }

    public string ActiveCostingMethod { get; set; } = "LATEST";
    public decimal EffectiveCostPrice { get; set; }

    public decimal StockStdPerc { get; set; }
    public decimal StockDedPerc { get; set; }
    public decimal StockSpePerc { get; set; }
    public decimal StdPrice { get; set; }
    public decimal DedPrice { get; set; }
    public decimal SpePrice { get; set; }

    public decimal? SiteStdPrice { get; set; }
    public decimal GlobalStdPrice { get; set; }
    public decimal? SiteDedPrice { get; set; }
    public decimal GlobalDedPrice { get; set; }
    public decimal? SiteSpePrice { get; set; }
    public decimal GlobalSpePrice { get; set; }

    public string PriceSource { get; set; } = "GLOBAL";
    public bool HasSiteOverride { get; set; }

    /// <summary>
    /// Margin is taken on the selling price, not on cost. For example, cost 80 and StdPrice 100
    /// give (100 - 80) / 100 * 100 = 20.00. It returns 0 when the cost is zero or negative, or when
    /// the price is zero, and the price check avoids dividing by zero. Math.Round on a decimal with
    /// two places rounds midpoints to even.
    /// </summary>
    public decimal StdMarginPerc =>
        EffectiveCostPrice > 0 && StdPrice != 0
            ? Math.Round((StdPrice - EffectiveCostPrice) / StdPrice * 100, 2)
            : 0m;
}

/// <summary>
/// Every price field is nullable, so an omitted value can be told apart from an explicit zero.
/// Warehouse is optional too, and RevertToGlobal defaults to false.
/// </summary>
public class UpdateStockPricingRequest
{
    public int SiteCode { get; set; }
    public int? Warehouse { get; set; }
    public decimal? CostPrice { get; set; }
    public decimal? StockStdPerc { get; set; }
    public decimal? StockDedPerc { get; set; }
    public decimal? StockSpePerc { get; set; }
    public decimal? StdPrice { get; set; }
    public decimal? DedPrice { get; set; }
    public decimal? SpePrice { get; set; }
    public bool RevertToGlobal { get; set; } = false;
}

/// <summary>
/// A narrower view of pricing for one stock code at one site. It carries only the standard price's
/// site and global pair, beside the resolved Std, Ded and Spe prices.
/// </summary>
public class ResolvedStockPriceDto
{
    public string StockCode { get; set; } = string.Empty;
    public string StockDesc { get; set; } = string.Empty;
    public int SiteCode { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public decimal EffectiveCostPrice { get; set; }
    public decimal StdPrice { get; set; }
    public decimal DedPrice { get; set; }
    public decimal SpePrice { get; set; }
    public string PriceSource { get; set; } = "GLOBAL";
    public bool HasSiteOverride { get; set; }
    public decimal GlobalStdPrice { get; set; }
    public decimal? SiteStdPrice { get; set; }

    /// <summary>
    /// Uses the same formula and zero guards as StockPricingItemDto.StdMarginPerc, so the two stay
    /// consistent only if both are edited together.
    /// </summary>
    public decimal StdMarginPerc =>
        EffectiveCostPrice > 0 && StdPrice != 0
            ? Math.Round((StdPrice - EffectiveCostPrice) / StdPrice * 100, 2)
            : 0m;
}

/// <summary>
/// Status is a plain success flag, Msg defaults to empty, and RpsId, OrderNumber and
/// ReferenceNumber may each be absent in a reply.
/// </summary>
public class RpsResponse
{
    public bool Status { get; set; }
    public int? RpsId { get; set; }
    public string Msg { get; set; } = string.Empty;
    public string? OrderNumber { get; set; }
    public string? ReferenceNumber { get; set; }
}

public class RpsDepotDto
{
    public int DepotId { get; set; }
    public string DepotName { get; set; } = string.Empty;
}

/// <summary>
/// Uom defaults to "EA". LineOrder is an explicit integer rather than the position in the list.
/// </summary>
public class BomLineDto
{
    public int LineId { get; set; }
    public int BomId { get; set; }
    public string ComponentStockCode { get; set; } = string.Empty;
    public string ComponentStockDesc { get; set; } = string.Empty;
    public decimal QtyRequired { get; set; }
    public string Uom { get; set; } = "EA";
    public int LineOrder { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// YieldQty defaults to 1.0000 and IsActive to true, so a header built with no values is an active
/// BOM yielding one unit.
/// </summary>
public class BomHeaderDto
{
    public int BomId { get; set; }
    public string FinishedStockCode { get; set; } = string.Empty;
    public string FinishedStockDesc { get; set; } = string.Empty;
    public string BomName { get; set; } = string.Empty;
    public decimal YieldQty { get; set; } = 1.0000m;
    public string Uom { get; set; } = "EA";
    public bool IsActive { get; set; } = true;
    public string? Description { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public List<BomLineDto> Lines { get; set; } = new();
}

/// <summary>
/// LineId is nullable, so a line can be sent without an id, and components are given by stock code
/// only, with no description.
/// </summary>
public class SaveBomLineRequest
{
    public int? LineId { get; set; }
    public string ComponentStockCode { get; set; } = string.Empty;
    public decimal QtyRequired { get; set; }
    public string Uom { get; set; } = "EA";
    public int LineOrder { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// BomId is nullable in the same way as LineId, and the defaults match BomHeaderDto.
/// </summary>
public class SaveBomRequest
{
    public int? BomId { get; set; }
    public string FinishedStockCode { get; set; } = string.Empty;
    public string BomName { get; set; } = string.Empty;
    public decimal YieldQty { get; set; } = 1.0000m;
    public string Uom { get; set; } = "EA";
    public bool IsActive { get; set; } = true;
    public string? Description { get; set; }
    public List<SaveBomLineRequest> Lines { get; set; } = new();
}

/// <summary>
/// A single component and the quantity needed, with Uom defaulting to "EA".
/// </summary>
public class CostPreviewComponentItem
{
    public string ComponentStockCode { get; set; } = string.Empty;
    public decimal QtyNeeded { get; set; }
    public string Uom { get; set; } = "EA";
}
