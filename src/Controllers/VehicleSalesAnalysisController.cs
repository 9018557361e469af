/*
 * Builds a vehicle sales analysis over debtor invoices, credit notes and debit notes (TRANTYPE DI,
 * DC, DD) in audittrans, joined to loads, contracts, commodities and clients. It has three GET
 * endpoints: one loads the filter choices, one produces the report, and one returns a single
 * document's detail. Each request opens its own connection from the injected factory and runs
 * Dapper queries in sequence on it. The report endpoint turns the request filters into a
 * parameterised WHERE clause and reads one signed row per transaction. From those rows it builds
 * an overall summary, per-vehicle summaries and a vehicle, type and commodity hierarchy. Any
 * exception inside the try blocks becomes an HTTP 500 carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/reports/vehicle-sales-analysis")]
    public class VehicleSalesAnalysisController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// ASP.NET Core resolves the factory from dependency injection; the controller keeps no
        /// other state between requests.
        /// </summary>
        public VehicleSalesAnalysisController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Runs five queries one after another on a single connection, each awaited before the
        /// next. It returns periods, the latest period, vehicles, clients, commodities and the
        /// transaction date range, which feed the report's filter controls.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Fetch periods from AUDITTRANS restricted to TRANTYPE IN ('DI', 'DC', 'DD')
                var periodsQuery = @"
                    SELECT DISTINCT TRANPERIOD AS Period
                    FROM audittrans
                    WHERE TRANPERIOD IS NOT NULL AND TRANPERIOD > 190000 AND TRANPERIOD < 210000
                      AND TRANTYPE IN ('DI', 'DC', 'DD')
                    ORDER BY TRANPERIOD DESC;";

                // Periods are integers of the form year*100+month, which is why the query keeps
                // only values between 190000 and 210000 and the display text below splits them
                // with /100 and %100.
                var periods = await conn.QueryAsync<int>(periodsQuery);
                var periodList = periods.ToList();
                // The list is sorted descending, so the first element is the newest period;
                // FirstOrDefault yields 0 when no transaction has a period.
                var latestPeriod = periodList.FirstOrDefault();
                
                // With no periods in the data, the current month is used in the same form
                // (year*100+month) and added to the list, so the period picker always has at least
                // one entry to select.
                if (latestPeriod == 0)
                {
                    var currentMonth = DateTime.Today;
                    latestPeriod = currentMonth.Year * 100 + currentMonth.Month;
                    periodList.Add(latestPeriod);
                }

                // 2. Fetch Vehicles in ascending order, fetching FleetNumbers
                var vehiclesQuery = @"
                    SELECT DISTINCT l.REGNO AS RegNo, COALESCE(l.FLEETNO, '') AS FleetNo
                    FROM loadcons l
                    WHERE l.REGNO IS NOT NULL AND TRIM(l.REGNO) != ''
                    ORDER BY l.REGNO ASC
                    LIMIT 800;";

                // DISTINCT applies to the RegNo and FleetNo pair, so a registration recorded with
                // two fleet numbers appears twice. LIMIT 800 caps the list after sorting by RegNo.
                var vehicles = await conn.QueryAsync<dynamic>(vehiclesQuery);
                // Dynamic columns are cast to string up front; FleetNo is never null because of
                // the COALESCE. FleetIdentifier is "REG (FLEET)" when a fleet number exists and
                // the bare registration otherwise.
                var vehicleList = vehicles
                    .Select(v => new 
                    { 
                        RegNo = (string)v.RegNo,
                        FleetNo = (string)v.FleetNo,
                        FleetIdentifier = string.IsNullOrWhiteSpace((string)v.FleetNo) ? (string)v.RegNo : $"{(string)v.RegNo} ({(string)v.FleetNo})"
                    })
                    .ToList();

                // 3. Fetch Clients (Debtors)
                var clientsQuery = @"
                    SELECT DISTINCT c.DEB_CODE AS DebCode, c.DEB_NAME AS DebName
                    FROM clients c
                    WHERE c.DEB_CODE IS NOT NULL AND c.DEB_CODE != ''
                    ORDER BY c.DEB_NAME ASC;";

                // Clients are returned as dynamic rows whose DebCode and DebName aliases become
                // the JSON property names.
                var clients = await conn.QueryAsync<dynamic>(clientsQuery);
                var clientsList = clients.ToList();

                // 4. Fetch Commodities
                var commoditiesQuery = @"
                    SELECT NO AS CommodityNo, NAME AS CommodityName, 
                           COALESCE(ITEMCODE, '') AS ItemCode
                    FROM commodities
                    WHERE NAME IS NOT NULL AND TRIM(NAME) != ''
                    ORDER BY NAME ASC;";

                // Unlike the vehicle and client queries there is no DISTINCT here, so each
                // commodities row is returned once per row in the table.
                var commodities = await conn.QueryAsync<dynamic>(commoditiesQuery);
                var commoditiesList = commodities.ToList();

                // 5. Fetch Min/Max Dates
                var datesQuery = @"
                    SELECT MIN(TRANDATE) AS MinDate, MAX(TRANDATE) AS MaxDate
                    FROM audittrans
                    WHERE TRANDATE IS NOT NULL AND TRANDATE > '2000-01-01'
                      AND TRANTYPE IN ('DI', 'DC', 'DD');";

                // An aggregate without GROUP BY returns one row even when nothing matches, with
                // both columns NULL. The checks below therefore fall back to the first of January
                // of the current year and today.
                var dates = await conn.QueryFirstOrDefaultAsync<dynamic>(datesQuery);

                // Each period becomes a value and label pair, for example 202405 gives the text
                // "2024/05 (Period 202405)"; the :D2 format keeps single-digit months two
                // characters wide.
                return Ok(new
                {
                    Periods = periodList.Select(p => new { Value = p, Text = $"{p / 100}/{p % 100:D2} (Period {p})" }),
                    LatestPeriod = latestPeriod,
                    Vehicles = vehicleList.Select(v => new 
                    { 
                        RegNo = (string)v.RegNo, 
                        FleetNo = (string)v.FleetNo, 
                        FleetIdentifier = (string)v.FleetIdentifier 
                    }),
                    Clients = clientsList,
                    Commodities = commoditiesList,
                    Minimum = dates?.MinDate != null ? (DateTime)dates.MinDate : new DateTime(DateTime.Today.Year, 1, 1),
                    Maximum = dates?.MaxDate != null ? (DateTime)dates.MaxDate : DateTime.Today
                });
            }
            catch (Exception ex)
            {
                // Every failure, including a database error, becomes a 500 whose body carries the
                // exception message in details.
                return StatusCode(500, new { error = "Failed to load Vehicle Sales Analysis lookups", details = ex.Message });
            }
        }

        /// <summary>
        /// Builds the SQL filter from the query-string request, loads one signed row per
        /// transaction and shapes three views from that same list. The views are overall totals,
        /// per-vehicle summaries ranked by net sales, and a nested breakdown of vehicle,
        /// transaction type and commodity.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetReport([FromQuery] VehicleSalesAnalysisFilterRequest request)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // conditions collects fixed SQL fragments that are later joined with AND,
                // parameters carries every user-supplied value, and filterDesc is the
                // human-readable echo of the applied filters returned to the caller.
                var conditions = new List<string>();
                var parameters = new DynamicParameters();
                string filterDesc = "";

                // Restrict to invoices, credit notes and debit notes
                conditions.Add("a.TRANTYPE IN ('DI', 'DC', 'DD')");

                // Process filter mode (period or date)
                var mode = request.FilterMode?.ToLowerInvariant() ?? "period";
                // FilterMode is lowercased, so "Date" and "DATE" both select date mode. A null
                // FilterMode counts as period mode, and so does date mode with neither date given;
                // in those cases mode is overwritten to "period" so the response reports the
                // filter that was really applied.
                if (mode == "date" && (request.DateFrom.HasValue || request.DateTo.HasValue))
                {
                    // A missing bound defaults to one month before the end date or to today, so a one-sided date
                    // range still produces a closed interval.
                    var dTo = request.DateTo ?? DateTime.Today;
                    // When only DateTo is given, the range starts one calendar month earlier;
                    // AddMonths clamps the day, so a DateTo on the 31st of a month with 30 days in
                    // the prior month starts on the 30th.
                    var dFrom = request.DateFrom ?? dTo.AddMonths(-1);
                    conditions.Add("a.TRANDATE >= @DateFrom AND a.TRANDATE <= @DateTo");
                    parameters.Add("DateFrom", dFrom.Date);
                    // The upper bound becomes the last tick of the DateTo day, midnight of the
                    // following day minus one tick, so transactions timed at any hour on the end
                    // date still match; the lower bound has its time part removed.
                    parameters.Add("DateTo", dTo.Date.AddDays(1).AddTicks(-1));
                    filterDesc = $"Transactions From Date : {dFrom:yyyy/MM/dd} To Date : {dTo:yyyy/MM/dd}";
                }
                else
                {
                    mode = "period";
                    // Without PeriodFrom the current month is used in the year*100+month form;
                    // without PeriodTo the range is that single period.
                    var pFrom = request.PeriodFrom ?? (DateTime.Today.Year * 100 + DateTime.Today.Month);
                    var pTo = request.PeriodTo ?? pFrom;

                    // A reversed range is swapped rather than rejected, so 202406 to 202401 is
                    // queried as 202401 to 202406. Numeric order matches calendar order because of
                    // the year*100+month form.
                    if (pFrom > pTo)
                    {
                        var temp = pFrom;
                        pFrom = pTo;
                        pTo = temp;
                    }

                    conditions.Add("a.TRANPERIOD >= @PeriodFrom AND a.TRANPERIOD <= @PeriodTo");
                    parameters.Add("PeriodFrom", pFrom);
                    parameters.Add("PeriodTo", pTo);
                    filterDesc = $"Transactions From Financial Period : {pFrom} To Financial Period : {pTo}";
                }

                // Filter by specific transaction type
                var tranTypes = request.TranTypes?.ToUpperInvariant() ?? "ALL";
                if (tranTypes == "INVOICES")
                {
                    conditions.Add("a.TRANTYPE = 'DI'");
                    filterDesc += " [Invoices Only]";
                }
                else if (tranTypes == "CREDITS")
                {
                    conditions.Add("a.TRANTYPE = 'DC'");
                    filterDesc += " [Credit Notes Only]";
                }
                else if (tranTypes == "DEBITS")
                {
                    conditions.Add("a.TRANTYPE = 'DD'");
                    filterDesc += " [Debit Notes Only]";
                }

                // Extra optional filters
                if (!string.IsNullOrWhiteSpace(request.RegNo) && request.RegNo != "ALL")
                {
                    conditions.Add("(l.REGNO = @RegNo OR l.FLEETNO = @RegNo)");
                    parameters.Add("RegNo", request.RegNo.Trim());
                    filterDesc += $" Fleet: {request.RegNo}";
                }
                else
                {
                    filterDesc += " All Fleet Numbers";
                }

                // DebCode is compared with the transaction's ACCOUNT, the same column the clients
                // join uses; the description echoes the untrimmed value.
                if (!string.IsNullOrWhiteSpace(request.DebCode) && request.DebCode != "ALL")
                {
                    conditions.Add("a.ACCOUNT = @DebCode");
                    parameters.Add("DebCode", request.DebCode.Trim());
                    filterDesc += $" Client: {request.DebCode}";
                }
                else
                {
                    filterDesc += " All Client Accounts";
                }

                // Zero or negative values mean no commodity filter. The COALESCE matches the
                // commodities join below, so a load's own commodity takes precedence over its
                // contract's. This filter does not extend filterDesc.
                if (request.CommodityNo.HasValue && request.CommodityNo.Value > 0)
                {
                    conditions.Add("COALESCE(l.COMMODITIESNO, ct.COMMODITIESNO) = @CommodityNo");
                    parameters.Add("CommodityNo", request.CommodityNo.Value);
                }

                // Search text
                if (!string.IsNullOrWhiteSpace(request.Search))
                {
                    conditions.Add(@"(
                        a.TRANNO LIKE @Search 
                        OR a.ACCOUNT LIKE @Search 
                        OR c.DEB_NAME LIKE @Search 
                        OR l.REGNO LIKE @Search 
                        OR l.FLEETNO LIKE @Search 
                        OR cm.NAME LIKE @Search 
                        OR cm.ITEMCODE LIKE @Search
                        OR a.REASON LIKE @Search
                    )");
                    parameters.Add("Search", "%" + request.Search.Trim() + "%");
                }

                // The TRANTYPE IN condition is always added first, so the list is never empty and
                // the WHERE clause is always valid.
                var whereClause = string.Join(" AND ", conditions);

                // Only fixed condition strings from this method are spliced into the SQL; every
                // user value travels as a Dapper parameter. The stored sign of quantities and
                // amounts is discarded with ABS and then reapplied: credit notes become negative
                // and invoices and debit notes positive. A plain sum is therefore net sales, for
                // example 1000 invoiced - 200 credited + 50 debited = 850. AmountIncl falls back
                // to SUBTOTAL+VATAMOUNT; if either part is NULL that sum is NULL too, and the
                // value becomes 0. Loads are joined by load number when LOADDIESELORDER > 0,
                // otherwise by invoice number to the lowest load number on that invoice, so each
                // transaction gives one output row. Rows without a load get RegNo 'UNASSIGNED',
                // and the ORDER BY uses the same expression as the grouping key below.
                var query = $@"
                    SELECT 
                        a.AUTONO AS AutoNo,
                        a.TRANTYPE AS TranType,
                        a.TRANNO AS TranNo,
                        a.ACCOUNT AS AccountNo,
                        COALESCE(c.DEB_NAME, a.ACCOUNT) AS AccountName,
                        a.TRANDATE AS TranDate,
                        a.TRANPERIOD AS TranPeriod,
                        COALESCE(a.LINKEDINVNO, '') AS LinkedInvNo,
                        COALESCE(l.LOADCONNO, 0) AS LoadconNo,
                        COALESCE(a.REASON, '') AS Reason,
                        COALESCE(NULLIF(TRIM(l.REGNO), ''), 'UNASSIGNED') AS RegNo,
                        COALESCE(l.FLEETNO, '') AS FleetNo,
                        COALESCE(cm.NO, l.COMMODITIESNO, ct.COMMODITIESNO, 0) AS CommodityNo,
                        COALESCE(cm.NAME, 'General Freight') AS CommodityName,
                        COALESCE(cm.ITEMCODE, '') AS ItemCode,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.QTY, 0))
                            ELSE ABS(COALESCE(a.QTY, 0))
                        END AS Quantity,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.UNITPRICE, 0))
                            ELSE ABS(COALESCE(a.UNITPRICE, 0))
                        END AS UnitPrice,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.SUBTOTAL, 0))
                            ELSE ABS(COALESCE(a.SUBTOTAL, 0))
                        END AS AmountExcl,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.VATAMOUNT, 0))
                            ELSE ABS(COALESCE(a.VATAMOUNT, 0))
                        END AS VatAmount,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.CREDITAMOUNT, a.SUBTOTAL + a.VATAMOUNT, 0))
                            ELSE ABS(COALESCE(a.DEBITAMOUNT, a.SUBTOTAL + a.VATAMOUNT, 0))
                        END AS AmountIncl
                    FROM audittrans a
                    LEFT JOIN loadcons l ON (a.LOADDIESELORDER > 0 AND a.LOADDIESELORDER = l.LOADCONNO)
                                         OR (a.LOADDIESELORDER = 0 AND l.LOADCONNO = (
                                                SELECT MIN(l2.LOADCONNO) FROM loadcons l2
                                                WHERE l2.CINVOICENO = a.TRANNO))
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN commodities cm ON COALESCE(l.COMMODITIESNO, ct.COMMODITIESNO) = cm.NO
                    LEFT JOIN clients c ON a.ACCOUNT = c.DEB_CODE
                    WHERE {whereClause}
                    ORDER BY COALESCE(NULLIF(TRIM(l.REGNO), ''), 'UNASSIGNED') ASC, a.TRANTYPE ASC, cm.NAME ASC, a.TRANDATE ASC, a.TRANNO ASC;";

                // Dapper maps each column alias to the DTO property of the same name. TranTypeName
                // has no column, so it stays empty until the loop below fills it.
                var flatTransactions = (await conn.QueryAsync<VehicleTransactionRowDto>(query, parameters)).ToList();

                // 6. Build hierarchical report structures
                var summary = new VehicleSalesAnalysisSummaryDto
                {
                    TotalTransactions = flatTransactions.Count
                };

                // Populate Type summary stats
                foreach (var r in flatTransactions)
                {
                    // Transaction Type formatting
                    r.TranTypeName = r.TranType switch
                    {
                        "DI" => "Debtors Invoice",
                        "DC" => "Credit Note",
                        "DD" => "Debit Note",
                        _ => r.TranType
                    };

                    // Invoice and debit note rows are added with their signs as stored in the DTO,
                    // which the query made positive.
                    if (r.TranType == "DI")
                    {
                        summary.InvoiceCount++;
                        summary.InvoiceAmountExcl += r.AmountExcl;
                        summary.InvoiceVatAmount += r.VatAmount;
                        summary.InvoiceAmountIncl += r.AmountIncl;
                        summary.InvoiceTons += r.Quantity;
                    }
                    else if (r.TranType == "DC")
                    {
                        // Credit note rows arrive negative, so Math.Abs stores them as positive
                        // magnitudes in the credit buckets. For example, one invoice of 1000 and
                        // one credit of -200 give CreditNoteAmountExcl 200.
                        summary.CreditNoteCount++;
                        summary.CreditNoteAmountExcl += Math.Abs(r.AmountExcl);
                        summary.CreditNoteVatAmount += Math.Abs(r.VatAmount);
                        summary.CreditNoteAmountIncl += Math.Abs(r.AmountIncl);
                        summary.CreditNoteTons += Math.Abs(r.Quantity);
                    }
                    else if (r.TranType == "DD")
                    {
                        summary.DebitNoteCount++;
                        summary.DebitNoteAmountExcl += r.AmountExcl;
                        summary.DebitNoteVatAmount += r.VatAmount;
                        summary.DebitNoteAmountIncl += r.AmountIncl;
                        summary.DebitNoteTons += r.Quantity;
                    }

                    // The net totals add the signed values of every row whatever its type, so the
                    // example above gives NetSalesAmountExcl 800. These summary totals are not
                    // rounded, unlike the per-vehicle and per-group totals below.
                    summary.NetSalesAmountExcl += r.AmountExcl;
                    summary.NetVatAmount += r.VatAmount;
                    summary.NetSalesAmountIncl += r.AmountIncl;
                    summary.NetTons += r.Quantity;
                }

                // Group by Vehicle (RegNo)
                var vehicleGroups = flatTransactions.GroupBy(r => r.RegNo).ToList();

                // Pre-compute Vehicle Summaries (sorted by net sales amount excl VAT descending)
                var vehicleSummaries = vehicleGroups
                    .Select(g =>
                    {
                        // The first row with a non-blank fleet number sets the group's fleet
                        // number; if one registration has several fleet numbers, only the earliest
                        // in query order is shown.
                        var firstFleet = g.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.FleetNo))?.FleetNo ?? "";
                        var regKey = g.Key;
                        var displayName = string.IsNullOrWhiteSpace(firstFleet) ? regKey : $"{regKey} ({firstFleet})";

                        // Each group is split three ways here so that per-type counts and amounts
                        // can be taken without repeated filtering below.
                        var invs = g.Where(x => x.TranType == "DI").ToList();
                        var crns = g.Where(x => x.TranType == "DC").ToList();
                        var debns = g.Where(x => x.TranType == "DD").ToList();

                        return new VehicleSummaryDto
                        {
                            RegNo = regKey,
                            FleetNo = firstFleet,
                            DisplayName = displayName,
                            TotalTransactions = g.Count(),

                            InvoiceCount = invs.Count,
                            InvoiceAmountExcl = Math.Round(invs.Sum(x => x.AmountExcl), 2),

                            CreditNoteCount = crns.Count,
                            CreditNoteAmountExcl = Math.Round(crns.Sum(x => Math.Abs(x.AmountExcl)), 2),

                            DebitNoteCount = debns.Count,
                            DebitNoteAmountExcl = Math.Round(debns.Sum(x => x.AmountExcl), 2),

                            NetSalesAmountExcl = Math.Round(g.Sum(x => x.AmountExcl), 2),
                            NetTons = Math.Round(g.Sum(x => x.Quantity), 3),
                            TotalLoads = g.Select(x => x.LoadconNo).Where(x => x > 0).Distinct().Count()
                        };
                    })
                    .OrderByDescending(v => v.NetSalesAmountExcl)
                    .ToList();

                // Total Vehicles actively captured across all filters
                summary.TotalVehicles = vehicleSummaries.Count;

                var vehicleDetails = new List<VehicleDetailGroupDto>();

                // The rows are regrouped and sorted by registration key for the detail view,
                // independently of the summary list's sales order.
                var sortedVehicleGroups = flatTransactions
                    .GroupBy(r => r.RegNo)
                    .OrderBy(g => g.Key);

                foreach (var vehicleGroup in sortedVehicleGroups)
                {
                    // Grab the fleet number
                    var fleetNo = vehicleGroup.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.FleetNo))?.FleetNo ?? "";

                    // Prepare Vehicle Detail Group
                    var vehicleDetail = new VehicleDetailGroupDto
                    {
                        RegNo = vehicleGroup.Key,
                        FleetNo = fleetNo,
                        TotalCount = vehicleGroup.Count(),
                        TotalQuantity = Math.Round(vehicleGroup.Sum(x => x.Quantity), 3),
                        TotalAmountExcl = Math.Round(vehicleGroup.Sum(x => x.AmountExcl), 2),
                        TotalVatAmount = Math.Round(vehicleGroup.Sum(x => x.VatAmount), 2),
                        TotalAmountIncl = Math.Round(vehicleGroup.Sum(x => x.AmountIncl), 2)
                    };

                    // Group by Transaction Type (DI, DC, DD)
                    var typeGroups = vehicleGroup
                        .GroupBy(r => r.TranType)
                        .OrderBy(g => g.Key == "DI" ? 1 : g.Key == "DC" ? 2 : 3);

                    foreach (var typeGroup in typeGroups)
                    {
                        var tranTypeLabel = typeGroup.Key switch
                        {
                            "DI" => "SALES - INVOICES",
                            "DC" => "SALES - CREDIT NOTES",
                            "DD" => "SALES - DEBIT NOTES",
                            _ => $"SALES - {typeGroup.Key}"
                        };

                        // The label differs from TranTypeName on the rows: a group reads "SALES -
                        // INVOICES" while its rows read "Debtors Invoice".
                        var typeDetailGroup = new VehicleTranTypeGroupDto
                        {
                            TranType = typeGroup.Key,
                            TranTypeLabel = tranTypeLabel,
                            TotalCount = typeGroup.Count(),
                            TotalQuantity = Math.Round(typeGroup.Sum(x => x.Quantity), 3),
                            TotalAmountExcl = Math.Round(typeGroup.Sum(x => x.AmountExcl), 2),
                            TotalVatAmount = Math.Round(typeGroup.Sum(x => x.VatAmount), 2),
                            TotalAmountIncl = Math.Round(typeGroup.Sum(x => x.AmountIncl), 2)
                        };

                        // Group by Commodity / Item Code within this type
                        var commodityGroups = typeGroup
                            .GroupBy(r => new { r.CommodityNo, r.ItemCode, r.CommodityName })
                            .OrderBy(g => g.Key.CommodityName);

                        foreach (var commodityGroup in commodityGroups)
                        {
                            // With an item code the title reads "code - name", for example "X1 -
                            // Sand"; with a blank code it is the name alone.
                            var displayTitle = !string.IsNullOrWhiteSpace(commodityGroup.Key.ItemCode)
                                ? $"{commodityGroup.Key.ItemCode} - {commodityGroup.Key.CommodityName}".Trim()
                                : $"{commodityGroup.Key.CommodityName}";

                            // GroupBy keeps the original element order, so the Transactions list
                            // stays in the query's date and transaction number order within the
                            // commodity.
                            var itemSub = new VehicleItemSubtotalDto
                            {
                                CommodityNo = commodityGroup.Key.CommodityNo,
                                ItemCode = commodityGroup.Key.ItemCode,
                                CommodityName = commodityGroup.Key.CommodityName,
                                DisplayTitle = displayTitle,
                                Count = commodityGroup.Count(),
                                TotalQuantity = Math.Round(commodityGroup.Sum(x => x.Quantity), 3),
                                TotalAmountExcl = Math.Round(commodityGroup.Sum(x => x.AmountExcl), 2),
                                TotalVatAmount = Math.Round(commodityGroup.Sum(x => x.VatAmount), 2),
                                TotalAmountIncl = Math.Round(commodityGroup.Sum(x => x.AmountIncl), 2),
                                Transactions = commodityGroup.ToList()
                            };

                            typeDetailGroup.Items.Add(itemSub);
                        }

                        vehicleDetail.TransactionTypeGroups.Add(typeDetailGroup);
                    }

                    vehicleDetails.Add(vehicleDetail);
                }

                // Mode is the mode actually applied, so a request asking for date mode without
                // dates comes back as "period".
                return Ok(new VehicleSalesAnalysisResponseDto
                {
                    FilterDescription = filterDesc,
                    Mode = mode,
                    Summary = summary,
                    VehicleSummaries = vehicleSummaries,
                    Vehicles = vehicleDetails
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to generate Vehicle Sales Analysis report", details = ex.Message });
            }
        }

        /// <summary>
        /// Returns everything needed to display one document: its latest audit row with client
        /// details, related loads, additional invoice lines and the linked document. A blank number
        /// is rejected with 400 before any connection is opened.
        /// </summary>
        [HttpGet("doc-detail/{docNo}")]
        public async Task<IActionResult> GetDocumentDetail(string docNo)
        {
            if (string.IsNullOrWhiteSpace(docNo))
            {
                return BadRequest(new { error = "Document number is required." });
            }

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // The trimmed number is used in every query, while the error message below still
                // shows the raw route value.
                var cleanDocNo = docNo.Trim();

                // 1. Fetch Audit Transaction Header with Client Contact and VAT details
                var auditQuery = @"
                    SELECT a.*, c.DEB_NAME AS ClientName, ci.DEB_VAT_NO AS ClientVatNo,
                           ci.DEB_POSTAL_NO1 AS ClientAddress1, ci.DEB_POSTAL_NO2 AS ClientAddress2,
                           ci.DEB_CONTACT_PERSON1 AS ContactPerson, ci.DEB_TEL_NO1 AS TelNo,
                           ci.DEB_INVOICE_EMAIL AS InvoiceEmail
                    FROM audittrans a
                    LEFT JOIN clients c ON a.ACCOUNT = c.DEB_CODE
                    LEFT JOIN clients_info ci ON a.ACCOUNT = ci.DEB_CODE
                    WHERE a.TRANNO = @DocNo
                    ORDER BY a.AUTONO DESC
                    LIMIT 1;";

                // When several rows share the number, the one with the highest AUTONO is taken. If
                // none exists the header is null, yet the later queries still run and a 200 is
                // returned.
                var auditDoc = await conn.QueryFirstOrDefaultAsync<dynamic>(auditQuery, new { DocNo = cleanDocNo });
                // A missing header or a NULL LOADDIESELORDER both give 0, which the loads query
                // treats as no direct load reference.
                int loadNo = Convert.ToInt32(auditDoc?.LOADDIESELORDER ?? 0);

                // 2. Fetch associated loads (loadcons)
                var loadsQuery = @"
                    SELECT l.*, cm.NAME AS CommodityName, cm.ITEMCODE AS CommodityItemCode,
                           COALESCE(cm.STORE, 0) AS StoreNo, ct.CONTRACTNAME AS ContractName,
                           s.CRNAME AS SubcontractorName
                    FROM loadcons l
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
                    WHERE l.CINVOICENO = @DocNo
                       OR (l.LOADCONNO = @LoadNo AND @LoadNo > 0)
                    ORDER BY l.LOADCONNO ASC;";

                // Loads are matched by invoice number or by the header's load number. The @LoadNo
                // > 0 guard stops a zero from matching a load numbered 0. Unlike the report's
                // join, all loads on the invoice are returned, not just the lowest numbered one.
                var loads = (await conn.QueryAsync<dynamic>(loadsQuery, new { DocNo = cleanDocNo, LoadNo = loadNo })).ToList();

                // 3. Fetch additional invoice lines
                var additionalQuery = @"
                    SELECT * 
                    FROM multiinvoiceadditional 
                    WHERE CINVOICENO = @DocNo 
                    ORDER BY AUTONO ASC;";

                // Additional lines are read as dynamic rows with every column, in AUTONO order.
                var additionalLines = (await conn.QueryAsync<dynamic>(additionalQuery, new { DocNo = cleanDocNo })).ToList();

                // 4. Fetch Linked Invoice / Document Details (if LINKEDINVNO is populated)
                dynamic? linkedInvoice = null;
                // A missing header or NULL LINKEDINVNO becomes an empty string, so no linked
                // lookup is attempted.
                string? linkedInvNo = auditDoc?.LINKEDINVNO ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(linkedInvNo))
                {
                    var linkedInvQuery = @"
                        SELECT a.TRANNO AS InvoiceNo, a.TRANDATE AS InvoiceDate, 
                               a.SUBTOTAL AS Subtotal, a.VATAMOUNT AS VatAmount, 
                               a.DEBITAMOUNT AS TotalIncl, a.REASON AS Reason
                        FROM audittrans a
                        WHERE a.TRANNO = @LinkedNo
                        LIMIT 1;";

                    // The lookup is by number alone with no type filter; the result stays null
                    // when no row matches.
                    linkedInvoice = await conn.QueryFirstOrDefaultAsync<dynamic>(linkedInvQuery, new { LinkedNo = linkedInvNo });
                }

                // Without a header the type defaults to DI. The invoice label here is "Tax
                // Invoice", not the report's "Debtors Invoice".
                string tranType = auditDoc?.TRANTYPE != null ? (string)auditDoc.TRANTYPE : "DI";
                string tranTypeLabel = tranType switch
                {
                    "DI" => "Tax Invoice",
                    "DC" => "Credit Note",
                    "DD" => "Debit Note",
                    _ => tranType
                };

                // Header is the full dynamic audittrans row, with every column plus the client
                // contact and VAT aliases; loads and additional lines are passed through
                // unchanged.
                return Ok(new
                {
                    DocNo = cleanDocNo,
                    TranType = tranType,
                    TranTypeLabel = tranTypeLabel,
                    Header = auditDoc,
                    Loads = loads,
                    AdditionalLines = additionalLines,
                    LinkedInvoice = linkedInvoice
                });
            }
            catch (Exception ex)
            {
                // The message embeds the untrimmed route value so the caller can see which
                // document failed.
                return StatusCode(500, new { error = $"Failed to load document details for {docNo}", details = ex.Message });
            }
        }

        // DTO Models
        public class VehicleSalesAnalysisFilterRequest
        {
            /// <summary>
            /// Periods use the year*100+month form. They are read only in period mode, and a
            /// reversed pair is swapped before use.
            /// </summary>
            public int? PeriodFrom { get; set; }
            public int? PeriodTo { get; set; }
            /// <summary>
            /// Read only when FilterMode is "date", and at least one must be set or period mode is
            /// used instead.
            /// </summary>
            public DateTime? DateFrom { get; set; }
            public DateTime? DateTo { get; set; }
            public string FilterMode { get; set; } = "period"; // "period" or "date"
            public string? RegNo { get; set; } // Optional: Filter by single vehicle
            public string? DebCode { get; set; } // Optional: Filter by client account
            /// <summary>
            /// Null, zero or negative means all commodities.
            /// </summary>
            public int? CommodityNo { get; set; } // Optional: Filter by commodity
            public string TranTypes { get; set; } = "ALL"; // ALL, INVOICES, CREDITS, DEBITS
            /// <summary>
            /// Matched as a contains pattern against document, account, client, vehicle, fleet,
            /// commodity, item code and reason columns.
            /// </summary>
            public string? Search { get; set; } // Free text search
        }

        /// <summary>
        /// Credit fields hold positive magnitudes, while invoice and debit fields keep the positive
        /// values from the query. Net fields are signed sums across all rows; none of these values
        /// are rounded.
        /// </summary>
        public class VehicleSalesAnalysisSummaryDto
        {
            public int TotalVehicles { get; set; }
            public int TotalTransactions { get; set; }

            // Invoices
            public int InvoiceCount { get; set; }
            public decimal InvoiceAmountExcl { get; set; }
            public decimal InvoiceVatAmount { get; set; }
            public decimal InvoiceAmountIncl { get; set; }
            public decimal InvoiceTons { get; set; }

            // Credit Notes
            public int CreditNoteCount { get; set; }
            /// <summary>
            /// Stored via Math.Abs, so credit notes read as positive here even though their rows
            /// are negative.
            /// </summary>
            public decimal CreditNoteAmountExcl { get; set; }
            public decimal CreditNoteVatAmount { get; set; }
            public decimal CreditNoteAmountIncl { get; set; }
            public decimal CreditNoteTons { get; set; }

            // Debit Notes
            public int DebitNoteCount { get; set; }
            public decimal DebitNoteAmountExcl { get; set; }
            public decimal DebitNoteVatAmount { get; set; }
            public decimal DebitNoteAmountIncl { get; set; }
            public decimal DebitNoteTons { get; set; }

            // Net Sales (Invoices - Credits + Debits)
            public decimal NetSalesAmountExcl { get; set; }
            public decimal NetVatAmount { get; set; }
            public decimal NetSalesAmountIncl { get; set; }
            public decimal NetTons { get; set; }
        }

        /// <summary>
        /// One entry per RegNo group, ranked by NetSalesAmountExcl descending; amounts exclude VAT
        /// and are rounded to 2 decimals, tons to 3.
        /// </summary>
        public class VehicleSummaryDto
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;

            public int TotalTransactions { get; set; }

            public int InvoiceCount { get; set; }
            public decimal InvoiceAmountExcl { get; set; }

            public int CreditNoteCount { get; set; }
            public decimal CreditNoteAmountExcl { get; set; }

            public int DebitNoteCount { get; set; }
            public decimal DebitNoteAmountExcl { get; set; }

            public decimal NetSalesAmountExcl { get; set; }
            public decimal NetTons { get; set; }

            /// <summary>
            /// Distinct non-zero load numbers among the vehicle's transactions.
            /// </summary>
            public int TotalLoads { get; set; }
        }

        /// <summary>
        /// One row per audit transaction. Quantity, price and amounts are negative for credit notes
        /// and positive otherwise, whatever sign the database stored.
        /// </summary>
        public class VehicleTransactionRowDto
        {
            public int AutoNo { get; set; }
            public string TranType { get; set; } = string.Empty;
            /// <summary>
            /// Filled in by the report loop from TranType, not by the query.
            /// </summary>
            public string TranTypeName { get; set; } = string.Empty;
            public string TranNo { get; set; } = string.Empty;
            public string AccountNo { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public DateTime TranDate { get; set; }
            public int TranPeriod { get; set; }
            public string LinkedInvNo { get; set; } = string.Empty;
            /// <summary>
            /// 0 when no load was joined to the transaction.
            /// </summary>
            public int LoadconNo { get; set; }
            public string Reason { get; set; } = string.Empty;

            // Vehicle / Fleet info
            public string RegNo { get; set; } = string.Empty;
            /// <summary>
            /// Empty when the load has no fleet number or no load was joined.
            /// </summary>
            public string FleetNo { get; set; } = string.Empty;

            // Commodity & Item specifics
            public int CommodityNo { get; set; }
            /// <summary>
            /// "General Freight" when neither the load nor its contract yields a known commodity.
            /// </summary>
            public string CommodityName { get; set; } = string.Empty;
            public string ItemCode { get; set; } = string.Empty;
            /// <summary>
            /// Signed like the amounts, and summed into the tons totals.
            /// </summary>
            public decimal Quantity { get; set; }
            public decimal UnitPrice { get; set; }

            // Financial values
            public decimal AmountExcl { get; set; }
            public decimal VatAmount { get; set; }
            public decimal AmountIncl { get; set; }
        }

        /// <summary>
        /// Totals for one commodity within one transaction type of one vehicle, with the
        /// contributing rows attached.
        /// </summary>
        public class VehicleItemSubtotalDto
        {
            public int CommodityNo { get; set; }
            public string ItemCode { get; set; } = string.Empty;
            public string CommodityName { get; set; } = string.Empty;
            public string DisplayTitle { get; set; } = string.Empty;

            public int Count { get; set; }
            public decimal TotalQuantity { get; set; }
            public decimal TotalAmountExcl { get; set; }
            public decimal TotalVatAmount { get; set; }
            public decimal TotalAmountIncl { get; set; }

            /// <summary>
            /// The rows in query order, so detail lines can be listed under each subtotal.
            /// </summary>
            public List<VehicleTransactionRowDto> Transactions { get; set; } = new List<VehicleTransactionRowDto>();
        }

        /// <summary>
        /// Totals for one transaction type of one vehicle; Items is ordered by commodity name.
        /// </summary>
        public class VehicleTranTypeGroupDto
        {
            public string TranType { get; set; } = string.Empty;
            public string TranTypeLabel { get; set; } = string.Empty;

            public int TotalCount { get; set; }
            public decimal TotalQuantity { get; set; }
            public decimal TotalAmountExcl { get; set; }
            public decimal TotalVatAmount { get; set; }
            public decimal TotalAmountIncl { get; set; }

            public List<VehicleItemSubtotalDto> Items { get; set; } = new List<VehicleItemSubtotalDto>();
        }

        /// <summary>
        /// Totals for one vehicle across all its types; the vehicles list is ordered by
        /// registration key.
        /// </summary>
        public class VehicleDetailGroupDto
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;

            public int TotalCount { get; set; }
            public decimal TotalQuantity { get; set; }
            public decimal TotalAmountExcl { get; set; }
            public decimal TotalVatAmount { get; set; }
            public decimal TotalAmountIncl { get; set; }

            public List<VehicleTranTypeGroupDto> TransactionTypeGroups { get; set; } = new List<VehicleTranTypeGroupDto>();
        }

        public class VehicleSalesAnalysisResponseDto
        {
            /// <summary>
            /// "period" or "date", whichever filter the report actually applied.
            /// </summary>
            public string Mode { get; set; } = "period";
            public string FilterDescription { get; set; } = string.Empty;
            public VehicleSalesAnalysisSummaryDto Summary { get; set; } = new VehicleSalesAnalysisSummaryDto();
            public List<VehicleSummaryDto> VehicleSummaries { get; set; } = new List<VehicleSummaryDto>();
            public List<VehicleDetailGroupDto> Vehicles { get; set; } = new List<VehicleDetailGroupDto>();
        }
    }
}
