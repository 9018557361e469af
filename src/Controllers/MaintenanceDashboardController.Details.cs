/*
 * Returns one page of job card cost lines for a dashboard grid, together with the number of
 * matching rows and the sum of TotalExcl over all of them. BuildWhereClause turns the shared
 * dashboard selections into a WHERE clause and a parameter bag. The per-column text filters then
 * append LIKE conditions to that clause and add their values to the same bag. A sort expression is
 * picked from a fixed list, and two queries with the same joins and conditions run in order on one
 * connection: first the aggregate, then the paged detail query. Detail rows are reshaped into
 * named objects and returned with paging figures, and the connection is disposed on every exit
 * path.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceDashboardController : ControllerBase
    {
        /// <summary>
        /// Handles GET on "details" under the controller's route. The list parameters bind from
        /// repeated query keys and go unchanged to BuildWhereClause. Each filter string narrows one
        /// grid column by substring, and all supplied filters are joined with AND. page counts from
        /// 1, and pageSize defaults to 12.
        /// </summary>
        [HttpGet("details")]
        public async Task<IActionResult> GetDetails(
            [FromQuery] List<int> financialYears,
            [FromQuery] List<int> years,
            [FromQuery] List<int> months,
            [FromQuery] List<string> fleetNos,
            [FromQuery] List<int> categories,
            [FromQuery] List<int> groups,
            [FromQuery] List<int> maintenancegroups,
            [FromQuery] List<int> jobcardtypes,
            [FromQuery] List<int> jobcostdescs,
            [FromQuery] List<string> suppliers,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 12,
            [FromQuery] string? sortColumn = null,
            [FromQuery] string? sortDirection = null,
            // Text search filters
            [FromQuery] string? filterVehicleType = null,
            [FromQuery] string? filterFleetNo = null,
            [FromQuery] string? filterJobCardDate = null,
            [FromQuery] string? filterJobCardEndDate = null,
            [FromQuery] string? filterDurationSeconds = null,
            [FromQuery] string? filterJobCardNo = null,
            [FromQuery] string? filterOrderNo = null,
            [FromQuery] string? filterReferenceNo = null,
            [FromQuery] string? filterCostCategory = null,
            [FromQuery] string? filterGlCode = null,
            [FromQuery] string? filterCostDescription = null,
            [FromQuery] string? filterStockDescription = null,
            [FromQuery] string? filterTotalExcl = null,
            [FromQuery] string? filterJobType = null,
            [FromQuery] string? filterSupplierName = null,
            [FromQuery] string? filterComment = null)
        {
            // The connection is created outside the try so that the finally block disposes it
            // whatever fails later, including errors while the SQL is being built.
            var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // Every filter below adds to the returned parameter object, and both queries then
                // share it, so names added here must not clash with those BuildWhereClause already
                // used.
                var (whereClause, parameters) = BuildWhereClause(
                    financialYears, years, months, fleetNos, categories, groups,
                    maintenancegroups, jobcardtypes, jobcostdescs, suppliers, fromDate, toDate);

                // ========== BUILD ADDITIONAL WHERE CLAUSES FROM FILTERS ==========
                var additionalFilters = new List<string>();

                // Text search filters
                if (!string.IsNullOrWhiteSpace(filterVehicleType))
                {
                    // Vehicle type comes from a chain of lookups: a truck with a matching
                    // registration, then a trailer with a matching registration. Only when the row
                    // has no registration at all does it look for a truck and then a trailer by
                    // fleet number. If all of these fail it gives 'Unknown'. The registration is
                    // d.regno when non-empty, otherwise j.TRUCKREGNO, and NULLIF turns empty
                    // strings into NULL. TRAILERPOS 2 reads 'Trailer 2' and any other position
                    // reads 'Trailer 1'. The expression repeats the VehicleType column because
                    // WHERE cannot refer to a SELECT alias.
                    additionalFilters.Add(@"
                    (COALESCE(
                        (SELECT 'Truck' FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        (SELECT 'Truck' FROM truckinfo tk WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tk.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tl.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tl.COMPANY = '999999' LIMIT 1),
                        'Unknown'
                    )) LIKE @FilterVehicleType");
                    // The value is wrapped in % on both sides for a contains match, and any % or _
                    // the user types passes through and acts as a LIKE wildcard.
                    parameters.Add("FilterVehicleType", $"%{filterVehicleType}%");
                }

                if (!string.IsNullOrWhiteSpace(filterFleetNo))
                {
                    // Mirrors the FleetNo column: it takes the fleet number of a truck or trailer
                    // found by registration, then falls back to d.fleetno, then j.FLEETNO, then
                    // ''. A row whose registration belongs to a truck is therefore filtered on
                    // that truck's fleet number, even if the row records a different one.
                    additionalFilters.Add(@"
                    (COALESCE(
                        (SELECT tk.FLEETNO FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT tl.FLEETNO FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        COALESCE(d.fleetno, j.FLEETNO, '')
                    )) LIKE @FilterFleetNo");
                    parameters.Add("FilterFleetNo", $"%{filterFleetNo}%");
                }

                // The date is matched as YYYY-MM-DD text, so a partial value such as a year, or a
                // year and month, matches every day in that span. The time of day plays no part.
                if (!string.IsNullOrWhiteSpace(filterJobCardDate))
                {
                    additionalFilters.Add("DATE_FORMAT(j.JOBCARDDATE, '%Y-%m-%d') LIKE @FilterJobCardDate");
                    parameters.Add("FilterJobCardDate", $"%{filterJobCardDate}%");
                }

                // Works like the start date, but a row with no end date gives NULL from
                // DATE_FORMAT and never matches.
                if (!string.IsNullOrWhiteSpace(filterJobCardEndDate))
                {
                    additionalFilters.Add("DATE_FORMAT(j.JOBCARDENDDATE, '%Y-%m-%d') LIKE @FilterJobCardEndDate");
                    parameters.Add("FilterJobCardEndDate", $"%{filterJobCardEndDate}%");
                }

                // Duration is the number of seconds from start to end, or to the current time when
                // there is no end date. Start dates before the cutoff in the expression count as
                // 0. The number is matched as text, so a filter of 900 also matches 9000. For
                // example, a start at 08:00 and an end at 10:30 on the same day gives 9000.
                if (!string.IsNullOrWhiteSpace(filterDurationSeconds))
                {
                    additionalFilters.Add("CAST(CASE WHEN j.JOBCARDDATE >= '2000-01-01' THEN TIMESTAMPDIFF(SECOND, j.JOBCARDDATE, COALESCE(j.JOBCARDENDDATE, NOW())) ELSE 0 END AS CHAR) LIKE @FilterDurationSeconds");
                    parameters.Add("FilterDurationSeconds", $"%{filterDurationSeconds}%");
                }

                // Numbers are cast to text so they can be matched by substring: a filter of 12
                // matches 12, 112 and 1203.
                if (!string.IsNullOrWhiteSpace(filterJobCardNo))
                {
                    additionalFilters.Add("CAST(j.JOBCARDNO AS CHAR) LIKE @FilterJobCardNo");
                    parameters.Add("FilterJobCardNo", $"%{filterJobCardNo}%");
                }

                if (!string.IsNullOrWhiteSpace(filterOrderNo))
                {
                    additionalFilters.Add("CAST(j.ORDERNO AS CHAR) LIKE @FilterOrderNo");
                    parameters.Add("FilterOrderNo", $"%{filterOrderNo}%");
                }

                if (!string.IsNullOrWhiteSpace(filterReferenceNo))
                {
                    additionalFilters.Add("j.REFERENCENO LIKE @FilterReferenceNo");
                    parameters.Add("FilterReferenceNo", $"%{filterReferenceNo}%");
                }

                // The cost category comes from the maintenance group reached through the job type.
                // Rows with no group read as 'Unassigned', so typing part of that word finds them.
                if (!string.IsNullOrWhiteSpace(filterCostCategory))
                {
                    additionalFilters.Add("COALESCE(mg.Description, 'Unassigned') LIKE @FilterCostCategory");
                    parameters.Add("FilterCostCategory", $"%{filterCostCategory}%");
                }

                // glcode, stock description and comment are compared as they stand, so a NULL
                // value never matches. Cost description, job type and supplier use COALESCE, so
                // rows with a missing join still compare against '' or 'Unassigned'.
                if (!string.IsNullOrWhiteSpace(filterGlCode))
                {
                    additionalFilters.Add("d.glcode LIKE @FilterGlCode");
                    parameters.Add("FilterGlCode", $"%{filterGlCode}%");
                }

                if (!string.IsNullOrWhiteSpace(filterCostDescription))
                {
                    additionalFilters.Add("COALESCE(cd.name, '') LIKE @FilterCostDescription");
                    parameters.Add("FilterCostDescription", $"%{filterCostDescription}%");
                }

                if (!string.IsNullOrWhiteSpace(filterStockDescription))
                {
                    additionalFilters.Add("d.STOCKDESCRIPTION LIKE @FilterStockDescription");
                    parameters.Add("FilterStockDescription", $"%{filterStockDescription}%");
                }

                // TOTALEXCL is compared in its text form, so a match depends on how the database
                // prints the decimal, including trailing zeros from its scale.
                if (!string.IsNullOrWhiteSpace(filterTotalExcl))
                {
                    additionalFilters.Add("CAST(d.TOTALEXCL AS CHAR) LIKE @FilterTotalExcl");
                    parameters.Add("FilterTotalExcl", $"%{filterTotalExcl}%");
                }

                if (!string.IsNullOrWhiteSpace(filterJobType))
                {
                    additionalFilters.Add("COALESCE(t.description, 'Unassigned') LIKE @FilterJobType");
                    parameters.Add("FilterJobType", $"%{filterJobType}%");
                }

                if (!string.IsNullOrWhiteSpace(filterSupplierName))
                {
                    // The supplier is reached through the job card's purchase order, first by
                    // ORDERNO and then by account code. A job card with no matching order gives
                    // ''.
                    additionalFilters.Add("COALESCE(s.CRNAME, '') LIKE @FilterSupplierName");
                    parameters.Add("FilterSupplierName", $"%{filterSupplierName}%");
                }

                if (!string.IsNullOrWhiteSpace(filterComment))
                {
                    additionalFilters.Add("d.reason LIKE @FilterComment");
                    parameters.Add("FilterComment", $"%{filterComment}%");
                }

                // Apply additional filters
                string combinedWhereClause = whereClause;
                // Filters are appended after AND, so this relies on whereClause already starting
                // with WHERE and holding a condition. When there are no text filters, the base
                // clause is used unchanged.
                if (additionalFilters.Count > 0)
                {
                    combinedWhereClause = whereClause + " AND " + string.Join(" AND ", additionalFilters);
                }
                // ========== END OF ADDITIONAL FILTER BUILDING ==========

                // Determine sorting column and direction
                string sortClause = "j.JOBCARDDATE DESC, d.AUTONO DESC";
                // With no sort column, the newest job card comes first and AUTONO breaks ties, so
                // pages keep a fixed order.
                if (!string.IsNullOrWhiteSpace(sortColumn))
                {
                    var direction = "ASC";
                    // Only "desc", in any letter case, gives DESC; any other value sorts
                    // ascending.
                    if (!string.IsNullOrWhiteSpace(sortDirection) && sortDirection.Equals("desc", StringComparison.OrdinalIgnoreCase))
                    {
                        direction = "DESC";
                    }

                    // The column name is lowercased and matched against fixed keys. Each key maps
                    // to the same SQL expression that produces that column in the SELECT, so
                    // sorting follows the value shown. Client text never enters ORDER BY, and an
                    // unknown key gives null.
                    string? columnExpression = sortColumn.ToLower() switch
                    {
                        "vehicletype" => @"(COALESCE(
                        (SELECT 'Truck' FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        (SELECT 'Truck' FROM truckinfo tk WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tk.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tl.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tl.COMPANY = '999999' LIMIT 1),
                        'Unknown'
                    ))",
                        "fleetno" => @"(COALESCE(
                        (SELECT tk.FLEETNO FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT tl.FLEETNO FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        COALESCE(d.fleetno, j.FLEETNO, '')
                    ))",
                        "jobcarddate" => "j.JOBCARDDATE",
                        "jobcardenddate" => "j.JOBCARDENDDATE",
                        "durationseconds" => "CASE WHEN j.JOBCARDDATE >= '2000-01-01' THEN TIMESTAMPDIFF(SECOND, j.JOBCARDDATE, COALESCE(j.JOBCARDENDDATE, NOW())) ELSE 0 END",
                        "jobcardno" => "j.JOBCARDNO",
                        "orderno" => "j.ORDERNO",
                        "referenceno" => "j.REFERENCENO",
                        "costcategory" => "COALESCE(mg.Description, 'Unassigned')",
                        "glcode" => "d.glcode",
                        "costdescription" => "COALESCE(cd.name, '')",
                        "stockdescription" => "d.STOCKDESCRIPTION",
                        "totalexcl" => "d.TOTALEXCL",
                        "jobtype" => "COALESCE(t.description, 'Unassigned')",
                        "suppliername" => "COALESCE(s.CRNAME, '')",
                        "comment" => "d.reason",
                        _ => null
                    };

                    if (columnExpression != null)
                    {
                        // The chosen expression replaces the whole default, including the AUTONO
                        // tiebreaker.
                        sortClause = columnExpression + " " + direction;
                    }
                }

                // 1. Query for Aggregations (Count and Sum)
                var aggregateQuery = $@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COALESCE(SUM(d.TOTALEXCL), 0) AS TotalExclSum
                FROM jobcarddetail d
                JOIN jobcards j ON d.JOBCARDNO = j.JOBCARDNO
                LEFT JOIN jobcardtypes t ON d.jobtypeselection = t.autono
                LEFT JOIN Maintenancegroups mg ON t.Maintgroup = mg.autono
                LEFT JOIN jobcostdesc cd ON d.costdescription = cd.autono
                LEFT JOIN purchorder p ON j.ORDERNO = p.ORDERNO
                LEFT JOIN subgeneralinfo s ON p.ACCOUNTCODE = s.CRNUMBER
                {combinedWhereClause}";

                // 2. Query for Data
                var detailsQuery = $@"
                SELECT 
                    d.AUTONO AS AutoNo,
                    (COALESCE(
                        (SELECT 'Truck' FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        (SELECT 'Truck' FROM truckinfo tk WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tk.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT CASE WHEN tl.TRAILERPOS = 2 THEN 'Trailer 2' ELSE 'Trailer 1' END FROM trailerainfo tl WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tl.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tl.COMPANY = '999999' LIMIT 1),
                        'Unknown'
                    )) AS VehicleType,
                    COALESCE(
                        (SELECT tk.FLEETNO FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT tl.FLEETNO FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        COALESCE(d.fleetno, j.FLEETNO, '')
                    ) AS FleetNo,
                    j.JOBCARDDATE AS JobCardDate,
                    j.JOBCARDENDDATE AS JobCardEndDate,
                    CASE WHEN j.JOBCARDDATE >= '2000-01-01' THEN TIMESTAMPDIFF(SECOND, j.JOBCARDDATE, COALESCE(j.JOBCARDENDDATE, NOW())) ELSE 0 END AS DurationSeconds,
                    j.JOBCARDNO AS JobCardNo,
                    j.ORDERNO AS OrderNo,
                    j.REFERENCENO AS ReferenceNo,
                    COALESCE(mg.Description, 'Unassigned') AS CostCategory,
                    d.glcode AS GlCode,
                    COALESCE(cd.name, '') AS CostDescription,
                    d.STOCKDESCRIPTION AS StockDescription,
                    d.TOTALEXCL AS TotalExcl,
                    COALESCE(t.description, 'Unassigned') AS JobType,
                    COALESCE(s.CRNAME, '') AS SupplierName,
                    d.reason AS Comment,
                    j.COMPLETED AS Completed,
                    COALESCE(
                        (SELECT tk.REGISTRATIONO FROM truckinfo tk WHERE tk.REGISTRATIONO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT tl.REGISTRATIONNO FROM trailerainfo tl WHERE tl.REGISTRATIONNO = COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) AND tl.COMPANY = '999999' LIMIT 1),
                        (SELECT tk.REGISTRATIONO FROM truckinfo tk WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tk.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tk.CRNUMBER = '999999' LIMIT 1),
                        (SELECT tl.REGISTRATIONNO FROM trailerainfo tl WHERE COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, '')) IS NULL AND tl.FLEETNO = COALESCE(d.fleetno, j.FLEETNO) AND tl.COMPANY = '999999' LIMIT 1),
                        COALESCE(NULLIF(d.regno, ''), NULLIF(j.TRUCKREGNO, ''), 'N/A')
                    ) AS RegistrationNo
                FROM jobcarddetail d
                JOIN jobcards j ON d.JOBCARDNO = j.JOBCARDNO
                LEFT JOIN jobcardtypes t ON d.jobtypeselection = t.autono
                LEFT JOIN Maintenancegroups mg ON t.Maintgroup = mg.autono
                LEFT JOIN jobcostdesc cd ON d.costdescription = cd.autono
                LEFT JOIN purchorder p ON j.ORDERNO = p.ORDERNO
                LEFT JOIN subgeneralinfo s ON p.ACCOUNTCODE = s.CRNUMBER
                {combinedWhereClause}
                ORDER BY {sortClause}
                LIMIT @Offset, @PageSize";

                // Only query execution and result shaping are inside this catch. Exceptions thrown
                // while the clauses are built leave the method with only the finally block
                // running.
                try
                {
                    // Execute aggregate query
                    var aggregateResult = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        aggregateQuery, parameters, commandTimeout: 120);

                    int totalRecords = 0;
                    decimal grandTotalExcl = 0;
                    if (aggregateResult != null)
                    {
                        // Dapper's dynamic rows can be read as a dictionary from column name to
                        // value, which lets the code check for each alias before reading it.
                        var dict = (IDictionary<string, object>)aggregateResult;
                        // Convert.ToInt32 accepts whatever numeric type the provider returns for
                        // COUNT(*). If no row comes back, the defaults of zero stand.
                        totalRecords = dict.ContainsKey("TotalCount") && dict["TotalCount"] != null
                            ? Convert.ToInt32(dict["TotalCount"]) : 0;
                        // The SQL already turns an empty SUM into 0, so with no matching rows the
                        // grand total is 0 rather than null.
                        grandTotalExcl = dict.ContainsKey("TotalExclSum") && dict["TotalExclSum"] != null
                            ? Convert.ToDecimal(dict["TotalExclSum"]) : 0;
                    }

                    // The offset is the number of rows to skip. Page 1 gives 0; page 3 with
                    // pageSize 12 gives 24, so rows 25 to 36 are returned.
                    var offset = (page - 1) * pageSize;
                    // These are added only now because the aggregate query has no paging
                    // placeholders. They fill MySQL's LIMIT offset, count form.
                    parameters.Add("Offset", offset);
                    parameters.Add("PageSize", pageSize);

                    // This query uses the same conditions and parameters as the count, so
                    // totalRecords describes exactly the set being paged. Each query is allowed
                    // 120 seconds.
                    var details = await connection.QueryAsync<dynamic>(detailsQuery, parameters, commandTimeout: 120);

                    // Shape each row for the client
                    var transformedDetails = details.Select(x =>
                    {
                        // Each row is copied into a fixed shape, and a column missing from the row
                        // becomes null instead of throwing. These property names set the keys the
                        // client receives.
                        IDictionary<string, object> dict = (IDictionary<string, object>)x;
                        return new
                        {
                            AutoNo = dict.ContainsKey("AutoNo") ? dict["AutoNo"] : null,
                            VehicleType = dict.ContainsKey("VehicleType") ? dict["VehicleType"] : null,
                            FleetNo = dict.ContainsKey("FleetNo") ? dict["FleetNo"] : null,
                            JobCardDate = dict.ContainsKey("JobCardDate") ? dict["JobCardDate"] : null,
                            JobCardEndDate = dict.ContainsKey("JobCardEndDate") ? dict["JobCardEndDate"] : null,
                            DurationSeconds = dict.ContainsKey("DurationSeconds") ? dict["DurationSeconds"] : null,
                            JobCardNo = dict.ContainsKey("JobCardNo") ? dict["JobCardNo"] : null,
                            OrderNo = dict.ContainsKey("OrderNo") ? dict["OrderNo"] : null,
                            ReferenceNo = dict.ContainsKey("ReferenceNo") ? dict["ReferenceNo"] : null,
                            CostCategory = dict.ContainsKey("CostCategory") ? dict["CostCategory"] : null,
                            GlCode = dict.ContainsKey("GlCode") ? dict["GlCode"] : null,
                            CostDescription = dict.ContainsKey("CostDescription") ? dict["CostDescription"] : null,
                            StockDescription = dict.ContainsKey("StockDescription") ? dict["StockDescription"] : null,
                            TotalExcl = dict.ContainsKey("TotalExcl") ? dict["TotalExcl"] : null,
                            JobType = dict.ContainsKey("JobType") ? dict["JobType"] : null,
                            SupplierName = dict.ContainsKey("SupplierName") ? dict["SupplierName"] : null,
                            Comment = dict.ContainsKey("Comment") ? dict["Comment"] : null,
                            Completed = dict.ContainsKey("Completed") ? dict["Completed"] : null,
                            RegistrationNo = dict.ContainsKey("RegistrationNo") ? dict["RegistrationNo"] : null
                        };
                    });

                    // totalPages rounds up: 25 records at 12 per page gives 3, and 0 records gives
                    // 0.
                    return Ok(new
                    {
                        details = transformedDetails,
                        totalRecords,
                        grandTotalExcl,
                        page,
                        pageSize,
                        totalPages = (int)Math.Ceiling((double)totalRecords / (double)pageSize)
                    });
                }
                catch (Exception ex)
                {
                    // A failure in a query or in a conversion becomes a 500 response, with the
                    // exception message appended to a fixed prefix.
                    return StatusCode(500, new { error = "Failed to list jobcard details: " + ex.Message });
                }
            }
            finally
            {
                // This runs after success, after the handled error, and after exceptions raised
                // before the inner try. The null-conditional skips disposal if the factory
                // returned null.
                connection?.Dispose();
            }
        }
    }
}
