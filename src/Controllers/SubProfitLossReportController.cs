/*
 * Serves a subcontractor profit and loss report over the loadcons trip table, with four GET
 * endpoints: filter lookups, a summary, a per-trip drilldown and a 12-month trend. The summary,
 * drilldown and trend endpoints share one pattern. Each sets a date window, starts from the same
 * fixed list of SQL conditions, adds optional client, subcontractor and contract filters as Dapper
 * parameters, and runs one query on its own connection. The summary totals and groups the returned
 * trips in memory. The trend query groups in SQL, and the C# side fills gaps so there is one entry
 * per month. Any exception turns into a 500 response that carries the exception message.
 */
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Both routes map to the same actions, so every endpoint below answers under either prefix.
/// </summary>
[ApiController]
[Route("api/reports/sub-profit-loss")]
[Route("api/sub-profit-loss")]
public class SubProfitLossReportController : ControllerBase
{
    /// <summary>
    /// Holds only the factory, not a connection. Each action opens its own connection in a using
    /// declaration, and that connection is disposed when the action returns.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    /// <summary>
    /// ASP.NET Core supplies the factory through constructor injection.
    /// </summary>
    public SubProfitLossReportController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    // Helper: Calendar month boundaries snapping
    private static (DateTime Start, DateTime End) SnapToMonthBoundaries(DateTime? requestedStart, DateTime? requestedEnd)
    {
        // DateTime.Today is local server time with the time part at midnight, so both defaults
        // follow the server clock.
        DateTime today = DateTime.Today;
        // With no start given, the range starts on the first of the current month. With no end
        // given, it ends today, which the snapping below widens to the end of the current month.
        DateTime rangeStart = requestedStart ?? new DateTime(today.Year, today.Month, 1);
        DateTime rangeEnd = requestedEnd ?? today;

        // A reversed range is swapped instead of rejected. For a start in mid-March and an end in
        // early January of one year, the range becomes January to March before snapping.
        if (rangeEnd < rangeStart)
        {
            var temp = rangeStart;
            rangeStart = rangeEnd;
            rangeEnd = temp;
        }

        // Moves the start back to midnight on the first of its month, so a start on the 17th still
        // takes in the whole month.
        var snappedStart = new DateTime(rangeStart.Year, rangeStart.Month, 1, 0, 0, 0);
        // DaysInMonth accounts for leap years, so February ends on the 29th when the year has one.
        int daysInEnd = DateTime.DaysInMonth(rangeEnd.Year, rangeEnd.Month);
        // Moves the end to 23:59:59 on the last day of its month, because the SQL filter compares
        // LOADEDDATE with <= against this value.
        var snappedEnd = new DateTime(rangeEnd.Year, rangeEnd.Month, daysInEnd, 23, 59, 59);

        return (snappedStart, snappedEnd);
    }

    /// <summary>
    /// Bound from the query string by GetSummary. The empty string and the literal "ALL" both mean
    /// no filter for the two code fields.
    /// </summary>
    public class SubProfitLossFilterRequest
    {
        /// <summary>
        /// Either date may be missing; SnapToMonthBoundaries fills a missing one and widens both to
        /// whole months.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// The value is trimmed before it is sent as a parameter, and it is compared with l.DEBCODE
        /// as stored.
        /// </summary>
        public string? DebCode { get; set; }
        public string? SubCode { get; set; }
        /// <summary>
        /// Only values above zero add a contract filter; null, zero and negative numbers leave all
        /// contracts in.
        /// </summary>
        public int? ContractNo { get; set; }
        /// <summary>
        /// Unlike the other fields, this is applied in memory after grouping, and only to the
        /// contract and subcontractor lists.
        /// </summary>
        public string? Search { get; set; }
    }

    #region DTOs

    /// <summary>
    /// Totals over every trip that passed the SQL filters. The Search text does not change these
    /// figures.
    /// </summary>
    public class SubProfitLossKpisDto
    {
        public decimal TotalRevenueExcl { get; set; }
        public decimal TotalSubExpensesExcl { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ProfitMarginPercent { get; set; }
        public int TotalLoads { get; set; }
        public decimal TotalCustomerTons { get; set; }
        public decimal TotalSubTons { get; set; }
        public decimal AvgMarginPerTon { get; set; }
        public decimal AvgProfitPerLoad { get; set; }
    }

