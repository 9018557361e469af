/*
 * Serves a TFN sub-account balance request in stages that share one database connection. It
 * identifies the caller, checks the workemail permission flag for the requested module, and maps
 * the depot to a supplier code. Query values are then merged with stored credentials from
 * ResolveTfnApiCredentialsAsync, and the balance is fetched through _tfnService. The access check
 * and depot lookup must run before credential resolution, because a 403 stops the request early
 * and the supplier code feeds the stored-credential lookup.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Both routes reach the same action, and every parameter is optional; apiVersion is passed
        /// to the service as given and defaults to "3".
        /// </summary>
        [HttpGet("subaccount-balance")]
        [HttpGet("balance")]
        public async Task<IActionResult> GetSubAccountBalance(
            [FromQuery] string? subCode = null,
            [FromQuery] string? depotCode = null,
            [FromQuery] string? module = null,
            [FromQuery] string? customerNumber = null,
            [FromQuery] string? environment = null,
            [FromQuery] string? username = null,
            [FromQuery] string? password = null,
            [FromQuery] string? apiVersion = "3")
        {
            // The connection is disposed when the action returns and is reused by the access
            // query, the depot query and credential resolution.
            using var conn = _dbConnectionFactory.CreateConnection();

            // ================================================================
            // Access control: Check workemail.access_tfn_balance_diesel / access_tfn_balance_washbay
            // ================================================================
            string? userCode = User?.FindFirst("slncode")?.Value ?? User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? User?.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value;
            // The X-User-Code header is read only when no identity claim gave a code and the user
            // is not authenticated, so an authenticated user's claims are never replaced by the
            // header.
            if (string.IsNullOrWhiteSpace(userCode) && User?.Identity?.IsAuthenticated != true)
            {
                userCode = Request.Headers["X-User-Code"].FirstOrDefault();
            }
            // The permission check is skipped entirely when there is no user code or no module.
            if (!string.IsNullOrWhiteSpace(userCode) && !string.IsNullOrWhiteSpace(module))
            {
                try
                {
                    // A NULL flag becomes 1, so only an explicit 0 denies access; a user matches
                    // by SLNCODE or by work email, compared trimmed and case-insensitively.
                    var access = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT 
                            COALESCE(access_tfn_balance_diesel, 1) AS AccessTfnBalanceDiesel,
                            COALESCE(access_tfn_balance_washbay, 1) AS AccessTfnBalanceWashbay
                        FROM workemail
                        WHERE UPPER(TRIM(SLNCODE)) = UPPER(TRIM(@UserCode))
                           OR UPPER(TRIM(WORKEMAIL)) = UPPER(TRIM(@UserCode))
                        LIMIT 1;", new { UserCode = userCode.Trim() });

                    // No matching workemail row means no restriction is applied.
                    if (access != null)
                    {
                        // Module "truckstop" shares the washbay flag, and any other module value
                        // is never denied here, for example "Diesel " with a flag of 0 is denied
                        // while "other" passes.
                        if ((module.Trim().ToLowerInvariant() == "diesel" && Convert.ToInt32(access.AccessTfnBalanceDiesel) == 0) ||
                            ((module.Trim().ToLowerInvariant() == "washbay" || module.Trim().ToLowerInvariant() == "truckstop") && Convert.ToInt32(access.AccessTfnBalanceWashbay) == 0))
                        {
                            return StatusCode(403, new { success = false, isNoAccess = true, message = $"You do not have permission to view TFN Available Balance on {(module.Trim().ToLowerInvariant() == "diesel" ? "Diesel" : "Washbay / TruckStop")} Orders." });
                        }
                    }
                }
                catch { } // Fail open on query exceptions to prevent workflow disruption
            }

            // ================================================================
            // Resolve Supplier Code from Depot if provided
            // ================================================================
            string? supplierCode = null;
            if (!string.IsNullOrWhiteSpace(depotCode))
            {
                try
                {
                    // Washbay and truckstop depots are looked up in washbay_depots, and every
                    // other module, including a null one, uses diesel_depots; when no depot row is
                    // found, supplierCode stays null.
                    if (string.Equals(module?.Trim(), "washbay", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(module?.Trim(), "truckstop", StringComparison.OrdinalIgnoreCase))
                    {
                        var wbDepot = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT tfn_supplier FROM washbay_depots WHERE DEPOTCODE = @DepotCode LIMIT 1",
                            new { DepotCode = depotCode.Trim() });
                        supplierCode = wbDepot?.tfn_supplier?.ToString()?.Trim();
                    }
                    else
                    {
                        var dsDepot = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT tfnsuppliercode FROM diesel_depots WHERE DEPOTCODE = @DepotCode LIMIT 1",
                            new { DepotCode = depotCode.Trim() });
                        supplierCode = dsDepot?.tfnsuppliercode?.ToString()?.Trim();
                    }
                }
                catch { } // Fail silently if the depot query fails
            }

            // A blank subCode or "0" becomes "999999", while " 12 " becomes "12"; this value is
            // used for credential lookup and echoed in responses.
            string effectiveSubCode = !string.IsNullOrWhiteSpace(subCode) && subCode.Trim() != "0"
                ? subCode.Trim()
                : "999999";

            // ================================================================
            // Resolve the TFN API credentials
            // Priority: API query params > stored credentials
            // ================================================================
            var dbCreds = await ResolveTfnApiCredentialsAsync(conn, supplierCode, effectiveSubCode);

            // An environment given in the query wins over the stored one, and "LIVE" is used when
            // neither is set.
            string effectiveEnv = !string.IsNullOrWhiteSpace(environment) ? environment.Trim() : dbCreds.Environment;
            if (string.IsNullOrWhiteSpace(effectiveEnv)) effectiveEnv = "LIVE";

            // When IsTrustedTfnHost returns false, stored username and password are not used, so
            // they must then come from the query.
            bool isTrustedTfnHost = IsTrustedTfnHost(effectiveEnv, dbCreds.Environment);
            string resolvedUsername = !string.IsNullOrWhiteSpace(username) ? username.Trim() : (isTrustedTfnHost ? dbCreds.Username : string.Empty);
            // A password of eight asterisks is ignored like a blank one and the stored password is
            // used instead.
            string resolvedPassword = !string.IsNullOrWhiteSpace(password) && password != "********" ? password.Trim() : (isTrustedTfnHost ? dbCreds.Password : string.Empty);
            string resolvedCust = !string.IsNullOrWhiteSpace(customerNumber) ? customerNumber.Trim() : dbCreds.CustomerNumber;

            // All three values must be non-blank before the service call; the customer number
            // always falls back to the stored one.
            if (string.IsNullOrWhiteSpace(resolvedUsername) ||
                string.IsNullOrWhiteSpace(resolvedPassword) ||
                string.IsNullOrWhiteSpace(resolvedCust))
            {
                return BadRequest(new { success = false, message = "TFN API credentials (apiuser, apipassword) in apiservers or account number (apiaccountno) in apiserverschild are not configured." });
            }

            var result = await _tfnService.GetSubAccountBalanceAsync(
                effectiveEnv,
                resolvedUsername,
                resolvedPassword,
                resolvedCust,
                apiVersion);

            if (!result.Success)
            {
                // Service status codes of 400 or above pass through, while any lower code, such as
                // 0 or 200, becomes 502.
                return StatusCode(result.StatusCode >= 400 ? result.StatusCode : 502, new
                {
                    success    = false,
                    customerNo = resolvedCust,
                    subCode    = effectiveSubCode,
                    message    = result.Message
                });
            }

            // retrievedAt is the server's local time at response, not a value from the TFN result.
            return Ok(new
            {
                success              = true,
                customerNumber       = result.CustomerNumber,
                subCode              = effectiveSubCode,
                accountBalance       = result.AccountBalance,
                availableBalance     = result.AccountAvailableBalance,
                message              = result.Message,
                retrievedAt          = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
        }
    }
}
