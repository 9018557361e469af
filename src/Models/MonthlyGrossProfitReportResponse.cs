/*
 * Shapes gross-profit figures for the dashboard. One month's totals are split into own-fleet,
 * subcontractor and combined sub-objects, and twelve-month roll-ups are kept per vehicle group,
 * per vehicle and per subcontractor. Money is held as decimal, while tons, liters and margins are
 * double, so any arithmetic that mixes the two needs explicit casts. Every class is a plain
 * settable container with no validation, so none of them keeps a total consistent with its parts.
 * Reference-typed members start as empty strings, new objects or empty lists, so a fresh instance
 * never serializes them as null.
 */
namespace Talnomex.Dashboard.Backend.Models;

/// <summary>
/// Holds one month's figures. MonthKey, MonthIndex and Year/Month all identify the month, and
/// nothing here checks that they agree.
/// </summary>
public class MonthlyGrossProfitDto
{
    public string MonthKey { get; set; } = string.Empty;
    public int MonthIndex { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthLabel { get; set; } = string.Empty;
    public string ShortMonthName { get; set; } = string.Empty;

    // Financials
    public decimal TransportRevenue { get; set; }
    public decimal DieselSales { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal DieselCost { get; set; }

    // Maintenance Totals
    public decimal TruckMaintenance { get; set; }
    public decimal TrailerMaintenance { get; set; }
    public decimal MaintenanceCost { get; set; }
    public decimal HpCost { get; set; }
    public decimal FixedCosts { get; set; }
    public decimal SubTransportCost { get; set; }

    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    /// <summary>
    /// MarginPct is a double while the amounts it relates to are decimal, so filling it from them
    /// needs a cast; for example, (double)(25000m / 100000m) gives 0.25.
    /// </summary>
    public double MarginPct { get; set; }

    // Fleet Operations
    public int LoadCount { get; set; }
    public double TotalTons { get; set; }
    public double DieselLiters { get; set; }
    public int ActiveTrucksCount { get; set; }

    // Sub-Reports
    public MonthlyOwnFleetDto Own { get; set; } = new MonthlyOwnFleetDto();
    public MonthlySubFleetDto Sub { get; set; } = new MonthlySubFleetDto();
    public MonthlyCombinedDto Combined { get; set; } = new MonthlyCombinedDto();
}

/// <summary>
/// Own-fleet slice of a month. Unlike the subcontractor slice, it splits costs into truck and
/// trailer maintenance, Hp and fixed costs, and it counts active trucks.
/// </summary>
public class MonthlyOwnFleetDto
{
    public decimal TransportRevenue { get; set; }
    public decimal DieselCost { get; set; }
    public decimal TruckMaintenance { get; set; }
    public decimal TrailerMaintenance { get; set; }
    public decimal MaintenanceCost { get; set; }
    public decimal HpCost { get; set; }
    public decimal FixedCosts { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
    public int LoadCount { get; set; }
    public double TotalTons { get; set; }
    public double DieselLiters { get; set; }
    public int ActiveTrucksCount { get; set; }
}

/// <summary>
/// Subcontractor slice. Transport and diesel each carry their own revenue, cost, profit and margin
/// ahead of the overall totals, and the count field is ActiveSubsCount rather than a truck count.
/// </summary>
public class MonthlySubFleetDto
{
    public decimal TransportRevenue { get; set; }
    public decimal TransportCost { get; set; }
    public decimal TransportProfit { get; set; }
    public double TransportMarginPct { get; set; }

    public decimal DieselSales { get; set; }
    public decimal DieselCost { get; set; }
    public decimal DieselProfit { get; set; }
    public double DieselMarginPct { get; set; }

    public decimal TotalRevenue { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }

    public int LoadCount { get; set; }
    public double TotalTons { get; set; }
    public double DieselLiters { get; set; }
    public int ActiveSubsCount { get; set; }
}

/// <summary>
/// Combined slice carries only revenue, cost, profit and volume totals, with no cost breakdown.
/// </summary>
public class MonthlyCombinedDto
{
    public decimal TransportRevenue { get; set; }
    public decimal DieselSales { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
    public int LoadCount { get; set; }
    public double TotalTons { get; set; }
    public double DieselLiters { get; set; }
}

public class TwelveMonthGroupGrossProfitDto
{
    public int GroupCode { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public int VehicleCount { get; set; }

    // Total aggregated figures across all 12 months
    public decimal TotalTransport { get; set; }
    public decimal TotalDiesel { get; set; }
    public decimal TotalMaintenance { get; set; }
    public decimal TotalHp { get; set; }
    public decimal TotalFixedCosts { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }
    public double TotalDieselLiters { get; set; }

    /// <summary>
    /// MonthlyMetrics entries carry their own MonthKey and MonthLabel, so list order alone does not
    /// identify a month, and nothing limits the list to twelve entries.
    /// </summary>
    public List<GroupMonthlyMetricDto> MonthlyMetrics { get; set; } = new List<GroupMonthlyMetricDto>();
}

public class GroupMonthlyMetricDto
{
    public string MonthKey { get; set; } = string.Empty;
    public string MonthLabel { get; set; } = string.Empty;
    public decimal Transport { get; set; }
    public decimal Diesel { get; set; }
    public decimal Maintenance { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
}

public class TwelveMonthVehicleGrossProfitDto
{
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int GroupCode { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string TrailerA { get; set; } = string.Empty;
    public string TrailerB { get; set; } = string.Empty;

    public decimal TotalTransport { get; set; }
    public decimal TotalDiesel { get; set; }
    public decimal TruckMaintenance { get; set; }
    public decimal TrailerMaintenance { get; set; }
    public decimal TotalMaintenance { get; set; }
    public decimal TotalHp { get; set; }
    public decimal TotalFixedCosts { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double MarginPct { get; set; }
    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }
    public double TotalDieselLiters { get; set; }

    /// <summary>
    /// MonthlyProfits and MonthlyRevenues are bare decimal lists with no month key, so an entry's
    /// month is known only by its position, and nothing keeps the two lists the same length.
    /// </summary>
    public List<decimal> MonthlyProfits { get; set; } = new List<decimal>();

    public List<decimal> MonthlyRevenues { get; set; } = new List<decimal>();
}

/// <summary>
/// Twelve-month subcontractor figures. The overall margin here is named OverallMarginPct, while the
/// other twelve-month classes use MarginPct.
/// </summary>
public class TwelveMonthSubcontractorGrossProfitDto
{
    public string SubCode { get; set; } = string.Empty;
    public string SubName { get; set; } = string.Empty;

    public decimal TransportRevenue { get; set; }
    public decimal TransportCost { get; set; }
    public decimal TransportProfit { get; set; }
    public double TransportMarginPct { get; set; }

    public double DieselLiters { get; set; }
    public decimal DieselSales { get; set; }
    public decimal DieselCost { get; set; }
    public decimal DieselProfit { get; set; }
    public double DieselMarginPct { get; set; }

    public decimal TotalRevenue { get; set; }
    public decimal TotalCosts { get; set; }
    public decimal GrossProfit { get; set; }
    public double OverallMarginPct { get; set; }

    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }

    /// <summary>
    /// These lists are positional like the vehicle lists: entries carry no month, and the two lists
    /// are not tied in length.
    /// </summary>
    public List<decimal> MonthlyProfits { get; set; } = new List<decimal>();
    public List<decimal> MonthlyRevenues { get; set; } = new List<decimal>();
}