    /// <summary>
    /// One row per contract number among the matched trips. Trips with a null contract number share
    /// the row keyed 0.
    /// </summary>
    public class ContractProfitLossRowDto
    {
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = "";
        public string DebCode { get; set; } = "";
        public string ClientName { get; set; } = "";
        public int TotalLoads { get; set; }
        public decimal CustomerTons { get; set; }
        public decimal SubTons { get; set; }
        public decimal RevenueExcl { get; set; }
        public decimal ExpensesExcl { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ProfitMarginPercent { get; set; }
        public decimal AvgCustomerRate { get; set; }
        public decimal AvgSubRate { get; set; }
        /// <summary>
        /// Average customer rate minus average subcontractor rate. With 1000 revenue over 20 tons
        /// and 800 expenses over 20 sub tons, the spread is 50 - 40 = 10.
        /// </summary>
        public decimal RateSpread { get; set; }
        /// <summary>
        /// Counts distinct trimmed subcontractor codes among the contract's trips.
        /// </summary>
        public int ActiveSubCount { get; set; }
    }

    /// <summary>
    /// One row per trimmed client code. ContractCount counts distinct contract numbers, with null
    /// counted as 0.
    /// </summary>
    public class ClientProfitLossRowDto
    {
        public string DebCode { get; set; } = "";
        public string ClientName { get; set; } = "";
        public int ContractCount { get; set; }
        public int TotalLoads { get; set; }
        public decimal CustomerTons { get; set; }
        public decimal RevenueExcl { get; set; }
        public decimal ExpensesExcl { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ProfitMarginPercent { get; set; }
    }

    /// <summary>
    /// One row per trimmed subcontractor code. AvgSubRate is expenses divided by sub tons, rounded
    /// to 2 places.
    /// </summary>
    public class SubcontractorProfitLossRowDto
    {
        public string SubCode { get; set; } = "";
        public string SubName { get; set; } = "";
        public int ContractCount { get; set; }
        public int TotalLoads { get; set; }
        public decimal CustomerTons { get; set; }
        public decimal SubTons { get; set; }
        public decimal RevenueExcl { get; set; }
        public decimal ExpensesExcl { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ProfitMarginPercent { get; set; }
        public decimal AvgSubRate { get; set; }
    }

    /// <summary>
    /// One trip as returned by the drilldown. ProfitLoss and MarginPercent are worked out in C#,
    /// not in SQL.
    /// </summary>
    public class TripDrilldownDto
    {
        public int LoadconNo { get; set; }
        public DateTime? LoadedDate { get; set; }
        public string DebCode { get; set; } = "";
        public string ClientName { get; set; } = "";
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = "";
        public string SubCode { get; set; } = "";
        public string SubName { get; set; } = "";
        public string RegNo { get; set; } = "";
        public string FleetNo { get; set; } = "";
        public string TrailerA { get; set; } = "";
        public string TrailerB { get; set; } = "";
        public string Commodity { get; set; } = "";
        public string LoadingPoint { get; set; } = "";
        public string OffloadingPoint { get; set; } = "";
        public string Driver { get; set; } = "";
        public string WaybillNo { get; set; } = "";
        public decimal CustomerRate { get; set; }
        public decimal CustomerTons { get; set; }
        public decimal CustomerRevenue { get; set; }
        public decimal SubRate { get; set; }
        public decimal SubTons { get; set; }
        public decimal SubExpense { get; set; }
        /// <summary>
        /// CustomerRevenue minus SubExpense, so a negative value means the subcontractor cost more
        /// than was invoiced.
        /// </summary>
        public decimal ProfitLoss { get; set; }
        /// <summary>
        /// Percentage of revenue, rounded to 2 places; it is 0 when revenue is zero or negative.
        /// </summary>
        public decimal MarginPercent { get; set; }
    }

    /// <summary>
    /// One calendar month of the trend. Months with no trips keep the zero values set during
    /// backfill.
    /// </summary>
    public class MonthlyTrendDto
    {
        /// <summary>
        /// In "yyyy-MM" form; it is the key that matches SQL year and month pairs to entries.
        /// </summary>
        public string YearMonth { get; set; } = "";
        /// <summary>
        /// Formatted with "MMM yyyy" under the current culture, so the month abbreviation follows
        /// the server's culture.
        /// </summary>
        public string MonthLabel { get; set; } = "";
        public int TotalLoads { get; set; }
        public decimal CustomerTons { get; set; }
        public decimal RevenueExcl { get; set; }
        public decimal ExpensesExcl { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ProfitMarginPercent { get; set; }
    }

    #endregion

    #region Endpoints

    /// <summary>
    /// Feeds the report's filter dropdowns. The four queries run one after another on the same
    /// connection and are returned together in one object.
    /// </summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // LIMIT 1 with no ORDER BY returns whichever row the database yields first.
            var companyQuery = @"
                    SELECT 
                        COMPANYNAME as CompanyName,
                        COMPANYREG as RegNo,
                        COMPANYVAT as VatNo
                    FROM companyinfo
                    LIMIT 1";

