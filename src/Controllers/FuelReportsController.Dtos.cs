/*
 * Holds one static helper that picks a canonical vehicle registration from a registration and a
 * fleet-number candidate, plus the data shapes the fuel report endpoints exchange. The shapes
 * cover per-vehicle and per-driver consumption summaries and their report totals, a variant that
 * adds load and wash figures, fuel order log rows, and a partial update body for a fuel order.
 * Report responses pair summary totals with per-row lists and lookup lists. Collection and
 * nested-object members start as empty instances, so a response serializes with empty lists rather
 * than nulls when nothing is added.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelReportsController : ControllerBase
{
    /// <summary>
    /// Prefers the registration candidate when it is a known registration and differs
    /// case-insensitively from the fleet candidate; otherwise it maps the fleet candidate through
    /// fleetToRegMap, and failing that returns the trimmed registration candidate, which may be
    /// empty. For example, reg "ABC123" in regSet with fleet "T12" gives "ABC123". Reg "T12" with
    /// fleet "T12" and a map entry T12→ABC123 gives "ABC123". Both null gives "". Lookups use the
    /// comparers the set and dictionary were built with.
    /// </summary>
    private static string ResolveCanonicalRegistration(
        string? regCandidate,
        string? fleetCandidate,
        ref string reg,
        ref HashSet<string> regSet,
        ref Dictionary<string, string> fleetToRegMap)
    {
        // Null candidates become empty strings, so the length checks below treat null, empty and
        // whitespace-only input alike.
        var reg0 = (regCandidate ?? "").Trim();
        var fleet0 = (fleetCandidate ?? "").Trim();

        if (reg0.Length > 0 && regSet.Contains(reg0))
        {
            // A registration equal to the fleet number is not trusted even if it appears in
            // regSet; control falls through to the fleet mapping.
            if (!string.Equals(reg0, fleet0, StringComparison.OrdinalIgnoreCase))
                return reg0;
        }

        if (fleet0.Length > 0 && fleetToRegMap.TryGetValue(fleet0, out var mapped))
            return mapped;

        // Reached when neither rule matched, so an unknown registration is passed through
        // unchanged rather than dropped.
        return reg0;
    }
    /// <summary>
    /// Generic code and description pair used to fill the dropdown-style lookup lists in the report
    /// responses.
    /// </summary>
    public class LookupItemDto
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// One row per vehicle in the consumption report; odometer readings are nullable, while
    /// distance, litres and the derived rates are plain values.
    /// </summary>
    public class VehicleConsumptionSummaryDto
    {
        public string FleetNo { get; set; } = string.Empty;
        public string RegistrationNo { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public int? OperationGroupCode { get; set; }
        public string OperationGroupName { get; set; } = string.Empty;
        public int TotalOrders { get; set; }
        public int? StartOdo { get; set; }
        public int? EndOdo { get; set; }
        public int DistanceKm { get; set; }
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public decimal AveragePricePerLiter { get; set; }
        public decimal L100km { get; set; }
        public decimal KmL { get; set; }
        public decimal CostPerKm { get; set; }
    }

    /// <summary>
    /// Report-wide totals and averages that accompany the per-vehicle rows.
    /// </summary>
    public class VehicleConsumptionReportSummaryDto
    {
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public int TotalKilometers { get; set; }
        public decimal AverageL100km { get; set; }
        public decimal AverageKmL { get; set; }
        public decimal AverageCostPerKm { get; set; }
        public int TotalOrders { get; set; }
        public int ActiveVehiclesCount { get; set; }
    }

    /// <summary>
    /// The selected operations group is nullable, and the dates are carried as strings, so their
    /// format is set wherever the response is filled.
    /// </summary>
    public class VehicleConsumptionReportResponse
    {
        public int? OperationsGroup { get; set; }
        public string StartDate { get; set; } = string.Empty;
        public string EndDate { get; set; } = string.Empty;
        public VehicleConsumptionReportSummaryDto Summary { get; set; } = new VehicleConsumptionReportSummaryDto();
        public List<VehicleConsumptionSummaryDto> Vehicles { get; set; } = new List<VehicleConsumptionSummaryDto>();
        public List<LookupItemDto> OperationsGroups { get; set; } = new List<LookupItemDto>();
    }
	
	/// <summary>
	/// Inherits every per-vehicle consumption field and adds load and wash counts, their litres, a
	/// deduction total and nett figures.
	/// </summary>
	public class VehicleConsumptionLoadsWashesSummaryDto : VehicleConsumptionSummaryDto
    {
        public int TotalLoads { get; set; }
        public decimal LoadLiters { get; set; }
        public int TotalWashes { get; set; }
        public decimal WashLiters { get; set; }
        public decimal TotalDeductionLiters { get; set; }
        public decimal NettLiters { get; set; }
        public decimal NettL100km { get; set; }
        public decimal NettKmL { get; set; }
    }

    /// <summary>
    /// Extends the report totals with load and wash sums and nett averages, keeping every base
    /// total.
    /// </summary>
    public class VehicleConsumptionLoadsWashesReportSummaryDto : VehicleConsumptionReportSummaryDto
    {
        public int TotalLoads { get; set; }
        public decimal TotalLoadLiters { get; set; }
        public int TotalWashes { get; set; }
        public decimal TotalWashLiters { get; set; }
        public decimal TotalDeductionLiters { get; set; }
        public decimal TotalNettLiters { get; set; }
        public decimal AverageNettL100km { get; set; }
        public decimal AverageNettKmL { get; set; }
    }

    /// <summary>
    /// Same layout as the plain vehicle report response, but typed to the load and wash summary and
    /// rows.
    /// </summary>
    public class VehicleConsumptionLoadsWashesReportResponse
    {
        public int? OperationsGroup { get; set; }
        public string StartDate { get; set; } = string.Empty;
        public string EndDate { get; set; } = string.Empty;
        public VehicleConsumptionLoadsWashesReportSummaryDto Summary { get; set; } = new();
        public List<VehicleConsumptionLoadsWashesSummaryDto> Vehicles { get; set; } = new();
        public List<LookupItemDto> OperationsGroups { get; set; } = new();
    }

    /// <summary>
    /// One load attributed to a vehicle; AllowanceLiters defaults to 20 for each load unless the
    /// code filling it sets another value.
    /// </summary>
    public class VehicleLoadDetailDto
    {
        public int LoadConNo { get; set; }
        public string LoadDate { get; set; } = string.Empty;
        public string OffloadDate { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string CommodityName { get; set; } = string.Empty;
        public string RouteDescription { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public decimal Tonnage { get; set; }
        public decimal AllowanceLiters { get; set; } = 20m;
    }

    /// <summary>
    /// One wash record; Source and ReferenceNo are strings, and AllowanceLiters defaults to 5 for
    /// each wash unless set otherwise.
    /// </summary>
    public class VehicleWashDetailDto
    {
        public string Source { get; set; } = string.Empty;
        public string ReferenceNo { get; set; } = string.Empty;
        public string WashDate { get; set; } = string.Empty;
        public string ServiceDescription { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public decimal AllowanceLiters { get; set; } = 5m;
    }

    /// <summary>
    /// One fuel order row as shown in order logs; dates and times are preformatted strings, and the
    /// odometer values are non-nullable ints.
    /// </summary>
    public class FuelOrderLogDto
    {
        public int OrderNo { get; set; }
        public string DocketNo { get; set; } = string.Empty;
        public bool HasMissingDocket { get; set; }
        public int DepotCode { get; set; }
        public string OrderDate { get; set; } = string.Empty;
        public string OrderTime { get; set; } = string.Empty;
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DepotName { get; set; } = string.Empty;
        public int StartOdo { get; set; }
        public int EndOdo { get; set; }
        public int DistanceKm { get; set; }
        
        // DRIVER DETAILS RETURNED FOR DRIVER CONSUMPTION REPORT
        public string DriverNumber { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string DriverSurname { get; set; } = string.Empty;
        public string DriverFullName { get; set; } = string.Empty;
        
        public decimal Liters { get; set; }
        public decimal PricePerLiter { get; set; }
        public decimal Amount { get; set; }
        public decimal KmL { get; set; }
        public decimal L100km { get; set; }
        
        /// <summary>
        /// FuelFullType is kept as an int alongside the IsFullFill flag; how the two relate is set
        /// wherever the row is filled.
        /// </summary>
        public int FuelFullType { get; set; }
        public bool IsFullFill { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public bool IsInvoiced { get; set; }
        public bool IsSInvoiced { get; set; }
        public bool IsCompleted { get; set; }
    }

    /// <summary>
    /// A driver's totals on one vehicle, with that truck's average rates next to them so a row can
    /// be flagged as worse than the truck and given a percentage variance.
    /// </summary>
    public class DriverVehicleStintDto
    {
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public int DistanceKm { get; set; }
        public int OrdersCount { get; set; }
        public decimal L100km { get; set; }
        public decimal KmL { get; set; }
        public decimal TruckAvgL100km { get; set; }
        public decimal TruckAvgKmL { get; set; }
        public bool IsWorseThanTruckAvg { get; set; }
        public decimal VariancePerc { get; set; }
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-driver report row; VehiclesDriven holds the stints, and VehiclesCount,
    /// OutlierVehiclesCount and OutlierVehicles are separate members that are not derived from them
    /// here.
    /// </summary>
    public class DriverConsumptionSummaryDto
    {
        public string DriverNo { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string DriverNames { get; set; } = string.Empty;
        public string DriverSurname { get; set; } = string.Empty;
        public int? EmployeeTypeCode { get; set; }
        public string EmployeeTypeName { get; set; } = string.Empty;
        public string CellNumber { get; set; } = string.Empty;
        public string LicenseNo { get; set; } = string.Empty;
        public List<DriverVehicleStintDto> VehiclesDriven { get; set; } = new List<DriverVehicleStintDto>();
        public int VehiclesCount { get; set; }
        public int TotalOrders { get; set; }
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public int TotalDistanceKm { get; set; }
        public decimal AveragePricePerLiter { get; set; }
        public decimal L100km { get; set; }
        public decimal KmL { get; set; }
        public decimal CostPerKm { get; set; }
        public bool HasConsumptionOutlier { get; set; }
        public int OutlierVehiclesCount { get; set; }
        public List<string> OutlierVehicles { get; set; } = new List<string>();
    }

    /// <summary>
    /// Every member is nullable, so an update request body may leave out any of them.
    /// </summary>
    public class UpdateFuelOrderDetailDto
    {
        public int? EndOdo { get; set; }
        public int? FuelFullType { get; set; }
        public string? DocketNo { get; set; }
        public string? DriverNumber { get; set; }
        public DateTime? OrderDate { get; set; }
    }

    /// <summary>
    /// Report-wide totals for the driver report, counting active drivers where the vehicle version
    /// counts active vehicles.
    /// </summary>
    public class DriverConsumptionReportSummaryDto
    {
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public int TotalKilometers { get; set; }
        public decimal AverageL100km { get; set; }
        public decimal AverageKmL { get; set; }
        public decimal AverageCostPerKm { get; set; }
        public int TotalOrders { get; set; }
        public int ActiveDriversCount { get; set; }
    }

    /// <summary>
    /// EmployeeType is the nullable filter that was applied, echoed back with the string dates and
    /// the employee type lookup list.
    /// </summary>
    public class DriverConsumptionReportResponse
    {
        public int? EmployeeType { get; set; }
        public string StartDate { get; set; } = string.Empty;
        public string EndDate { get; set; } = string.Empty;
        public DriverConsumptionReportSummaryDto Summary { get; set; } = new DriverConsumptionReportSummaryDto();
        public List<DriverConsumptionSummaryDto> Drivers { get; set; } = new List<DriverConsumptionSummaryDto>();
        public List<LookupItemDto> EmployeeTypes { get; set; } = new List<LookupItemDto>();
    }

    /// <summary>
    /// Single-driver drill-down that bundles the profile, the summary, the per-vehicle breakdown
    /// and the individual order rows.
    /// </summary>
    public class DriverOrdersResponse
    {
        public DriverProfileDto Driver { get; set; } = new DriverProfileDto();
        public DriverConsumptionSummaryDto Summary { get; set; } = new DriverConsumptionSummaryDto();
        public List<DriverVehicleStintDto> VehicleBreakdown { get; set; } = new List<DriverVehicleStintDto>();
        public List<FuelOrderLogDto> Orders { get; set; } = new List<FuelOrderLogDto>();
    }
    /// <summary>
    /// Slim driver identity block used as the header of the single-driver response.
    /// </summary>
    public class DriverProfileDto
    {
        public string DriverNo { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string EmployeeTypeName { get; set; } = string.Empty;
        public string CellNumber { get; set; } = string.Empty;
        public string LicenseNo { get; set; } = string.Empty;
    }
}
