/*
 * Builds a supplier age analysis PDF for the current month, with periods held as integers of the
 * form year*100+month. The method runs three queries in turn: supplier metadata, per-account
 * audited totals for the current and six prior periods, and per-account unallocated payments. The
 * last two are indexed in case-insensitive dictionaries. Each in-scope supplier's balance net of
 * unallocated payments is then spread over age buckets, newest period first. The resulting line
 * items are sorted and handed to BuildAgeAnalysisQuestPdf, which produces the returned bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class AutoReportPdfService : IAutoReportPdfService
    {
        /// <summary>
        /// The result depends on the ordering of steps below: both dictionaries must be filled
        /// before the supplier loop, because each supplier is looked up by its account aliases
        /// rather than queried individually. The org* and reportTitle values do not influence the
        /// figures; only companyCode narrows which suppliers appear.
        /// </summary>
        private async Task<byte[]> GenerateSupplierAgeAnalysisPdfAsync(IDbConnection conn, string orgName, string orgReg, string orgVat, string orgTel, string orgEmail, string reportTitle, string companyCode)
        {
            var today = DateTime.Today;
            // Year times 100 plus month keeps periods numerically ordered, so month 11 of a year
            // sorts below month 1 of the next and the SQL comparisons with <= work.
            int targetPeriod = today.Year * 100 + today.Month;
            int p0 = targetPeriod;
            // p1 to p5 each select exactly one period's gross credits; p6 is used with <= in the
            // query, so GrossP6 lumps together everything at or before that period.
            int p1 = GetPriorPeriod(targetPeriod, 1);
            int p2 = GetPriorPeriod(targetPeriod, 2);
            int p3 = GetPriorPeriod(targetPeriod, 3);
            int p4 = GetPriorPeriod(targetPeriod, 4);
            int p5 = GetPriorPeriod(targetPeriod, 5);
            int p6 = GetPriorPeriod(targetPeriod, 6);

            // 1. Fetch all supplier metadata
            const string suppSql = @"
                SELECT 
                    s.CRNUMBER AS CrNumber,
                    COALESCE(s.CRNAME, '') AS CrName,
                    COALESCE(s.SUBTYPES, 0) AS SubTypes,
                    COALESCE(s.SUSPENDED, 'N') AS Suspended,
                    COALESCE(g.DESCRIPTION, '') AS GroupName
                FROM subgeneralinfo s
                LEFT JOIN subgroup g ON s.GROUPNO = g.AUTONO
                ORDER BY s.CRNAME ASC;";
            // Name ordering here is replaced later by the category and account sort, so it only
            // affects which supplier is processed first.
            var suppRows = (await conn.QueryAsync<dynamic>(suppSql)).ToList();

            // 2. Pre-calculate all audited net balances grouped by account in a single database pass
            const string auditSql = @"
                SELECT 
                    TRIM(a.ACCOUNT) AS AccountCode,
                    SUM(CASE WHEN a.TRANPERIOD <= @P0 THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            WHEN a.TRANTYPE IN ('CI', 'CD') THEN (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                            WHEN a.TRANTYPE IN ('CC', 'CE', 'CP', 'CZ', 'CB', 'DB', 'DZ') THEN -(COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                            ELSE 0 
                         END) 
                        ELSE 0 END) AS NetAudited,

                    SUM(CASE WHEN a.TRANPERIOD = @P0 AND (a.TRANTYPE IN ('CI', 'CD') OR (COALESCE(a.CREDITAMOUNT, 0) > COALESCE(a.DEBITAMOUNT, 0))) THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                         END) 
                        ELSE 0 END) AS GrossP0,
                    
                    SUM(CASE WHEN a.TRANPERIOD = @P1 AND (a.TRANTYPE IN ('CI', 'CD') OR (COALESCE(a.CREDITAMOUNT, 0) > COALESCE(a.DEBITAMOUNT, 0))) THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                         END) 
                        ELSE 0 END) AS GrossP1,

                    SUM(CASE WHEN a.TRANPERIOD = @P2 AND (a.TRANTYPE IN ('CI', 'CD') OR (COALESCE(a.CREDITAMOUNT, 0) > COALESCE(a.DEBITAMOUNT, 0))) THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                         END) 
                        ELSE 0 END) AS GrossP2,

                    SUM(CASE WHEN a.TRANPERIOD = @P3 AND (a.TRANTYPE IN ('CI', 'CD') OR (COALESCE(a.CREDITAMOUNT, 0) > COALESCE(a.DEBITAMOUNT, 0))) THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                         END) 
                        ELSE 0 END) AS GrossP3,

                    SUM(CASE WHEN a.TRANPERIOD = @P4 AND (a.TRANTYPE IN ('CI', 'CD') OR (COALESCE(a.CREDITAMOUNT, 0) > COALESCE(a.DEBITAMOUNT, 0))) THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                         END) 
                        ELSE 0 END) AS GrossP4,

                    SUM(CASE WHEN a.TRANPERIOD = @P5 AND (a.TRANTYPE IN ('CI', 'CD') OR (COALESCE(a.CREDITAMOUNT, 0) > COALESCE(a.DEBITAMOUNT, 0))) THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                         END) 
                        ELSE 0 END) AS GrossP5,

                    SUM(CASE WHEN a.TRANPERIOD <= @P6 AND (a.TRANTYPE IN ('CI', 'CD') OR (COALESCE(a.CREDITAMOUNT, 0) > COALESCE(a.DEBITAMOUNT, 0))) THEN 
                        (CASE 
                            WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                            THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                            ELSE (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                         END) 
                        ELSE 0 END) AS GrossP6
                FROM audittrans a
                WHERE a.ACCOUNT IS NOT NULL AND TRIM(a.ACCOUNT) != ''
                  AND a.TRANTYPE LIKE 'C%'
                  AND a.TRANPERIOD <= @P0
                GROUP BY TRIM(a.ACCOUNT);";

            // NetAudited counts every supplier-type row up to p0, using credit minus debit when
            // either amount is non-zero, otherwise SUBTOTAL plus VAT signed by transaction type
            // (CI and CD positive, the listed others negative). Each GrossPn only counts CI/CD
            // rows or rows where credit exceeds debit, so it approximates new liabilities raised
            // in that period. The 120-second timeout allows for this single pass over the whole
            // table.
            var auditRowsAll = (await conn.QueryAsync<dynamic>(auditSql, new { P0 = p0, P1 = p1, P2 = p2, P3 = p3, P4 = p4, P5 = p5, P6 = p6 }, commandTimeout: 120)).ToList();
            // Ordinal case-insensitive keys mean an account code matches regardless of letter
            // case; if two grouped rows differ only in case, the first one returned is kept.
            var auditDict = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in auditRowsAll)
            {
                // A null AccountCode becomes an empty string and is then skipped by the whitespace
                // check.
                string key = Convert.ToString(r.AccountCode ?? "");
                if (!string.IsNullOrWhiteSpace(key) && !auditDict.ContainsKey(key)) auditDict[key] = r;
            }

            // 3. Fetch and pool unallocated payments by account
            const string unallSql = @"
                WITH unall_by_tranno AS (
                    SELECT 
                        TRIM(u.ACCOUNT) AS AccountCode,
                        COALESCE(TRIM(u.TRANNO), CONCAT('UNALL_', u.AUTONO)) AS TranNo,
                        SUM(COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0)) AS NetPayment
                    FROM unalltrans u
                    WHERE u.ACCOUNT IS NOT NULL AND TRIM(u.ACCOUNT) != ''
                      AND (u.TRANTYPE LIKE 'C%' OR u.TRANTYPE IN ('CE', 'CP', 'CC', 'CI'))
                      AND (u.TRANPERIOD <= @P0 OR u.TRANPERIOD IS NULL)
                    GROUP BY TRIM(u.ACCOUNT), COALESCE(TRIM(u.TRANNO), CONCAT('UNALL_', u.AUTONO))
                    HAVING ABS(SUM(COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0))) > 0.005
                )
                SELECT 
                    AccountCode,
                    SUM(NetPayment) AS UnallocatedPayment
                FROM unall_by_tranno
                GROUP BY AccountCode;";

            // The CTE first nets debit minus credit per account and transaction number, drops
            // transactions whose net is within 0.005 of zero, and then sums the rest per account.
            // Rows without a TRANNO get a per-row UNALL_ key, so they are never merged with each
            // other. Rows with a null period are included.
            var unallAllRows = (await conn.QueryAsync<dynamic>(unallSql, new { P0 = p0 }, commandTimeout: 120)).ToList();
            var unallIndex = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in unallAllRows)
            {
                string code = Convert.ToString(row.AccountCode ?? "");
                // First value wins on a case-only duplicate, matching the handling of the audit
                // dictionary.
                if (!string.IsNullOrWhiteSpace(code) && !unallIndex.ContainsKey(code))
                    unallIndex[code] = Convert.ToDecimal(row.UnallocatedPayment ?? 0);
            }

            // 4. Aggregate and bucket age schedule
            var items = new List<AgeAnalysisLineItem>();

            foreach (var supp in suppRows)
            {
                string crNumber = Convert.ToString(supp.CrNumber ?? "") ?? "";
                // A supplier is included when the scope covers all companies, when the code is
                // 999999, or when its number equals companyCode after trimming and ignoring case.
                bool isMatch = IsAllCompaniesScope(companyCode) || companyCode.Trim() == "999999" || string.Equals(crNumber.Trim(), companyCode.Trim(), StringComparison.OrdinalIgnoreCase);

                if (!isMatch) continue;

                // Falls back to the supplier number when the name is null, although the SQL
                // already coalesces names to an empty string.
                string crName = Convert.ToString(supp.CrName ?? crNumber) ?? crNumber;
                int subTypes = Convert.ToInt32(supp.SubTypes ?? 0);

                // The audit lookup stops at the first alias that has a row, so only one alias
                // contributes audited figures, while unallocated payments below are summed across
                // every matching alias.
                var aliases = GetSupplierAccountAliases(crNumber);
                dynamic? audit = null;
                foreach (string al in aliases)
                {
                    if (auditDict.TryGetValue(al, out audit)) break;
                }

                decimal totalUnallocated = 0m;
                foreach (string al in aliases)
                {
                    if (unallIndex.TryGetValue(al, out decimal v)) totalUnallocated += v;
                }

                // A supplier with no audit row still gets a zero balance, so it can appear solely
                // because of unallocated payments. For example, a netBal of 1000 with 200
                // unallocated gives rev0 = 800.
                decimal netBal = (audit != null) ? Convert.ToDecimal(audit.NetAudited ?? 0) : 0m;
                decimal rev0 = netBal - totalUnallocated;

                // Suppliers are dropped only when the net due, the audited balance and the
                // unallocated amount are all within 0.01 of zero.
                if (Math.Abs(rev0) <= 0.01m && Math.Abs(netBal) <= 0.01m && Math.Abs(totalUnallocated) <= 0.01m) continue;

                // Negative period grosses are clamped to zero so that they cannot increase the
                // running balance during bucketing.
                decimal gross0 = (audit != null) ? Math.Max(0m, Convert.ToDecimal(audit.GrossP0 ?? 0)) : 0m;
                decimal gross1 = (audit != null) ? Math.Max(0m, Convert.ToDecimal(audit.GrossP1 ?? 0)) : 0m;
                decimal gross2 = (audit != null) ? Math.Max(0m, Convert.ToDecimal(audit.GrossP2 ?? 0)) : 0m;
                decimal gross3 = (audit != null) ? Math.Max(0m, Convert.ToDecimal(audit.GrossP3 ?? 0)) : 0m;
                decimal gross4 = (audit != null) ? Math.Max(0m, Convert.ToDecimal(audit.GrossP4 ?? 0)) : 0m;
                decimal gross5 = (audit != null) ? Math.Max(0m, Convert.ToDecimal(audit.GrossP5 ?? 0)) : 0m;

                decimal c0 = 0m;
                decimal c30 = 0m;
                decimal c60 = 0m;
                decimal c90 = 0m;
                decimal c120 = 0m;
                decimal c150 = 0m;
                decimal remainder = 0m;
                decimal c150Plus = 0m;

                // Only a positive net due is aged; a zero or negative rev0 leaves every bucket at
                // zero, but the line is still listed with its NetBalanceDue.
                if (rev0 > 0.005m)
                {
                    decimal runningBalance0 = rev0;

                    // Buckets fill newest first, each capped by that period's gross credits. For
                    // example, with rev0 = 800, gross0 = 300 and gross1 = 600, the trace gives c0
                    // = 300, c30 = 500, and every later bucket and the remainder at 0.
                    c0 = Math.Min(runningBalance0, gross0);
                    runningBalance0 -= c0;

                    c30 = Math.Min(runningBalance0, gross1);
                    runningBalance0 -= c30;

                    c60 = Math.Min(runningBalance0, gross2);
                    runningBalance0 -= c60;

                    c90 = Math.Min(runningBalance0, gross3);
                    runningBalance0 -= c90;

                    c120 = Math.Min(runningBalance0, gross4);
                    runningBalance0 -= c120;

                    c150 = Math.Min(runningBalance0, gross5);
                    runningBalance0 -= c150;

                    // Whatever the five prior-period grosses cannot absorb is older than gross5
                    // and is folded into the 150-plus column together with c150.
                    remainder = runningBalance0;
                    c150Plus = c150 + remainder;
                }

                int overdueDays = 0;
                // The oldest bucket holding more than 0.01 decides the days overdue, with any
                // remainder reported as 180. A balance held only in the current bucket gives 0.
                if (remainder > 0.01m)
                {
                    overdueDays = 180;
                }
                else if (c150 > 0.01m)
                {
                    overdueDays = 150;
                }
                else if (c120 > 0.01m)
                {
                    overdueDays = 120;
                }
                else if (c90 > 0.01m)
                {
                    overdueDays = 90;
                }
                else if (c60 > 0.01m)
                {
                    overdueDays = 60;
                }
                else if (c30 > 0.01m)
                {
                    overdueDays = 30;
                }

                // TotalAuditedBalance, UnallocatedAmount and NetBalanceDue keep the pre-bucket
                // figures, so the row shows how rev0 was derived alongside its age split.
                items.Add(new AgeAnalysisLineItem
                {
                    AccountCode = crNumber,
                    AccountName = crName,
                    CategoryId = subTypes,
                    CategoryName = ResolveSupplierSubTypeName(subTypes),
                    GroupDesc = Convert.ToString(supp.GroupName ?? ""),
                    Suspended = Convert.ToString(supp.Suspended ?? "N") ?? "N",
                    OverdueDays = overdueDays,
                    CurrentAmount = c0,
                    ThirtyDays = c30,
                    SixtyDays = c60,
                    NinetyDays = c90,
                    OneTwentyDays = c120,
                    OneFiftyPlusDays = c150Plus,
                    TotalAuditedBalance = netBal,
                    UnallocatedAmount = totalUnallocated,
                    NetBalanceDue = rev0
                });
            }

            // Sort by category id and account code
            items = items.OrderBy(r => r.CategoryId).ThenBy(r => r.AccountCode).ToList();

            // The period label comes from the same targetPeriod used in the queries, so the header
            // matches the data; the fixed strings supply the title, subtitle and account column
            // heading.
            return BuildAgeAnalysisQuestPdf(orgName, orgReg, orgVat, orgTel, orgEmail,
                "SUPPLIER & SUB-CONTRACTOR AGE ANALYSIS REPORT",
                "Official Accounts Payable Aging Schedule & Liabilities Exposure",
                FormatPeriodLabel(targetPeriod),
                "Supplier / Subcontractor",
                items);
        }
    }
}
