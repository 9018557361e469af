/*
 * Serves a paged, filtered list of transport invoices that merges two sources: rows in
 * multiloadinvoices, and invoice numbers stamped on loadcons rows, grouped one row per number.
 * Query-string filters become three parallel lists of WHERE fragments: one for each source before
 * the union, and one applied to the merged rows after the join to clients. All three lists share
 * one DynamicParameters bag. The same merged subquery runs twice: first for totals over every
 * matching invoice, then for the requested page, sorted newest first. Any exception becomes a 500
 * response carrying the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Shared.DataAccess;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TransportInvoicingController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    /// <summary>
    /// page is 1-based and is sent back with pageSize, so the caller can pair the returned
    /// totalCount with the page it asked for.
    /// </summary>
    [HttpGet("invoices")]
    public async Task<IActionResult> GetInvoices(
        [FromQuery] string? search,
        [FromQuery] string? debCode,
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo,
        [FromQuery] string? docType,
        [FromQuery] string? status,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            // The using declaration disposes the connection when the try block exits, whether it
            // returns normally or throws into the catch.
            using var conn = _dbConnectionFactory.CreateConnection();

            // whereClausesMulti filters multiloadinvoices rows and whereClausesLoad filters the
            // merged rows. The unified list's fixed conditions keep only loadcons rows with a
            // non-blank invoice number. m2.INVOICENO IS NULL keeps only rows whose left join found
            // no multiloadinvoices row, so an invoice present in both tables is listed once, from
            // the multiload side.
            var whereClausesMulti = new List<string>();
            var whereClausesLoad = new List<string>();
            var unifiedWhereClauses = new List<string>
            {
                "l.CINVOICENO IS NOT NULL",
                "l.CINVOICENO != ''",
                "m2.INVOICENO IS NULL"
            };
            // Limit and Offset are added to this bag only after the summary query has run.
            var parameters = new DynamicParameters();

            // A blank debCode or "all" in any letter case adds no client filter.
            if (!string.IsNullOrWhiteSpace(debCode) && !debCode.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // The trimmed code is compared by equality in both sources and on the merged rows.
                var normalizedDebCode = debCode.Trim();
                parameters.Add("DebCode", normalizedDebCode);
                whereClausesMulti.Add("m.CLIENTCODE = @DebCode");
                unifiedWhereClauses.Add("l.DEBCODE = @DebCode");
                whereClausesLoad.Add("inv.DebCode = @DebCode");
            }

            if (dateFrom.HasValue)
            {
                // Both bounds are inclusive and keep only the date part. On the loadcons side they
                // test CINVOICEDDATE per row before grouping, so rows with a null CINVOICEDDATE
                // drop out whenever a date bound is given. The displayed InvoiceDate falls back to
                // the offloaded or loaded date.
                parameters.Add("DateFrom", dateFrom.Value.Date);
                whereClausesMulti.Add("m.INVOICEDATE >= @DateFrom");
                unifiedWhereClauses.Add("l.CINVOICEDDATE >= @DateFrom");
                whereClausesLoad.Add("inv.InvoiceDate >= @DateFrom");
            }

            if (dateTo.HasValue)
            {
                // The upper bound is truncated to midnight like the lower one.
                parameters.Add("DateTo", dateTo.Value.Date);
                whereClausesMulti.Add("m.INVOICEDATE <= @DateTo");
                unifiedWhereClauses.Add("l.CINVOICEDDATE <= @DateTo");
                whereClausesLoad.Add("inv.InvoiceDate <= @DateTo");
            }

            // Search applies only to merged rows. It matches invoice number, order number,
            // description, client name or client code, or any invoice whose loads have a matching
            // load number or docket number.
            if (!string.IsNullOrWhiteSpace(search))
            {
                whereClausesLoad.Add(@"(
                        inv.InvoiceNo LIKE @Search 
                        OR inv.OrderNo LIKE @Search 
                        OR inv.Description LIKE @Search 
                        OR c.DEB_NAME LIKE @Search 
                        OR inv.DebCode LIKE @Search
                        OR inv.InvoiceNo IN (SELECT lc.CINVOICENO FROM loadcons lc WHERE lc.CINVOICENO IS NOT NULL AND (lc.LOADCONNO LIKE @Search OR lc.DOCKETNO LIKE @Search))
                    )");
                // Wrapped in % on both sides for a substring match, so "abc" becomes "%abc%".
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            // An unrecognised status value adds no filter, the same as "ALL".
            if (!string.IsNullOrWhiteSpace(status) && !status.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                var normalizedStatus = status.Trim().ToUpperInvariant();
                if (normalizedStatus == "CREDITED")
                {
                    whereClausesLoad.Add("(inv.CreditTotal > 0)");
                }
                else if (normalizedStatus == "DEBITED")
                {
                    whereClausesLoad.Add("(inv.DebitTotal > 0)");
                }
                else if (normalizedStatus == "OUTSTANDING")
                {
                    // OUTSTANDING and PAID split on a 0.005 tolerance, so an unpaid invoice with a
                    // balance of 0.004 counts as PAID and appears in neither list as outstanding.
                    whereClausesLoad.Add("(inv.Paid != 'Y' AND inv.BalanceDue > 0.005)");
                }
                else if (normalizedStatus == "PAID")
                {
                    whereClausesLoad.Add("(inv.Paid = 'Y' OR inv.BalanceDue <= 0.005)");
                }
            }

            // An empty list yields an empty string, so that query gets no WHERE at all. The
            // unified list always has its three fixed conditions, so it always gets one.
            var whereClauseMulti = whereClausesMulti.Count > 0 ? "WHERE " + string.Join(" AND ", whereClausesMulti) : "";
            var whereClauseUnified = "WHERE " + string.Join(" AND ", unifiedWhereClauses);
            // The union gives both sources the same columns. BalanceDue is 0 when the paid flag is
            // Y; otherwise it is total incl plus debits minus payments and credits, floored at 0.
            // For example, 1150 + 50 - 600 - 100 = 500. Loadcons rows are grouped by invoice
            // number: amounts are summed and flags are taken with MAX, so one 'Y' among the loads
            // marks the whole invoice paid. The description names the lowest load number, then
            // either "(+2 more)" for three loads or the registration for a single load.
            var whereClause = whereClausesLoad.Count > 0 ? "WHERE " + string.Join(" AND ", whereClausesLoad) : "";

            // Normalized union subquery
            var unifiedSubquery = $@"
                    SELECT 
                        m.INVOICENO AS InvoiceNo,
                        m.INVOICEDATE AS InvoiceDate,
                        COALESCE(m.CLIENTCODE, '') AS DebCode,
                        COALESCE(NULLIF(TRIM(m.ORDERNO), ''), '') AS OrderNo,
                        COALESCE(m.DESCRIPTION, '') AS Description,
                        COALESCE(m.QTY, 0) AS Qty,
                        COALESCE(m.RATE, 0) AS Rate,
                        COALESCE(m.TOTALEXCL, m.AMOUNT, 0) AS TotalExcl,
                        COALESCE(m.TOTALVAT, 0) AS TotalVat,
                        COALESCE(m.TOTALINCL, COALESCE(m.TOTALEXCL, m.AMOUNT, 0) + COALESCE(m.TOTALVAT, 0)) AS TotalIncl,
                        COALESCE(m.VATPERC, 0) AS VatPerc,
                        COALESCE(m.CREDITTOTAL, 0) AS CreditTotal,
                        COALESCE(m.ADDAMOUNT, 0) AS DebitExcl,
                        COALESCE(m.ADDVAT, 0) AS DebitVat,
                        (COALESCE(m.ADDAMOUNT, 0) + COALESCE(m.ADDVAT, 0)) AS DebitTotal,
                        CASE 
                            WHEN COALESCE(m.CPAYED, 'N') = 'Y' THEN 0
                            ELSE GREATEST(0, COALESCE(m.TOTALINCL, COALESCE(m.TOTALEXCL, m.AMOUNT, 0) + COALESCE(m.TOTALVAT, 0)) + COALESCE(m.ADDAMOUNT, 0) + COALESCE(m.ADDVAT, 0) - COALESCE(m.PAYEDAMOUNT, 0) - COALESCE(m.CREDITTOTAL, 0))
                        END AS BalanceDue,
                        COALESCE(m.CPAYED, 'N') AS Paid,
                        (SELECT COUNT(*) FROM loadcons l WHERE l.CINVOICENO = m.INVOICENO) AS LoadCount,
                        (SELECT COUNT(*) FROM multiinvoiceadditional a WHERE a.CINVOICENO = m.INVOICENO) AS MultiItemCount,
                        (SELECT COUNT(*) FROM invoice_adjustments adj WHERE adj.invoice_no = m.INVOICENO) AS AdjustmentCount
                    FROM multiloadinvoices m
                    {whereClauseMulti}

                    UNION ALL

                    SELECT 
                        l.CINVOICENO AS InvoiceNo,
                        MAX(COALESCE(l.CINVOICEDDATE, l.OFFLOADEDDATE, l.LOADEDDATE)) AS InvoiceDate,
                        COALESCE(MAX(l.DEBCODE), '') AS DebCode,
                        COALESCE(MAX(NULLIF(TRIM(l.CORDERNO), '')), MAX(NULLIF(TRIM(l.DOCKETNO), '')), '') AS OrderNo,
                        CONCAT('Transport Freight - Load #', MIN(l.LOADCONNO), CASE WHEN COUNT(*) > 1 THEN CONCAT(' (+', COUNT(*) - 1, ' more)') ELSE CONCAT(' (Reg: ', COALESCE(MAX(l.REGNO), ''), ')') END) AS Description,
                        COALESCE(SUM(l.CINVTONS), 0) AS Qty,
                        COALESCE(MAX(l.CINVRATE), 0) AS Rate,
                        COALESCE(SUM(COALESCE(l.CINVTOTALEXCL, l.CINVSUBT, 0)), 0) AS TotalExcl,
                        COALESCE(SUM(l.CINVVAT), 0) AS TotalVat,
                        COALESCE(SUM(l.CINVTOTAL), 0) AS TotalIncl,
                        COALESCE(MAX(l.CINVVATPERC), 0) AS VatPerc,
                        COALESCE(SUM(l.CCREDITAMOUNT), 0) AS CreditTotal,
                        COALESCE(SUM(l.CDEBITAMOUNT), 0) AS DebitExcl,
                        0 AS DebitVat,
                        COALESCE(SUM(l.CDEBITAMOUNT), 0) AS DebitTotal,
                        CASE 
                            WHEN MAX(COALESCE(l.CPAYED, 'N')) = 'Y' THEN 0
                            ELSE GREATEST(0, COALESCE(SUM(l.CINVTOTAL), 0) + COALESCE(SUM(l.CDEBITAMOUNT), 0) - COALESCE(SUM(l.CPAYMENT), 0) - COALESCE(SUM(l.CCREDITAMOUNT), 0))
                        END AS BalanceDue,
                        MAX(COALESCE(l.CPAYED, 'N')) AS Paid,
                        COUNT(*) AS LoadCount,
                        0 AS MultiItemCount,
                        (SELECT COUNT(*) FROM invoice_adjustments adj WHERE adj.invoice_no = l.CINVOICENO) AS AdjustmentCount
                    FROM loadcons l
                    LEFT JOIN multiloadinvoices m2 ON m2.INVOICENO = l.CINVOICENO
                    {whereClauseUnified}
                    GROUP BY l.CINVOICENO";

            // Fetch Summary Statistics
            var summarySql = $@"
                    SELECT 
                        COUNT(*) AS TotalCount,
                        COALESCE(SUM(inv.TotalExcl), 0) AS TotalExcl,
                        COALESCE(SUM(inv.TotalVat), 0) AS TotalVat,
                        COALESCE(SUM(inv.TotalIncl), 0) AS TotalIncl,
                        COALESCE(SUM(inv.CreditTotal), 0) AS TotalCredited,
                        COALESCE(SUM(inv.DebitTotal), 0) AS TotalDebited,
                        COALESCE(SUM(inv.BalanceDue), 0) AS TotalOutstanding
                    FROM ({unifiedSubquery}) inv
                    LEFT JOIN clients c ON inv.DebCode = c.DEB_CODE
                    {whereClause};";
            // Counts and sums cover the whole filtered set, not just the page, so totalCount lets
            // the client work out how many pages exist.
            var stats = await conn.QueryFirstOrDefaultAsync<dynamic>(summarySql, parameters);

            // Fetch Paginated Records with Client JOIN
            var offset = (page - 1) * pageSize;
            // Offset is (page - 1) * pageSize, so page 3 with pageSize 50 skips 100 rows.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            // ClientName falls back to DebCode when no clients row matches. Ties on InvoiceDate
            // are ordered by InvoiceNo descending.
            var dataSql = $@"
                    SELECT 
                        inv.InvoiceNo,
                        inv.InvoiceDate,
                        inv.DebCode,
                        COALESCE(c.DEB_NAME, inv.DebCode) AS ClientName,
                        inv.OrderNo,
                        inv.Description,
                        inv.Qty,
                        inv.Rate,
                        inv.TotalExcl,
                        inv.TotalVat,
                        inv.TotalIncl,
                        inv.VatPerc,
                        inv.CreditTotal,
                        inv.DebitExcl,
                        inv.DebitVat,
                        inv.DebitTotal,
                        inv.BalanceDue,
                        inv.Paid,
                        inv.LoadCount,
                        inv.MultiItemCount,
                        inv.AdjustmentCount
                    FROM ({unifiedSubquery}) inv
                    LEFT JOIN clients c ON inv.DebCode = c.DEB_CODE
                    {whereClause}
                    ORDER BY inv.InvoiceDate DESC, inv.InvoiceNo DESC
                    LIMIT @Limit OFFSET @Offset;";
            // Rows come back as dynamic objects, so the JSON field names are the column aliases in
            // the SELECT.
            var invoices = (await conn.QueryAsync<dynamic>(dataSql, parameters)).ToList();

            // The ?? 0 guards cover a null stats row. Convert turns the database numeric types
            // into int and decimal for the response.
            return Ok(new
            {
                items = invoices,
                totalCount = Convert.ToInt32(stats?.TotalCount ?? 0),
                totalExcl = Convert.ToDecimal(stats?.TotalExcl ?? 0),
                totalVat = Convert.ToDecimal(stats?.TotalVat ?? 0),
                totalIncl = Convert.ToDecimal(stats?.TotalIncl ?? 0),
                totalCredited = Convert.ToDecimal(stats?.TotalCredited ?? 0),
                totalDebited = Convert.ToDecimal(stats?.TotalDebited ?? 0),
                totalOutstanding = Convert.ToDecimal(stats?.TotalOutstanding ?? 0),
                page = page,
                pageSize = pageSize
            });
        }
        catch (Exception ex)
        {
            // The exception message is returned to the caller alongside the fixed message.
            return StatusCode(500, new { message = "Failed to load invoices", error = ex.Message });
        }
    }
}
