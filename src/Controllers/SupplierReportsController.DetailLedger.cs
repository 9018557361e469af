/*
 * Builds one supplier's ledger report for a single HTTP GET. It loads the supplier's header record
 * and resolves either a date window or an accounting period. Everything before that window is
 * summed into an opening balance, and the window's own lines are read from both the audit and
 * unallocated transaction tables. Each line becomes a signed net amount (credit minus debit),
 * lines are merged into one row per document number and kind, and the rows are re-sorted and given
 * a running balance that starts from the opening figure. Totals are taken before the optional text
 * search, so the search hides rows but never changes the opening, closing or movement figures.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Infrastructure;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SupplierReportsController : ControllerBase
{
    /// <summary>
    /// Retrieves a detailed ledger of AUDIT (AUDITTRANS) and UNALL (UNALLTRANS) transactions for a specific Supplier (SUBGENERALINFO),
    /// using the supplier's account aliases.
    /// Calculates the opening balance from both tables and a running ledger balance.
    /// </summary>
    [HttpGet("detail-ledger")]
    [HttpGet("detail-ledger-v2")]
    public async Task<IActionResult> GetDetailedLedger(
        [FromQuery] string crNumber,
        [FromQuery] string mode = "PERIOD_RANGE",
        [FromQuery] int? period = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? systemType = null,
        [FromQuery] string? tranType = null,
        [FromQuery] string? search = null)
    {
        // A blank or whitespace-only code is rejected before any connection is opened. The trimmed
        // code is then compared with trimmed CRNUMBER and ACCOUNT columns, so padding on either
        // side does not stop a match.
        if (string.IsNullOrWhiteSpace(crNumber))
        {
            return BadRequest(new { error = "Supplier Account Code (crNumber) is required." });
        }

        // Any failure below, including conversion errors on dynamic row values, ends in the catch
        // block, which returns a 500 response carrying the exception message.
        try
        {
            // The connection is disposed when the method returns, and every query below runs on it
            // one after another.
            using var connection = _dbConnectionFactory.CreateConnection();

            string cleanCrNumber = crNumber.Trim();

            // 1. Fetch Supplier Header Details (SUBGENERALINFO)
            string infoSql = @"
                    SELECT 
                        s.CRNUMBER AS CrNumber,
                        COALESCE(s.CRNAME, '') AS CrName,
                        COALESCE(s.SUBTYPES, 0) AS SubTypes,
                        COALESCE(s.SUSPENDED, 'N') AS Suspended,
                        s.GROUPNO AS GroupNo,
                        COALESCE(g.DESCRIPTION, '') AS GroupName,
                        COALESCE(s.CRE_VAT_NO, '') AS VatNo,
                        COALESCE(s.CRE_REG_NO, '') AS RegNo,
                        COALESCE(s.CRE_CONTACT, '') AS ContactPerson,
                        COALESCE(s.CRE_TEL_NO1, '') AS TelNo1,
                        COALESCE(s.CRE_TEL_NO2, '') AS TelNo2,
                        COALESCE(s.CRE_ADDRESS_NO1, '') AS Address1,
                        COALESCE(s.CRE_ADDRESS_NO2, '') AS Address2,
                        COALESCE(s.CRE_POSTAL_NO1, '') AS Postal1,
                        COALESCE(s.CRE_POSTAL_NO2, '') AS Postal2,
                        COALESCE(s.MONTHLYCL, 0) AS MonthlyCreditLimit,
                        COALESCE(s.TOTALCL, 0) AS TotalCreditLimit,
                        COALESCE(s.SUPTERMS, 0) AS PaymentTerms,
                        COALESCE(s.BANKNAME, '') AS BankName,
                        COALESCE(s.BRANCHNAME, '') AS BranchName,
                        COALESCE(s.BRANCHCODE, '') AS BranchCode,
                        COALESCE(s.ACCOUNTNO, '') AS AccountNo,
                        COALESCE(
                            (SELECT se.MAILADDRESS FROM subsemail se WHERE TRIM(se.SUBCODE) = TRIM(s.CRNUMBER) AND se.MAILADDRESS IS NOT NULL AND TRIM(se.MAILADDRESS) != '' ORDER BY se.AUTONO ASC LIMIT 1),
                            ''
                        ) AS Email
                    FROM subgeneralinfo s
                    LEFT JOIN subgroup g ON s.GROUPNO = g.AUTONO
                    WHERE TRIM(s.CRNUMBER) = @CrNumber
                    LIMIT 1;";

            // The query returns at most one row. COALESCE means most columns arrive as an empty
            // string or zero rather than null. Email is the first non-blank address ordered by
            // AUTONO.
            var supplier = await connection.QueryFirstOrDefaultAsync<dynamic>(infoSql, new { CrNumber = cleanCrNumber });
            // An unknown supplier ends the request with 404 before any ledger query runs.
            if (supplier == null)
            {
                return NotFound(new { error = $"Supplier / Sub-Contractor with code '{cleanCrNumber}' was not found." });
            }

            // 2. Resolve Period Filters
            var today = DateTime.Today;
            // Periods are year times 100 plus month, so 15 March 2024 gives 202403.
            int currentPeriod = (today.Year * 100) + today.Month;
            // A missing, zero or negative period falls back to the current one. In DATE_RANGE mode
            // this value is only echoed back in the filter block and is not used by any query.
            int activePeriod = period.HasValue && period.Value > 0 ? period.Value : currentPeriod;

            // In DATE_RANGE mode both dates are always set. In period mode they can stay null, and
            // the response then reports null start and end dates.
            DateTime? dateFrom = null;
            DateTime? dateTo = null;

            // The mode comparison ignores case, and any value other than DATE_RANGE takes the
            // period branch.
            if (mode.ToUpperInvariant() == "DATE_RANGE")
            {
                // A missing start date defaults to the first of the current month and a missing
                // end date to today. The time of day is dropped from both.
                dateFrom = startDate?.Date ?? new DateTime(today.Year, today.Month, 1);
                dateTo = endDate?.Date ?? today;
                // A reversed range is swapped rather than rejected, so 31 March to 1 March becomes
                // 1 March to 31 March.
                if (dateTo < dateFrom)
                {
                    var swap = dateFrom;
                    dateFrom = dateTo;
                    dateTo = swap;
                }
            }
            else
            {
                // PERIOD_RANGE
                var dateRangeSql = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT MIN(TRANDATE) as MinD, MAX(TRANDATE) as MaxD
                        FROM audittrans
                        WHERE TRANPERIOD = @Period AND TRANDATE >= '2000-01-01' AND TRANDATE <= '2100-01-01';",
                    new { Period = activePeriod });

                // In period mode the reported dates are the earliest and latest TRANDATE among
                // audittrans rows of that period, across all accounts. Dates outside 2000-01-01 to
                // 2100-01-01 are ignored. These dates are only reported; the ledger queries
                // themselves filter on TRANPERIOD.
                if (dateRangeSql != null && dateRangeSql.MinD != null && dateRangeSql.MaxD != null)
                {
                    dateFrom = Convert.ToDateTime(dateRangeSql.MinD);
                    dateTo = Convert.ToDateTime(dateRangeSql.MaxD);
                }
                else if (activePeriod >= 190000 && activePeriod <= 210000)
                {
                    // This fallback applies when the period has no audit rows. It splits, for
                    // example, 202402 into 2024 and 2, giving 1 to 29 February 2024. A month
                    // outside 1 to 12 leaves both dates null.
                    int yr = activePeriod / 100;
                    int mo = activePeriod % 100;
                    if (mo >= 1 && mo <= 12)
                    {
                        dateFrom = new DateTime(yr, mo, 1);
                        dateTo = new DateTime(yr, mo, DateTime.DaysInMonth(yr, mo));
                    }
                }
            }

            // 3. Compute opening balance.
            // The supplier's account aliases are used, not only the current SUBGENERALINFO.CRNUMBER.
            decimal openingBalance = 0m;
            // The same alias list feeds both the opening and the detail queries. Dapper expands
            // the enumerable used with IN @CrNumbers into one parameter per element.
            var ledgerAccountAliases = GetAccountAliases(cleanCrNumber);

            // The opening and the detail use separate parameter sets because the opening needs
            // only a lower bound, while the detail also adds DateTo and TranType.
            var ledgerParams = new DynamicParameters();
            ledgerParams.Add("CrNumbers", ledgerAccountAliases);

            // These account and type conditions match the detail filters further down, so the
            // opening and the displayed lines draw on the same set of rows.
            string auditOpeningWhereSql = "WHERE TRIM(a.ACCOUNT) IN @CrNumbers AND a.TRANTYPE LIKE 'C%'";
            string unallOpeningWhereSql = "WHERE TRIM(u.ACCOUNT) IN @CrNumbers AND (u.TRANTYPE LIKE 'C%' OR u.TRANTYPE IN ('CE', 'CP', 'CC', 'CI'))";

            // Opening is always before the displayed Detail range. Do not upper-bound it with the
            // later DATE_RANGE; otherwise a payment in the display period can be subtracted into the
            // opening and then shown again as a second movement in the table.
            if (mode.ToUpperInvariant() == "DATE_RANGE" && dateFrom.HasValue)
            {
                // In date mode, every row dated strictly before midnight of the start date counts
                // toward the opening.
                auditOpeningWhereSql += " AND a.TRANDATE < @DateFrom";
                unallOpeningWhereSql += " AND u.TRANDATE < @DateFrom";
                ledgerParams.Add("DateFrom", dateFrom.Value);
            }
            else
            {
                // In period mode, every earlier period counts toward the opening. The yyyyMM
                // integers sort in time order, so 202312 is less than 202401.
                auditOpeningWhereSql += " AND a.TRANPERIOD < @Period";
                unallOpeningWhereSql += " AND u.TRANPERIOD < @Period";
                ledgerParams.Add("Period", activePeriod);
            }

            // A positive system type narrows both the opening and the detail. Zero or no value
            // means all systems.
            if (systemType.HasValue && systemType.Value > 0)
            {
                auditOpeningWhereSql += " AND a.SYSTEMTYPE = @SystemType";
                unallOpeningWhereSql += " AND u.SYSTEMTYPE = @SystemType";
                ledgerParams.Add("SystemType", systemType.Value);
            }

            // For each row, credit minus debit is used whenever debit plus credit is nonzero.
            // Otherwise subtotal plus VAT counts as positive for CI and CD and as negative for
            // every other type; the explicit list and the ELSE branch give the same result. For
            // example, a CI row with subtotal 100, VAT 15 and no debit or credit adds +115, while
            // a CP row with the same amounts adds -115.
            string auditOpeningSql = $@"
                    SELECT 
                        COALESCE(SUM(
                            CASE 
                                WHEN (COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.DEBITAMOUNT, 0)) != 0 
                                THEN (COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0))
                                WHEN a.TRANTYPE IN ('CI', 'CD') THEN (COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                                WHEN a.TRANTYPE IN ('CC', 'CE', 'CP', 'CZ', 'CB', 'DB', 'DZ') THEN -(COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                                ELSE -(COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0))
                            END
                        ), 0) AS AuditOpening
                    FROM audittrans a
                    {auditOpeningWhereSql};";

            // The outer COALESCE makes the sum 0 when no row matches, so the scalar conversion
            // never receives null.
            decimal auditOpening = await connection.ExecuteScalarAsync<decimal>(auditOpeningSql, ledgerParams);

            // In unalltrans the sign is taken as debit minus credit, the reverse of audittrans.
            // With no debit or credit, subtotal plus VAT is used with the same sign as the detail
            // lines, and the subtotal alone when that sum is zero.
            string unallOpeningSql = $@"
                    SELECT 
                        COALESCE(SUM(
                            CASE 
                                WHEN (COALESCE(u.DEBITAMOUNT, 0) + COALESCE(u.CREDITAMOUNT, 0)) != 0 
                                THEN (COALESCE(u.DEBITAMOUNT, 0) - COALESCE(u.CREDITAMOUNT, 0))
                                WHEN (COALESCE(u.SUBTOTAL, 0) + COALESCE(u.VATAMOUNT, 0)) = 0 THEN COALESCE(u.SUBTOTAL, 0)
                                WHEN u.TRANTYPE IN ('CI', 'CD') THEN -(COALESCE(u.SUBTOTAL, 0) + COALESCE(u.VATAMOUNT, 0))
                                ELSE (COALESCE(u.SUBTOTAL, 0) + COALESCE(u.VATAMOUNT, 0))
                            END
                        ), 0) AS UnallOpening
                    FROM unalltrans u
                    {unallOpeningWhereSql};";

            decimal unallOpening = await connection.ExecuteScalarAsync<decimal>(unallOpeningSql, ledgerParams);

            // Subtracting the unallocated debit-minus-credit sum turns it into credit minus debit,
            // the same sign that NetAmount uses on the lines. For example, an earlier unallocated
            // payment with a debit of 500 lowers the opening by 500, just as its line would show a
            // net of -500.
            openingBalance = auditOpening - unallOpening;

            // 4. Query transactional lines
            var queryParams = new DynamicParameters();
            // The alias list is added again because the detail uses its own parameter set.
            queryParams.Add("CrNumbers", ledgerAccountAliases);

            // AUDITTRANS filter
            string auditDetailWhereSql = "WHERE TRIM(a.ACCOUNT) IN @CrNumbers AND a.TRANTYPE LIKE 'C%'";
            string unallDetailWhereSql = "WHERE TRIM(u.ACCOUNT) IN @CrNumbers AND (u.TRANTYPE LIKE 'C%' OR u.TRANTYPE IN ('CE', 'CP', 'CC', 'CI'))";

            if (mode.ToUpperInvariant() == "DATE_RANGE" && dateFrom.HasValue && dateTo.HasValue)
            {
                auditDetailWhereSql += " AND a.TRANDATE >= @DateFrom AND a.TRANDATE <= @DateTo";
                unallDetailWhereSql += " AND u.TRANDATE >= @DateFrom AND u.TRANDATE <= @DateTo";
                queryParams.Add("DateFrom", dateFrom.Value);
                // The end date is pushed to the last second of that day, so rows stamped with a
                // time on the last day are included. For example, 2024-03-31 becomes 2024-03-31
                // 23:59:59.
                queryParams.Add("DateTo", dateTo.Value.AddDays(1).AddSeconds(-1));
            }
            else
            {
                // Period mode shows exactly the active period, which is the first period after the
                // opening cut-off.
                auditDetailWhereSql += " AND a.TRANPERIOD = @Period";
                unallDetailWhereSql += " AND u.TRANPERIOD = @Period";
                queryParams.Add("Period", activePeriod);
            }

            if (systemType.HasValue && systemType.Value > 0)
            {
                auditDetailWhereSql += " AND a.SYSTEMTYPE = @SystemType";
                unallDetailWhereSql += " AND u.SYSTEMTYPE = @SystemType";
                queryParams.Add("SystemType", systemType.Value);
            }

            // The type filter applies only to the displayed lines. The opening still includes
            // every type, so the running balance starts from the full prior balance. The value
            // ALL, in any case, turns the filter off.
            if (!string.IsNullOrWhiteSpace(tranType) && tranType.ToUpper() != "ALL")
            {
                auditDetailWhereSql += " AND a.TRANTYPE = @TranType";
                unallDetailWhereSql += " AND u.TRANTYPE = @TranType";
                queryParams.Add("TranType", tranType.Trim().ToUpper());
            }

            // Both halves of the UNION ALL must return the same columns in the same order.
            // Unallocated rows get blank link fields, a fixed reason, and CE as their type when
            // the stored type is null. The combined result is ordered by date and then AutoNo
            // across both tables, and that order decides which line seeds each group below.
            string detailSql = $@"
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
                    {auditDetailWhereSql}

                    UNION ALL

                    SELECT 
                        'UNALL' AS Source,
                        u.AUTONO AS AutoNo,
                        u.TRANDATE AS TranDate,
                        COALESCE(u.TRANPERIOD, 0) AS Period,
                        COALESCE(TRIM(u.TRANTYPE), 'CE') AS TranType,
                        COALESCE(TRIM(u.TRANNO), '') AS TranNo,
                        '' AS LinkedInvNo,
                        0 AS LoadDieselOrder,
                        'Unallocated Supplier Payment / Credit' AS Reason,
                        COALESCE(TRIM(u.TRANUSER), '') AS TranUser,
                        COALESCE(u.SYSTEMTYPE, 0) AS SystemType,
                        COALESCE(st.DESCRIPTION, 'General / Undefined') AS SystemName,
                        COALESCE(u.SUBTOTAL, 0) AS Subtotal,
                        COALESCE(u.VATAMOUNT, 0) AS VatAmount,
                        COALESCE(u.DEBITAMOUNT, 0) AS DebitAmount,
                        COALESCE(u.CREDITAMOUNT, 0) AS CreditAmount
                    FROM unalltrans u
                    LEFT JOIN systemtypes st ON u.SYSTEMTYPE = st.SYSTEMNO
                    {unallDetailWhereSql}

                    ORDER BY TranDate ASC, AutoNo ASC;";

            var rawRows = await connection.QueryAsync<dynamic>(detailSql, queryParams);
            var rows = rawRows.ToList();

            // Map to standard rows with net amount computed
            var flatLines = new List<SupplierDetailLedgerTransactionLineDto>();
            foreach (var row in rows)
            {
                // The SQL always supplies AUDIT or UNALL here; the fallback applies only to a null
                // value.
                string src = Convert.ToString(row.Source) ?? "AUDIT";
                string tt = (Convert.ToString(row.TranType) ?? "").Trim().ToUpperInvariant();

                decimal sub = row.Subtotal != null ? Convert.ToDecimal(row.Subtotal) : 0m;
                decimal vat = row.VatAmount != null ? Convert.ToDecimal(row.VatAmount) : 0m;
                decimal debit = row.DebitAmount != null ? Convert.ToDecimal(row.DebitAmount) : 0m;
                decimal credit = row.CreditAmount != null ? Convert.ToDecimal(row.CreditAmount) : 0m;

                // When a row has neither debit nor credit, its nominal subtotal plus VAT becomes a
                // credit for CI and CD and a debit for every other type, mirroring the opening
                // CASE. For example, a CI line of 100 plus 15 VAT becomes a credit of 115 with a
                // net of +115.
                if (debit == 0m && credit == 0m)
                {
                    decimal nominalAmt = sub + vat;
                    if (tt == "CI" || tt == "CD")
                    {
                        credit = nominalAmt;
                        debit = 0m;
                    }
                    else
                    {
                        debit = nominalAmt;
                        credit = 0m;
                    }
                }

                // This branch is reached only by an unallocated row with no amounts whose subtotal
                // plus VAT is zero. The subtotal becomes the debit, matching the opening's
                // subtotal fallback; for example, subtotal 50 and VAT -50 give a debit of 50 and a
                // net of -50.
                if (src == "UNALL" && debit == 0m && credit == 0m)
                {
                    debit = sub;
                }

                // A positive net raises the running balance and a negative net lowers it.
                decimal net = credit - debit;

                // Each line keeps its amounts as they stand after the defaults above. Unallocated
                // lines get a fixed document name, and all other lines take theirs from
                // GetDocTypeName.
                flatLines.Add(new SupplierDetailLedgerTransactionLineDto
                {
                    AutoNo = row.AutoNo != null ? Convert.ToInt32(row.AutoNo) : 0,
                    Source = src,
                    TranDate = row.TranDate != null ? Convert.ToDateTime(row.TranDate) : DateTime.MinValue,
                    Period = row.Period != null ? Convert.ToInt32(row.Period) : 0,
                    TranType = tt,
                    DocTypeName = src == "UNALL" ? "Unallocated Payment" : GetDocTypeName(tt),
                    TranNo = row.TranNo != null ? (string)row.TranNo : "",
                    LinkedInvNo = row.LinkedInvNo != null ? (string)row.LinkedInvNo : "",
                    LoadDieselOrder = row.LoadDieselOrder != null ? Convert.ToInt32(row.LoadDieselOrder) : 0,
                    Reason = row.Reason != null ? (string)row.Reason : "",
                    TranUser = row.TranUser != null ? (string)row.TranUser : "",
                    SystemType = row.SystemType != null ? Convert.ToInt32(row.SystemType) : 0,
                    SystemName = row.SystemName != null ? (string)row.SystemName : "General",
                    Subtotal = sub,
                    VatAmount = vat,
                    DebitAmount = debit,
                    CreditAmount = credit,
                    NetAmount = net
                });
            }

            // 5. Consolidate allocations that share the same voucher.
            // Many bills are allocated in multiple lines under the same remittance voucher (TRANNO).
            var consolidatedDict = new Dictionary<string, (SupplierDetailLedgerTransactionDto Header, List<SupplierDetailLedgerTransactionLineDto> Lines)>(StringComparer.OrdinalIgnoreCase);
            // This list records the order in which groups first appear, because the dictionary's
            // enumeration order is not relied on.
            var orderedKeys = new List<string>();

            foreach (var line in flatLines)
            {
                string groupingKey;
                // A line without a voucher number gets a key built from its source and AutoNo, so
                // it never merges with another line.
                if (string.IsNullOrWhiteSpace(line.TranNo))
                {
                    groupingKey = $"SINGLE_{line.Source}_{line.AutoNo}";
                }
                else
                {
                    string txn = line.TranType.ToUpperInvariant();
                    // Unallocated lines of any type count as remittances. An unallocated payment
                    // therefore joins audit CE, CP or CR lines with the same voucher number into
                    // one group. The kind prefix keeps, for example, invoice 100 and credit note
                    // 100 in separate groups.
                    bool isRemittance = txn == "CE" || txn == "CP" || txn == "CR" || line.Source == "UNALL";
                    bool isCreditNote = txn == "CC" || txn == "CZ" || txn == "CB" || txn == "DZ" || txn == "DB";
                    bool isInvoice = txn == "CI" || txn == "CD";

                    if (isRemittance)
                    {
                        groupingKey = "PAYMENT_REMITTANCE:" + line.TranNo.ToUpperInvariant();
                    }
                    else if (isCreditNote)
                    {
                        groupingKey = "CREDIT_NOTE:" + line.TranNo.ToUpperInvariant();
                    }
                    else if (isInvoice)
                    {
                        groupingKey = "INVOICE:" + line.TranNo.ToUpperInvariant();
                    }
                    else
                    {
                        // Any other type is grouped by its own type code and voucher number.
                        groupingKey = txn + ":" + line.TranNo.ToUpperInvariant();
                    }
                }

                // The first line for a key seeds a new header by copying its fields. The header is
                // a separate object, so the lines stored under it keep their own values.
                if (!consolidatedDict.TryGetValue(groupingKey, out var group))
                {
                    var header = new SupplierDetailLedgerTransactionDto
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

                    group = (header, new List<SupplierDetailLedgerTransactionLineDto>());
                    consolidatedDict[groupingKey] = group;
                    orderedKeys.Add(groupingKey);
                }
                else
                {
                    // Later lines add their amounts to the header. The header keeps the earliest
                    // date and the highest period, while AutoNo, TranNo, type and document name
                    // stay as copied from the first line.
                    var header = group.Header;
                    header.Subtotal += line.Subtotal;
                    header.VatAmount += line.VatAmount;
                    header.DebitAmount += line.DebitAmount;
                    header.CreditAmount += line.CreditAmount;
                    header.NetAmount += line.NetAmount;
                    
                    if (line.TranDate < header.TranDate) header.TranDate = line.TranDate;
                    if (line.Period > header.Period) header.Period = line.Period;

                    // When audit and unallocated lines share a group, the header's source becomes
                    // the combined label.
                    if (header.Source != line.Source)
                    {
                        header.Source = "AUDIT/UNALL";
                    }
                }
                group.Lines.Add(line);
            }

            var consolidatedRows = new List<SupplierDetailLedgerTransactionDto>();
            foreach (var key in orderedKeys)
            {
                var group = consolidatedDict[key];
                var header = group.Header;
                var lines = group.Lines;

                // Rounding to two places happens only after every line has been added. Math.Round
                // defaults to rounding half to even, so 10.125 becomes 10.12.
                header.Subtotal = Math.Round(header.Subtotal, 2);
                header.VatAmount = Math.Round(header.VatAmount, 2);
                header.DebitAmount = Math.Round(header.DebitAmount, 2);
                header.CreditAmount = Math.Round(header.CreditAmount, 2);
                header.NetAmount = Math.Round(header.NetAmount, 2);

                header.LineCount = lines.Count;
                // Single-line groups keep their own link, system and reason text; only merged
                // groups get the summary strings below.
                header.IsConsolidated = lines.Count > 1;
                header.Lines = lines;

                if (header.IsConsolidated)
                {
                    // Consolidate linked allocations display string
                    var refsList = lines
                        .Select(l => !string.IsNullOrWhiteSpace(l.LinkedInvNo) ? l.LinkedInvNo : (l.LoadDieselOrder > 0 ? $"#{l.LoadDieselOrder}" : ""))
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (refsList.Count == 1)
                    {
                        header.LinkedInvNo = refsList[0];
                    }
                    else if (refsList.Count > 1)
                    {
                        header.LinkedInvNo = string.Join(", ", refsList.Take(3)) + (refsList.Count > 3 ? $" (+{refsList.Count - 3})" : "");
                    }

                    // Consolidate system name string
                    var sysList = lines
                        .Select(l => l.SystemName)
                        .Where(s => !string.IsNullOrWhiteSpace(s) && s != "General / Undefined")
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (sysList.Count == 1)
                    {
                        header.SystemName = sysList[0];
                    }
                    else if (sysList.Count > 1)
                    {
                        header.SystemName = "Multi-System";
                    }

                    // Consolidate reason string
                    var reasonList = lines
                        .Select(l => l.Reason)
                        .Where(r => !string.IsNullOrWhiteSpace(r))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (reasonList.Count == 1)
                    {
                        header.Reason = reasonList[0];
                    }
                    else if (reasonList.Count > 1)
                    {
                        header.Reason = $"{reasonList[0]} (+{reasonList.Count - 1} allocations)";
                    }
                    else
                    {
                        header.Reason = $"{header.DocTypeName} ({lines.Count} allocations)";
                    }
                }

                consolidatedRows.Add(header);
            }

            // Sort chronologically after consolidation
            consolidatedRows = consolidatedRows.OrderBy(t => t.TranDate).ThenBy(t => t.AutoNo).ToList();

            // 6. Compute running ledger balance
            decimal runningBalance = openingBalance;
            decimal totalPeriodDebit = 0m;
            decimal totalPeriodCredit = 0m;

            // Header nets are already rounded, so the running total adds rounded values. Each
            // row's RunningBalance is the balance after that row.
            foreach (var tran in consolidatedRows)
            {
                runningBalance += tran.NetAmount;
                tran.RunningBalance = Math.Round(runningBalance, 2);
                totalPeriodDebit += tran.DebitAmount;
                totalPeriodCredit += tran.CreditAmount;
            }

            totalPeriodDebit = Math.Round(totalPeriodDebit, 2);
            totalPeriodCredit = Math.Round(totalPeriodCredit, 2);

            // For example, an opening of 1000 with period credits of 300 and debits of 450 gives a
            // closing balance of 850 and a net movement of -150.
            decimal closingBalance = Math.Round(openingBalance + totalPeriodCredit - totalPeriodDebit, 2);
            decimal netMovement = Math.Round(totalPeriodCredit - totalPeriodDebit, 2);

            // 7. Apply free-text search filter if provided
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The search runs after balances and totals are fixed, so hidden rows still count
                // and the visible running balances can jump between rows. Matching is a
                // case-insensitive substring test on the header fields and on each line's voucher
                // number, link and reason.
                string q = search.Trim().ToLowerInvariant();
                consolidatedRows = consolidatedRows.Where(t =>
                    t.TranNo.ToLowerInvariant().Contains(q) ||
                    t.LinkedInvNo.ToLowerInvariant().Contains(q) ||
                    t.Reason.ToLowerInvariant().Contains(q) ||
                    t.SystemName.ToLowerInvariant().Contains(q) ||
                    t.DocTypeName.ToLowerInvariant().Contains(q) ||
                    t.Lines.Any(l => 
                        l.TranNo.ToLowerInvariant().Contains(q) || 
                        l.LinkedInvNo.ToLowerInvariant().Contains(q) || 
                        l.Reason.ToLowerInvariant().Contains(q))
                ).ToList();
            }

            // The header query's COALESCE already turns a null SUBTYPES into 0.
            int subTypes = Convert.ToInt32(supplier.SubTypes ?? 0);

            // Build the response package
            return Ok(new
            {
                supplier = new
                {
                    crNumber = Convert.ToString(supplier.CrNumber ?? ""),
                    crName = Convert.ToString(supplier.CrName ?? ""),
                    subTypes = subTypes,
                    subTypeName = ResolveSubTypeName(subTypes),
                    totalCreditLimit = Convert.ToDecimal(supplier.TotalCreditLimit ?? 0),
                    monthlyCreditLimit = Convert.ToDecimal(supplier.MonthlyCreditLimit ?? 0),
                    paymentTerms = Convert.ToInt32(supplier.PaymentTerms ?? 0),
                    suspended = Convert.ToString(supplier.Suspended ?? "N"),
                    vatNo = Convert.ToString(supplier.VatNo ?? ""),
                    regNo = Convert.ToString(supplier.RegNo ?? ""),
                    contactPerson = Convert.ToString(supplier.ContactPerson ?? ""),
                    telNo = Convert.ToString(supplier.TelNo1 ?? supplier.TelNo2 ?? ""),
                    email = Convert.ToString(supplier.Email ?? ""),
                    address1 = Convert.ToString(supplier.Address1 ?? ""),
                    address2 = Convert.ToString(supplier.Address2 ?? ""),
                    postal1 = Convert.ToString(supplier.Postal1 ?? ""),
                    postal2 = Convert.ToString(supplier.Postal2 ?? ""),
                    bankName = Convert.ToString(supplier.BankName ?? ""),
                    branchName = Convert.ToString(supplier.BranchName ?? ""),
                    branchCode = Convert.ToString(supplier.BranchCode ?? ""),
                    accountNo = Convert.ToString(supplier.AccountNo ?? ""),
                    groupName = Convert.ToString(supplier.GroupName ?? "")
                },
                filter = new
                {
                    mode = mode.ToUpperInvariant(),
                    period = activePeriod,
                    periodLabel = FormatPeriodLabel(activePeriod),
                    startDate = dateFrom,
                    endDate = dateTo,
                    systemType = systemType,
                    tranType = tranType
                },
                openingBalance = openingBalance,
                closingBalance = closingBalance,
                totalDebit = totalPeriodDebit,
                totalCredit = totalPeriodCredit,
                netMovement = netMovement,
                transactions = consolidatedRows
            });
        }
        catch (Exception ex)
        {
            // The client receives the exception message in the body alongside a fixed error label.
            return StatusCode(500, new { error = "Failed to load supplier detail ledger", message = ex.Message });
        }
    }
}
