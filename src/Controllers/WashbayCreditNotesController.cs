/*
 * Serves read-only lookup data over MySQL through Dapper: account lists, a list of selectable
 * financial periods, active GL codes, and totals of posted washbay notes for one account. Each
 * action opens its own connection from the injected factory, runs one query (periods also do some
 * month arithmetic), and returns the rows as JSON. Any exception is caught and turned into a 500
 * response that carries the exception message. No action here depends on another's result, so they
 * can be called in any order.
 */
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/washbay-credit-notes")]
    public partial class WashbayCreditNotesController : ControllerBase
    {
        /// <summary>
        /// Used by every action to open a fresh connection that is disposed when the action ends.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;

        public WashbayCreditNotesController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// The user code comes from the Name claim, or else the Email claim, trimmed and
        /// uppercased, defaulting to "SYSTEM". The display name comes from Identity.Name, trimmed,
        /// defaulting to "System". By default Identity.Name reads the Name claim, so both values
        /// often share one source and differ only in case.
        /// </summary>
        private (string userCode, string userName) GetCurrentUserInfo()
        {
            string userCode = "SYSTEM";
            string userName = "System";

            if (User.FindFirst(ClaimTypes.Name)?.Value is string codeClaim && !string.IsNullOrWhiteSpace(codeClaim))
            {
                userCode = codeClaim.Trim().ToUpper();
            }
            else if (User.FindFirst(ClaimTypes.Email)?.Value is string emailClaim && !string.IsNullOrWhiteSpace(emailClaim))
            {
                userCode = emailClaim.Trim().ToUpper();
            }

            if (User.Identity?.Name is string nameClaim && !string.IsNullOrWhiteSpace(nameClaim))
            {
                userName = nameClaim.Trim();
            }

            return (userCode, userName);
        }

        [HttpGet("accounts")]
        public async Task<IActionResult> GetAccounts([FromQuery] int selectionType = 0)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Only selectionType 1 maps to subtypes 2; every other value, such as 0 or 5,
                // lists subtypes 0.
                int subTypesFilter = (selectionType == 1) ? 2 : 0;

                // The email subquery takes one subsemail row with no ordering, so which address
                // appears is not fixed when an account has several. The postal code falls back to
                // the address code and then to an empty string. A null suspended flag counts as
                // not suspended.
                var results = await connection.QueryAsync<dynamic>("SELECT c.CRNumber AS Account, c.CRName AS Name, COALESCE(c.CRE_VAT_NO, '') AS VatNumber, COALESCE(c.CRE_TEL_NO1, '') AS Tel, COALESCE((SELECT MAILADDRESS FROM subsemail WHERE SUBCODE = c.CRNumber LIMIT 1), '') AS Email, COALESCE(c.CRE_ADDRESS_NO1, '') AS Address1, COALESCE(c.CRE_ADDRESS_NO2, '') AS Address2, COALESCE(c.CRE_ADDRESS_NO3, '') AS Address3, COALESCE(c.CRE_POSTAL_CODE, c.CRE_ADDRESS_CODE, '') AS PostalCode FROM subgeneralinfo c WHERE c.subtypes = @SubType AND COALESCE(c.suspended, 'N') = 'N' ORDER BY c.CRName ASC, c.CRNumber ASC;", new { SubType = subTypesFilter });
                
                return Ok(results);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve accounts", details = ex.Message });
            }
        }

        [HttpGet("financial-periods")]
        public async Task<IActionResult> GetFinancialPeriods()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Get monthend: systemtype='W' for WashBay (else 'L'), closeperiod/openperiod as YYYYMM
                List<int> periods = new List<int>();
                // Any failure in the query or in converting its values is swallowed here, leaving
                // the list empty so the fallback below takes over.
                try
                {
                    // The CASE ordering makes a 'W' row win over an 'L' row. With neither present
                    // the result is null and no periods are built.
                    var monthend = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT closeperiod AS ClosePeriod, openperiod AS OpenPeriod FROM system_monthend WHERE systemtype = 'W' OR systemtype = 'L' ORDER BY (CASE WHEN systemtype = 'W' THEN 1 ELSE 2 END) LIMIT 1;");

                    // Both bounds must be present; a missing one skips straight to the fallback.
                    if (monthend != null && monthend.ClosePeriod != null && monthend.OpenPeriod != null)
                    {
                        int currentPeriod = Convert.ToInt32(monthend.ClosePeriod);
                        int maxPeriod = Convert.ToInt32(monthend.OpenPeriod);

                        // Build list from currentPeriod+1 up to maxPeriod (inclusive), handling YYYYMM rollover
                        int y = currentPeriod / 100;
                        int m = currentPeriod % 100;
                        // Starts one month after the closed period, rolling the year at December:
                        // 202412 becomes 202501.
                        if (m == 12) { y += 1; m = 1; } else { m += 1; }
                        int next = y * 100 + m;
                        // For close 202410 and open 202501 this yields 202411, 202412 and 202501.
                        // If open is not after close, nothing is added and the fallback is used.
                        while (next <= maxPeriod)
                        {
                            periods.Add(next);
                            // advance
                            int ny = next / 100;
                            int nm = next % 100;
                            if (nm == 12) { ny += 1; nm = 1; } else { nm += 1; }
                            next = ny * 100 + nm;
                        }
                    }
                }
                catch
                {
                    // fall through to default below
                }

                // Fallback: from two months back to three months ahead
                if (periods.Count == 0)
                {
                    // Builds six consecutive YYYYMM codes, with the current month in third place.
                    DateTime today = DateTime.Today;
                    for (int i = -2; i <= 3; i++)
                    {
                        DateTime d = today.AddMonths(i);
                        periods.Add(int.Parse(d.ToString("yyyyMM")));
                    }
                }

                int currentMonthCode = int.Parse(DateTime.Today.ToString("yyyyMM"));
                // After this step the list always holds the current month and is never empty.
                // Sorting keeps it ascending when the month is inserted out of order.
                if (!periods.Contains(currentMonthCode))
                {
                    periods.Add(currentMonthCode);
                    periods.Sort();
                }

                // Default to current month so UI can set selected option
                int defaultIndex = periods.Contains(currentMonthCode)
                    ? periods.FindIndex(d => d == currentMonthCode)
                    : periods.Count - 1; // fallback to latest if current not present

                // defaultPeriod is sent as a period value, not as an index. Since the current
                // month is always present, it equals the current month code.
                return Ok(new { defaultPeriod = defaultIndex >= 0 ? periods[defaultIndex] : periods.LastOrDefault(), periods = periods });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve financial periods", details = ex.Message });
            }
        }

        [HttpGet("gl-codes")]
        public async Task<IActionResult> GetGlCodes()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Because null SUSPENDED counts as active, the Suspended field returned is either
                // 'N' or null.
                var results = await connection.QueryAsync<GlAccountItemDto>(
                    "SELECT GLCODE AS GlCode, GLDESCRIPTION AS GlDesc, SUSPENDED AS Suspended FROM glaccounts WHERE COALESCE(SUSPENDED, 'N') = 'N' ORDER BY GLDESCRIPTION ASC;");

                return Ok(results);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve GL codes", details = ex.Message });
            }
        }

        [HttpGet("completed")]
        public async Task<IActionResult> GetCompletedCreditNotes([FromQuery] string account, [FromQuery] int selectionType = 0) // 0 = Debit notes, 1 = Credit notes
        {
            // Rejects a blank account before any connection is opened.
            if (string.IsNullOrWhiteSpace(account))
                return BadRequest(new { error = "Account code is required." });

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Only selectionType 1 selects credit notes ("CC" summed on debit amounts). Every
                // other value selects debit notes ("DC" summed on credit amounts).
                string transType = (selectionType == 1) ? "CC" : "DC";
                // For debit notes, we use credit amounts as the total; for credit notes, we use debit amounts
                string sumColumn = (selectionType == 1) ? "a.debitamount" : "a.creditamount";

                // Only systemtype 7 rows are read. Rows are grouped into one result per
                // transaction number, date, reasons and user, with the newest transaction number
                // first. The user name falls back to the raw tranuser when no workemail row
                // matches, and each total defaults to 0.00 when its column is null.
                var results = await connection.QueryAsync<dynamic>(
                    "SELECT a.account AS Account, a.tranno AS TranNo, a.trandate AS TranDate, a.systemtype AS SystemType, a.trantype AS TranType, COALESCE(a.reason, '') AS Reason, COALESCE(a.reason2, '') AS Reason2, COALESCE(w.slnname, a.tranuser, '') AS UserName, COALESCE(SUM(" + sumColumn + "), 0.00) AS TotalIncl, COALESCE(SUM(a.vatamount), 0.00) AS TotalVat, COALESCE(SUM(a.subtotal), 0.00) AS TotalExcl FROM audittrans a LEFT OUTER JOIN workemail w ON w.slncode = a.tranuser WHERE a.systemtype = 7 AND a.account = @Account AND a.trantype = @TranType GROUP BY a.account, a.tranno, a.trandate, a.reason, a.reason2, a.systemtype, a.trantype, COALESCE(w.slnname, a.tranuser, '') ORDER BY a.tranno DESC;",
                    new { Account = account.Trim(), TranType = transType }
                );

                return Ok(results);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve completed credit notes", details = ex.Message });
            }
        }
    }
}
