/*
 * Holds three flat, behaviour-free row shapes whose public settable properties let a mapper or
 * serializer fill them field by field. The classes share no state and call nothing, so the order
 * in which they are used does not matter. Almost every field is nullable, so a missing source
 * value stays null rather than becoming zero or an empty string.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>Diesel transactions tab — Depot + MasterAccount</summary>
    public class DieselTransRawRow
    {
        /// <summary>
        /// OrderNo and DepotCode are plain ints, so a row built without them holds 0 instead of
        /// null, and a missing value cannot be told apart from a real zero.
        /// </summary>
        public int OrderNo { get; set; }
        public DateTime? OrderDate { get; set; }
        public int DepotCode { get; set; }
        public string? DepotName { get; set; }
        public string? MasterAccountCode { get; set; }
        public string? MasterAccountName { get; set; }
        public string? RegNo { get; set; }
        public string? FleetNo { get; set; }
        public string? SubCode { get; set; }
        public string? SubName { get; set; }
        public int? DieselPriceType { get; set; }
        public decimal? DieselCustomPrice { get; set; }
        public int? FuelType { get; set; }
        public decimal? Liters { get; set; }
        /// <summary>
        /// Invoiced and SInvoiced are strings, not booleans, so whatever flag text the source gives
        /// is passed through unchanged.
        /// </summary>
        public string? Invoiced { get; set; }
        public string? SInvoiced { get; set; }
        public decimal? SupplierCostRate { get; set; }
        public decimal? SupplierCostAmount { get; set; }
        public decimal? SubSellingRate { get; set; }
        public decimal? SubRevenueAmount { get; set; }
        public decimal? LoadedCostPrice { get; set; }
        public decimal? LoadedStdPrice { get; set; }
    }

    /// <summary>Own Fleet tab</summary>
    public class OwnFleetRawRow
    {
        public int OrderNo { get; set; }
        public DateTime? OrderDate { get; set; }
        /// <summary>
        /// The time of day sits in its own TimeSpan beside OrderDate, and nothing in these classes
        /// joins the two.
        /// </summary>
        public TimeSpan? OrderTime { get; set; }

        public string? RegNo { get; set; }
        public string? FleetNo { get; set; }

        public string? DriverNumber { get; set; }
        public string? DriverName { get; set; }

        /// <summary>
        /// The odometer is a nullable whole number, so a fractional reading cannot be stored here.
        /// </summary>
        public int? OdometerReading { get; set; }

        public decimal? Liters { get; set; }
        public string? SInvoiced { get; set; }

        public string? SupplierInvoiceNo { get; set; }

        public string? PastelRef { get; set; }

        /// <summary>
        /// Rates and amounts use decimal, which keeps base-ten money values exact where double
        /// would round them.
        /// </summary>
        public decimal? SupplierCostRate { get; set; }
        public decimal? SupplierCostAmount { get; set; }

        public decimal? LoadedCostPrice { get; set; }
    }

    /// <summary>Subcontractor Fleet tab</summary>
    public class SubsFleetRawRow
    {
        public int OrderNo { get; set; }
        public DateTime? OrderDate { get; set; }
        public TimeSpan? OrderTime { get; set; }

        public string? RegNo { get; set; }
        public string? FleetNo { get; set; }

        public string? SubCode { get; set; }
        public string? SubName { get; set; }

        public int? DieselPriceType { get; set; }
        public decimal? DieselCustomPrice { get; set; }

        public string? DriverNumber { get; set; }
        public string? DriverName { get; set; }

        public int? OdometerReading { get; set; }

        public decimal? Liters { get; set; }
        public string? SInvoiced { get; set; }

        public string? Invoiced { get; set; }

        public string? SupplierInvoiceNo { get; set; }

        public string? PastelRef { get; set; }

        public decimal? SupplierCostRate { get; set; }
        public decimal? SupplierCostAmount { get; set; }

        public decimal? SubSellingRate { get; set; }
        public decimal? SubRevenueAmount { get; set; }

        /// <summary>
        /// Each loaded price is a separate nullable field, so any subset of them can be present on
        /// one row.
        /// </summary>
        public decimal? LoadedCostPrice { get; set; }

        public decimal? LoadedStdPrice { get; set; }
        public decimal? LoadedDedSubPrice { get; set; }
        public decimal? LoadedSpecialPrice { get; set; }
    }
}
