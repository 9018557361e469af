/*
 * Backs a comparison screen between an outside job-card history and the job card tables in one
 * database. GetMetadata returns summary counts and lookup lists. QueryDatabaseRecords returns
 * header and detail rows for selected dates. ApplyHistorySync writes chosen differences back
 * inside one transaction: it builds vehicle and lookup maps first, then runs inserts, updates and
 * cancellations in that order, and finally recalculates header totals for the cards it touched.
 * Every endpoint reads DatabaseName from the shared connection factory and echoes it in responses,
 * logs and error messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/jobcards-history-comparison")]
    public class JobCardsHistoryComparisonController : ControllerBase
    {
        /// <summary>
        /// Supplies a new connection for each request and the DatabaseName that every response, log
        /// entry and error message repeats. No connection is kept between calls.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Used only in the catch blocks, where the exception is logged with the database name
        /// before a 500 response is returned.
        /// </summary>
        private readonly ILogger<JobCardsHistoryComparisonController> _logger;

        public JobCardsHistoryComparisonController(DbConnectionFactory dbConnectionFactory, ILogger<JobCardsHistoryComparisonController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        /// <summary>
        /// Makes one connection and runs nine read-only queries in sequence: a summary, a detail
        /// count, and seven registry lists. It returns them as one JSON object. Any exception from
        /// any query turns the whole call into a 500 response, so the client never receives a
        /// partial registry.
        /// </summary>
        [HttpGet("meta")]
        public async Task<IActionResult> GetMetadata()
        {
            // Read before the try block so the catch block can still name the database that
            // failed.
            string targetDb = _dbConnectionFactory.DatabaseName;
            try
            {
                // The connection is disposed when the method leaves this scope. Dapper opens a
                // closed connection itself for each query, so no explicit Open is needed here.
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Jobcards general summary (counts, min/max dates) of non-cancelled job cards
                var summaryRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT
                        COUNT(*) AS TotalJobCards,
                        SUM(CASE WHEN JOBCARDNO < 0 THEN 1 ELSE 0 END) AS NegativeJobCards,
                        SUM(CASE WHEN JOBCARDNO >= 0 THEN 1 ELSE 0 END) AS PositiveJobCards,
                        DATE_FORMAT(MIN(CASE WHEN JOBCARDDATE > '1990-01-01' THEN JOBCARDDATE ELSE NULL END), '%Y-%m-%d') AS MinDate,
                        DATE_FORMAT(MAX(JOBCARDDATE), '%Y-%m-%d') AS MaxDate,
                        DATE_FORMAT(MIN(CASE WHEN JOBCARDNO < 0 AND JOBCARDDATE > '1990-01-01' THEN JOBCARDDATE ELSE NULL END), '%Y-%m-%d') AS NegativeMinDate,
                        DATE_FORMAT(MAX(CASE WHEN JOBCARDNO < 0 THEN JOBCARDDATE ELSE NULL END), '%Y-%m-%d') AS NegativeMaxDate,
                        DATE_FORMAT(MIN(CASE WHEN JOBCARDNO >= 0 AND JOBCARDDATE > '1990-01-01' THEN JOBCARDDATE ELSE NULL END), '%Y-%m-%d') AS PositiveMinDate,
                        DATE_FORMAT(MAX(CASE WHEN JOBCARDNO >= 0 THEN JOBCARDDATE ELSE NULL END), '%Y-%m-%d') AS PositiveMaxDate
                    FROM jobcards
                    WHERE COALESCE(JOBCARDCANCEL, 'N') <> 'Y';
                ");

                // Counts every detail row with no join and no cancel filter. Details of cancelled
                // cards are therefore included, while TotalJobCards leaves those cards out, so the
                // two figures are not directly comparable.
                long totalDetails = await conn.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM jobcarddetail;");

                // 2. Vehicle Master / Registry (truckinfo, trailerainfo)
                var trucks = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        COALESCE(FLEETNO, '') AS AutoNo,
                        COALESCE(FLEETNO, '') AS FleetNo,
                        COALESCE(REGISTRATIONO, '') AS RegistrationNo,
                        COALESCE(MAKE, '') AS Make,
                        COALESCE(model, '') AS Model,
                        COALESCE(VEHGROUP, 0) AS VehGroup,
                        CASE WHEN COALESCE(SUSPENDED, 'N') = 'Y' THEN 0 ELSE 1 END AS Active
                    FROM truckinfo
                    ORDER BY FLEETNO ASC;
                ")).ToList();

                // Same shape as the truck list, except the registration column here is
                // REGISTRATIONNO rather than REGISTRATIONO, and TrailerPos is added. Suspended
                // rows are kept and marked with Active = 0, and AutoNo repeats the fleet number.
                var trailers = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        COALESCE(FLEETNO, '') AS AutoNo,
                        COALESCE(FLEETNO, '') AS FleetNo,
                        COALESCE(REGISTRATIONNO, '') AS RegistrationNo,
                        COALESCE(TRAILERPOS, 0) AS TrailerPos,
                        COALESCE(MAKE, '') AS Make,
                        COALESCE(model, '') AS Model,
                        CASE WHEN COALESCE(SUSPENDED, 'N') = 'Y' THEN 0 ELSE 1 END AS Active
                    FROM trailerainfo
                    ORDER BY FLEETNO ASC;
                ")).ToList();

                // 3. Configuration Tables
                var jobCardTypes = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        autono AS AutoNo,
                        COALESCE(description, '') AS Description,
                        CAST(COALESCE(jobtypeno, autono) AS CHAR) AS Code,
                        '' AS GlCode
                    FROM jobcardtypes
                    ORDER BY autono ASC;
                ")).ToList();

                // Unlike the vehicle and supplier lists, suspended cost descriptions are filtered
                // out here instead of being flagged. The list is sorted by name, not by id.
                var costDescriptions = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        autono AS AutoNo,
                        COALESCE(name, '') AS Name
                    FROM jobcostdesc
                    WHERE COALESCE(SUSPENDED, 'N') <> 'Y'
                    ORDER BY name ASC;
                ")).ToList();

                // The Code field is filled from DESCRIPTION, and the separate detail column
                // becomes Detail. Suspended service types are excluded.
                var serviceTypes = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        AUTONO AS AutoNo,
                        COALESCE(DESCRIPTION, '') AS Code,
                        COALESCE(detail, '') AS Detail
                    FROM servicetype
                    WHERE COALESCE(SUSPENDED, 'N') <> 'Y'
                    ORDER BY DESCRIPTION ASC;
                ")).ToList();

                // Suppliers are keyed by account number, with AutoNo and AccountNo both holding
                // CRNUMBER. Suspended suppliers stay in the list, and Active = 0 marks them.
                var suppliers = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        COALESCE(CRNUMBER, '') AS AutoNo,
                        COALESCE(CRNUMBER, '') AS AccountNo,
                        COALESCE(CRNAME, '') AS Name,
                        COALESCE(SUBTYPES, '') AS Category,
                        CASE WHEN COALESCE(SUSPENDED, 'N') = 'Y' THEN 0 ELSE 1 END AS Active
                    FROM subgeneralinfo
                    ORDER BY CRNAME ASC;
                ")).ToList();

                // Operations are read from vehgroups. This is the same table that ApplyHistorySync
                // matches OperationName against and may insert new rows into. AccCode is always an
                // empty string.
                var operations = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        CODE AS AutoNo,
                        COALESCE(DESCRIPTION, '') AS Name,
                        '' AS AccCode
                    FROM vehgroups
                    WHERE COALESCE(SUSPENDED, 'N') <> 'Y'
                    ORDER BY CODE ASC;
                ")).ToList();

                // Cost groups come from main_categories, with the glaccounts column exposed as
                // GlCode and the description as Category.
                var costGroups = (await conn.QueryAsync<dynamic>(@"
                    SELECT
                        CODE AS AutoNo,
                        COALESCE(DESCRIPTION, '') AS Category,
                        COALESCE(glaccounts, '') AS GlCode
                    FROM main_categories
                    WHERE COALESCE(SUSPENDED, 'N') <> 'Y'
                    ORDER BY DESCRIPTION ASC;
                ")).ToList();

                // An aggregate query with no GROUP BY always yields one row. Over zero matching
                // cards, however, COUNT gives 0 while SUM, MIN and MAX give NULL. The ?? 0
                // fallbacks turn the NULL sums into 0, and the date fields stay null. The
                // null-conditional access also covers a missing row.
                return Ok(new
                {
                    targetDatabase = targetDb,
                    success = true,
                    summary = new
                    {
                        totalJobCards = (long)(summaryRow?.TotalJobCards ?? 0),
                        negativeJobCards = (long)(summaryRow?.NegativeJobCards ?? 0),
                        positiveJobCards = (long)(summaryRow?.PositiveJobCards ?? 0),
                        totalDetails = totalDetails,
                        minDate = (string)summaryRow?.MinDate,
                        maxDate = (string)summaryRow?.MaxDate,
                        negativeMinDate = (string)summaryRow?.NegativeMinDate,
                        negativeMaxDate = (string)summaryRow?.NegativeMaxDate,
                        positiveMinDate = (string)summaryRow?.PositiveMinDate,
                        positiveMaxDate = (string)summaryRow?.PositiveMaxDate
                    },
                    registry = new
                    {
                        trucks,
                        trailers,
                        jobCardTypes,
                        costDescriptions,
                        serviceTypes,
                        suppliers,
                        operations,
                        costGroups
                    }
                });
            }
            catch (Exception ex)
            {
                // The full exception goes to the log with the database name as a structured
                // property.
                _logger.LogError(ex, "Error fetching jobcards history comparison metadata from {Database}", targetDb);
                // The exception message itself is placed in the response body, so the client sees
                // the database error text.
                return StatusCode(500, new { message = $"Failed to load metadata from {targetDb}: {ex.Message}" });
            }
        }

        /// <summary>
        /// Request body for QueryDatabaseRecords. Either a list of dates or a MinDate/MaxDate pair
        /// must supply at least one usable date.
        /// </summary>
        public class HistoryDbQueryRequest
        {
            /// <summary>
            /// Each entry must be exactly yyyy-MM-dd after trimming. Blank or unparsable entries
            /// are dropped without error.
            /// </summary>
            public List<string>? Dates { get; set; }
            /// <summary>
            /// Used only when MinDate and MaxDate are both present and both parse. One valid bound
            /// on its own is ignored.
            /// </summary>
            public string? MinDate { get; set; }
            public string? MaxDate { get; set; }
            /// <summary>
            /// When true, the query also returns cancelled cards, which carry HeaderDeleted = 1.
            /// </summary>
            public bool IncludeDeleted { get; set; }
            /// <summary>
            /// Only "range" (any letter case) switches to range scope. Null, empty or any other
            /// value behaves as "exact".
            /// </summary>
            public string DateScope { get; set; } = "exact";
        }

        /// <summary>
        /// Turns the requested dates into one or more half-open date windows and runs a single
        /// joined query over them. In exact scope it then drops rows whose card date was not
        /// selected. It returns one row per detail line, or one row per card that has no details.
        /// </summary>
        [HttpPost("db-records")]
        public async Task<IActionResult> QueryDatabaseRecords([FromBody] HistoryDbQueryRequest request)
        {
            string targetDb = _dbConnectionFactory.DatabaseName;
            try
            {
                // The SortedSet removes duplicate dates and keeps them in order, which the
                // range-merging loop below relies on. Taking .Date strips any time part.
                var validDates = new SortedSet<DateTime>();
                if (request?.Dates != null)
                {
                    foreach (var dateStr in request.Dates)
                    {
                        // DateTimeStyles.None rejects surrounding whitespace, which is why the
                        // string is trimmed first. A month or day written without its leading zero
                        // fails the exact format and is skipped.
                        if (!string.IsNullOrWhiteSpace(dateStr) && DateTime.TryParseExact(dateStr.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                        {
                            validDates.Add(parsedDate.Date);
                        }
                    }
                }

                DateTime minDate;
                DateTime maxDate;

                // Both bounds must parse. If either one is missing or malformed, the else-branches
                // take over, and minDate/maxDate fall back to the span of the Dates list.
                if (!string.IsNullOrWhiteSpace(request?.MinDate) && !string.IsNullOrWhiteSpace(request?.MaxDate) &&
                    DateTime.TryParseExact(request.MinDate.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedMin) &&
                    DateTime.TryParseExact(request.MaxDate.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedMax))
                {
                    minDate = parsedMin.Date;
                    maxDate = parsedMax.Date;
                }
                else if (validDates.Count > 0)
                {
                    // Because validDates is sorted, Min and Max are simply its first and last
                    // elements.
                    minDate = validDates.Min;
                    maxDate = validDates.Max;
                }
                else
                {
                    // Reached only when the Dates list yields no valid date and the
                    // MinDate/MaxDate pair is unusable.
                    return BadRequest(new { message = "Please provide at least one valid date (yyyy-MM-dd) or a MinDate/MaxDate range." });
                }

                // Reversed bounds are silently swapped rather than rejected, so a range given
                // backwards still returns data.
                if (maxDate < minDate)
                {
                    var tmp = maxDate; maxDate = minDate; minDate = tmp;
                }

                // Normalises the scope to one of two literals, so the later checks can compare
                // with ==.
                string dateScope = string.Equals(request?.DateScope, "range", StringComparison.OrdinalIgnoreCase) ? "range" : "exact";

                // Merge consecutive/nearby selected dates into continuous sub-ranges
                // to reduce the number of WHERE clauses in SQL
                var queryRanges = new List<(DateTime Start, DateTime EndExclusive)>();
                // Dates are merged only in exact scope and only when a date list exists. Exact
                // scope with just MinDate/MaxDate falls to the else-branch and queries the whole
                // span, and because targetDatesSet is empty there, nothing is filtered out
                // afterwards.
                if (dateScope == "exact" && validDates.Count > 0)
                {
                    var sortedDates = validDates.ToList();
                    var currentStart = sortedDates[0];
                    var currentEnd = sortedDates[0];

                    for (int i = 1; i < sortedDates.Count; i++)
                    {
                        // If the gap between consecutive dates is 7 days or less, merge them into one sub-range
                        if ((sortedDates[i] - currentEnd).TotalDays <= 7)
                        {
                            // The gap is measured from the end of the current run, not from its
                            // start, so a chain of dates each within seven days of the previous
                            // one keeps extending the same range.
                            currentEnd = sortedDates[i];
                        }
                        else
                        {
                            // The end is made exclusive by adding one day. For example, selected
                            // days 1, 5 and 20 of one month: day 5 is 4 days after day 1, so the
                            // first range becomes [1, 6). Day 20 is 15 days after day 5, so the
                            // range is closed here and a new one opens at 20.
                            queryRanges.Add((currentStart, currentEnd.AddDays(1)));
                            currentStart = sortedDates[i];
                            currentEnd = sortedDates[i];
                        }
                    }
                    // Closes the last open run. In the example it adds [20, 21), giving two ranges
                    // in total.
                    queryRanges.Add((currentStart, currentEnd.AddDays(1)));
                }
                else
                {
                    // Range scope covers every day from minDate through maxDate inclusive. The
                    // exclusive end maxDate + 1 day also captures rows whose date column includes
                    // a time of day.
                    queryRanges.Add((minDate, maxDate.AddDays(1)));
                }

                using var conn = _dbConnectionFactory.CreateConnection();
                // Only generated parameter names enter the SQL text. The dates and the
                // IncludeDeleted flag travel as bound values.
                var parameters = new DynamicParameters();
                // Passed as 1 or 0 so the SQL can compare it with "= 1". A null request counts as
                // 0.
                parameters.Add("IncludeDeleted", request?.IncludeDeleted == true ? 1 : 0);
                
                List<string> orClauses = new List<string>();
                for (int i = 0; i < queryRanges.Count; i++)
                {
                    // The index suffix keeps the names unique. Ranges 0 and 1, for example, bind
                    // Start_0/End_0 and Start_1/End_1.
                    string startKey = $"Start_{i}";
                    string endKey = $"End_{i}";
                    parameters.Add(startKey, queryRanges[i].Start);
                    parameters.Add(endKey, queryRanges[i].EndExclusive);
                    // Each clause uses >= start and < exclusive end, so adjacent ranges never
                    // count the same instant twice.
                    orClauses.Add($"(j.JOBCARDDATE >= @{startKey} AND j.JOBCARDDATE < @{endKey})");
                }

                // There is always at least one range at this point, so the joined clause is never
                // empty and the parenthesised filter below stays valid SQL.
                string dateFilterClause = string.Join(" OR ", orClauses);

                // The query LEFT JOINs details onto headers, so a card with N lines yields N rows,
                // and a card with no lines yields one row whose Detail* columns are null apart
                // from DetailDeleted. Lookup names come from further LEFT JOINs, so a missing
                // lookup becomes an empty string rather than dropping the row. Supplier joins skip
                // empty account codes. Rows are ordered newest date first, then by card number and
                // line id.
                string fullQuery = @"
                    SELECT
                        j.JOBCARDNO AS HeaderAutoNo,
                        j.JOBCARDNO AS JobCardNo,
                        DATE_FORMAT(j.JOBCARDDATE, '%Y-%m-%d') AS JobCardDate,
                        COALESCE(j.FLEETNO, '') AS HeaderFleetNo,
                        COALESCE(j.TRUCKREGNO, '') AS HeaderTruckRegNo,
                        '' AS HeaderSemiFleetNo,
                        '' AS HeaderSemiRegNo,
                        '' AS HeaderPupFleetNo,
                        '' AS HeaderPupRegNo,
                        COALESCE(j.ORDERNO, 0) AS HeaderOrderNo,
                        COALESCE(j.REFERENCENO, '') AS HeaderReferenceNo,
                        COALESCE(j.JOBCARDTYPE, 0) AS HeaderJobCardTypeId,
                        COALESCE(jct_hdr.description, '') AS HeaderJobCardTypeName,
                        j.SERVICETYPE AS HeaderServiceTypeId,
                        COALESCE(st.DESCRIPTION, '') AS HeaderServiceTypeCode,
                        COALESCE(st.detail, '') AS HeaderServiceTypeDetail,
                        COALESCE(j.ACCOUNTCODE, '') AS HeaderAccountCode,
                        COALESCE(sup_hdr.CRNAME, '') AS HeaderSupplierName,
                        COALESCE(j.VEHGROUP, 0) AS HeaderVehGroupId,
                        COALESCE(vg.DESCRIPTION, '') AS HeaderVehGroupName,
                        COALESCE(j.TOTALCOSTEXCL, 0) AS HeaderTotalCostExcl,
                        COALESCE(j.COMPLETED, '') AS HeaderCompleted,
                        CAST(COALESCE(j.VEHCATEGORY, 0) AS CHAR) AS HeaderCategory,
                        '' AS HeaderNotes,
                        COALESCE(j.CANCELREASON, '') AS HeaderFaults,
                        CASE WHEN COALESCE(j.JOBCARDCANCEL, 'N') = 'Y' THEN 1 ELSE 0 END AS HeaderDeleted,

                        d.AUTONO AS DetailAutoNo,
                        COALESCE(d.fleetno, '') AS DetailFleetNo,
                        COALESCE(d.regno, '') AS DetailRegNo,
                        COALESCE(d.linetype, 0) AS DetailLineType,
                        CASE COALESCE(d.linetype, 0)
                            WHEN 1 THEN 'HORSE'
                            WHEN 2 THEN 'TANKER'
                            WHEN 3 THEN 'PUP'
                            ELSE ''
                        END AS DetailEquipmentType,
                        COALESCE(d.detlorderno, 0) AS DetailOrderNo,
                        COALESCE(d.jobtypeselection, 0) AS DetailJobTypeSelectionId,
                        COALESCE(jct_det.description, '') AS DetailJobTypeName,
                        COALESCE(d.costdescription, 0) AS DetailCostDescriptionId,
                        COALESCE(jcd.name, '') AS DetailCostDescriptionName,
                        COALESCE(d.nssupplier, '') AS DetailNsSupplierCode,
                        COALESCE(sup_det.CRNAME, '') AS DetailNsSupplierName,
                        COALESCE(d.STOCKCODE, '') AS DetailStockCode,
                        COALESCE(d.STOCKDESCRIPTION, '') AS DetailStockDescription,
                        COALESCE(d.reason, '') AS DetailReason,
                        COALESCE(d.STOCKQTY, 0) AS DetailQty,
                        COALESCE(d.STOCKUNITPRICE, 0) AS DetailUnitCostExcl,
                        COALESCE(d.TOTALEXCL, 0) AS DetailTotalExcl,
                        COALESCE(d.TOTALINCL, 0) AS DetailTotalIncl,
                        CASE
                            WHEN d.nssupplierdate IS NOT NULL AND d.nssupplierdate > '1990-01-01'
                            THEN DATE_FORMAT(d.nssupplierdate, '%Y-%m-%d')
                            ELSE ''
                        END AS DetailTransDate,
                        0 AS DetailDeleted
                    FROM jobcards j
                    LEFT JOIN jobcarddetail d
                        ON d.JOBCARDNO = j.JOBCARDNO
                    LEFT JOIN jobcardtypes jct_hdr
                        ON jct_hdr.autono = j.JOBCARDTYPE
                    LEFT JOIN jobcardtypes jct_det
                        ON jct_det.autono = d.jobtypeselection
                    LEFT JOIN jobcostdesc jcd
                        ON jcd.autono = d.costdescription
                    LEFT JOIN servicetype st
                        ON st.AUTONO = j.SERVICETYPE
                    LEFT JOIN vehgroups vg
                        ON vg.CODE = j.VEHGROUP
                    LEFT JOIN subgeneralinfo sup_hdr
                        ON sup_hdr.CRNUMBER = j.ACCOUNTCODE AND j.ACCOUNTCODE <> ''
                    LEFT JOIN subgeneralinfo sup_det
                        ON sup_det.CRNUMBER = d.nssupplier AND d.nssupplier <> ''
                    WHERE (COALESCE(j.JOBCARDCANCEL, 'N') <> 'Y' OR @IncludeDeleted = 1)
                      AND (" + dateFilterClause + @")
                    ORDER BY j.JOBCARDDATE DESC, j.JOBCARDNO ASC, d.AUTONO ASC;
                ";

                // Extended 60s command timeout
                var records = (await conn.QueryAsync<dynamic>(fullQuery, parameters, commandTimeout: 60)).ToList();

                // In-memory filter for strict exact-date selection
                var targetDatesSet = new HashSet<string>(validDates.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
                // Needed because merged ranges include the unselected days in the gaps. With days
                // 1 and 5 selected, the [1, 6) window also returns cards dated on days 2 to 4, and
                // this loop removes them.
                var filteredRecords = new List<dynamic>();
                foreach (var record in records)
                {
                    // The SQL already formatted the date as yyyy-MM-dd, so it compares directly
                    // against the strings built from validDates. A null date becomes an empty
                    // string, which never matches a selected day.
                    string jcDate = (string)(record.JobCardDate ?? "");
                    // Filtering applies only in exact scope and only when a date list was given.
                    // Range scope, and exact scope driven by MinDate/MaxDate alone, keep every
                    // returned row.
                    if (dateScope == "exact" && targetDatesSet.Count > 0 && !targetDatesSet.Contains(jcDate))
                    {
                        continue;
                    }
                    filteredRecords.Add(record);
                }

                // uniqueJobCardsCount collapses the many detail rows of a card into one.
                // totalLinesCount counts rows, so a card with three lines adds 3 to
                // totalLinesCount and 1 to uniqueJobCardsCount. The reported minDate and maxDate
                // are the resolved bounds, not the dates actually present in the records.
                return Ok(new
                {
                    targetDatabase = targetDb,
                    success = true,
                    dateScope,
                    minDate = minDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    maxDate = maxDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    uniqueJobCardsCount = filteredRecords.Select(r => (int)r.JobCardNo).Distinct().Count(),
                    totalLinesCount = filteredRecords.Count,
                    records = filteredRecords
                });
            }
            catch (Exception ex)
            {
                // Any parse, connection or SQL failure ends up here and is logged with the target
                // database.
                _logger.LogError(ex, "Error querying jobcards & jobcarddetail from {Database}", targetDb);
                // As in GetMetadata, the raw exception message is returned to the caller in the
                // 500 body.
                return StatusCode(500, new { message = $"Failed to query jobcards in {targetDb}: {ex.Message}" });
            }
        }

        /// <summary>
        /// One history line to be created as a new job card with exactly one detail line. The ids
        /// are taken as-is when positive, otherwise the matching name fields are used to resolve
        /// them.
        /// </summary>
        public class SyncInsertItemDto
        {
            public string? ExcelId { get; set; }
            public string? TransDate { get; set; }
            public string? Equipment { get; set; }
            /// <summary>
            /// Values of 0 or below become 1 when inserting.
            /// </summary>
            public int LineType { get; set; }
            public string? FleetNo { get; set; }
            public string? RegNo { get; set; }
            public string? JobNo { get; set; }
            public string? OrderNo { get; set; }
            public string? RefNo { get; set; }
            public string? ConcatRef { get; set; }
            /// <summary>
            /// Written unchanged into both the header JOBCARDTYPE and the detail jobtypeselection.
            /// </summary>
            public int JobCardTypeId { get; set; }
            public string? CostGroupName { get; set; }
            /// <summary>
            /// A positive value is used directly. Otherwise CostDescriptionName is looked up by
            /// name, and the description may be created.
            /// </summary>
            public int CostDescriptionId { get; set; }
            public string? CostDescriptionName { get; set; }
            /// <summary>
            /// Null or non-positive values are stored as NULL in the header SERVICETYPE.
            /// </summary>
            public int? ServiceTypeId { get; set; }
            public string? ServiceTypeName { get; set; }
            public string? AccountCode { get; set; }
            public string? SupplierName { get; set; }
            /// <summary>
            /// A positive value is used directly. Otherwise OperationName is looked up, and failing
            /// that the vehicle's own group is used.
            /// </summary>
            public int VehGroupId { get; set; }
            public string? OperationName { get; set; }
            public string? Comment { get; set; }
            /// <summary>
            /// Rounded to two decimals before it is written.
            /// </summary>
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Carries the same fields as an insert, plus the keys of the existing rows to change.
        /// DetailAutoNo drives the detail update and JobCardNo drives the header update, and either
        /// may be set on its own.
        /// </summary>
        public class SyncUpdateItemDto
        {
            public int JobCardNo { get; set; }
            public int DetailAutoNo { get; set; }
            public string? TransDate { get; set; }
            public string? Equipment { get; set; }
            public int LineType { get; set; }
            public string? FleetNo { get; set; }
            public string? RegNo { get; set; }
            public string? JobNo { get; set; }
            public string? OrderNo { get; set; }
            public string? RefNo { get; set; }
            public string? ConcatRef { get; set; }
            public int JobCardTypeId { get; set; }
            public string? CostGroupName { get; set; }
            public int CostDescriptionId { get; set; }
            public string? CostDescriptionName { get; set; }
            public int? ServiceTypeId { get; set; }
            public string? ServiceTypeName { get; set; }
            public string? AccountCode { get; set; }
            public string? SupplierName { get; set; }
            public int VehGroupId { get; set; }
            public string? OperationName { get; set; }
            public string? Comment { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Names a card, and optionally one of its lines, that should be removed from the database
        /// side.
        /// </summary>
        public class SyncCancelDbItemDto
        {
            public int JobCardNo { get; set; }
            /// <summary>
            /// When set and positive, only that line is deleted, provided the card keeps at least
            /// one other line. Otherwise the whole card is cancelled.
            /// </summary>
            public int? DetailAutoNo { get; set; }
        }

        /// <summary>
        /// Any of the three lists may be null and is then treated as empty.
        /// </summary>
        public class ApplyHistorySyncRequest
        {
            public List<SyncInsertItemDto>? Inserts { get; set; }
            public List<SyncUpdateItemDto>? Updates { get; set; }
            public List<SyncCancelDbItemDto>? CancelDbRecords { get; set; }
            /// <summary>
            /// Defaults to true, so cost descriptions and operations that cannot be matched by name
            /// are inserted unless the client sends false.
            /// </summary>
            public bool AutoCreateMissingLookups { get; set; } = true;
        }

        /// <summary>
        /// Normalises optional text to fit a column width: trims it and cuts it to maxLen
        /// characters. For example, "  ABCDEF " with maxLen 3 gives "ABC".
        /// </summary>
        private static string TruncateStr(string? val, int maxLen)
        {
            // Null, empty and whitespace-only input all become an empty string, never null. The
            // SQL relies on this when it compares parameters with ''.
            if (string.IsNullOrWhiteSpace(val)) return string.Empty;
            var trimmed = val.Trim();
            return trimmed.Length > maxLen ? trimmed.Substring(0, maxLen) : trimmed;
        }

        /// <summary>
        /// Turns a free-text order number into the integer the order columns use. Only strictly
        /// positive values are kept.
        /// </summary>
        private static int ParseOrderInt(string? orderNo)
        {
            if (string.IsNullOrWhiteSpace(orderNo)) return 0;
            var raw = orderNo.Trim();

            // Anything that is not a plain positive integer yields 0, which the update SQL treats
            // as "leave unchanged". For example, " 42 " gives 42, while "0", "-5", "12A" or a
            // number too large for int all give 0.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int safeInt) && safeInt > 0)
            {
                return safeInt;
            }

            return 0;
        }

        /// <summary>
        /// Applies the selected differences in a fixed order inside one transaction: it loads the
        /// lookup maps, inserts new cards, updates existing rows, deletes lines or cancels cards,
        /// recalculates totals for touched cards, and then commits. Every statement receives tx.
        /// Any exception skips the commit, so none of the request's writes are kept.
        /// </summary>
        [HttpPost("apply-sync")]
        public async Task<IActionResult> ApplyHistorySync([FromBody] ApplyHistorySyncRequest request)
        {
            string targetDb = _dbConnectionFactory.DatabaseName;
            // A body that fails to bind arrives as null and is rejected before any database work
            // starts.
            if (request == null) return BadRequest(new { message = "Invalid sync request payload." });

            var inserts = request.Inserts ?? new List<SyncInsertItemDto>();
            var updates = request.Updates ?? new List<SyncUpdateItemDto>();
            var cancels = request.CancelDbRecords ?? new List<SyncCancelDbItemDto>();

            // Returns a zero-count result without opening a connection when there is nothing to
            // apply.
            if (inserts.Count == 0 && updates.Count == 0 && cancels.Count == 0)
            {
                return Ok(new { targetDatabase = targetDb, insertedCount = 0, updatedCount = 0, cancelledCount = 0, createdCostDescriptions = 0, createdOperations = 0, message = "No differences were selected to import." });
            }

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                // BeginTransaction needs an open connection. Dapper's automatic open is not enough
                // here, because the transaction must exist before the first query runs.
                if (conn.State != ConnectionState.Open) conn.Open();
                using var tx = conn.BeginTransaction();

                // 1. Build lookup maps for Vehicles, Cost Descriptions and Operations
                var vehicleMap = await conn.QueryAsync<dynamic>(@"
                    SELECT
                        COALESCE(FLEETNO, '') AS FleetNo,
                        COALESCE(REGISTRATIONO, '') AS RegNo,
                        COALESCE(CATEGORY, 0) AS Category,
                        COALESCE(COSTGROUP, 0) AS CostGroup,
                        COALESCE(VEHGROUP, 0) AS VehGroup
                    FROM truckinfo;
                ", null, tx);

                // Maps a fleet key to the vehicle's full fleet number, registration, category,
                // cost group and group. Keys compare case-insensitively, so "t12" finds "T12".
                var vehicleByFleet = new Dictionary<string, (string FullFleet, string RegNo, int Category, int CostGroup, int VehGroup)>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in vehicleMap)
                {
                    string fNo = ((string)(r.FleetNo ?? "")).Trim();
                    // Truck rows are loaded first, and the first row for a fleet number wins. A
                    // later duplicate fleet number is ignored.
                    if (!string.IsNullOrEmpty(fNo) && !vehicleByFleet.ContainsKey(fNo))
                    {
                        vehicleByFleet[fNo] = (FullFleet: fNo, RegNo: ((string)(r.RegNo ?? "")).Trim(), Category: (int)Convert.ToInt32(r.Category ?? 0), CostGroup: (int)Convert.ToInt32(r.CostGroup ?? 0), VehGroup: (int)Convert.ToInt32(r.VehGroup ?? 0));
                    }
                }

                var trailerMap = await conn.QueryAsync<dynamic>(@"
                    SELECT
                        COALESCE(FLEETNO, '') AS FleetNo,
                        COALESCE(REGISTRATIONNO, '') AS RegNo,
                        COALESCE(CATEGORY, 0) AS Category,
                        COALESCE(COSTGROUP, 0) AS CostGroup,
                        COALESCE(VEHGROUP, 0) AS VehGroup
                    FROM trailerainfo;
                ", null, tx);

                foreach (var r in trailerMap)
                {
                    string fNo = ((string)(r.FleetNo ?? "")).Trim();
                    if (!string.IsNullOrEmpty(fNo))
                    {
                        (string FullFleet, string RegNo, int Category, int CostGroup, int VehGroup) entry = (FullFleet: fNo, RegNo: ((string)(r.RegNo ?? "")).Trim(), Category: (int)Convert.ToInt32(r.Category ?? 0), CostGroup: (int)Convert.ToInt32(r.CostGroup ?? 0), VehGroup: (int)Convert.ToInt32(r.VehGroup ?? 0));
                        // A trailer never replaces a truck entry with the same fleet number.
                        if (!vehicleByFleet.ContainsKey(fNo))
                        {
                            vehicleByFleet[fNo] = entry;
                        }
                        string fKey = fNo;
                        // Each fragment of a trailer fleet number, split on spaces and slashes, is
                        // also registered when free. For example, "T12/T13" adds keys "T12/T13",
                        // "T12" and "T13", all pointing to the entry whose FullFleet is "T12/T13".
                        // An input of "T13" therefore resolves to the combined number.
                        foreach (var part in fKey.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!vehicleByFleet.ContainsKey(part))
                            {
                                vehicleByFleet[part] = entry;
                            }
                        }
                    }
                }

                // Load cost desc and op lookups
                var costDescByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Case-insensitive map from cost description name to id. When several rows share a
                // name, the first one returned keeps the mapping.
                var codMap = await conn.QueryAsync<dynamic>("SELECT autono AS AutoNo, COALESCE(name, '') AS Name FROM jobcostdesc;", null, tx);
                foreach (var r in codMap)
                {
                    string cName = ((string)(r.Name ?? "")).Trim();
                    if (!string.IsNullOrEmpty(cName) && !costDescByName.ContainsKey(cName)) costDescByName[cName] = (int)Convert.ToInt32(r.AutoNo);
                }

                var vehGroupByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // The same idea for operations, mapping vehgroups descriptions to their CODE
                // values.
                var vgMap = await conn.QueryAsync<dynamic>("SELECT CODE AS Code, COALESCE(DESCRIPTION, '') AS Name FROM vehgroups;", null, tx);
                foreach (var r in vgMap)
                {
                    string cName = ((string)(r.Name ?? "")).Trim();
                    if (!string.IsNullOrEmpty(cName) && !vehGroupByName.ContainsKey(cName)) vehGroupByName[cName] = (int)Convert.ToInt32(r.Code);
                }

                // Incremented by the local resolver functions below and reported in the response.
                int createdCostDescriptions = 0;
                var createdOperations = 0;

                // Resolves a cost description id in steps: a positive provided id wins, and an
                // empty name or "-" gives 0. Otherwise an existing name is used. If creation is
                // allowed, the upper-cased name truncated to 45 characters is tried, and only then
                // is a new row inserted. Both spellings are cached, so later items in the same
                // request reuse the new id instead of inserting it again.
                async Task<int> ResolveCostDescIdAsync(int providedId, string? rawName)
                {
                    if (providedId > 0) return providedId;
                    string clean = (rawName ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(clean) || clean == "-") return 0;

                    if (costDescByName.TryGetValue(clean, out int myVal)) return myVal;
                    // request was checked for null at the top of the method, hence the
                    // null-forgiving operator.
                    if (!request!.AutoCreateMissingLookups) return 0;

                    // The name is upper-cased and cut to 45 characters before being stored. Two
                    // long names that share their first 45 characters therefore resolve to the
                    // same row.
                    string dbName = TruncateStr(clean.ToUpperInvariant(), 45);
                    if (costDescByName.TryGetValue(dbName, out int dbVal)) return dbVal;

                    // The INSERT and LAST_INSERT_ID run as one command on the same connection and
                    // transaction, so the scalar returned is the id of the row just inserted.
                    int newId = await conn.ExecuteScalarAsync<int>(@"
                        INSERT INTO jobcostdesc (name, SUSPENDED)
                        VALUES (@Name, 'N');
                        SELECT LAST_INSERT_ID();
                    ", new { Name = dbName }, tx);

                    costDescByName[clean] = newId;
                    costDescByName[dbName] = newId;
                    createdCostDescriptions++;

                    return newId;
                }

                // Works the same way as the cost description resolver, but against vehgroups, with
                // a 35-character stored name and one alias rule.
                async Task<int> ResolveOperationIdAsync(int providedId, string? rawName)
                {
                    if (providedId > 0) return providedId;
                    string clean = (rawName ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(clean) || clean == "-") return 0;

                    if (vehGroupByName.TryGetValue(clean, out int myVal)) return myVal;

                    // Special case: if history name is 'MILK OF LIME' but exists in DB as 'MOL', map it
                    if (string.Equals(clean, "MILK OF LIME", StringComparison.OrdinalIgnoreCase) && vehGroupByName.TryGetValue("MOL", out int molVal)) return molVal;

                    // The alias check above runs before this opt-out. A "MILK OF LIME" name
                    // therefore still maps to an existing "MOL" row when creation is disabled.
                    if (!request!.AutoCreateMissingLookups) return 0;

                    string dbName = TruncateStr(clean.ToUpperInvariant(), 35);
                    if (vehGroupByName.TryGetValue(dbName, out int dbVal)) return dbVal;

                    // New groups are inserted with only a description and SUSPENDED = 'N'. The new
                    // CODE comes back from LAST_INSERT_ID.
                    int newId = await conn.ExecuteScalarAsync<int>(@"
                        INSERT INTO vehgroups (DESCRIPTION, SUSPENDED)
                        VALUES (@Name, 'N');
                        SELECT LAST_INSERT_ID();
                    ", new { Name = dbName }, tx);

                    vehGroupByName[clean] = newId;
                    vehGroupByName[dbName] = newId;
                    createdOperations++;

                    return newId;
                }

                // 1. EXECUTE INSERTS
                int insertedCount = 0;
                // Imported cards get negative numbers counting down, kept apart from the
                // non-negative numbers that the metadata summary reports separately.
                if (inserts.Count > 0)
                {
                    int minCur = await conn.ExecuteScalarAsync<int>("SELECT COALESCE(MIN(JOBCARDNO), 0) FROM jobcards WHERE JOBCARDNO < 0;", null, tx);
                    // Starts one below the lowest existing negative number, or at -1 when there is
                    // none. If the lowest is -42, the first insert gets -43 and the next -44.
                    int nextJobCardNo = Math.Min(minCur, 0) - 1;

                    foreach (var item in inserts)
                    {
                        // Items whose TransDate does not parse are skipped. They use no card
                        // number and do not count as inserted.
                        if (!DateTime.TryParseExact(item.TransDate?.Trim() ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var jcDate)) continue;

                        // Post-decrement: the current value is used, and the counter moves one
                        // lower for the next item.
                        int jobCardNo = nextJobCardNo--;
                        int costDescId = await ResolveCostDescIdAsync(item.CostDescriptionId, item.CostDescriptionName);
                        int vehGroupId = await ResolveOperationIdAsync(item.VehGroupId, item.OperationName);

                        string inputFleet = (item.FleetNo ?? string.Empty).Trim();
                        string resolvedFleet = inputFleet;
                        string resolvedReg = (item.RegNo ?? string.Empty).Trim();
                        int vehCategory = 0;
                        int vehCostGroup = 0;

                        // A known fleet key supplies the full fleet number, category and cost
                        // group. The supplied registration is kept when one was given.
                        if (!string.IsNullOrEmpty(inputFleet) && vehicleByFleet.TryGetValue(inputFleet, out var mapped))
                        {
                            resolvedFleet = mapped.FullFleet;
                            if (string.IsNullOrEmpty(resolvedReg)) resolvedReg = mapped.RegNo;
                            vehCategory = mapped.Category;
                            vehCostGroup = mapped.CostGroup;

                            // The vehicle's own group is used only when neither a positive id nor
                            // a resolvable operation name produced one.
                            if (vehGroupId <= 0 && mapped.VehGroup > 0)
                            {
                                vehGroupId = mapped.VehGroup;
                            }
                        }

                        // A LineType of 0 or below is stored as 1.
                        int lineType = item.LineType > 0 ? item.LineType : 1;
                        var orderInt = ParseOrderInt(item.OrderNo);
                        // Without a ConcatRef, the reference is built as JobNo-OrderNo-RefNo, with
                        // "UNKNOWN" standing in for a blank job number and empty segments for
                        // missing values. For example, a blank JobNo, OrderNo "77" and RefNo "R1"
                        // give "UNKNOWN-77-R1".
                        string concatRef = string.IsNullOrWhiteSpace(item.ConcatRef)
                            ? $"{(string.IsNullOrWhiteSpace(item.JobNo) ? "UNKNOWN" : item.JobNo.Trim())}-{item.OrderNo?.Trim()}-{item.RefNo?.Trim()}"
                            : item.ConcatRef;

                        // Trimmed and limited to 50 characters before it becomes the header
                        // REFERENCENO.
                        string concatComment = TruncateStr(concatRef, 50);
                        // Math.Round with no mode rounds midpoints to even, so 2.345 becomes 2.34
                        // while 2.355 becomes 2.36.
                        decimal amount = Math.Round(item.Amount, 2);
                        // Encodes year and month as one integer, Y*100+M. A card dated in month 7
                        // gets a FINPERIOD ending in 07.
                        int finPeriod = jcDate.Year * 100 + jcDate.Month;

                        string comment = (item.Comment ?? string.Empty).Trim();

                        // The header is created already completed and not cancelled, with
                        // 'HIST-SYNC' as capture and completion user and SYSTEMTYPE 4. Cost totals
                        // are set straight from the single amount (excl, incl and material, with
                        // VAT 0), and the start, end and completion dates all use the card date.
                        const string headerSql = @"
                        INSERT INTO jobcards (
                            JOBCARDNO, JOBCARDTYPE, JOBCARDDATE, JOBCARDENDDATE,
                            CAPTUREDATE, CAPTUREUSER, TRUCKREGNO, JOBCARDCANCEL,
                            CANCELUSER, COMPLETED, COMPLETEDDATE, COMPLETEDUSER,
                            TOTALDAYS, TOTALMANHOURS, TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL,
                            ACCOUNTCODE, KMREADING, SITECODE, CANCELREASON,
                            TOTALMANCOST, TOTALMATERIALCOST, SERVICETYPE, DOCKETNO,
                            VEHCATEGORY, SYSTEMTYPE, TOTALSELLEXCL, TOTALSELLVAT, TOTALSELLINCL,
                            TOTALMANSELL, TOTALMATERIALSELL, FINPERIOD, COSTGROUP, VEHGROUP,
                            EXPORTERROR, PEREF, CACCOUNT_EXPORT, INVOICED, INVOICEDBY,
                            ORDERNO, REFERENCENO, FLEETNO, CNVOICED, CINVOICEDBY, approved
                        ) VALUES (
                            @JobCardNo, @JobCardTypeId, @JobCardDate, @JobCardDate,
                            CURDATE(), 'HIST-SYNC', @RegNo, 'N',
                            '', 'Y', @JobCardDate, 'HIST-SYNC',
                            0.00, 0.00, @Amount, 0.00, @Amount,
                            @AccountCode, 0, 0, '',
                            0.00, @Amount, @ServiceTypeId, '',
                            @VehCategory, 4, 0.00, 0.00, 0.00,
                            0.00, 0.00, @FinPeriod, @VehCostGroup, @VehGroupId,
                            'N', '', 'Y', 'N', '',
                            @OrderNoInt, @ReferenceNo, @HeaderFleetNo, 'Y', '', 'N'
                        );
                    ";

                        // Empty registrations become NULL, and null or non-positive service types
                        // and categories become NULL. The account code is cut to 20 characters
                        // here, while the detail supplier code below allows 45.
                        await conn.ExecuteAsync(headerSql, new
                        {
                            JobCardNo = jobCardNo,
                            JobCardTypeId = item.JobCardTypeId,
                            JobCardDate = jcDate.Date,
                            RegNo = string.IsNullOrEmpty(resolvedReg) ? null : TruncateStr(resolvedReg, 20),
                            Amount = amount,
                            AccountCode = TruncateStr(item.AccountCode, 20),
                            ServiceTypeId = item.ServiceTypeId > 0 ? item.ServiceTypeId : null,
                            VehCategory = vehCategory > 0 ? vehCategory : (int?)null,
                            FinPeriod = finPeriod,
                            VehCostGroup = vehCostGroup,
                            VehGroupId = vehGroupId,
                            OrderNoInt = orderInt,
                            ReferenceNo = TruncateStr(concatComment, 50),
                            HeaderFleetNo = TruncateStr(resolvedFleet, 15)
                        }, tx);

                        // The single detail line carries the same card number as the header
                        // written just before it. It has quantity 1 with the amount as unit price,
                        // VAT 0, and the card date as supplier date. The account code, RefNo and
                        // OrderNo go into the supplier code, invoice and order columns.
                        const string detailSql = @"
                        INSERT INTO jobcarddetail (
                            JOBCARDNO, TRAILERNO, STOCKITEM, STOCKCODE, STOCKDESCRIPTION,
                            STOCKQTY, STOCKUNITPRICE, VATITEM, VATPERC,
                            WARRANTYPRODUCT, SERIALNO, SERVICECONTRACT, WAREHOUSENO,
                            SERVICETYPEITEM, STOCKREPLACE, SERIALITEM, SYSTEMTYPE,
                            STOCKSELLPRICE, SELLVATPERC,
                            nssupplier, nssupplierdate, nssupplierinvoice, nssupplierorder,
                            glcode, reason, fposition, tposition, thread,
                            category, linetype, repmain, costdescription, sortline,
                            jobtypeselection, regno, fleetno, detlorderno
                        ) VALUES (
                            @JobCardNo, 0, 'Y', '', @StockDescription,
                            1.00, @Amount, 'Y', 0.00,
                            'N', '', 'N', 0,
                            'N', 'N', 0, 4,
                            0.00, 0.00,
                            @SupplierCode, @JobCardDate, @SupplierInvoice, @SupplierOrder,
                            '', @Reason, 0, 0, 0.00,
                            @VehCategoryInt, @LineType, 'N', @CostDescriptionId, 0,
                            @JobCardTypeId, @RegNo, @DetailFleetNo, @OrderNoInt
                        );
                    ";

                        // The comment fills both STOCKDESCRIPTION (100 characters) and reason (450
                        // characters). Empty fleet and registration values become NULL, and the
                        // fleet limit here is 20 characters against 15 on the header.
                        await conn.ExecuteAsync(detailSql, new
                        {
                            JobCardNo = jobCardNo,
                            StockDescription = TruncateStr(comment, 100),
                            Amount = amount,
                            SupplierCode = TruncateStr(item.AccountCode, 45),
                            JobCardDate = jcDate.Date,
                            SupplierInvoice = TruncateStr(item.RefNo, 45),
                            SupplierOrder = TruncateStr(item.OrderNo, 45),
                            Reason = TruncateStr(comment, 450),
                            VehCategoryInt = vehCategory,
                            LineType = lineType,
                            CostDescriptionId = costDescId,
                            JobCardTypeId = item.JobCardTypeId,
                            RegNo = string.IsNullOrEmpty(resolvedReg) ? null : TruncateStr(resolvedReg, 20),
                            DetailFleetNo = string.IsNullOrEmpty(resolvedFleet) ? null : TruncateStr(resolvedFleet, 20),
                            OrderNoInt = orderInt
                        }, tx);

                        // Counts only items that reached both inserts. Inserted cards are not
                        // added to touchedJobCardNos, so their header totals keep the amount set
                        // above.
                        insertedCount++;
                    }
                }

                // 2. EXECUTE UPDATES
                int updatedCount = 0;
                // Collects cards whose lines or headers changed, so step 4 can recompute their
                // totals. The HashSet means a card touched several times is recalculated once.
                var touchedJobCardNos = new HashSet<int>();

                if (updates.Count > 0)
                {
                    foreach (var item in updates)
                    {
                        // An item needs at least a detail key or a card number. Otherwise it is
                        // skipped and not counted.
                        if (item.DetailAutoNo <= 0 && item.JobCardNo == 0) continue;

                        DateTime? jcDate = null;
                        // An unparsable date leaves jcDate null, and the SQL's COALESCE then keeps
                        // the line's existing supplier date.
                        if (DateTime.TryParseExact(item.TransDate?.Trim() ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                        {
                            jcDate = parsedDate.Date;
                        }

                        // Resolving here can insert new lookup rows even for an item that ends up
                        // updating only the detail line.
                        int resolvedCostDescId = await ResolveCostDescIdAsync(item.CostDescriptionId, item.CostDescriptionName);
                        int resolvedVehGroupId = await ResolveOperationIdAsync(item.VehGroupId, item.OperationName);
                        string inputFleet = (item.FleetNo ?? string.Empty).Trim();
                        string resolvedFleetUpd = inputFleet;
                        string resolvedRegUpd = (item.RegNo ?? string.Empty).Trim();
                        int veLineTypeVal = 0;
                        int veCategoryVal = 0;

                        // Same vehicle lookup as for inserts. veLineTypeVal receives the mapped
                        // cost group, and it is passed below as VehCostGroup.
                        if (!string.IsNullOrEmpty(inputFleet) && vehicleByFleet.TryGetValue(inputFleet, out var mUpd))
                        {
                            resolvedFleetUpd = mUpd.FullFleet;
                            if (string.IsNullOrEmpty(resolvedRegUpd)) resolvedRegUpd = mUpd.RegNo;
                            veLineTypeVal = mUpd.CostGroup;
                            veCategoryVal = mUpd.Category;

                            if (resolvedVehGroupId <= 0 && mUpd.VehGroup > 0)
                            {
                                resolvedVehGroupId = mUpd.VehGroup;
                            }
                        }

                        int resolvedOrderNoInt = ParseOrderInt(item.OrderNo);
                        string concatRefUpd = string.IsNullOrWhiteSpace(item.ConcatRef)
                            ? $"{(string.IsNullOrWhiteSpace(item.JobNo) ? "UNKNOWN" : item.JobNo.Trim())}-{item.OrderNo?.Trim()}-{item.RefNo?.Trim()}"
                            : item.ConcatRef;

                        string concatCommentUpd = TruncateStr(concatRefUpd, 50);
                        string comment = (item.Comment ?? string.Empty).Trim();
                        decimal amountUpd = Math.Round(item.Amount, 2);

                        // 2a. Update transaction line (Detail)
                        if (item.DetailAutoNo > 0)
                        {
                            // The amount always replaces the unit price, with quantity forced to 1
                            // and VAT to 0. Every other column changes only when a meaningful
                            // value was supplied: non-empty text, a positive id, or a non-null
                            // date. STOCKDESCRIPTION is filled only when it is currently empty, so
                            // an existing description is never overwritten.
                            const string detailUpdateSql = @"
                            UPDATE jobcarddetail
                            SET
                                STOCKQTY = 1.00,
                                STOCKUNITPRICE = @Amount,
                                VATPERC = 0.00,
                                fleetno = COALESCE(NULLIF(@DetailFleetNo, ''), fleetno),
                                regno = COALESCE(NULLIF(@RegNo, ''), regno),
                                linetype = CASE WHEN @LineType > 0 THEN @LineType ELSE linetype END,
                                jobtypeselection = CASE WHEN @JobCardTypeId > 0 THEN @JobCardTypeId ELSE jobtypeselection END,
                                costdescription = CASE WHEN @CostDescriptionId > 0 THEN @CostDescriptionId ELSE costdescription END,
                                nssupplier = CASE WHEN @SupplierCode <> '' THEN @SupplierCode ELSE nssupplier END,
                                nssupplierdate = COALESCE(@JobCardDate, nssupplierdate),
                                nssupplierinvoice = CASE WHEN @SupplierInvoice <> '' THEN @SupplierInvoice ELSE nssupplierinvoice END,
                                nssupplierorder = CASE WHEN @SupplierOrder <> '' THEN @SupplierOrder ELSE nssupplierorder END,
                                reason = CASE WHEN @Reason <> '' THEN @Reason ELSE reason END,
                                STOCKDESCRIPTION = CASE WHEN COALESCE(STOCKDESCRIPTION, '') = '' AND @StockDescription <> '' THEN @StockDescription ELSE STOCKDESCRIPTION END,
                                detlorderno = CASE WHEN @OrderNoInt > 0 THEN @OrderNoInt ELSE detlorderno END,
                                category = CASE WHEN @VehCategoryInt > 0 THEN @VehCategoryInt ELSE category END
                            WHERE AUTONO = @DetailAutoNo;
                        ";
                            // TruncateStr returns '' for missing values, which the NULLIF and <>
                            // '' tests read as "keep the current value". Both the WHERE and the
                            // update depend on DetailAutoNo alone, not on JobCardNo.
                            await conn.ExecuteAsync(detailUpdateSql, new
                            {
                                DetailAutoNo = item.DetailAutoNo,
                                Amount = amountUpd,
                                DetailFleetNo = TruncateStr(resolvedFleetUpd, 20),
                                RegNo = TruncateStr(resolvedRegUpd, 20),
                                LineType = item.LineType,
                                JobCardTypeId = item.JobCardTypeId,
                                OrderNoInt = resolvedOrderNoInt,
                                SupplierCode = TruncateStr(item.AccountCode, 45),
                                JobCardDate = jcDate,
                                SupplierInvoice = TruncateStr(item.RefNo, 45),
                                SupplierOrder = TruncateStr(item.OrderNo, 45),
                                Reason = TruncateStr(comment, 450),
                                StockDescription = TruncateStr(comment, 100),
                                CostDescriptionId = resolvedCostDescId,
                                VehCategoryInt = veCategoryVal
                            }, tx);
                        }

                        // 2b. Update Job Card header
                        if (item.JobCardNo != 0)
                        {
                            // Fleet, registration, cost group and reference fill only blank or
                            // zero columns. Type, account, group, order, service type and category
                            // replace existing values when supplied. JOBCARDENDDATE falls back to
                            // the card date when it is NULL. Totals are not touched here; step 4
                            // recalculates them.
                            const string headerUpdateSql = @"
                            UPDATE jobcards
                            SET
                                FLEETNO = CASE WHEN @HeaderFleetNo <> '' AND COALESCE(FLEETNO, '') = '' THEN @HeaderFleetNo ELSE FLEETNO END,
                                TRUCKREGNO = CASE WHEN @RegNo <> '' AND COALESCE(TRUCKREGNO, '') = '' THEN @RegNo ELSE TRUCKREGNO END,
                                JOBCARDTYPE = CASE WHEN @JobCardTypeId > 0 THEN @JobCardTypeId ELSE JOBCARDTYPE END,
                                SERVICETYPE = COALESCE(@ServiceTypeId, SERVICETYPE),
                                ACCOUNTCODE = CASE WHEN @AccountCode <> '' THEN @AccountCode ELSE ACCOUNTCODE END,
                                VEHGROUP = CASE WHEN @VehGroupId > 0 THEN @VehGroupId ELSE VEHGROUP END,
                                VEHCATEGORY = COALESCE(@VehCategory, VEHCATEGORY),
                                COSTGROUP = CASE WHEN @VehCostGroup > 0 AND COALESCE(COSTGROUP, 0) = 0 THEN @VehCostGroup ELSE COSTGROUP END,
                                ORDERNO = CASE WHEN @OrderNoInt > 0 THEN @OrderNoInt ELSE ORDERNO END,
                                REFERENCENO = CASE WHEN COALESCE(REFERENCENO, '') = '' AND @ReferenceNo <> '' THEN @ReferenceNo ELSE REFERENCENO END,
                                JOBCARDENDDATE = COALESCE(JOBCARDENDDATE, JOBCARDDATE)
                            WHERE JOBCARDNO = @JobCardNo;
                        ";
                            // Null ServiceTypeId and VehCategory leave those columns unchanged
                            // through COALESCE. The fleet number is limited to 15 characters, as
                            // on insert.
                            await conn.ExecuteAsync(headerUpdateSql, new
                            {
                                JobCardNo = item.JobCardNo,
                                HeaderFleetNo = TruncateStr(resolvedFleetUpd, 15),
                                RegNo = TruncateStr(resolvedRegUpd, 20),
                                JobCardTypeId = item.JobCardTypeId,
                                ServiceTypeId = item.ServiceTypeId > 0 ? item.ServiceTypeId : null,
                                AccountCode = TruncateStr(item.AccountCode, 20),
                                OrderNoInt = resolvedOrderNoInt,
                                VehCostGroup = veLineTypeVal,
                                VehCategory = veCategoryVal > 0 ? veCategoryVal : (int?)null,
                                VehGroupId = resolvedVehGroupId,
                                ReferenceNo = TruncateStr(concatCommentUpd, 50)
                            }, tx);
                            // Only cards whose header was addressed are recorded. An item that
                            // updates just a detail line does not schedule a totals recalculation.
                            touchedJobCardNos.Add(item.JobCardNo);
                        }

                        // Counts the item once whether it updated the line, the header or both,
                        // and regardless of how many rows the statements actually matched.
                        updatedCount++;
                    }
                }

                // 3. EXECUTE CANCELLATIONS / LINE REMOVALS
                int cancelledCount = 0;
                if (cancels.Count > 0)
                {
                    foreach (var c in cancels)
                    {
                        // A card number of 0 cannot identify a card, so the entry is ignored and
                        // not counted.
                        if (c.JobCardNo == 0) continue;

                        // If only a specific line item, and the job card has more than 1 line, delete the line item
                        if (c.DetailAutoNo.HasValue && c.DetailAutoNo.Value > 0)
                        {
                            // The count includes the line about to be deleted. The line is only
                            // removed if at least one other line will remain.
                            int totalLines = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM jobcarddetail WHERE JOBCARDNO = @JobCardNo;", new { c.JobCardNo }, tx);

                            // For example, a card with three lines loses only the named line,
                            // while a card with a single line falls through and the whole card is
                            // cancelled instead.
                            if (totalLines > 1)
                            {
                                // Matching on both AUTONO and JOBCARDNO stops a line id from
                                // deleting a line that belongs to another card.
                                const string deleteDetailSql = @"DELETE FROM jobcarddetail WHERE AUTONO = @DetailAutoNo AND JOBCARDNO = @JobCardNo;";
                                await conn.ExecuteAsync(deleteDetailSql, new { DetailAutoNo = c.DetailAutoNo.Value, c.JobCardNo }, tx);
                                // Deleting a line changes the card's sums, so the card is queued
                                // for recalculation.
                                touchedJobCardNos.Add(c.JobCardNo);
                                cancelledCount++;
                                continue;
                            }
                        }

                        // Otherwise the job card only has 1 line, or the whole job is being cancelled: cancel the job card header
                        const string cancelSql = @"
                            UPDATE jobcards
                            SET
                                JOBCARDCANCEL = 'Y',
                                CANCELDATE = CURDATE(),
                                CANCELUSER = 'HIST-SYNC',
                                CANCELREASON = 'Cancelled by History Balance Sync (Not in Excel)'
                            WHERE JOBCARDNO = @JobCardNo;
                        ";
                        // Also reached when no positive DetailAutoNo was given. The header is
                        // flagged as cancelled and its lines are left in place.
                        await conn.ExecuteAsync(cancelSql, new { c.JobCardNo }, tx);
                        // Counted whether or not a row with this card number exists.
                        cancelledCount++;
                    }
                }

                // 4. RECALCULATE HEADER TOTALS for all touched jobcards
                // This keeps the header costs in line with the detail lines
                if (touchedJobCardNos.Count > 0)
                {
                    var jobCardNosList = touchedJobCardNos.ToList();
                    // Dapper expands the IN @JobCardNos list into one parameter per value. The
                    // LEFT JOIN lets a card with no remaining lines still match, and COALESCE sets
                    // its totals to 0. Material cost mirrors the exclusive total.
                    const string updateTotalsSql = @"
                        UPDATE jobcards j
                        LEFT JOIN (
                            SELECT
                                JOBCARDNO,
                                COALESCE(SUM(TOTALEXCL), 0) AS SumExcl,
                                COALESCE(SUM(TOTALVAT), 0) AS SumVat,
                                COALESCE(SUM(TOTALINCL), 0) AS SumIncl
                            FROM jobcarddetail
                            WHERE JOBCARDNO IN @JobCardNos
                            GROUP BY JOBCARDNO
                        ) d_sum ON d_sum.JOBCARDNO = j.JOBCARDNO
                        SET
                            j.TOTALCOSTEXCL = COALESCE(d_sum.SumExcl, 0),
                            j.TOTALCOSTVAT = COALESCE(d_sum.SumVat, 0),
                            j.TOTALCOSTINCL = COALESCE(d_sum.SumIncl, 0),
                            j.TOTALMATERIALCOST = COALESCE(d_sum.SumExcl, 0)
                        WHERE j.JOBCARDNO IN @JobCardNos;
                    ";
                    await conn.ExecuteAsync(updateTotalsSql, new { JobCardNos = jobCardNosList }, tx);
                }

                // Commit runs only after every step has succeeded. An exception before this line
                // means the transaction is disposed uncommitted and its changes are rolled back.
                tx.Commit();

                // Reports the counters gathered above, including the lookup rows created while
                // resolving names.
                return Ok(new
                {
                    targetDatabase = targetDb,
                    insertedCount,
                    updatedCount,
                    cancelledCount,
                    createdCostDescriptions,
                    createdOperations,
                    message = $"Successfully synced differences to {targetDb}: {insertedCount} inserted, {updatedCount} updated, {cancelledCount} extra DB rows cancelled."
                });
            }
            catch (Exception ex)
            {
                // Logged with the database name. The 500 body below also carries the exception
                // message.
                _logger.LogError(ex, "Error applying jobcards history sync to {Database}", targetDb);
                return StatusCode(500, new { message = $"Failed to apply history sync in {targetDb}: {ex.Message}" });
            }
        }
    }
}
