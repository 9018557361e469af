/*
 * Handles a manual request to send one diesel order to TFN. It loads the order and its depot
 * through one connection from the factory. Depot link flags pick the route: a depot linked to
 * FuelU2 but not to TFN goes to PushOrderToFuelU2, and every other depot goes to
 * PushDieselOrderToTfnAsync. After a TFN attempt, Telegram alerts are sent in the background, and
 * the response reports the outcome with HTTP 200 either way.
 */
namespace Talnomex.Dashboard.Backend.Controllers
{
    using Dapper;
    using Microsoft.AspNetCore.Mvc;
    using System;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using Talnomex.Dashboard.Backend.Models;
    using Talnomex.Dashboard.Backend.Services;

    public partial class DieselController : ControllerBase
    {
        [HttpPost("{id}/push-tfn")]
        public async Task<IActionResult> PushOrderToTfn(int id)
        {
            // Declared ahead of the try so the background failure alert can capture the push
            // result.
            DieselOrderTfnPushResult result;
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                const string sql = "SELECT * FROM dieseltrans WHERE ODERNO = @Id";
                var order = await connection.QueryFirstOrDefaultAsync<DieselTrans>(sql, new { Id = id });
                if (order == null)
                    return NotFound(new { success = false, message = $"Diesel order #{id} not found." });

                const string depotSql = "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode";
                var depot = await connection.QueryFirstOrDefaultAsync<dynamic>(depotSql, new { DepotCode = order.DEPOTCODE });
                if (depot == null)
                {
                    // Falls back to a second depot table. Any exception from this query is
                    // swallowed, which leaves depot null so the request ends in BadRequest.
                    try { depot = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM dieseldepot WHERE DEPOTCODE = @DepotCode", new { DepotCode = order.DEPOTCODE }); } catch { }
                }
                if (depot == null) return BadRequest(new { success = false, message = $"Depot #{order.DEPOTCODE} not found." });

                bool fuelu2Enabled = string.Equals(Convert.ToString(depot.fuelu2Link ?? ""), "Y", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Convert.ToString(depot.fuelu2onlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase);
                // The TFN flag accepts "Y" or "true" in any case, or "1", while the FuelU2 flags
                // accept only "Y". A depot with neither flag set still takes the TFN path.
                bool tfnEnabled = string.Equals(Convert.ToString(depot.tfnonlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Convert.ToString(depot.tfnonlinelink ?? ""), "1")
                    || string.Equals(Convert.ToString(depot.tfnonlinelink ?? ""), "true", StringComparison.OrdinalIgnoreCase);

                if (fuelu2Enabled && !tfnEnabled)
                {
                    // Returns whatever the FuelU2 endpoint returns, and the finally block still
                    // disposes this connection.
                    return await PushOrderToFuelU2(id);
                }

                result = await PushDieselOrderToTfnAsync(connection, id, order, depot);
                if (!result.Success)
                {
                    // Dispatch TFN push failure Telegram alert
                    if (_telegramBotService != null)
                    {
                        // Fire-and-forget: the request does not wait for the alert, and its errors
                        // are only written to the console, never to the response.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await _telegramBotService.DispatchTfnFailureToControllersAsync(_dbConnectionFactory.DatabaseName, id, result.ErrorMessage);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[TFN Manual Push Controller Error Telegram]: Order #{id}: {ex.Message}");
                            }
                        });
                    }
                }
                else if (_telegramBotService != null)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Within one task, the order dispatch runs first and the controllers
                            // dispatch follows it.
                            await _telegramBotService.DispatchFuelOrderAsync(_dbConnectionFactory.DatabaseName, id);
                            await _telegramBotService.DispatchFuelOrderToControllersAsync(_dbConnectionFactory.DatabaseName, id);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[TFN Manual Push Success Telegram]: Order #{id}: {ex.Message}");
                        }
                    });
                }

                // A failed push still returns 200 with success false. The "already exists" wording
                // depends on tfnorderno and CRE_INVNO as read before the push, so an order sent
                // for the first time gets the "pushed" message.
                return Ok(new
                {
                    success = result.Success,
                    orderId = id,
                    tfnOrderNo = result.OrderNumber,
                    orderNumber = result.OrderNumber,
                    virtualCardNumber = result.VirtualCardNumber,
                    message = result.Success
                        ? ((!string.IsNullOrWhiteSpace(order.tfnorderno) || !string.IsNullOrWhiteSpace(order.CRE_INVNO))
                            ? $"Order #{id} already exists in TFN ({result.OrderNumber}). Not sent to TFN again."
                            : $"Order #{id} pushed to TFN successfully! TFN Order #: {result.OrderNumber}")
                        : $"TFN push failed: {result.ErrorMessage}"
                });
            }
            finally
            {
                // The background tasks use the factory's database name rather than this
                // connection, which is disposed here on every return path.
                connection?.Dispose();
            }
        }
    }
}
