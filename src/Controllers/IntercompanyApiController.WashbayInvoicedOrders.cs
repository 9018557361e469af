/*
 * Serves a GET endpoint that returns one subcontractor's invoiced wash bay orders together with
 * its cancelled, uninvoiced ones. The caller is authenticated for the "washbays" scope, the
 * resulting profile is resolved to a subcontractor code, and that code limits both queries against
 * washbaytrans. The query-string input becomes one shared filter, either an explicit order-number
 * list or a look-back window in days. Both result lists are returned with their counts.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        [HttpGet("washbays/invoiced-orders")]
        public async Task<IActionResult> GetInvoices(int days = 90, string? orderNos = null)
        {
            var (authenticated, error, subProfile) = await AuthenticateTokenAsync("washbays");
            
            if (!authenticated)
                return Unauthorized(new { authenticated = false, error });
    
            // One connection serves both the sub-code lookup and the two queries, and it is
            // disposed when the method returns.
            using var dbConn = _dbConnectionFactory.CreateConnection();
            
            // Map shared bearer token to their specific subcontractor code
            string subCode = await ResolveAuthenticatedSubCodeAsync(dbConn, subProfile);
            // A token that authenticates but maps to no sub code gets 400 rather than 401, though
            // the body still reports authenticated as false.
            if (string.IsNullOrWhiteSpace(subCode))
            {
                return BadRequest(new { authenticated = false, error = "Token is not linked to a valid subcontractor account on supplier system." });
            }

            // Anything outside 1 to 3650 falls back to 90, so days=0 or days=5000 both give 90.
            int validDays = (days > 0 && days <= 3650) ? days : 90;
            
            var parsedOrderNos = new List<int>();
            if (!string.IsNullOrWhiteSpace(orderNos))
            {
                var orderStrings = orderNos.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                foreach (var oStr in orderStrings)
                {
                    // Blank, non-numeric and non-positive entries are dropped without error, so
                    // "12, abc, -3, 40" yields [12, 40]. If nothing survives, the date window is
                    // used instead.
                    if (int.TryParse(oStr, out int oVal) && oVal > 0)
                    {
                        parsedOrderNos.Add(oVal);
                    }
                }
            }

            // Dynamically switch query filter depending on search mechanism
            string orderFilterClause = parsedOrderNos.Count > 0 
                ? "AND ORDERNO IN @OrderNos" 
                : "AND ORDERDATE >= DATE_SUB(CURDATE(), INTERVAL @Days DAY)";

            // 1. Fetch Invoiced Orders
            var invoicedSql = $@"
                SELECT
                    ORDERNO AS orderNo,
                    ORDERDATE AS orderDate,
                    COALESCE(stsuborderno, 0) AS stSubOrderNo,
                    TRIM(COALESCE(CINVNO, '')) AS invoiceNumber,
                    CINVDATE AS invoiceDate,
                    COALESCE(CINVOICED, 'N') AS invoiced,
                    COALESCE(CINVEXCL, 0) AS invoiceExcl,
                    COALESCE(CINVVAT, 0) AS invoiceVat,
                    COALESCE(CINVINCL, 0) AS invoiceIncl,
                    COALESCE(AMOUNT, 0) AS amount,
                    COALESCE(DEPOTPRICE, 0) AS depotPrice,
                    TRIM(COALESCE(PASTELREF, '')) AS pastelRef,
                    TRIM(COALESCE(DOCKET, '')) AS docket,
                    TRIM(COALESCE(DRIVER, '')) AS driver,
                    TRIM(COALESCE(telegram_slip_path, '')) AS telegramSlipPath
                FROM washbaytrans
                WHERE TRIM(SUBCODE) = @SubCode
                  AND COALESCE(CANCELORDER, 'N') != 'Y'
                  AND COALESCE(CINVOICED, 'N') = 'Y'
                  AND CINVNO IS NOT NULL AND CINVNO != '' AND CINVNO != '0'
                  {orderFilterClause}
                ORDER BY ORDERNO DESC;";

            // Only a fixed clause is interpolated into the SQL, and values travel as parameters.
            // Dapper expands OrderNos into the IN list, while Days is passed even when the clause
            // does not use it. Invoiced rows must not be cancelled and need an invoice number
            // other than empty or "0".
            var invoicedRows = await dbConn.QueryAsync<object>(invoicedSql, new { SubCode = subCode, Days = validDays, OrderNos = parsedOrderNos });

            // 2. Fetch Cancelled Orders (Not Invoiced)
            var cancelledSql = $@"
                SELECT
                    ORDERNO AS orderNo,
                    ORDERDATE AS orderDate,
                    COALESCE(stsuborderno, 0) AS stSubOrderNo,
                    COALESCE(CANCELORDER, 'N') AS cancelOrder,
                    CANCELDATETIME AS cancelDateTime
                FROM washbaytrans
                WHERE TRIM(SUBCODE) = @SubCode
                  AND COALESCE(CANCELORDER, 'N') = 'Y'
                  AND COALESCE(CINVOICED, 'N') != 'Y'
                  {orderFilterClause}
                ORDER BY ORDERNO DESC;";

            // Cancelled rows must not be invoiced, so an order flagged both cancelled and invoiced
            // appears in neither list.
            var cancelledRows = await dbConn.QueryAsync<object>(cancelledSql, new { SubCode = subCode, Days = validDays, OrderNos = parsedOrderNos });

            return Ok(new
            {
                authenticated = true,
                subCode = subCode,
                invoicedCount = invoicedRows.Count(),
                orders = invoicedRows.ToList(),
                cancelledCount = cancelledRows.Count(),
                cancelledOrders = cancelledRows.ToList()
            });
        }
    }
}
