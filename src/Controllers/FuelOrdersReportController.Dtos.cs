/*
 * Holds the plain data shapes that the fuel-orders report returns, nested inside the partial
 * controller: a summary per depot, one set of overall KPIs, and one detail row per order. None of
 * the classes compute anything. Totals, profit, margin and the averages are carried exactly as
 * they are assigned, so whatever fills them decides how those figures relate to one another.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelOrdersReportController : ControllerBase
{
    /// <summary>
    /// One summary row per depot. Setting TotalCost and TotalRevenue does not update GrossProfit,
    /// MarginPercent, AvgCostPerLiter or AvgPricePerLiter, so each must be assigned on its own.
    /// </summary>
    public class FuelOrderDepotSummaryDto
    {
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal MarginPercent { get; set; }
        public decimal AvgCostPerLiter { get; set; }
        public decimal AvgPricePerLiter { get; set; }
    }

    /// <summary>
    /// Report-wide totals. Like the depot rows, no field here is derived from another, so an unset
    /// margin or average stays at zero.
    /// </summary>
    public class FuelOrdersKpisDto
    {
        public int TotalOrders { get; set; }
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal MarginPercent { get; set; }
        public int ActiveDepotsCount { get; set; }
        public decimal AvgLitersPerOrder { get; set; }
    }

    /// <summary>
    /// One order line. Most strings start as empty, so an unset value comes out as "" rather than
    /// null.
    /// </summary>
    public class FuelOrderDetailDto
    {
        public int OrderNo { get; set; }
        public string DocketNo { get; set; } = string.Empty;
        /// <summary>
        /// Date and time are kept as separate nullable values, and both are null when the source
        /// has none.
        /// </summary>
        public DateTime? OrderDate { get; set; }
        public TimeSpan? OrderTime { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DriverNumber { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public int EndOdo { get; set; }
        public decimal OrderLiters { get; set; }
        public string Invoiced { get; set; } = string.Empty;
        /// <summary>
        /// Yes/no style strings default to "N", and InvoiceNumber defaults to "0", so an order with
        /// nothing assigned reads as not invoiced and not linked.
        /// </summary>
        public string SInvoiced { get; set; } = "N";
        public string InvoiceNumber { get; set; } = "0";
        public int FuelFullType { get; set; }
        public bool IsFullFill { get; set; }
        public string IsCanceled { get; set; } = string.Empty;
        public string CancelBy { get; set; } = string.Empty;
        public DateTime? CancelDate { get; set; }
        public TimeSpan? CancelTime { get; set; }
        public decimal CostPrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal GrossProfit { get; set; }
        public int DepotCode { get; set; }
        /// <summary>
        /// These strings have no initializer and stay null unless assigned. This differs from the
        /// neighbouring fields, which default to "".
        /// </summary>
        public string TfnOrderNo { get; set; }
        public string TfnSupplierCode { get; set; } = string.Empty;
        public string TfnPushed { get; set; }
        public string TfnErrorMsg { get; set; }
        public string FuelU2Pushed { get; set; }
        public string FuelU2ErrorMsg { get; set; }
        public string StOnlineLink { get; set; } = "N";
        public string TfnOnlineLink { get; set; } = "N";
        public string FuelU2Link { get; set; } = "N";
        public string TfflOnlineLink { get; set; } = "N";
        public string OnlineOrderNo { get; set; }
        public string CreInvNo { get; set; }
        public string PastelRef { get; set; }
        public int StSubOrderNo { get; set; }
        /// <summary>
        /// Any order whose asset type is never set reports as "TRUCK".
        /// </summary>
        public string AssetType { get; set; } = "TRUCK";
        public string TfnVirtualCardNumber { get; set; }
        public bool IsTfnOrder { get; set; }
        public bool IsFuelU2Order { get; set; }
        public bool IsTfflOrder { get; set; }
        public int TfnDepotCode { get; set; }
        public decimal BurnRateLh { get; set; }
    }
}
