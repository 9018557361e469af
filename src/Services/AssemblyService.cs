/*
 * Plain data classes carry requests and results between the service layer and its callers: cost
 * previews for producing finished stock from components, assembly orders with their lines and
 * approval or rejection, and result shapes for remote order pushes, depot and vehicle lookups,
 * invoice postbacks, duplicate supplier invoice checks and washbay invoicing. No type holds
 * behaviour beyond defaults and aliases. Orders and lines link through AssemblyId. A duplicate
 * invoice check reaches callers either as a result object or wrapped inside
 * DuplicateSupplierInvoiceException, so both paths expose the same fields.
 */
using System.Data.Common;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Initializers give warehouse 1 and a quantity of one unless the caller sets them, so a bare
/// request previews a single unit at the first warehouse.
/// </summary>
public class CostPreviewRequest
{
    public string FinishedStockCode { get; set; } = string.Empty;
    public int SiteCode { get; set; }
    public int Warehouse { get; set; } = 1;
    public decimal QtyToProduce { get; set; } = 1.0000m;
    public List<CostPreviewComponentItem> Components { get; set; } = new();
}

/// <summary>
/// One component's figures in a preview; unit and cost source start as "EA" and "Site" and stay so
/// unless overwritten.
/// </summary>
public class CostPreviewItemResult
{
    public string ComponentStockCode { get; set; } = string.Empty;
    /// <summary>
    /// Declared nullable but initialised to empty, so it reads as empty text until something
    /// assigns null.
    /// </summary>
    public string? ComponentStockDesc { get; set; } = string.Empty;
    public decimal QtyNeeded { get; set; }
    public decimal AvailableStock { get; set; }
    public decimal PhysicalStock { get; set; }
    public bool HasSufficientStock { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotalCost { get; set; }
    public string Uom { get; set; } = "EA";
    public string CostSource { get; set; } = "Site";
}

/// <summary>
/// The selling price, scope and profit fields are nullable so a preview can carry costs with no
/// price or profit figures at all.
/// </summary>
public class CostPreviewResult
{
    public string FinishedStockCode { get; set; } = string.Empty;
    public string FinishedStockDesc { get; set; } = string.Empty;
    public int SiteCode { get; set; }
    public int Warehouse { get; set; }
    public decimal QtyToProduce { get; set; }
    public decimal TotalRawCost { get; set; }
    public decimal UnitCost { get; set; }
    public bool AllStockAvailable { get; set; }
    public List<CostPreviewItemResult> Components { get; set; } = new();
    public decimal? ResolvedSellingPrice { get; set; }
    public string? SellingPriceScope { get; set; }
    public decimal? EstimatedGrossProfit { get; set; }
    public decimal? EstimatedGrossProfitPerc { get; set; }
}

/// <summary>
/// A stored component line of an assembly order, tied to its parent by AssemblyId rather than by
/// object reference.
/// </summary>
public class AssemblyLineDto
{
    public int LineId { get; set; }
    public int AssemblyId { get; set; }
    public string ComponentStockCode { get; set; } = string.Empty;
    public string? ComponentStockDesc { get; set; } = string.Empty;
    public decimal QtyUsed { get; set; }
    public string Uom { get; set; } = "EA";
    public decimal SiteStockAtTime { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalCost { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Header of an assembly order; a new instance starts with status "PENDING_APPROVAL", type "RECIPE"
/// and an empty Lines list.
/// </summary>
public class AssemblyOrderDto
{
    public int AssemblyId { get; set; }
    public string AssemblyNo { get; set; } = string.Empty;
    public int SiteCode { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public int Warehouse { get; set; }
    public int Location { get; set; }
    public string FinishedStockCode { get; set; } = string.Empty;
    public string? FinishedStockDesc { get; set; } = string.Empty;
    public decimal QtyProduced { get; set; }
    public string Uom { get; set; } = "EA";
    public string AssemblyType { get; set; } = "RECIPE";
    public string? BatchNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int? BomId { get; set; }
    public string? BomName { get; set; }
    public decimal TotalRawCost { get; set; }
    public decimal UnitCost { get; set; }
    public string Status { get; set; } = "PENDING_APPROVAL";
    public string RequestedBy { get; set; } = string.Empty;
    public DateTime RequestedDate { get; set; }
    /// <summary>
    /// Approval and rejection fields are nullable because a pending order has neither.
    /// </summary>
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public string? RejectionReason { get; set; }
    public string? Notes { get; set; }
    public List<AssemblyLineDto> Lines { get; set; } = new();
}

public class CreateAssemblyLineRequest
{
    public string ComponentStockCode { get; set; } = string.Empty;
    public decimal QtyUsed { get; set; }
    public string Uom { get; set; } = "EA";
    public string? Remarks { get; set; }
}

/// <summary>
/// Incoming order request; without explicit values it targets warehouse 1 and location 101 with
/// unit "EA".
/// </summary>
public class CreateAssemblyOrderRequest
{
    public int SiteCode { get; set; }
    public int Warehouse { get; set; } = 1;
    public int Location { get; set; } = 101;
    public string FinishedStockCode { get; set; } = string.Empty;
    public decimal QtyProduced { get; set; }
    public string Uom { get; set; } = "EA";
    public string AssemblyType { get; set; } = "RECIPE";
    public string? BatchNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int? BomId { get; set; }
    public string? Notes { get; set; }
    public List<CreateAssemblyLineRequest> Lines { get; set; } = new();
}

/// <summary>
/// Outcome of an approval attempt; TranNo is nullable so a result can report no transaction number.
/// </summary>
public class ApproveAssemblyResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int AssemblyId { get; set; }
    public string AssemblyNo { get; set; } = string.Empty;
    public decimal TotalCost { get; set; }
    public decimal UnitCost { get; set; }
    public string? TranNo { get; set; }
}

public class RejectAssemblyRequest
{
    public string Reason { get; set; } = string.Empty;
}

public class JalroDexPushResult
{
    public bool Success { get; set; }
    public string RemoteOrderNo { get; set; } = string.Empty;
    /// <summary>
    /// Alias with no storage of its own: both names read and write RemoteOrderNo, so setting
    /// OrderNo to "A1" makes RemoteOrderNo "A1" too.
    /// </summary>
    public string OrderNo
    {
        get => RemoteOrderNo;
        set => RemoteOrderNo = value;
    }
    /// <summary>
    /// Each nullable reference below is left null unless that particular push fills it.
    /// </summary>
    public string? TfnOrderNo { get; set; }
    public string? VirtualCardNumber { get; set; }
    public string? FuelU2OrderId { get; set; }
    public string? FuelU2Otp { get; set; }
    public string? FmsOrderNo { get; set; }
    public string? TfflOrderId { get; set; }
    public string? TfflOrderNo { get; set; }
    public string? MelnezoOrderNo { get; set; }
    public string? MelnezoPin { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class JalroDexVehicleRegistrationDto
{
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string SubCode { get; set; } = string.Empty;
    public string? Make { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// Plain ints, so an unset group reads as 0 rather than missing.
    /// </summary>
    public int CostGroup { get; set; }
    public int VehGroup { get; set; }
}

public class JalroDexRemoteDepotDto
{
    public int DepotCode { get; set; }
    public string DepotName { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal PricePerLitre { get; set; }
    public decimal StdPrice { get; set; }
    public decimal CostPrice { get; set; }
    public string DepotTel { get; set; } = string.Empty;
    public string DepotEmail { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a depot record reports diesel unless a sender sets it false.
    /// </summary>
    public bool HasDiesel { get; set; } = true;
}

public class JalroDexInvoicePostbackDto
{
    public bool Success { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public string InvoiceRef { get; set; } = string.Empty;
    public decimal DispensedLitres { get; set; }
    public decimal InvoiceAmount { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Kept as text, so any date format is passed through unparsed.
    /// </summary>
    public string DispenseDate { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public class DuplicateSupplierInvoiceResult
{
    public bool IsDuplicate { get; set; }
    public string SupplierCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string InvoiceNo { get; set; } = string.Empty;
    public DateTime? ExistingDate { get; set; }
    public decimal? ExistingAmount { get; set; }
    public string? ExistingReference { get; set; }
    public string SourceTable { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Read-only alias of ErrorMessage; assigning ErrorMessage changes Message, and Message cannot
    /// be set on its own.
    /// </summary>
    public string Message => ErrorMessage;
}

/// <summary>
/// Derives from InvalidOperationException, so a handler catching that base type also catches
/// duplicates unless a more specific catch comes first.
/// </summary>
public class DuplicateSupplierInvoiceException : InvalidOperationException
{
    public DuplicateSupplierInvoiceResult Result { get; }

    public DuplicateSupplierInvoiceException(
        string message,
        DuplicateSupplierInvoiceResult result)
        : base(message)
    {
        // Get-only, so the result attached at construction stays the one callers read.
        Result = result;
    }
}

public class TungstenResponse
{
    /// <summary>
    /// Status is a success flag while StatusCode is a separate number; each can be read without the
    /// other.
    /// </summary>
    public bool Status { get; set; }
    public int StatusCode { get; set; }
    public string? CardlessCode { get; set; }
    public string? OrderNumber { get; set; }
    public string Msg { get; set; } = string.Empty;
}

public class TungstenDepotDto
{
    public int DepotId { get; set; }
    public string DepotName { get; set; } = string.Empty;
}

public class WashbayIntercompanyOrderPushResult
{
    public bool Success { get; set; }
    public int LocalOrderNo { get; set; }
    /// <summary>
    /// Nullable unlike LocalOrderNo, so a failed push can report a local order with no remote
    /// counterpart.
    /// </summary>
    public int? RemoteOrderNo { get; set; }
    public string? RemotePastelRef { get; set; }
    public string? Message { get; set; }
    public string? TargetDatabase { get; set; }
}

public class WashbayInvoicingOperationResult
{
    public bool Success { get; set; }

    public int OrderNo { get; set; }

    /// <summary>
    /// Starts as an empty list, so callers can add numbers or take a count without a null check
    /// unless someone assigns null.
    /// </summary>
    public List<string> GeneratedInvoiceNumbers { get; set; }
        = new List<string>();

    public string? CInvNo { get; set; }

    public string? SInvNo { get; set; }

    /// <summary>
    /// Non-nullable amounts read 0 when no matching invoice number has been set.
    /// </summary>
    public decimal CInvIncl { get; set; }

    public decimal SInvIncl { get; set; }

    public string? Message { get; set; }

    /// <summary>
    /// Plain counter with no link to GeneratedInvoiceNumbers; whatever fills the result must keep
    /// the two consistent.
    /// </summary>
    public int ProcessedCount { get; set; }
}
