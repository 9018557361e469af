/*
 * Declares the data shapes for fleet, load, diesel, maintenance and trend figures. Apart from
 * LookupDto's read-only aliases, every member is an auto-property with at most a default value, so
 * the classes hold values and compute nothing. They fall into per-vehicle rows carrying a RegNo,
 * per-month rows carrying a YearMonth string, per-day rows carrying an int Day, single-row totals,
 * and the detail and response shapes filled from them. FleetTrendsForecastResponseDto is the only
 * composite: it nests lists of monthly, daily and per-vehicle items plus one pipeline and one
 * scenarios object, all created empty on construction.
 */
using System.Text.Json;
using Dapper;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

// DTO definitions
public class LookupDto
{
    /// <summary>
    /// Typed as object so a code of any column type can be held; it starts as an empty string, and
    /// a numeric code stays boxed until CrNumber turns it into text.
    /// </summary>
    public object Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Computed on every read: a boxed 42 gives "42", the default empty string gives "", and a null
    /// Code also gives "" through the ?. and ?? pair instead of throwing.
    /// </summary>
    public string CrNumber => Code?.ToString() ?? string.Empty;
    /// <summary>
    /// CrName, GroupName and Description are read-only aliases that return Name on every read, so
    /// one lookup row can answer to any of these property names; setting Name changes all three,
    /// and System.Text.Json writes them out as separate properties but ignores them when reading
    /// JSON back.
    /// </summary>
    public string CrName => Name;
    public string GroupName => Name;
    public string Description => Name;
}

public class VehicleLookupDto
{
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// Every string here starts empty rather than null; only VehGroup is nullable, so a missing
    /// group is null instead of 0.
    /// </summary>
    public int? VehGroup { get; set; }
}

public class TruckMasterDto
{
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string OperationsGroup { get; set; } = string.Empty;
    /// <summary>
    /// Both codes are nullable ints, so an absent group or cost code stays null rather than reading
    /// as 0.
    /// </summary>
    public int? VehGroupCode { get; set; }
    public int? CostCode { get; set; }
    public string CostGroupName { get; set; } = string.Empty;
    /// <summary>
    /// Suspended is the one string in this class with no default, so an unset value is null and not
    /// empty; SuspendedDate likewise stays null when unset.
    /// </summary>
    public string? Suspended { get; set; }
    public DateTime? SuspendedDate { get; set; }
}

public class OwnFleetBudgetDto
{
    /// <summary>
    /// Starts at -1 rather than 0, so a budget whose cost code was never assigned can be told apart
    /// from one with cost code 0.
    /// </summary>
    public int CostCode { get; set; } = -1;
    /// <summary>
    /// Month and year are separate ints with no range check; nothing in the class rejects a month
    /// of 0 or 13.
    /// </summary>
    public int MonthNo { get; set; }
    public int YearNo { get; set; }
    public decimal RevenueTotal { get; set; }
    public decimal SurplusTotal { get; set; }
    public decimal DayAverageTotal { get; set; }
    public decimal DayFirstWarning { get; set; }
    public decimal DaySecondWarning { get; set; }
}

public class LoadsAggDto
{
    /// <summary>
    /// RegNo is nullable here, unlike VehMetricAggDto, so a row with no registration keeps null
    /// rather than an empty string.
    /// </summary>
    public string? RegNo { get; set; }
    public int OffloadedCount { get; set; }
    public int InTransitCount { get; set; }
    public int DocsOutstandingCount { get; set; }
    /// <summary>
    /// Revenue is decimal but TotalKm is double; combining them in arithmetic needs an explicit
    /// conversion, because C# has no implicit conversion between decimal and double.
    /// </summary>
    public decimal Revenue { get; set; }
    public double TotalKm { get; set; }
}

public class NotLoadedAggDto
{
    public string? RegNo { get; set; }
    /// <summary>
    /// Holds only a count beside the nullable RegNo, which is its one link to the other per-vehicle
    /// aggregates.
    /// </summary>
    public int NotLoadedCount { get; set; }
}

