/*
 * Returns one debtor's detail ledger over HTTP: it loads a profile, works out the reporting
 * window, computes an opening balance, then returns grouped transactions with running balances.
 * The profile comes from clients, or from subgeneralinfo when no client row matches. The opening
 * balance and the transaction list both read audittrans and unalltrans, limited to the accounts
 * and filters returned by ResolveCustomerAccountScopeAsync, and either by TRANPERIOD or, in
 * DATE_RANGE mode, by TRANDATE. Transaction rows become line DTOs, are merged into one header per
 * document number and category, sorted, and walked once to build running balances and totals. The
 * search text filters the returned list only after totals and balances are set, and every query
 * shares one connection.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReportsController : ControllerBase
    {
        /// <summary>
        /// mode defaults to PERIOD, and any value other than DATE_RANGE (ignoring case) filters by
        /// period. startDate and endDate are read only in DATE_RANGE mode, and period filters only
        /// in the other mode but is echoed back in both. tranType narrows the transactions and
        /// totals but not the opening balance, while search narrows only the returned list.
        /// </summary>
        [HttpGet("detail-ledger")]
        public async Task<IActionResult> GetCustomerDetailLedger(
            [FromQuery] string debCode,
            [FromQuery] string? mode = "PERIOD",
            [FromQuery] int? period = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? search = null,
            [FromQuery] int? systemType = null,
            [FromQuery] string? tranType = null,
            [FromQuery] int? customerType = null)
        {
            // A blank or whitespace code is rejected with 400 before any connection is opened.
            if (string.IsNullOrWhiteSpace(debCode))
                return BadRequest(new { error = "Debtor Account Code (debCode) is required." });

            try
            {
                // One connection serves every query below and is disposed when the method returns,
                // including on the early NotFound return.
                using var connection = _dbConnectionFactory.CreateConnection();

                // 1. Fetch complete customer registry profile
                var profileQuery = @"
                    SELECT 
                        c.DEB_CODE AS DebCode,
                        c.DEB_NAME AS DebName,
                        COALESCE(c.CREDITLIMIT, 0) AS CreditLimit,
                        COALESCE(c.SUSPENDED, 'N') AS Suspended,
                        ci.DEB_VAT_NO AS VatNo,
                        ci.DEB_REG_NO AS RegNo,
                        ci.DEB_CONTACT_PERSON1 AS ContactPerson,
                        ci.DEB_TEL_NO1 AS TelNo,
                        ci.DEB_STATEMENT_EMAIL AS StatementEmail,
                        ci.DEB_INVOICE_EMAIL AS InvoiceEmail,
                        ci.DEB_POSTAL_NO1 AS Address1,
                        ci.DEB_POSTAL_NO2 AS Address2,
                        COALESCE(NULLIF(TRIM(ci.TERM), ''), '30 Days') AS Term
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    WHERE c.DEB_CODE = @DebCode
                    LIMIT 1;";

                // The code is trimmed here and in every later use, so ' C001 ' and 'C001' find the
                // same client. The LEFT JOIN keeps a client that has no clients_info row, leaving
                // its detail columns null and its Term at '30 Days'.
                var profile = await connection.QueryFirstOrDefaultAsync(profileQuery, new { DebCode = debCode.Trim() });

                if (profile == null)
                {
                    // Fallback lookup whose columns are aliased to the same names as the clients
                    // query, so the response mapping reads either row. Suspended is always 'N' and
                    // one e-mail column feeds both e-mail fields. A SUPTERMS of 45 gives '45
                    // Days', while zero or null gives '30 Days'. Here the stored CRNUMBER is
                    // trimmed before comparing.
                    var subProfileQuery = @"
                        SELECT 
                            s.CRNUMBER AS DebCode,
                            s.CRNAME AS DebName,
                            COALESCE(s.CREDITLIMIT, 0) AS CreditLimit,
                            'N' AS Suspended,
                            s.CRE_VAT_NO AS VatNo,
                            s.CRE_REG_NO AS RegNo,
                            s.CRE_CONTACT AS ContactPerson,
                            s.CRE_TEL_NO1 AS TelNo,
                            s.CRE_E_MAIL AS StatementEmail,
                            s.CRE_E_MAIL AS InvoiceEmail,
                            s.CRE_POSTAL_NO1 AS Address1,
                            s.CRE_POSTAL_NO2 AS Address2,
                            CASE WHEN COALESCE(s.SUPTERMS, 0) > 0 THEN CONCAT(s.SUPTERMS, ' Days') ELSE '30 Days' END AS Term
                        FROM subgeneralinfo s
                        WHERE TRIM(s.CRNUMBER) = @DebCode
                        LIMIT 1;";

                    // The request ends with 404 only when both lookups return no row, so the
                    // ledger queries never run for an unknown code.
                    profile = await connection.QueryFirstOrDefaultAsync(subProfileQuery, new { DebCode = debCode.Trim() });

                    if (profile == null)
                        return NotFound(new { error = $"Customer with code '{debCode.Trim()}' was not found." });
                }

                // 2. Resolve chronological boundary filters
                var todayLocal = DateTime.Today;
                // Encodes the current year and month as yyyymm, e.g. year 2024 and month 5 give
                // 2024*100+5 = 202405, the form compared against TRANPERIOD below.
                int currentPeriod = (todayLocal.Year * 100) + todayLocal.Month;
                // A missing, zero or negative period falls back to the current period.
                // activePeriod is computed in both modes but filters queries only in period mode.
                int activePeriod = period.HasValue && period.Value > 0 ? period.Value : currentPeriod;

                DateTime? calcFrom = null;
                DateTime? calcTo = null;

                // Any mode other than DATE_RANGE, including PERIOD or an unrecognised value, takes
                // the period branch.
                if (mode.ToUpperInvariant() == "DATE_RANGE")
                {
                    // A missing start defaults to the first day of the current month and a missing
                    // end to today. Time parts are dropped, so the window covers whole days.
                    calcFrom = startDate.HasValue ? startDate.Value.Date : new DateTime(todayLocal.Year, todayLocal.Month, 1);
                    calcTo = endDate.HasValue ? endDate.Value.Date : todayLocal;
                    
                    // A reversed range is swapped rather than rejected, so start day 10 and end
                    // day 1 of a month become days 1 to 10.
                    if (calcTo < calcFrom)
                    {
                        var tempDate = calcFrom;
                        calcFrom = calcTo;
                        calcTo = tempDate;
                    }
                }
                else
                {
                    // In period mode these bounds only feed the range returned to the caller, and
                    // the ledger queries still filter on TRANPERIOD. MIN and MAX span every
                    // audittrans row in the period, for all accounts, and ignore dates outside
                    // 2000 to 2100.
                    var periodBoundsQuery = @"
                        SELECT MIN(TRANDATE) as MinD, MAX(TRANDATE) as MaxD
                        FROM audittrans
                        WHERE TRANPERIOD = @Period AND TRANDATE >= '2000-01-01' AND TRANDATE <= '2100-01-01';";
                        
                    var boundaries = await connection.QueryFirstOrDefaultAsync(periodBoundsQuery, new { Period = activePeriod });
                    
                    // An aggregate without GROUP BY still returns one row when nothing matches,
                    // with MinD null, so this test sends an empty period to the calendar fallback.
                    if (boundaries != null && boundaries.MinD != null)
                    {
                        calcFrom = Convert.ToDateTime(boundaries.MinD);
                        calcTo = Convert.ToDateTime(boundaries.MaxD);
                    }
                    else if (activePeriod >= 190000 && activePeriod <= 210000)
                    {
                        // Splits the period number into year and month, e.g. 202402 gives year
                        // 2024 and month 2, so DaysInMonth makes the range days 1 to 29. A value
                        // outside 190000 to 210000, or a month outside 1 to 12, leaves both dates
                        // null, and the response then reports null dates.
                        int pYear = activePeriod / 100;
                        int pMonth = activePeriod % 100;
                        if (pMonth >= 1 && pMonth <= 12)
                        {
                            calcFrom = new DateTime(pYear, pMonth, 1);
                            calcTo = new DateTime(pYear, pMonth, DateTime.DaysInMonth(pYear, pMonth));
                        }
                    }
                }

                // 3. Resolve target account codes
                decimal openingBalance = 0m;
                // The returned Accounts list, not debCode itself, is what every later query
                // matches. The scope's two filter strings and EffectiveSystemType shape both the
                // opening query and the transaction query.
                var scope = await ResolveCustomerAccountScopeAsync(connection, debCode.Trim(), systemType, customerType);
                var debCodes = scope.Accounts;

                var openingParams = new DynamicParameters();
                // Dapper expands the list into an IN list with one parameter per account code.
                openingParams.Add("DebCodes", debCodes);

                // Only types beginning with D are read from either table.
                string auditOpeningWhere = "WHERE a.ACCOUNT IN @DebCodes AND a.TRANTYPE LIKE 'D%'";
                string unallOpeningWhere = "WHERE u.ACCOUNT IN @DebCodes AND (u.TRANTYPE LIKE 'D%' OR u.TRANTYPE IN ('DE', 'DP', 'DR', 'DC'))";

                // The opening balance covers everything strictly before the window: before
                // calcFrom in DATE_RANGE mode, otherwise before activePeriod. For example, period
                // 202405 sums rows tagged 202404 or 202312 but not 202405. No tranType filter is
                // added, so the opening balance stays the same whichever type is chosen.
                if (mode.ToUpperInvariant() == "DATE_RANGE" && calcFrom.HasValue)
                {
                    auditOpeningWhere += " AND a.TRANDATE < @DateFrom";
                    unallOpeningWhere += " AND u.TRANDATE < @DateFrom";
                    openingParams.Add("DateFrom", calcFrom.Value);
                }
                else
                {
                    auditOpeningWhere += " AND a.TRANPERIOD < @Period";
                    unallOpeningWhere += " AND u.TRANPERIOD < @Period";
                    openingParams.Add("Period", activePeriod);
                }

                // Each scope filter is appended verbatim after AND, and the same text goes to both
                // the opening and the transaction queries, so it must read against the alias a or
                // u respectively.
                if (!string.IsNullOrWhiteSpace(scope.SystemFilterAudit))
                {
                    auditOpeningWhere += $" AND {scope.SystemFilterAudit}";
                }
                if (!string.IsNullOrWhiteSpace(scope.SystemFilterUnall))
                {
                    unallOpeningWhere += $" AND {scope.SystemFilterUnall}";
                }

                // @SystemType is bound only when the scope reports an effective system type.
                if (scope.EffectiveSystemType.HasValue)
                {
                    openingParams.Add("SystemType", scope.EffectiveSystemType.Value);
                }

                // An audit row counts as debit minus credit when debit plus credit is non-zero.
                // Otherwise DI and DD add subtotal plus VAT, and the credit and receipt types
                // subtract it: a DC row with subtotal 100, VAT 15 and no debit or credit
                // contributes -115. Any other type without amounts contributes 0.
                var openingQueryAudit = $@"
                    SELECT 
                        COALESCE(SUM(
                            CASE 
                                WHEN (COALESCE(a.DEBITAMOUNT, 0) + COALESCE(a.CREDITAMOUNT, 0)) != 0 
                                THEN (COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.CREDITAMOUNT, 0))
                                WHEN a.TRANTYPE IN ('DI', 'DD') THEN (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                                WHEN a.TRANTYPE IN ('DC', 'DE', 'DP', 'DR', 'DZ', 'DB') THEN -(COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                                ELSE 0 
                            END
                        ), 0) AS AuditOpening
                    FROM audittrans a
                    {auditOpeningWhere};";

                // COALESCE around SUM makes an account with no earlier rows yield 0 rather than
                // null.
                decimal auditOpening = await connection.ExecuteScalarAsync<decimal>(openingQueryAudit, openingParams);

                // Unallocated rows are summed the other way round, credit minus debit, or the
                // subtotal when debit plus credit is zero, because this total is subtracted from
                // the audit figure below.
                var openingQueryUnall = $@"
                    SELECT 
                        COALESCE(SUM(
                            CASE 
                                WHEN (COALESCE(u.CREDITAMOUNT, 0) + COALESCE(u.DEBITAMOUNT, 0)) != 0 
                                THEN (COALESCE(u.CREDITAMOUNT, 0) - COALESCE(u.DEBITAMOUNT, 0))
                                ELSE COALESCE(u.SUBTOTAL, 0)
                            END
                        ), 0) AS UnallOpening
                    FROM unalltrans u
                    {unallOpeningWhere};";

                decimal unallKnockoffOpening = await connection.ExecuteScalarAsync<decimal>(openingQueryUnall, openingParams);
                // E.g. an audit figure of 1000 and unallocated credits of 300 give an opening
                // balance of 700.
                openingBalance = auditOpening - unallKnockoffOpening;

                // 4. Fetch transactions in period or date range
                var txParams = new DynamicParameters();
                txParams.Add("DebCodes", debCodes);

                // These filters repeat the opening ones but select the window itself instead of
                // what precedes it.
                string auditWhere = "WHERE a.ACCOUNT IN @DebCodes AND a.TRANTYPE LIKE 'D%'";
                string unallWhere = "WHERE u.ACCOUNT IN @DebCodes AND (u.TRANTYPE LIKE 'D%' OR u.TRANTYPE IN ('DE', 'DP', 'DR', 'DC'))";

                // In DATE_RANGE mode both dates are always set by the branch above, so the period
                // branch here runs only in period mode.
                if (mode.ToUpperInvariant() == "DATE_RANGE" && calcFrom.HasValue && calcTo.HasValue)
                {
                    auditWhere += " AND a.TRANDATE >= @DateFrom AND a.TRANDATE <= @DateTo";
                    unallWhere += " AND u.TRANDATE >= @DateFrom AND u.TRANDATE <= @DateTo";
                    txParams.Add("DateFrom", calcFrom.Value);
                    // The end date is widened to its last second, so rows at any time on the end
                    // day match.
                    txParams.Add("DateTo", calcTo.Value.AddDays(1).AddSeconds(-1));
                }
                else
                {
                    // In period mode only rows tagged with exactly activePeriod appear, whatever
                    // their TRANDATE.
                    auditWhere += " AND a.TRANPERIOD = @Period";
                    unallWhere += " AND u.TRANPERIOD = @Period";
                    txParams.Add("Period", activePeriod);
                }

                if (!string.IsNullOrWhiteSpace(scope.SystemFilterAudit))
                {
                    auditWhere += $" AND {scope.SystemFilterAudit}";
                }
                if (!string.IsNullOrWhiteSpace(scope.SystemFilterUnall))
                {
                    unallWhere += $" AND {scope.SystemFilterUnall}";
                }

                if (scope.EffectiveSystemType.HasValue)
                {
                    txParams.Add("SystemType", scope.EffectiveSystemType.Value);
                }

                // A blank tranType, or ALL in any case, means no type filter. Otherwise the
                // trimmed, upper-cased type must match exactly in both tables.
                if (!string.IsNullOrWhiteSpace(tranType) && tranType.ToUpper() != "ALL")
                {
                    auditWhere += " AND a.TRANTYPE = @TranType";
                    unallWhere += " AND u.TRANTYPE = @TranType";
                    txParams.Add("TranType", tranType.Trim().ToUpper());
                }

                // Both tables are read in one UNION ALL so that ORDER BY sorts the combined rows
                // by date, then AutoNo. Unallocated rows carry constants for the columns only the
                // audit side reads: a set reason, an empty linked invoice and order number 0.
                // Their type becomes DE when null. The systemtypes join supplies a display name,
                // with a placeholder when there is no match.
                var combinedQuery = $@"
                    SELECT 
                        'AUDIT' AS Source,
                        a.AUTONO AS AutoNo,
                        a.TRANDATE AS TranDate,
                        COALESCE(a.TRANPERIOD, 0) AS Period,
                        COALESCE(TRIM(a.TRANTYPE), '') AS TranType,
                        COALESCE(TRIM(a.TRANNO), '') AS TranNo,
                        COALESCE(TRIM(a.LINKEDINVNO), '') AS LinkedInvNo,
                        COALESCE(a.LOADDIESELORDER, 0) AS LoadDieselOrder,
                        COALESCE(TRIM(a.REASON), '') AS Reason,
                        COALESCE(TRIM(a.TRANUSER), '') AS TranUser,
                        COALESCE(a.SYSTEMTYPE, 0) AS SystemType,
                        COALESCE(st.DESCRIPTION, 'General / Undefined') AS SystemName,
                        COALESCE(a.SUBTOTAL, 0) AS Subtotal,
                        COALESCE(a.VATAMOUNT, 0) AS VatAmount,
                        COALESCE(a.DEBITAMOUNT, 0) AS DebitAmount,
                        COALESCE(a.CREDITAMOUNT, 0) AS CreditAmount
                    FROM audittrans a
                    LEFT JOIN systemtypes st ON a.SYSTEMTYPE = st.SYSTEMNO
                    {auditWhere}

                    UNION ALL

                    SELECT 
                        'UNALL' AS Source,
                        u.AUTONO AS AutoNo,
                        u.TRANDATE AS TranDate,
                        COALESCE(u.TRANPERIOD, 0) AS Period,
                        COALESCE(TRIM(u.TRANTYPE), 'DE') AS TranType,
                        COALESCE(TRIM(u.TRANNO), '') AS TranNo,
                        '' AS LinkedInvNo,
                        0 AS LoadDieselOrder,
                        'Unallocated Transaction / Receipt' AS Reason,
                        COALESCE(TRIM(u.TRANUSER), '') AS TranUser,
                        COALESCE(u.SYSTEMTYPE, 0) AS SystemType,
                        COALESCE(st.DESCRIPTION, 'General / Undefined') AS SystemName,
                        COALESCE(u.SUBTOTAL, 0) AS Subtotal,
                        COALESCE(u.VATAMOUNT, 0) AS VatAmount,
                        COALESCE(u.DEBITAMOUNT, 0) AS DebitAmount,
                        COALESCE(u.CREDITAMOUNT, 0) AS CreditAmount
                    FROM unalltrans u
                    LEFT JOIN systemtypes st ON u.SYSTEMTYPE = st.SYSTEMNO
                    {unallWhere}

                    ORDER BY TranDate ASC, AutoNo ASC;";

                // Rows come back as dynamic objects, so each column is converted explicitly below.
                var rawTransactions = await connection.QueryAsync(combinedQuery, txParams);
                var transactionList = rawTransactions.ToList();

                var detailLines = new List<CustomerDetailLedgerTransactionLineDto>();
                foreach (var row in transactionList)
                {
                    // Source is always AUDIT or UNALL from the query literals. TranType is trimmed
                    // again and upper-cased so the comparisons below ignore case.
                    string src = ((string)row.Source).ToUpperInvariant();
                    string rTranType = ((string)row.TranType ?? "").Trim().ToUpperInvariant();

                    // Null amounts become 0 before conversion, so every later step works on
                    // decimals.
                    decimal rawSubtotal = Convert.ToDecimal(row.Subtotal ?? 0);
                    decimal rawVat = Convert.ToDecimal(row.VatAmount ?? 0);
                    decimal rawDebit = Convert.ToDecimal(row.DebitAmount ?? 0);
                    decimal rawCredit = Convert.ToDecimal(row.CreditAmount ?? 0);

                    // Some rows store only subtotal and VAT with no debit or credit. The gross
                    // total is then placed on the debit side for DI and DD, on the credit side
                    // for the credit and receipt types, and on neither side for any other type,
                    // matching the sign rules of the opening query.
                    if (rawDebit == 0 && rawCredit == 0)
                    {
                        decimal totalGross = rawSubtotal + rawVat;
                        // E.g. a DI row with subtotal 100, VAT 15 and no debit or credit becomes
                        // debit 115, and a DR row with the same figures becomes credit 115.
                        if (rTranType == "DI" || rTranType == "DD")
                        {
                            rawDebit = totalGross;
                            rawCredit = 0;
                        }
                        else if (rTranType == "DC" || rTranType == "DE" || rTranType == "DP" || rTranType == "DR" || rTranType == "DZ" || rTranType == "DB")
                        {
                            rawCredit = totalGross;
                            rawDebit = 0;
                        }
                    }

                    // This only fires when the gross fallback above left both sides at zero, so an
                    // unallocated row still yields a credit from its subtotal, as in the opening
                    // query for unallocated rows.
                    if (src == "UNALL" && rawCredit == 0 && rawDebit == 0)
                    {
                        rawCredit = rawSubtotal;
                    }

                    // Net is positive for charges and negative for credits and receipts, the same
                    // direction as the audit opening figure.
                    decimal rowNet = rawDebit - rawCredit;

                    // Amounts are rounded to two places per line, and the headers and running
                    // balance below add these rounded values.
                    detailLines.Add(new CustomerDetailLedgerTransactionLineDto
                    {
                        AutoNo = Convert.ToInt32(row.AutoNo),
                        Source = src,
                        TranDate = Convert.ToDateTime(row.TranDate),
                        Period = Convert.ToInt32(row.Period),
                        TranType = rTranType,
                        DocTypeName = src == "UNALL" ? "Unallocated Receipt" : GetDocTypeName(rTranType),
                        TranNo = Convert.ToString(row.TranNo)?.Trim() ?? "",
                        LinkedInvNo = Convert.ToString(row.LinkedInvNo)?.Trim() ?? "",
                        LoadDieselOrder = Convert.ToInt32(row.LoadDieselOrder),
                        Reason = Convert.ToString(row.Reason)?.Trim() ?? "",
                        TranUser = Convert.ToString(row.TranUser)?.Trim() ?? "",
                        SystemType = Convert.ToInt32(row.SystemType),
                        SystemName = Convert.ToString(row.SystemName) ?? "General",
                        Subtotal = Math.Round(rawSubtotal, 2),
                        VatAmount = Math.Round(rawVat, 2),
                        DebitAmount = Math.Round(rawDebit, 2),
                        CreditAmount = Math.Round(rawCredit, 2),
                        NetAmount = Math.Round(rowNet, 2)
                    });
                }

                // Merges lines that share a document number within one category. Keys are
                // upper-cased and the comparer ignores case. The separate key list records
                // first-seen order for the output loop.
                var consolidatedDict = new Dictionary<string, (CustomerDetailLedgerTransactionDto Header, List<CustomerDetailLedgerTransactionLineDto> Lines)>(StringComparer.OrdinalIgnoreCase);
                var consolidatedKeysOrder = new List<string>();

                foreach (var line in detailLines)
                {
                    string groupKey;
                    // A line without a document number is keyed by its source and AutoNo, so it
                    // joins only a line with the same source and AutoNo.
                    if (string.IsNullOrWhiteSpace(line.TranNo))
                    {
                        groupKey = $"SINGLE_{line.Source}_{line.AutoNo}";
                    }
                    else
                    {
                        string tType = line.TranType.ToUpperInvariant();
                        // Receipt types and every unallocated line share the PAYMENT_RECEIPT
                        // prefix, so an unallocated row numbered 'rc12' and a DE row numbered
                        // 'RC12' merge under PAYMENT_RECEIPT:RC12.
                        if (tType == "DE" || tType == "DP" || tType == "DR" || line.Source == "UNALL")
                        {
                            groupKey = $"PAYMENT_RECEIPT:{line.TranNo.ToUpperInvariant()}";
                        }
                        else if (tType == "DC" || tType == "DZ" || tType == "DB")
                        {
                            // Credit types share CREDIT_NOTE, so a DC and a DZ with the same
                            // number merge.
                            groupKey = $"CREDIT_NOTE:{line.TranNo.ToUpperInvariant()}";
                        }
                        else if (tType == "DI" || tType == "DD")
                        {
                            groupKey = $"INVOICE:{line.TranNo.ToUpperInvariant()}";
                        }
                        else
                        {
                            // Any other type is keyed by itself, so it never merges with the named
                            // categories.
                            groupKey = $"{tType}:{line.TranNo.ToUpperInvariant()}";
                        }
                    }

                    // The first line of a group, its earliest by the query order, seeds the header
                    // with all its fields. Later lines only add to the amounts and adjust date,
                    // period and source.
                    if (!consolidatedDict.TryGetValue(groupKey, out var cached))
                    {
                        var newHeader = new CustomerDetailLedgerTransactionDto
                        {
                            AutoNo = line.AutoNo,
                            Source = line.Source,
                            TranDate = line.TranDate,
                            Period = line.Period,
                            TranType = line.TranType,
                            DocTypeName = line.DocTypeName,
                            TranNo = line.TranNo,
                            LinkedInvNo = line.LinkedInvNo,
                            LoadDieselOrder = line.LoadDieselOrder,
                            Reason = line.Reason,
                            TranUser = line.TranUser,
                            SystemType = line.SystemType,
                            SystemName = line.SystemName,
                            Subtotal = line.Subtotal,
                            VatAmount = line.VatAmount,
                            DebitAmount = line.DebitAmount,
                            CreditAmount = line.CreditAmount,
                            NetAmount = line.NetAmount
                        };

                        cached = (newHeader, new List<CustomerDetailLedgerTransactionLineDto>());
                        consolidatedDict[groupKey] = cached;
                        consolidatedKeysOrder.Add(groupKey);
                    }
                    else
                    {
                        // Amounts accumulate, while AutoNo, TranType, TranNo and the descriptive
                        // fields keep the first line's values.
                        cached.Header.Subtotal += line.Subtotal;
                        cached.Header.VatAmount += line.VatAmount;
                        cached.Header.DebitAmount += line.DebitAmount;
                        cached.Header.CreditAmount += line.CreditAmount;
                        cached.Header.NetAmount += line.NetAmount;

                        // The header takes the earliest date and the latest period among its
                        // lines, so a group spanning 202404 and 202405 reports 202405.
                        if (line.TranDate < cached.Header.TranDate)
                            cached.Header.TranDate = line.TranDate;
                        if (line.Period > cached.Header.Period)
                            cached.Header.Period = line.Period;

                        // A group holding both audit and unallocated lines is labelled
                        // AUDIT/UNALL.
                        if (cached.Header.Source != line.Source)
                            cached.Header.Source = "AUDIT/UNALL";
                    }

                    cached.Lines.Add(line);
                }

                var finalTransactions = new List<CustomerDetailLedgerTransactionDto>();
                // Walking the key list yields groups in the order their first line appeared.
                foreach (var key in consolidatedKeysOrder)
                {
                    var cachedGroup = consolidatedDict[key];
                    var dto = cachedGroup.Header;
                    var lines = cachedGroup.Lines;

                    dto.Subtotal = Math.Round(dto.Subtotal, 2);
                    dto.VatAmount = Math.Round(dto.VatAmount, 2);
                    dto.DebitAmount = Math.Round(dto.DebitAmount, 2);
                    dto.CreditAmount = Math.Round(dto.CreditAmount, 2);
                    dto.NetAmount = Math.Round(dto.NetAmount, 2);
                    dto.LineCount = lines.Count;
                    // A single-line group keeps its line's own LinkedInvNo, SystemName and Reason,
                    // and only merged groups get the summaries below.
                    dto.IsConsolidated = lines.Count > 1;
                    dto.Lines = lines;

                    if (dto.IsConsolidated)
                    {
                        // Each line contributes its linked invoice, or else its order number as
                        // '#123' when above 0. Blanks are dropped and duplicates removed ignoring
                        // case.
                        var invs = lines.Select(l => !string.IsNullOrWhiteSpace(l.LinkedInvNo) ? l.LinkedInvNo : (l.LoadDieselOrder > 0 ? $"#{l.LoadDieselOrder}" : ""))
                                        .Where(s => !string.IsNullOrWhiteSpace(s))
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList();
                        
                        // A single value is shown as is. More values are cut to the first three
                        // plus a count, so five distinct values give 'A, B, C (+2)'. With none,
                        // the first line's value stays.
                        if (invs.Count == 1) dto.LinkedInvNo = invs[0];
                        else if (invs.Count > 1) dto.LinkedInvNo = string.Join(", ", invs.Take(3)) + (invs.Count > 3 ? $" (+{invs.Count - 3})" : "");

                        // The placeholder name is excluded, so one named system among undefined
                        // lines shows that system. Two or more named systems show Multi-System,
                        // and none keeps the first line's name.
                        var systems = lines.Select(l => l.SystemName)
                                           .Where(s => !string.IsNullOrWhiteSpace(s) && s != "General / Undefined")
                                           .Distinct(StringComparer.OrdinalIgnoreCase)
                                           .ToList();
                        if (systems.Count == 1) dto.SystemName = systems[0];
                        else if (systems.Count > 1) dto.SystemName = "Multi-System";

                        var reasons = lines.Select(l => l.Reason)
                                           .Where(r => !string.IsNullOrWhiteSpace(r))
                                           .Distinct(StringComparer.OrdinalIgnoreCase)
                                           .ToList();
                        // E.g. three distinct reasons give 'first (+2 allocations)'. With no
                        // reason text at all, the header falls back to its document type name and
                        // line count.
                        if (reasons.Count == 1) dto.Reason = reasons[0];
                        else if (reasons.Count > 1) dto.Reason = $"{reasons[0]} (+{reasons.Count - 1} allocations)";
                        else dto.Reason = $"{dto.DocTypeName} ({lines.Count} allocations)";
                    }

                    finalTransactions.Add(dto);
                }

                // Groups are ordered by header date, then by their first line's AutoNo, which sets
                // the sequence the running balance follows.
                finalTransactions = finalTransactions.OrderBy(t => t.TranDate).ThenBy(t => t.AutoNo).ToList();

                // The running balance starts at the opening balance and adds each group's net, so
                // each row shows the balance after that document: opening 700, then +115 and -50,
                // gives 815 and 765.
                decimal runningBalance = openingBalance;
                decimal totalDebit = 0m;
                decimal totalCredit = 0m;

                foreach (var tx in finalTransactions)
                {
                    runningBalance += tx.NetAmount;
                    tx.RunningBalance = Math.Round(runningBalance, 2);
                    totalDebit += tx.DebitAmount;
                    totalCredit += tx.CreditAmount;
                }

                totalDebit = Math.Round(totalDebit, 2);
                totalCredit = Math.Round(totalCredit, 2);
                // The closing balance is derived from the opening balance and the rounded totals,
                // not read from the last running balance. moveBalance is the net movement within
                // the window.
                var closingBalance = Math.Round(openingBalance + totalDebit - totalCredit, 2);
                var moveBalance = Math.Round(totalDebit - totalCredit, 2);

                // Search runs after balances and totals are set, so it hides rows without changing
                // their RunningBalance or the totals returned. Matching is a lower-cased substring
                // test over header fields and over each line's number, invoice and reason.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    string q = search.Trim().ToLowerInvariant();
                    finalTransactions = finalTransactions.Where(t =>
                        t.TranNo.ToLowerInvariant().Contains(q) ||
                        t.LinkedInvNo.ToLowerInvariant().Contains(q) ||
                        t.Reason.ToLowerInvariant().Contains(q) ||
                        t.SystemName.ToLowerInvariant().Contains(q) ||
                        t.DocTypeName.ToLowerInvariant().Contains(q) ||
                        t.Lines.Any(l => l.TranNo.ToLowerInvariant().Contains(q) || 
                                         l.LinkedInvNo.ToLowerInvariant().Contains(q) || 
                                         l.Reason.ToLowerInvariant().Contains(q))
                    ).ToList();
                }

                // Profile fields are converted from the dynamic row with empty-string defaults.
                // range echoes the resolved window, while systemType and tranType are returned as
                // the caller sent them.
                return Ok(new
                {
                    profile = new
                    {
                        debCode = Convert.ToString(profile.DebCode) ?? "",
                        debName = Convert.ToString(profile.DebName) ?? "",
                        creditLimit = Convert.ToDecimal(profile.CreditLimit),
                        suspended = Convert.ToString(profile.Suspended ?? "N"),
                        vatNo = Convert.ToString(profile.VatNo) ?? "",
                        regNo = Convert.ToString(profile.RegNo) ?? "",
                        contactPerson = Convert.ToString(profile.ContactPerson) ?? "",
                        telNo = Convert.ToString(profile.TelNo) ?? "",
                        statementEmail = Convert.ToString(profile.StatementEmail) ?? "",
                        invoiceEmail = Convert.ToString(profile.InvoiceEmail) ?? "",
                        address1 = Convert.ToString(profile.Address1) ?? "",
                        address2 = Convert.ToString(profile.Address2) ?? "",
                        term = Convert.ToString(profile.Term ?? "30 Days")
                    },
                    range = new
                    {
                        mode = mode.ToUpperInvariant(),
                        period = activePeriod,
                        periodLabel = FormatPeriodLabel(activePeriod),
                        startDate = calcFrom,
                        endDate = calcTo,
                        systemType = systemType,
                        tranType = tranType
                    },
                    openingBalance = Math.Round(openingBalance, 2),
                    closingBalance = closingBalance,
                    totalDebit = totalDebit,
                    totalCredit = totalCredit,
                    moveBalance = moveBalance,
                    transactions = finalTransactions
                });
            }
            catch (Exception ex)
            {
                // Any exception, including a database error, returns 500 with the exception
                // message in the body.
                return StatusCode(500, new { 
                    error = "Failed to load customer detail ledger", 
                    message = ex.Message 
                });
            }
        }
    }
}