            // Null when companyinfo has no rows, and the response then carries a null Company.
            var company = await conn.QueryFirstOrDefaultAsync<dynamic>(companyQuery);

            // Clients whose name is blank after trimming fall back to their code as Description,
            // so each option has visible text.
            var clientsQuery = @"
                    SELECT DISTINCT 
                        c.DEB_CODE as Code, 
                        COALESCE(NULLIF(TRIM(c.DEB_NAME), ''), c.DEB_CODE) as Description
                    FROM clients c
                    WHERE c.DEB_CODE IS NOT NULL AND TRIM(c.DEB_CODE) != ''
                    ORDER BY Description ASC";

            var clients = (await conn.QueryAsync<dynamic>(clientsQuery)).ToList();

            // A NULL COMPLETED counts as 'N', so only contracts explicitly marked 'Y' are left
            // out. Each contract carries its DebCode so options can be tied to a client.
            var contractsQuery = @"
                    SELECT 
                        cnt.CONTRACTNO as Code, 
                        COALESCE(NULLIF(TRIM(cnt.CONTRACTNAME), ''), CAST(cnt.CONTRACTNO AS CHAR)) as Description,
                        cnt.DEBCODE as DebCode
                    FROM contracts cnt
                    WHERE cnt.CONTRACTNO IS NOT NULL AND COALESCE(cnt.COMPLETED, 'N') != 'Y'
                    ORDER BY Description ASC";

            var contracts = (await conn.QueryAsync<dynamic>(contractsQuery)).ToList();

            // Leaves out blank codes and the code '999999', the same codes the report queries
            // leave out of loadcons.
            var subcontractorsQuery = @"
                    SELECT DISTINCT 
                        s.CRNUMBER as Code, 
                        COALESCE(NULLIF(TRIM(s.CRNAME), ''), s.CRNUMBER) as Description
                    FROM subgeneralinfo s
                    WHERE s.CRNUMBER IS NOT NULL 
                      AND TRIM(s.CRNUMBER) != '' 
                      AND s.CRNUMBER != '999999'
                    ORDER BY Description ASC";

            var subcontractors = (await conn.QueryAsync<dynamic>(subcontractorsQuery)).ToList();

            // Dynamic rows serialise with the column aliases as property names, such as Code and
            // Description.
            return Ok(new
            {
                Company = company,
                Clients = clients,
                Contracts = contracts,
                Subcontractors = subcontractors
            });
        }
        catch (Exception ex)
        {
            // Any failure in any of the four queries ends the whole call with this 500 response,
            // so no partial lookups are returned.
            return StatusCode(500, new { Error = "Failed to load subcontractor profit/loss lookups", details = ex.Message });
        }
    }

    /// <summary>
    /// Loads every matching trip in one query, then builds the KPIs and the three breakdowns in
    /// memory from that list.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary([FromQuery] SubProfitLossFilterRequest req)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // The response echoes these snapped dates, so a caller can see the full months that
            // were covered.
            var (start, end) = SnapToMonthBoundaries(req.StartDate, req.EndDate);

            // The same base conditions are used by the drilldown and trend queries. Under SQL
            // comparison rules, a row whose CANCEL is NULL fails "!= 'Y'" and is left out, just
            // like cancelled rows.
            var whereClauses = new List<string>
            {
                "l.CANCEL != 'Y'",
                "l.SUBCODE IS NOT NULL",
                "TRIM(l.SUBCODE) != ''",
                "l.SUBCODE != '999999'",
                "l.LOADEDDATE >= @StartDate",
                "l.LOADEDDATE <= @EndDate"
            };

            // Only parameter names appear in the SQL text; the filter values travel as Dapper
            // parameters.
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", end);

