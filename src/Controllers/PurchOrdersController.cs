/*
 * Declares plain data-holder classes with public get/set properties and no behaviour: rows that
 * pair a job card number with an order number and status, job card header and detail rows,
 * purchase order header and detail rows, a job card summary with four integer count fields, and
 * three request bodies. Nothing here validates or computes a value, so each field holds whatever
 * its setter last received. String, date and nullable int fields stay null unless set, while plain
 * int and decimal fields start at zero, so a zero total or count looks the same as an unset one.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Helper class for PO query results
/// </summary>
public class PoLinkRow
{
    /// <summary>
    /// Both numbers are non-nullable ints, so a row with neither value filled in reads as 0 rather
    /// than null.
    /// </summary>
    public int JobCardNo { get; set; }
    public int OrderNo { get; set; }
    public string? ApprovedStatus { get; set; }
}

/// <summary>
/// Helper class for Job Card header query results
/// </summary>
public class JobCardHeaderDto
{
    public int JobCardNo { get; set; }
    public DateTime? JobCardDate { get; set; }
    public DateTime? JobCardEndDate { get; set; }
    public string? FleetNo { get; set; }
    public string? TruckRegNo { get; set; }
    public string? Completed { get; set; }
    public DateTime? CompletedDate { get; set; }
    public string? CompletedUser { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostVat { get; set; }
    public decimal TotalCostIncl { get; set; }
    public decimal TotalManCost { get; set; }
    public decimal TotalMaterialCost { get; set; }
    /// <summary>
    /// Unlike the plain int fields, this is nullable, so null means no header order number was set
    /// and is distinct from 0.
    /// </summary>
    public int? HeaderOrderNo { get; set; }
    public string? ReferenceNo { get; set; }
}

/// <summary>
/// Helper class for Job Card detail query results
/// </summary>
public class JobCardDetailDto
{
    public int AutoNo { get; set; }
    public int JobCardNo { get; set; }
    /// <summary>
    /// Being nullable, a detail line can carry no order number at all, which keeps it apart from an
    /// order number of 0.
    /// </summary>
    public int? DetlOrderNo { get; set; }
    public string? StockDescription { get; set; }
    public decimal StockQty { get; set; }
    public decimal StockUnitPrice { get; set; }
    public decimal TotalExcl { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalIncl { get; set; }
    public string? Reason { get; set; }
    public string? GlCode { get; set; }
    public string? SupplierOrderNo { get; set; }
}

/// <summary>
/// Helper class for Purchase Order query results
/// </summary>
public class PurchOrderDto
{
    public int OrderNo { get; set; }
    public int? ReqNo { get; set; }
    public string? AccountCode { get; set; }
    public string? SupplierName { get; set; }
    public DateTime? OrderDate { get; set; }
    public DateTime? CaptureDate { get; set; }
    public string? CaptureUser { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostVat { get; set; }
    public decimal TotalCostIncl { get; set; }
    public string? Remarks { get; set; }
    public string? DocketNo { get; set; }
    public string? RefNo { get; set; }
    public string? Approved { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public string? RejectReason { get; set; }
    public string? Completed { get; set; }
}

/// <summary>
/// Helper class for Purchase Order Detail query results
/// </summary>
public class PurchOrderDetailDto
{
    public int AutoNo { get; set; }
    public int OrderNo { get; set; }
    public string? StockCode { get; set; }
    public string? StockDescription { get; set; }
    public decimal StockQty { get; set; }
    public decimal StockUnitPrice { get; set; }
    public decimal TotalExcl { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalIncl { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// DTO for Job Card summary with PO statistics
/// </summary>
public class JobCardSummaryDto
{
    public int JobCardNo { get; set; }
    public DateTime? JobCardDate { get; set; }
    public DateTime? JobCardEndDate { get; set; }
    public string? FleetNo { get; set; }
    public string? TruckRegNo { get; set; }
    public string? Completed { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostVat { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int? HeaderOrderNo { get; set; }
    /// <summary>
    /// The four counts are separate fields, and nothing in this class ties the pending, approved
    /// and rejected counts to the total.
    /// </summary>
    public int TotalPoCount { get; set; }
    public int PendingPoCount { get; set; }
    public int ApprovedPoCount { get; set; }
    public int RejectedPoCount { get; set; }
}

/// <summary>
/// Request for approving a single PO
/// </summary>
public class ApprovalActionRequest
{
    public string? ApprovedBy { get; set; }
}

/// <summary>
/// Request for rejecting a single PO
/// </summary>
public class RejectionActionRequest
{
    /// <summary>
    /// Both fields are nullable and nothing here requires a reason to accompany a rejection.
    /// </summary>
    public string? RejectedBy { get; set; }
    public string? RejectReason { get; set; }
}

/// <summary>
/// Request for batch approval/rejection
/// </summary>
public class BatchApprovalRequest
{
    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated or added to without a null
    /// check; duplicate numbers are not filtered out.
    /// </summary>
    public List<int> OrderNos { get; set; } = new List<int>();
    public string? ActionBy { get; set; }
    /// <summary>
    /// Holds "Approve" unless set, and any other string is accepted because this class places no
    /// limit on its value.
    /// </summary>
    public string Action { get; set; } = "Approve";
    public string? RejectReason { get; set; }
}
