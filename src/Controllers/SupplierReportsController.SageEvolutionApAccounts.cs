/*
 * Computes, for each supplier account, the net credit balance (credits minus debits) carried up to
 * a chosen period, as a GET endpoint. Transaction totals from two tables are summed per trimmed
 * account code and joined to the account list, optionally filtered by subtype and group. Each row
 * then gets a subtype name from ResolveSubTypeName, and the response adds the period, its label
 * from FormatPeriodLabel, the count and the balance total.
 */
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Net.Security;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SupplierReportsController : ControllerBase
{
    [HttpGet("sage-evolution-ap-accounts")]
    public async Task<IActionResult> GetSageEvolutionApAccounts(
        [FromQuery] int? period = null,
        [FromQuery] int? subtype = null,
        [FromQuery] int? groupId = null)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var today = DateTime.Today;
            // Periods are YYYYMM integers, so month 7 of a year becomes year*100+7; a missing,
            // zero or negative period falls back to the current month.
            var effectivePeriod = period.HasValue && period.Value > 0
                ? period.Value
                : (today.Year * 100 + today.Month);

            // Both inner queries produce credit minus debit, so their rows add up. Rows from
            // unalltrans with no period are included whatever the period. The INNER JOIN drops
            // accounts with no matching transactions. Grouping by the trimmed code merges account
            // rows that differ only by padding, which is why the other columns use MAX. HAVING
            // removes balances that round to 0.00.
            const string sql = @"
                    SELECT 
                        TRIM(s.CRNUMBER) AS AccountCode,
                        MAX(COALESCE(TRIM(s.CRNAME), '')) AS AccountName,
                        MAX(COALESCE(s.SUBTYPES, 0)) AS SubTypes,
                        MAX(COALESCE(TRIM(g.DESCRIPTION), '')) AS GroupName,
                        ROUND(SUM(COALESCE(sub.NetBal, 0)), 2) AS Balance,
                        SUM(COALESCE(sub.TxCount, 0)) AS TransactionCount
                    FROM subgeneralinfo s
                    LEFT JOIN subgroup g ON s.GROUPNO = g.AUTONO
                    INNER JOIN (
                        SELECT 
                            TRIM(a.ACCOUNT) AS Acc,
                            SUM(COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0)) AS NetBal,
                            COUNT(*) AS TxCount
                        FROM audittrans a
                        WHERE a.TRANPERIOD <= @EffectivePeriod
                          AND a.TRANTYPE LIKE 'C%'
                        GROUP BY TRIM(a.ACCOUNT)

                        UNION ALL

                        SELECT 
                            TRIM(u.ACCOUNT) AS Acc,
                            -SUM(COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0)) AS NetBal,
                            COUNT(*) AS TxCount
                        FROM unalltrans u
                        WHERE (u.TRANPERIOD <= @EffectivePeriod OR u.TRANPERIOD IS NULL)
                          AND (u.TRANTYPE LIKE 'C%' OR u.TRANTYPE IN ('CE', 'CP', 'CC', 'CI'))
                        GROUP BY TRIM(u.ACCOUNT)
                    ) sub ON sub.Acc = TRIM(s.CRNUMBER)
                    WHERE (@Subtype IS NULL OR s.SUBTYPES = @Subtype)
                      AND (@GroupId IS NULL OR s.GROUPNO = @GroupId)
                    GROUP BY TRIM(s.CRNUMBER)
                    HAVING ABS(SUM(COALESCE(sub.NetBal, 0))) > 0.005
                    ORDER BY AccountName ASC;";

            // Null subtype or groupId reaches the SQL as NULL, which switches that filter off.
            var accounts = (await conn.QueryAsync<SageEvolutionApAccountOptionDto>(sql, new
            {
                EffectivePeriod = effectivePeriod,
                Subtype = subtype,
                GroupId = groupId,
            })).ToList();

            foreach (var account in accounts)
            {
                account.SubTypeName = ResolveSubTypeName(account.SubTypes);
            }

            // totalBalance sums balances already rounded per account, then rounds once more to two
            // decimals.
            return Ok(new
            {
                period = effectivePeriod,
                periodLabel = FormatPeriodLabel(effectivePeriod),
                subtype = subtype,
                groupId = groupId,
                totalAccounts = accounts.Count,
                totalBalance = Math.Round(accounts.Sum(account => account.Balance), 2),
                accounts = accounts
            });
        }
        catch (Exception ex)
        {
            // Any failure, from the connection or the query, returns 500 with the exception
            // message.
            return StatusCode(500, new { error = "Failed to load accounts for Sage Evolution AP opening balances", details = ex.Message });
        }
    }
}