            // A blank value or the literal "ALL" adds no condition. Any other value is trimmed and
            // matched exactly.
            if (!string.IsNullOrWhiteSpace(req.DebCode) && req.DebCode != "ALL")
            {
                whereClauses.Add("l.DEBCODE = @DebCode");
                parameters.Add("DebCode", req.DebCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(req.SubCode) && req.SubCode != "ALL")
            {
                whereClauses.Add("l.SUBCODE = @SubCode");
                parameters.Add("SubCode", req.SubCode.Trim());
            }

            // A contract filter is added only for a positive number, so 0 from a form means all
            // contracts.
            if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
            {
                whereClauses.Add("l.CONTRACTNO = @ContractNo");
                parameters.Add("ContractNo", req.ContractNo.Value);
            }

            // The list always holds the six base conditions, so the clause is never empty.
            var whereClause = "WHERE " + string.Join(" AND ", whereClauses);

            // LEFT JOINs keep trips that have no matching subcontractor, client or contract. In
            // that case the COALESCE fallbacks supply the raw code or a "Contract #" label as the
            // name.
            var tripsQuery = $@"
                    SELECT 
                        l.LOADCONNO as LoadconNo,
                        l.LOADEDDATE as LoadedDate,
                        TRIM(l.SUBCODE) as SubCode,
                        COALESCE(sg.CRNAME, l.SUBCODE) as SubName,
                        TRIM(l.DEBCODE) as DebCode,
                        COALESCE(cl.DEB_NAME, l.DEBCODE) as ClientName,
                        l.CONTRACTNO as ContractNo,
                        COALESCE(cnt.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO)) as ContractName,
                        COALESCE(l.CINVRATE, 0) as CustomerRate,
                        COALESCE(l.CINVTONS, 0) as CustomerTons,
                        COALESCE(l.CINVSUBT, 0) as RevenueExcl,
                        COALESCE(l.SINVRATE, 0) as SubRate,
                        COALESCE(l.SINVTONS, 0) as SubTons,
                        COALESCE(l.SINVSUBT, 0) as ExpensesExcl
                    FROM loadcons l
                    LEFT JOIN subgeneralinfo sg ON l.SUBCODE = sg.CRNUMBER
                    LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                    LEFT JOIN contracts cnt ON l.CONTRACTNO = cnt.CONTRACTNO
                    {whereClause}
                    ORDER BY l.LOADEDDATE DESC";

            // The rows are sorted newest first, so g.First() in each group below is that group's
            // most recent trip.
            var rawTrips = (await conn.QueryAsync<dynamic>(tripsQuery, parameters)).ToList();

            // 1. Compile KPIs
            decimal totalRevenue = rawTrips.Sum(l => (decimal)(l.RevenueExcl ?? 0m));
            decimal totalExpenses = rawTrips.Sum(l => (decimal)(l.ExpensesExcl ?? 0m));
            // Each total treats a null amount as 0, although the SQL already turns NULL into 0.
            decimal grossProfit = totalRevenue - totalExpenses;
            // Margin is profit as a percentage of revenue. Revenue 1000 and expenses 850 give a
            // profit of 150 and a margin of 15.00; revenue of 0 gives 0 instead of a division by
            // zero.
            decimal marginPercent = totalRevenue > 0 ? Math.Round((grossProfit / totalRevenue) * 100m, 2) : 0m;

            int totalLoads = rawTrips.Count;
            decimal totalCustomerTons = rawTrips.Sum(l => (decimal)(l.CustomerTons ?? 0m));
            decimal totalSubTons = rawTrips.Sum(l => (decimal)(l.SubTons ?? 0m));

            // Profit per customer ton. A profit of 150 over 30 tons gives 5.00.
            decimal avgMarginPerTon = totalCustomerTons > 0 ? Math.Round(grossProfit / totalCustomerTons, 2) : 0m;
            // Profit per trip. A profit of 150 over 4 loads gives 37.50.
            decimal avgProfitPerLoad = totalLoads > 0 ? Math.Round(grossProfit / totalLoads, 2) : 0m;

            var kpis = new SubProfitLossKpisDto
            {
                TotalRevenueExcl = totalRevenue,
                TotalSubExpensesExcl = totalExpenses,
                GrossProfit = grossProfit,
                ProfitMarginPercent = marginPercent,
                TotalLoads = totalLoads,
                TotalCustomerTons = totalCustomerTons,
                TotalSubTons = totalSubTons,
                AvgMarginPerTon = avgMarginPerTon,
                AvgProfitPerLoad = avgProfitPerLoad
            };

            // 2. Group by Contract
            var contractBreakdown = rawTrips.GroupBy(l => (int)(l.ContractNo ?? 0))
                .Select(g =>
                {
                    // Names come from the group's most recent trip. If a trip's joined name
                    // differs from others in the group, the newest one is shown.
                    var first = g.First();
                    decimal cgRevenue = g.Sum(l => (decimal)(l.RevenueExcl ?? 0m));
                    decimal cgExpenses = g.Sum(l => (decimal)(l.ExpensesExcl ?? 0m));
                    decimal cgProfit = cgRevenue - cgExpenses;
                    decimal cgTons = g.Sum(l => (decimal)(l.CustomerTons ?? 0m));
                    decimal cgSubTons = g.Sum(l => (decimal)(l.SubTons ?? 0m));
                    // Same margin rule as the KPIs, but over this contract's trips only.
                    decimal cgMargin = cgRevenue > 0 ? Math.Round((cgProfit / cgRevenue) * 100m, 2) : 0m;
                    // Average customer rate per customer ton. It is revenue divided by tons, not
                    // an average of the per-trip CINVRATE values.
                    decimal cgAvgCustRate = cgTons > 0 ? Math.Round(cgRevenue / cgTons, 2) : 0m;
                    // Averages expenses over sub tons instead of customer tons, since the
                    // subcontractor's invoiced tons can differ from the customer's.
                    decimal cgAvgSubRate = cgSubTons > 0 ? Math.Round(cgExpenses / cgSubTons, 2) : 0m;

                    return new ContractProfitLossRowDto
                    {
                        ContractNo = g.Key,
                        ContractName = (string)(first.ContractName ?? $"Contract #{g.Key}"),
                        DebCode = (string)(first.DebCode ?? ""),
                        ClientName = (string)(first.ClientName ?? ""),
                        TotalLoads = g.Count(),
                        CustomerTons = cgTons,
                        SubTons = cgSubTons,
                        RevenueExcl = cgRevenue,
                        ExpensesExcl = cgExpenses,
                        GrossProfit = cgProfit,
                        ProfitMarginPercent = cgMargin,
                        AvgCustomerRate = cgAvgCustRate,
                        AvgSubRate = cgAvgSubRate,
                        RateSpread = cgAvgCustRate - cgAvgSubRate,
                        ActiveSubCount = g.Select(l => (string)(l.SubCode ?? "")).Distinct().Count()
                    };
                })
                .OrderByDescending(c => c.RevenueExcl)
                .ToList();

