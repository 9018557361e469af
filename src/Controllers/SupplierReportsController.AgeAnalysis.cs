/*
 * Builds a supplier age analysis report for one yyyymm period. The endpoint loads suppliers,
 * optionally limited to one group, then runs three account-keyed queries against the same
 * connection: a net audited balance, a chronological list of audit transactions, and a net
 * unallocated amount. The results are gathered into case-insensitive dictionaries keyed by trimmed
 * account code. For each supplier, the helper-supplied account aliases look up those dictionaries.
 * The net due is handed with the open items to the bucket calculation, and the resulting rows are
 * filtered, sorted, grouped by subtype and returned with period labels and company details.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierReportsController : ControllerBase
    {
        /// <summary>
        /// Returns the age analysis as one JSON object holding the target period, labels for it and
        /// six prior periods, company info, per-subtype groups, an overall summary and the rows. A
        /// null or non-positive period falls back to the current month. A null or non-positive
        /// systemType or groupId applies no filter. Any exception becomes a 500 response carrying
        /// the exception message.
        /// </summary>
        [HttpGet("age-analysis")]
        public async Task<IActionResult> GetAgeAnalysis(
            [FromQuery] int? period = null,
            [FromQuery] int? systemType = null,
            [FromQuery] int? subtype = null,
            [FromQuery] string? search = null,
            [FromQuery] string? balanceFilter = "ALL",
            [FromQuery] int? groupId = null)
        {
            try
            {
                // The connection is disposed when the try block exits. It serves all four queries
                // in sequence, so no other query can run on it while one is awaited.
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Determine target period
                var now = DateTime.Today;
                // Periods are encoded as year times 100 plus month, so month 7 shows as 07 in the
                // last two digits. A period of 0 or less is treated the same as no period.
                int targetPeriod = period.HasValue && period.Value > 0 ? period.Value : (now.Year * 100 + now.Month);

                // Started before any query runs and awaited only just before the response is
                // built, so its work can overlap the database queries. Its tuple is read at the
                // end as Item1 for the company row and Item2 for the logo.
                var companyTask = GetCompanyInfoAsync();

                // p0 to p5 feed the bucket calculation. p6 appears only in the returned period
                // labels.
                int p0 = targetPeriod;
                int p1 = GetPriorPeriod(targetPeriod, 1);
                int p2 = GetPriorPeriod(targetPeriod, 2);
                int p3 = GetPriorPeriod(targetPeriod, 3);
                int p4 = GetPriorPeriod(targetPeriod, 4);
                int p5 = GetPriorPeriod(targetPeriod, 5);
                int p6 = GetPriorPeriod(targetPeriod, 6);

                // 2. Query list of suppliers (preventing duplicates from links table if group selected)
                string sysFilterAudit = systemType.HasValue && systemType.Value > 0 ? "AND a.SYSTEMTYPE = @SystemType" : "";
                // Each fragment is inserted into its SQL only under the same condition that adds
                // @SystemType to that query's parameters. Changing one condition without the other
                // leaves an unbound parameter or an unused one.
                string sysFilterUnall = systemType.HasValue && systemType.Value > 0 ? "AND u.SYSTEMTYPE = @SystemType" : "";

                // The Email column takes the non-blank address with the lowest AUTONO for the
                // supplier, matched on trimmed codes, and falls back to ''. CrName, SubTypes,
                // Suspended and CreditLimit are coalesced so later conversions never see null.
                string suppSql = @"
                    SELECT 
                        s.CRNUMBER AS CrNumber,
                        COALESCE(s.CRNAME, '') AS CrName,
                        COALESCE(s.SUBTYPES, 0) AS SubTypes,
                        COALESCE(s.SUSPENDED, 'N') AS Suspended,
                        s.GROUPNO AS GroupNo,
                        COALESCE(g.DESCRIPTION, '') AS GroupName,
                        COALESCE(s.CRE_CONTACT, '') AS ContactPerson,
                        COALESCE(s.CRE_TEL_NO1, '') AS TelNo,
                        COALESCE(s.TOTALCL, 0) AS CreditLimit,
                        COALESCE(
                            (SELECT se.MAILADDRESS FROM subsemail se WHERE TRIM(se.SUBCODE) = TRIM(s.CRNUMBER) AND se.MAILADDRESS IS NOT NULL AND TRIM(se.MAILADDRESS) != '' ORDER BY se.AUTONO ASC LIMIT 1),
                            ''
                        ) AS Email
                    FROM subgeneralinfo s
                    LEFT JOIN subgroup g ON s.GROUPNO = g.AUTONO";

                // The inner join drops every supplier with no link row for the chosen group. It
                // must be appended before the ORDER BY below for the SQL to stay valid.
                if (groupId.HasValue && groupId.Value > 0)
                {
                    suppSql += @"
                        INNER JOIN supplier_age_analysis_links l ON TRIM(s.CRNUMBER) = TRIM(l.crnumber) AND l.group_id = @GroupId";
                }

                // This ordering is not the final one; rows are resorted by net due later.
                suppSql += " ORDER BY s.CRNAME ASC;";

                var suppParams = new DynamicParameters();
                // GroupId is bound only when the join that references it was appended.
                if (groupId.HasValue && groupId.Value > 0)
                {
                    suppParams.Add("GroupId", groupId.Value);
                }

                var suppRows = (await conn.QueryAsync<dynamic>(suppSql, suppParams)).ToList();

                // 3. Fetch Audit Transactions for target period and older, grouped by account
                string auditSql = $@"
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
                            ELSE 0 END) AS NetAudited
                    FROM audittrans a
                    WHERE a.ACCOUNT IS NOT NULL AND TRIM(a.ACCOUNT) != ''
                      AND a.TRANTYPE LIKE 'C%'
                      AND a.TRANPERIOD <= @P0
                      {sysFilterAudit}
                    GROUP BY TRIM(a.ACCOUNT);";

                // For each account, NetAudited sums credit minus debit when either of those
                // amounts is nonzero. Otherwise it adds SUBTOTAL plus VATAMOUNT for CI and CD,
                // subtracts it for the other listed types, and adds 0 for the rest. For example,
                // credit 100 and debit 0 give 100, while a CI row with zero debit and credit,
                // subtotal 100 and VAT 15 gives 115. Only C-prefixed types up to p0 are read.
                var auditParams = new DynamicParameters();
                auditParams.Add("P0", p0);
                if (systemType.HasValue && systemType.Value > 0)
                {
                    auditParams.Add("SystemType", systemType.Value);
                }

                // The same parameter object is reused for the transaction list query below, since
                // both queries bind P0 and, when filtered, SystemType.
                var auditRows = (await conn.QueryAsync<dynamic>(auditSql, auditParams)).ToList();

                // The dictionary ignores case, while the SQL grouping is on the trimmed account
                // text. If two codes differ only in case, the first row kept wins and the later
                // one is skipped.
                var auditDict = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in auditRows)
                {
                    string acc = row.AccountCode?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(acc) && !auditDict.ContainsKey(acc))
                    {
                        auditDict[acc] = row;
                    }
                }

                // 4. Fetch Individual Audit Invoices sorted by transaction date
                string auditInvSql = $@"
                    SELECT 
                        TRIM(a.ACCOUNT) AS AccountCode,
                        a.AUTONO AS AutoNo,
                        a.TRANDATE AS TranDate,
                        COALESCE(a.TRANPERIOD, 0) AS Period,
                        COALESCE(TRIM(a.TRANTYPE), '') AS TranType,
                        COALESCE(TRIM(a.TRANNO), '') AS TranNo,
                        COALESCE(TRIM(a.LINKEDINVNO), '') AS LinkedInvNo,
                        COALESCE(TRIM(a.REASON), '') AS Reason,
                        COALESCE(a.SUBTOTAL, 0) AS Subtotal,
                        COALESCE(a.VATAMOUNT, 0) AS VatAmount,
                        COALESCE(a.DEBITAMOUNT, 0) AS DebitAmount,
                        COALESCE(a.CREDITAMOUNT, 0) AS CreditAmount
                    FROM audittrans a
                    WHERE a.ACCOUNT IS NOT NULL AND TRIM(a.ACCOUNT) != ''
                      AND a.TRANTYPE IN ('CI', 'CD', 'CE', 'CP', 'CC', 'CR', 'CJ', 'CZ', 'CB', 'DB', 'DZ')
                      AND a.TRANPERIOD <= @P0
                      {sysFilterAudit}
                    ORDER BY a.TRANDATE ASC, a.AUTONO ASC;";

                // Rows come back ordered by TRANDATE and then AUTONO. Each account's list below is
                // filled in that order, so every list stays chronological with ties broken by
                // AUTONO.
                var auditInvRows = (await conn.QueryAsync<dynamic>(auditInvSql, auditParams)).ToList();
                // Unlike the single-row dictionaries, each account keeps every transaction row,
                // with blank account codes skipped.
                var openItemDict = new Dictionary<string, List<dynamic>>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in auditInvRows)
                {
                    string acc = row.AccountCode?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(acc))
                    {
                        if (!openItemDict.TryGetValue(acc, out var list))
                        {
                            list = new List<dynamic>();
                            openItemDict[acc] = list;
                        }
                        list.Add(row);
                    }
                }

                // 5. Fetch UnallTrans Net Payments grouped and aggregated by account and TRANNO
                string unallSql = $@"
                    WITH unall_by_tranno AS (
                        SELECT 
                            TRIM(u.ACCOUNT) AS AccountCode,
                            COALESCE(TRIM(u.TRANNO), CONCAT('UNALL_', u.AUTONO)) AS TranNo,
                            SUM(COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0)) AS NetPayment
                        FROM unalltrans u
                        WHERE u.ACCOUNT IS NOT NULL AND TRIM(u.ACCOUNT) != ''
                          AND (u.TRANTYPE LIKE 'C%' OR u.TRANTYPE IN ('CE', 'CP', 'CC', 'CI'))
                          AND (u.TRANPERIOD <= @P0 OR u.TRANPERIOD IS NULL)
                          {sysFilterUnall}
                        GROUP BY TRIM(u.ACCOUNT), COALESCE(TRIM(u.TRANNO), CONCAT('UNALL_', u.AUTONO))
                        HAVING ABS(SUM(COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0))) > 0.005
                    )
                    SELECT 
                        AccountCode,
                        SUM(NetPayment) AS UnallocatedPayment
                    FROM unall_by_tranno
                    GROUP BY AccountCode;";

                // The inner query nets debit minus credit per account and transaction number. A
                // null TRANNO is replaced by 'UNALL_' plus AUTONO, so each such row forms its own
                // group. Groups whose net lies within 0.005 of zero are discarded before the
                // per-account sum. For example, debits of 200 and credits of 200 on one TRANNO
                // vanish, while a lone debit of 300 contributes 300. Rows with a null TRANPERIOD
                // are included regardless of p0.
                var unallParams = new DynamicParameters();
                unallParams.Add("P0", p0);
                if (systemType.HasValue && systemType.Value > 0)
                {
                    unallParams.Add("SystemType", systemType.Value);
                }

                var unallRows = (await conn.QueryAsync<dynamic>(unallSql, unallParams)).ToList();

                var unallDict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in unallRows)
                {
                    string acc = row.AccountCode?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(acc) && !unallDict.ContainsKey(acc))
                    {
                        // A null sum converts to 0, so every stored value is a decimal.
                        unallDict[acc] = Convert.ToDecimal(row.UnallocatedPayment ?? 0);
                    }
                }

                // 6. Calculate Aging Buckets per Supplier
                var resultRows = new List<SupplierAgeAnalysisRowDto>();

                // Each supplier becomes one row. The subtype filter runs first, so a skipped
                // supplier never reaches the bucket calculation.
                foreach (var suppRow in suppRows)
                {
                    string crNumber = (string)suppRow.CrNumber;
                    // COALESCE in the query already turns a null name into '', so the fallback to
                    // the account number applies only if a null still arrives.
                    string crName = (string)suppRow.CrName ?? crNumber;
                    int subTypes = Convert.ToInt32(suppRow.SubTypes ?? 0);

                    // A supplied subtype must match exactly. Subtype 0 is a real filter value
                    // here, unlike systemType and groupId, where 0 means no filter.
                    if (subtype.HasValue && subTypes != subtype.Value)
                        continue;

                    decimal currentVal = 0m;
                    decimal thirtyVal = 0m;
                    decimal sixtyVal = 0m;
                    decimal ninetyVal = 0m;
                    decimal oneTwentyVal = 0m;
                    decimal oneFiftyVal = 0m;
                    decimal oneEightyPlusVal = 0m;

                    // The aliases are used in two different ways. The audited balance and the open
                    // items take the first alias that matches, while unallocated amounts are
                    // summed over every alias that matches.
                    var aliases = GetAccountAliases(crNumber);

                    // Net audited balance
                    dynamic? auditRow = null;
                    foreach (var alias in aliases)
                    {
                        if (auditDict.TryGetValue(alias, out auditRow))
                            break;
                    }

                    // Unallocated payments
                    decimal unallPayment = 0m;
                    foreach (var alias in aliases)
                    {
                        if (unallDict.TryGetValue(alias, out decimal val))
                            unallPayment += val;
                    }

                    // A supplier with no audit row has an audited balance of 0, so the net due can
                    // still go negative from unallocated payments alone.
                    decimal totalAuditedBalance = auditRow != null ? Convert.ToDecimal(auditRow.NetAudited ?? 0) : 0m;
                    
                    // Net Calculated Due = Total Audited - Unallocated (Reduces owing!)
                    decimal calculatedNetDue = totalAuditedBalance - unallPayment;

                    // Open items stay null when no alias matches; that null is passed on as it is.
                    List<dynamic>? openItems = null;
                    foreach (var alias in aliases)
                    {
                        if (openItemDict.TryGetValue(alias, out var lst))
                        {
                            openItems = lst;
                            break;
                        }
                    }

                    (currentVal, thirtyVal, sixtyVal, ninetyVal, oneTwentyVal, oneFiftyVal, oneEightyPlusVal) = CalculateOpenItemAgingBuckets(
                        openItems, p0, p1, p2, p3, p4, p5, calculatedNetDue
                    );

                    // This merges the 150 and 180-plus buckets. For example, 40 and 60 give 100,
                    // and that combined figure drives the OVERDUE test.
                    decimal oneFiftyPlusVal2 = oneFiftyVal + oneEightyPlusVal;
                    int overdueDays = 0;
                    string riskStatus = "CURRENT";
                    
                    // Status checks run in priority order with a 0.01 tolerance. A net due below
                    // -0.01 yields DEBIT_BALANCE whatever the buckets hold. Otherwise the oldest
                    // bucket above 0.01 decides the status, and a row with nothing past current
                    // stays CURRENT with 0 overdue days.
                    if (calculatedNetDue < -0.01m)
                    {
                        riskStatus = "DEBIT_BALANCE";
                    }
                    else if (oneFiftyPlusVal2 > 0.01m || oneTwentyVal > 0.01m)
                    {
                        riskStatus = "OVERDUE";
                        // For example, 0 in the 150-plus buckets and 50 in the 120 bucket gives
                        // 120. Any amount above 0.01 in the 150-plus buckets gives 150.
                        overdueDays = oneFiftyPlusVal2 > 0.01m ? 150 : 120;
                    }
                    else if (ninetyVal > 0.01m)
                    {
                        riskStatus = "90_DAYS";
                        overdueDays = 90;
                    }
                    else if (sixtyVal > 0.01m)
                    {
                        riskStatus = "60_DAYS";
                        overdueDays = 60;
                    }
                    else if (thirtyVal > 0.01m)
                    {
                        riskStatus = "30_DAYS";
                        overdueDays = 30;
                    }

                    // GroupNo stays null when the supplier has no group. The other text fields
                    // default to '' or 'N' so the output never carries null for them.
                    resultRows.Add(new SupplierAgeAnalysisRowDto
                    {
                        CrNumber = crNumber,
                        CrName = crName,
                        SubTypes = subTypes,
                        SubTypeName = ResolveSubTypeName(subTypes),
                        Suspended = suppRow.Suspended?.ToString() ?? "N",
                        ContactPerson = suppRow.ContactPerson?.ToString() ?? "",
                        TelNo = suppRow.TelNo?.ToString() ?? "",
                        Email = suppRow.Email?.ToString() ?? "",
                        CreditLimit = Convert.ToDecimal(suppRow.CreditLimit ?? 0),
                        GroupNo = suppRow.GroupNo != null ? Convert.ToInt32(suppRow.GroupNo) : null,
                        GroupName = suppRow.GroupName?.ToString() ?? "",
                        CurrentAmount = currentVal,
                        ThirtyDays = thirtyVal,
                        SixtyDays = sixtyVal,
                        NinetyDays = ninetyVal,
                        OneTwentyDays = oneTwentyVal,
                        OneFiftyDays = oneFiftyVal,
                        OneEightyPlusDays = oneEightyPlusVal,
                        OneFiftyPlusDays = oneFiftyPlusVal2,
                        TotalAuditedBalance = totalAuditedBalance,
                        UnallocatedAmount = unallPayment,
                        NetBalanceDue = calculatedNetDue,
                        OverdueDays = overdueDays,
                        RiskStatus = riskStatus
                    });
                }

                // 7. Filter by search and balance filter
                var filtered = resultRows.Where(r => 
                    Math.Abs(r.NetBalanceDue) > 0.01m || 
                    Math.Abs(r.TotalAuditedBalance) > 0.01m || 
                    Math.Abs(r.UnallocatedAmount) > 0.01m);

                // Before this step, rows whose net due, audited balance and unallocated amount are
                // all within 0.01 of zero are dropped. Search is a case-insensitive substring test
                // on the trimmed, lowercased query across the number, name, contact, phone, email
                // and group name.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    var q = search.Trim().ToLowerInvariant();
                    filtered = filtered.Where(r => 
                        r.CrNumber.ToLowerInvariant().Contains(q) || 
                        r.CrName.ToLowerInvariant().Contains(q) ||
                        (r.ContactPerson != null && r.ContactPerson.ToLowerInvariant().Contains(q)) ||
                        (r.TelNo != null && r.TelNo.ToLowerInvariant().Contains(q)) ||
                        (r.Email != null && r.Email.ToLowerInvariant().Contains(q)) ||
                        (r.GroupName != null && r.GroupName.ToLowerInvariant().Contains(q))
                    );
                }

                // The comparison is exact and case-sensitive. 'ALL', null and any unrecognised
                // value leave the rows unfiltered.
                if (balanceFilter == "PAYABLE_ONLY")
                {
                    filtered = filtered.Where(r => r.NetBalanceDue > 0.01m);
                }
                else if (balanceFilter == "DEBIT_ONLY")
                {
                    filtered = filtered.Where(r => r.NetBalanceDue < -0.01m);
                }

                // Rows are sorted by largest amount owed first, with ties broken by name.
                // Materialising the list here runs the deferred filters once for the groups, the
                // summary and the response.
                var filteredList = filtered.OrderByDescending(r => r.NetBalanceDue).ThenBy(r => r.CrName).ToList();

                // Groups are ordered by subtype number and summed from the filtered rows.
                // OverdueCount counts only rows at 60 days or more, so 30_DAYS rows are excluded;
                // OVERDUE rows count at 120 or 150.
                var groups = filteredList
                    .GroupBy(r => r.SubTypes)
                    .OrderBy(g => g.Key)
                    .Select(g => new
                    {
                        SubTypes = g.Key,
                        SubTypeName = ResolveSubTypeName(g.Key),
                        Count = g.Count(),
                        Summary = new
                        {
                            CurrentAmount = g.Sum(x => x.CurrentAmount),
                            ThirtyDays = g.Sum(x => x.ThirtyDays),
                            SixtyDays = g.Sum(x => x.SixtyDays),
                            NinetyDays = g.Sum(x => x.NinetyDays),
                            OneTwentyDays = g.Sum(x => x.OneTwentyDays),
                            OneFiftyDays = g.Sum(x => x.OneFiftyDays),
                            OneEightyPlusDays = g.Sum(x => x.OneEightyPlusDays),
                            OneFiftyPlusDays = g.Sum(x => x.OneFiftyPlusDays),
                            TotalAuditedBalance = g.Sum(x => x.TotalAuditedBalance),
                            UnallocatedAmount = g.Sum(x => x.UnallocatedAmount),
                            NetBalanceDue = g.Sum(x => x.NetBalanceDue),
                            OverdueCount = g.Count(x => x.OverdueDays >= 60)
                        }
                    }).ToList();

                // Totals cover every filtered row across all subtypes. They therefore equal the
                // sum of the group summaries.
                var summary = new SupplierAgeAnalysisSummaryDto
                {
                    TotalAccounts = filteredList.Count,
                    OverdueAccounts = filteredList.Count(r => r.OverdueDays >= 60),
                    TotalCurrent = filteredList.Sum(r => r.CurrentAmount),
                    Total30Days = filteredList.Sum(r => r.ThirtyDays),
                    Total60Days = filteredList.Sum(r => r.SixtyDays),
                    Total90Days = filteredList.Sum(r => r.NinetyDays),
                    Total120Days = filteredList.Sum(r => r.OneTwentyDays),
                    Total150Days = filteredList.Sum(r => r.OneFiftyDays),
                    Total180PlusDays = filteredList.Sum(r => r.OneEightyPlusDays),
                    Total150PlusDays = filteredList.Sum(r => r.OneFiftyPlusDays),
                    TotalAuditedBalance = filteredList.Sum(r => r.TotalAuditedBalance),
                    TotalUnallocated = filteredList.Sum(r => r.UnallocatedAmount),
                    TotalNetBalance = filteredList.Sum(r => r.NetBalanceDue)
                };

                // The company row may be null, in which case every company field below falls back
                // to ''.
                var compInfo = await companyTask;
                dynamic? company = compInfo.Item1;

                // The address parts are joined with single spaces and only the ends are trimmed. A
                // blank middle part leaves a double space, so parts A, blank, C and D give "A  C
                // D".
                return Ok(new
                {
                    targetPeriod,
                    targetPeriodLabel = FormatPeriodLabel(targetPeriod),
                    periods = new
                    {
                        p0, p0Label = FormatPeriodLabel(p0),
                        p1, p1Label = FormatPeriodLabel(p1),
                        p2, p2Label = FormatPeriodLabel(p2),
                        p3, p3Label = FormatPeriodLabel(p3),
                        p4, p4Label = FormatPeriodLabel(p4),
                        p5, p5Label = FormatPeriodLabel(p5),
                        p6, p6Label = FormatPeriodLabel(p6)
                    },
                    companyInfo = new
                    {
                        name = Convert.ToString(company?.COMPANYNAME ?? ""),
                        registration = Convert.ToString(company?.COMPANYREG ?? ""),
                        vatNumber = Convert.ToString(company?.COMPANYVAT ?? ""),
                        telephone = Convert.ToString(company?.COMPANYTEL ?? ""),
                        fax = Convert.ToString(company?.COMPANYFAX ?? ""),
                        email = Convert.ToString(company?.compemail ?? company?.emailaddress ?? ""),
                        address = string.Format("{0} {1} {2} {3}", company?.ADDRESS1 ?? "", company?.ADDRESS2 ?? "", company?.ADDRESS3 ?? "", company?.ADDRESSCODE ?? "").Trim(),
                        postalAddress = string.Format("{0} {1} {2}", company?.POSTALADDRESS1 ?? "", company?.POSTALADDRESS2 ?? "", company?.POSTALCODE ?? "").Trim(),
                        logoBase64 = compInfo.Item2
                    },
                    groups,
                    summary,
                    rows = filteredList
                });
            }
            catch (Exception ex)
            {
                // Failures from any query, from a conversion or from awaiting the company task all
                // end here with the message in details.
                return StatusCode(500, new { error = "Failed to calculate supplier age analysis", details = ex.Message });
            }
        }
    }
}
