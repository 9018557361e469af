/*
 * Returns one fuel order's invoice details to an authenticated external caller. The caller's
 * sub-code scopes a lookup of one dieseltrans row by any of three order-number columns, and
 * invoiced figures replace ordered ones when they are positive.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ExternalOrdersController : ControllerBase
    {
        [HttpGet("fuel-orders/{orderNo}/invoice")]
        public async Task<IActionResult> GetExternalOrderInvoice(string orderNo)
        {
            var (isAuthed, error, cred) = await AuthenticateExternalRequestAsync(string.Empty);
            // Authentication runs before any database work, and a failure returns 401 with the
            // given message or a default one.
            if (!isAuthed) return Unauthorized(new { success = false, message = error ?? "Unauthorized request" });

            var subCode = cred?.SubCode?.Trim() ?? string.Empty;
            // An INTERCOMPANY sub-code, in any casing, becomes an empty filter, which the query's
            // @SubCode = '' test treats as no sub-code restriction.
            var filterSubCode = string.Equals(subCode, "INTERCOMPANY", StringComparison.OrdinalIgnoreCase) ? string.Empty : subCode;

            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                var sql = @"
                SELECT ODERNO, ORDERLITER, INVOICELITERS, ORDERAMOUNT, INVOICEAMOUNT, DEPOTPRICE, PASTELREF, ORDERDATE, CANCELORDER 
                FROM dieseltrans 
                WHERE (ODERNO = @OrderNo OR externalorderno = @OrderNo OR stsuborderno = @OrderNo)
                  AND (@SubCode = '' OR SUBCODE = @SubCode)
                LIMIT 1";

                // With LIMIT 1 and no ORDER BY, a number matching several rows yields just one of
                // them.
                var o = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<dynamic>(connection, sql, new { OrderNo = orderNo.Trim(), SubCode = filterSubCode });
                if (o == null) return NotFound(new { success = false, message = $"Fuel order #{orderNo} not found." });

                // Invoiced liters win only when present and above zero, so INVOICELITERS 0 with
                // ORDERLITER 500 gives 500; the total follows the same rule.
                decimal amount = (o.INVOICELITERS != null && Convert.ToDecimal(o.INVOICELITERS) > 0) ? Convert.ToDecimal(o.INVOICELITERS) : Convert.ToDecimal(o.ORDERLITER);
                decimal total = (o.INVOICEAMOUNT != null && Convert.ToDecimal(o.INVOICEAMOUNT) > 0) ? Convert.ToDecimal(o.INVOICEAMOUNT) : Convert.ToDecimal(o.ORDERAMOUNT);
                // Only a CANCELORDER of "Y", in any case, reads as Cancelled; null or any other
                // value reports Completed.
                string status = string.Equals(Convert.ToString(o.CANCELORDER ?? ""), "Y", StringComparison.OrdinalIgnoreCase) ? "Cancelled" : "Completed";

                return Ok(new 
                {
                    success = true,
                    orderNo = o.ODERNO.ToString(),
                    amountLiters = amount,
                    totalPrice = total,
                    pricePerLiter = o.DEPOTPRICE != null ? Convert.ToDecimal(o.DEPOTPRICE) : 0m,
                    invoiceNo = o.PASTELREF ?? "",
                    invoiceDate = o.ORDERDATE != null ? Convert.ToDateTime(o.ORDERDATE).ToString("yyyy-MM-dd") : "",
                    status = status
                });
            }
        }
    }
}
