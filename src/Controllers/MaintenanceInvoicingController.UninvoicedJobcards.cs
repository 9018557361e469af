/*
 * Exposes two read-only endpoints used when preparing supplier invoices for workshop job cards.
 * The first builds a WHERE clause from optional query filters and runs it twice on one connection:
 * first for a count and money totals over every matching card, then for a single page of rows. The
 * second loads one job card header and, only if it exists, its part lines and labour lines. Both
 * lines queries map into InvoiceItemLineDto and are also returned concatenated. Any exception
 * becomes a 500 response carrying the exception message.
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
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// 1. LIST ALL UNINVOICED JOB CARDS (With Filters and Paging)
        /// </summary>
        [HttpGet("uninvoiced-jobcards")]
        public async Task<IActionResult> GetUninvoicedJobcards(
            [FromQuery] string? supplierCode,
            [FromQuery] string? fleetNo,
            [FromQuery] string? regNo,
            [FromQuery] string? search,
            [FromQuery] DateTime? dateFrom,
            [FromQuery] DateTime? dateTo,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            // A failure in either query leaves the response with no totals and no rows, only the
            // 500 error below.
            try
            {
                // One connection serves both the stats query and the page query, which run one
                // after the other.
                using (IDbConnection conn = _dbConnectionFactory.CreateConnection())
                {
                    // Base query conditions: not cancelled, not yet invoiced
                    var conditions = new List<string>
                    {
                        "(j.JOBCARDCANCEL != 'Y' OR j.JOBCARDCANCEL IS NULL)",
                        "(j.INVOICED != 'Y' OR j.INVOICED IS NULL)"
                    };

                    // This single parameter bag feeds both queries, so each filter value is added
                    // once and shared.
                    var parameters = new DynamicParameters();

                    // The value "all" is treated like an empty value, so no supplier filter is
                    // applied.
                    if (!string.IsNullOrWhiteSpace(supplierCode) && supplierCode != "all")
                    {
                        conditions.Add("j.ACCOUNTCODE = @SupplierCode");
                        // Trimming means " ABC " and "ABC" select the same supplier.
                        parameters.Add("SupplierCode", supplierCode.Trim());
                    }

                    if (!string.IsNullOrWhiteSpace(fleetNo))
                    {
                        conditions.Add("j.FLEETNO = @FleetNo");
                        parameters.Add("FleetNo", fleetNo.Trim());
                    }

                    if (!string.IsNullOrWhiteSpace(regNo))
                    {
                        conditions.Add("j.TRUCKREGNO = @RegNo");
                        parameters.Add("RegNo", regNo.Trim());
                    }

                    if (dateFrom.HasValue)
                    {
                        // Both date bounds are inclusive and use only the date part of the input,
                        // so a dateTo of 2pm is sent as midnight of that day.
                        conditions.Add("j.JOBCARDDATE >= @DateFrom");
                        parameters.Add("DateFrom", dateFrom.Value.Date);
                    }

                    if (dateTo.HasValue)
                    {
                        conditions.Add("j.JOBCARDDATE <= @DateTo");
                        parameters.Add("DateTo", dateTo.Value.Date);
                    }

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        // This condition uses the supplier alias s, so both queries that use the
                        // clause must join subgeneralinfo. A search term can match the job card
                        // number as text, the registration, fleet number, docket number or
                        // supplier name.
                        conditions.Add("(CAST(j.JOBCARDNO AS CHAR) LIKE @Search OR j.TRUCKREGNO LIKE @Search OR j.FLEETNO LIKE @Search OR j.DOCKETNO LIKE @Search OR s.CRNAME LIKE @Search)");
                        // The term is wrapped in % signs, so "123" matches any value containing
                        // 123 anywhere.
                        parameters.Add("Search", $"%{search.Trim()}%");
                    }

                    // Only the fixed condition texts go into the SQL string, and the filter values
                    // travel as named parameters. With no filters, only the two base conditions
                    // remain.
                    string whereClause = string.Join(" AND ", conditions);

                    // Query 1: Get Summary Stats (Counts & Total Sums)
                    string statsQuery = $@"
                    SELECT COUNT(*) AS TotalCount,
                           COALESCE(SUM(j.TOTALCOSTEXCL), 0) AS TotalExcl,
                           COALESCE(SUM(j.TOTALCOSTINCL), 0) AS TotalIncl
                    FROM jobcards j
                    LEFT JOIN subgeneralinfo s ON j.ACCOUNTCODE = s.CRNUMBER
                    WHERE {whereClause};";

                    // Totals cover every matching row, not just the requested page, so the client
                    // can show grand totals next to a paged list. With no matching rows, COUNT
                    // gives 0 and COALESCE turns the null sums into 0.
                    var stats = await conn.QueryFirstOrDefaultAsync<dynamic>(statsQuery, parameters);

                    // Query 2: Paginated Records
                    int safePage = Math.Max(0, (page - 1) * pageSize);
                    // The paging parameters are added after the stats query has already run, and
                    // that query does not use them. The offset is (page - 1) * pageSize, floored
                    // at 0: page 3 with pageSize 50 gives offset 100, and page 0 gives -50, which
                    // becomes 0.
                    parameters.Add("Limit", pageSize);
                    parameters.Add("Offset", safePage);

                    // Sorting newest date first with the job card number as a tie-break gives a
                    // fixed row order, so consecutive pages do not repeat or skip cards that share
                    // a date.
                    string fetchQuery = $@"
                    SELECT j.JOBCARDNO AS JobCardNo,
                           j.JOBCARDDATE AS JobCardDate,
                           j.TRUCKREGNO AS RegNo,
                           COALESCE(j.FLEETNO, '') AS FleetNo,
                           j.ACCOUNTCODE AS SupplierCode,
                           COALESCE(s.CRNAME, j.ACCOUNTCODE) AS SupplierName,
                           COALESCE(s.CRE_VAT_NO, '') AS SupplierVatNo,
                           COALESCE(j.TOTALCOSTEXCL, 0) AS TotalCostExcl,
                           COALESCE(j.TOTALCOSTVAT, 0) AS TotalCostVat,
                           COALESCE(j.TOTALCOSTINCL, 0) AS TotalCostIncl,
                           COALESCE(j.KMREADING, 0) AS KmReading,
                           COALESCE(j.DOCKETNO, '') AS DocketNo,
                           COALESCE(j.COMPLETED, 'N') AS Completed,
                           j.ORDERNO AS LinkedOrderNo,
                           COALESCE(jt.description, 'Repair') AS JobTypeName
                    FROM jobcards j
                    LEFT JOIN subgeneralinfo s ON j.ACCOUNTCODE = s.CRNUMBER
                    LEFT JOIN jobcardtypes jt ON j.JOBCARDTYPE = jt.autono
                    WHERE {whereClause}
                    ORDER BY j.JOBCARDDATE DESC, j.JOBCARDNO DESC
                    LIMIT @Limit OFFSET @Offset;";

                    // Dynamic rows take their property names from the column aliases, and the
                    // client receives those names.
                    IEnumerable<dynamic> records = await conn.QueryAsync<dynamic>(fetchQuery, parameters);

                    // Combined response with records, totals and paging info
                    return Ok(new
                    {
                        data = records.ToList(),
                        totalCount = Convert.ToInt32(stats?.TotalCount ?? 0),
                        totalExcl = Convert.ToDecimal(stats?.TotalExcl ?? 0),
                        totalIncl = Convert.ToDecimal(stats?.TotalIncl ?? 0),
                        page = page,
                        pageSize = pageSize
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception message goes back to the caller in the details field.
                return StatusCode(500, new { error = "Failed to load uninvoiced job cards", details = ex.Message });
            }
        }

        /// <summary>
        /// 2. GET SPECIFIC JOB CARD HEADER & COMPLETE LINE ITEMS FOR SINGLE SUPPLIER TAX INVOICE
        /// </summary>
        [HttpGet("jobcard-details/{jobcardNo}")]
        public async Task<IActionResult> GetJobcardDetails(int jobcardNo)
        {
            try
            {
                using (IDbConnection conn = _dbConnectionFactory.CreateConnection())
                {
                    // Fetch full job card master header
                    string headerSql = @"
                    SELECT j.JOBCARDNO AS JobCardNo,
                           j.JOBCARDDATE AS JobCardDate,
                           j.TRUCKREGNO AS RegNo,
                           COALESCE(j.FLEETNO, '') AS FleetNo,
                           j.ACCOUNTCODE AS SupplierCode,
                           COALESCE(s.CRNAME, j.ACCOUNTCODE) AS SupplierName,
                           COALESCE(s.CRE_VAT_NO, '') AS SupplierVatNo,
                           COALESCE(j.TOTALCOSTEXCL, 0) AS TotalCostExcl,
                           COALESCE(j.TOTALCOSTVAT, 0) AS TotalCostVat,
                           COALESCE(j.TOTALCOSTINCL, 0) AS TotalCostIncl,
                           COALESCE(j.TOTALSELLEXCL, 0) AS TotalSellExcl,
                           COALESCE(j.TOTALSELLVAT, 0) AS TotalSellVat,
                           COALESCE(j.TOTALSELLINCL, 0) AS TotalSellIncl,
                           COALESCE(j.TOTALMANCOST, 0) AS TotalManCost,
                           COALESCE(j.TOTALMATERIALCOST, 0) AS TotalMaterialCost,
                           COALESCE(j.TOTALMANSELL, 0) AS TotalManSell,
                           COALESCE(j.TOTALMATERIALSELL, 0) AS TotalMaterialSell,
                           COALESCE(j.KMREADING, 0) AS KmReading,
                           COALESCE(j.DOCKETNO, '') AS DocketNo,
                           COALESCE(j.INVOICED, 'N') AS Invoiced,
                           COALESCE(j.CNVOICED, 'N') AS CustomerInvoiced,
                           COALESCE(t.principaldebt, '') AS PrincipalDebtorCode
                    FROM jobcards j
                    LEFT JOIN subgeneralinfo s ON j.ACCOUNTCODE = s.CRNUMBER
                    LEFT JOIN truckinfo t ON j.TRUCKREGNO = t.REGISTRATIONO
                    WHERE j.JOBCARDNO = @JobCardNo;";

                    // The header comes first so that an unknown number returns 404 without
                    // querying the line tables.
                    var header = await conn.QueryFirstOrDefaultAsync<dynamic>(headerSql, new { JobCardNo = jobcardNo });
                    if (header == null)
                    {
                        // The 404 body names the requested number.
                        return NotFound(new { error = $"Job Card #{jobcardNo} not found." });
                    }

                    // Fetch spare parts/materials breakdown table lines
                    string partsSql = @"
                    SELECT AUTONO AS LineId,
                           COALESCE(STOCKCODE, '') AS StockCode,
                           COALESCE(STOCKDESCRIPTION, 'Material / Part') AS Description,
                           COALESCE(STOCKQTY, 1) AS Qty,
                           COALESCE(STOCKUNITPRICE, 0) AS UnitPrice,
                           COALESCE(TOTALEXCL, 0) AS AmountExcl,
                           COALESCE(VATPERC, 15.00) AS VatPerc,
                           COALESCE(TOTALVAT, 0) AS VatAmount,
                           COALESCE(TOTALINCL, 0) AS AmountIncl,
                           'PART' AS Category
                    FROM jobcarddetail
                    WHERE JOBCARDNO = @JobCardNo
                    ORDER BY AUTONO ASC;";

                    // Dapper maps columns onto InvoiceItemLineDto by their aliases, so the aliases
                    // here must match the labour query's. A missing quantity defaults to 1 and a
                    // missing VAT rate defaults to 15.
                    IEnumerable<InvoiceItemLineDto> partRows = await conn.QueryAsync<InvoiceItemLineDto>(partsSql, new { JobCardNo = jobcardNo });
                    // The list is materialised because it is used twice: on its own and in the
                    // combined list.
                    List<InvoiceItemLineDto> parts = partRows.ToList();

                    // Fetch workshop labour line items
                    string labourSql = @"
                    SELECT AUTONO AS LineId,
                           COALESCE(EMPLOYEECODE, 'LABOUR') AS StockCode,
                           CONCAT('Workshop Labour - ', COALESCE(EMPLOYEECODE, '')) AS Description,
                           COALESCE(EMPLOYEEHOURS, 1) AS Qty,
                           COALESCE(EMPLOYEERATE, 0) AS UnitPrice,
                           COALESCE(EMPLOYEECOST, 0) AS AmountExcl,
                           15.00 AS VatPerc,
                           ROUND(COALESCE(EMPLOYEECOST, 0) * 0.15, 2) AS VatAmount,
                           ROUND(COALESCE(EMPLOYEECOST, 0) * 1.15, 2) AS AmountIncl,
                           'LABOUR' AS Category
                    FROM jobcardlabour
                    WHERE JOBCARDNO = @JobCardNo
                    ORDER BY AUTONO ASC;";

                    // Labour VAT is not read from the table. It is computed at a fixed 15% of the
                    // cost and rounded to two decimals, and incl is rounded separately. For a cost
                    // of 123.45, VAT is 18.5175, which becomes 18.52, and incl is 141.9675, which
                    // becomes 141.97.
                    IEnumerable<InvoiceItemLineDto> labour = await conn.QueryAsync<InvoiceItemLineDto>(labourSql, new { JobCardNo = jobcardNo });

                    var labourList = labour.ToList();

                    // combinedLines lists every part line first, then every labour line, each
                    // group in AUTONO order. The Category column tells the two groups apart.
                    return Ok(new
                    {
                        header = header,
                        parts = parts,
                        labour = labourList,
                        combinedLines = parts.Concat(labourList).ToList()
                    });
                }
            }
            catch (Exception ex)
            {
                // As in the list endpoint, the raw exception message is returned in details.
                return StatusCode(500, new { error = "Failed to load job card details", details = ex.Message });
            }
        }
    }
}
