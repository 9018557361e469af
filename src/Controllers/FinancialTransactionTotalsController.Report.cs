/*
 * Serves a GET report that totals financial transactions from the audittrans and unalltrans
 * tables. The report covers one period, a date range or an open-ended start date, and can be
 * narrowed by system numbers and transaction types. GetReport builds one shared set of WHERE
 * clauses and Dapper parameters and runs a grouped totals query over both tables. It then folds
 * each returned row into per-system groups, report-wide grand totals and per-type customer and
 * supplier buckets. When includeDetails is set, a second query with the same filters fetches
 * individual transactions and attaches them to the matching system and type entries; any exception
 * becomes a 500 response.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FinancialTransactionTotalsController : ControllerBase
    {
        /// <summary>
        /// Every query parameter is optional, and with none given the report covers the current
        /// calendar month. systems and tranTypes are comma-separated lists, as in
        /// systems=1,3&amp;tranTypes=DI,DC, and includeDetails adds the per-transaction query.
        /// </summary>
        [HttpGet("report")]
        public async Task<IActionResult> GetReport(
            [FromQuery] int? period = null,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] string? systems = null,
            [FromQuery] string? tranTypes = null,
            [FromQuery] bool includeDetails = false,
            [FromQuery] string? search = null
        )
        {
            // Any failure, from opening the connection through to converting a result value, lands
            // in the catch below and becomes a 500 response.
            try
            {
                // The using block disposes the connection on every exit path, including the return
                // of the Ok result and any exception.
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Opening only when not already open accepts a connection from the factory in
                    // either state; both queries below then run on this same open connection.
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    // A missing period is treated as 0, which the later checks read as no period.
                    int targetPeriod = period ?? 0;

                    // The current month is used only when there is no positive period and no
                    // fromDate, so a negative period also falls back to it. A lone toDate does not
                    // prevent the default, so period=0 with only toDate still reports the current
                    // month.
                    if (targetPeriod <= 0 && !fromDate.HasValue)
                    {
                        // Use current month and year
                        var today = DateTime.Today;
                        // Periods are encoded as year times 100 plus month, so month 3 of year Y
                        // gives Y*100 + 3, a six-digit yyyymm value for four-digit years.
                        targetPeriod = today.Year * 100 + today.Month;
                    }

                    // --- Build dynamic filters --- 
                    
                    // 1. Audit filter
                    var auditFilters = new List<string>
                    {
                        "TRANPERIOD != 999912"
                    };

                    // 2. Unalloc filter
                    var unallFilters = new List<string>
                    {
                        "TRANPERIOD != 999912"
                    };

                    // One parameter set serves both halves of the UNION and the later details
                    // query, so each placeholder added to the filter lists must be added here
                    // once, under the same name. Both lists start with the same period exclusion
                    // and receive the same clauses, which keeps the two tables filtered
                    // identically.
                    var parameters = new DynamicParameters();

                    // A full date range is used when both ends are given. A lone toDate adds no
                    // date filter, and a lone fromDate with no period filters from that date
                    // onward.
                    if (fromDate.HasValue && toDate.HasValue)
                    {
                        // Dates are compared as a closed range from midnight of fromDate to the
                        // last second of toDate's day.
                        auditFilters.Add("TRANDATE >= @FromDate AND TRANDATE <= @ToDate");
                        unallFilters.Add("TRANDATE >= @FromDate AND TRANDATE <= @ToDate");
                        parameters.Add("FromDate", fromDate.Value.Date);
                        // Both branches give the end of one day at 23:59:59: fromDate's day when
                        // the two dates match, otherwise toDate's day, so a transaction timed in
                        // the afternoon of toDate is still included. If toDate falls before
                        // fromDate, the range is empty and the report has no rows.
                        parameters.Add("ToDate", fromDate.Value.Date == toDate.Value.Date 
                            ? fromDate.Value.Date.AddDays(1).AddSeconds(-1) 
                            : toDate.Value.Date.AddDays(1).AddSeconds(-1));
                    }
                    else if (targetPeriod > 0)
                    {
                        // This branch is reached when a positive period exists and no full date
                        // range was given, and it matches the yyyymm value exactly.
                        auditFilters.Add("TRANPERIOD = @Period");
                        unallFilters.Add("TRANPERIOD = @Period");
                        parameters.Add("Period", targetPeriod);
                    }
                    else if (fromDate.HasValue)
                    {
                        // This branch is only reached when no positive period exists, so a lone
                        // fromDate with period omitted or 0 yields all transactions on or after
                        // that day, and the response shows Period 0.
                        auditFilters.Add("TRANDATE >= @FromDate");
                        unallFilters.Add("TRANDATE >= @FromDate");
                        parameters.Add("FromDate", fromDate.Value.Date);
                    }

                    // Systems filter
                    if (!string.IsNullOrWhiteSpace(systems))
                    {
                        // Spaces around each entry are trimmed before parsing. Entries that fail
                        // to parse map to -1 and are dropped along with negative numbers, so "1,
                        // 3,x,-2" becomes [1, 3].
                        var systemList = systems.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => int.TryParse(s.Trim(), out int n) ? n : -1)
                            .Where(n => n >= 0)
                            .ToList();

                        // If no valid number remains, no system filter is added, so systems=x
                        // reports every system rather than none.
                        if (systemList.Count > 0)
                        {
                            // NULL system types are compared as 0, which matches the SystemNo the
                            // totals query reports for them. Dapper expands the list parameter
                            // into one placeholder per value.
                            auditFilters.Add("COALESCE(SYSTEMTYPE, 0) IN @Systems");
                            unallFilters.Add("COALESCE(SYSTEMTYPE, 0) IN @Systems");
                            parameters.Add("Systems", systemList);
                        }
                    }

                    // TranTypes filter
                    if (!string.IsNullOrWhiteSpace(tranTypes))
                    {
                        // Entries are trimmed and upper-cased, and whitespace-only entries that
                        // survive RemoveEmptyEntries are removed afterwards, so " di,Cc, " becomes
                        // [DI, CC].
                        var tranTypeList = tranTypes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim().ToUpperInvariant())
                            .Where(t => !string.IsNullOrEmpty(t))
                            .ToList();

                        // An input made only of commas and spaces leaves the type filter off.
                        if (tranTypeList.Count > 0)
                        {
                            // The column is trimmed and upper-cased in SQL so that it compares
                            // equal to the normalised list values.
                            auditFilters.Add("UPPER(TRIM(TRANTYPE)) IN @TranTypes");
                            unallFilters.Add("UPPER(TRIM(TRANTYPE)) IN @TranTypes");
                            parameters.Add("TranTypes", tranTypeList);
                        }
                    }

                    // The clause is never a bare WHERE, since each list holds at least the period
                    // exclusion; any further clauses are joined with AND.
                    string auditWhere = "WHERE " + string.Join(" AND ", auditFilters);
                    string unallWhere = "WHERE " + string.Join(" AND ", unallFilters);

                    // Unified Query: Get totals grouped by SYSTEMTYPE and TRANTYPE from both audittrans and unalltrans
                    var sql = $@"
                    SELECT 
                        COALESCE(u.SYSTEMTYPE, 0) AS SystemNo,
                        COALESCE(st.DESCRIPTION, 'UNASSIGNED SYSTEM') AS SystemName,
                        COALESCE(st.SYSTEMSECTION, '') AS SystemSection,
                        COALESCE(NULLIF(TRIM(u.TRANTYPE), ''), 'MISC') AS TranType,
                        SUM(CASE WHEN u.Source = 'AUDIT' THEN 1 ELSE 0 END) AS AuditCount,
                        SUM(CASE WHEN u.Source = 'UNALL' THEN 1 ELSE 0 END) AS UnallCount,
                        COUNT(*) AS TotalCount,
                        SUM(COALESCE(u.SUBTOTAL, 0)) AS TotalExcl,
                        SUM(COALESCE(u.VATAMOUNT, 0)) AS TotalVat,
                        SUM(CASE 
                            WHEN (COALESCE(u.SUBTOTAL, 0) + COALESCE(u.VATAMOUNT, 0)) != 0 
                            THEN (COALESCE(u.SUBTOTAL, 0) + COALESCE(u.VATAMOUNT, 0))
                            ELSE (COALESCE(u.DEBITAMOUNT, 0) + COALESCE(u.CREDITAMOUNT, 0))
                        END) AS TotalIncl
                    FROM (
                        SELECT 'AUDIT' AS Source, AUTONO, TRANTYPE, SYSTEMTYPE, TRANPERIOD, TRANDATE, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT
                        FROM audittrans
                        {auditWhere}
                        
                        UNION ALL
                        
                        SELECT 'UNALL' AS Source, AUTONO, TRANTYPE, SYSTEMTYPE, TRANPERIOD, TRANDATE, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT
                        FROM unalltrans
                        {unallWhere}
                    ) u
                    LEFT JOIN systemtypes st ON u.SYSTEMTYPE = st.SYSTEMNO
                    GROUP BY u.SYSTEMTYPE, st.DESCRIPTION, st.SYSTEMSECTION, u.TRANTYPE
                    ORDER BY u.SYSTEMTYPE ASC, u.TRANTYPE ASC";

                    // The query unions both tables, tagged by Source, and groups by system and raw
                    // TRANTYPE, so each row holds one system and type with counts split by source
                    // and summed amounts. TotalIncl takes SUBTOTAL plus VATAMOUNT per transaction
                    // and falls back to DEBITAMOUNT plus CREDITAMOUNT only when that sum is zero.
                    // For example, subtotal 100 with VAT 15 adds 115, while zero subtotal and VAT
                    // with a debit of 50 adds 50. Blank or NULL types come back as MISC, and
                    // systems missing from systemtypes come back as UNASSIGNED SYSTEM.
                    var results = await connection.QueryAsync<dynamic>(sql, parameters);
                    var resultsList = results.ToList();

                    // This is only a placeholder; it is replaced by the sorted dictionary values
                    // after the loop.
                    var systemsResult = new List<SystemTypeTotalsDto>();
                    // The dictionary is keyed by SystemNo, so the rows of one system, which arrive
                    // as one row per type, accumulate into a single group. A NULL and a 0 system
                    // type both report SystemNo 0 and land in the same group.
                    var systemsDict = new Dictionary<int, SystemTypeTotalsDto>();

                    // These report-wide totals take every row, including types that start with
                    // neither D nor C, such as MISC.
                    decimal grandExcl = 0;
                    decimal grandVat = 0;
                    decimal grandIncl = 0;
                    int grandCount = 0;
                    int totalAuditCount = 0;
                    int totalUnallCount = 0;

                    // Category accumulators
                    decimal debtorsExcl = 0, debtorsVat = 0, debtorsIncl = 0;
                    int debtorsCount = 0;
                    // Single-type customer buckets: DI, DC, DD, DE and DZ each fill one bucket,
                    // while any other D type counts only in the debtor totals declared above.
                    decimal custInvExcl = 0, custInvVat = 0, custInvIncl = 0;
                    int custInvCount = 0;
                    decimal custCreditExcl = 0, custCreditVat = 0, custCreditIncl = 0;
                    int custCreditCount = 0;
                    decimal custDebitExcl = 0, custDebitVat = 0, custDebitIncl = 0;
                    int custDebitCount = 0;
                    decimal custPayExcl = 0, custPayVat = 0, custPayIncl = 0;
                    int custPayCount = 0;
                    decimal custDiscExcl = 0, custDiscVat = 0, custDiscIncl = 0;
                    int custDiscCount = 0;

                    // Supplier-side totals mirror the customer ones: the creditor totals cover
                    // every C type, and the buckets below take CI, CC, CD, CE and CZ.
                    decimal creditorsExcl = 0, creditorsVat = 0, creditorsIncl = 0;
                    int creditorsCount = 0;
                    decimal suppInvExcl = 0, suppInvVat = 0, suppInvIncl = 0;
                    int suppInvCount = 0;
                    decimal suppCreditExcl = 0, suppCreditVat = 0, suppCreditIncl = 0;
                    int suppCreditCount = 0;
                    decimal suppDebitExcl = 0, suppDebitVat = 0, suppDebitIncl = 0;
                    int suppDebitCount = 0;
                    decimal suppPayExcl = 0, suppPayVat = 0, suppPayIncl = 0;
                    int suppPayCount = 0;
                    decimal suppDiscExcl = 0, suppDiscVat = 0, suppDiscIncl = 0;
                    int suppDiscCount = 0;

                    // Dapper's dynamic rows can be read as IDictionary<string, object>, which
                    // allows lookup by the column aliases of the totals query.
                    foreach (IDictionary<string, object> row in resultsList)
                    {
                        // Convert accepts whatever numeric type the provider returns for the
                        // COALESCE and SUM columns. The string fallbacks only apply if a value
                        // converts to null, since the SQL already substitutes defaults.
                        int systemNo = Convert.ToInt32(row["SystemNo"]);
                        string systemName = Convert.ToString(row["SystemName"]) ?? "UNASSIGNED SYSTEM";
                        string systemSection = Convert.ToString(row["SystemSection"]) ?? "";
                        // The type is trimmed and upper-cased so that the StartsWith and equality
                        // checks below, and the later details lookup key, all compare one
                        // normalised form.
                        string tranType = (Convert.ToString(row["TranType"]) ?? "MISC").Trim().ToUpperInvariant();

                        int auditCount = Convert.ToInt32(row["AuditCount"]);
                        int unallCount = Convert.ToInt32(row["UnallCount"]);
                        int count = Convert.ToInt32(row["TotalCount"]);

                        decimal excl = Convert.ToDecimal(row["TotalExcl"]);
                        decimal vat = Convert.ToDecimal(row["TotalVat"]);
                        decimal incl = Convert.ToDecimal(row["TotalIncl"]);

                        // The name, category and document type are derived from the normalised
                        // type by helpers of this controller and copied onto the type entry.
                        string transTypeName = GetTranTypeName(tranType);
                        string category = GetTranCategory(tranType);
                        string docType = GetDocType(tranType);

                        // Grouping by System Type
                        if (!systemsDict.TryGetValue(systemNo, out var sysGroup))
                        {
                            // The first row seen for a system fixes its name and section; later
                            // rows for that system only add to its totals.
                            sysGroup = new SystemTypeTotalsDto
                            {
                                SystemNo = systemNo,
                                SystemName = systemName,
                                SystemSection = systemSection,
                                SubtotalExcl = decimal.Zero,
                                SubtotalVat = decimal.Zero,
                                SubtotalIncl = decimal.Zero,
                                TotalCount = 0,
                                AuditCount = 0,
                                UnallCount = 0,
                                CustomerSubtotalExcl = decimal.Zero,
                                CustomerSubtotalVat = decimal.Zero,
                                CustomerSubtotalIncl = decimal.Zero,
                                CustomerCount = 0,
                                CustomerNetSalesExcl = decimal.Zero,
                                CustomerNetSalesIncl = decimal.Zero,
                                SupplierSubtotalExcl = decimal.Zero,
                                SupplierSubtotalVat = decimal.Zero,
                                SupplierSubtotalIncl = decimal.Zero,
                                SupplierCount = 0,
                                SupplierNetExpensesExcl = decimal.Zero,
                                SupplierNetExpensesIncl = decimal.Zero,
                                TransactionTypes = new List<TransactionTypeTotalsDto>()
                            };
                            systemsDict[systemNo] = sysGroup;
                        }

                        // Accumulate to System Group Totals
                        sysGroup.SubtotalExcl += excl;
                        // Every row adds to its system subtotal whatever its type, so SubtotalIncl
                        // equals the sum of TotalIncl over that system's type entries.
                        sysGroup.SubtotalVat += vat;
                        sysGroup.SubtotalIncl += incl;
                        sysGroup.TotalCount += count;
                        sysGroup.AuditCount += auditCount;
                        sysGroup.UnallCount += unallCount;

                        // Types starting with D feed the customer side and types starting with C
                        // feed the supplier side. Any other type, MISC included, adds only to the
                        // system and grand totals.
                        if (tranType.StartsWith("D"))
                        {
                            sysGroup.CustomerSubtotalExcl += excl;
                            sysGroup.CustomerSubtotalVat += vat;
                            sysGroup.CustomerSubtotalIncl += incl;
                            sysGroup.CustomerCount += count;

                            // Net sales add invoices and debit notes and subtract credit notes, so
                            // DI 1000, DD 50 and DC 200 give 850. DE, DZ and other D types stay
                            // out of the net figure but still count in the customer subtotal.
                            if (tranType == "DI" || tranType == "DD")
                            {
                                sysGroup.CustomerNetSalesExcl += excl;
                                sysGroup.CustomerNetSalesIncl += incl;
                            }
                            else if (tranType == "DC")
                            {
                                // A DC row lowers net sales by its own summed amounts, so a system
                                // whose only D rows are DC rows with positive amounts shows
                                // negative net sales.
                                sysGroup.CustomerNetSalesExcl -= excl;
                                sysGroup.CustomerNetSalesIncl -= incl;
                            }
                        }
                        else if (tranType.StartsWith("C"))
                        {
                            // The supplier subtotal takes every C type, including CE and CZ, which
                            // do not enter net expenses.
                            sysGroup.SupplierSubtotalExcl += excl;
                            sysGroup.SupplierSubtotalVat += vat;
                            sysGroup.SupplierSubtotalIncl += incl;
                            sysGroup.SupplierCount += count;

                            // Net expenses mirror customer net sales: CI and CD add and CC
                            // subtracts, so CI 500, CD 0 and CC 120 give 380.
                            if (tranType == "CI" || tranType == "CD")
                            {
                                sysGroup.SupplierNetExpensesExcl += excl;
                                sysGroup.SupplierNetExpensesIncl += incl;
                            }
                            else if (tranType == "CC")
                            {
                                sysGroup.SupplierNetExpensesExcl -= excl;
                                sysGroup.SupplierNetExpensesIncl -= incl;
                            }
                        }

                        // Add transaction type totals (Transactions loaded later if includeDetails)
                        var tranTypeTotal = new TransactionTypeTotalsDto
                        {
                            TranType = tranType,
                            TranTypeName = transTypeName,
                            Category = category,
                            DocType = docType,
                            Count = count,
                            AuditCount = auditCount,
                            UnallCount = unallCount,
                            TotalExcl = excl,
                            TotalVat = vat,
                            TotalIncl = incl,
                            Transactions = new List<AuditTransactionDetailDto>()
                        };

                        // Each SQL row becomes its own type entry under its system, in the query's
                        // TRANTYPE order. Transactions stays empty unless the details step fills
                        // it.
                        sysGroup.TransactionTypes.Add(tranTypeTotal);

                        // Grand totals
                        grandExcl += excl;
                        // Grand totals take every row once, so GrandTotalIncl equals the sum of
                        // all system SubtotalIncl values.
                        grandVat += vat;
                        grandIncl += incl;
                        grandCount += count;
                        totalAuditCount += auditCount;
                        totalUnallCount += unallCount;

                        // Category accumulation
                        if (tranType.StartsWith("D"))
                        {
                            // The debtor totals apply the per-system customer rule at report
                            // level, across all systems.
                            debtorsExcl += excl;
                            debtorsVat += vat;
                            debtorsIncl += incl;
                            debtorsCount += count;

                            // Through the else-if chain each of the five types fills exactly one
                            // bucket. A different D type counts in the debtor totals but in no
                            // bucket, so the bucket sums can fall short of the debtor total.
                            if (tranType == "DI") { custInvExcl += excl; custInvVat += vat; custInvIncl += incl; custInvCount += count; }
                            else if (tranType == "DC") { custCreditExcl += excl; custCreditVat += vat; custCreditIncl += incl; custCreditCount += count; }
                            else if (tranType == "DD") { custDebitExcl += excl; custDebitVat += vat; custDebitIncl += incl; custDebitCount += count; }
                            else if (tranType == "DE") { custPayExcl += excl; custPayVat += vat; custPayIncl += incl; custPayCount += count; }
                            else if (tranType == "DZ") { custDiscExcl += excl; custDiscVat += vat; custDiscIncl += incl; custDiscCount += count; }
                        }
                        else if (tranType.StartsWith("C"))
                        {
                            // The creditor totals collect every type starting with C at report
                            // level, with the same bucket rule as the debtor side.
                            creditorsExcl += excl;
                            creditorsVat += vat;
                            creditorsIncl += incl;
                            creditorsCount += count;

                            // CI, CC, CD, CE and CZ each fill one supplier bucket; any other C
                            // type reaches only the creditor totals.
                            if (tranType == "CI") { suppInvExcl += excl; suppInvVat += vat; suppInvIncl += incl; suppInvCount += count; }
                            else if (tranType == "CC") { suppCreditExcl += excl; suppCreditVat += vat; suppCreditIncl += incl; suppCreditCount += count; }
                            else if (tranType == "CD") { suppDebitExcl += excl; suppDebitVat += vat; suppDebitIncl += incl; suppDebitCount += count; }
                            else if (tranType == "CE") { suppPayExcl += excl; suppPayVat += vat; suppPayIncl += incl; suppPayCount += count; }
                            else if (tranType == "CZ") { suppDiscExcl += excl; suppDiscVat += vat; suppDiscIncl += incl; suppDiscCount += count; }
                        }
                    }

                    // Systems are ordered by number for the response, while each system's type
                    // entries keep the SQL row order.
                    systemsResult = systemsDict.Values.OrderBy(s => s.SystemNo).ToList();

                    // If includeDetails is true, fetch the transaction breakdown for each type in each system
                    if (includeDetails)
                    {
                        // The details query reuses both WHERE strings, so it sees the same
                        // transactions as the totals query, with TranType normalised the same way.
                        // Account names come from clients for D types and from subgeneralinfo for
                        // C types, falling back to the account code and then to an empty string.
                        // unalltrans rows carry an empty LinkedInvNo and Reason. Rows are ordered
                        // by system, type and newest date first, and at most 5000 are returned, so
                        // groups late in that order can end up with fewer transactions or none.
                        var detailsSql = $@"
                        SELECT 
                            u.AutoNo,
                            u.Source,
                            u.TranType,
                            u.TranNo,
                            u.AccountCode,
                            COALESCE(TRIM(c.DEB_NAME), TRIM(sgi.CRNAME), u.AccountCode, '') AS AccountName,
                            u.TranDate,
                            u.Period,
                            u.Subtotal,
                            u.VatAmount,
                            u.DebitAmount,
                            u.CreditAmount,
                            CASE 
                                WHEN (COALESCE(u.Subtotal, 0) + COALESCE(u.VatAmount, 0)) != 0 
                                THEN (COALESCE(u.Subtotal, 0) + COALESCE(u.VatAmount, 0))
                                ELSE (COALESCE(u.DebitAmount, 0) + COALESCE(u.CreditAmount, 0))
                            END AS TotalIncl,
                            u.LinkedInvNo,
                            u.Reason,
                            u.TranUser,
                            u.SystemType,
                            COALESCE(st.DESCRIPTION, 'UNASSIGNED SYSTEM') AS SystemName
                        FROM (
                            SELECT 'AUDIT' AS Source, AUTONO AS AutoNo, COALESCE(NULLIF(TRIM(TRANTYPE), ''), 'MISC') AS TranType,
                                   COALESCE(TRIM(TRANNO), '') AS TranNo, COALESCE(TRIM(ACCOUNT), '') AS AccountCode,
                                   TRANDATE AS TranDate, COALESCE(TRANPERIOD, 0) AS Period, COALESCE(SUBTOTAL, 0) AS Subtotal,
                                   COALESCE(VATAMOUNT, 0) AS VatAmount, COALESCE(DEBITAMOUNT, 0) AS DebitAmount,
                                   COALESCE(CREDITAMOUNT, 0) AS CreditAmount, COALESCE(TRIM(LINKEDINVNO), '') AS LinkedInvNo,
                                   COALESCE(TRIM(REASON), '') AS Reason, COALESCE(TRIM(TRANUSER), '') AS TranUser,
                                   COALESCE(SYSTEMTYPE, 0) AS SystemType
                            FROM audittrans
                            {auditWhere}

                            UNION ALL

                            SELECT 'UNALL' AS Source, AUTONO AS AutoNo, COALESCE(NULLIF(TRIM(TRANTYPE), ''), 'MISC') AS TranType,
                                   COALESCE(TRIM(TRANNO), '') AS TranNo, COALESCE(TRIM(ACCOUNT), '') AS AccountCode,
                                   TRANDATE AS TranDate, COALESCE(TRANPERIOD, 0) AS Period, COALESCE(SUBTOTAL, 0) AS Subtotal,
                                   COALESCE(VATAMOUNT, 0) AS VatAmount, COALESCE(DEBITAMOUNT, 0) AS DebitAmount,
                                   COALESCE(CREDITAMOUNT, 0) AS CreditAmount, '' AS LinkedInvNo, '' AS Reason,
                                   COALESCE(TRIM(TRANUSER), '') AS TranUser, COALESCE(SYSTEMTYPE, 0) AS SystemType
                            FROM unalltrans
                            {unallWhere}
                        ) u
                        LEFT JOIN systemtypes st ON u.SystemType = st.SYSTEMNO
                        LEFT JOIN clients c ON u.AccountCode = c.DEB_CODE AND u.TranType LIKE 'D%'
                        LEFT JOIN subgeneralinfo sgi ON u.AccountCode = sgi.CRNUMBER AND u.TranType LIKE 'C%'
                        ORDER BY u.SystemType ASC, u.TranType ASC, u.TranDate DESC
                        LIMIT 5000";

                        // The same parameter object is passed again, so every placeholder in the
                        // shared WHERE strings is bound to the same values as in the totals query.
                        var detailsRows = await connection.QueryAsync<dynamic>(detailsSql, parameters);
                        var detailsList = detailsRows.ToList();

                        // Rows are grouped under the key (system, trimmed upper-cased type), the
                        // same form as SystemNo and tranType in the totals loop, so each list can
                        // be matched to its type entry. GroupBy keeps the SQL order inside each
                        // group, newest first. A NULL TranDate stays null rather than reaching
                        // Convert.ToDateTime.
                        var detailsLookup = detailsList.GroupBy(r => 
                            (Convert.ToInt32(r.SystemType), (Convert.ToString(r.TranType) ?? "").Trim().ToUpperInvariant())
                        ).ToDictionary(g => g.Key, g => g.Select(r => new AuditTransactionDetailDto
                        {
                            AutoNo = Convert.ToInt32(r.AutoNo),
                            Source = Convert.ToString(r.Source) ?? "AUDIT",
                            TranType = Convert.ToString(r.TranType) ?? "",
                            TranTypeName = GetTranTypeName(Convert.ToString(r.TranType)),
                            Category = GetTranCategory(Convert.ToString(r.TranType)),
                            DocType = GetDocType(Convert.ToString(r.TranType)),
                            TranNo = Convert.ToString(r.TranNo) ?? "",
                            AccountCode = Convert.ToString(r.AccountCode) ?? "",
                            AccountName = Convert.ToString(r.AccountName) ?? "",
                            TranDate = r.TranDate == null ? null : Convert.ToDateTime(r.TranDate),
                            Period = Convert.ToInt32(r.Period),
                            Subtotal = Convert.ToDecimal(r.Subtotal),
                            VatAmount = Convert.ToDecimal(r.VatAmount),
                            DebitAmount = Convert.ToDecimal(r.DebitAmount),
                            CreditAmount = Convert.ToDecimal(r.CreditAmount),
                            TotalIncl = Convert.ToDecimal(r.TotalIncl),
                            LinkedInvNo = Convert.ToString(r.LinkedInvNo),
                            Reason = Convert.ToString(r.Reason),
                            TranUser = Convert.ToString(r.TranUser),
                            SystemType = Convert.ToInt32(r.SystemType),
                            SystemName = Convert.ToString(r.SystemName) ?? ""
                        }).ToList());

                        // Type entries with no matching group keep the empty list they were
                        // created with.
                        foreach (var sys in systemsResult)
                        {
                            foreach (var tt in sys.TransactionTypes)
                            {
                                // The lookup key is built from the system number and the already
                                // normalised type of the entry, so it matches the keys built from
                                // the detail rows.
                                if (detailsLookup.TryGetValue((sys.SystemNo, tt.TranType), out var trans))
                                {
                                    tt.Transactions = trans;
                                }
                            }
                        }
                    }

                    // Net totals per ledger side
                    decimal custNetTotalExcl = custInvExcl + custDebitExcl - custCreditExcl;
                    // The report-level net figures use the same rule as the per-system ones:
                    // invoices plus debit notes minus credit notes, with payments and discounts
                    // left out.
                    decimal custNetTotalIncl = custInvIncl + custDebitIncl - custCreditIncl;
                    decimal suppNetTotalExcl = suppInvExcl + suppDebitExcl - suppCreditExcl;
                    decimal suppNetTotalIncl = suppInvIncl + suppDebitIncl - suppCreditIncl;

                    // Each combined Total figure adds the customer and supplier buckets of the
                    // same kind; for example, TotalInvoicesCount is the DI count plus the CI
                    // count. SystemsCount is the number of distinct SystemNo groups.
                    var summary = new FinancialTotalsSummaryDto
                    {
                        GrandTotalExcl = grandExcl,
                        GrandTotalVat = grandVat,
                        GrandTotalIncl = grandIncl,
                        GrandTotalCount = grandCount,
                        AuditTransCount = totalAuditCount,
                        UnallTransCount = totalUnallCount,
                        SystemsCount = systemsResult.Count,

                        DebtorsTotalExcl = debtorsExcl,
                        DebtorsTotalVat = debtorsVat,
                        DebtorsTotalIncl = debtorsIncl,
                        DebtorsTotalCount = debtorsCount,

                        CustomerInvoicesExcl = custInvExcl,
                        CustomerInvoicesVat = custInvVat,
                        CustomerInvoicesIncl = custInvIncl,
                        CustomerInvoicesCount = custInvCount,

                        CustomerCreditNotesExcl = custCreditExcl,
                        CustomerCreditNotesVat = custCreditVat,
                        CustomerCreditNotesIncl = custCreditIncl,
                        CustomerCreditNotesCount = custCreditCount,

                        CustomerDebitNotesExcl = custDebitExcl,
                        CustomerDebitNotesVat = custDebitVat,
                        CustomerDebitNotesIncl = custDebitIncl,
                        CustomerDebitNotesCount = custDebitCount,

                        CustomerPaymentsExcl = custPayExcl,
                        CustomerPaymentsVat = custPayVat,
                        CustomerPaymentsIncl = custPayIncl,
                        CustomerPaymentsCount = custPayCount,

                        CustomerDiscountsExcl = custDiscExcl,
                        CustomerDiscountsVat = custDiscVat,
                        CustomerDiscountsIncl = custDiscIncl,
                        CustomerDiscountsCount = custDiscCount,

                        CustomerNetSalesExcl = custNetTotalExcl,
                        CustomerNetSalesIncl = custNetTotalIncl,

                        CreditorsTotalExcl = creditorsExcl,
                        CreditorsTotalVat = creditorsVat,
                        CreditorsTotalIncl = creditorsIncl,
                        CreditorsTotalCount = creditorsCount,

                        SupplierInvoicesExcl = suppInvExcl,
                        SupplierInvoicesVat = suppInvVat,
                        SupplierInvoicesIncl = suppInvIncl,
                        SupplierInvoicesCount = suppInvCount,

                        SupplierCreditNotesExcl = suppCreditExcl,
                        SupplierCreditNotesVat = suppCreditVat,
                        SupplierCreditNotesIncl = suppCreditIncl,
                        SupplierCreditNotesCount = suppCreditCount,

                        SupplierDebitNotesExcl = suppDebitExcl,
                        SupplierDebitNotesVat = suppDebitVat,
                        SupplierDebitNotesIncl = suppDebitIncl,
                        SupplierDebitNotesCount = suppDebitCount,

                        SupplierPaymentsExcl = suppPayExcl,
                        SupplierPaymentsVat = suppPayVat,
                        SupplierPaymentsIncl = suppPayIncl,
                        SupplierPaymentsCount = suppPayCount,

                        SupplierDiscountsExcl = suppDiscExcl,
                        SupplierDiscountsVat = suppDiscVat,
                        SupplierDiscountsIncl = suppDiscIncl,
                        SupplierDiscountsCount = suppDiscCount,

                        SupplierNetExpensesExcl = suppNetTotalExcl,
                        SupplierNetExpensesIncl = suppNetTotalIncl,

                        TotalInvoicesExcl = custInvExcl + suppInvExcl,
                        TotalInvoicesIncl = custInvIncl + suppInvIncl,
                        TotalInvoicesCount = custInvCount + suppInvCount,

                        TotalCreditNotesExcl = custCreditExcl + suppCreditExcl,
                        TotalCreditNotesIncl = custCreditIncl + suppCreditIncl,
                        TotalCreditNotesCount = custCreditCount + suppCreditCount,

                        TotalDebitNotesExcl = custDebitExcl + suppDebitExcl,
                        TotalDebitNotesIncl = custDebitIncl + suppDebitIncl,
                        TotalDebitNotesCount = custDebitCount + suppDebitCount,

                        TotalPaymentsExcl = custPayExcl + suppPayExcl,
                        TotalPaymentsIncl = custPayIncl + suppPayIncl,
                        TotalPaymentsCount = custPayCount + suppPayCount,

                        TotalDiscountsExcl = custDiscExcl + suppDiscExcl,
                        TotalDiscountsIncl = custDiscIncl + suppDiscIncl,
                        TotalDiscountsCount = custDiscCount + suppDiscCount
                    };

                    // Period echoes targetPeriod even when a date range decided the filter, and it
                    // is 0 for a lone fromDate. FromDate and ToDate are the raw query values, not
                    // the adjusted day bounds.
                    return Ok(new FinancialTransactionTotalsReportResponse
                    {
                        Period = targetPeriod,
                        PeriodLabel = FormatPeriodLabel(targetPeriod),
                        FromDate = fromDate,
                        ToDate = toDate,
                        Summary = summary,
                        Systems = systemsResult
                    });
                }
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, goes to the console, while the
                // response carries only its message.
                Console.WriteLine($"[FinancialTransactionTotals] GetReport error: {ex}");
                return StatusCode(500, new { message = "Failed to calculate Financial Transaction Totals: " + ex.Message });
            }
        }
    }
}
