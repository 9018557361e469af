/*
 * Serves a diesel endpoint that returns a subcontractor's invoiced orders and its cancelled,
 * uninvoiced orders. The request token is first checked for diesel access and then mapped to a
 * subcontractor code, using the same connection that both queries run on. Both queries share one
 * filter: either an explicit list of order numbers or a window of recent days. The two result sets
 * are returned side by side, each with its count.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System.Collections.Concurrent;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyApiController : ControllerBase
{
    [HttpGet("diesel/invoiced-orders")]
    public async Task<IActionResult> GetOrdersHistory([FromQuery] int days = 90, [FromQuery] string orderNos = "")
    {
        (bool isValid, string message, dynamic? userClaim) authResult = await AuthenticateTokenAsync("diesel");
        // A failed token check ends the request with 401 before any database connection is opened.
        if (!authResult.isValid) return Unauthorized(new { success = false, message = authResult.message });

        // The `using` disposes the connection when the method returns, after the code lookup and
        // both queries have run on it.
        using var db = _dbConnectionFactory.CreateConnection();
        
        // Resolve the subcontractor code linked to the token
        string subCode = await ResolveAuthenticatedSubCodeAsync(db, authResult.userClaim);
        // An empty or whitespace code returns 400 before either query runs, so no query is ever
        // sent with a blank SubCode.
        if (string.IsNullOrWhiteSpace(subCode)) 
            return BadRequest(new { success = false, message = "Token is not linked to a valid subcontractor account on supplier system." });

        // A value outside 1..3650 falls back to 90. For example, days=0 or days=5000 gives 90,
        // while days=30 stays 30.
        int actualDays = (days > 0 && days <= 3650) ? days : 90;

        var orderNosList = new List<int>();
        if (!string.IsNullOrWhiteSpace(orderNos))
        {
            // Entries that are not numbers or not positive are dropped without an error. For
            // example, " 12, abc,,-3,40" yields [12, 40].
            foreach (var s in orderNos.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(s, out int parsed) && parsed > 0)
                {
                    orderNosList.Add(parsed);
                }
            }
        }

        // A non-empty list replaces the day window entirely, so listed orders older than the
        // window are still returned. If every entry was rejected, the list is empty and the day
        // window applies. Dapper expands @OrderNos into one parameter per list item.
        string dateCondition = orderNosList.Count > 0 
            ? "AND ODERNO IN @OrderNos" 
            : "AND ORDERDATE >= DATE_SUB(CURDATE(), INTERVAL @Days DAY)";

        // 1. Delivered & Invoiced Rows
        var deliveredInvoicedRows = (await db.QueryAsync(@"
                SELECT
                    ODERNO AS orderNo,
                    ORDERDATE AS orderDate,
                    COALESCE(stsuborderno, 0) AS stSubOrderNo,
                    TRIM(COALESCE(invoicenumber, '')) AS invoiceNumber,
                    INVOICEDATE AS invoiceDate,
                    COALESCE(INVOICED, 'N') AS invoiced,
                    COALESCE(INVOICELITERS, 0) AS invoiceLiters,
                    COALESCE(ORDERLITER, 0) AS orderLiter,
                    COALESCE(INVOICEPRICE, 0) AS invoicePrice,
                    COALESCE(INVOICEAMOUNT, 0) AS invoiceAmount,
                    COALESCE(ORDERAMOUNT, 0) AS orderAmount,
                    COALESCE(DEPOTPRICE, 0) AS depotPrice,
                    TRIM(COALESCE(PASTELREF, '')) AS pastelRef,
                    COALESCE(ODOREADING, 0) AS odoReading,
                    TRIM(COALESCE(KWSORDER, '')) AS kwsOrder,
                    TRIM(COALESCE(DRIVERNUMBER, '')) AS driverNumber,
                    TRIM(COALESCE(telegram_slip_path, '')) AS telegramSlipPath
                FROM dieseltrans
                WHERE TRIM(SUBCODE) = @SubCode
                  AND COALESCE(CANCELORDER, 'N') != 'Y'
                  AND COALESCE(INVOICED, 'N') = 'Y'
                  AND invoicenumber IS NOT NULL AND invoicenumber != '' AND invoicenumber != '0'
                  " + dateCondition + @"
                ORDER BY ODERNO DESC;", new { SubCode = subCode, Days = actualDays, OrderNos = orderNosList })).ToList();

        // 2. Canceled & Not Invoiced Rows
        var canceledNotInvoicedRows = (await db.QueryAsync(@"
                SELECT
                    ODERNO AS orderNo,
                    ORDERDATE AS orderDate,
                    COALESCE(stsuborderno, 0) AS stSubOrderNo,
                    COALESCE(CANCELORDER, 'N') AS cancelOrder,
                    CANCELDATE AS cancelDate
                FROM dieseltrans
                WHERE TRIM(SUBCODE) = @SubCode
                  AND COALESCE(CANCELORDER, 'N') = 'Y'
                  AND COALESCE(INVOICED, 'N') != 'Y'
                  " + dateCondition + @"
                ORDER BY ODERNO DESC;", new { SubCode = subCode, Days = actualDays, OrderNos = orderNosList })).ToList();

        // The counts always equal the lengths of the lists returned beside them.
        return Ok(new
        {
            success = true,
            supCode = subCode,
            deliveredInvoicedCount = deliveredInvoicedRows.Count,
            orders = deliveredInvoicedRows,
            canceledNotInvoicedCount = canceledNotInvoicedRows.Count,
            cancelledOrders = canceledNotInvoicedRows
        });
    }
}