            // 3. Group by Client
            var clientBreakdown = rawTrips.GroupBy(l => (string)(l.DebCode ?? ""))
                .Select(g =>
                {
                    // The code key is already trimmed by the SQL, so codes that differ only in
                    // padding fall into one group.
                    var first = g.First();
                    decimal cgRevenue = g.Sum(l => (decimal)(l.RevenueExcl ?? 0m));
                    decimal cgExpenses = g.Sum(l => (decimal)(l.ExpensesExcl ?? 0m));
                    decimal cgProfit = cgRevenue - cgExpenses;
                    decimal cgTons = g.Sum(l => (decimal)(l.CustomerTons ?? 0m));
                    decimal cgMargin = cgRevenue > 0 ? Math.Round((cgProfit / cgRevenue) * 100m, 2) : 0m;

                    return new ClientProfitLossRowDto
                    {
                        DebCode = g.Key,
                        ClientName = (string)(first.ClientName ?? g.Key),
                        ContractCount = g.Select(l => (int)(l.ContractNo ?? 0)).Distinct().Count(),
                        TotalLoads = g.Count(),
                        CustomerTons = cgTons,
                        RevenueExcl = cgRevenue,
                        ExpensesExcl = cgExpenses,
                        GrossProfit = cgProfit,
                        ProfitMarginPercent = cgMargin
                    };
                })
                .OrderByDescending(c => c.RevenueExcl)
                .ToList();

            // 4. Group by Subcontractor
            var subcontractorBreakdown = rawTrips.GroupBy(l => (string)(l.SubCode ?? ""))
                .Select(g =>
                {
                    // SubName falls back to the code only if the value is null. The SQL has
                    // already replaced a missing name with the raw SUBCODE.
                    var first = g.First();
                    decimal cgRevenue = g.Sum(l => (decimal)(l.RevenueExcl ?? 0m));
                    decimal cgExpenses = g.Sum(l => (decimal)(l.ExpensesExcl ?? 0m));
                    decimal cgProfit = cgRevenue - cgExpenses;
                    decimal cgCustTons = g.Sum(l => (decimal)(l.CustomerTons ?? 0m));
                    decimal cgSubTons = g.Sum(l => (decimal)(l.SubTons ?? 0m));
                    decimal cgMargin = cgRevenue > 0 ? Math.Round((cgProfit / cgRevenue) * 100m, 2) : 0m;
                    // Zero sub tons give an average rate of 0 instead of a division by zero.
                    decimal cgAvgSubRate = cgSubTons > 0 ? Math.Round(cgExpenses / cgSubTons, 2) : 0m;

                    return new SubcontractorProfitLossRowDto
                    {
                        SubCode = g.Key,
                        SubName = (string)(first.SubName ?? g.Key),
                        ContractCount = g.Select(l => (int)(l.ContractNo ?? 0)).Distinct().Count(),
                        TotalLoads = g.Count(),
                        CustomerTons = cgCustTons,
                        SubTons = cgSubTons,
                        RevenueExcl = cgRevenue,
                        ExpensesExcl = cgExpenses,
                        GrossProfit = cgProfit,
                        ProfitMarginPercent = cgMargin,
                        AvgSubRate = cgAvgSubRate
                    };
                })
                .OrderByDescending(s => s.RevenueExcl)
                .ToList();

