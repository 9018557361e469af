/*
 * Handles a POST that sends one diesel order to the external TFN ordering service and records the
 * outcome on the order row. A static per-order semaphore, shared by every request, serialises
 * pushes for the same order number. Under that lock the order is read together with its depot's
 * TFN settings, and a stored external number short-circuits the call. Otherwise credentials are
 * resolved from the supplier and sub code, a single-entry order is built and passed to
 * _tfnService.CreateOrderAsync. The result is then written back to dieseltrans as either the
 * external numbers or an error message.
 */
using System.Collections.Concurrent;
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// One single-slot semaphore per order number, shared across requests and controller
        /// instances. Keys are trimmed by the caller and compared case-insensitively, so "ab1" and
        /// " AB1" wait on the same semaphore.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _tfnPushLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lets a using declaration release the semaphore on every exit from PushOrder, including
        /// the early returns and any exception thrown after the wait.
        /// </summary>
        private sealed class TfnPushLockReleaser : IDisposable
        {
            private readonly SemaphoreSlim _semaphore;
            public TfnPushLockReleaser(SemaphoreSlim semaphore) => _semaphore = semaphore;
            public void Dispose() => _semaphore.Release();
        }

        [HttpPost("push/{orderNo}")]
        public async Task<IActionResult> PushOrder(string orderNo)
        {
            // Rejected before the lock, so a blank key never enters the lock dictionary.
            if (string.IsNullOrWhiteSpace(orderNo))
                return BadRequest(new { error = "Order number is required." });

            // If two threads race, GetOrAdd may build two semaphores, but only one is stored and
            // returned to both callers.
            var pushLock = _tfnPushLocks.GetOrAdd(orderNo.Trim(), _ => new SemaphoreSlim(1, 1));
            // There is no timeout or cancellation here. A second push for the same order waits
            // until the first finishes, then finds the number the first one stored.
            await pushLock.WaitAsync();
            // Created only after the wait succeeds, so Release is never called without a matching
            // acquire.
            using var pushLockReleaser = new TfnPushLockReleaser(pushLock);

            using var connection = _dbConnectionFactory.CreateConnection();

            // Because of the INNER JOIN, an order whose DEPOTCODE has no diesel_depots row gets
            // the same not-found response as a missing order.
            var sql = @"
                SELECT 
                    t.ODERNO AS OrderNo,
                    t.ORDERDATE AS OrderDate,
                    t.DEPOTCODE AS DepotCode,
                    t.SUBCODE AS SubCode,
                    t.HORSEREGNO AS RegNo,
                    t.ORDERLITER AS Litres,
                    t.DEPOTPRICE AS Price,
                    t.TOTAL AS TotalAmount,
                    t.CRE_INVNO AS CreInvNo,
                    t.tfnorderno AS TfnOrderNo,
                    t.tfnvirtualcardnumber AS VirtualCardNo,
                    d.tfnonlinelink AS TfnOnlineLink,
                    d.tfnsuppliercode AS TfnSupplierCode,
                    d.tfndepotcode AS TfnDepotCode,
                    d.tfnproduct AS TfnProduct
                FROM dieseltrans t
                INNER JOIN diesel_depots d ON t.DEPOTCODE = d.DEPOTCODE
                WHERE t.ODERNO = @OrderNo";

            var record = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { OrderNo = orderNo });
            if (record == null)
                return NotFound(new { error = $"Order #{orderNo} not found." });

            // A null column becomes "", so the checks below treat null, empty and whitespace
            // alike.
            string existingCreInvNo = record.CreInvNo?.ToString()?.Trim() ?? "";
            string existingTfnOrderNo = record.TfnOrderNo?.ToString()?.Trim() ?? "";

            // Either a stored CRE_INVNO or a stored tfnorderno counts as already sent, so a
            // repeated push returns the stored number instead of creating a second external order.
            // The check and the later update are separate statements, so calls for the same order
            // are serialised by the per-order lock taken above.
            if (!string.IsNullOrWhiteSpace(existingCreInvNo) || !string.IsNullOrWhiteSpace(existingTfnOrderNo))
            {
                // tfnorderno wins over CRE_INVNO. For example, with tfnorderno empty and CRE_INVNO
                // "12345", the reply carries "12345".
                var returnTfnOrderNo = !string.IsNullOrWhiteSpace(existingTfnOrderNo)
                    ? existingTfnOrderNo
                    : existingCreInvNo;

                // The same number goes under both tfnOrderNo and orderNumber, matching the shape
                // of the success reply further down.
                return Ok(new
                {
                    success = true,
                    orderNo = orderNo,
                    tfnOrderNo = returnTfnOrderNo,
                    orderNumber = returnTfnOrderNo,
                    virtualCardNumber = (object)(record.VirtualCardNo?.ToString() ?? ""),
                    message = $"Order #{orderNo} already has TFN Order #: {returnTfnOrderNo}. Not sending to TFN again."
                });
            }

            // Resolve TFN API credentials from the DEPOT's assigned supplier row.
            string? supplierCode = record != null ? Convert.ToString(record.TfnSupplierCode) : null;
            string? subCode = record != null ? Convert.ToString(record.SubCode) : null;

            var apiServer = await ResolveTfnApiCredentialsAsync(connection, supplierCode, subCode);
            var tfnUsername = apiServer.Username;
            var tfnPassword = apiServer.Password;
            var customerNumber = apiServer.CustomerNumber;
            // An empty or missing environment falls back to "LIVE".
            var transferPointApiEnvironment = string.IsNullOrWhiteSpace(apiServer.Environment) ? "LIVE" : apiServer.Environment;
            // With no depot mapping the supplier number sent is 0.
            int tfnDepotCode = record.TfnDepotCode != null ? Convert.ToInt32(record.TfnDepotCode) : 0;

            // Only a null product becomes "01" here. An empty or whitespace value is replaced with
            // "01" when the entry is built.
            string tfnProduct = record.TfnProduct?.ToString() ?? "01";

            // Only the username and password are checked. The customer number is passed on as
            // resolved.
            if (string.IsNullOrWhiteSpace(tfnUsername) || string.IsNullOrWhiteSpace(tfnPassword))
            {
                return BadRequest(new
                {
                    error =
                        $"TFN API credentials are not configured in Supplier API Access (for supplier '{record.TfnSupplierCode}') or in API Servers.",
                });
            }

            // Orders without a date use today's date as the start of the validity window.
            DateTime orderDate = record.OrderDate != null ? Convert.ToDateTime(record.OrderDate) : DateTime.Today;

            var tfnOrder = new TfnOrderSerializable
            {
                CustomerNumber = customerNumber,
                CustomerReference = orderNo,
                Entries = new List<TfnOrderEntrySerializable>
                {
                    new TfnOrderEntrySerializable
                    {
                        // The order always carries exactly one entry at position 0. Spaces are
                        // stripped from the registration, so "AB 12 CD" becomes "AB12CD". Null
                        // litres become 0. The entry stays valid from the order date until three
                        // days later.
                        Position = 0,
                        SupplierNumber = tfnDepotCode,
                        ProductCode = string.IsNullOrWhiteSpace(tfnProduct) ? "01" : tfnProduct,
                        VehicleRegistration = (record.RegNo?.ToString() ?? "").Replace(" ", ""),
                        MaxAllocation = Convert.ToDouble(record.Litres ?? 0),
                        ValidDateStart = orderDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        ValidDateEnd = orderDate.AddDays(3).ToString("yyyy-MM-ddTHH:mm:ssZ")
                    }
                }
            };

            // The customer number is passed both separately and inside the order body.
            var pushResult = await _tfnService.CreateOrderAsync(
                transferPointApiEnvironment,
                tfnUsername,
                tfnPassword,
                customerNumber,
                tfnOrder);

            if (pushResult.Success)
            {
                // On success the returned number is written to both tfnorderno and CRE_INVNO,
                // which is what the already-sent check at the top reads on the next push. Any
                // earlier error message is cleared.
                var updateSql = @"
                    UPDATE dieseltrans 
                    SET tfnorderno = @TfnOrderNo,
                        CRE_INVNO = @CreInvNo,
                        tfnvirtualcardnumber = @VirtualCardNo,
                        tfnpushed = 'Y',
                        tfnerrormsg = NULL
                    WHERE ODERNO = @OrderNo";

                await connection.ExecuteAsync(updateSql, new
                {
                    TfnOrderNo = pushResult.OrderNumber,
                    CreInvNo = pushResult.OrderNumber,
                    VirtualCardNo = pushResult.VirtualCardNumber,
                    OrderNo = orderNo
                });

                return Ok(new
                {
                    success = true,
                    orderNo = orderNo,
                    tfnOrderNo = pushResult.OrderNumber,
                    orderNumber = pushResult.OrderNumber,
                    virtualCardNumber = pushResult.VirtualCardNumber,
                    validationResult = pushResult.ValidationResult,
                    message = pushResult.Message
                });
            }
            else
            {
                // On failure the stored numbers are left alone, so the order still counts as
                // unsent and a later push calls the service again.
                var errorSql = @"
                UPDATE dieseltrans 
                SET tfnpushed = 'N',
                    tfnerrormsg = @ErrorMsg
                WHERE ODERNO = @OrderNo";

                await connection.ExecuteAsync(errorSql, new
                {
                    ErrorMsg = pushResult.Message,
                    OrderNo = orderNo
                });

                // Failures come back as 400 with the service's validation result and raw response
                // for diagnosis.
                return BadRequest(new
                {
                    success = false,
                    orderNo = orderNo,
                    validationResult = pushResult.ValidationResult,
                    error = pushResult.Message,
                    details = pushResult.RawResponse
                });
            }
        }
    }
}
