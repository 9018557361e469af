/*
 * Builds the account list for the allocation screen, with per-account totals, for either the
 * customer ledger or the other ledger. It sums audit transactions and unallocated transactions per
 * trimmed account code into two case-insensitive maps. It then reads the account master rows and
 * merges each row with its map entries to get outstanding, unallocated and net figures. All three
 * queries run in turn on one connection, and the optional system type filter applies only to the
 * first two. Search filtering happens in memory after every row is built, and any exception is
 * logged and returned as a 500.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Dtos;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AccountAllocationController : ControllerBase
    {
        /// <summary>
        /// Reads ledgerType, search and systemType from the query string. A systemType of null,
        /// zero or a negative number means no filter. The filter limits the transaction totals but
        /// never which accounts are listed.
        /// </summary>
        [HttpGet("accounts")]
        public async Task<IActionResult> GetAccounts([FromQuery] string ledgerType = "customer", [FromQuery] string? search = null, [FromQuery] int? systemType = null)
        {
            try
            {
                // Any ledgerType for which IsCustomerLedger returns false takes the non-customer
                // path, both in the SQL below and in the master table.
                bool isCustomer = IsCustomerLedger(ledgerType);

                // The connection is disposed when the try block ends, and all three queries reuse
                // it.
                using var conn = _dbConnectionFactory.CreateConnection();

                // These strings hold only fixed SQL text, and the value travels as a parameter.
                // Their condition must match the one below, so that @SystemType is never
                // referenced without being added.
                string systemTypeClauseAudit = systemType.HasValue && systemType.Value > 0 ? "AND a.SYSTEMTYPE = @SystemType" : "";
                string systemTypeClauseUnall = systemType.HasValue && systemType.Value > 0 ? "AND u.SYSTEMTYPE = @SystemType" : "";
                
                // The same parameter object is passed to both aggregation queries. The master-list
                // queries take none.
                var parameters = new DynamicParameters();
                if (systemType.HasValue && systemType.Value > 0)
                {
                    parameters.Add("SystemType", systemType.Value);
                }

                // 1. Load Outstanding Audit Aggregations
                var auditSql = isCustomer ? @"
                        SELECT 
                            TRIM(a.ACCOUNT) AS AccountCode,
                            SUM(CASE WHEN a.TRANTYPE IN ('DI', 'DD') THEN 
                                (CASE WHEN (COALESCE(a.DEBITAMOUNT, 0) + COALESCE(a.CREDITAMOUNT, 0)) != 0 
                                      THEN (COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.CREDITAMOUNT, 0))
                                      ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)) END)
                                ELSE 0 END) AS TotalInvoiced,
                            SUM(CASE WHEN a.TRANTYPE IN ('DC', 'DE', 'DP', 'DR', 'DZ', 'DB') THEN 
                                (CASE WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                                      THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                                      ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)) END)
                                ELSE 0 END) AS TotalAuditedCredits,
                            SUM(CASE WHEN a.TRANTYPE IN ('DC', 'DE', 'DP', 'DR', 'DZ', 'DB') AND COALESCE(TRIM(a.LINKEDINVNO), '') = '' THEN 
                                (CASE WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                                      THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                                      ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)) END)
                                ELSE 0 END) AS UnlinkedAuditCredits
                        FROM audittrans a
                        WHERE a.ACCOUNT IS NOT NULL AND TRIM(a.ACCOUNT) != ''
                          AND a.TRANTYPE LIKE 'D%'
                          " + systemTypeClauseAudit + @"
                        GROUP BY TRIM(a.ACCOUNT);" : @"
                        SELECT 
                            TRIM(a.ACCOUNT) AS AccountCode,
                            SUM(CASE WHEN a.TRANTYPE IN ('CI', 'CD') THEN 
                                (CASE WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                                      THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                                      ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)) END)
                                ELSE 0 END) AS TotalInvoiced,
                            SUM(CASE WHEN a.TRANTYPE IN ('CC', 'CE', 'CP', 'CR', 'CZ', 'CB') THEN 
                                (CASE WHEN (COALESCE(a.DEBITAMOUNT, 0) + COALESCE(a.CREDITAMOUNT, 0)) != 0 
                                      THEN (COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.CREDITAMOUNT, 0))
                                      ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)) END)
                                ELSE 0 END) AS TotalAuditedCredits,
                            SUM(CASE WHEN a.TRANTYPE IN ('CC', 'CE', 'CP', 'CR', 'CZ', 'CB') AND COALESCE(TRIM(a.LINKEDINVNO), '') = '' THEN 
                                (CASE WHEN (COALESCE(a.DEBITAMOUNT, 0) + COALESCE(a.CREDITAMOUNT, 0)) != 0 
                                      THEN (COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.CREDITAMOUNT, 0))
                                      ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)) END)
                                ELSE 0 END) AS UnlinkedAuditCredits
                        FROM audittrans a
                        WHERE a.ACCOUNT IS NOT NULL AND TRIM(a.ACCOUNT) != ''
                          AND a.TRANTYPE LIKE 'C%'
                          " + systemTypeClauseAudit + @"
                        GROUP BY TRIM(a.ACCOUNT);";

                // In the customer query, DI and DD rows count as invoiced (debit minus credit),
                // and the listed credit types count as credits (credit minus debit). When debit
                // plus credit is zero, subtotal plus VAT is used instead. Credits with a blank
                // LINKEDINVNO are also summed as unlinked. The other query mirrors this with C
                // types and reversed signs. For example, a DI row with both amounts zero, subtotal
                // 50 and VAT 7.5 adds 57.5 to invoiced.
                var auditRows = (await conn.QueryAsync<dynamic>(auditSql, parameters)).ToList();

                // Case-insensitive keys let master codes match audit codes that differ only in
                // letter case.
                var auditMap = new Dictionary<string, (decimal Invoiced, decimal Credits, decimal Unlinked)>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in auditRows)
                {
                    // A null AccountCode becomes an empty string and is skipped by the check
                    // below.
                    string acc = Convert.ToString(r.AccountCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(acc))
                    {
                        // Keys that collide after trimming or case folding overwrite earlier
                        // entries. Unlinked credits are floored at zero, so a net negative never
                        // lowers the figures derived from them.
                        auditMap[acc] = (
                            Convert.ToDecimal(r.TotalInvoiced ?? 0),
                            Convert.ToDecimal(r.TotalAuditedCredits ?? 0),
                            Math.Max(0m, Convert.ToDecimal(r.UnlinkedAuditCredits ?? 0))
                        );
                    }
                }

                // 2. Load Unalloc net aggregations
                var unallSql = isCustomer ? @"
                        WITH unall_grouped AS (
                            SELECT 
                                TRIM(u.ACCOUNT) AS AccountCode,
                                COALESCE(NULLIF(TRIM(u.TRANNO), ''), CONCAT('UNALL_', u.AUTONO)) AS TranNo,
                                SUM(COALESCE(u.CREDITAMOUNT, 0) - COALESCE(u.DEBITAMOUNT, 0)) AS NetAmt
                            FROM unalltrans u
                            WHERE u.ACCOUNT IS NOT NULL AND TRIM(u.ACCOUNT) != ''
                              AND (u.TRANTYPE LIKE 'D%' OR u.TRANTYPE IN ('DE', 'DP', 'DR', 'DC'))
                              " + systemTypeClauseUnall + @"
                            GROUP BY TRIM(u.ACCOUNT), COALESCE(NULLIF(TRIM(u.TRANNO), ''), CONCAT('UNALL_', u.AUTONO))
                            HAVING SUM(COALESCE(u.CREDITAMOUNT, 0) - COALESCE(u.DEBITAMOUNT, 0)) > 0.005
                        )
                        SELECT AccountCode, COUNT(*) AS ItemCount, SUM(NetAmt) AS TotalUnall
                        FROM unall_grouped
                        GROUP BY AccountCode;" : @"
                        WITH unall_grouped AS (
                            SELECT 
                                TRIM(u.ACCOUNT) AS AccountCode,
                                COALESCE(NULLIF(TRIM(u.TRANNO), ''), CONCAT('UNALL_', u.AUTONO)) AS TranNo,
                                SUM(COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0)) AS NetAmt
                            FROM unalltrans u
                            WHERE u.ACCOUNT IS NOT NULL AND TRIM(u.ACCOUNT) != ''
                              AND (u.TRANTYPE LIKE 'C%' OR u.TRANTYPE IN ('CE', 'CP', 'CC', 'CR'))
                              " + systemTypeClauseUnall + @"
                            GROUP BY TRIM(u.ACCOUNT), COALESCE(NULLIF(TRIM(u.TRANNO), ''), CONCAT('UNALL_', u.AUTONO))
                            HAVING SUM(COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0)) > 0.005
                        )
                        SELECT AccountCode, COUNT(*) AS ItemCount, SUM(NetAmt) AS TotalUnall
                        FROM unall_grouped
                        GROUP BY AccountCode;";

                // Rows are first grouped by account and transaction number. A blank TRANNO falls
                // back to UNALL_ plus AUTONO, so each such row forms its own group. Only groups
                // whose net exceeds 0.005 survive. For example, a credit of 100 and a debit of 100
                // on one TRANNO net to zero and are dropped. Survivors are then counted and summed
                // per account.
                var unallRows = (await conn.QueryAsync<dynamic>(unallSql, parameters)).ToList();

                // ItemCount is the number of surviving transaction groups, not the number of raw
                // rows.
                var unallMap = new Dictionary<string, (int ItemCount, decimal RawAmount)>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in unallRows)
                {
                    string acc = Convert.ToString(r.AccountCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(acc))
                    {
                        unallMap[acc] = (
                            Convert.ToInt32(r.ItemCount ?? 0),
                            Convert.ToDecimal(r.TotalUnall ?? 0)
                        );
                    }
                }

                var results = new List<AllocationAccountLookupDto>();

                // Both branches compute identical figures. They differ only in the master table
                // read and in how the type label is chosen.
                if (isCustomer)
                {
                    // The left join keeps clients without a clients_info row, and their DebType
                    // defaults to 0, giving the plain Customer label.
                    var sql = @"
                        SELECT 
                            TRIM(c.DEB_CODE) AS Code,
                            COALESCE(TRIM(c.DEB_NAME), TRIM(c.DEB_CODE)) AS Name,
                            COALESCE(c.SUSPENDED, 'N') AS Suspended,
                            COALESCE(ci.DEB_TYPE, 0) AS DebType
                        FROM clients c
                        LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                        WHERE c.DEB_CODE IS NOT NULL AND TRIM(c.DEB_CODE) != ''
                        ORDER BY c.DEB_NAME ASC;";

                    var rows = (await conn.QueryAsync<dynamic>(sql)).ToList();
                    foreach (var r in rows)
                    {
                        string code = Convert.ToString(r.Code ?? "").Trim();
                        // The SQL already falls back to the code when the name is null, so the
                        // fallback here only covers a null from the driver.
                        string name = Convert.ToString(r.Name ?? code).Trim();
                        string suspended = Convert.ToString(r.Suspended ?? "N").Trim();
                        int debType = Convert.ToInt32(r.DebType ?? 0);

                        // Accounts missing from either map get a zeroed tuple, so accounts with no
                        // transactions list with all amounts zero.
                        var br = auditMap.GetValueOrDefault(code);
                        var ur = unallMap.GetValueOrDefault(code);

                        // Worked example: invoiced 1000, credits 300, unlinked 200, unallocated
                        // 150. This gives rawInvoiced 700, outstanding 900, available 350 and net
                        // 550. Unlinked credits are part of credits, so they are added back to
                        // outstanding and offered as available unallocated instead.
                        decimal rawInvoiced = br.Invoiced - br.Credits;
                        decimal outstanding = Math.Max(0, rawInvoiced + br.Unlinked);
                        decimal availableUnall = ur.RawAmount + br.Unlinked;
                        decimal net = rawInvoiced - ur.RawAmount;

                        // LinkedCodes always holds just the account's own code. Amounts are
                        // rounded to two places only after all arithmetic is done.
                        results.Add(new AllocationAccountLookupDto
                        {
                            AccountCode = code,
                            AccountName = name,
                            AccountTypeLabel = debType == 1 ? "Diesel Debtor" : (debType == 2 ? "Maintenance Debtor" : "Customer"),
                            Suspended = suspended,
                            LinkedCodes = new List<string> { code },
                            OutstandingAmount = Math.Round(outstanding, 2),
                            UnallocatedAmount = Math.Round(availableUnall, 2),
                            UnallocatedCount = ur.ItemCount,
                            NetBalance = Math.Round(net, 2)
                        });
                    }
                }
                else
                {
                    // Excludes one fixed code in addition to blank codes. The rows come back
                    // ordered by name, and that order is kept in the response.
                    var sql = @"
                        SELECT 
                            TRIM(s.CRNUMBER) AS Code,
                            COALESCE(TRIM(s.CRNAME), TRIM(s.CRNUMBER)) AS Name,
                            COALESCE(s.SUSPENDED, 'N') AS Suspended,
                            COALESCE(s.SUBTYPES, 0) AS SubTypes
                        FROM subgeneralinfo s
                        WHERE s.CRNUMBER IS NOT NULL AND TRIM(s.CRNUMBER) != '' AND TRIM(s.CRNUMBER) != '999999'
                        ORDER BY s.CRNAME ASC;";

                    var rows = (await conn.QueryAsync<dynamic>(sql)).ToList();
                    foreach (var r in rows)
                    {
                        string code = Convert.ToString(r.Code ?? "").Trim();
                        string name = Convert.ToString(r.Name ?? code).Trim();
                        string suspended = Convert.ToString(r.Suspended ?? "N").Trim();
                        // SubTypes defaults to 0 in SQL, which maps to the Sub-Contractor label.
                        int subType = Convert.ToInt32(r.SubTypes ?? 0);

                        // The same lookup and formulas as the customer branch, using the
                        // sign-reversed supplier totals.
                        var br = auditMap.GetValueOrDefault(code);
                        var ur = unallMap.GetValueOrDefault(code);

                        decimal rawInvoiced = br.Invoiced - br.Credits;
                        decimal outstanding = Math.Max(0, rawInvoiced + br.Unlinked);
                        decimal availableUnall = ur.RawAmount + br.Unlinked;
                        decimal net = rawInvoiced - ur.RawAmount;

                        // SubTypes 0 to 4 map to specific labels, and any other value falls
                        // through to the generic Supplier label.
                        results.Add(new AllocationAccountLookupDto
                        {
                            AccountCode = code,
                            AccountName = name,
                            AccountTypeLabel = subType == 0 ? "Sub-Contractor" : (subType == 1 ? "Diesel Supplier" : (subType == 2 ? "Maintenance Supplier" : (subType == 3 ? "AI - Assessor" : (subType == 4 ? "Commodity Supplier" : "Supplier")))),
                            Suspended = suspended,
                            LinkedCodes = new List<string> { code },
                            OutstandingAmount = Math.Round(outstanding, 2),
                            UnallocatedAmount = Math.Round(availableUnall, 2),
                            UnallocatedCount = ur.ItemCount,
                            NetBalance = Math.Round(net, 2)
                        });
                    }
                }

                // Filtering after aggregation leaves the figures unchanged. The match is a
                // case-insensitive substring test on code, name or type label, so a search such as
                // "diesel" returns all diesel-typed accounts.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    var q = search.Trim().ToLowerInvariant();
                    results = results.Where(x => x.AccountCode.ToLowerInvariant().Contains(q) || x.AccountName.ToLowerInvariant().Contains(q) || x.AccountTypeLabel.ToLowerInvariant().Contains(q)).ToList();
                }

                // Results keep the master query's name ordering, and the list is empty rather than
                // an error when nothing matches.
                return Ok(results);
            }
            catch (Exception ex)
            {
                // The ledgerType is logged as given, before any interpretation.
                _logger.LogError(ex, "Error loading allocation accounts for {LedgerType}", ledgerType);
                // The exception message is sent back to the caller in the detail field.
                return StatusCode(500, new { error = "Failed to load accounts", detail = ex.Message });
            }
        }
    }
}
