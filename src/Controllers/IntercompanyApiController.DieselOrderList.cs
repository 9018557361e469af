/*
 * Serves a GET endpoint that lists diesel orders for the subcontractor tied to the caller's token.
 * The token is checked with the "diesel" scope, then the subcontractor code is resolved on the
 * same connection that later runs the query. The date window is defaulted, and the response
 * returns at most 500 non-cancelled orders as JSON.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Both query dates are optional; missing ones fall back to defaults further down.
        /// </summary>
        [HttpGet("diesel/orders")]
        public async Task<IActionResult> GetDieselOrders(
            [FromQuery] DateTime? fromDate,
            [FromQuery] DateTime? toDate)
        {
            (bool ok, string error, dynamic? user) auth = await AuthenticateTokenAsync("diesel");
            // A failed token check returns 401 before any database connection is opened.
            if (!auth.ok)
                return Unauthorized(new { success = false, message = auth.error });

            // The connection is disposed when the method returns and is shared by the
            // subcontractor lookup and the order query.
            using var conn = _dbConnectionFactory.CreateConnection();

            string subCode = await ResolveAuthenticatedSubCodeAsync(conn, auth.user);

            // A blank code returns 400, so the query never runs with an empty filter.
            if (string.IsNullOrWhiteSpace(subCode))
                return BadRequest(new
                {
                    success = false,
                    message = "Token is not linked to a valid subcontractor account (supplier_code) on supplier system."
                });

            // A missing or MinValue date gives the last 30 days through today; .Date drops the
            // time part. If fromDate is later than toDate, BETWEEN matches nothing and an empty
            // list is returned.
            var fromD = fromDate.HasValue && fromDate.Value > DateTime.MinValue ? fromDate.Value.Date : DateTime.Today.AddDays(-30);
            var toD = toDate.HasValue && toDate.Value > DateTime.MinValue ? toDate.Value.Date : DateTime.Today;

            // DATE() makes toDate's whole day inclusive. KWSORDER appears twice, as docketNo and
            // kwsOrder. invoiceNumber falls back to the batch number, then to an empty string.
            const string sql = @"
                SELECT
                    dt.ODERNO AS orderNo,
                    dt.ORDERDATE AS orderDate,
                    COALESCE(dt.ORDERTIME, '00:00:00') AS orderTime,
                    TRIM(COALESCE(dt.HORSEREGNO, '')) AS horseRegNo,
                    TRIM(COALESCE(dt.FLEETNO, '')) AS fleetNo,
                    COALESCE(dt.DEPOTCODE, 0) AS depotCode,
                    COALESCE(dd.DEPOTNAME, CONCAT('Depot #', dt.DEPOTCODE)) AS depotName,
                    COALESCE(dt.ORDERLITER, 0) AS orderLiter,
                    COALESCE(dt.INVOICELITERS, 0) AS invoiceLiters,
                    COALESCE(dt.DEPOTPRICE, 0) AS depotPrice,
                    COALESCE(dt.ORDERAMOUNT, 0) AS orderAmount,
                    COALESCE(dt.INVOICEAMOUNT, 0) AS invoiceAmount,
                    COALESCE(dt.INVOICED, 'N') AS invoiced,
                    COALESCE(NULLIF(TRIM(dt.invoicenumber), ''), NULLIF(TRIM(dt.BATCHNUMBER), ''), '') AS invoiceNumber,
                    dt.INVOICEDATE AS invoiceDate,
                    TRIM(COALESCE(dt.SUBCODE, '')) AS subCode,
                    TRIM(COALESCE(dt.DRIVERNUMBER, '')) AS driverNumber,
                    COALESCE(dt.ODOREADING, 0) AS odoReading,
                    TRIM(COALESCE(dt.KWSORDER, '')) AS docketNo,
                    TRIM(COALESCE(dt.KWSORDER, '')) AS kwsOrder,
                    TRIM(COALESCE(dt.PASTELREF, '')) AS pastelRef,
                    COALESCE(dt.fueltype, 0) AS fuelType,
                    COALESCE(ft.fueltypename, '50PPM') AS fuelTypeName,
                    COALESCE(dt.stsuborderno, 0) AS stSubOrderNo
                FROM dieseltrans dt
                LEFT JOIN diesel_depots dd ON dd.DEPOTCODE = dt.DEPOTCODE
                LEFT JOIN fueltypes ft ON ft.fueltype = dt.fueltype
                WHERE TRIM(dt.SUBCODE) = @SubCode
                  AND DATE(dt.ORDERDATE) BETWEEN @FromDate AND @ToDate
                  AND COALESCE(dt.CANCELORDER, 'N') != 'Y'
                ORDER BY dt.ORDERDATE DESC, dt.ODERNO DESC
                LIMIT 500;";

            // Dapper maps each row to a dynamic object whose property names are the SQL aliases.
            var rows = await conn.QueryAsync<object>(sql, new
            {
                SubCode = subCode,
                FromDate = fromD,
                ToDate = toD
            });

            // count is the number of rows returned, capped at 500 by LIMIT, not the total number
            // of matching orders.
            var list = rows.ToList();
            return Ok(new { success = true, subCode, count = list.Count, orders = list });
        }
    }
}
