/*
 * Pushes one diesel order to FuelU 2.0 on demand and reports the outcome to the caller. It looks
 * the order up in dieseltrans by ODERNO and returns 404 when no row matches, then hands the id to
 * the FuelU2 service. On failure it queues a Telegram failure alert. On success it queues email
 * and Telegram notifications and returns the resulting identifiers and OTP.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
        [HttpPost("{id}/push-fuelu2")]
        public async Task<IActionResult> PushOrderToFuelU2(int id)
        {
            // The connection is disposed when the method returns, so it is used only for the
            // lookup.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Fetch diesel order from Dieseltrans
            var order = await connection.QueryFirstOrDefaultAsync<DieselTrans>(
                "SELECT * FROM dieseltrans WHERE ODERNO = @Id",
                new { Id = id }
            );

            if (order == null)
            {
                return NotFound(new { success = false, message = $"Diesel order #{id} not found." });
            }

            // The returned Status decides the branch; Msg, OrderId and Otp feed the responses.
            var res = await _fuelU2Service.CreateOrderAsync(id, null);
            // Read once into a local so the background tasks capture a plain string.
            var dbName = _dbConnectionFactory.DatabaseName;
            
            if (!res.Status)
            {
                // Dispatch Telegram notification (TFN API Failed)
                if (_telegramBotService != null)
                {
                    // Fire-and-forget: the response does not wait, and the discarded task is never
                    // observed, so exceptions are caught here.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _telegramBotService.DispatchTfnFailureToControllersAsync(dbName, id, res.Msg);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[FuelU2 Manual Push Controller Error Telegram]: Order #{id}: {ex.Message}");
                        }
                    });
                }

                // A push failure still answers HTTP 200, so clients must check the success flag.
                return Ok(new { 
                    success = false, 
                    orderNo = id, 
                    message = res.Msg, 
                    error = "FuelU 2.0 push failed: " + res.Msg 
                });
            }

            // Dispatch email/Telegram notifications in background
            _ = Task.Run(async () =>
            {
                try
                {
                    await _dieselNotificationService.SendOrderNotificationAsync(
                        id, 
                        dbName, 
                        false
                    );
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FuelU2 Manual Push Notification Error]: Order #{id}: {ex.Message}");
                }

                // This is a separate try block, so a failed email notification does not stop the
                // Telegram dispatch.
                try
                {
                    if (_telegramBotService != null)
                    {
                        await _telegramBotService.DispatchFuelOrderAsync(dbName, id, null);
                        // This runs only if the previous dispatch did not throw.
                        await _telegramBotService.DispatchFuelOrderToControllersAsync(dbName, id);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FuelU2 Manual Push Success Telegram]: Order #{id}: {ex.Message}");
                }
            });

            // Fallback chain: with a null OrderId and a null CRE_INVNO, order 42 yields "42".
            var invNo = res.OrderId?.ToString() ?? order.CRE_INVNO ?? id.ToString();

            return Ok(new { 
                success = true, 
                orderNo = id,
                orderId = invNo,
                fueLu2OrderId = res.OrderId, 
                otp = res.Otp,
                otpCode = res.Otp,
                message = res.Msg 
            });
        }
    }
}
