/*
 * Cancels a fuel order for an external caller. It reads the raw request body for authentication,
 * then works out the caller's sub code and looks up the order together with its depot's vendor
 * link flags. Each linked vendor system is asked to cancel, and after that the matching
 * dieseltrans rows are marked cancelled. One connection serves the lookup, the vendor calls that
 * take it, and the final update.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Services;
using System.IO;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ExternalOrdersController : ControllerBase
    {
        [HttpPost("cancel")]
        public async Task<IActionResult> PostExternalCancel(string orderNo)
        {
            // If reading the body throws, body stays empty and that empty string is what
            // authentication receives.
            var body = string.Empty;
            try
            {
                // Buffering makes the body seekable, so it can be read here and rewound for any
                // later reader.
                this.Request.EnableBuffering();
                this.Request.Body.Position = 0;
                // The arguments turn on byte order mark detection, keep the default buffer size
                // (-1) and set leaveOpen to true, so disposing the reader does not close the
                // request stream.
                using var reader = new StreamReader(this.Request.Body, System.Text.Encoding.UTF8, true, -1, true);
                body = await reader.ReadToEndAsync();
                this.Request.Body.Position = 0;
            }
            catch {}

            // Authentication runs before orderNo is checked, so an unauthenticated call with no
            // order number gets 401 rather than 400.
            var authResult = await AuthenticateExternalRequestAsync(body);
            if (!authResult.success)
            {
                return Unauthorized(new { success = false, message = authResult.errorMessage ?? "Unauthorized external API request" });
            }

            if (string.IsNullOrWhiteSpace(orderNo))
            {
                return BadRequest(new { success = false, message = "Order number is required" });
            }

            // A null credential or sub code gives an empty string here.
            var subCode = authResult.credential?.SubCode?.Trim() ?? string.Empty;
            // For example, " intercompany " trims and matches case-insensitively, giving an empty
            // providerSubCode; the queries' @SubCode = '' test then drops the sub code filter. A
            // value like "ABC" limits matches to SUBCODE ABC.
            var providerSubCode = string.Equals(subCode, "INTERCOMPANY", StringComparison.OrdinalIgnoreCase) ? string.Empty : subCode;

            using var connection = _dbConnectionFactory.CreateConnection();

            // A failed lookup or vendor call returns an error, so the database update below does
            // not run and the order is not marked cancelled locally.
            try
            {
                // 1. Try to find the local order
                var order = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT dt.ODERNO, dt.HORSEREGNO, dt.SUBCODE, dt.DRIVERNUMBER, dt.ORDERDATE, dt.ORDERLITER,
                           dt.DEPOTCODE, dt.PASTELREF, dt.CRE_INVNO,
                           dd.fuelu2Link, dd.FMSonlinelink, dd.fmsonlinelink, dd.fmssupplier, dd.fmsdepotcode,
                           dd.tfflonlinelink, dd.tfflsupplier, dd.tffldepotcode,
                           dd.xfuelsonlinelink, dd.melnezoonlinelink, dd.xfuelssuppliers, dd.xfuelsdepotcode, dd.melnezodepotcode,
                           dd.melnezotoken, dd.melnezoenvironment,
                           dd.stonlinelink
                    FROM dieseltrans dt
                    LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                    WHERE (dt.ODERNO = @OrderNo OR dt.externalorderno = @OrderNo OR dt.stsuborderno = @OrderNo)
                      AND (@SubCode = '' OR dt.SUBCODE = @SubCode)
                    LIMIT 1",
                    new { OrderNo = orderNo.Trim(), SubCode = providerSubCode });

                // 2. Call Vendor APIs to cancel if we found the order
                if (order != null)
                {
                    // Fuel U2
                    if (_fuelU2Service != null && string.Equals(Convert.ToString(order.fuelu2Link ?? ""), "Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // The local ODERNO is sent even when the request matched on
                        // externalorderno or stsuborderno.
                        await _fuelU2Service.CancelOrderAsync(Convert.ToInt32(order.ODERNO), "EXT_FMS");
                    }

                    // TalnoMex FMS
                    if (_talnoMexFmsService != null && (string.Equals(Convert.ToString(order.FMSonlinelink ?? order.fmsonlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(order.FMSonlinelink ?? order.fmsonlinelink ?? ""), "1", StringComparison.OrdinalIgnoreCase)))
                    {
                        // The FMS flag accepts "Y" or "1" and reads FMSonlinelink first, falling
                        // back to the lowercase column.
                        await _talnoMexFmsService.CancelFmsFuelSystemOrderAsync(connection, Convert.ToInt32(order.ODERNO), Convert.ToString(order.HORSEREGNO ?? ""), Convert.ToString(order.SUBCODE ?? ""), Convert.ToString(order.PASTELREF ?? order.CRE_INVNO ?? ""), order);
                    }

                    // TalnoMex TFFL
                    if (_talnoMexFmsService != null && string.Equals(Convert.ToString(order.tfflonlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase))
                    {
                        await _talnoMexFmsService.CancelTfflOrderAsync(connection, Convert.ToInt32(order.ODERNO), Convert.ToString(order.PASTELREF ?? order.CRE_INVNO ?? ""), order);
                    }

                    // XFuels
                    if (_talnoMexFmsService != null && (string.Equals(Convert.ToString(order.xfuelsonlinelink ?? order.melnezoonlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(order.xfuelsonlinelink ?? order.melnezoonlinelink ?? ""), "1", StringComparison.OrdinalIgnoreCase)))
                    {
                        // A missing ORDERDATE defaults to today and a missing ORDERLITER defaults
                        // to 1.
                        DateTime orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE) : DateTime.Today;
                        decimal orderLiter = order.ORDERLITER != null ? Convert.ToDecimal(order.ORDERLITER) : 1m;
                        await _talnoMexFmsService.CancelMelnezoOrderAsync(connection, Convert.ToInt32(order.ODERNO), Convert.ToString(order.HORSEREGNO ?? ""), Convert.ToString(order.DRIVERNUMBER ?? "Driver"), orderDate, orderLiter, order);
                    }

                    // Inter-Company Vendor
                    if (_talnoMexFmsService != null && string.Equals(Convert.ToString(order.stonlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // The full depot row is reloaded with SELECT * and passed to the
                        // inter-company cancel, with DEPOTCODE converted to an int. If no depot
                        // row is found, this vendor is skipped without an error.
                        var depotRow = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode LIMIT 1", new { DepotCode = Convert.ToInt32(order.DEPOTCODE) });
                        if (depotRow != null)
                        {
                            await _talnoMexFmsService.CancelInterCompanyOrderAsync(Convert.ToInt32(order.ODERNO), Convert.ToString(order.PASTELREF ?? order.CRE_INVNO ?? ""), depotRow);
                        }
                    }
                }
            }
            catch
            {
                // The 502 response echoes the untrimmed orderNo from the request.
                return StatusCode(502, new { success = false, message = $"Fuel order #{orderNo} could not be cancelled with the vendor system." });
            }

            // 3. Mark cancelled in DB
            var sql = @"
                UPDATE dieseltrans 
                SET CANCELORDER = 'Y', CANCELBY = 'EXT_FMS', CANCELDATE = @Now, CANCELTIME = @Time 
                WHERE (ODERNO = @OrderNo OR externalorderno = @OrderNo OR stsuborderno = @OrderNo)
                  AND (@SubCode = '' OR SUBCODE = @SubCode)";

            // There is no LIMIT here, so every row that matches any of the three order number
            // columns under the sub code filter is marked. The date and time are taken from two
            // separate UtcNow reads.
            var affectedRows = await connection.ExecuteAsync(sql, new
            {
                OrderNo = orderNo.Trim(),
                Now = DateTime.UtcNow.Date,
                Time = DateTime.UtcNow.ToString("HH:mm:ss"),
                SubCode = providerSubCode
            });

            // When the lookup found no order, no vendor was called and this update also matches
            // nothing, so the request ends with 404.
            if (affectedRows == 0)
            {
                return NotFound(new { success = false, message = $"Fuel order #{orderNo} not found or already cancelled." });
            }

            return Ok(new { success = true, message = $"Fuel order #{orderNo} cancelled successfully." });
        }
    }
}
