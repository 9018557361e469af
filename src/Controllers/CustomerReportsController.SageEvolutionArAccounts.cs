/*
 * Lists customer receivable accounts whose balance through a given period is not zero, together
 * with their total, as an HTTP GET endpoint. It picks the period, then runs one SQL query. The
 * query maps each client to a ledger account and category by customer type, adds up debits minus
 * credits from two transaction tables and drops balances that round to zero. Any exception becomes
 * a 500 response that carries the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReportsController : ControllerBase
{
    /// <summary>
    /// Both query values are optional. A missing customerType returns clients of every type.
    /// </summary>
    [HttpGet("sage-evolution-ar-accounts")]
    public async Task<IActionResult> GetSageEvolutionArAccounts(
        [FromQuery] int? period = null,
        [FromQuery] int? customerType = null)
    {
        try
        {
            // The using declaration disposes the connection when the try block exits, whether it
            // returns normally or throws.
            using var conn = _dbConnectionFactory.CreateConnection();
            
            var today = DateTime.Today;
            // A null, zero or negative period falls back to the current month as year*100+month. A
            // positive value passes through unchecked, so it must already be in that yyyymm form
            // for the TRANPERIOD comparison to make sense.
            int effectivePeriod = period.HasValue && period.Value > 0 
                ? period.Value 
                : (today.Year * 100 + today.Month);

            // A client with no clients_info row counts as type 0. Type 1 and type 2 clients take
            // the Crnumber of a subgeneralinfo row whose link column names them. If no such row
            // exists, Acc is NULL and the inner join drops the client. Rows from both tables sum
            // to debit minus credit, cumulative up to the period. The system type must suit the
            // category. The HAVING clause drops balances whose absolute value is 0.005 or less.
            var sql = @"
                WITH client_targets AS (
                    SELECT 
                        c.DEB_CODE,
                        COALESCE(c.DEB_NAME, '') AS DEB_NAME,
                        COALESCE(ci.DEB_TYPE, 0) AS DebType,
                        CASE 
                            WHEN COALESCE(ci.DEB_TYPE, 0) = 1 THEN (SELECT s.Crnumber FROM subgeneralinfo s WHERE s.DieselLinkAccount = c.deb_code LIMIT 1)
                            WHEN COALESCE(ci.DEB_TYPE, 0) = 2 THEN (SELECT s.Crnumber FROM subgeneralinfo s WHERE s.MaintenanceLinkAccount = c.deb_code LIMIT 1)
                            ELSE c.deb_code
                        END AS Acc,
                        CASE 
                            WHEN COALESCE(ci.DEB_TYPE, 0) = 1 THEN 2
                            WHEN COALESCE(ci.DEB_TYPE, 0) = 2 THEN 3
                            ELSE 0
                        END AS SysCategory
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    WHERE (@CustomerType IS NULL OR COALESCE(ci.DEB_TYPE, 0) = @CustomerType)
                )
                SELECT 
                    ct.DEB_CODE AS DebCode,
                    ct.DEB_NAME AS DebName,
                    ct.DebType AS CustomerType,
                    CASE 
                        WHEN ct.DebType = 1 THEN 'Diesel'
                        WHEN ct.DebType = 2 THEN 'Maintenance'
                        ELSE 'Customers'
                    END AS CustomerTypeName,
                    ROUND(SUM(COALESCE(sub.NetBal, 0)), 2) AS Balance,
                    SUM(COALESCE(sub.TxCount, 0)) AS TransactionCount
                FROM client_targets ct
                INNER JOIN (
                    SELECT 
                        a.ACCOUNT AS Acc,
                        a.SYSTEMTYPE AS SysType,
                        SUM(COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.CREDITAMOUNT, 0)) AS NetBal,
                        COUNT(*) AS TxCount
                    FROM audittrans a
                    WHERE a.TRANPERIOD <= @EffectivePeriod
                      AND a.TRANTYPE LIKE 'D%'
                    GROUP BY a.ACCOUNT, a.SYSTEMTYPE

                    UNION ALL

                    SELECT 
                        u.ACCOUNT AS Acc,
                        u.SYSTEMTYPE AS SysType,
                        -SUM(COALESCE(u.CREDITAMOUNT, 0) - COALESCE(u.DEBITAMOUNT, 0)) AS NetBal,
                        COUNT(*) AS TxCount
                    FROM unalltrans u
                    WHERE u.TRANPERIOD <= @EffectivePeriod
                      AND (u.TRANTYPE LIKE 'D%' OR u.TRANTYPE IN ('DE', 'DP', 'DR', 'DC'))
                    GROUP BY u.ACCOUNT, u.SYSTEMTYPE
                ) sub ON sub.Acc = ct.Acc AND (
                    (ct.SysCategory = 2 AND sub.SysType = 2) OR
                    (ct.SysCategory = 3 AND sub.SysType >= 3) OR
                    (ct.SysCategory = 0 AND sub.SysType IN (1, 4, 6))
                )
                GROUP BY ct.DEB_CODE, ct.DEB_NAME, ct.DebType
                HAVING ABS(SUM(COALESCE(sub.NetBal, 0))) > 0.005
                ORDER BY ct.DEB_NAME ASC;";

            // Dapper maps the result columns to the DTO by name and binds the anonymous object's
            // properties to @EffectivePeriod and @CustomerType.
            var rows = await conn.QueryAsync<SageEvolutionAccountOptionDto>(sql, new
            {
                EffectivePeriod = effectivePeriod,
                CustomerType = customerType
            });

            // The rows are materialised once, so Count and Sum below do not enumerate them twice.
            var list = rows.ToList();

            // The response echoes the period actually used, not the raw query value, so callers
            // can see the default.
            return Ok(new
            {
                period = effectivePeriod,
                periodLabel = FormatPeriodLabel(effectivePeriod),
                customerType = customerType,
                count = list.Count,
                totalBalance = Math.Round(list.Sum(a => a.Balance), 2),
                accounts = list
            });
        }
        catch (Exception ex)
        {
            // The exception's message goes back to the client in the detail field.
            return StatusCode(500, new { error = "Failed to load accounts for Sage Evolution AR opening balances", detail = ex.Message });
        }
    }
}
