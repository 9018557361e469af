/*
 * Serves a diesel reporting API that compares what depots' suppliers charge for fuel orders
 * against what sub-accounts are billed. Each action gets its own connection from the injected
 * factory, runs parameterized SQL through Dapper, and then shapes the rows in memory with LINQ
 * into anonymous objects that are returned as JSON. The summary action groups every non-cancelled
 * order in a date range by depot. It splits each depot into own fleet and subs by sub code. The
 * two detail actions list per-order rows for one depot on one side of that split, and the lookups
 * action feeds the depot and sub filter lists. Missing or unparseable dates default to the current
 * calendar month.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The two Route attributes register the same actions twice, so every endpoint answers under
    /// both api/DepotRevenueVsCost/... and api/depot-revenue-vs-cost/....
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/depot-revenue-vs-cost")]
    public class DepotRevenueVsCostController : ControllerBase
    {
        /// <summary>
        /// The only state the controller holds. Every action asks this factory for a fresh
        /// connection and disposes it before returning, so no connection is shared between requests
        /// or actions.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// Receives the connection factory through dependency injection and stores it for the
        /// actions.
        /// </summary>
        public DepotRevenueVsCostController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Returns overall and per-depot totals for orders in the date range, optionally limited to
        /// one depot. fleetScope is returned in the response as given.
        /// </summary>
        [HttpGet("summary")]
        public async Task<IActionResult> GetSummary(
            [FromQuery] string? startDate = null,
            [FromQuery] string? endDate = null,
            [FromQuery] int? depotCode = null,
            [FromQuery] string fleetScope = "all")
        {
            // Created before the try block, so the finally block only runs once a connection
            // exists. From then on it disposes the connection on every exit path, including
            // exceptions thrown by the queries.
            var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // DateTime.TryParse uses the current culture and returns false for null. A missing
                // or unreadable startDate therefore falls back to day 1 of the current month.
                DateTime start = DateTime.TryParse(startDate, out DateTime actualStart) ? actualStart : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // The default end is one month after start, minus one day. For a defaulted start
                // this is the last day of that month. For a parsed start on the 15th it is the
                // 14th of the following month.
                DateTime end = DateTime.TryParse(endDate, out DateTime actualEnd) ? actualEnd : start.AddMonths(1).AddDays(-1);

                // These base filters always apply. A NULL CANCELORDER counts as not cancelled, and
                // both date bounds are inclusive.
                var whereClauses = new List<string> { "COALESCE(d.CANCELORDER, 'N') != 'Y'", "d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate" };
                // Values reach the SQL only through these parameters. The text spliced into the
                // query below is built solely from the fixed fragments in whereClauses.
                var dynamicParameters = new DynamicParameters();
                // Dates are sent as yyyy-MM-dd strings, so any time of day in the parsed input is
                // dropped.
                dynamicParameters.Add("StartDate", start.ToString("yyyy-MM-dd"));
                dynamicParameters.Add("EndDate", end.ToString("yyyy-MM-dd"));

                // A missing, zero or negative depotCode adds no filter, and the summary then
                // covers every depot.
                if (depotCode.HasValue && depotCode.Value > 0)
                {
                    whereClauses.Add("d.DEPOTCODE = @DepotCode");
                    dynamicParameters.Add("DepotCode", depotCode.Value);
                }

                // All filters are combined with AND. The list is never empty, so the leading WHERE
                // is always followed by at least the two base conditions.
                string whereClause = "WHERE " + string.Join(" AND ", whereClauses);
                // Litres use the invoice litres when the order is customer-invoiced with positive
                // invoice litres, otherwise the order litres. The supplier rate prefers a positive
                // supplier-invoiced cost price, then a positive order cost price, then the depot
                // price. The supplier amount prefers a positive supplier invoice amount, otherwise
                // litres times that rate. For example, 1000 litres with no supplier invoice, an
                // order cost price of 0 and a depot price of 20 give 20 × 1000 = 20000. The sub
                // rate and sub revenue follow the same pattern using the customer INVOICED flag.
                // The two subqueries take the price-list row covering ORDERDATE with the latest
                // FROMDATE and then the highest AUTONO. An order whose fueltype is NULL or 0
                // matches rows of any fuel type.
                string sql = $@"
                SELECT 
                    d.ODERNO AS OrderNo,
                    d.ORDERDATE AS OrderDate,
                    d.DEPOTCODE AS DepotCode,
                    COALESCE(dep.DEPOTNAME, CONCAT('Depot ', d.DEPOTCODE)) AS DepotName,
                    COALESCE(dep.CRECODE, '') AS MasterAccountCode,
                    COALESCE(s_master.CRNAME, dep.DEPOTNAME, 'Supplier') AS MasterAccountName,
                    d.HORSEREGNO AS RegNo,
                    d.FLEETNO AS FleetNo,
                    d.SUBCODE AS SubCode,
                    COALESCE(sg.CRNAME, '') AS SubName,
                    COALESCE(sg.DIESELPRICETYPE, 1) AS DieselPriceType,
                    COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice,
                    d.fueltype AS FuelType,
                    CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                    COALESCE(d.INVOICED, 'N') AS Invoiced,
                    COALESCE(d.SINVOICED, 'N') AS SInvoiced,
                    -- Cost side
                    CASE 
                        WHEN d.SINVOICED = 'Y' AND d.INVOICECOSTPRICE > 0 THEN d.INVOICECOSTPRICE 
                        WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERCOSTPRICE 
                        ELSE d.DEPOTPRICE 
                    END AS SupplierCostRate,
                    CASE 
                        WHEN d.SINVOICED = 'Y' AND d.SINVOICEAMOUNT > 0 THEN d.SINVOICEAMOUNT 
                        ELSE (CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END * 
                              CASE WHEN d.SINVOICED = 'Y' AND d.INVOICECOSTPRICE > 0 THEN d.INVOICECOSTPRICE 
                                   WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERCOSTPRICE 
                                   ELSE d.DEPOTPRICE END)
                    END AS SupplierCostAmount,
                    -- Revenue side
                    CASE 
                        WHEN d.INVOICED = 'Y' AND d.INVOICEPRICE > 0 THEN d.INVOICEPRICE 
                        ELSE d.DEPOTPRICE 
                    END AS SubSellingRate,
                    CASE 
                        WHEN d.INVOICED = 'Y' AND d.INVOICEAMOUNT > 0 THEN d.INVOICEAMOUNT 
                        ELSE (CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END * 
                              CASE WHEN d.INVOICED = 'Y' AND d.INVOICEPRICE > 0 THEN d.INVOICEPRICE 
                                   ELSE d.DEPOTPRICE END)
                    END AS SubRevenueAmount,
                    -- Loaded Depot Cost Price at ORDERDATE from depot_price_list
                    (
                        SELECT p.COSTPRICE 
                        FROM depot_price_list p 
                        WHERE p.DEPOTCODE = d.DEPOTCODE 
                          AND (p.fueltype = d.fueltype OR d.fueltype IS NULL OR d.fueltype = 0)
                          AND d.ORDERDATE >= p.FROMDATE AND d.ORDERDATE <= p.TODATE
                        ORDER BY p.FROMDATE DESC, p.AUTONO DESC 
                        LIMIT 1
                    ) AS LoadedCostPrice,
                    (
                        SELECT p.STDPRICE 
                        FROM depot_price_list p 
                        WHERE p.DEPOTCODE = d.DEPOTCODE 
                          AND (p.fueltype = d.fueltype OR d.fueltype IS NULL OR d.fueltype = 0)
                          AND d.ORDERDATE >= p.FROMDATE AND d.ORDERDATE <= p.TODATE
                        ORDER BY p.FROMDATE DESC, p.AUTONO DESC 
                        LIMIT 1
                    ) AS LoadedStdPrice
                FROM dieseltrans d
                LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                LEFT JOIN subgeneralinfo s_master ON dep.CRECODE = s_master.CRNUMBER
                LEFT JOIN subgeneralinfo sg ON d.SUBCODE = sg.CRNUMBER
                {whereClause}
                ORDER BY d.ORDERDATE ASC, d.ODERNO ASC";

                // The result is materialized once, because the grouping below enumerates the rows
                // several times per depot.
                var transactions = (await connection.QueryAsync<DieselTransRawRow>(sql, dynamicParameters)).ToList();

                // Group by depot
                var depotGroups = transactions
                    .GroupBy(r => r.DepotCode)
                    .Select(g =>
                    {
                        // Every row in a group has the same DEPOTCODE, and the name and account
                        // columns come from the depot join, so the first row speaks for the whole
                        // group. The fallbacks below mirror the COALESCE defaults already in the
                        // SQL.
                        var first = g.First();
                        int groupDepotCode = g.Key;
                        string groupDepotName = first.DepotName?.ToString() ?? $"Depot {groupDepotCode}";
                        string groupMasterAccountCode = first.MasterAccountCode?.ToString() ?? "";
                        string groupMasterAccountName = first.MasterAccountName?.ToString() ?? "Supplier";

                        var rows = g.ToList();
                        // A row counts as own fleet when its trimmed sub code is empty or equals
                        // "999999". The subs predicate is the exact negation, so each row lands in
                        // exactly one list. A code of " 999999 " trims to "999999" and counts as
                        // own.
                        var ownRows = rows.Where(r => string.IsNullOrEmpty((r.SubCode?.ToString() ?? "").Trim()) || (r.SubCode?.ToString() ?? "").Trim() == "999999").ToList();
                        var subsRows = rows.Where(r => !string.IsNullOrEmpty((r.SubCode?.ToString() ?? "").Trim()) && (r.SubCode?.ToString() ?? "").Trim() != "999999").ToList();

                        // Depot totals cover both lists, and a NULL litre value adds 0.
                        int totalOrders = rows.Count;
                        decimal totalLiters = rows.Sum(r => Convert.ToDecimal(r.Liters ?? 0));

                        // The flags are compared after ToUpper, so "y" counts as invoiced. The SQL
                        // already turns NULL into 'N'.
                        int supplierInvoicedOrders = rows.Count(r => (r.SInvoiced?.ToString() ?? "").ToUpper() == "Y");
                        int customerInvoicedOrders = rows.Count(r => (r.Invoiced?.ToString() ?? "").ToUpper() == "Y");

                        // Own Fleet subtotal
                        int ownOrders = ownRows.Count;
                        // Litres summed only over own rows whose supplier-invoiced flag is Y.
                        decimal ownLiters = ownRows.Sum(r => Convert.ToDecimal(r.Liters ?? 0));
                        decimal ownInvoicedLiters = ownRows.Where(r => (r.SInvoiced?.ToString() ?? "").ToUpper() == "Y").Sum(r => Convert.ToDecimal(r.Liters ?? 0));
                        // Pending orders are the own orders that are not yet supplier-invoiced.
                        int ownSinvoicedOrders = ownRows.Count(r => (r.SInvoiced?.ToString() ?? "").ToUpper() == "Y");
                        int ownPendingSinvoicedOrders = ownOrders - ownSinvoicedOrders;
                        // The cost of every own row, whether supplier-invoiced or not.
                        decimal ownTotalSupplierAmount = ownRows.Sum(r => Convert.ToDecimal(r.SupplierCostAmount ?? 0));
                        // The supplier cost amount summed over the supplier-invoiced own rows
                        // only. ownMargin is therefore the cost still on uninvoiced rows. For
                        // example, a total of 10000 with 6000 on invoiced rows gives ownRevenue
                        // 6000 and ownMargin 4000.
                        decimal ownRevenue = ownRows.Where(r => (r.SInvoiced?.ToString() ?? "").ToUpper() == "Y").Sum(r => Convert.ToDecimal(r.SupplierCostAmount ?? 0));
                        decimal ownMargin = ownTotalSupplierAmount - ownRevenue;
                        // Cost per litre to four decimals. It is 0 when there are no litres, which
                        // avoids dividing by zero; 10000 over 500 litres gives 20.0000.
                        decimal ownRate = ownLiters > 0 ? Math.Round(ownTotalSupplierAmount / ownLiters, 4) : 0;
                        // A row is flagged only when a price-list row covered its order date with
                        // a positive cost price and the recorded supplier rate differs from it by
                        // more than 0.0001. For example, 20.5000 against 20.4500 is flagged, while
                        // an exact match or a missing price is not.
                        int ownDiscrepancyCount = ownRows.Count(r => {
                            if (!r.LoadedCostPrice.HasValue) return false;
                            decimal loadedRate = Convert.ToDecimal(r.LoadedCostPrice!.Value);
                            decimal recordedRate = Convert.ToDecimal(r.SupplierCostRate ?? 0);
                            return loadedRate > 0 && Math.Abs(recordedRate - loadedRate) > 0.0001m;
                        });

                        // Depot's Other Fleets (Subs) subtotal
                        int subsOrders = subsRows.Count;
                        // Subs figures are summed over raw, unrounded row values. Rounding happens
                        // only when the response object is built.
                        decimal subsLiters = subsRows.Sum(r => Convert.ToDecimal(r.Liters ?? 0));
                        decimal subsCost = subsRows.Sum(r => Convert.ToDecimal(r.SupplierCostAmount ?? 0));
                        decimal subsRevenue = subsRows.Sum(r => Convert.ToDecimal(r.SubRevenueAmount ?? 0));
                        // Subs margin is revenue minus cost, and the percentage is taken against
                        // revenue. Revenue 12000 with cost 10000 over 500 litres gives a margin of
                        // 2000, 16.67%, a buy rate of 20.0000 and a sell rate of 24.0000. When
                        // revenue is zero or negative, the percentage is 0.
                        decimal subsMargin = subsRevenue - subsCost;
                        decimal subsMarginPercent = subsRevenue > 0 ? Math.Round((subsMargin / subsRevenue) * 100, 2) : 0;
                        decimal subsBuyRate = subsLiters > 0 ? Math.Round(subsCost / subsLiters, 4) : 0;
                        decimal subsSellRate = subsLiters > 0 ? Math.Round(subsRevenue / subsLiters, 4) : 0;
                        int subsSupplierInvoicedOrders = subsRows.Count(r => (r.SInvoiced?.ToString() ?? "").ToUpper() == "Y");
                        int subsCustomerInvoicedOrders = subsRows.Count(r => (r.Invoiced?.ToString() ?? "").ToUpper() == "Y");
                        // This uses the same discrepancy test as the own fleet count. It matches
                        // the per-row hasDiscrepancy and hasCostDiscrepancy checks in the two
                        // detail actions, so any change to the threshold belongs in all four
                        // places.
                        int subsDiscrepancyCount = subsRows.Count(r => {
                            if (!r.LoadedCostPrice.HasValue) return false;
                            decimal loadedRate = Convert.ToDecimal(r.LoadedCostPrice!.Value);
                            decimal recordedRate = Convert.ToDecimal(r.SupplierCostRate ?? 0);
                            return loadedRate > 0 && Math.Abs(recordedRate - loadedRate) > 0.0001m;
                        });

                        // Both subtotals sum to this depot figure.
                        int totalDiscrepancyCount = ownDiscrepancyCount + subsDiscrepancyCount;

                        // totalCost adds own and subs costs, but totalRevenue and totalMargin are
                        // subs-only, so own-fleet cost never reduces totalMargin. The invoice
                        // rates cast to decimal before dividing to avoid integer division. For
                        // example, 3 of 8 orders gives 37.5 rather than 0.
                        return new
                        {
                            depotCode = groupDepotCode,
                            depotName = groupDepotName,
                            masterAccountCode = groupMasterAccountCode,
                            masterAccountName = groupMasterAccountName,
                            totalOrders,
                            totalLiters = Math.Round(totalLiters, 2),
                            supplierInvoicedOrders,
                            customerInvoicedOrders,
                            supplierInvoiceRate = totalOrders > 0 ? Math.Round((decimal)supplierInvoicedOrders / totalOrders * 100, 1) : 0,
                            customerInvoiceRate = totalOrders > 0 ? Math.Round((decimal)customerInvoicedOrders / totalOrders * 100, 1) : 0,
                            own = new
                            {
                                totalOrders = ownOrders,
                                liters = Math.Round(ownLiters, 2),
                                invoicedLiters = Math.Round(ownInvoicedLiters, 2),
                                invoicedOrders = ownSinvoicedOrders,
                                pendingOrders = ownPendingSinvoicedOrders,
                                totalCost = Math.Round(ownTotalSupplierAmount, 2),
                                totalRevenue = Math.Round(ownRevenue, 2),
                                margin = Math.Round(ownMargin, 2),
                                costPerLiter = ownRate,
                                discrepancyCount = ownDiscrepancyCount
                            },
                            subs = new
                            {
                                totalOrders = subsOrders,
                                liters = Math.Round(subsLiters, 2),
                                supplierInvoicedOrders = subsSupplierInvoicedOrders,
                                customerInvoicedOrders = subsCustomerInvoicedOrders,
                                totalCost = Math.Round(subsCost, 2),
                                totalRevenue = Math.Round(subsRevenue, 2),
                                margin = Math.Round(subsMargin, 2),
                                marginPercent = subsMarginPercent,
                                buyRate = subsBuyRate,
                                sellRate = subsSellRate,
                                discrepancyCount = subsDiscrepancyCount
                            },
                            totalCost = Math.Round(ownTotalSupplierAmount + subsCost, 2),
                            totalRevenue = Math.Round(subsRevenue, 2),
                            totalMargin = Math.Round(subsMargin, 2),
                            totalDiscrepancyCount
                        };
                    })
                    .OrderBy(d => d.depotName)
                    .ToList();

                // Overall combined summary
                decimal totalOverallLiters = depotGroups.Sum(d => d.totalLiters);
                // The overall order counts equal the number of rows fetched, because every row
                // belongs to exactly one depot group.
                int totalOverallOrders = depotGroups.Sum(d => d.totalOrders);
                int totalOverallSupplierInvoiced = depotGroups.Sum(d => d.supplierInvoicedOrders);
                int totalOverallCustomerInvoiced = depotGroups.Sum(d => d.customerInvoicedOrders);

                // These overall sums add per-depot values that were already rounded to two
                // decimals. They can therefore differ by a few cents from a sum over the raw rows.
                decimal ownOverallCost = depotGroups.Sum(d => d.own.totalCost);
                decimal ownOverallLiters = depotGroups.Sum(d => d.own.liters);
                int ownOverallDiscrepancies = depotGroups.Sum(d => d.own.discrepancyCount);

                decimal subsOverallCost = depotGroups.Sum(d => d.subs.totalCost);
                decimal subsOverallRevenue = depotGroups.Sum(d => d.subs.totalRevenue);
                // The overall subs margin is recomputed from the rounded revenue and cost sums,
                // not summed from the per-depot margins. The percentage is again taken against
                // revenue and falls back to 0 when revenue is not positive.
                decimal subsOverallMargin = subsOverallRevenue - subsOverallCost;
                decimal subsOverallMarginPercent = subsOverallRevenue > 0 ? Math.Round((subsOverallMargin / subsOverallRevenue) * 100, 2) : 0;
                decimal subsOverallLiters = depotGroups.Sum(d => d.subs.liters);
                int subsOverallDiscrepancies = depotGroups.Sum(d => d.subs.discrepancyCount);

                // The overall block repeats the per-depot shape in flattened form.
                // totalDiscrepancies adds the own and subs counts.
                var summary = new
                {
                    totalLiters = Math.Round(totalOverallLiters, 2),
                    totalOrders = totalOverallOrders,
                    totalDepots = depotGroups.Count,
                    supplierInvoicedOrders = totalOverallSupplierInvoiced,
                    customerInvoicedOrders = totalOverallCustomerInvoiced,
                    supplierInvoiceRate = totalOverallOrders > 0 ? Math.Round((decimal)totalOverallSupplierInvoiced / totalOverallOrders * 100, 1) : 0,
                    customerInvoiceRate = totalOverallOrders > 0 ? Math.Round((decimal)totalOverallCustomerInvoiced / totalOverallOrders * 100, 1) : 0,
                    ownTotalCost = Math.Round(ownOverallCost, 2),
                    ownLiters = Math.Round(ownOverallLiters, 2),
                    ownDiscrepancies = ownOverallDiscrepancies,
                    subsTotalCost = Math.Round(subsOverallCost, 2),
                    subsTotalRevenue = Math.Round(subsOverallRevenue, 2),
                    subsMargin = Math.Round(subsOverallMargin, 2),
                    subsMarginPercent = subsOverallMarginPercent,
                    subsLiters = Math.Round(subsOverallLiters, 2),
                    subsDiscrepancies = subsOverallDiscrepancies,
                    totalDiscrepancies = ownOverallDiscrepancies + subsOverallDiscrepancies
                };

                // The response returns the resolved dates, including any defaults, so the client
                // sees the range actually queried. fleetScope falls back to "all" when it is null.
                return Ok(new
                {
                    startDate = start.ToString("yyyy-MM-dd"),
                    endDate = end.ToString("yyyy-MM-dd"),
                    fleetScope = fleetScope ?? "all",
                    summary,
                    depotGroups
                });
            }
            finally
            {
                // The null-conditional call only guards disposal. By this point the connection was
                // obtained before the try block.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Lists one depot's own-fleet orders in the date range. For each order it compares the
        /// recorded supplier rate and cost against the price-list cost price for the order date.
        /// </summary>
        [HttpGet("own-fleet-detail")]
        public async Task<IActionResult> GetOwnFleetDetail(
            [FromQuery] int depotCode,
            [FromQuery] string startDate,
            [FromQuery] string endDate)
        {
            // The depot is required here. A value of 0 or below returns 400 before any connection
            // is opened.
            if (depotCode <= 0)
            {
                // The message is wrapped in the project's ApiResponse type instead of a bare
                // string.
                return BadRequest(new ApiResponse<string>("Valid Depot Code is required."));
            }

            // One connection serves both queries in this action, and the finally block disposes
            // it.
            var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // The same date defaulting as the summary action: the first of the current month,
                // then one month minus a day.
                DateTime start = DateTime.TryParse(startDate, out DateTime actualStart) ? actualStart : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DateTime end = DateTime.TryParse(endDate, out DateTime actualEnd) ? actualEnd : start.AddMonths(1).AddDays(-1);

                // Fetch depot metadata
                string depotMetaSql = @"
                SELECT 
                    d.DEPOTCODE AS DepotCode,
                    d.DEPOTNAME AS DepotName,
                    COALESCE(s.CRNAME, d.DEPOTNAME, 'Supplier') AS MasterAccountName
                FROM diesel_depots d
                LEFT JOIN subgeneralinfo s ON d.CRECODE = s.CRNUMBER
                WHERE d.DEPOTCODE = @DepotCode
                LIMIT 1";
                
                // QueryFirstOrDefaultAsync yields null when the depot code has no diesel_depots
                // row. The response then falls back to "Depot N" and "Supplier".
                var depotInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(depotMetaSql, new { DepotCode = depotCode });

                // Own Fleet transactions
                string sql = @"
                SELECT 
                    d.ODERNO AS OrderNo,
                    d.ORDERDATE AS OrderDate,
                    d.ORDERTIME AS OrderTime,
                    d.HORSEREGNO AS RegNo,
                    d.FLEETNO AS FleetNo,
                    d.DRIVERNUMBER AS DriverNumber,
                    COALESCE(dr.FULLNAMES, d.DRIVERNUMBER, '') AS DriverName,
                    d.ODOREADING AS OdometerReading,
                    CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                    COALESCE(d.SINVOICED, 'N') AS SInvoiced,
                    d.CRE_INVNO AS SupplierInvoiceNo,
                    d.PASTELREF AS PastelRef,
                    -- Rate charged by supplier
                    CASE 
                        WHEN d.SINVOICED = 'Y' AND d.INVOICECOSTPRICE > 0 THEN d.INVOICECOSTPRICE 
                        WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERCOSTPRICE 
                        ELSE d.DEPOTPRICE 
                    END AS SupplierCostRate,
                    -- Actual supplier cost amount
                    CASE 
                        WHEN d.SINVOICED = 'Y' AND d.SINVOICEAMOUNT > 0 THEN d.SINVOICEAMOUNT 
                        ELSE (CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END * 
                              CASE WHEN d.SINVOICED = 'Y' AND d.INVOICECOSTPRICE > 0 THEN d.INVOICECOSTPRICE 
                                   WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERCOSTPRICE 
                                   ELSE d.DEPOTPRICE END)
                    END AS SupplierCostAmount,
                    -- Loaded Cost Price from depot_price_list on ORDERDATE
                    (
                        SELECT p.COSTPRICE 
                        FROM depot_price_list p 
                        WHERE p.DEPOTCODE = d.DEPOTCODE 
                          AND (p.fueltype = d.fueltype OR d.fueltype IS NULL OR d.fueltype = 0)
                          AND d.ORDERDATE >= p.FROMDATE AND d.ORDERDATE <= p.TODATE
                        ORDER BY p.FROMDATE DESC, p.AUTONO DESC 
                        LIMIT 1
                    ) AS LoadedCostPrice
                FROM dieseltrans d
                LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                WHERE d.DEPOTCODE = @DepotCode
                  AND (d.SUBCODE = '999999' OR d.SUBCODE = '' OR d.SUBCODE IS NULL)
                  AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                  AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                ORDER BY d.ORDERDATE DESC, d.ODERNO DESC";

                // The query keeps rows whose SUBCODE is exactly '999999', '' or NULL, for the
                // given depot and date range, and excludes cancelled orders. The cost CASE rules
                // and the price-list lookup are the same as in the summary. Driver names fall back
                // to the driver number. Rows come newest first, by order date and then order
                // number.
                var rows = (await connection.QueryAsync<OwnFleetRawRow>(sql, new {
                    DepotCode = depotCode,
                    StartDate = start.ToString("yyyy-MM-dd"),
                    EndDate = end.ToString("yyyy-MM-dd")
                })).ToList();

                // Builds one output row per order. All money and rate work is done in decimal
                // after converting the database values.
                var details = rows.Select(r => {
                    // NULL litres, rates or amounts are treated as 0.
                    decimal liters = Convert.ToDecimal(r.Liters ?? 0);
                    decimal recordedRate = Convert.ToDecimal(r.SupplierCostRate ?? 0);
                    decimal actualCost = Convert.ToDecimal(r.SupplierCostAmount ?? 0);
                    // loadedRate stays null when no price-list row covered the order date. That
                    // keeps "no price loaded" separate from a loaded price of 0.
                    decimal? loadedRate = r.LoadedCostPrice.HasValue ? Convert.ToDecimal(r.LoadedCostPrice.Value) : null;

                    // Recorded minus loaded rate, rounded to four places, so a positive value
                    // means the supplier rate is above the price list. It is 0 when no price was
                    // loaded.
                    decimal rateDifference = loadedRate.HasValue ? Math.Round(recordedRate - loadedRate.Value, 4) : 0;
                    // The test runs on the rounded difference. A raw gap of 0.00014 rounds to
                    // 0.0001 and is not flagged, while 0.0002 is. A loaded rate of 0 never flags.
                    bool hasDiscrepancy = loadedRate.HasValue && loadedRate.Value > 0 && Math.Abs(rateDifference) > 0.0001m;

                    // When no price was loaded, the expected cost equals the actual cost, so
                    // costDifference is 0. For example, 200 litres at 20.45 expects 4090.00, and
                    // an actual of 4100.00 gives a difference of 10.00. A loaded rate of 0 expects
                    // 0, so costDifference becomes the whole actual cost even though
                    // hasDiscrepancy is false.
                    decimal expectedCost = loadedRate.HasValue ? Math.Round(liters * loadedRate.Value, 2) : actualCost;
                    decimal costDifference = Math.Round(actualCost - expectedCost, 2);

                    // Each field is converted to a plain string, int or rounded decimal. A NULL
                    // date becomes an empty string and a NULL odometer becomes 0. supplierSellRate
                    // carries the recorded supplier cost rate.
                    return new {
                        orderNo = Convert.ToInt32(r.OrderNo),
                        orderDate = r.OrderDate.HasValue ? Convert.ToDateTime(r.OrderDate).ToString("yyyy-MM-dd") : "",
                        orderTime = r.OrderTime?.ToString() ?? "",
                        regNo = r.RegNo?.ToString() ?? "",
                        fleetNo = r.FleetNo?.ToString() ?? "",
                        driverNumber = r.DriverNumber?.ToString() ?? "",
                        driverName = r.DriverName?.ToString() ?? "",
                        odometerReading = r.OdometerReading.HasValue ? Convert.ToInt32(r.OdometerReading) : 0,
                        liters = Math.Round(liters, 2),
                        supplierSellRate = Math.Round(recordedRate, 4),
                        supplierLoadedCost = loadedRate.HasValue ? Math.Round(loadedRate.Value, 4) : (decimal?)null,
                        supplierRateDifference = rateDifference,
                        hasDiscrepancy = hasDiscrepancy,
                        actualCost = Math.Round(actualCost, 2),
                        expectedCost = Math.Round(expectedCost, 2),
                        costDifference = costDifference,
                        isInvoiced = (r.SInvoiced?.ToString() ?? "").ToUpper() == "Y",
                        supplierInvoiceNo = r.SupplierInvoiceNo?.ToString() ?? "",
                        pastelRef = r.PastelRef?.ToString() ?? ""
                    };
                }).ToList();

                // The totals add the per-row values already rounded to two decimals, so they agree
                // with the rows the client displays.
                decimal totalLiters = details.Sum(x => x.liters);
                decimal totalActualCost = details.Sum(x => x.actualCost);
                decimal totalExpectedCost = details.Sum(x => x.expectedCost);
                // The total gap between what was charged and what the price list implies. It is
                // positive when the supplier charged more overall.
                decimal difference = totalActualCost - totalExpectedCost;
                // Counts the rows flagged by the per-row test above.
                int discrepancyCount = details.Count(x => x.hasDiscrepancy);

                // The response contains the depot identity, the resolved dates, a summary block
                // and the detail rows. averageBuyRate is 0 when there are no litres.
                return Ok(new
                {
                    depotCode,
                    depotName = depotInfo?.DepotName?.ToString() ?? $"Depot {depotCode}",
                    masterAccountName = depotInfo?.MasterAccountName?.ToString() ?? "Supplier",
                    startDate = start.ToString("yyyy-MM-dd"),
                    endDate = end.ToString("yyyy-MM-dd"),
                    summary = new
                    {
                        totalOrders = details.Count,
                        totalLiters = Math.Round(totalLiters, 2),
                        totalActualCost = Math.Round(totalActualCost, 2),
                        totalExpectedCost = Math.Round(totalExpectedCost, 2),
                        difference = Math.Round(difference, 2),
                        averageBuyRate = totalLiters > 0 ? Math.Round(totalActualCost / totalLiters, 4) : 0,
                        discrepancyCount = discrepancyCount
                    },
                    details = details
                });
            }
            finally
            {
                // Disposes the connection whether the queries succeed or throw.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Lists one depot's sub-account orders in the date range. Each order gets its cost,
        /// revenue, margin and the sell rate expected from the sub's price rule. subCode optionally
        /// narrows the list to one sub.
        /// </summary>
        [HttpGet("subs-fleet-detail")]
        public async Task<IActionResult> GetSubsFleetDetail(
            [FromQuery] int depotCode,
            [FromQuery] string startDate,
            [FromQuery] string endDate,
            [FromQuery] string? subCode = null)
        {
            // The same depot check as the own-fleet detail: 0 or below returns 400 before any
            // database work.
            if (depotCode <= 0)
            {
                return BadRequest(new ApiResponse<string>("Valid Depot Code is required."));
            }

            // One connection serves both the metadata query and the transactions query.
            var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // Same date defaulting as the other actions.
                DateTime start = DateTime.TryParse(startDate, out DateTime actualStart) ? actualStart : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DateTime end = DateTime.TryParse(endDate, out DateTime actualEnd) ? actualEnd : start.AddMonths(1).AddDays(-1);

                // Fetch depot metadata
                string depotMetaSql = @"
                SELECT 
                    d.DEPOTCODE AS DepotCode,
                    d.DEPOTNAME AS DepotName,
                    COALESCE(s.CRNAME, d.DEPOTNAME, 'Supplier') AS MasterAccountName
                FROM diesel_depots d
                LEFT JOIN subgeneralinfo s ON d.CRECODE = s.CRNUMBER
                WHERE d.DEPOTCODE = @DepotCode
                LIMIT 1";
                
                // This is null when the depot is unknown, and the response then falls back to
                // default names.
                var depotInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(depotMetaSql, new { DepotCode = depotCode });

                // The sub-code condition is the complement of the own-fleet filter. NULL, '' and
                // '999999' are excluded, so a row appears in only one of the two detail lists.
                var whereClauses = new List<string>
                {
                    "d.DEPOTCODE = @DepotCode",
                    "d.SUBCODE != '999999' AND d.SUBCODE != '' AND d.SUBCODE IS NOT NULL",
                    "COALESCE(d.CANCELORDER, 'N') != 'Y'",
                    "d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate"
                };

                var dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("DepotCode", depotCode);
                dynamicParameters.Add("StartDate", start.ToString("yyyy-MM-dd"));
                dynamicParameters.Add("EndDate", end.ToString("yyyy-MM-dd"));

                // A blank or whitespace-only subCode adds no filter. A real one is trimmed before
                // binding, so " 1234 " matches code 1234.
                if (!string.IsNullOrWhiteSpace(subCode))
                {
                    whereClauses.Add("d.SUBCODE = @SubCode");
                    dynamicParameters.Add("SubCode", subCode.Trim());
                }

                // The WHERE text is built from fixed fragments only. Every value goes through
                // dynamicParameters.
                string whereClause = "WHERE " + string.Join(" AND ", whereClauses);

                // This query extends the summary's cost and revenue columns. It adds the sub's
                // price type (default 1) and custom price offset (default 0) from the sub account
                // record, and the name falls back to the code. The dedicated and special prices
                // come from the same covering price-list row as the cost and standard prices.
                string sql = $@"
                SELECT 
                    d.ODERNO AS OrderNo,
                    d.ORDERDATE AS OrderDate,
                    d.ORDERTIME AS OrderTime,
                    d.HORSEREGNO AS RegNo,
                    d.FLEETNO AS FleetNo,
                    d.SUBCODE AS SubCode,
                    COALESCE(sg.CRNAME, d.SUBCODE) AS SubName,
                    COALESCE(sg.DIESELPRICETYPE, 1) AS DieselPriceType,
                    COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice,
                    d.DRIVERNUMBER AS DriverNumber,
                    COALESCE(dr.FULLNAMES, d.DRIVERNUMBER, '') AS DriverName,
                    d.ODOREADING AS OdometerReading,
                    CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                    COALESCE(d.SINVOICED, 'N') AS SInvoiced,
                    COALESCE(d.INVOICED, 'N') AS Invoiced,
                    d.CRE_INVNO AS SupplierInvoiceNo,
                    d.PASTELREF AS PastelRef,
                    -- Supplier charged cost rate
                    CASE 
                        WHEN d.SINVOICED = 'Y' AND d.INVOICECOSTPRICE > 0 THEN d.INVOICECOSTPRICE 
                        WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERCOSTPRICE 
                        ELSE d.DEPOTPRICE 
                    END AS SupplierCostRate,
                    -- Actual supplier cost amount
                    CASE 
                        WHEN d.SINVOICED = 'Y' AND d.SINVOICEAMOUNT > 0 THEN d.SINVOICEAMOUNT 
                        ELSE (CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END * 
                              CASE WHEN d.SINVOICED = 'Y' AND d.INVOICECOSTPRICE > 0 THEN d.INVOICECOSTPRICE 
                                   WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERCOSTPRICE 
                                   ELSE d.DEPOTPRICE END)
                    END AS SupplierCostAmount,
                    -- Subcontractor charged selling rate
                    CASE 
                        WHEN d.INVOICED = 'Y' AND d.INVOICEPRICE > 0 THEN d.INVOICEPRICE 
                        ELSE d.DEPOTPRICE 
                    END AS SubSellingRate,
                    -- Actual sub revenue amount
                    CASE 
                        WHEN d.INVOICED = 'Y' AND d.INVOICEAMOUNT > 0 THEN d.INVOICEAMOUNT 
                        ELSE (CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END * 
                              CASE WHEN d.INVOICED = 'Y' AND d.INVOICEPRICE > 0 THEN d.INVOICEPRICE 
                                   ELSE d.DEPOTPRICE END)
                    END AS SubRevenueAmount,
                    -- Loaded rates from depot_price_list on ORDERDATE
                    (
                        SELECT p.COSTPRICE 
                        FROM depot_price_list p 
                        WHERE p.DEPOTCODE = d.DEPOTCODE 
                          AND (p.fueltype = d.fueltype OR d.fueltype IS NULL OR d.fueltype = 0)
                          AND d.ORDERDATE >= p.FROMDATE AND d.ORDERDATE <= p.TODATE
                        ORDER BY p.FROMDATE DESC, p.AUTONO DESC 
                        LIMIT 1
                    ) AS LoadedCostPrice,
                    (
                        SELECT p.STDPRICE 
                        FROM depot_price_list p 
                        WHERE p.DEPOTCODE = d.DEPOTCODE 
                          AND (p.fueltype = d.fueltype OR d.fueltype IS NULL OR d.fueltype = 0)
                          AND d.ORDERDATE >= p.FROMDATE AND d.ORDERDATE <= p.TODATE
                        ORDER BY p.FROMDATE DESC, p.AUTONO DESC 
                        LIMIT 1
                    ) AS LoadedStdPrice,
                    (
                        SELECT p.DEDSUBPRICE 
                        FROM depot_price_list p 
                        WHERE p.DEPOTCODE = d.DEPOTCODE 
                          AND (p.fueltype = d.fueltype OR d.fueltype IS NULL OR d.fueltype = 0)
                          AND d.ORDERDATE >= p.FROMDATE AND d.ORDERDATE <= p.TODATE
                        ORDER BY p.FROMDATE DESC, p.AUTONO DESC 
                        LIMIT 1
                    ) AS LoadedDedSubPrice,
                    (
                        SELECT p.SPECIALPRICE 
                        FROM depot_price_list p 
                        WHERE p.DEPOTCODE = d.DEPOTCODE 
                          AND (p.fueltype = d.fueltype OR d.fueltype IS NULL OR d.fueltype = 0)
                          AND d.ORDERDATE >= p.FROMDATE AND d.ORDERDATE <= p.TODATE
                        ORDER BY p.FROMDATE DESC, p.AUTONO DESC 
                        LIMIT 1
                    ) AS LoadedSpecialPrice
                FROM dieseltrans d
                LEFT JOIN subgeneralinfo sg ON d.SUBCODE = sg.CRNUMBER
                LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                {whereClause}
                ORDER BY d.ORDERDATE DESC, d.ODERNO DESC";

                // Rows are read into a typed list before the per-row rule evaluation below.
                var rows = (await connection.QueryAsync<SubsFleetRawRow>(sql, dynamicParameters)).ToList();

                // For each order, this computes margins and then the sell rate the sub's price
                // type implies, and sets them against the rate actually charged.
                var details = rows.Select(r => {
                    decimal liters = Convert.ToDecimal(r.Liters ?? 0);
                    decimal recordedCost = Convert.ToDecimal(r.SupplierCostRate ?? 0);
                    decimal actualCost = Convert.ToDecimal(r.SupplierCostAmount ?? 0);
                    decimal sellingRate = Convert.ToDecimal(r.SubSellingRate ?? 0);
                    decimal actualRevenue = Convert.ToDecimal(r.SubRevenueAmount ?? 0);
                    // The margin is revenue minus supplier cost. Revenue 2450 against cost 2045
                    // over 100 litres gives 405, 16.53% and 4.0500 per litre. The percentage is 0
                    // when revenue is not positive, and the per-litre figure is 0 when there are
                    // no litres.
                    decimal marginAmount = actualRevenue - actualCost;
                    decimal marginPercent = actualRevenue > 0 ? Math.Round((marginAmount / actualRevenue) * 100, 2) : 0;
                    decimal marginPerLiter = liters > 0 ? Math.Round(marginAmount / liters, 4) : 0;

                    // Each loaded price stays null when no price-list row covered the order date,
                    // which drives the fallbacks in the switch.
                    decimal? loadedCostPrice = r.LoadedCostPrice != null ? Convert.ToDecimal(r.LoadedCostPrice) : null;
                    decimal? loadedStdPrice = r.LoadedStdPrice != null ? Convert.ToDecimal(r.LoadedStdPrice) : null;
                    decimal? loadedDedSubPrice = r.LoadedDedSubPrice != null ? Convert.ToDecimal(r.LoadedDedSubPrice) : null;
                    decimal? loadedSpecialPrice = r.LoadedSpecialPrice != null ? Convert.ToDecimal(r.LoadedSpecialPrice) : null;
                    // A NULL price type counts as type 1, and a NULL custom offset as 0.
                    int dieselPriceType = Convert.ToInt32(r.DieselPriceType ?? 1);
                    decimal dieselCustomPrice = Convert.ToDecimal(r.DieselCustomPrice ?? 0);

                    // Every switch branch, including default, assigns both variables, which
                    // satisfies definite assignment.
                    decimal expectedSubRate;
                    string priceRuleApplied;

                    // Picks the expected sub rate by price type. Each branch uses its own price
                    // only when it is positive, otherwise it falls back to the standard price,
                    // then to the recorded supplier cost. Any unlisted type value runs the
                    // standard branch.
                    switch (dieselPriceType)
                    {
                        // Type 2 uses the dedicated sub price. The fallback takes the standard
                        // price even when it is 0, and uses recordedCost only when no price row
                        // matched.
                        case 2: // Dedicated
                            expectedSubRate = loadedDedSubPrice != null && loadedDedSubPrice.Value > 0
                                ? loadedDedSubPrice.Value
                                : loadedStdPrice ?? recordedCost;
                            priceRuleApplied = "Type 2 - Dedicated";
                            break;
                        // Type 3 follows the same pattern as type 2, using the special price.
                        case 3: // Special
                            expectedSubRate = loadedSpecialPrice != null && loadedSpecialPrice.Value > 0
                                ? loadedSpecialPrice.Value
                                : loadedStdPrice ?? recordedCost;
                            priceRuleApplied = "Type 3 - Special";
                            break;
                        // Type 4 adds the sub's custom offset to the loaded cost price. For
                        // example, a cost of 20.0000 with an offset of -0.5000 expects 19.5000.
                        // The label formats the offset with an explicit sign, such as +1.2500.
                        case 4: // Custom Depot
                            expectedSubRate = loadedCostPrice != null && loadedCostPrice.Value > 0
                                ? loadedCostPrice.Value + dieselCustomPrice
                                : loadedStdPrice ?? recordedCost;
                            priceRuleApplied = $"Type 4 - Custom ({dieselCustomPrice:+#.0000;-#.0000})";
                            break;
                        // Type 0 computes the same rate as type 4. Only the label differs: it
                        // reads "Type 0 - Cost" when the offset is 0.
                        case 0: // Derived from Depot
                            expectedSubRate = loadedCostPrice != null && loadedCostPrice.Value > 0
                                ? loadedCostPrice.Value + dieselCustomPrice
                                : loadedStdPrice ?? recordedCost;
                            priceRuleApplied = dieselCustomPrice != 0
                                ? $"Type 0 - Custom ({dieselCustomPrice:+#.0000;-#.0000})"
                                : "Type 0 - Cost";
                            break;
                        // Type 1, and any other value, prefers a positive standard price.
                        // Otherwise it takes the loaded cost price, even 0, and uses recordedCost
                        // only when no price row matched.
                        case 1: // Standard
                        default:
                            expectedSubRate = loadedStdPrice != null && loadedStdPrice.Value > 0
                                ? loadedStdPrice.Value
                                : loadedCostPrice ?? recordedCost; // fallback
                            priceRuleApplied = "Type 1 - Standard";
                            break;
                    }

                    // This is the same supplier-cost check as the own-fleet detail. The rounded
                    // difference must exceed 0.0001 and the loaded cost must be positive.
                    decimal rateDifference = loadedCostPrice.HasValue ? Math.Round(recordedCost - loadedCostPrice.Value, 4) : 0;
                    bool hasCostDiscrepancy = loadedCostPrice.HasValue && loadedCostPrice.Value > 0 && Math.Abs(rateDifference) > 0.0001m;

                    // The selling rate minus the rule's rate. A sub charged 24.5000 under a rule
                    // giving 24.0000 shows +0.5000. This value is reported but never counted as a
                    // discrepancy.
                    decimal sellRateDifferenceVsRule = Math.Round(sellingRate - expectedSubRate, 4);

                    // The output row carries identity, driver, supplier and sub rates, the rule
                    // label and margin fields. Amounts are rounded to two places and rates to
                    // four.
                    return new
                    {
                        orderNo = Convert.ToInt32(r.OrderNo),
                        orderDate = r.OrderDate.HasValue ? Convert.ToDateTime(r.OrderDate).ToString("yyyy-MM-dd") : "",
                        orderTime = r.OrderTime?.ToString() ?? "",
                        subCode = r.SubCode?.ToString() ?? "",
                        subName = r.SubName?.ToString() ?? "",
                        dieselPriceType = dieselPriceType,
                        priceRuleApplied = priceRuleApplied,
                        regNo = r.RegNo?.ToString() ?? "",
                        fleetNo = r.FleetNo?.ToString() ?? "",
                        driverNumber = r.DriverNumber?.ToString() ?? "",
                        driverName = r.DriverName?.ToString() ?? "",
                        odometerReading = r.OdometerReading.HasValue ? Convert.ToInt32(r.OdometerReading) : 0,
                        liters = Math.Round(liters, 2),
                        supplierCostRate = Math.Round(recordedCost, 4),
                        supplierLoadedCost = loadedCostPrice != null ? Math.Round(loadedCostPrice.Value, 4) : (decimal?)null,
                        supplierRateDifference = rateDifference,
                        hasCostDiscrepancy = hasCostDiscrepancy,
                        actualCost = Math.Round(actualCost, 2),
                        sellingRate = Math.Round(sellingRate, 4),
                        expectedSubRate = Math.Round(expectedSubRate, 4),
                        sellRateDifferenceVsRule = sellRateDifferenceVsRule,
                        actualRevenue = Math.Round(actualRevenue, 2),
                        marginAmount = Math.Round(marginAmount, 2),
                        marginPercent = marginPercent,
                        marginPerLiter = marginPerLiter,
                        isSupplierInvoiced = (r.SInvoiced?.ToString() ?? "").ToUpper() == "Y",
                        isSubInvoiced = (r.Invoiced?.ToString() ?? "").ToUpper() == "Y",
                        supplierInvoiceNo = r.SupplierInvoiceNo?.ToString() ?? "",
                        pastelRef = r.PastelRef?.ToString() ?? ""
                    };
                }).ToList();

                // The totals add the rounded per-row amounts. Margin and margin percent are then
                // recomputed from those totals, not averaged from the rows.
                decimal totalLiters = details.Sum(x => x.liters);
                decimal totalActualCost = details.Sum(x => x.actualCost);
                decimal totalActualRevenue = details.Sum(x => x.actualRevenue);
                decimal totalMargin = totalActualRevenue - totalActualCost;
                decimal totalMarginPercent = totalActualRevenue > 0 ? Math.Round((totalMargin / totalActualRevenue) * 100, 2) : 0;
                // Only supplier cost discrepancies are counted. Sell-rate deviations from the rule
                // are not.
                int costDiscrepancyCount = details.Count(x => x.hasCostDiscrepancy);

                // The response has the same shape as the own-fleet detail. The summary adds
                // revenue, margin and an average sell rate, each 0 when its divisor is not
                // positive.
                return Ok(new
                {
                    depotCode,
                    depotName = depotInfo?.DepotName?.ToString() ?? $"Depot {depotCode}",
                    masterAccountName = depotInfo?.MasterAccountName?.ToString() ?? "Supplier",
                    startDate = start.ToString("yyyy-MM-dd"),
                    endDate = end.ToString("yyyy-MM-dd"),
                    summary = new
                    {
                        totalOrders = details.Count,
                        totalLiters = Math.Round(totalLiters, 2),
                        totalActualCost = Math.Round(totalActualCost, 2),
                        totalActualRevenue = Math.Round(totalActualRevenue, 2),
                        totalMargin = Math.Round(totalMargin, 2),
                        totalMarginPercent = totalMarginPercent,
                        averageBuyRate = totalLiters > 0 ? Math.Round(totalActualCost / totalLiters, 4) : 0,
                        averageSellRate = totalLiters > 0 ? Math.Round(totalActualRevenue / totalLiters, 4) : 0,
                        costDiscrepancyCount = costDiscrepancyCount
                    },
                    details = details
                });
            }
            finally
            {
                // Disposes the connection on every exit path.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Supplies the filter lists for the other actions. The lists include only depots and subs
        /// that appear on at least one non-cancelled order, on any date.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // DISTINCT works on code and name pairs. Each depot whose name is missing from
                // diesel_depots appears as "Depot N", and the list is sorted by the displayed
                // name.
                string depotsSql = @"
                SELECT DISTINCT
                    d.DEPOTCODE AS Code,
                    COALESCE(dep.DEPOTNAME, CONCAT('Depot ', d.DEPOTCODE)) AS Name
                FROM dieseltrans d
                LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                WHERE COALESCE(d.CANCELORDER, 'N') != 'Y'
                ORDER BY Name ASC";

                // Uses the same sub-code exclusion as the subs detail query, so every code listed
                // here can return rows there.
                string subsSql = @"
                SELECT DISTINCT
                    d.SUBCODE AS Code,
                    COALESCE(sg.CRNAME, d.SUBCODE) AS Name
                FROM dieseltrans d
                LEFT JOIN subgeneralinfo sg ON d.SUBCODE = sg.CRNUMBER
                WHERE d.SUBCODE != '999999' AND d.SUBCODE != '' AND d.SUBCODE IS NOT NULL
                  AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                ORDER BY Name ASC";

                // The two queries run one after the other on the same connection. Each returns
                // dynamic rows whose Code and Name columns are read below.
                var depots = await connection.QueryAsync(depotsSql);
                var subs = await connection.QueryAsync(subsSql);

                // Depot codes are returned as ints to match the int depotCode parameters. Sub
                // codes stay strings to match the string subCode filter.
                return Ok(new
                {
                    depots = depots.Select(d => new {
                        code = Convert.ToInt32(d.Code),
                        name = d.Name?.ToString() ?? ""
                    }),
                    subs = subs.Select(s => new {
                        code = s.Code?.ToString() ?? "",
                        name = s.Name?.ToString() ?? ""
                    })
                });
            }
            finally
            {
                // Disposes the connection once both lists are built or when a query throws.
                connection?.Dispose();
            }
        }
    }
}
