/*
 * Builds the age analysis for one customer type by running a single MySQL query through Dapper and
 * mapping each result row to an AgeAnalysisLineItem. The query lists the customers of that type,
 * totals their audited invoices and credits into period buckets, and takes away unallocated
 * credits grouped by transaction number. The caller passes the period numbers, plus three SQL
 * fragments that are spliced into the query text instead of being bound as parameters. After the
 * query, each row is given an overdue-days value, which is its oldest bucket holding a positive
 * amount. A query or mapping error is logged and does not propagate, and the method then returns
 * the rows it had built so far.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using Dapper;
using FluentFTP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Models.DTOs;

namespace Talnomex.Dashboard.Backend.Services;

public partial class AutoReportPdfService : IAutoReportPdfService
{
    private async Task<List<AgeAnalysisLineItem>> QueryCustomerCategoryAgingAsync(
        IDbConnection conn,
        int debType,
        string sysFilterAudit,
        string sysFilterUnall,
        string accExpr,
        string categoryName,
        int periodCurr,
        int periodMin30,
        int periodMin60,
        int periodMin90,
        int periodMin120,
        int periodMin150,
        int periodMin180)
    {
        // client_map picks the customers and their account keys, and agedesc uses the group marked
        // defage = 'Y', else the lowest groupno. In audit_agg, invoices (DI) fall into a bucket by
        // tranperiod. Credits of the listed types fall into a bucket by refperiod, or by
        // tranperiod when refperiod is null or 0, and count only if posted up to @P0. cr_fut takes
        // away credits posted in the bucket's period that reference a period after @P0. For
        // example, an invoice of 1000 in @P0 and a payment of 300 referencing @P0 leave 700
        // current. unall_by_tranno nets each transaction number and drops those whose absolute net
        // is 0.005 or less. It buckets the rest by their earliest period. unallocated_disp negates
        // the credit total, so credits show as negative. The LEFT JOINs keep a row for every
        // customer with no transactions, and COALESCE turns that row's amounts into zeros.
        var sql = $@"
                WITH client_map AS (
                    SELECT 
                        c.deb_code,
                        c.deb_name,
                        c.Deb_Type,
                        COALESCE(cl.SUSPENDED, 'N') AS Suspended,
                        {accExpr} AS Acc,
                        (SELECT cg.description FROM clientgroup cg WHERE cg.autono = (IFNULL((SELECT clg2.groupno FROM clientlinkgroup clg2 WHERE clg2.deb_code = c.Deb_Code AND clg2.defage = 'Y' LIMIT 1),
                                (SELECT clg2.groupno FROM clientlinkgroup clg2 WHERE clg2.deb_code = c.Deb_Code ORDER BY clg2.groupno LIMIT 1))) LIMIT 1) AS agedesc
                    FROM clients_info c
                    LEFT JOIN clients cl ON cl.DEB_CODE = c.DEB_CODE
                    WHERE c.deb_type = @DebType
                ),
                audit_agg AS (
                    SELECT 
                        a.ACCOUNT,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod <= @P0 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_total,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod <= @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_total,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod = @P0 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_curr,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND (a.refperiod = @P0 OR (COALESCE(a.refperiod, 0) = 0 AND a.tranperiod = @P0)) AND a.tranperiod <= @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_ref_curr,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod = @P0 AND a.refperiod > @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_fut_curr,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod = @P1 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_30,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND (a.refperiod = @P1 OR (COALESCE(a.refperiod, 0) = 0 AND a.tranperiod = @P1)) AND a.tranperiod <= @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_ref_30,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod = @P1 AND a.refperiod > @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_fut_30,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod = @P2 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_60,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND (a.refperiod = @P2 OR (COALESCE(a.refperiod, 0) = 0 AND a.tranperiod = @P2)) AND a.tranperiod <= @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_ref_60,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod = @P2 AND a.refperiod > @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_fut_60,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod = @P3 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_90,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND (a.refperiod = @P3 OR (COALESCE(a.refperiod, 0) = 0 AND a.tranperiod = @P3)) AND a.tranperiod <= @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_ref_90,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod = @P3 AND a.refperiod > @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_fut_90,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod = @P4 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_120,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND (a.refperiod = @P4 OR (COALESCE(a.refperiod, 0) = 0 AND a.tranperiod = @P4)) AND a.tranperiod <= @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_ref_120,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod = @P4 AND a.refperiod > @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_fut_120,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod = @P5 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_150,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND (a.refperiod = @P5 OR (COALESCE(a.refperiod, 0) = 0 AND a.tranperiod = @P5)) AND a.tranperiod <= @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_ref_150,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod = @P5 AND a.refperiod > @P0 THEN a.creditamount - a.debitamount ELSE 0 END) AS cr_fut_150,
                        SUM(CASE WHEN a.trantype = 'DI' AND a.tranperiod <= @P6 THEN a.Debitamount - a.creditamount ELSE 0 END) AS di_180,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND (a.refperiod > 0 AND a.refperiod <= @P6 OR (COALESCE(a.refperiod, 0) = 0 AND a.tranperiod <= @P6)) AND a.tranperiod <= @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_ref_180,
                        SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod <= @P6 AND a.refperiod > @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_fut_180
                    FROM audittrans a
                    JOIN client_map cm ON cm.Acc = a.ACCOUNT
                    WHERE {sysFilterAudit}
                      AND (a.tranperiod <= @P0 OR a.refperiod <= @P0)
                    GROUP BY a.ACCOUNT
                ),
                unall_by_tranno AS (
                    SELECT 
                        u.ACCOUNT,
                        COALESCE(TRIM(u.TRANNO), CONCAT('UNALL_', u.AUTONO)) AS tranno,
                        SUM(u.creditamount - u.debitamount) AS net_cr,
                        MIN(u.tranperiod) AS orig_period
                    FROM unalltrans u
                    JOIN client_map cm ON cm.Acc = u.ACCOUNT
                    WHERE u.trantype <> 'DI'
                      AND {sysFilterUnall}
                      AND u.tranperiod <= @P0
                    GROUP BY u.ACCOUNT, COALESCE(TRIM(u.TRANNO), CONCAT('UNALL_', u.AUTONO))
                    HAVING ABS(SUM(u.creditamount - u.debitamount)) > 0.005
                ),
                unall_agg AS (
                    SELECT 
                        ubt.ACCOUNT,
                        SUM(ubt.net_cr) AS unall_cr_total,
                        SUM(CASE WHEN ubt.orig_period = @P0 THEN ubt.net_cr ELSE 0 END) AS unall_cr_curr,
                        SUM(CASE WHEN ubt.orig_period = @P1 THEN ubt.net_cr ELSE 0 END) AS unall_cr_30,
                        SUM(CASE WHEN ubt.orig_period = @P2 THEN ubt.net_cr ELSE 0 END) AS unall_cr_60,
                        SUM(CASE WHEN ubt.orig_period = @P3 THEN ubt.net_cr ELSE 0 END) AS unall_cr_90,
                        SUM(CASE WHEN ubt.orig_period = @P4 THEN ubt.net_cr ELSE 0 END) AS unall_cr_120,
                        SUM(CASE WHEN ubt.orig_period = @P5 THEN ubt.net_cr ELSE 0 END) AS unall_cr_150,
                        SUM(CASE WHEN ubt.orig_period <= @P6 THEN ubt.net_cr ELSE 0 END) AS unall_cr_180,
                        -SUM(ubt.net_cr) AS unallocated_disp
                    FROM unall_by_tranno ubt
                    GROUP BY ubt.ACCOUNT
                )
                SELECT 
                    cm.deb_code AS DebCode,
                    cm.deb_name AS DebName,
                    cm.Suspended,
                    cm.agedesc AS AgeGroupDescription,
                    COALESCE(aa.di_total, 0) - COALESCE(aa.cr_total, 0) AS TotalAuditedBalance,
                    COALESCE(ua.unallocated_disp, 0) AS UnallocatedAmount,
                    COALESCE(aa.di_total, 0) - COALESCE(aa.cr_total, 0) - COALESCE(ua.unall_cr_total, 0) AS NetBalanceDue,
                    COALESCE(aa.di_curr, 0) - COALESCE(aa.cr_ref_curr, 0) - COALESCE(aa.cr_fut_curr, 0) - COALESCE(ua.unall_cr_curr, 0) AS CurrentAmount,
                    COALESCE(aa.di_30, 0) - COALESCE(aa.cr_ref_30, 0) - COALESCE(aa.cr_fut_30, 0) - COALESCE(ua.unall_cr_30, 0) AS ThirtyDays,
                    COALESCE(aa.di_60, 0) - COALESCE(aa.cr_ref_60, 0) - COALESCE(aa.cr_fut_60, 0) - COALESCE(ua.unall_cr_60, 0) AS SixtyDays,
                    COALESCE(aa.di_90, 0) - COALESCE(aa.cr_ref_90, 0) - COALESCE(aa.cr_fut_90, 0) - COALESCE(ua.unall_cr_90, 0) AS NinetyDays,
                    COALESCE(aa.di_120, 0) - COALESCE(aa.cr_ref_120, 0) - COALESCE(aa.cr_fut_120, 0) - COALESCE(ua.unall_cr_120, 0) AS OneTwentyDays,
                    COALESCE(aa.di_150, 0) - COALESCE(aa.cr_ref_150, 0) - COALESCE(aa.cr_fut_150, 0) - COALESCE(ua.unall_cr_150, 0) AS OneFiftyDays,
                    COALESCE(aa.di_180, 0) - COALESCE(aa.cr_ref_180, 0) - COALESCE(aa.cr_fut_180, 0) - COALESCE(ua.unall_cr_180, 0) AS OneEightyPlusDays
                FROM client_map cm
                LEFT JOIN audit_agg aa ON aa.ACCOUNT = cm.Acc
                LEFT JOIN unall_agg ua ON ua.ACCOUNT = cm.Acc
                ORDER BY cm.deb_code;";

        var result = new List<AgeAnalysisLineItem>();

        try
        {
            // The rows come back as dynamic objects, so the column aliases in the SELECT must
            // match the property names read below. commandTimeout is in seconds, which allows up
            // to two minutes for this query.
            var data = await conn.QueryAsync<dynamic>(sql, new
            {
                DebType = debType,
                P0 = periodCurr,
                P1 = periodMin30,
                P2 = periodMin60,
                P3 = periodMin90,
                P4 = periodMin120,
                P5 = periodMin150,
                P6 = periodMin180
            }, commandTimeout: 120);

            foreach (var row in data)
            {
                // Each column can be null or a database numeric type. `?? 0` guards against null
                // before Convert.ToDecimal turns the value into a decimal.
                decimal netBalanceDue = Convert.ToDecimal(row.NetBalanceDue ?? 0);
                decimal totalAuditedBalance = Convert.ToDecimal(row.TotalAuditedBalance ?? 0);
                decimal unallocatedAmount = Convert.ToDecimal(row.UnallocatedAmount ?? 0);
                decimal current = Convert.ToDecimal(row.CurrentAmount ?? 0);
                decimal thirty = Convert.ToDecimal(row.ThirtyDays ?? 0);
                decimal sixty = Convert.ToDecimal(row.SixtyDays ?? 0);
                decimal ninety = Convert.ToDecimal(row.NinetyDays ?? 0);
                decimal onetwenty = Convert.ToDecimal(row.OneTwentyDays ?? 0);
                decimal onefifty = Convert.ToDecimal(row.OneFiftyDays ?? 0);
                decimal oneeighty = Convert.ToDecimal(row.OneEightyPlusDays ?? 0);

                // Overdue days stay 0 unless the net balance due is at least 0.01. When it is, the
                // oldest bucket above 0.01 sets the value. For example, a net of 500 with 200 in
                // SixtyDays and nothing older gives 60. A positive net whose only amount is
                // current, or sits in buckets of 0.01 or less, stays 0.
                int maxDays = 0;
                if (netBalanceDue >= 0.01m)
                {
                    if (oneeighty > 0.01m) maxDays = 180;
                    else if (onefifty > 0.01m) maxDays = 150;
                    else if (onetwenty > 0.01m) maxDays = 120;
                    else if (ninety > 0.01m) maxDays = 90;
                    else if (sixty > 0.01m) maxDays = 60;
                    else if (thirty > 0.01m) maxDays = 30;
                    else maxDays = 0;
                }

                // OneFiftyPlusDays joins the 150-day and 180-plus buckets, so 40 and 60 are shown
                // as 100. Meanwhile OverdueDays can still say 180, because it was worked out from
                // the separate buckets. CategoryId and CategoryName come straight from the
                // arguments and not from the row.
                result.Add(new AgeAnalysisLineItem
                {
                    AccountCode = Convert.ToString(row.DebCode ?? "") ?? "",
                    AccountName = Convert.ToString(row.DebName ?? "") ?? "",
                    CategoryId = debType,
                    CategoryName = categoryName,
                    GroupDesc = Convert.ToString(row.AgeGroupDescription ?? ""),
                    Suspended = Convert.ToString(row.Suspended ?? "N") ?? "N",
                    OverdueDays = maxDays,
                    CurrentAmount = current,
                    ThirtyDays = thirty,
                    SixtyDays = sixty,
                    NinetyDays = ninety,
                    OneTwentyDays = onetwenty,
                    OneFiftyPlusDays = onefifty + oneeighty,
                    TotalAuditedBalance = totalAuditedBalance,
                    UnallocatedAmount = unallocatedAmount,
                    NetBalanceDue = netBalanceDue
                });
            }
        }
        catch (Exception ex)
        {
            // The exception is logged as a warning and not rethrown. So the caller gets an empty
            // or partial list and cannot tell it apart from a category with fewer customers. If
            // the query itself fails, nothing has been added, and the list is empty.
            _logger.LogWarning(ex, "Customer Age Analysis category {Cat} query warning: {Message}", categoryName, ex.Message);
        }

        // The list keeps the deb_code order from the query's ORDER BY, since rows are added one by
        // one in that order.
        return result;
    }
}