public class InTransitLoadDto
{
    public int LoadConNo { get; set; }
    public string? RegNo { get; set; }
    public string ContractName { get; set; } = string.Empty;
    /// <summary>
    /// MaxDriveTime is a non-null string starting empty, while MaxTravelTime is nullable with no
    /// default, so readers must treat empty and null respectively as the "no value" case.
    /// </summary>
    public string MaxDriveTime { get; set; } = string.Empty;
    /// <summary>
    /// Every timestamp is a nullable DateTime, so an unset time is null rather than
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? LoadedDate { get; set; }
    public DateTime? LoadingSt { get; set; }
    public DateTime? LoadingEt { get; set; }
    public DateTime? LoadCreate { get; set; }
    public int ContractNo { get; set; }
    public string? MaxTravelTime { get; set; }
    public double? FuelConsumption { get; set; }
}

public class DieselAggDto
{
    public string? RegNo { get; set; }
    public int DieselOrderCount { get; set; }
    /// <summary>
    /// Cost and litres are double here, while DieselCost is decimal in the summary and row DTOs, so
    /// copying it across needs an explicit (decimal) cast.
    /// </summary>
    public double DieselCost { get; set; }
    public double DieselLiters { get; set; }
    /// <summary>
    /// Odometer readings are nullable ints, so any distance worked out from MinOdo, MaxOdo or
    /// PrevOdo has to handle null first.
    /// </summary>
    public int? MinOdo { get; set; }
    public int? MaxOdo { get; set; }
    public int? PrevOdo { get; set; }
}

/// <summary>
/// Every field except VehicleCount and BelowBudgetCount also exists on FleetLoadStatusRowDto with
/// the same name and type, so values can be copied between the two without conversion.
/// </summary>
public class FleetOperationsGroupSummaryDto
{
    public string OperationsGroup { get; set; } = string.Empty;
    public int VehicleCount { get; set; }
    public int LoadsPlannedCount { get; set; }
    public int LoadsOffLoadedCount { get; set; }
    public int LoadsInTransitCount { get; set; }
    public int DocsOutstandingCount { get; set; }
    public decimal Revenue { get; set; }
    public int DieselOrderCount { get; set; }
    public decimal DieselCost { get; set; }
    public double DieselLiters { get; set; }
    public double TotalKilometers { get; set; }
    public decimal Surplus { get; set; }
    public decimal AvgDaySurplus { get; set; }
    public double FuelConsumption { get; set; }
    /// <summary>
    /// TargetFuelConsumption is nullable while IsFuelConsumptionBelowTarget is a plain bool, so
    /// with no target the flag keeps false unless set.
    /// </summary>
    public double? TargetFuelConsumption { get; set; }
    public bool IsFuelConsumptionBelowTarget { get; set; }
    public decimal? BudgetSurplusTarget { get; set; }
    public decimal? MonthlyBudgetSurplus { get; set; }
    public int BelowBudgetCount { get; set; }
    public int MaintenanceInProgressCount { get; set; }
    public int FutureMaintenanceCount { get; set; }
}

