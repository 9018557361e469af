/*
 * Cancels a diesel order on the remote TFN system and reports the outcome as a success flag and a
 * message. It picks the remote order number, finds the order's depot and supplier code, then
 * builds the login, password, account number and environment from a chain of database tables. Each
 * later source is read only while a needed value is still blank. The assembled values go to the
 * TFN service's delete call, and every failure, including exceptions, comes back as a tuple rather
 * than being thrown.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
        /// <summary>
        /// Returns (true, message) when the order needs no remote cancel or the delete succeeds,
        /// and (false, message) otherwise, so callers can show the message either way.
        /// </summary>
        private async Task<(bool Success, string Message)> CancelDieselOrderOnTfnAsync(IDbConnection connection, DieselTrans order)
        {
            try
            {
                // tfnorderno wins when it is not blank. Otherwise CRE_INVNO is
                // used only when it starts with "ORD/" in any case: "ord/123" is kept and "INV/9"
                // becomes "".
                string tfnOrderNo = (!string.IsNullOrWhiteSpace(order.tfnorderno) ? order.tfnorderno : (order.CRE_INVNO != null && order.CRE_INVNO.StartsWith("ORD/", StringComparison.OrdinalIgnoreCase) ? order.CRE_INVNO : "")).Trim();
                // An order with no remote number counts as linked only when tfnpushed is "Y" in
                // any case. For example, tfnorderno blank, CRE_INVNO "INV/9" and tfnpushed "N"
                // return success here without any remote call.
                if (string.IsNullOrWhiteSpace(tfnOrderNo) && !string.Equals(order.tfnpushed, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return (true, "Order is not linked to TFN.");
                }

                // The depot row is read as a dynamic object so that the supplier column can be
                // probed under several names below.
                dynamic? depot = await connection.QueryFirstOrDefaultAsync<object>(
                    "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode",
                    new { DepotCode = order.DEPOTCODE });

                if (depot == null)
                {
                    try
                    {
                        // The second depot table is tried only when the first finds no row, and an
                        // error from this query is swallowed, which leaves depot null.
                        depot = await connection.QueryFirstOrDefaultAsync<object>(
                            "SELECT * FROM dieseldepot WHERE DEPOTCODE = @DepotCode",
                            new { DepotCode = order.DEPOTCODE });
                    }
                    catch { }
                }

                string tfnUser = "";
                string tfnPass = "";
                string tfnCustNo = "";
                // "LIVE" stays the environment only if none of the credential rows below supplies
                // a non-blank url.
                string tfnEnv = "LIVE";

                // Takes the first non-null of three column spellings; with no depot row the code
                // is "" and the supplier-specific lookup is skipped.
                string tfnSupplier = Convert.ToString(depot?.tfnsuppliercode ?? depot?.tfnsupplier ?? depot?.TFNSUPPLIER ?? "").Trim();

                if (!string.IsNullOrWhiteSpace(tfnSupplier))
                {
                    var creds = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(crnumber) = @Code
                        LIMIT 1",
                        new { Code = tfnSupplier });

                    if (creds != null)
                    {
                        // These assignments fill only blank fields, so earlier values win. The
                        // url, by contrast, replaces tfnEnv whenever it is non-blank.
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(creds.username?.ToString())) tfnUser = creds.username.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(creds.password?.ToString())) tfnPass = creds.password.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(creds.accountno?.ToString())) tfnCustNo = creds.accountno.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(creds.url?.ToString())) tfnEnv = creds.url.ToString().Trim();
                    }
                }

                // Falls back to the first supplier access row of the same apitype with a non-empty
                // username, not tied to this order's supplier.
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    var anySupplierCreds = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(COALESCE(username, '')) != ''
                        LIMIT 1");

                    if (anySupplierCreds != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(anySupplierCreds.username?.ToString())) tfnUser = anySupplierCreds.username.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(anySupplierCreds.password?.ToString())) tfnPass = anySupplierCreds.password.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(anySupplierCreds.accountno?.ToString())) tfnCustNo = anySupplierCreds.accountno.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(anySupplierCreds.url?.ToString())) tfnEnv = anySupplierCreds.url.ToString().Trim();
                    }
                }

                // Last credential source: the ORDER BY puts apino 1 first, otherwise the lowest
                // apino whose description contains TFN.
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    var tfnApiServer = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT apiurl, apiuser, apipassword, apiaccount 
                        FROM apiservers 
                        WHERE apino = 1 
                           OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                        ORDER BY (apino = 1) DESC, apino ASC 
                        LIMIT 1");

                    if (tfnApiServer != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(tfnApiServer.apiuser?.ToString())) tfnUser = tfnApiServer.apiuser.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(tfnApiServer.apipassword?.ToString())) tfnPass = tfnApiServer.apipassword.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(tfnApiServer.apiaccount?.ToString())) tfnCustNo = tfnApiServer.apiaccount.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(tfnApiServer.apiurl?.ToString())) tfnEnv = tfnApiServer.apiurl.ToString().Trim();
                    }
                }

                // The account number is resolved separately, because the credential sources may
                // supply a login but leave the account blank.
                if (string.IsNullOrWhiteSpace(tfnCustNo))
                {
                    string subCode = (order.SUBCODE ?? "").ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(subCode))
                    {
                        // The subcontractor-specific child row is tried before any child row of
                        // server 1, and only when the order has a SUBCODE.
                        var child = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND TRIM(subcontractorno) = @SubCode 
                              AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1", new { SubCode = subCode });

                        if (child != null && !string.IsNullOrWhiteSpace(child.apiaccountno?.ToString()))
                        {
                            tfnCustNo = child.apiaccountno.ToString().Trim();
                        }
                    }

                    if (string.IsNullOrWhiteSpace(tfnCustNo))
                    {
                        var anyChild = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1");
                        if (anyChild != null && !string.IsNullOrWhiteSpace(anyChild.apiaccountno?.ToString()))
                        {
                            tfnCustNo = anyChild.apiaccountno.ToString().Trim();
                        }
                    }

                    if (string.IsNullOrWhiteSpace(tfnCustNo))
                    {
                        // Final fallback, so tfnCustNo is never blank after this block.
                        tfnCustNo = "84";
                    }
                }

                // Only the login and password are mandatory. The message names the supplier code,
                // which may be empty when no depot was found.
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    return (false, "TFN API credentials (Username/Password) are not configured in Supplier API Access (for supplier '" + tfnSupplier + "') or in API Servers.");
                }

                if (string.IsNullOrWhiteSpace(tfnCustNo))
                {
                    tfnCustNo = "TFN";
                }

                // Reached when no order number was found but tfnpushed is "Y". For example, ODERNO
                // 5012 gives the remote order number "5012".
                if (string.IsNullOrWhiteSpace(tfnOrderNo))
                {
                    tfnOrderNo = order.ODERNO.ToString();
                }

                // tfnEnv is passed as the first argument. It holds either "LIVE" or the last
                // non-blank url read above.
                var result = await _tfnService.DeleteOrderAsync(tfnEnv, tfnUser, tfnPass, tfnCustNo, tfnOrderNo);
                if (result.Success)
                {
                    return (true, $"TFN Order #{tfnOrderNo} cancelled successfully on TFN.");
                }
                else
                {
                    // A rejected delete is reported as a failure, with the service's own message
                    // after the prefix.
                    return (false, "TFN cancellation warning: " + result.Message);
                }
            }
            catch (Exception ex)
            {
                // Any query or service exception ends here, so callers always receive a tuple and
                // never an exception from this method.
                return (false, "Exception during TFN cancellation: " + ex.Message);
            }
        }
    }
}
