/*
 * Declares the data-transfer shapes for lookups, per-vehicle revenue and diesel totals, and
 * per-load and per-order detail rows, and exposes an HTTP controller that hands four depot and
 * order operations to an injected service. The DTOs carry data only, apart from a few read-only
 * properties that derive flags, averages and percentages from stored values. Each controller
 * action makes one awaited service call and turns its result into an HTTP response. The actions
 * that return a result with a Status flag map true to 200 and false to 400, and send the same
 * result object as the body either way.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// A code and description pair; both default to empty strings, so a row with missing text still
    /// serialises as "" rather than null.
    /// </summary>
    public class RevLookupItemDto
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public class RevVehicleLookupDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string CrNumber { get; set; } = string.Empty;
    }

    public class RevDriverLookupDto
    {
        public string DriverNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string DriverType { get; set; } = string.Empty;
    }

    public class TruckMetaDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string CrNumber { get; set; } = string.Empty;
        public string VehGroup { get; set; } = string.Empty;
        public string VehicleType { get; set; } = string.Empty;
        public string Site { get; set; } = string.Empty;
        public string DriverType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-vehicle load totals. CapturedKm and CalculatedKm are kept side by side so a caller can
    /// choose either distance source, and Turnover is decimal while distances and tons are double.
    /// </summary>
    public class LoadAggregationDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public decimal Turnover { get; set; }
        public double CapturedKm { get; set; }
        public double CalculatedKm { get; set; }
        public int LoadCount { get; set; }
        public double TotalTons { get; set; }
        public double TotalGrossTons { get; set; }
    }

    /// <summary>
    /// One load's odometer pair and kilometre total, identified by LoadConNo and RegNo, with the
    /// load date for ordering or filtering.
    /// </summary>
    public class RawLoadKiloDto
    {
        public int LoadConNo { get; set; }
        public DateTime LoadedDate { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public int StartOdo { get; set; }
        public int EndOdo { get; set; }
        public double TotalKilo { get; set; }
    }

    /// <summary>
    /// Per-vehicle diesel totals. PriorOdo, MinOdo and MaxOdo are nullable, so a vehicle with no
    /// odometer reading can be told apart from a reading of zero.
    /// </summary>
    public class DieselAggregationDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public double DieselCost { get; set; }
        public double DieselLiters { get; set; }
        public int? PriorOdo { get; set; }
        public int? MinOdo { get; set; }
        public int? MaxOdo { get; set; }
        public int OrderCount { get; set; }
    }

    /// <summary>
    /// One vehicle's combined revenue and diesel figures. Money is decimal while distances, liters
    /// and ratios are double, so any arithmetic across the two needs an explicit conversion.
    /// </summary>
    public class RevenueVsFuelRowDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public int LoadCount { get; set; }
        public decimal Turnover { get; set; }
        public double TotalTons { get; set; }
        public double TotalGrossTons { get; set; }
        public double TurnoverKm { get; set; }
        public double LoadedKm { get; set; }
        public double EmptyKm { get; set; }
        public decimal Cpk { get; set; }
        public decimal ActualCpk { get; set; }
        public decimal DieselCost { get; set; }
        public double DieselKm { get; set; }
        public double Liters { get; set; }
        public double FuelConsumption { get; set; }
        public decimal DieselCpk { get; set; }
        public decimal Surplus { get; set; }
        public double DieselPerc { get; set; }
        public bool IsOwnFleet { get; set; }
    }

    /// <summary>
    /// Fleet-wide totals for one report run, holding the date range and the KiloMode text that the
    /// row figures were built with.
    /// </summary>
    public class RevenueVsFuelSummaryDto
    {
        public int TotalVehicles { get; set; }
        public decimal TotalTurnover { get; set; }
        public double TotalTurnoverKm { get; set; }
        public double TotalLoadedKm { get; set; }
        public double TotalEmptyKm { get; set; }
        public decimal OverallCpk { get; set; }
        public decimal OverallActualCpk { get; set; }
        public decimal TotalDieselCost { get; set; }
        public double TotalDieselKm { get; set; }
        public double TotalLiters { get; set; }
        public double OverallFuelConsumption { get; set; }
        public decimal OverallDieselCpk { get; set; }
        public decimal TotalSurplus { get; set; }
        public double OverallDieselPerc { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string KiloMode { get; set; } = string.Empty;
    }

    public class VehicleLoadDetailDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public int LoadConNo { get; set; }
        public DateTime? LoadedDate { get; set; }
        public DateTime? OffloadedDate { get; set; }
        public string DebCode { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = string.Empty;
        public string DriverNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string Origin { get; set; } = string.Empty;
        public string Destination { get; set; } = string.Empty;
        public decimal Tonnage { get; set; }
        public decimal GrossTonnage { get; set; }
        public decimal Rate { get; set; }
        public decimal Turnover { get; set; }
        public int StartOdo { get; set; }
        public int EndOdo { get; set; }
        public double CapturedKm { get; set; }
        public double CalculatedKm { get; set; }
        public double LoadedKm { get; set; }
        public double EmptyKm { get; set; }
        public string Invoiced { get; set; } = string.Empty;
        public string InvoiceNo { get; set; } = string.Empty;
        public decimal Cpk { get; set; }
        public decimal ActualCpk { get; set; }

        /// <summary>
        /// Yields "*" when Invoiced, trimmed and upper-cased, equals "Y", or when InvoiceNo has any
        /// non-blank text; for example Invoiced " y " gives "*", and Invoiced "N" with a non-blank
        /// InvoiceNo also gives "*". Invoiced must not be null when this is read, because Trim is
        /// called on it.
        /// </summary>
        public string Inv => (Invoiced.Trim().ToUpperInvariant() == "Y" || !string.IsNullOrWhiteSpace(InvoiceNo)) ? "*" : "";
        /// <summary>
        /// Read-only alias of Cpk with no storage of its own, so it always matches Cpk.
        /// </summary>
        public decimal CpkInv => Cpk;
    }

    public class VehicleFuelDetailDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public int OrderNo { get; set; }
        public DateTime? OrderDate { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string DriverNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public int StartOdo { get; set; }
        public int EndOdo { get; set; }
        public int OdometerReading { get; set; }
        public int Distance { get; set; }
        public double Liters { get; set; }
        public double FuelConsumption { get; set; }
        public decimal CostPrice { get; set; }
        public decimal TotalAmount { get; set; }
        public int FuelFullType { get; set; }
        /// <summary>
        /// Defaults to true, so an order counts as a full fill unless the value is set to false;
        /// FuelFullType is stored separately as a plain integer.
        /// </summary>
        public bool IsFullFill { get; set; } = true;
        public string InvoicedStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// Raw per-load row that carries both DriverName and DriverFullName, plus route timing held as
    /// text in RouteTimes.
    /// </summary>
    public class DetailLoadRowRawDto
    {
        public int LoadConNo { get; set; }
        public DateTime LoadedDate { get; set; }
        public DateTime? OffloadedDate { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DriverNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string DriverFullName { get; set; } = string.Empty;
        public decimal Tons { get; set; }
        public decimal GrossTons { get; set; }
        public decimal Rate { get; set; }
        public decimal Turnover { get; set; }
        public int StartOdo { get; set; }
        public int EndOdo { get; set; }
        public double TotalKilo { get; set; }
        public string RouteTimes { get; set; } = string.Empty;
        public string Route { get; set; } = string.Empty;
        public string Invoiced { get; set; } = string.Empty;
        public string InvoiceNo { get; set; } = string.Empty;
    }

    /// <summary>
    /// One load line inside a vehicle group. TimeEmpty and TimeLoaded are text that defaults to
    /// "00:00" when no time is set.
    /// </summary>
    public class DetailLoadItemDto
    {
        public int LoadConNo { get; set; }
        public DateTime LoadDate { get; set; }
        public string EmpCode { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public decimal Tons { get; set; }
        public decimal GrossTons { get; set; }
        public decimal Rate { get; set; }
        public decimal Turnover { get; set; }
        public int StartKm { get; set; }
        public int EndKm { get; set; }
        public double TotalKm { get; set; }
        public double LoadedKm { get; set; }
        public double EmptyKm { get; set; }
        public string Route { get; set; } = string.Empty;
        public string TimeEmpty { get; set; } = "00:00";
        public string TimeLoaded { get; set; } = "00:00";
        public decimal Cpk { get; set; }
        public string Inv { get; set; } = string.Empty;
        /// <summary>
        /// Mirrors Cpk, as on the other detail types, so both values serialise together.
        /// </summary>
        public decimal CpkInv => Cpk;
    }

    public class DetailLoadsVehicleGroupDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public int LoadCount { get; set; }
        public decimal TotalTons { get; set; }
        public decimal TotalGrossTons { get; set; }
        /// <summary>
        /// Average gross tons per load, rounded to three decimals. A LoadCount of zero returns 0
        /// instead of dividing by zero; for example TotalGrossTons 100 over 3 loads gives 33.333.
        /// decimal.Round with no mode rounds halves to even.
        /// </summary>
        public decimal AvgGrossTons =>
            LoadCount > 0 ? decimal.Round(TotalGrossTons / LoadCount, 3) : 0m;
        public decimal Turnover { get; set; }
        public double TotalKm { get; set; }
        public double LoadedKm { get; set; }
        public double EmptyKm { get; set; }
        /// <summary>
        /// Empty distance as a percentage of TotalKm, rounded to two places. A TotalKm of zero or
        /// less returns 0; for example EmptyKm 150 of TotalKm 400 gives 37.5.
        /// </summary>
        public double EmptyPerc =>
            TotalKm > 0 ? Math.Round((EmptyKm / TotalKm) * 100d, 2) : 0d;
        public decimal Cpk { get; set; }
        public decimal ActualCpk { get; set; }
        public decimal CpkInv => Cpk;
        /// <summary>
        /// Starts as an empty list, so a group with no loads serialises as [] unless the list is
        /// replaced with null.
        /// </summary>
        public List<DetailLoadItemDto> Loads { get; set; } = new();
    }

    public class DetailFuelRowRawDto
    {
        public int OrderNo { get; set; }
        public DateTime OrderDate { get; set; }
        /// <summary>
        /// Time of day is held apart from OrderDate and is nullable, so an order can have a date
        /// and no time.
        /// </summary>
        public TimeSpan? OrderTime { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DepotName { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string DriverNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public int OdometerReading { get; set; }
        public double Liters { get; set; }
        public decimal CostPrice { get; set; }
        public decimal TotalAmount { get; set; }
        public int FuelFullType { get; set; }
        public string InvoicedStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// One diesel order line. TotalKm is a whole number while KmL is a double ratio, and IsFullFill
    /// again defaults to true.
    /// </summary>
    public class DetailDieselItemDto
    {
        public int OrderNo { get; set; }
        public DateTime OrderDate { get; set; }
        public string EmpCode { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public string Depot { get; set; } = string.Empty;
        public string Supplier { get; set; } = string.Empty;
        public double Liters { get; set; }
        public decimal Rate { get; set; }
        public decimal DieselCost { get; set; }
        public int StartKm { get; set; }
        public int EndKm { get; set; }
        public int TotalKm { get; set; }
        public double KmL { get; set; }
        public int FuelFullType { get; set; }
        public bool IsFullFill { get; set; } = true;
    }

    /// <summary>
    /// Per-vehicle diesel group holding totals and the orders behind them; Orders starts empty
    /// rather than null.
    /// </summary>
    public class DetailDieselVehicleGroupDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public double TotalLiters { get; set; }
        public decimal TotalDieselCost { get; set; }
        public double TotalKm { get; set; }
        public decimal CostPerKm { get; set; }
        public double FuelConsumption { get; set; }
        public List<DetailDieselItemDto> Orders { get; set; } = new();
    }

    /// <summary>
    /// The [controller] token removes the "Controller" suffix, so the routes are under api/Rps.
    /// ApiController makes model-binding failures return 400 before an action runs.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class RpsController : ControllerBase
    {
        /// <summary>
        /// The one dependency; every action goes through it and the controller keeps no state of
        /// its own.
        /// </summary>
        private readonly Services.IRpsService _rpsService;

        /// <summary>
        /// The service comes from dependency injection, so it must be registered for IRpsService or
        /// the controller cannot be built.
        /// </summary>
        public RpsController(Services.IRpsService rpsService)
        {
            _rpsService = rpsService;
        }

        /// <summary>
        /// Hands the depot sync to the service. A false Status still sends the full result object,
        /// with a 400 code, so a caller can read what failed.
        /// </summary>
        [HttpPost("sync-depots")]
        public async Task<IActionResult> SyncDepots()
        {
            var result = await _rpsService.SyncDepotsAsync();
            if (result.Status)
                return Ok(result);
            return BadRequest(result);
        }

        /// <summary>
        /// Always answers 200 with whatever the service returns; no Status check is made here, so
        /// only a thrown exception changes the response.
        /// </summary>
        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots()
        {
            var depots = await _rpsService.GetDepotsAsync();
            return Ok(depots);
        }

        /// <summary>
        /// orderNo is bound from the path as an int, so a non-numeric segment fails binding and
        /// gets a 400 from ApiController before the service is called.
        /// </summary>
        [HttpPost("push-order/{orderNo}")]
        public async Task<IActionResult> PushOrder(int orderNo)
        {
            var result = await _rpsService.CreateOrderAsync(orderNo);
            if (result.Status)
                return Ok(result);
            return BadRequest(result);
        }

        /// <summary>
        /// cancelUser comes from the query string and is "System" when left out, and it is passed
        /// to the service with the order number.
        /// </summary>
        [HttpPost("cancel-order/{orderNo}")]
        public async Task<IActionResult> CancelOrder(int orderNo, [FromQuery] string cancelUser = "System")
        {
            var result = await _rpsService.CancelOrderAsync(orderNo, cancelUser);
            if (result.Status)
                return Ok(result);
            return BadRequest(result);
        }
    }
}
