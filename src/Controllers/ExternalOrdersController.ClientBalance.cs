/*
 * Serves an HTTP GET balance endpoint for external API callers. It authenticates the request,
 * works out which account code may be queried, and reads credit figures through Dapper. A scoped
 * key can read only its own subCode, while an unscoped or INTERCOMPANY key picks the account from
 * the query string or the X-Sub-Code header. The code is looked up first in subgeneralinfo, joined
 * to a linked clients row for fallback figures, and then in clients by DEB_CODE. Open uninvoiced
 * dieseltrans orders are totalled once and feed both branches, and a code found in neither table
 * gives 404.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ExternalOrdersController : ControllerBase
    {
        /// <summary>
        /// subCode defaults to null, so an absent parameter and a blank one are handled the same
        /// way below.
        /// </summary>
        [HttpGet("balance")]
        public async Task<IActionResult> GetExternalClientBalance([FromQuery] string subCode = null)
        {
            // Authentication runs before any database work. On failure the auth result's message
            // goes into a 401 body, with a generic message when it is null.
            var auth = await AuthenticateExternalRequestAsync(string.Empty);
            if (!auth.success)
                return Unauthorized(new { success = false, message = auth.errorMessage ?? "Unauthorized external API request" });

            // A null credential and a null SubCode both become an empty string, which the next
            // line treats as an unscoped key.
            var keySubCode = auth.credential?.SubCode?.Trim() ?? string.Empty;
            var isIntercompanyToken = string.IsNullOrWhiteSpace(keySubCode)
                                     || string.Equals(keySubCode, "INTERCOMPANY", StringComparison.OrdinalIgnoreCase);

            if (!isIntercompanyToken)
            {
                // A scoped key may still pass subCode, but only if it matches the key's code,
                // ignoring case and surrounding spaces. For example, key ab12 with ?subCode=AB12
                // passes, while ?subCode=CD34 gets 403. A blank subCode passes this check.
                if (!string.IsNullOrWhiteSpace(subCode) &&
                    !string.Equals(subCode.Trim(), keySubCode, StringComparison.OrdinalIgnoreCase))
                {
                    return StatusCode(403, new
                    {
                        success = false,
                        message = "This API key is scoped to its own account and cannot query another client's balance."
                    });
                }
            }

            // For unscoped keys the order is the query subCode, then the first X-Sub-Code header
            // value, then empty. Scoped keys ignore both and always use their own trimmed code, so
            // the header cannot widen what they reach.
            var effectiveSubCode = isIntercompanyToken
                ? (!string.IsNullOrWhiteSpace(subCode)
                    ? subCode.Trim()
                    : Request.Headers["X-Sub-Code"].FirstOrDefault()?.Trim() ?? string.Empty)
                : keySubCode;

            // Only unscoped keys can reach this point, because a scoped key's code is non-blank by
            // the test that set isIntercompanyToken.
            if (string.IsNullOrWhiteSpace(effectiveSubCode))
            {
                return BadRequest(new
                {
                    success = false,
                    message = "Account subCode is required (pass ?subCode= or X-Sub-Code header for unscoped intercompany tokens)."
                });
            }
            

            // One connection serves the usage update and all three lookups, and it is disposed
            // when the method returns on any path.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Stamping usage is best effort: any exception from the update is caught and
            // discarded, so a failed write does not stop the balance reply.
            if (!string.IsNullOrWhiteSpace(auth.credential?.ApiKey))
            {
                try
                {
                    await connection.ExecuteAsync(
                        "UPDATE external_api_credentials SET last_used_at = @Now WHERE api_key = @ApiKey",
                        new { Now = DateTime.UtcNow, ApiKey = auth.credential.ApiKey });
                }
                catch { }
            }

            // ---- Retrieve account details from subgeneralinfo (primary source) ----
            // Falls back to the 'clients' table if CRNUMBER is not found in subgeneralinfo
            var subRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    TRIM(s.CRNUMBER) AS AccountCode,
                    TRIM(COALESCE(s.CRNAME, '')) AS AccountName,
                    COALESCE(s.CREDITLIMIT, 0) AS CreditLimit,
                    COALESCE(s.UPFRONTCL, 0) AS UpfrontCreditLimit,
                    COALESCE(s.CURRENTBALANCE, 0) AS CurrentBalance,
                    COALESCE(s.ORDERBALANCE, 0) AS OrderBalance,
                    COALESCE(s.SUSPENDED, 'N') AS Suspended,
                    COALESCE(s.DIESELALLOW, 'N') AS DieselAllow,
                    COALESCE(c.CREDITLIMIT, 0) AS LinkedClientCreditLimit,
                    COALESCE(c.INVOICEBALANCE, 0) AS LinkedClientInvoiceBalance,
                    COALESCE(c.ORDERBALANCE, 0) AS LinkedClientOrderBalance
                FROM subgeneralinfo s
                LEFT JOIN clients c
                    ON s.DIESELLINKACCOUNT IS NOT NULL
                   AND TRIM(s.DIESELLINKACCOUNT) != ''
                   AND TRIM(c.DEB_CODE) = TRIM(s.DIESELLINKACCOUNT)
                WHERE TRIM(s.CRNUMBER) = @SubCode
                LIMIT 1
            ", new { SubCode = effectiveSubCode });

            // ---- Order-level aggregates: uninvoiced open orders for this account ----
            var uninvoicedRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    COUNT(*) AS OpenOrdersCount,
                    COALESCE(SUM(COALESCE(NULLIF(dt.INVOICEAMOUNT, 0), dt.ORDERAMOUNT, 0)), 0) AS OpenOrdersAmount
                FROM dieseltrans dt
                WHERE TRIM(dt.SUBCODE) = @SubCode
                  AND COALESCE(dt.CANCELORDER, 'N') != 'Y'
                  AND COALESCE(dt.INVOICED, 'N') != 'Y'
            ", new { SubCode = effectiveSubCode });

            // With no matching orders the aggregate still returns one row, with count 0 and,
            // through COALESCE, amount 0.
            int uninvoicedCount = uninvoicedRow != null ? Convert.ToInt32(uninvoicedRow.OpenOrdersCount ?? 0) : 0;
            // For each order the SQL takes INVOICEAMOUNT unless it is 0 or null, else ORDERAMOUNT,
            // else 0. For example, orders (0, 120.50) and (80, 100) sum to 120.50 + 80 = 200.50.
            // The total is rounded to two places here and reused by both branches.
            decimal uninvoicedAmount = uninvoicedRow != null ? Convert.ToDecimal(Math.Round(Convert.ToDecimal(uninvoicedRow.OpenOrdersAmount ?? 0), 2)) : 0m;

            if (subRow != null)
            {
                // Credit limit: prefer UPFRONTCL, then subgeneralinfo.CREDITLIMIT,
                // then the linked client's CREDITLIMIT.
                decimal creditLimit = Convert.ToDecimal(subRow.CreditLimit ?? decimal.Zero);
                decimal upfrontCreditLimit = Convert.ToDecimal(subRow.UpfrontCreditLimit ?? decimal.Zero);
                decimal fallbackCreditLimit = Convert.ToDecimal(subRow.LinkedClientCreditLimit ?? decimal.Zero);
                // Zero counts as unset at each step. For example, UPFRONTCL 0, CREDITLIMIT 5000
                // and linked 8000 give 5000, and a zero at every level leaves a limit of 0.
                creditLimit = upfrontCreditLimit != decimal.Zero ? upfrontCreditLimit : (creditLimit != decimal.Zero ? creditLimit : fallbackCreditLimit);

                // Current balance: prefer subgeneralinfo.CURRENTBALANCE; fall back to linked client INVOICEBALANCE when sub balance is 0
                decimal subInvoiceBalance = Convert.ToDecimal(subRow.CurrentBalance ?? decimal.Zero);
                decimal linkedInvoiceBalance = Convert.ToDecimal(subRow.LinkedClientInvoiceBalance ?? decimal.Zero);
                // Only exactly 0 triggers the fallback, so a negative sub balance such as -200 is
                // kept as it is.
                decimal currentBalance = subInvoiceBalance != decimal.Zero ? subInvoiceBalance : linkedInvoiceBalance;

                // Order balance: prefer subgeneralinfo.ORDERBALANCE; fall back to linked client ORDERBALANCE
                decimal subOrderBalance = Convert.ToDecimal(subRow.OrderBalance ?? decimal.Zero);
                decimal linkedOrderBalance = Convert.ToDecimal(subRow.LinkedClientOrderBalance ?? decimal.Zero);
                decimal compOrderBalance = subOrderBalance != decimal.Zero ? subOrderBalance : linkedOrderBalance;
                // If no aggregated order balance, fall back to sum of uninvoiced open orders
                decimal orderBalance = compOrderBalance != decimal.Zero ? compOrderBalance : uninvoicedAmount;

                // Example: a limit of 10000, a current balance of 3500.456 and an order balance of
                // 1200 give 5299.544, rounded to 5299.54. The inputs are subtracted unrounded and
                // rounded once, and the result goes negative when usage exceeds the limit.
                decimal availableBalance = Math.Round(creditLimit - currentBalance - orderBalance, 2);

                bool accountSuspended = string.Equals(Convert.ToString(subRow.Suspended ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                // Account code 999999 always reports diesel allowed, whatever its DIESELALLOW
                // flag. Any other code needs the flag to be Y, case-insensitive after trimming.
                bool dieselAllowed = string.Equals(effectiveSubCode, "999999", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Convert.ToString(subRow.DieselAllow ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);

                var response = new ExternalClientBalanceResponseDto
                {
                    Success = true,
                    AccountCode = Convert.ToString(subRow.AccountCode ?? effectiveSubCode),
                    AccountName = Convert.ToString(subRow.AccountName ?? string.Empty),
                    Currency = "ZAR",
                    CreditLimit = Math.Round(creditLimit, 2),
                    CurrentBalance = Math.Round(currentBalance, 2),
                    OrderBalance = Math.Round(orderBalance, 2),
                    AvailableBalance = availableBalance,
                    UninvoicedOrdersCount = uninvoicedCount,
                    UninvoicedOrdersAmount = uninvoicedAmount,
                    AccountStatus = accountSuspended ? "Suspended" : "Active",
                    DieselAllowed = dieselAllowed,
                    Timestamp = DateTime.UtcNow,
                };

                // Returning here means the clients lookup below runs only when subgeneralinfo has
                // no row for the code.
                return Ok(response);
            }

            // ---- Fallback: lookup by DEB_CODE in clients table (user types DEB reference) ----
            var clientRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    TRIM(c.DEB_CODE) AS AccountCode,
                    TRIM(COALESCE(c.DEB_NAME, '')) AS AccountName,
                    COALESCE(c.CREDITLIMIT, 0) AS CreditLimit,
                    COALESCE(c.INVOICEBALANCE, 0) AS CurrentBalance,
                    COALESCE(c.ORDERBALANCE, 0) AS OrderBalance,
                    COALESCE(c.SUSPENDED, 'N') AS Suspended
                FROM clients c
                WHERE TRIM(c.DEB_CODE) = @SubCode
                LIMIT 1
            ", new { SubCode = effectiveSubCode });

            if (clientRow != null)
            {
                // This branch has no upfront or linked-account fallbacks. The limit and current
                // balance come straight from the clients row and, unlike the branch above, are
                // rounded before the subtraction.
                decimal clientCreditLimit = Math.Round(Convert.ToDecimal(clientRow.CreditLimit ?? decimal.Zero), 2);
                decimal clientCurrentBalance = Math.Round(Convert.ToDecimal(clientRow.CurrentBalance ?? decimal.Zero), 2);
                decimal clientOrderBalance = Convert.ToDecimal(clientRow.OrderBalance ?? decimal.Zero);
                // Only the order balance falls back, to the same uninvoiced total. For example,
                // ORDERBALANCE 0 with open orders of 200.50 gives 200.50.
                clientOrderBalance = Math.Round(clientOrderBalance != decimal.Zero ? clientOrderBalance : uninvoicedAmount, 2);
                decimal clientAvailableBalance = Math.Round(clientCreditLimit - clientCurrentBalance - clientOrderBalance, 2);

                // No diesel flag is read in this branch, and DieselAllowed is set to the inverse
                // of suspension.
                bool clientAccountSuspended = string.Equals(Convert.ToString(clientRow.Suspended ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);

                var response = new ExternalClientBalanceResponseDto
                {
                    Success = true,
                    AccountCode = Convert.ToString(clientRow.AccountCode ?? effectiveSubCode),
                    AccountName = Convert.ToString(clientRow.AccountName ?? string.Empty),
                    Currency = "ZAR",
                    CreditLimit = clientCreditLimit,
                    CurrentBalance = clientCurrentBalance,
                    OrderBalance = clientOrderBalance,
                    AvailableBalance = clientAvailableBalance,
                    UninvoicedOrdersCount = uninvoicedCount,
                    UninvoicedOrdersAmount = uninvoicedAmount,
                    AccountStatus = clientAccountSuspended ? "Suspended" : "Active",
                    DieselAllowed = !clientAccountSuspended,
                    Timestamp = DateTime.UtcNow,
                };

                return Ok(response);
            }

            // The 404 echoes the resolved code, which for a scoped key is the key's own code.
            return NotFound(new
            {
                success = false,
                message = $"Client account '{effectiveSubCode}' not found."
            });
        }

    }
}