/// <summary>
/// One flat row per vehicle joining identity, cost group, load counts, diesel, budget, timing and
/// maintenance fields; each timing value appears as nullable minutes paired with a display string.
/// </summary>
public class FleetLoadStatusRowDto
{
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string CompanyCode { get; set; } = string.Empty;
    public string OperationsGroup { get; set; } = string.Empty;
    /// <summary>
    /// -1 until assigned, as in OwnFleetBudgetDto, so 0 remains a usable cost code.
    /// </summary>
    public int CostCode { get; set; } = -1;
    public string CostGroupName { get; set; } = string.Empty;
    public int LoadsPlannedCount { get; set; }
    public int LoadsNotLoadedCount { get; set; }
    public int LoadsOffLoadedCount { get; set; }
    public int LoadsInTransitCount { get; set; }
    public int DocsOutstandingCount { get; set; }
    public string ActiveContractName { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public int DieselOrderCount { get; set; }
    public decimal DieselCost { get; set; }
    public double DieselLiters { get; set; }
    public double TotalKilometers { get; set; }
    public decimal Surplus { get; set; }
    public decimal AvgDaySurplus { get; set; }
    public double FuelConsumption { get; set; }
    public double? TargetFuelConsumption { get; set; }
    public bool IsFuelConsumptionBelowTarget { get; set; }
    public bool IsOwnFleet { get; set; }
    public bool IsBelowBudget { get; set; }
    public bool IsSuspended { get; set; }
    public decimal? BudgetSurplusTarget { get; set; }
    public decimal? MonthlyBudgetSurplus { get; set; }
    /// <summary>
    /// Each minutes value is nullable and its Formatted twin starts empty, so an unknown duration
    /// shows as null minutes and empty text; nothing here keeps a pair in step, so code that sets
    /// one must set the other.
    /// </summary>
    public double? TimeLeftMinutes { get; set; }
    public string TimeLeftFormatted { get; set; } = string.Empty;
    public bool IsOverdue { get; set; }
    public double? LoadingTimeMinutes { get; set; }
    public string LoadingTimeFormatted { get; set; } = string.Empty;
    public double? TimeSinceLoadedMinutes { get; set; }
    public string TimeSinceLoadedFormatted { get; set; } = string.Empty;
    public bool HasMaintenanceInProgress { get; set; }
    /// <summary>
    /// Nullable, so a vehicle with no schedule entry keeps null here while HasMaintenanceInProgress
    /// stays false by default.
    /// </summary>
    public int? MaintenanceScheduleId { get; set; }
    public DateTime? MaintenanceStartDate { get; set; }
    public string MaintenanceServiceType { get; set; } = string.Empty;
    public double? MaintenanceTimeSpentMinutes { get; set; }
    public string MaintenanceTimeSpentFormatted { get; set; } = string.Empty;
    /// <summary>
    /// A separate bool beside the nullable estimated end date and duration; setting those values
    /// does not flip it.
    /// </summary>
    public bool HasEstimatedTime { get; set; }
    public DateTime? MaintenanceEstEndDate { get; set; }
    public double? MaintenanceEstimatedDurationMinutes { get; set; }
    public string MaintenanceEstimatedDurationFormatted { get; set; } = string.Empty;
    public bool IsMaintenanceOverEstimatedTime { get; set; }
    public double? MaintenanceOverdueMinutes { get; set; }
    public string MaintenanceOverdueFormatted { get; set; } = string.Empty;
    public int MaintenanceInProgressCount { get; set; }
    public int FutureMaintenanceCount { get; set; }
}

public class FleetLoadStatusSummaryDto
{
    public int TotalVehicles { get; set; }
    public int TotalPlannedLoads { get; set; }
    public int TotalNotLoadedLoads { get; set; }
    public int TotalOffloadedLoads { get; set; }
    public int TotalInTransitLoads { get; set; }
    public int TotalDocsOutstanding { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal TotalDieselCost { get; set; }
    public decimal TotalSurplus { get; set; }
    public double OverallFuelConsumption { get; set; }
    public double? TargetFuelConsumption { get; set; }
    public bool IsFuelConsumptionBelowTarget { get; set; }
    public int OwnFleetBelowBudgetCount { get; set; }
    /// <summary>
    /// StartDate and EndDate are non-nullable, so an unfilled summary carries DateTime.MinValue
    /// rather than null.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int DaysInPeriod { get; set; }
    public int DaysInMonth { get; set; }
    /// <summary>
    /// Unlike the row and group DTOs, the budget totals here are plain decimals, so an unset total
    /// reads 0 rather than null.
    /// </summary>
    public decimal MonthlyBudgetSurplus { get; set; }
    public decimal ProRatedBudgetSurplus { get; set; }
    public int TotalMaintenanceInProgress { get; set; }
    public int TotalFutureMaintenance { get; set; }
}

public class MaintenanceScheduleItemDto
{
    public int Id { get; set; }
    public string FleetNo { get; set; } = string.Empty;
    public string RegNo { get; set; } = string.Empty;
    /// <summary>
    /// A new item starts with VehicleType "TRUCK", Status "PLANNED" and EstimatedKilos 0 until they
    /// are assigned.
    /// </summary>
    public string VehicleType { get; set; } = "TRUCK";
    public DateTime ScheduleDate { get; set; }
    /// <summary>
    /// ServiceTypeId is nullable while ServiceTypeName starts empty, so an item can carry a name
    /// with no id or the reverse.
    /// </summary>
    public int? ServiceTypeId { get; set; }
    public string ServiceTypeName { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public int EstimatedKilos { get; set; } = 0;
    /// <summary>
    /// SupplierId is held as a nullable string rather than an int.
    /// </summary>
    public string? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string Status { get; set; } = "PLANNED";
    /// <summary>
    /// Actual start and end and estimated start and end are four independent nullable timestamps;
    /// the class neither orders them nor checks EndAt against StartAt.
    /// </summary>
    public DateTime? StartAt { get; set; }
    public DateTime? EndAt { get; set; }
    public DateTime? EstStartAt { get; set; }
    public DateTime? EstEndAt { get; set; }
    /// <summary>
    /// Each trailer's fleet and registration numbers are separately nullable, so an unset trailer
    /// leaves both null.
    /// </summary>
    public string? TrailerAFleetNo { get; set; }
    public string? TrailerARegNo { get; set; }
    public string? TrailerBFleetNo { get; set; }
    public string? TrailerBRegNo { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
}

public class TruckLoadDetailDto
{
    public int LoadConNo { get; set; }
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string DebCode { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string ContractName { get; set; } = string.Empty;
    public DateTime? LoadCreate { get; set; }
    public DateTime? AllocatedDate { get; set; }
    public DateTime? LoadedDate { get; set; }
    public DateTime? OffloadedDate { get; set; }
    /// <summary>
    /// Status flags are strings rather than bools and start at "N", so an unset flag reads as "N".
    /// </summary>
    public string Allocated { get; set; } = "N";
    public string Loaded { get; set; } = "N";
    public string Offloaded { get; set; } = "N";
    public string Completed { get; set; } = "N";
    public string Received { get; set; } = "N";
    public string FileScanned { get; set; } = "N";
    public string Cinvoiced { get; set; } = "N";
    public string DriverName { get; set; } = string.Empty;
    public int ContractNo { get; set; }
    public DateTime? LoadingSt { get; set; }
    public DateTime? LoadingEt { get; set; }
    public DateTime? OffloadingSt { get; set; }
    public DateTime? OffloadingEt { get; set; }
    /// <summary>
    /// Tonnage, Rate and Turnover are stored separately; Turnover is not worked out from the other
    /// two by this class.
    /// </summary>
    public decimal Tonnage { get; set; }
    public decimal Rate { get; set; }
    public decimal Turnover { get; set; }
}

public class TruckDieselDetailDto
{
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public int OrderNo { get; set; }
    /// <summary>
    /// OrderNo is an int, while the other two order references are strings starting empty.
    /// </summary>
    public string KwsOrder { get; set; } = string.Empty;
    public string ExternalOrderNo { get; set; } = string.Empty;
    public DateTime? OrderDate { get; set; }
    /// <summary>
    /// The time of day is kept as nullable text apart from the nullable OrderDate.
    /// </summary>
    public string? OrderTime { get; set; }
    public int DepotCode { get; set; }
    public string DepotName { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public int OdometerReading { get; set; }
    /// <summary>
    /// StartKilos, EndKilos and DistanceKm are separate ints; DistanceKm is stored, not derived
    /// from the other two here.
    /// </summary>
    public int StartKilos { get; set; }
    public int EndKilos { get; set; }
    public int DistanceKm { get; set; }
    public double FuelConsumption { get; set; }
    public string DriverNumber { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public double Liters { get; set; }
    public decimal PricePerLiter { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// FuelFullType defaults to 0 while FuelType starts at 1 and IsFullFill at true, and these
    /// values stand until assigned.
    /// </summary>
    public int FuelFullType { get; set; }
    public int FuelType { get; set; } = 1;
    public bool IsFullFill { get; set; } = true;
    public string Invoiced { get; set; } = "N";
}

public class FleetMonthlyTrendItemDto
{
    /// <summary>
    /// Year and Month are ints alongside the YearMonth and MonthLabel strings, and nothing keeps
    /// the four consistent.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public string YearMonth { get; set; } = string.Empty;
    public string MonthLabel { get; set; } = string.Empty;
    public int Trips { get; set; }
    public int LoadedLoads { get; set; }
    public int OffloadedLoads { get; set; }
    public decimal Tonnage { get; set; }
    public decimal Revenue { get; set; }
    public int DieselOrders { get; set; }
    public double Liters { get; set; }
    public decimal DieselCost { get; set; }
    public double Kilometers { get; set; }
    public decimal NetSurplus { get; set; }
    public decimal MonthlyBudgetSurplus { get; set; }
    /// <summary>
    /// Variance, TargetAchieved and the two percentages are stored values, not computed from
    /// NetSurplus and MonthlyBudgetSurplus by this class.
    /// </summary>
    public decimal Variance { get; set; }
    public bool TargetAchieved { get; set; }
    public decimal SurplusMarginPct { get; set; }
    public decimal DieselRevenuePct { get; set; }
    public double FuelConsumption { get; set; }
}

public class FleetDailyTrajectoryItemDto
{
    /// <summary>
    /// Day is a plain int like the Day field of DailyLoadsAggDto and DailyDieselAggDto; IsActual is
    /// a separate flag on the same row.
    /// </summary>
    public int Day { get; set; }
    public string DateStr { get; set; } = string.Empty;
    public string DayLabel { get; set; } = string.Empty;
    public bool IsActual { get; set; }
    public int Trips { get; set; }
    public int LoadedLoads { get; set; }
    public int OffloadedLoads { get; set; }
    public decimal Tonnage { get; set; }
    public decimal Revenue { get; set; }
    public decimal DieselCost { get; set; }
    public decimal Surplus { get; set; }
    /// <summary>
    /// CumulativeSurplus is stored, so any running total has to be accumulated by whoever fills the
    /// list.
    /// </summary>
    public decimal CumulativeSurplus { get; set; }
    public decimal BudgetBenchmark { get; set; }
}

public class FleetVehiclePacingDto
{
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string OperationsGroup { get; set; } = string.Empty;
    public string CostGroupName { get; set; } = string.Empty;
    public int Trips { get; set; }
    public int LoadedLoads { get; set; }
    public int OffloadedLoads { get; set; }
    public decimal ActualSurplus { get; set; }
    public decimal ProRatedTarget { get; set; }
    public decimal MonthlyTarget { get; set; }
    public decimal Variance { get; set; }
    public decimal ProjectedMonthEndSurplus { get; set; }
    /// <summary>
    /// PacingPct is a double while the surplus figures are decimals, so deriving it from them needs
    /// an explicit conversion.
    /// </summary>
    public double PacingPct { get; set; }
    public string Status { get; set; } = string.Empty;
}

public class FleetPipelineRealizationDto
{
    /// <summary>
    /// Counts and money for the pipeline sit in one object, so this is a single total rather than a
    /// per-vehicle row.
    /// </summary>
    public int InTransitCount { get; set; }
    public decimal InTransitTons { get; set; }
    public decimal InTransitRevenue { get; set; }
    public decimal EstimatedPipelineSurplus { get; set; }
    public int DocsOutstandingCount { get; set; }
    public decimal DocsOutstandingRevenue { get; set; }
}

public class FleetForecastScenariosDto
{
    /// <summary>
    /// Each scenario surplus has its own variance field; neither is derived from the other here.
    /// </summary>
    public decimal ConservativeSurplus { get; set; }
    public decimal ExpectedSurplus { get; set; }
    public decimal OptimisticSurplus { get; set; }
    public decimal ConservativeVariance { get; set; }
    public decimal ExpectedVariance { get; set; }
    public decimal OptimisticVariance { get; set; }
}

public class FleetTrendsForecastResponseDto
{
    /// <summary>
    /// Set independently; nothing here checks that DaysElapsed plus DaysRemaining equals
    /// DaysInMonth.
    /// </summary>
    public int DaysInMonth { get; set; }
    public int DaysElapsed { get; set; }
    public int DaysRemaining { get; set; }

    public decimal CurrentRevenue { get; set; }
    public decimal CurrentDieselCost { get; set; }
    public decimal CurrentSurplus { get; set; }
    public int CurrentTrips { get; set; }
    public int CurrentLoadedLoads { get; set; }
    public int CurrentOffloadedLoads { get; set; }
    public decimal CurrentTonnage { get; set; }
    public double CurrentLiters { get; set; }
    public double CurrentFuelConsumption { get; set; }

    public decimal DailySurplusPace { get; set; }
    public decimal DailyRevenuePace { get; set; }
    public decimal DailyDieselPace { get; set; }
    public decimal DailyTonnagePace { get; set; }
    public double DailyTripsPace { get; set; }
    public double DailyLoadedPace { get; set; }
    public double DailyOffloadedPace { get; set; }

    public decimal FullMonthBudgetSurplus { get; set; }
    public decimal ProRatedBudgetSurplus { get; set; }
    public decimal ProjectedMonthEndSurplus { get; set; }
    public decimal ProjectedVariance { get; set; }
    public double ProjectedPacingPct { get; set; }
    public decimal ProjectedMonthEndRevenue { get; set; }
    public decimal ProjectedMonthEndDiesel { get; set; }
    public int ProjectedMonthEndTrips { get; set; }
    public int ProjectedMonthEndLoadedLoads { get; set; }
    public int ProjectedMonthEndOffloadedLoads { get; set; }
    public decimal ProjectedMonthEndTonnage { get; set; }
    public decimal RequiredDailySurplus { get; set; }
    public bool IsOnTrackToBudget { get; set; }

    public string CriteriaDescription { get; set; } = string.Empty;
    public string SelectedMonthLabel { get; set; } = string.Empty;
    /// <summary>
    /// The nested lists and objects are created on construction, so a response sent before they are
    /// filled has empty lists and zeroed objects rather than nulls.
    /// </summary>
    public List<FleetMonthlyTrendItemDto> TwelveMonthTrends { get; set; } = new List<FleetMonthlyTrendItemDto>();
    public List<FleetDailyTrajectoryItemDto> SelectedMonthTrajectory { get; set; } = new List<FleetDailyTrajectoryItemDto>();
    public FleetPipelineRealizationDto Pipeline { get; set; } = new FleetPipelineRealizationDto();
    public FleetForecastScenariosDto Scenarios { get; set; } = new FleetForecastScenariosDto();
    public List<FleetVehiclePacingDto> VehiclePacing { get; set; } = new List<FleetVehiclePacingDto>();

    /// <summary>
    /// Twelve-month totals are stored beside TwelveMonthTrends rather than summed from it by this
    /// class.
    /// </summary>
    public decimal TwelveMonthTotalRevenue { get; set; }
    public decimal TwelveMonthTotalDiesel { get; set; }
    public decimal TwelveMonthNetSurplus { get; set; }
    public decimal TwelveMonthBudgetSurplus { get; set; }
    public decimal TwelveMonthVariance { get; set; }
    public decimal TwelveMonthAvgMonthlySurplus { get; set; }
    public double TwelveMonthAvgKmPerLiter { get; set; }
}

public class MonthlyLoadsAggDto
{
    /// <summary>
    /// YearMonth is a string key, shared in name with MonthlyDieselAggDto and
    /// FleetMonthlyTrendItemDto, which lets monthly load and diesel rows line up by equal text.
    /// </summary>
    public string YearMonth { get; set; } = string.Empty;
    public int Trips { get; set; }
    public int LoadedLoads { get; set; }
    public int OffloadedLoads { get; set; }
    public decimal Tonnage { get; set; }
    public decimal Revenue { get; set; }
    public double TotalKm { get; set; }
}

public class MonthlyDieselAggDto
{
    public string YearMonth { get; set; } = string.Empty;
    public int DieselOrders { get; set; }
    public double Liters { get; set; }
    public decimal DieselCost { get; set; }
    /// <summary>
    /// DistanceKm is a double here, while the per-order diesel detail keeps distance as an int.
    /// </summary>
    public double DistanceKm { get; set; }
}

public class DailyLoadsAggDto
{
    /// <summary>
    /// Day is an int shared with DailyDieselAggDto, the common field between daily load and diesel
    /// rows.
    /// </summary>
    public int Day { get; set; }
    public int Trips { get; set; }
    public int LoadedLoads { get; set; }
    public int OffloadedLoads { get; set; }
    public decimal Tonnage { get; set; }
    public decimal Revenue { get; set; }
}

public class DailyDieselAggDto
{
    public int Day { get; set; }
    public int DieselOrders { get; set; }
    public double Liters { get; set; }
    public decimal DieselCost { get; set; }
}

public class DocsOutAggDto
{
    /// <summary>
    /// Has no RegNo or period key, so it holds one overall total.
    /// </summary>
    public int DocsOutstandingCount { get; set; }
    public decimal DocsOutstandingRevenue { get; set; }
}

public class VehMetricAggDto
{
    /// <summary>
    /// RegNo is non-null and starts empty here, unlike the nullable RegNo of LoadsAggDto and
    /// DieselAggDto.
    /// </summary>
    public string RegNo { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public int Trips { get; set; }
    public int LoadedLoads { get; set; }
    public int OffloadedLoads { get; set; }
}

public class VehDieselAggDto
{
    public string RegNo { get; set; } = string.Empty;
    /// <summary>
    /// DieselCost is decimal here, unlike the double in DieselAggDto, so it adds to decimal revenue
    /// without a cast.
    /// </summary>
    public decimal DieselCost { get; set; }
}