            // Search filter
            if (!string.IsNullOrWhiteSpace(req.Search))
            {
                // Lowercasing both sides makes the match case-insensitive, and Contains finds the
                // text anywhere in a field.
                string q = req.Search.Trim().ToLowerInvariant();
                // A contract is kept if the text appears in its name, client name, client code or
                // the digits of its number, so "12" also matches contract 112.
                contractBreakdown = contractBreakdown.Where(c =>
                        c.ContractName.ToLowerInvariant().Contains(q) ||
                        c.ClientName.ToLowerInvariant().Contains(q) ||
                        c.ContractNo.ToString().Contains(q) ||
                        c.DebCode.ToLowerInvariant().Contains(q))
                    .ToList();

                // The search text is matched only against subcontractor name and code here. The
                // client list and the KPIs keep every trip, whatever the search text.
                subcontractorBreakdown = subcontractorBreakdown.Where(s =>
                        s.SubName.ToLowerInvariant().Contains(q) ||
                        s.SubCode.ToLowerInvariant().Contains(q))
                    .ToList();
            }

            // Dates go out as "yyyy-MM-dd" with no time part, though the end boundary used in SQL
            // was 23:59:59.
            return Ok(new
            {
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                Kpis = kpis,
                ContractTotals = contractBreakdown,
                ClientTotals = clientBreakdown,
                SubcontractorTotals = subcontractorBreakdown
            });
        }
        catch (Exception ex)
        {
            // The exception message is returned in details next to a fixed error text.
            return StatusCode(500, new { Error = "Failed to load subcontractor profit/loss summary", details = ex.Message });
        }
    }

