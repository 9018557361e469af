/*
 * Builds a per-vehicle report for one sub-contractor over an optional date range by combining trip
 * loads, diesel fills and washbay orders, all read through Dapper over one connection. After input
 * validation and an authorization gate, the endpoint looks up the company name and turns the date
 * arguments into three SQL date filters. It then runs the load, diesel and washbay queries in turn
 * with one shared parameter object. Each result set is walked once to shape rows and add up
 * totals, and those totals feed a final stats block with profit, cost percentages and fuel
 * efficiency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        /// <summary>
        /// Returns 400 when subCode or regNo is blank, 403 when the authorization check fails, and
        /// otherwise 200 with company info, the resolved date range, three row lists and stats.
        /// startDate and endDate are free-form strings, and either one equal to "all" in any letter
        /// case turns off date filtering.
        /// </summary>
        [HttpGet("portal/vehicle-detail")]
        public async Task<IActionResult> GetVehicleDetail([FromQuery] string subCode, [FromQuery] string regNo, [FromQuery] string? startDate = null, [FromQuery] string? endDate = null)
        {
            if (string.IsNullOrWhiteSpace(subCode) || string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest(new { error = "SubCode and RegNo are required." });
            }

            // One connection serves the name lookup and all three queries, and the using
            // declaration disposes it when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            // The check runs before any data query, so a caller who fails it gets neither rows nor
            // the company name.
            if (!await IsAuthorizedForSubCodeAsync(connection, subCode))
            {
                return Forbid();
            }

            // Fetch sub-contractor name
            var subInfoRow = await connection.QueryFirstOrDefaultAsync(
                @"
                SELECT 
                    CRNUMBER AS SubCode,
                    CRNAME AS CompanyName,
                    CRE_REG_NO AS RegNo,
                    CRE_VAT_NO AS VatNo
                FROM subgeneralinfo
                WHERE CRNUMBER = @SubCode
                LIMIT 1",
                new { SubCode = subCode });

            // When no subgeneralinfo row matches, the sub-contractor code itself stands in as the
            // company name in the response.
            string companyName = subInfoRow?.CompanyName ?? subCode;

            // Either argument being "all" is enough, and the other argument is then ignored.
            bool isAllDates = string.Equals(startDate, "all", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(endDate, "all", StringComparison.OrdinalIgnoreCase);

            // Date parsing & clause selection
            DateTime parsedStart = DateTime.MinValue;
            // MinValue and MaxValue stay in place when no filter applies. The SQL then never reads
            // them, but they still reach the response's dateRange as formatted strings unless
            // isAllDates is set.
            DateTime parsedEnd = DateTime.MaxValue;
            // The three clauses stay empty unless a start date parses, which leaves every query
            // unfiltered by date.
            string dateClause = "";
            string dieselDateClause = "";
            string washbayDateClause = "";

            if (!isAllDates && !string.IsNullOrWhiteSpace(startDate))
            {
                // An unparsable startDate is not reported as an error; it falls through to the
                // unfiltered case.
                if (DateTime.TryParse(startDate, out DateTime validStart))
                {
                    parsedStart = validStart.Date;
                    // A missing or unparsable endDate defaults to one month after the start less
                    // one day, so a start on the 15th of a month gives an end on the 14th of the
                    // next month. Both bounds are cut to their date part, and BETWEEN includes
                    // both ends.
                    DateTime validEnd = !string.IsNullOrWhiteSpace(endDate) && DateTime.TryParse(endDate, out DateTime parsedEndDt) ? parsedEndDt.Date : parsedStart.AddMonths(1).AddDays(-1);
                    parsedEnd = validEnd;
                    // Each table takes its effective date from the first non-null of several date
                    // columns. The clause texts are constants, and only the bound dates travel as
                    // parameters.
                    dateClause = "AND COALESCE(l.ALLOCATEDDATE, l.OFFLOADEDDATE, l.LOADEDDATE) BETWEEN @StartDate AND @EndDate";
                    dieselDateClause = "AND COALESCE(d.ORDERDATE, d.CRE_DATE, d.INVOICEDATE) BETWEEN @StartDate AND @EndDate";
                    // DATE() reduces the capture timestamp to a date so it compares like the other
                    // date columns against the date-only bounds.
                    washbayDateClause = "AND COALESCE(w.ORDERDATE, w.CINVDATE, w.SINVDATE, DATE(w.CAPTUREDATETIME)) BETWEEN @StartDate AND @EndDate";
                }
            }

            // One anonymous object binds all three queries, and its dates are sent as yyyy-MM-dd
            // strings.
            var queryParams = new
            {
                SubCode = subCode,
                RegNo = regNo.Trim(),
                StartDate = parsedStart.ToString("yyyy-MM-dd"),
                EndDate = parsedEnd.ToString("yyyy-MM-dd")
            };

            // 1. Fetch Extended Loadcon Details
            var loadsQuery = $@"
                SELECT 
                    l.LOADCONNO AS LoadconNo,
                    l.LOADEDDATE AS LoadedDate,
                    l.OFFLOADEDDATE AS OffloadedDate,
                    l.ALLOCATEDDATE AS AllocatedDate,
                    l.DRIVER AS Driver,
                    l.CONTRACTNO AS ContractNo,
                    COALESCE(c.CONTRACTNAME, '') AS ContractName,
                    COALESCE(li_load.NAME, '') AS LoadingName,
                    COALESCE(li_off.NAME, '') AS OffloadingName,
                    COALESCE(l.KILOREADING, 0) AS LoadingKm,
                    COALESCE(l.KILOOFFLOAD, 0) AS OffloadingKm,
                    COALESCE(l.TOTALKILO, 0) AS TotalKilo,
                    COALESCE(l.SINVRATE, 0) AS SubRate,
                    COALESCE(NULLIF(l.SINVTONS, 0), NULLIF(l.OFFMASS, 0), NULLIF(l.LOADMASS, 0), 0) AS SubTons,
                    COALESCE(l.SINVSUBT, 0) AS SubTotal,
                    COALESCE(l.SINVOICENO, '') AS SInvoiceNo,
                    l.LOADED AS Loaded,
                    l.OFFLOADED AS Offloaded,
                    l.SINVOICED AS SInvoiced
                FROM loadcons l
                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN loadinginfo li_load ON COALESCE(NULLIF(l.LOADINGNO, 0), c.LOADINGNO) = li_load.LOADINGNO
                LEFT JOIN loadinginfo li_off ON COALESCE(NULLIF(l.OFFLOADINGNO, 0), c.OFFLOADINGNO) = li_off.LOADINGNO
                WHERE l.SUBCODE = @SubCode 
                  AND TRIM(UPPER(l.REGNO)) = TRIM(UPPER(@RegNo))
                  AND (l.CANCEL IS NULL OR l.CANCEL != 'Y')
                  {dateClause}
                ORDER BY COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE) ASC, l.LOADCONNO ASC";

            // Loads come back oldest-first, which the odometer chaining below depends on.
            // Cancelled loads are excluded, and a load's zero loading or offloading point falls
            // back to its contract's point. SubTons takes the first non-zero value of invoiced
            // tons, offload mass and load mass.
            var rawLoads = await connection.QueryAsync(loadsQuery, queryParams);
            var loadsList = rawLoads.ToList();

            var loadsData = new List<object>();
            // Holds the offloading odometer of the most recent earlier load that had one, linking
            // consecutive trips so empty running can be measured.
            int? lastOdometer = null;
            
            // These running totals cover every returned load and are copied into stats at the end.
            double totalTransportKm = 0;
            double totalEmptyKm = 0;
            decimal totalSubRevenue = 0;
            double totalTons = 0;

            foreach (var row in loadsList)
            {
                // Null readings become 0, and the checks below treat 0 as no reading.
                int loadOdo = Convert.ToInt32(row.LoadingKm ?? 0);
                int offOdo = Convert.ToInt32(row.OffloadingKm ?? 0);
                double totalRowKm = Convert.ToDouble(row.TotalKilo ?? 0);

                // Use the odometer delta when it is plausible (under 50000 km), otherwise fall back to TotalKilo
                double transportKm = 0;
                // For example, loading at 120000 and offloading at 120450 gives 450 km. A zero or
                // backwards reading, or a jump of 50000 km or more, uses TotalKilo instead. If
                // TotalKilo is also zero, the trip counts 0 km.
                if (offOdo > loadOdo && loadOdo > 0 && (offOdo - loadOdo) < 50000)
                {
                    transportKm = offOdo - loadOdo;
                }
                else if (totalRowKm > 0)
                {
                    transportKm = totalRowKm;
                }

                // Compute Empty Km (deadhead) from the delta between previous trip's offOdo and this trip's loadOdo
                int emptyKmRow = 0;
                // For example, a previous offload at 120450 and this load at 120600 give 150 empty
                // km. The first load, a missing reading, a backwards reading or a gap of 10000 km
                // or more all give 0.
                if (lastOdometer.HasValue && lastOdometer.Value > 0 && loadOdo > lastOdometer.Value && (loadOdo - lastOdometer.Value) < 10000)
                {
                    emptyKmRow = loadOdo - lastOdometer.Value;
                }

                // Only non-zero offload readings move the chain forward, so a load without one is
                // skipped and the next load is compared with the last known reading.
                if (offOdo > 0)
                {
                    lastOdometer = offOdo;
                }

                decimal subTotal = Convert.ToDecimal(row.SubTotal ?? 0);
                double subTons = Convert.ToDouble(row.SubTons ?? 0);

                totalTransportKm += transportKm;
                totalEmptyKm += emptyKmRow;
                totalSubRevenue += subTotal;
                totalTons += subTons;

                string loadingPoint = Convert.ToString(row.LoadingName ?? "");
                string offloadingPoint = Convert.ToString(row.OffloadingName ?? "");
                string routeLabel = "";
                if (!string.IsNullOrWhiteSpace(loadingPoint) && !string.IsNullOrWhiteSpace(offloadingPoint))
                {
                    routeLabel = loadingPoint + " to " + offloadingPoint;
                }
                else if (!string.IsNullOrWhiteSpace(loadingPoint))
                {
                    routeLabel = loadingPoint;
                }
                else if (!string.IsNullOrWhiteSpace(offloadingPoint))
                {
                    routeLabel = offloadingPoint;
                }
                else
                {
                    // With neither location name present, the route label falls back to the
                    // contract name, or to "-" when that is null.
                    routeLabel = (string)(row.ContractName ?? "-");
                }

                // Dates go out as yyyy-MM-dd strings or null, and the odometer readings are sent
                // as the integers used in the calculations above.
                loadsData.Add(new
                {
                    loadconNo = row.LoadconNo,
                    loadedDate = row.LoadedDate == null ? null : ((DateTime)row.LoadedDate).ToString("yyyy-MM-dd"),
                    offloadedDate = row.OffloadedDate == null ? null : ((DateTime)row.OffloadedDate).ToString("yyyy-MM-dd"),
                    driverName = Convert.ToString(row.Driver ?? "-"),
                    contractNo = row.ContractNo,
                    contractName = (string)(row.ContractName ?? ""),
                    loadingName = loadingPoint,
                    offloadingName = offloadingPoint,
                    routeLabel = routeLabel,
                    loadingKm = loadOdo,
                    offloadingKm = offOdo,
                    transportKm = transportKm,
                    emptyKm = emptyKmRow,
                    subRate = Convert.ToDecimal(row.SubRate ?? 0),
                    subTons = subTons,
                    subTotal = subTotal,
                    sInvoiceNo = Convert.ToString(row.SInvoiceNo ?? "")
                });
            }

            // Reverse loadsData so the most recent trips come first
            loadsData.Reverse();

            // 2. Fetch Detailed Diesel Transactions
            var dieselQuery = $@"
                SELECT 
                    d.ODERNO AS OrderNo,
                    COALESCE(d.ORDERDATE, d.INVOICEDATE) AS OrderDate,
                    d.INVOICEDATE AS InvoiceDate,
                    CASE WHEN d.INVOICED = 'Y' THEN COALESCE(d.INVOICELITERS, d.ORDERLITER, 0) ELSE COALESCE(d.ORDERLITER, 0) END AS Liters,
                    CASE WHEN d.INVOICED = 'Y' THEN COALESCE(d.INVOICEPRICE, d.DEPOTPRICE, 0) ELSE COALESCE(d.DEPOTPRICE, 0) END AS Price,
                    CASE WHEN d.INVOICED = 'Y' THEN COALESCE(d.INVOICEAMOUNT, d.ORDERAMOUNT, 0) ELSE COALESCE(d.ORDERAMOUNT, 0) END AS TotalAmount,
                    COALESCE(d.ODOREADING, 0) AS OdoReading,
                    COALESCE(d.INVOICENUMBER, '') AS InvoiceNumber,
                    d.INVOICED AS Invoiced,
                    d.DEPOTCODE AS DepotCode
                FROM dieseltrans d
                WHERE d.SUBCODE = @SubCode 
                  AND TRIM(UPPER(d.HORSEREGNO)) = TRIM(UPPER(@RegNo))
                  AND (d.CANCELORDER IS NULL OR d.CANCELORDER != 'Y')
                  {dieselDateClause}
                ORDER BY COALESCE(d.ORDERDATE, d.INVOICEDATE) ASC, d.ODOREADING ASC, d.ODERNO ASC";

            // Diesel rows come oldest-first, ordered by date, then odometer, then order number, so
            // each fill can be compared with the one before it. Liters, price and amount take the
            // invoiced values when INVOICED is 'Y' and the order values otherwise.
            var rawDiesel = await connection.QueryAsync(dieselQuery, queryParams);
            var dieselList = rawDiesel.ToList();

            var dieselData = new List<object>();
            // Holds the last non-zero odometer seen among earlier fills, chained the same way as
            // lastOdometer for loads.
            int? lastOdoReading = null;
            double totalFuelKm = 0;
            double totalLiters = 0;
            decimal totalFuelCost = 0;

            foreach (var row in dieselList)
            {
                int odoReading = Convert.ToInt32(row.OdoReading ?? 0);
                int diffKm = 0;
                double kmPerL = 0;

                // Logical fuel-distance differential calculation
                if (lastOdoReading.HasValue && lastOdoReading.Value > 0 && odoReading > lastOdoReading.Value && (odoReading - lastOdoReading.Value) < 50000)
                {
                    // For example, a previous reading of 200000 and this one of 200800 with 400 L
                    // give 800 km and 2.0 km/L, with the current fill's liters as the divisor. The
                    // first fill, a zero or backwards reading, or a jump of 50000 km or more
                    // leaves both values at 0.
                    diffKm = odoReading - lastOdoReading.Value;
                    double liters = Convert.ToDouble(row.Liters ?? 0);
                    if (liters > 0)
                    {
                        kmPerL = Math.Round(diffKm / liters, 2);
                    }
                }

                // As with loads, a zero reading does not reset the chain.
                if (odoReading > 0)
                {
                    lastOdoReading = odoReading;
                }

                double rowLiters = Convert.ToDouble(row.Liters ?? 0);
                decimal rowCost = Convert.ToDecimal(row.TotalAmount ?? 0);

                // Only distances that had a valid previous reading add to totalFuelKm, while every
                // fill's liters and cost are summed.
                totalFuelKm += diffKm;
                totalLiters += rowLiters;
                totalFuelCost += rowCost;

                // Invoiced is true only for exactly "Y", and a null value counts as not invoiced.
                dieselData.Add(new
                {
                    orderNo = row.OrderNo,
                    orderDate = row.OrderDate == null ? null : ((DateTime)row.OrderDate).ToString("yyyy-MM-dd"),
                    invoiceDate = row.InvoiceDate == null ? null : ((DateTime)row.InvoiceDate).ToString("yyyy-MM-dd"),
                    liters = rowLiters,
                    price = Convert.ToDecimal(row.Price ?? 0),
                    totalAmount = rowCost,
                    odoReading = odoReading,
                    distanceDiff = diffKm,
                    kmPerLiter = kmPerL,
                    invoiceNumber = Convert.ToString(row.InvoiceNumber ?? ""),
                    invoiced = Convert.ToString(row.Invoiced ?? "N") == "Y"
                });
            }

            // Reverse dieselData so the most recent fills come first
            dieselData.Reverse();

            // 3. Fetch Washbay & Service Orders
            var washbayQuery = $@"
                SELECT 
                    w.ORDERNO AS OrderNo,
                    COALESCE(w.SINVDATE, w.CINVDATE, w.ORDERDATE) AS OrderDate,
                    COALESCE(d.DEPOTNAME, CAST(w.DEPOTCODE AS CHAR)) AS DepotName,
                    COALESCE(wt.NAME, 'Wash / Service') AS WashType,
                    COALESCE(w.DOCKET, '') AS Docket,
                    COALESCE(w.SINVEXCL, w.AMOUNT, 0) AS AmountExcl,
                    COALESCE(w.SINVINCL, w.CINVINCL, 0) AS AmountIncl,
                    COALESCE(w.SINVNO, w.CINVNO, '') AS InvoiceNo,
                    w.CINVOICED AS Invoiced
                FROM washbaytrans w
                LEFT JOIN washbay_depots d ON d.DEPOTCODE = w.DEPOTCODE
                LEFT JOIN (
                    SELECT wot.ORDERNO, GROUP_CONCAT(wtn.NAME SEPARATOR ', ') AS NAME
                    FROM washordertypes wot
                    LEFT JOIN washtypes wtn ON wtn.NO = wot.WASHTYPE
                    GROUP BY wot.ORDERNO
                ) wt ON wt.ORDERNO = w.ORDERNO
                WHERE w.SUBCODE = @SubCode 
                  AND TRIM(UPPER(w.HORSEREGNO)) = TRIM(UPPER(@RegNo))
                  AND (w.CANCELORDER IS NULL OR w.CANCELORDER != 'Y')
                  {washbayDateClause}
                ORDER BY COALESCE(w.SINVDATE, w.CINVDATE, w.ORDERDATE) DESC, w.ORDERNO DESC";

            // Washbay rows are already sorted newest-first in SQL and need no reversal. The wash
            // types of an order are combined into one row, so each order counts once in the
            // count and totals.
            var rawWashbay = await connection.QueryAsync(washbayQuery, queryParams);
            var washbayList = rawWashbay.ToList();

            var washbayData = new List<object>();
            decimal totalWashbayAmountExcl = 0;
            decimal totalWashbayAmountIncl = 0;

            // Amounts prefer the sub-contractor invoice columns, as chosen in the SQL, and any
            // remaining null becomes 0.
            foreach (var row in washbayList)
            {
                decimal excl = Convert.ToDecimal(row.AmountExcl ?? 0);
                decimal incl = Convert.ToDecimal(row.AmountIncl ?? 0);
                totalWashbayAmountExcl += excl;
                totalWashbayAmountIncl += incl;

                // Unlike diesel, any non-blank CINVOICED value marks a washbay order as invoiced.
                washbayData.Add(new
                {
                    orderNo = row.OrderNo,
                    orderDate = row.OrderDate == null ? null : ((DateTime)row.OrderDate).ToString("yyyy-MM-dd"),
                    depotName = Convert.ToString(row.DepotName ?? "Depot"),
                    washType = Convert.ToString(row.WashType ?? "Wash / Service"),
                    docket = Convert.ToString(row.Docket ?? ""),
                    amountExcl = excl,
                    amountIncl = incl,
                    invoiceNo = Convert.ToString(row.InvoiceNo ?? ""),
                    invoiced = !string.IsNullOrWhiteSpace(Convert.ToString(row.Invoiced ?? ""))
                });
            }

            // Revenue less fuel cost less the Excl washbay total; for example, 100000 revenue,
            // 25000 fuel and 5000 washbay give 70000.
            decimal netProfitEstimate = totalSubRevenue - totalFuelCost - totalWashbayAmountExcl;
            // Both percentages are rounded to two places and are 0 when revenue is not positive,
            // which avoids dividing by zero. For example, 25000 fuel cost on 100000 revenue gives
            // 25.
            double fuelCostPct = totalSubRevenue > 0 ? Math.Round((double)(totalFuelCost / totalSubRevenue) * 100.0, 2) : 0.0;
            double washbayCostPct = totalSubRevenue > 0 ? Math.Round((double)(totalWashbayAmountExcl / totalSubRevenue) * 100.0, 2) : 0.0;
            // This is total measured fuel distance over the liters of all fills, including fills
            // that had no measured distance. It is 0 when either total is 0.
            double averageFuelEfficiencyKmL = (totalLiters > 0 && totalFuelKm > 0) ? Math.Round(totalFuelKm / totalLiters, 2) : 0.0;

            // Trip, fill and order counts are counts of returned rows, so each washbay order
            // counts once because its wash types are grouped in SQL.
            var stats = new
            {
                totalTrips = loadsList.Count,
                totalTons = totalTons,
                totalTransportKm = totalTransportKm,
                totalEmptyKm = totalEmptyKm,
                totalSubRevenue = totalSubRevenue,
                totalDieselFills = dieselList.Count,
                totalFuelKm = totalFuelKm,
                totalFuelLiters = totalLiters,
                totalFuelCost = totalFuelCost,
                averageFuelEfficiencyKmL = averageFuelEfficiencyKmL,
                totalWashbayOrders = washbayList.Count,
                totalWashbayCostExcl = totalWashbayAmountExcl,
                totalWashbayCostIncl = totalWashbayAmountIncl,
                netProfitEstimate = netProfitEstimate,
                fuelCostPercentageOfRevenue = fuelCostPct,
                washbayCostPercentageOfRevenue = washbayCostPct
            };

            // regNo is echoed trimmed and upper-cased. dateRange shows "All Time" for both ends
            // only when isAllDates is set; otherwise it shows the formatted bounds, which are the
            // MinValue and MaxValue dates when no start date was parsed.
            return Ok(new
            {
                subCode = subCode,
                companyName = companyName,
                regNo = regNo.Trim().ToUpper(),
                dateRange = new { isAllDates, startDate = isAllDates ? "All Time" : parsedStart.ToString("yyyy-MM-dd"), endDate = isAllDates ? "All Time" : parsedEnd.ToString("yyyy-MM-dd") },
                loads = loadsData,
                dieselOrders = dieselData,
                washbayOrders = washbayData,
                stats = stats
            });
        }
    }
}
