/*
 * Serves a transport volume report over the loadcons table, with a client lookup list and a
 * filtered summary. Both actions open a connection from the injected factory and dispose it when
 * the request ends. GetReport first normalises the date range. It then builds WHERE conditions and
 * Dapper parameters from the query string, runs a per-client-and-contract aggregate and narrows it
 * by free-text search in memory. It runs a separate 12-month trend aggregate with the same client
 * and invoice filters. Finally it nests contract rows under clients, totals them and returns these
 * with a zero-filled monthly series.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/transport/reports/volume")]
    public class TransportVolumeReportController : ControllerBase
    {
        /// <summary>
        /// Connection source shared by both actions; each call to CreateConnection yields a
        /// connection that the action disposes through a using declaration.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public TransportVolumeReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Lists clients that appear on at least one non-cancelled load, with the clients table
        /// name when a row joins, otherwise the raw code. DISTINCT applies to the Code/Name pair,
        /// so a code joined to several names appears once per name.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var clientsQuery = @"SELECT DISTINCT 
                    COALESCE(l.DEBCODE, '') AS Code, 
                    COALESCE(c.DEB_NAME, l.DEBCODE, 'Unknown Client') AS Name 
                  FROM loadcons l
                  LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                  WHERE l.DEBCODE IS NOT NULL AND l.DEBCODE <> '' AND COALESCE(l.CANCEL, 'N') != 'Y'
                  ORDER BY Name ASC";

            var clients = await connection.QueryAsync<dynamic>(clientsQuery);

            // Code is coalesced to an empty string and Name always has a literal fallback, so
            // neither string cast sees a null.
            return Ok(new
            {
                Clients = clients.Select(c => new { Code = (string)c.Code, Name = (string)c.Name })
            });
        }

        /// <summary>
        /// Every filter is optional; invoiceStatus values other than "all", "invoiced" or
        /// "not_invoiced" fall through and apply no invoice filter.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetReport(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? debCode = null,
            [FromQuery] string? invoiceStatus = "all",
            [FromQuery] string? search = null)
        {
            // Defaults use the server's local clock, not UTC.
            var now = DateTime.Now;

            // With no dates given, the range runs from the first of the current month to today.
            var sDate = startDate ?? new DateTime(now.Year, now.Month, 1);
            var eDate = endDate ?? now.Date;

            // A reversed range is swapped rather than rejected, so start=20th, end=5th becomes the
            // 5th to the 20th.
            if (sDate > eDate)
            {
                var temp = sDate;
                sDate = eDate;
                eDate = temp;
            }

            // Any time part of startDate is dropped, so the whole first day is included.
            sDate = sDate.Date;
            // The end becomes the last tick of its day, so the upper bound is inclusive. An end of
            // the 10th at 14:00 becomes 23:59:59.9999999 on the 10th.
            eDate = eDate.Date.AddDays(1).AddTicks(-1);

            using var connection = _dbConnectionFactory.CreateConnection();

            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            // A null CANCEL counts as not cancelled.
            conditions.Add("COALESCE(l.CANCEL, 'N') != 'Y'");
            // A load's effective date is LOADEDDATE, else ALLOCATEDDATE, else LOADCREATE; rows
            // where all three are null fail both comparisons and are excluded.
            conditions.Add("COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) >= @StartDate");
            conditions.Add("COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) <= @EndDate");
            parameters.Add("StartDate", sDate);
            parameters.Add("EndDate", eDate);

            // A blank value or "all" means every client; the stored parameter is trimmed.
            if (!string.IsNullOrWhiteSpace(debCode) && !debCode.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                conditions.Add("l.DEBCODE = @DebCode");
                parameters.Add("DebCode", debCode.Trim());
            }

            // A null CINVOICED counts as not invoiced, matching the InvoicedLoads/NotInvoicedLoads
            // split in the summary query.
            if (!string.IsNullOrWhiteSpace(invoiceStatus) && !invoiceStatus.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (invoiceStatus.Equals("invoiced", StringComparison.OrdinalIgnoreCase))
                {
                    conditions.Add("COALESCE(l.CINVOICED, 'N') = 'Y'");
                }
                else if (invoiceStatus.Equals("not_invoiced", StringComparison.OrdinalIgnoreCase))
                {
                    conditions.Add("COALESCE(l.CINVOICED, 'N') != 'Y'");
                }
            }

            // The list always holds the three fixed conditions, so the WHERE clause is never
            // empty; only literal condition text is joined, while user values travel as
            // parameters.
            var whereClause = "WHERE " + string.Join(" AND ", conditions);

            // One row per client code and contract number. Loads with no DEBCODE group together as
            // 'UNKNOWN'. Offloaded mass prefers OFFMASS over OFFLOADMASS. In MySQL, CONCAT returns
            // NULL when CONTRACTNO is null, so such rows fall through to 'Unassigned Contract'.
            var summaryQuery = $@"
                SELECT 
                    COALESCE(l.DEBCODE, 'UNKNOWN') AS ClientCode,
                    COALESCE(c.DEB_NAME, l.DEBCODE, 'Unknown Client') AS ClientName,
                    COALESCE(l.CONTRACTNO, 0) AS ContractNo,
                    COALESCE(con.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO), 'Unassigned Contract') AS ContractName,
                    COUNT(l.LOADCONNO) AS TotalLoads,
                    SUM(COALESCE(l.LOADMASS, 0)) AS TotalLoadedTons,
                    SUM(COALESCE(l.OFFMASS, l.OFFLOADMASS, 0)) AS TotalOffloadedTons,
                    SUM(CASE WHEN COALESCE(l.CINVOICED, 'N') = 'Y' THEN 1 ELSE 0 END) AS InvoicedLoads,
                    SUM(CASE WHEN COALESCE(l.CINVOICED, 'N') != 'Y' THEN 1 ELSE 0 END) AS NotInvoicedLoads
                FROM loadcons l
                LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                LEFT JOIN contracts con ON l.CONTRACTNO = con.CONTRACTNO
                {whereClause}
                GROUP BY l.DEBCODE, c.DEB_NAME, l.CONTRACTNO, con.CONTRACTNAME
                ORDER BY ClientName ASC, TotalLoadedTons DESC";

            var summaryRows = await connection.QueryAsync<dynamic>(summaryQuery, parameters);
            // Materialised so the optional search can replace the list before grouping.
            var rows = summaryRows.ToList();

            // Search runs after aggregation and narrows only the client/contract rows; the trend
            // and its months ignore it. Matching is a case-insensitive substring test, so "12"
            // matches contract 312 or any name containing "12".
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim().ToLowerInvariant();
                rows = rows.Where(r => 
                    ((string)r.ClientCode ?? "").ToLowerInvariant().Contains(s) ||
                    ((string)r.ClientName ?? "").ToLowerInvariant().Contains(s) ||
                    Convert.ToString(r.ContractNo).Contains(s) ||
                    ((string)r.ContractName ?? "").ToLowerInvariant().Contains(s)
                ).ToList();
            }

            // The trend covers 12 calendar months ending with the month of the report end date. An
            // end in month M starts the window on the first of month M-11, whatever startDate was.
            var trendEndDate = new DateTime(eDate.Year, eDate.Month, 1);
            var trendStartDate = trendEndDate.AddMonths(-11);

            var trendConditions = new List<string>
            {
                "COALESCE(l.CANCEL, 'N') != 'Y'",
                "COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) >= @TrendStartDate",
                "COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) <= @TrendEndDate"
            };
            var trendParameters = new DynamicParameters();
            trendParameters.Add("TrendStartDate", trendStartDate);
            // The upper bound is the inclusive end of the report end day, not the month end, so
            // days after it in the final month are left out.
            trendParameters.Add("TrendEndDate", eDate);

            // The client and invoice filters repeat the main query's rules on a separate parameter
            // set, so the trend reflects the same client and invoice selection.
            if (!string.IsNullOrWhiteSpace(debCode) && !debCode.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                trendConditions.Add("l.DEBCODE = @DebCode");
                trendParameters.Add("DebCode", debCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(invoiceStatus) && !invoiceStatus.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (invoiceStatus.Equals("invoiced", StringComparison.OrdinalIgnoreCase))
                {
                    trendConditions.Add("COALESCE(l.CINVOICED, 'N') = 'Y'");
                }
                else if (invoiceStatus.Equals("not_invoiced", StringComparison.OrdinalIgnoreCase))
                {
                    trendConditions.Add("COALESCE(l.CINVOICED, 'N') != 'Y'");
                }
            }

            var trendWhereClause = "WHERE " + string.Join(" AND ", trendConditions);
            // DATE_FORMAT with '%Y-%m' yields a four-digit year, a dash and a two-digit month, the
            // same shape the loop below builds with "yyyy-MM", so keys match for lookup.
            var trendQuery = $@"
                SELECT 
                    DATE_FORMAT(COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE), '%Y-%m') AS MonthKey,
                    COUNT(l.LOADCONNO) AS TotalLoads,
                    SUM(COALESCE(l.LOADMASS, 0)) AS TotalLoadedTons,
                    SUM(COALESCE(l.OFFMASS, l.OFFLOADMASS, 0)) AS TotalOffloadedTons
                FROM loadcons l
                {trendWhereClause}
                GROUP BY DATE_FORMAT(COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE), '%Y-%m')
                ORDER BY MonthKey ASC";

            var trendRowsData = await connection.QueryAsync<dynamic>(trendQuery, trendParameters);
            var trendRows = trendRowsData.ToList();
            // ToDictionary throws on duplicate keys; the GROUP BY on the same expression keeps
            // MonthKey unique per row.
            var trendMap = trendRows.ToDictionary(t => (string)t.MonthKey, t => t);

            var trendSeries = new List<object>();
            // Always emits exactly 12 entries in month order, with zero values for months that
            // have no loads, so the series has no gaps.
            for (int i = 0; i < 12; i++)
            {
                var monthDate = trendStartDate.AddMonths(i);
                var monthKey = monthDate.ToString("yyyy-MM");
                // The "MMM" month abbreviation follows the current thread culture.
                var monthLabel = monthDate.ToString("MMM yyyy");

                if (trendMap.TryGetValue(monthKey, out var trend))
                {
                    // Convert.ToDecimal accepts whatever numeric type the driver returns for SUM.
                    decimal loadedTons = Convert.ToDecimal(trend.TotalLoadedTons);
                    decimal offloadedTons = Convert.ToDecimal(trend.TotalOffloadedTons);

                    // Variance is offloaded minus loaded, so a negative value means less mass was
                    // offloaded than loaded.
                    trendSeries.Add(new
                    {
                        Month = monthKey,
                        MonthLabel = monthLabel,
                        TotalLoads = Convert.ToInt32(trend.TotalLoads),
                        TotalLoadedTons = Math.Round(loadedTons, 2),
                        TotalOffloadedTons = Math.Round(offloadedTons, 2),
                        VarianceTons = Math.Round(offloadedTons - loadedTons, 2)
                    });
                }
                else
                {
                    trendSeries.Add(new
                    {
                        Month = monthKey,
                        MonthLabel = monthLabel,
                        TotalLoads = 0,
                        TotalLoadedTons = 0.00m,
                        TotalOffloadedTons = 0.00m,
                        VarianceTons = 0.00m
                    });
                }
            }

            // Rows are grouped again by client code, ignoring case, so codes differing only in
            // case merge into one client; the name comes from the first row of the group.
            var groupedByClient = rows.GroupBy(r => (string)r.ClientCode, StringComparer.OrdinalIgnoreCase)
                .Select(cg =>
                {
                    string clientName = (string)cg.First().ClientName;
                    var clientContracts = cg.Select(c =>
                    {
                        int loads = Convert.ToInt32(c.TotalLoads);
                        decimal loaded = Convert.ToDecimal(c.TotalLoadedTons);
                        decimal offloaded = Convert.ToDecimal(c.TotalOffloadedTons);
                        decimal variance = offloaded - loaded;
                        // The division is guarded so a contract with zero counted loads reports an
                        // average of 0 rather than throwing.
                        decimal avgLoad = loads > 0 ? loaded / loads : 0m;

                        // The trip and converted fields repeat the load counts and ton values
                        // unchanged.
                        return new
                        {
                            contractNo = Convert.ToInt32(c.ContractNo),
                            contractName = (string)c.ContractName,
                            totalLoads = loads,
                            totalTrips = loads,
                            totalLoadedTons = Math.Round(loaded, 2),
                            convertedLoadedTons = Math.Round(loaded, 2), // Tons
                            totalOffloadedTons = Math.Round(offloaded, 2),
                            convertedOffloadedTons = Math.Round(offloaded, 2), // Tons
                            varianceTons = Math.Round(variance, 2),
                            avgTonsPerLoad = Math.Round(avgLoad, 2),
                            invoicedLoads = Convert.ToInt32(c.InvoicedLoads),
                            invoicedTrips = Convert.ToInt32(c.InvoicedLoads),
                            notInvoicedLoads = Convert.ToInt32(c.NotInvoicedLoads),
                            notInvoicedTrips = Convert.ToInt32(c.NotInvoicedLoads)
                        };
                    }).OrderByDescending(c => c.totalLoadedTons).ToList();

                    // Client totals add the already rounded contract values. Two contracts of
                    // 1.004 t each give 2.00 here, where rounding the raw 2.008 would give 2.01.
                    int clientTotalLoads = clientContracts.Sum(c => c.totalLoads);
                    decimal clientTotalLoaded = clientContracts.Sum(c => c.totalLoadedTons);
                    decimal clientTotalOffloaded = clientContracts.Sum(c => c.totalOffloadedTons);
                    decimal clientVariance = clientTotalOffloaded - clientTotalLoaded;
                    decimal clientAvgLoad = clientTotalLoads > 0 ? clientTotalLoaded / clientTotalLoads : 0m;

                    return new
                    {
                        clientCode = cg.Key,
                        clientName = clientName,
                        totalContracts = clientContracts.Count,
                        totalLoads = clientTotalLoads,
                        totalTrips = clientTotalLoads, // Trips is equivalent to loads/allocations
                        totalLoadedTons = Math.Round(clientTotalLoaded, 2), // Tons
                        totalConvertedLoadedTons = Math.Round(clientTotalLoaded, 2), // Tons
                        totalOffloadedTons = Math.Round(clientTotalOffloaded, 2), // Tons
                        totalConvertedOffloadedTons = Math.Round(clientTotalOffloaded, 2), // Tons
                        totalVarianceTons = Math.Round(clientVariance, 2),
                        averageTonsPerLoad = Math.Round(clientAvgLoad, 2),
                        invoicedLoads = clientContracts.Sum(c => c.invoicedLoads),
                        invoicedTrips = clientContracts.Sum(c => c.invoicedLoads),
                        notInvoicedLoads = clientContracts.Sum(c => c.notInvoicedLoads),
                        notInvoicedTrips = clientContracts.Sum(c => c.notInvoicedLoads),
                        contracts = clientContracts
                    };
                })
                .OrderBy(c => c.clientName)
                .ToList();

            // Grand totals add the client totals, so they carry the same rounding of the contract
            // values.
            int totalLoads = groupedByClient.Sum(c => c.totalLoads);
            decimal totalLoadedTons = groupedByClient.Sum(c => c.totalLoadedTons);
            decimal totalOffloadedTons = groupedByClient.Sum(c => c.totalOffloadedTons);
            decimal totalVarianceTons = totalOffloadedTons - totalLoadedTons;
            decimal averageTonsPerLoad = totalLoads > 0 ? totalLoadedTons / totalLoads : 0m;

            // The contracts count adds each client's contract rows, so a contract number shared by
            // two clients is counted once per client.
            return Ok(new
            {
                totals = new
                {
                    loads = totalLoads,
                    loadedTons = Math.Round(totalLoadedTons, 2), // Tons
                    offloadedTons = Math.Round(totalOffloadedTons, 2), // Tons
                    varianceTons = Math.Round(totalVarianceTons, 2),
                    averageTonsPerLoad = Math.Round(averageTonsPerLoad, 2),
                    clients = groupedByClient.Count,
                    contracts = groupedByClient.Sum(c => c.totalContracts),
                    invoicedLoads = groupedByClient.Sum(c => (int)c.invoicedLoads),
                    notInvoicedLoads = groupedByClient.Sum(c => (int)c.notInvoicedLoads)
                },
                clients = groupedByClient,
                monthlyTrend = trendSeries
            });
        }
    }
}
