/*
 * Builds the customer age analysis for one customer category in a single SQL round trip, then maps
 * each returned row to a CustomerAgeAnalysisRowDto with a risk label. The query lists every
 * customer of the category with its account and age group. It sums audited transactions per
 * account into a current bucket and older period buckets. It nets unallocated items per
 * transaction number and buckets each by its earliest period, then joins both results onto the
 * customer list. The caller supplies periods P0 to P6 and the history filter fragments; the
 * fragments are spliced into the SQL text, and every other value is sent as a Dapper parameter.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReportsController : ControllerBase
{
    // Customer Age Analysis for one customer category. The caller supplies the
    // tenant's history filter fragments for audittrans (alias a) and unalltrans (alias u).
    private async Task<List<CustomerAgeAnalysisRowDto>> ExecuteCategoryAgeAnalysisAsync(
        int debType,
        string sysFilterAudit,
        string sysFilterUnall,
        string accExpr,
        string categoryName,
        int p0, int p1, int p2, int p3, int p4, int p5, int p6,
        int? systemType)
    {
        // The connection is disposed when the method returns, after all rows have been read into
        // memory.
        using var conn = _dbConnectionFactory.CreateConnection();

        // Per-account sums over audittrans. DI rows add debit minus credit; rows of the six listed
        // types count as credits (credit minus debit). Buckets P1 to P5 take exact period matches,
        // and the last bucket takes everything up to P6. A credit is placed by its refperiod, or
        // by its tranperiod when refperiod is null or zero. Credits whose refperiod lies after P0
        // land in the bucket of their tranperiod instead. Example with P0=12 and P1=11: DI 100 in
        // period 11 and a credit of 40 posted in 12 with refperiod 11 give di_30=100 and
        // cr_ref_30=40.
        string auditSides = @"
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
                    SUM(CASE WHEN a.trantype IN ('DE','DC','DD','DB','DZ','DR') AND a.tranperiod <= @P6 AND a.refperiod > @P0 THEN a.Creditamount - a.debitamount ELSE 0 END) AS cr_fut_180";

        // Totals of the per-transaction unallocated nets, bucketed by each transaction's earliest
        // period, using the same P0 to P6 boundaries as the audited side. unallocated_disp is the
        // total with its sign flipped, so net credits show as a negative amount.
        string unallSides = @"
                    SUM(ubt.net_cr) AS unall_cr_total,
                    SUM(CASE WHEN ubt.orig_period = @P0 THEN ubt.net_cr ELSE 0 END) AS unall_cr_curr,
                    SUM(CASE WHEN ubt.orig_period = @P1 THEN ubt.net_cr ELSE 0 END) AS unall_cr_30,
                    SUM(CASE WHEN ubt.orig_period = @P2 THEN ubt.net_cr ELSE 0 END) AS unall_cr_60,
                    SUM(CASE WHEN ubt.orig_period = @P3 THEN ubt.net_cr ELSE 0 END) AS unall_cr_90,
                    SUM(CASE WHEN ubt.orig_period = @P4 THEN ubt.net_cr ELSE 0 END) AS unall_cr_120,
                    SUM(CASE WHEN ubt.orig_period = @P5 THEN ubt.net_cr ELSE 0 END) AS unall_cr_150,
                    SUM(CASE WHEN ubt.orig_period <= @P6 THEN ubt.net_cr ELSE 0 END) AS unall_cr_180,
                    -SUM(ubt.net_cr) AS unallocated_disp";

        // In client_map, agegroup is the group link flagged defage 'Y', or else the lowest
        // groupno. agedesc repeats that choice to look up the group description. Customers without
        // a clients row get Suspended 'N' and a credit limit of 0. unall_by_tranno treats rows
        // with a null TRANNO as single transactions keyed by AUTONO, and it drops groups whose net
        // is within 0.005 of zero. The final LEFT JOINs keep customers with no transactions, and
        // COALESCE turns their amounts into zeros. Example: di_total 500, cr_total 200 and
        // unallocated credits 50 give TotalAuditedBalance 300, UnallocatedAmount -50 and
        // NetBalanceDue 250.
        string query = $@"
                WITH client_map AS (
                    SELECT 
                        c.deb_code,
                        c.deb_name,
                        c.Deb_Type,
                        COALESCE(cl.SUSPENDED, 'N') AS Suspended,
                        c.DEB_CONTACT_PERSON1 AS ContactPerson,
                        c.DEB_TEL_NO1 AS TelNo,
                        COALESCE(c.DEB_STATEMENT_EMAIL, c.DEB_INVOICE_EMAIL) AS Email,
                        COALESCE(cl.CREDITLIMIT, 0) AS CreditLimit,
                        {accExpr} AS Acc,
                        (IFNULL((SELECT clg.groupno FROM clientlinkgroup clg WHERE clg.deb_code = c.Deb_Code AND clg.defage = 'Y' LIMIT 1),
                                (SELECT clg.groupno FROM clientlinkgroup clg WHERE clg.deb_code = c.Deb_Code ORDER BY clg.groupno LIMIT 1))) AS agegroup,
                        (SELECT cg.description FROM clientgroup cg WHERE cg.autono = (IFNULL((SELECT clg2.groupno FROM clientlinkgroup clg2 WHERE clg2.deb_code = c.Deb_Code AND clg2.defage = 'Y' LIMIT 1),
                                (SELECT clg2.groupno FROM clientlinkgroup clg2 WHERE clg2.deb_code = c.Deb_Code ORDER BY clg2.groupno LIMIT 1))) LIMIT 1) AS agedesc
                    FROM clients_info c
                    LEFT JOIN clients cl ON cl.DEB_CODE = c.DEB_CODE
                    WHERE c.deb_type = @DebType
                ),
                audit_agg AS (
                    SELECT 
                        a.ACCOUNT,
                        {auditSides}
                    FROM audittrans a USE INDEX (IDX_ACCOUNT)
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
                        MIN(u.tranperiod) AS orig_period,
                        MAX(u.tranperiod) AS last_period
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
                        {unallSides}
                    FROM unall_by_tranno ubt
                    GROUP BY ubt.ACCOUNT
                )
                SELECT 
                    cm.deb_code AS DebCode,
                    cm.deb_name AS DebName,
                    cm.Deb_Type AS CustomerType,
                    cm.Suspended,
                    cm.ContactPerson,
                    cm.TelNo,
                    cm.Email,
                    cm.CreditLimit,
                    cm.Acc,
                    cm.agegroup AS AgeGroup,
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
                ORDER BY cm.agegroup, cm.deb_code;";

        // Parameter names must match the @ placeholders in the query text, including those in the
        // caller's filter fragments.
        var param = new DynamicParameters();
        param.Add("DebType", debType);
        param.Add("P0", p0);
        param.Add("P1", p1);
        param.Add("P2", p2);
        param.Add("P3", p3);
        param.Add("P4", p4);
        param.Add("P5", p5);
        param.Add("P6", p6);
        // SystemType is bound only when a positive value is given, so a filter fragment can use
        // @SystemType only in that case.
        if (systemType.HasValue && systemType.Value > 0)
        {
            param.Add("SystemType", systemType.Value);
        }

        // commandTimeout is in seconds. The whole per-category aggregation runs as one statement.
        var rows = await conn.QueryAsync<dynamic>(query, param, commandTimeout: 120);
        var list = rows.ToList();

        // Rows keep the query order: age group, then customer code.
        var results = new List<CustomerAgeAnalysisRowDto>();

        foreach (var r in list)
        {
            // Each SQL value may come back null; it is read as 0 before conversion.
            decimal netBalance = Convert.ToDecimal(r.NetBalanceDue ?? 0);
            decimal totalAudited = Convert.ToDecimal(r.TotalAuditedBalance ?? 0);
            decimal unallocated = Convert.ToDecimal(r.UnallocatedAmount ?? 0);
            decimal cur = Convert.ToDecimal(r.CurrentAmount ?? 0);
            decimal days30 = Convert.ToDecimal(r.ThirtyDays ?? 0);
            decimal days60 = Convert.ToDecimal(r.SixtyDays ?? 0);
            decimal days90 = Convert.ToDecimal(r.NinetyDays ?? 0);
            decimal days120 = Convert.ToDecimal(r.OneTwentyDays ?? 0);
            decimal days150 = Convert.ToDecimal(r.OneFiftyDays ?? 0);
            decimal days180plus = Convert.ToDecimal(r.OneEightyPlusDays ?? 0);

            // Defaults to CURRENT with zero overdue days. This holds when only the current bucket,
            // or no bucket, holds more than 0.01.
            int overdueDays = 0;
            var risk = "CURRENT";
            // A net credit beyond one cent overrides every bucket. The other branches test from
            // the oldest bucket down, so the oldest non-trivial bucket decides. Example: days30=20
            // and days90=5 give 90_DAYS with 90 overdue days.
            if (netBalance < -0.01m)
            {
                risk = "CREDIT_BALANCE";
            }
            else if (days180plus > 0.01m)
            {
                // The 120, 150 and 180-plus buckets share the OVERDUE label and are told apart
                // only by OverdueDays.
                risk = "OVERDUE";
                overdueDays = 180;
            }
            else if (days150 > 0.01m)
            {
                risk = "OVERDUE";
                overdueDays = 150;
            }
            else if (days120 > 0.01m)
            {
                risk = "OVERDUE";
                overdueDays = 120;
            }
            else if (days90 > 0.01m)
            {
                risk = "90_DAYS";
                overdueDays = 90;
            }
            else if (days60 > 0.01m)
            {
                risk = "60_DAYS";
                overdueDays = 60;
            }
            else if (days30 > 0.01m)
            {
                risk = "30_DAYS";
                overdueDays = 30;
            }

            // CustomerType and CustomerTypeName come from the arguments, not from the row.
            // AgeGroup stays null when the customer has no group link. OneFiftyPlusDays adds the
            // 150 and 180-plus buckets together.
            results.Add(new CustomerAgeAnalysisRowDto
            {
                DebCode = Convert.ToString(r.DebCode) ?? "",
                DebName = Convert.ToString(r.DebName) ?? "",
                CustomerType = debType,
                CustomerTypeName = categoryName,
                Suspended = Convert.ToString(r.Suspended) ?? "N",
                ContactPerson = Convert.ToString(r.ContactPerson),
                TelNo = Convert.ToString(r.TelNo),
                Email = Convert.ToString(r.Email),
                CreditLimit = Convert.ToDecimal(r.CreditLimit ?? 0),
                Acc = Convert.ToString(r.Acc),
                AgeGroup = r.AgeGroup == null ? null : Convert.ToInt32(r.AgeGroup),
                AgeGroupDescription = Convert.ToString(r.AgeGroupDescription),
                CurrentAmount = cur,
                ThirtyDays = days30,
                SixtyDays = days60,
                NinetyDays = days90,
                OneTwentyDays = days120,
                OneFiftyDays = days150,
                OneEightyPlusDays = days180plus,
                OneFiftyPlusDays = days150 + days180plus,
                TotalAuditedBalance = totalAudited,
                UnallocatedAmount = unallocated,
                NetBalanceDue = netBalance,
                OverdueDays = overdueDays,
                RiskStatus = risk
            });
        }

        // Returns one entry per customer of the category, even when all amounts are zero; a
        // category with no customers gives an empty list.
        return results;
    }
}
