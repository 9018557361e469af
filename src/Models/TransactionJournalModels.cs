/*
 * Data shapes for two reports. The transaction journal gives rows tagged with a GL code and its
 * source, plus per-system and per-GL-account summaries that can set system totals against
 * Evolution figures. The twelve-month gross profit response holds combined, own-fleet and
 * sub-fleet summaries with monthly, group, vehicle and subcontractor breakdowns, and echoes the
 * filters it was built for.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class TransactionJournalRowDto
{
    public string Id { get; set; } = string.Empty;
    public string DocNo { get; set; } = string.Empty;
    public string OrderNo { get; set; } = string.Empty;
    public DateTime? Date { get; set; }
    public string SystemName { get; set; } = string.Empty;
    /// <summary>
    /// Paired with SystemName. TransactionJournalSystemSummaryDto carries the same pair, so rows
    /// and system summaries can be matched on SystemType.
    /// </summary>
    public int SystemType { get; set; }
    public string TranType { get; set; } = string.Empty;
    public string TranTypeName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int Period { get; set; }
    public int ValueType { get; set; }
    public int FleetType { get; set; }
    public string FleetTypeName { get; set; } = string.Empty;
    public string AccountNo { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string RegNo { get; set; } = string.Empty;
    public string FleetNo { get; set; } = string.Empty;
    public string SubCode { get; set; } = string.Empty;
    public int CostGroup { get; set; }
    public string CostGroupName { get; set; } = string.Empty;
    public string DepotCode { get; set; } = string.Empty;
    public string DepotName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal AmountExcl { get; set; }
    public decimal VatAmount { get; set; }
    public decimal AmountIncl { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string GlCode { get; set; } = string.Empty;
    public string GlDescription { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "Unmapped" while IsMapped starts false. The two are independent properties, so
    /// whoever sets one must set the other to keep them consistent.
    /// </summary>
    public string GlSource { get; set; } = "Unmapped";
    public bool IsMapped { get; set; }
}

public class GlAccountSummaryDto
{
    public string GlCode { get; set; } = string.Empty;
    public string GlDescription { get; set; } = string.Empty;
    public int TxnCount { get; set; }
    public decimal DebitTotal { get; set; }
    public decimal CreditTotal { get; set; }
    public decimal NetAllocation { get; set; }
    public decimal PercentageOfTotal { get; set; }
    public int FromCostGroupCount { get; set; }
    public int FromSageSetupCount { get; set; }
    public int FromSystemLedgerCount { get; set; }
    public int FromAuditTransCount { get; set; }
    public int UnmappedCount { get; set; }

    /// <summary>
    /// HasEvolutionData is the only signal telling a zero Evolution figure apart from absent
    /// Evolution data.
    /// </summary>
    public bool HasEvolutionData { get; set; }
    public int EvolutionCount { get; set; }
    public decimal EvolutionDebit { get; set; }
    public decimal EvolutionCredit { get; set; }
    public decimal EvolutionNet { get; set; }
    /// <summary>
    /// The variances are computed on read as system total minus Evolution total. For example,
    /// DebitTotal 1000 and EvolutionDebit 950 give VarianceDebit 50. When no Evolution data is
    /// filled in, the Evolution fields stay 0 and each variance equals the system total itself.
    /// </summary>
    public decimal VarianceDebit => DebitTotal - EvolutionDebit;
    public decimal VarianceCredit => CreditTotal - EvolutionCredit;
    public decimal VarianceNet => NetAllocation - EvolutionNet;
    public List<string> SystemNames { get; set; } = new();
}

public class TransactionJournalSystemSummaryDto
{
    public int SystemType { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public int TxnCount { get; set; }
    public decimal AmountExcl { get; set; }
    public decimal VatAmount { get; set; }
    public decimal AmountIncl { get; set; }
    public decimal DebitTotal { get; set; }
    public decimal CreditTotal { get; set; }
    public int MappedCount { get; set; }
    public int UnmappedCount { get; set; }
}

public class TransactionJournalSummaryDto
{
    public int TotalTransactions { get; set; }
    public decimal TotalAmountExcl { get; set; }
    public decimal TotalVatAmount { get; set; }
    public decimal TotalAmountIncl { get; set; }
    public decimal TotalDebits { get; set; }
    public decimal TotalCredits { get; set; }
    public decimal NetMovement { get; set; }
    public int MappedCount { get; set; }
    public int UnmappedCount { get; set; }
    /// <summary>
    /// Decimal here, while the gross-profit margins below are double.
    /// </summary>
    public decimal MappedPercentage { get; set; }
    public List<TransactionJournalSystemSummaryDto> SystemSummaries { get; set; } = new();
    public List<GlAccountSummaryDto> GlAccountSummaries { get; set; } = new();
    /// <summary>
    /// Summary-level counterpart of the per-account Evolution fields. EvolutionCompanyName stays
    /// empty when no Evolution data is attached.
    /// </summary>
    public bool HasEvolutionData { get; set; }
    public string EvolutionCompanyName { get; set; } = string.Empty;
    public decimal TotalEvolutionDebits { get; set; }
    public decimal TotalEvolutionCredits { get; set; }
    public decimal TotalEvolutionNet { get; set; }
}

public class GlAccountLookupDto
{
    public string GlCode { get; set; } = string.Empty;
    public string GlDescription { get; set; } = string.Empty;
    public string Suspended { get; set; } = "N";
}

public class TransactionJournalLookupsDto
{
    public List<TransactionJournalPeriodOptionDto> Periods { get; set; } = new();
    public List<GlAccountLookupDto> GlAccounts { get; set; } = new();
    /// <summary>
    /// Typed as object, so nothing here fixes the shape of a cost-group entry, unlike the typed
    /// period and GL lists.
    /// </summary>
    public List<object> CostGroups { get; set; } = new();
}

/// <summary>
/// A new instance describes an unfiltered report: no vehicle group selected and the name "All
/// Vehicle Groups", scope "all", and both fleets flagged present. Start and end are separate year
/// and month ints rather than dates.
/// </summary>
public class TwelveMonthGrossProfitReportResponse
{
    public int StartYear { get; set; }
    public int StartMonth { get; set; }
    public int EndYear { get; set; }
    public int EndMonth { get; set; }
    public string PeriodLabel { get; set; } = string.Empty;
    public int? SelectedVehGroup { get; set; }
    public string SelectedVehGroupName { get; set; } = "All Vehicle Groups";
    public string FleetScope { get; set; } = "all";
    public bool HasOwnFleet { get; set; } = true;
    public bool HasSubFleet { get; set; } = true;

    // Core Summaries
    public TwelveMonthGrossProfitSummaryDto Summary { get; set; } = new();
    /// <summary>
    /// Same type as Summary. Both are created empty, so each is non-null even if only one is
    /// filled.
    /// </summary>
    public TwelveMonthGrossProfitSummaryDto CombinedSummary { get; set; } = new();
    public OwnFleetGrossProfitSummaryDto OwnSummary { get; set; } = new();
    public SubFleetGrossProfitSummaryDto SubSummary { get; set; } = new();

    // Breakdowns & Drilldowns
    public List<MonthlyGrossProfitDto> MonthlyBreakdown { get; set; } = new();
    public List<TwelveMonthGroupGrossProfitDto> Groups { get; set; } = new();
    public List<TwelveMonthVehicleGrossProfitDto> Vehicles { get; set; } = new();
    public List<TwelveMonthSubcontractorGrossProfitDto> Subcontractors { get; set; } = new();
}

public class TwelveMonthGrossProfitSummaryDto
{
    public decimal Total12mTransport { get; set; }
    public decimal Total12mDiesel { get; set; }
    public decimal Total12mMaintenance { get; set; }
    public decimal Total12mTruckMaintenance { get; set; }
    public decimal Total12mTrailerMaintenance { get; set; }
    public decimal Total12mHp { get; set; }
    public decimal Total12mFixedCosts { get; set; }
    public decimal Total12mCosts { get; set; }
    public decimal Total12mGrossProfit { get; set; }
    /// <summary>
    /// Margins are double while money is decimal, so computing one from the other needs an explicit
    /// conversion.
    /// </summary>
    public double OverallMarginPct { get; set; }
    
    /// <summary>
    /// These diesel-sales and subcontractor fields mirror figures in SubFleetGrossProfitSummaryDto.
    /// OwnFleetGrossProfitSummaryDto has no equivalent.
    /// </summary>
    public decimal Total12mDieselSales { get; set; }
    public decimal Total12mDieselProfit { get; set; }
    public decimal Total12mSubTransportProfit { get; set; }
    public decimal Total12mRevenue { get; set; }
    
    public decimal AvgMonthlyRevenue { get; set; }
    public decimal AvgMonthlyCosts { get; set; }
    public decimal AvgMonthlyProfit { get; set; }
    
    /// <summary>
    /// Each extreme pairs an amount with a label for the month it came from. Labels start empty.
    /// </summary>
    public decimal BestMonthProfit { get; set; }
    public string BestMonthLabel { get; set; } = string.Empty;
    public decimal LowestMonthProfit { get; set; }
    public string LowestMonthLabel { get; set; } = string.Empty;
    
    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }
    public double TotalDieselLiters { get; set; }
    public int TotalVehiclesCount { get; set; }
    public int TotalSubcontractorsCount { get; set; }
    
    /// <summary>
    /// Separate month counts, so months with exactly zero profit can be counted in neither.
    /// </summary>
    public int ProfitableMonthsCount { get; set; }
    public int LossMonthsCount { get; set; }
}

/// <summary>
/// Same cost breakdown as the combined summary, but without diesel sales, subcontractor figures,
/// best/lowest months or month counts.
/// </summary>
public class OwnFleetGrossProfitSummaryDto
{
    public decimal Total12mTransport { get; set; }
    public decimal Total12mDiesel { get; set; }
    public decimal Total12mMaintenance { get; set; }
    public decimal Total12mTruckMaintenance { get; set; }
    public decimal Total12mTrailerMaintenance { get; set; }
    public decimal Total12mHp { get; set; }
    public decimal Total12mFixedCosts { get; set; }
    public decimal Total12mCosts { get; set; }
    public decimal Total12mGrossProfit { get; set; }
    public double OverallMarginPct { get; set; }
    
    public decimal AvgMonthlyRevenue { get; set; }
    public decimal AvgMonthlyCosts { get; set; }
    public decimal AvgMonthlyProfit { get; set; }
    
    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }
    public double TotalDieselLiters { get; set; }
    public int TotalVehiclesCount { get; set; }
}

/// <summary>
/// Splits subcontractor activity into transport and diesel, each with its own revenue, cost, profit
/// and margin, and then overall totals.
/// </summary>
public class SubFleetGrossProfitSummaryDto
{
    public decimal Total12mTransportRevenue { get; set; }
    public decimal Total12mTransportCost { get; set; }
    public decimal Total12mTransportProfit { get; set; }
    public double TransportMarginPct { get; set; }
    
    public decimal Total12mDieselSales { get; set; }
    public decimal Total12mDieselCost { get; set; }
    public decimal Total12mDieselProfit { get; set; }
    public double DieselMarginPct { get; set; }
    
    public decimal Total12mRevenue { get; set; }
    public decimal Total12mCosts { get; set; }
    public decimal Total12mGrossProfit { get; set; }
    public double OverallMarginPct { get; set; }
    
    public decimal AvgMonthlyRevenue { get; set; }
    public decimal AvgMonthlyProfit { get; set; }
    
    public int TotalLoads { get; set; }
    public double TotalTons { get; set; }
    public double TotalDieselLiters { get; set; }
    public int TotalSubcontractorsCount { get; set; }
}