    /// <summary>
    /// Returns individual trips for one slice of the report. All filters are optional and follow
    /// the same "ALL" and positive-number rules as the summary.
    /// </summary>
    [HttpGet("drilldown")]
    public async Task<IActionResult> GetDrilldown(
        [FromQuery] int? contractNo = null,
        [FromQuery] string? subCode = null,
        [FromQuery] string? debCode = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Snaps to whole months like the summary, so the drilldown covers the same months as
            // the summary it came from.
            var (start, end) = SnapToMonthBoundaries(startDate, endDate);
            var whereClauses = new List<string>
            {
                "l.CANCEL != 'Y'",
                "l.SUBCODE IS NOT NULL",
                "TRIM(l.SUBCODE) != ''",
                "l.SUBCODE != '999999'",
                "l.LOADEDDATE >= @StartDate",
                "l.LOADEDDATE <= @EndDate"
            };

            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", end);

            // Conditions are added in a different order than in the summary. That does not change
            // the result, because they are all joined with AND.
            if (contractNo.HasValue && contractNo.Value > 0)
            {
                whereClauses.Add("l.CONTRACTNO = @ContractNo");
                parameters.Add("ContractNo", contractNo.Value);
            }

            if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
            {
                whereClauses.Add("l.SUBCODE = @SubCode");
                parameters.Add("SubCode", subCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(debCode) && debCode != "ALL")
            {
                whereClauses.Add("l.DEBCODE = @DebCode");
                parameters.Add("DebCode", debCode.Trim());
            }

            var whereClause = "WHERE " + string.Join(" AND ", whereClauses);

            // WAYBILL falls back from the loading waybill to the offloading one, then to an empty
            // string. LIMIT 2000, applied after the newest-first sort, keeps only the 2000 most
            // recent trips.
            var query = $@"
                    SELECT 
                        l.LOADCONNO as LoadconNo,
                        l.LOADEDDATE as LoadedDate,
                        TRIM(l.DEBCODE) as DebCode,
                        COALESCE(cl.DEB_NAME, l.DEBCODE) as ClientName,
                        l.CONTRACTNO as ContractNo,
                        COALESCE(cnt.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO)) as ContractName,
                        TRIM(l.SUBCODE) as SubCode,
                        COALESCE(sg.CRNAME, l.SUBCODE) as SubName,
                        TRIM(l.REGNO) as RegNo,
                        COALESCE(TRIM(l.FLEETNO), '') as FleetNo,
                        COALESCE(TRIM(l.TRAILERA), '') as TrailerA,
                        COALESCE(TRIM(l.TRAILERB), '') as TrailerB,
                        COALESCE(TRIM(cmd.NAME), '') as Commodity,
                        COALESCE(TRIM(ld.NAME), '') as LoadingPoint,
                        COALESCE(TRIM(ofd.NAME), '') as OffloadingPoint,
                        COALESCE(TRIM(l.DRIVER), '') as Driver,
                        COALESCE(TRIM(l.LOADWAYBILL), TRIM(l.OFFLOADWAYBILL), '') as WaybillNo,
                        COALESCE(l.CINVRATE, 0) as CustomerRate,
                        COALESCE(l.CINVTONS, 0) as CustomerTons,
                        COALESCE(l.CINVSUBT, 0) as CustomerRevenue,
                        COALESCE(l.SINVRATE, 0) as SubRate,
                        COALESCE(l.SINVTONS, 0) as SubTons,
                        COALESCE(l.SINVSUBT, 0) as SubExpense
                    FROM loadcons l
                    LEFT JOIN subgeneralinfo sg ON l.SUBCODE = sg.CRNUMBER
                    LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                    LEFT JOIN contracts cnt ON l.CONTRACTNO = cnt.CONTRACTNO
                    LEFT JOIN commodities cmd ON l.COMMODITIESNO = cmd.NO
                    LEFT JOIN loadinginfo ld ON l.LOADINGNO = ld.LOADINGNO
                    LEFT JOIN loadinginfo ofd ON l.OFFLOADINGNO = ofd.LOADINGNO
                    {whereClause}
                    ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC
                    LIMIT 2000";

            // Because of the LIMIT, at most 2000 rows arrive here.
            var rawData = (await conn.QueryAsync<dynamic>(query, parameters)).ToList();

            // Each row gets its profit and margin here. Nulls from the dynamic row become empty
            // strings or zeros, so the DTO's string fields are never null.
            var rows = rawData.Select(l =>
            {
                decimal revenue = (decimal)(l.CustomerRevenue ?? 0m);
                decimal expense = (decimal)(l.SubExpense ?? 0m);
                decimal profit = revenue - expense;
                // The per-trip margin follows the same rule as the summary. Revenue 500 and
                // expense 450 give 10.00.
                decimal margin = revenue > 0 ? Math.Round((profit / revenue) * 100m, 2) : 0m;

                return new TripDrilldownDto
                {
                    LoadconNo = (int)l.LoadconNo,
                    LoadedDate = (DateTime?)l.LoadedDate,
                    DebCode = (string)(l.DebCode ?? ""),
                    ClientName = (string)(l.ClientName ?? ""),
                    ContractNo = (int)(l.ContractNo ?? 0),
                    ContractName = (string)(l.ContractName ?? ""),
                    SubCode = (string)(l.SubCode ?? ""),
                    SubName = (string)(l.SubName ?? ""),
                    RegNo = (string)(l.RegNo ?? ""),
                    FleetNo = (string)(l.FleetNo ?? ""),
                    TrailerA = (string)(l.TrailerA ?? ""),
                    TrailerB = (string)(l.TrailerB ?? ""),
                    Commodity = (string)(l.Commodity ?? ""),
                    LoadingPoint = (string)(l.LoadingPoint ?? ""),
                    OffloadingPoint = (string)(l.OffloadingPoint ?? ""),
                    Driver = (string)(l.Driver ?? ""),
                    WaybillNo = (string)(l.WaybillNo ?? ""),
                    CustomerRate = (decimal)(l.CustomerRate ?? 0m),
                    CustomerTons = (decimal)(l.CustomerTons ?? 0m),
                    CustomerRevenue = revenue,
                    SubRate = (decimal)(l.SubRate ?? 0m),
                    SubTons = (decimal)(l.SubTons ?? 0m),
                    SubExpense = expense,
                    ProfitLoss = profit,
                    MarginPercent = margin
                };
            }).ToList();

            // The totals add up only the returned rows, so when the 2000 limit is reached they
            // cover just those trips. Rows and Trips both hold the same list.
            return Ok(new
            {
                TotalRows = rows.Count,
                TotalRevenue = rows.Sum(t => t.CustomerRevenue),
                TotalSubExpenses = rows.Sum(t => t.SubExpense),
                TotalProfitLoss = rows.Sum(t => t.ProfitLoss),
                Rows = rows,
                Trips = rows
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Error = "Failed to load trip drilldown detail", details = ex.Message });
        }
    }

