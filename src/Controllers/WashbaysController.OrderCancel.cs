/*
 * Cancels a washbay order over HTTP POST. It loads the order row and refuses when the row is
 * missing, already cancelled or invoiced on either side. Otherwise it marks the row cancelled,
 * records the cancel event in the audit-trans table and archives the row to history. If the order
 * carries a TFN or external order number, it looks up API server settings and asks the TFN service
 * to delete the remote order, ignoring any failure there. Finally it writes an audit log entry and
 * returns the cancellation details, while any other exception becomes a 500 response.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// The request body is optional, and its reason is used only in the audit log, so a
        /// body-less POST still cancels.
        /// </summary>
        [HttpPost("cancel-order/{orderNo}")]
        public async Task<IActionResult> CancelWashbayOrder(int orderNo, [FromBody] CancelWashbayOrderRequest? request = null)
        {
            try
            {
                using IDbConnection db = _dbConnectionFactory.CreateConnection();
                // The username becomes CANCELBY in the update, the audit-trans sync and the audit
                // log alike.
                var (username, fullName) = GetCurrentUserInfo();

                // Validate order exists, is not cancelled, and check if invoiced
                var orderInfo = await db.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT ORDERNO, HORSEREGNO, FLEETNO, SUBCODE, AMOUNT, CINVOICED, CINVNO, SINVOICED, SINVNO, CANCELORDER, tfnorderno, externalorderno FROM washbaytrans WHERE ORDERNO = @OrderNo;", new { OrderNo = orderNo });

                if (orderInfo == null)
                    return NotFound(new { message = $"Washbay order #{orderNo} was not found." });

                // A null CANCELORDER counts as "N", and case and spaces are normalised, so " y" is
                // treated as already cancelled.
                string cancelStatus = (orderInfo.CANCELORDER?.ToString() ?? "N").ToUpper().Trim();
                if (cancelStatus == "Y")
                    return BadRequest(new { message = $"Order #{orderNo} is already cancelled." });

                // Check if already invoiced by customer or supplier
                string customerInvoiced = (orderInfo.CINVOICED?.ToString() ?? "N").ToUpper().Trim();
                string supplierInvoiced = (orderInfo.SINVOICED?.ToString() ?? "N").ToUpper().Trim();
                // Either flag at "Y" blocks cancellation, so an order invoiced only to the
                // supplier is refused too.
                if (customerInvoiced == "Y" || supplierInvoiced == "Y")
                    return BadRequest(new { message = $"Cannot cancel order #{orderNo} because an invoice has already been issued (Customer Invoiced: {customerInvoiced}, Supplier Invoiced: {supplierInvoiced}). Invoiced orders cannot be cancelled." });

                // 1. Update washbaytrans cancellation status
                var sql = @"
                    UPDATE washbaytrans 
                    SET 
                        CANCELORDER = 'Y',
                        CANCELBY = @CancelBy,
                        CANCELDATETIME = NOW()
                    WHERE ORDERNO = @OrderNo;";

                // The update, sync and archive run one after another on the same connection
                // without a transaction, so an exception in a later step reaches the outer catch
                // after earlier steps have already been applied.
                await db.ExecuteAsync(sql, new
                {
                    OrderNo = orderNo,
                    CancelBy = username
                });

                // 2. Sync washbayaudittrans cancel event [web action]
                await SyncWashbayAuditTransAsync(db, orderNo, username, null);

                // 3. Archive the cancelled order from washbaytrans to washbaytranshist [web action]
                await ArchiveWashbayOrderToHistAsync(db, null, orderNo);

                // TFN OrderNo Delete Sync
                string tfnOrderNoWb = Convert.ToString(orderInfo.tfnorderno ?? orderInfo.externalorderno ?? "").Trim();
                // tfnorderno is preferred over externalorderno, and when both are null the number
                // is empty and the remote delete is skipped, as it also is when no TFN service is
                // present.
                if (!string.IsNullOrWhiteSpace(tfnOrderNoWb) && _tfnService != null)
                {
                    // Any error in the settings lookup or the remote delete is swallowed, so the
                    // local cancellation still succeeds and is logged.
                    try
                    {
                        // Picks apino 1 or any row whose type or description contains TFN, taking
                        // the lowest apino, so if rows 1 and 3 both match, row 1 wins.
                        var apiSettings = await db.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT 
                                apiurl AS Url, 
                                apiuser AS Username, 
                                apipassword AS Password, 
                                COALESCE(apiaccount, '') AS AccountNumber
                            FROM apiservers 
                            WHERE apino = 1 
                               OR UPPER(TRIM(apitype)) LIKE '%TFN%' 
                               OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                            ORDER BY apino ASC 
                            LIMIT 1;");

                        if (apiSettings != null)
                        {
                            string tfnUser = (apiSettings?.Username?.ToString() ?? "").Trim();
                            string tfnPass = (apiSettings?.Password?.ToString() ?? "").Trim();
                            string tfnCompany = (apiSettings?.AccountNumber?.ToString() ?? "").Trim();
                            string tfnBaseUrl = (apiSettings?.Url?.ToString() ?? "").Trim().TrimEnd('/');

                            // The URL and account are required, but the user and password may be
                            // blank, and trailing slashes have already been removed from the URL.
                            if (!string.IsNullOrWhiteSpace(tfnBaseUrl) && !string.IsNullOrWhiteSpace(tfnCompany))
                            {
                                await _tfnService.DeleteOrderAsync(tfnBaseUrl, tfnUser, tfnPass, tfnCompany, tfnOrderNoWb);
                            }
                        }
                    }
                    catch
                    {
                        // background sync failure is handled completely silently
                    }
                }

                // The fetched row is logged as the before-state, and the text falls back to "User
                // cancelled" when no reason was sent.
                await _auditService.LogAsync("washbaytrans", orderNo.ToString(), "CANCEL_WASHBAY_ORDER", HttpContext, orderInfo,
                    new { CANCELORDER = "Y", CANCELBY = username, CANCELDATETIME = DateTime.Now, Reason = request?.Reason },
                    $"Cancelled washbay order #{orderNo} for Reg {orderInfo.HORSEREGNO} (Customer: {orderInfo.SUBCODE}). Reason: {request?.Reason ?? "User cancelled"}", username, fullName);

                // This DateTime.Now is the application clock, read separately from the database
                // NOW() and the audit entry, so the three timestamps can differ slightly.
                return Ok(new { OrderNo = orderNo, CANCELORDER = "Y", CANCELBY = username, CANCELDATETIME = DateTime.Now, message = $"Washbay order #{orderNo} has been cancelled successfully." });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller in the error field.
                return StatusCode(500, new { message = "Failed to cancel washbay order", error = ex.Message });
            }
        }
    }
}
