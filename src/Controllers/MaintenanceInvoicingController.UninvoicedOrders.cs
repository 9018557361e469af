/*
 * Serves two read-only endpoints for purchase orders still waiting on a supplier invoice: a
 * filtered, paged list with grand totals, and the header plus lines of one order. Each request
 * opens its own connection from the shared factory and queries `purchorder`, joined to supplier
 * and site tables, through Dapper. The list endpoint builds one WHERE clause and uses it in two
 * queries, first for totals and then for the page itself. Any exception becomes a 500 response
 * carrying the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// Lists approved, uncancelled, uninvoiced orders, narrowed by optional supplier, date
        /// range and text search, and pages them by `page` and `pageSize`.
        /// </summary>
        [HttpGet("uninvoiced-orders")]
        public async Task<IActionResult> GetUninvoicedOrders(
            [FromQuery] string? supplierCode,
            [FromQuery] string? search,
            [FromQuery] DateTime? dateFrom,
            [FromQuery] DateTime? dateTo,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // These three conditions always apply. A NULL cancel flag counts as not cancelled.
                // An invoice number that is NULL, blank after trimming, or '0' counts as not
                // invoiced.
                var filters = new List<string>
                {
                    "p.approved = 'Y'",
                    "(p.ORDCANCEL != 'Y' OR p.ORDCANCEL IS NULL)",
                    "(p.INVOICENO IS NULL OR TRIM(p.INVOICENO) = '' OR p.INVOICENO = '0')"
                };

                var parameters = new DynamicParameters();

                // An empty supplier code or the literal "all" means no supplier filter. The code
                // is trimmed before comparison.
                if (!string.IsNullOrWhiteSpace(supplierCode) && supplierCode != "all")
                {
                    filters.Add("p.ACCOUNTCODE = @SupplierCode");
                    parameters.Add("SupplierCode", supplierCode.Trim());
                }

                if (dateFrom.HasValue)
                {
                    filters.Add("p.ORDERDATE >= @DateFrom");
                    // Only the date part is kept, so a dateTo of a given day matches ORDERDATE up
                    // to midnight at the end of that day, covering the whole day.
                    parameters.Add("DateFrom", dateFrom.Value.Date);
                }

                if (dateTo.HasValue)
                {
                    filters.Add("p.ORDERDATE < @DateTo");
                    // The date part plus one day, with a strict less-than, makes the end day
                    // inclusive. A dateTo at 15:30 on a day becomes midnight at the start of the
                    // next day, so orders later that day still match.
                    parameters.Add("DateTo", dateTo.Value.Date.AddDays(1));
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    // One parameter is matched against four columns: the order number cast to
                    // text, the docket number, the reference and the supplier name from the joined
                    // table.
                    filters.Add("(CAST(p.ORDERNO AS CHAR) LIKE @Search OR p.docketno LIKE @Search OR p.REFNO LIKE @Search OR s.CRNAME LIKE @Search)");
                    // Surrounding the trimmed text with % makes this a contains-match anywhere in
                    // each column.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                // The clause holds only the fixed fragments above. User values reach the database
                // only through the named parameters.
                var whereClause = string.Join(" AND ", filters);

                // The totals cover every matching order, not just the current page. The supplier
                // join is needed here because the search filter can reference `s.CRNAME`.
                var countSql = $@"
                    SELECT COUNT(*) AS TotalCount, 
                           COALESCE(SUM(p.TOTALCOSTEXCL), 0) AS TotalExcl,
                           COALESCE(SUM(p.TOTALCOSTINCL), 0) AS TotalIncl
                    FROM purchorder p
                    LEFT JOIN subgeneralinfo s ON p.ACCOUNTCODE = s.CRNUMBER
                    WHERE {whereClause};";

                // Runs before Limit and Offset are added to the shared parameters object, and this
                // query does not reference them.
                var stats = await conn.QueryFirstOrDefaultAsync<dynamic>(countSql, parameters);

                // Page 3 with pageSize 50 gives offset 100. A page of 0 or below clamps to offset
                // 0, while pageSize is passed through unchanged.
                var offset = Math.Max(0, (page - 1) * pageSize);
                parameters.Add("Limit", pageSize);
                parameters.Add("Offset", offset);

                // A missing supplier name falls back to the account code, and a missing site falls
                // back to 'Main Depot'. Order number breaks ties within a date so page boundaries
                // stay stable.
                var sql = $@"
                    SELECT p.ORDERNO AS OrderNo,
                           p.ORDERDATE AS OrderDate,
                           p.ACCOUNTCODE AS SupplierCode,
                           COALESCE(s.CRNAME, p.ACCOUNTCODE) AS SupplierName,
                           COALESCE(s.CRE_VAT_NO, '') AS SupplierVatNo,
                           COALESCE(p.TOTALCOSTEXCL, 0) AS TotalCostExcl,
                           COALESCE(p.TOTALCOSTVAT, 0) AS TotalCostVat,
                           COALESCE(p.TOTALCOSTINCL, 0) AS TotalCostIncl,
                           COALESCE(p.docketno, '') AS DocketNo,
                           COALESCE(p.REFNO, '') AS RefNo,
                           COALESCE(p.REMARKS, '') AS Remarks,
                           p.SITECODE AS SiteCode,
                           COALESCE(st.DESCRIPTION, 'Main Depot') AS SiteName,
                           p.approveddate AS ApprovedDate
                    FROM purchorder p
                    LEFT JOIN subgeneralinfo s ON p.ACCOUNTCODE = s.CRNUMBER
                    LEFT JOIN sites st ON p.SITECODE = st.CODE
                    WHERE {whereClause}
                    ORDER BY p.ORDERDATE DESC, p.ORDERNO DESC
                    LIMIT @Limit OFFSET @Offset;";

                var result = await conn.QueryAsync<dynamic>(sql, parameters);
                var items = result.ToList();

                // If the totals row is null, the counts and sums are reported as zero. The page
                // and pageSize echoed back are the raw request values.
                return Ok(new
                {
                    items,
                    totalCount = Convert.ToInt32(stats?.TotalCount ?? 0),
                    totalExcl = Convert.ToDecimal(stats?.TotalExcl ?? 0),
                    totalIncl = Convert.ToDecimal(stats?.TotalIncl ?? 0),
                    page,
                    pageSize
                });
            }
            catch (Exception ex)
            {
                // The response includes the exception message alongside the fixed error text.
                return StatusCode(500, new { error = "Failed to load uninvoiced purchase orders", message = ex.Message });
            }
        }

        /// <summary>
        /// Returns one order regardless of approval, cancellation or invoice state, and exposes any
        /// existing invoice number as ExistingInvoiceNo.
        /// </summary>
        [HttpGet("order-details/{orderNo}")]
        public async Task<IActionResult> GetOrderDetails(int orderNo)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                var headerSql = @"
                    SELECT p.ORDERNO AS OrderNo,
                           p.ORDERDATE AS OrderDate,
                           p.ACCOUNTCODE AS SupplierCode,
                           COALESCE(s.CRNAME, p.ACCOUNTCODE) AS SupplierName,
                           COALESCE(s.CRE_VAT_NO, '') AS SupplierVatNo,
                           COALESCE(p.TOTALCOSTEXCL, 0) AS TotalCostExcl,
                           COALESCE(p.TOTALCOSTVAT, 0) AS TotalCostVat,
                           COALESCE(p.TOTALCOSTINCL, 0) AS TotalCostIncl,
                           COALESCE(p.docketno, '') AS DocketNo,
                           COALESCE(p.REFNO, '') AS RefNo,
                           COALESCE(p.REMARKS, '') AS Remarks,
                           p.SITECODE AS SiteCode,
                           COALESCE(st.DESCRIPTION, 'Main Depot') AS SiteName,
                           COALESCE(p.INVOICENO, '') AS ExistingInvoiceNo
                    FROM purchorder p
                    LEFT JOIN subgeneralinfo s ON p.ACCOUNTCODE = s.CRNUMBER
                    LEFT JOIN sites st ON p.SITECODE = st.CODE
                    WHERE p.ORDERNO = @OrderNo;";

                var header = await conn.QueryFirstOrDefaultAsync<dynamic>(headerSql, new { OrderNo = orderNo });
                // A missing order returns 404 before the line query runs.
                if (header == null)
                {
                    return NotFound(new { error = $"Order #{orderNo} not found." });
                }

                // The column aliases match the InvoiceItemLineDto properties that Dapper fills.
                // Missing values default to a quantity of 1 and a VAT rate of 15, and every line
                // is labelled 'PART'.
                var detailsSql = @"
                    SELECT AUTONO AS LineId,
                           COALESCE(STOCKCODE, '') AS StockCode,
                           COALESCE(STOCKDESCRIPTION, 'Item') AS Description,
                           COALESCE(STOCKQTY, 1) AS Qty,
                           COALESCE(STOCKUNITPRICE, 0) AS UnitPrice,
                           COALESCE(TOTALEXCL, 0) AS AmountExcl,
                           COALESCE(VATPERC, 15.00) AS VatPerc,
                           COALESCE(TOTALVAT, 0) AS VatAmount,
                           COALESCE(TOTALINCL, 0) AS AmountIncl,
                           'PART' AS Category,
                           COALESCE(reason, '') AS Reason
                    FROM purchorderdetail
                    WHERE ORDERNO = @OrderNo
                    ORDER BY AUTONO ASC;";

                var details = await conn.QueryAsync<InvoiceItemLineDto>(detailsSql, new { OrderNo = orderNo });
                var itemsList = details.ToList();

                return Ok(new
                {
                    header,
                    items = itemsList
                });
            }
            catch (Exception ex)
            {
                // Failures in either query land here with the exception message.
                return StatusCode(500, new { error = "Failed to load order details", message = ex.Message });
            }
        }
    }
}
