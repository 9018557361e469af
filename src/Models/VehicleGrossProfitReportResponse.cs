/*
 * Shapes a one-month vehicle gross-profit report as a three-level tree: the response holds a
 * summary and a list of vehicle groups, and each group holds its vehicle rows. Each level repeats
 * the cost headings (transport, diesel, maintenance, Hp, tracking, Git, insurance, other and all
 * fixed costs), and the rows split most of them into truck and trailer parts. The classes only
 * hold values, and no member sums a lower level into a higher one. Money is decimal, while tons,
 * liters and margins are double.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class VehicleGrossProfitReportResponse
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthLabel { get; set; } = string.Empty;
    /// <summary>
    /// Summary and Groups start non-null, so an unfilled response serializes as a zero-filled
    /// summary and an empty list.
    /// </summary>
    public VehicleGrossProfitSummaryDto Summary { get; set; } = new VehicleGrossProfitSummaryDto();
    public List<VehicleGroupGrossProfitDto> Groups { get; set; } = new List<VehicleGroupGrossProfitDto>();
}

public class VehicleGrossProfitSummaryDto
{
    public decimal TotalTransport { get; set; }
    public decimal TotalDiesel { get; set; }
    public decimal TotalMaintenance { get; set; }
    public decimal TotalTruckMaintenance { get; set; }
    public decimal TotalTrailerMaintenance { get; set; }
    public decimal TotalHp { get; set; }
    public decimal TotalTruckHp { get; set; }
    public decimal TotalTrailerHp { get; set; }
    public decimal TotalTrackingCost { get; set; }
    public decimal TotalGitCost { get; set; }
    public decimal TotalInsuranceCost { get; set; }
    public decimal TotalOtherFixCost { get; set; }
    public decimal AllFixCost { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
    
    public int TotalVehicles { get; set; }
    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }
    public double TotalDieselLiters { get; set; }
    /// <summary>
    /// Group counts are plain ints, and nothing here ties them to the length of Groups or to each
    /// group's GrossProfit.
    /// </summary>
    public int ProfitableGroupsCount { get; set; }
    public int LossGroupsCount { get; set; }
}

public class VehicleGroupGrossProfitDto
{
    public int GroupCode { get; set; }
    public string GroupName { get; set; } = string.Empty;
    /// <summary>
    /// VehicleCount is stored separately from Vehicles.Count and is not kept equal to it.
    /// </summary>
    public int VehicleCount { get; set; }

    public decimal TotalTransport { get; set; }
    public decimal TotalDiesel { get; set; }
    public decimal TotalMaintenance { get; set; }
    public decimal TruckMaintenance { get; set; }
    public decimal TrailerMaintenance { get; set; }
    public decimal TotalHp { get; set; }
    public decimal TruckHp { get; set; }
    public decimal TrailerHp { get; set; }
    public decimal TrackingCost { get; set; }
    public decimal GitCost { get; set; }
    public decimal InsuranceCost { get; set; }
    public decimal OtherFixCost { get; set; }
    public decimal AllFixCost { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
    
    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }
    public double TotalDieselLiters { get; set; }

    public List<VehicleGrossProfitRowDto> Vehicles { get; set; } = new List<VehicleGrossProfitRowDto>();
}

public class VehicleGrossProfitRowDto
{
    /// <summary>
    /// One vehicle row. TrailerA and TrailerB each hold a single trailer reference while
    /// LinkedTrailerRegs is a list, and nothing here keeps the two in step.
    /// </summary>
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int GroupCode { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string Site { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string TrailerA { get; set; } = string.Empty;
    public string TrailerB { get; set; } = string.Empty;
    public List<string> LinkedTrailerRegs { get; set; } = new List<string>();

    public decimal TransportRevenue { get; set; }
    public int LoadCount { get; set; }
    public double TotalTons { get; set; }

    public decimal DieselCost { get; set; }
    public double DieselLiters { get; set; }
    public int FuelOrderCount { get; set; }

    public decimal TruckMaintenance { get; set; }
    public decimal TrailerMaintenance { get; set; }
    public decimal TotalMaintenance { get; set; }
    public int JobCardCount { get; set; }

    public decimal TruckHp { get; set; }
    public decimal TrailerHp { get; set; }
    public decimal TotalHp { get; set; }

    /// <summary>
    /// Tracking, Git and insurance each have truck, trailer and total fields, all set
    /// independently; for example, 300m truck and 120m trailer tracking give 420m only if
    /// TrackingCost is set to their sum.
    /// </summary>
    public decimal TruckTracking { get; set; }
    public decimal TrailerTracking { get; set; }
    public decimal TrackingCost { get; set; }

    public decimal TruckGit { get; set; }
    public decimal TrailerGit { get; set; }
    public decimal GitCost { get; set; }

    public decimal TruckInsurance { get; set; }
    public decimal TrailerInsurance { get; set; }
    public decimal InsuranceCost { get; set; }

    public decimal OtherFixCost { get; set; }
    /// <summary>
    /// AllFixCost, TotalCosts, GrossProfit and MarginPct are stored values, and the row computes
    /// none of them.
    /// </summary>
    public decimal AllFixCost { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
}
