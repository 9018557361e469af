/*
 * Serves two read-only GET endpoints. One lists purchase orders with supplier names. The other
 * lists stock items that are not suspended, with a chosen unit cost and an available quantity.
 * Each action collects fixed SQL condition strings and a matching Dapper DynamicParameters bag,
 * joins the conditions with AND into a WHERE clause and runs one query. The connection comes from
 * the shared connection factory, and the rows are returned untyped.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class JobCardsController : ControllerBase
{
    [HttpGet("orders")]
    public async Task<IActionResult> GetOrders(
        [FromQuery] string? search = null,
        [FromQuery] string? accountCode = null,
        [FromQuery] bool? approvedOnly = null)
    {
        using IDbConnection connection = _dbConnectionFactory.CreateConnection();

        // 1. Fetch global order approval setting from companyinfo
        var companyInfoSql = "SELECT orderapproval FROM companyinfo LIMIT 1";
        // When companyinfo has no rows this yields null, and the coalesce below treats that as
        // approval switched off.
        string? orderApprovalSetting = await connection.QueryFirstOrDefaultAsync<string>(companyInfoSql);
        bool orderApprovalActive = (orderApprovalSetting ?? "").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);

        // 2. Build WHERE clause filters
        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        // By default, filter by purchorder.approved = 'Y' or '1' if orderApprovalActive is true. Allow override.
        bool enforceApprovalFilter = approvedOnly ?? orderApprovalActive;
        // A null approvedOnly falls back to the company setting, an explicit false drops the
        // filter even when the setting is Y, and true forces it.
        if (enforceApprovalFilter)
        {
            conditions.Add("(p.approved = 'Y' OR p.approved = '1')");
        }

        // Search by Order No, Account Code, Ref No, or Remarks
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A numeric search such as "1234" also matches order number 1234 exactly, while "ABC"
            // only searches the text columns; both wrap the trimmed text in % for LIKE.
            if (int.TryParse(search.Trim(), out int numericSearch))
            {
                conditions.Add("(p.ORDERNO = @SearchOrderNo OR p.ACCOUNTCODE LIKE @SearchText OR p.REFNO LIKE @SearchText OR p.REMARKS LIKE @SearchText OR s.CRNAME LIKE @SearchText)");
                parameters.Add("SearchOrderNo", numericSearch);
                parameters.Add("SearchText", $"%{search.Trim()}%");
            }
            else
            {
                conditions.Add("(p.ACCOUNTCODE LIKE @SearchText OR p.REFNO LIKE @SearchText OR p.REMARKS LIKE @SearchText OR s.CRNAME LIKE @SearchText)");
                parameters.Add("SearchText", $"%{search.Trim()}%");
            }
        }

        // A blank value or "ALL" in any letter case means no account filter.
        if (!string.IsNullOrWhiteSpace(accountCode) && !accountCode.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            conditions.Add("p.ACCOUNTCODE = @AccountCode");
            parameters.Add("AccountCode", accountCode.Trim());
        }

        // With no conditions the string is empty and the query runs unfiltered, still capped at
        // 100 rows.
        string whereClause = conditions.Count > 0 ? $"WHERE {string.Join(" AND ", conditions)}" : "";

        // The LEFT JOIN keeps orders with no matching supplier row, and the name then falls back
        // to the account code; a null approved flag is reported as 'N'.
        var sql = $@"
                SELECT 
                    p.ORDERNO AS OrderNo,
                    p.ORDERDATE AS OrderDate,
                    p.ACCOUNTCODE AS AccountCode,
                    COALESCE(s.CRNAME, p.ACCOUNTCODE) AS AccountName,
                    p.TOTALCOSTEXCL AS TotalCostExcl,
                    p.TOTALCOSTVAT AS TotalCostVat,
                    p.TOTALCOSTINCL AS TotalCostIncl,
                    p.REMARKS AS Remarks,
                    p.docketno AS DocketNo,
                    COALESCE(p.approved, 'N') AS Approved,
                    p.approvedby AS ApprovedBy,
                    p.approveddate AS ApprovedDate
                FROM purchorder p
                LEFT JOIN subgeneralinfo s ON p.ACCOUNTCODE = s.CRNUMBER
                {whereClause}
                ORDER BY p.ORDERNO DESC
                LIMIT 100";

        var orders = await connection.QueryAsync<object>(sql, parameters);

        // The flag sent back is the company setting, not the filter actually applied, so the two
        // can differ when approvedOnly is passed.
        return Ok(new
        {
            orderApprovalActive,
            orders
        });
    }

    [HttpGet("inventory-stock")]
    public async Task<IActionResult> GetInventoryStock(
        [FromQuery] string? search = null,
        [FromQuery] int? siteCode = null,
        [FromQuery] int limit = 50)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Out-of-range values such as 0 or 500 are reset to 50, not clamped to the nearest bound.
        if (limit < 1 || limit > 200)
        {
            limit = 50;
        }

        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        // This condition is always added, so the WHERE built below is never empty; a null
        // SUSPENDED counts as not suspended.
        conditions.Add("COALESCE(m.SUSPENDED, 'N') != 'Y'");

        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(m.STOCKCODE LIKE @Search OR m.STOCKDESC LIKE @Search OR m.GLCODE LIKE @Search)");
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        parameters.Add("Limit", limit);
        // SiteCode is bound even when null, so the SQL test "@SiteCode IS NULL" then sums stock
        // across every site.
        parameters.Add("SiteCode", siteCode);

        var whereClause = "WHERE " + string.Join(" AND ", conditions);

        // UnitPrice takes the preferred supplier's cost first and then the cheapest, or 0 when
        // there are no cost rows. AvailableQty sums stock minus job card and request quantities,
        // so stock 10, job card 3 and request 2 give 5. VatPerc defaults to 15.00 when null.
        var sql = $@"
                SELECT 
                    m.STOCKCODE AS StockCode,
                    m.STOCKDESC AS StockDescription,
                    m.CATEGORY AS Category,
                    c.DESCRIPTION AS CategoryName,
                    m.SYSTEMTYPE AS SystemType,
                    m.GLCODE AS GlCode,
                    COALESCE(m.STOCKSTDPERC, 15.00) AS VatPerc,
                    COALESCE(m.SERIALIZED, 'N') AS Serialized,
                    COALESCE(m.SERVICEITEM, 'N') AS ServiceItem,
                    COALESCE((
                        SELECT sc.PURCHASE_COST 
                        FROM stock_supplier_costs sc 
                        WHERE sc.STOCKCODE = m.STOCKCODE 
                        ORDER BY sc.IS_PREFERRED DESC, sc.PURCHASE_COST ASC 
                        LIMIT 1
                    ), 0.00) AS UnitPrice,
                    COALESCE((
                        SELECT SUM(s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY))
                        FROM stock s 
                        WHERE s.STOCKCODE = m.STOCKCODE 
                        AND (@SiteCode IS NULL OR s.SITECODE = @SiteCode)
                    ), 0.00) AS AvailableQty
                FROM stockmain m
                LEFT JOIN main_categories c ON m.CATEGORY = c.CODE
                {whereClause}
                ORDER BY m.STOCKCODE ASC
                LIMIT @Limit";

        var items = await connection.QueryAsync<object>(sql, parameters);
        return Ok(items);
    }
}
