/*
 * Request filter and result DTOs for an operations report, nested in the controller. The filter
 * carries optional period, operation, fleet, vehicle, customer and search criteria, plus paging.
 * The vehicle, operation and customer-group DTOs hold revenue and kilometre totals and work out
 * cost per km and km variance each time they are read. The trip DTO carries one load record.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class BriterexOpsReportController : ControllerBase
{
    /// <summary>
    /// Every criterion is nullable, so callers may omit any of them; only FleetScope, KiloMode,
    /// Page and PageSize start with non-null defaults ("all", "captured", 1 and 50).
    /// </summary>
    public class OpsReportFilterRequest
    {
        public int? Year { get; set; }
        public int? Month { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string? Operation { get; set; }
        public string? FleetScope { get; set; } = "all";
        public string? KiloMode { get; set; } = "captured";
        public string? Vehicle { get; set; }
        public string? Customer { get; set; }
        public string? Search { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }

    public class VehicleOpsRowDto
    {
        public string Vehicle { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        /// <summary>
        /// Rows with no category assigned report "OTHER" rather than an empty string.
        /// </summary>
        public string Category { get; set; } = "OTHER";
        public decimal Revenue { get; set; }
        public decimal ActualKm { get; set; }
        /// <summary>
        /// Revenue per actual km is rounded to two places with Math.Round's default to-even rule,
        /// so 12345 over 1000 km gives 12.345, which becomes 12.34. Zero or negative km yields 0
        /// instead of dividing by zero.
        /// </summary>
        public decimal ActualCpk => ActualKm > 0 ? Math.Round(Revenue / ActualKm, 2) : 0;
        public decimal ControlKm { get; set; }
        public decimal ControlCpk => ControlKm > 0 ? Math.Round(Revenue / ControlKm, 2) : 0;
        /// <summary>
        /// This is positive when more km were driven than the control figure, e.g. 1050 - 1000 =
        /// 50, and it is derived on every read rather than stored.
        /// </summary>
        public decimal VarianceKm => ActualKm - ControlKm;
        public decimal TollFees { get; set; }
        public decimal TotalTons { get; set; }
        public int LoadCount { get; set; }
    }

    public class OperationSummaryDto
    {
        public string Category { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public decimal Revenue { get; set; }
        public decimal ActualKm { get; set; }
        public decimal ActualCpk => ActualKm > 0 ? Math.Round(Revenue / ActualKm, 2) : 0;
        public decimal ControlKm { get; set; }
        public decimal ControlCpk => ControlKm > 0 ? Math.Round(Revenue / ControlKm, 2) : 0;
        /// <summary>
        /// Nothing in this class derives RevenueShare; it stays 0 unless assigned.
        /// </summary>
        public decimal RevenueShare { get; set; }
        public decimal TotalTons { get; set; }
        public int LoadCount { get; set; }
    }

    public class CustomerSplitDto
    {
        public string CustomerGroup { get; set; } = string.Empty;
        public decimal Revenue { get; set; }
        public decimal ActualKm { get; set; }
        public decimal ActualCpk => ActualKm > 0 ? Math.Round(Revenue / ActualKm, 2) : 0;
        public decimal ControlKm { get; set; }
        public decimal ControlCpk => ControlKm > 0 ? Math.Round(Revenue / ControlKm, 2) : 0;
        public decimal RevenueShare { get; set; }
    }

    public class TripItemDto
    {
        public int LoadconNo { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string TrailerA { get; set; } = string.Empty;
        public string TrailerB { get; set; } = string.Empty;
        public DateTime? LoadedDate { get; set; }
        /// <summary>
        /// A trip with no status assigned reads as "WORKING".
        /// </summary>
        public string Status { get; set; } = "WORKING";
        public string Operation { get; set; } = string.Empty;
        public string Category { get; set; } = "OTHER";
        public string DebCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Driver { get; set; } = string.Empty;
        public string Driver2 { get; set; } = string.Empty;
        public string OrderNo { get; set; } = string.Empty;
        public string DelNoteNo { get; set; } = string.Empty;
        public string CollectionPoint { get; set; } = string.Empty;
        public string DeliveryPoint { get; set; } = string.Empty;
        public string Commodity { get; set; } = string.Empty;
        public decimal StartKm { get; set; }
        public decimal EndKm { get; set; }
        /// <summary>
        /// ActualKm is set on its own; nothing in this class derives it from StartKm and EndKm.
        /// </summary>
        public decimal ActualKm { get; set; }
        public decimal ControlKm { get; set; }
        public decimal VarianceKm => ActualKm - ControlKm;
        public decimal ActualTons { get; set; }
        public decimal RatePerTon { get; set; }
        public decimal Revenue { get; set; }
        public decimal TollFees { get; set; }
    }
}