    /// <summary>
    /// Always covers the 12 calendar months ending with the current month, whatever dates the
    /// caller would pick.
    /// </summary>
    [HttpGet("trend-analysis")]
    public async Task<IActionResult> GetTrendAnalysis(
        [FromQuery] string? debCode = null,
        [FromQuery] string? subCode = null,
        [FromQuery] int? contractNo = null)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Determine dynamic 12-month range: [CurrentMonth - 11] -> [CurrentMonth]
            DateTime today = DateTime.Today;
            // The window starts on the first of the month eleven months back; if today is in May,
            // it starts on the first of June of the year before.
            var startMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-11);
            int daysInCurrentMonth = DateTime.DaysInMonth(today.Year, today.Month);
            // The end is the last second of the current month, so trips later in the month are
            // included.
            var endMonth = new DateTime(today.Year, today.Month, daysInCurrentMonth, 23, 59, 59);

            // These are the same base conditions as the summary and drilldown, so each month adds
            // up the same kind of trips.
            var whereClauses = new List<string>
            {
                "l.CANCEL != 'Y'",
                "l.SUBCODE IS NOT NULL",
                "TRIM(l.SUBCODE) != ''",
                "l.SUBCODE != '999999'",
                "l.LOADEDDATE >= @StartDate",
                "l.LOADEDDATE <= @EndDate"
            };

            var parameters = new DynamicParameters();
            parameters.Add("StartDate", startMonth);
            parameters.Add("EndDate", endMonth);

            if (!string.IsNullOrWhiteSpace(debCode) && debCode != "ALL")
            {
                whereClauses.Add("l.DEBCODE = @DebCode");
                parameters.Add("DebCode", debCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
            {
                whereClauses.Add("l.SUBCODE = @SubCode");
                parameters.Add("SubCode", subCode.Trim());
            }

            if (contractNo.HasValue && contractNo.Value > 0)
            {
                whereClauses.Add("l.CONTRACTNO = @ContractNo");
                parameters.Add("ContractNo", contractNo.Value);
            }

            var whereClause = "WHERE " + string.Join(" AND ", whereClauses);

            // SQL does the grouping and adds up tons, revenue and expenses per year and month.
            // Months with no trips return no row at all.
            var query = $@"
                    SELECT 
                        YEAR(l.LOADEDDATE) as Yr,
                        MONTH(l.LOADEDDATE) as Mo,
                        COUNT(*) as TotalLoads,
                        SUM(COALESCE(l.CINVTONS, 0)) as CustomerTons,
                        SUM(COALESCE(l.CINVSUBT, 0)) as RevenueExcl,
                        SUM(COALESCE(l.SINVSUBT, 0)) as ExpensesExcl
                    FROM loadcons l
                    {whereClause}
                    GROUP BY YEAR(l.LOADEDDATE), MONTH(l.LOADEDDATE)
                    ORDER BY Yr ASC, Mo ASC";

            var rawData = (await conn.QueryAsync<dynamic>(query, parameters)).ToList();

            // Backfill missing months with 0 defaults
            var trendList = new List<MonthlyTrendDto>();
            // Creates all 12 months first with zero values, so months with no trips still appear
            // in order.
            for (int i = 0; i < 12; i++)
            {
                var monthStart = startMonth.AddMonths(i);
                var yearMonth = monthStart.ToString("yyyy-MM");
                var monthLabel = monthStart.ToString("MMM yyyy");

                trendList.Add(new MonthlyTrendDto
                {
                    YearMonth = yearMonth,
                    MonthLabel = monthLabel,
                    TotalLoads = 0,
                    CustomerTons = 0m,
                    RevenueExcl = 0m,
                    ExpensesExcl = 0m,
                    GrossProfit = 0m,
                    ProfitMarginPercent = 0m
                });
            }

            // Maps "yyyy-MM" keys to the same objects held in trendList, so updating a dictionary
            // value also updates the list that is returned.
            var trendDict = trendList.ToDictionary(s => s.YearMonth, s => s);

            foreach (var row in rawData)
            {
                int yr = (int)row.Yr;
                int mo = (int)row.Mo;
                // Builds the key with four-digit years and two-digit months so it matches the
                // "yyyy-MM" keys; month 3 becomes "03".
                string key = $"{yr:D4}-{mo:D2}";

                // A row whose key is not among the 12 months is skipped.
                if (trendDict.TryGetValue(key, out var dto))
                {
                    dto.TotalLoads = (int)row.TotalLoads;
                    dto.CustomerTons = (decimal)(row.CustomerTons ?? 0m);
                    dto.RevenueExcl = (decimal)(row.RevenueExcl ?? 0m);
                    dto.ExpensesExcl = (decimal)(row.ExpensesExcl ?? 0m);
                    // Gross profit and margin are worked out here from the summed amounts, not
                    // taken from SQL.
                    dto.GrossProfit = dto.RevenueExcl - dto.ExpensesExcl;
                    // Same margin rule as the other endpoints. Revenue 2000 and expenses 1700 give
                    // 15.00.
                    dto.ProfitMarginPercent = dto.RevenueExcl > 0
                        ? Math.Round((dto.GrossProfit / dto.RevenueExcl) * 100m, 2)
                        : 0m;
                }
            }

            // Trend and TrendAnalysis both hold the same list of 12 entries.
            return Ok(new
            {
                StartDate = startMonth.ToString("yyyy-MM-dd"),
                EndDate = endMonth.ToString("yyyy-MM-dd"),
                Trend = trendList,
                TrendAnalysis = trendList
            });
        }
        catch (Exception ex)
        {
            // The exception message is returned in details next to a fixed error text.
            return StatusCode(500, new { Error = "Failed to load 12-month subcontractor trend analysis", details = ex.Message });
        }
    }

    #endregion
}
