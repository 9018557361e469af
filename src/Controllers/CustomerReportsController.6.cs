using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReportsController : ControllerBase
{
    [HttpGet("detail-ledger")]
    public async Task<IActionResult> GetDetailLedger(
        [FromQuery] string debCode,
        [FromQuery] string mode = "PERIOD",
        [FromQuery] int? period = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? systemType = null,
        [FromQuery] int? customerType = null,
        [FromQuery] string? tranType = null,
        [FromQuery] string? search = null)
    {
        if (string.IsNullOrWhiteSpace(debCode))
        {
            return BadRequest(new { Success = false, Message = "Debtor / Customer code (debCode) is required." });
        }

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            var filterParams = new DynamicParameters();
            filterParams.Add("DebCode", debCode.Trim());

            // 1. Calculate active Period
            int activePeriod;

            // DATE mode needs both dates. If either is missing the request falls back to period
            // filtering, even when mode is "DATE".
            if (mode == "DATE" && startDate.HasValue && endDate.HasValue)
            {
                // In date mode the period is not used as a filter, so it is set to 0 here.
                activePeriod = 0;
                filterParams.Add("StartDate", startDate.Value.Date);
                filterParams.Add("EndDate", endDate.Value.Date);
            }
            else
            {
                // A missing, zero or negative period becomes period 1, so the ledger always has a
                // period to filter on.
                activePeriod = period.HasValue && period.Value > 0 ? period.Value : 1;
                filterParams.Add("Period", activePeriod);
            }

            var transactionWhere = @"
                WHERE a.ACCOUNT = @DebCode
                  AND a.PERIOD = @Period";

            var customerWhere = @"
                WHERE c.DEB_CODE = @DebCode ";

            // This is the same test as above, so the WHERE clauses always match the parameters
            // that were added.
            if (mode == "DATE" && startDate.HasValue && endDate.HasValue)
            {
                transactionWhere = @"
                    WHERE a.ACCOUNT = @DebCode
                      AND a.TRANDATE >= @StartDate
                      AND a.TRANDATE <= @EndDate";

                // In date mode a customer qualifies if their first posting in the range falls
                // inside it, or their start date is in or after the range. A customer who matches
                // none of these gets NotFound, even if they exist.
                customerWhere = @"
                    WHERE c.DEB_CODE = @DebCode 
                      AND (
                        (SELECT MIN(t.ACCOUNTDATE) 
                           FROM audittrans t 
                          WHERE t.ACCOUNT = c.DEB_CODE 
                            AND t.TRANDATE >= @StartDate 
                            AND t.TRANDATE <= @EndDate) 
                        BETWEEN @StartDate AND @EndDate
                        OR c.DEB_STARTDATE BETWEEN @StartDate AND @EndDate
                        OR c.DEB_STARTDATE > @EndDate
                      ) ";
            }

            // Zero or negative values mean "all system types", so no filter is added.
            if (systemType.HasValue && systemType.Value > 0)
            {
                filterParams.Add("SystemType", systemType.Value);
                transactionWhere += " AND a.SYSTEMTYPE = @SystemType ";
                customerWhere += @" AND EXISTS (
                    SELECT 1 FROM audittrans t 
                    WHERE t.ACCOUNT = c.DEB_CODE 
                      AND t.PERIOD = @Period 
                      AND t.SYSTEMTYPE = @SystemType
                ) ";
            }

            // The customer type only narrows the profile lookup. It does not filter transactions,
            // so a mismatch shows up as NotFound, not as an empty ledger.
            if (customerType.HasValue && customerType.Value > 0)
            {
                filterParams.Add("CustomerType", customerType.Value);
                customerWhere += " AND c.DEB_CUST_TYPE = @CustomerType ";
            }

            // The transaction type is trimmed and upper-cased before matching, so "di " and "DI"
            // select the same rows.
            if (!string.IsNullOrWhiteSpace(tranType))
            {
                filterParams.Add("TranType", tranType.Trim().ToUpper());
                transactionWhere += " AND a.TRANTYPE = @TranType ";
            }

            // The term is upper-cased and wrapped in %, so it matches anywhere. Only REASON is
            // upper-cased in SQL, so TRANNO is matched against the upper-cased term as stored. For
            // example, "inv12" becomes "%INV12%".
            if (!string.IsNullOrWhiteSpace(search))
            {
                filterParams.Add("Search", $"%{search.Trim().ToUpper()}%");
                transactionWhere += " AND (a.TRANNO LIKE @Search OR UPPER(IFNULL(a.REASON, '')) LIKE @Search) ";
            }

            // 2. Fetch Customer Profile
            var customerSql = $@"
                SELECT 
                    c.DEB_CODE AS DebCode,
                    c.DEB_NAME AS Name,
                    c.DEB_RISK AS CreditTerms,
                    IFNULL(c.DEB_STARTDATE, '') AS AccountDate,
                    rp.DateRanPeriod AS RanDate,
                    ci.DEB_VAT_NO AS VatNo,
                    ci.DEB_REG_NO AS RegNo,
                    ci.DEB_POSTAL_NO1 AS PostalNo1,
                    ci.DEB_POSTAL_NO2 AS PostalNo2,
                    ci.DEB_TEL_NO1 AS TelNo1,
                    ci.DEB_TEL_NO2 AS TelNo2,
                    ci.DEB_CONTACT_PERSON1 AS ContactPerson,
                    IFNULL(ci.DEB_INVOICE_EMAIL, '') AS InvoiceEmail
                FROM clients c
                LEFT JOIN (
                    SELECT ACCOUNT, MIN(ACCOUNTDATE) AS DateRanPeriod
                    FROM audittrans
                    GROUP BY ACCOUNT
                ) rp
                  ON c.DEB_CODE = rp.ACCOUNT
                LEFT JOIN clients_info ci
                  ON c.DEB_CODE = ci.DEB_CODE
                {customerWhere}
                LIMIT 1;";

            // LIMIT 1 together with QueryFirstOrDefault gives a single profile, or null when no
            // client row passes customerWhere.
            var customerData = await conn.QueryFirstOrDefaultAsync<LedgerHeaderDto>(customerSql, filterParams);

            if (customerData == null)
            {
                return NotFound(new { Success = false, Message = $"Debtor / Customer '{debCode}' could not be found." });
            }

            // 3. Calculate Opening Balance
            var openingSql = mode == "DATE"
                ? $@"
                    SELECT 
                        IFNULL(SUM(a.DEBITAMOUNT), 0) AS TotalDebit,
                        IFNULL(SUM(a.CREDITAMOUNT), 0) AS TotalCredit
                    FROM audittrans a
                    WHERE a.ACCOUNT = @DebCode
                      AND a.TRANDATE < @StartDate;"
                : $@"
                    SELECT 
                        IFNULL(SUM(a.DEBITAMOUNT), 0) AS TotalDebit,
                        IFNULL(SUM(a.CREDITAMOUNT), 0) AS TotalCredit
                    FROM audittrans a
                    WHERE a.ACCOUNT = @DebCode
                      AND a.PERIOD < @Period;";

            var openingTotals = await conn.QueryFirstOrDefaultAsync<LedgerOpeningDto>(openingSql, filterParams);
            // The opening balance is debits minus credits. For example, debits of 1500.00 and
            // credits of 400.00 give an opening balance of 1100.00. Missing sums count as 0.
            decimal openingBalance = (openingTotals?.TotalDebit ?? 0m) - (openingTotals?.TotalCredit ?? 0m);

            // 4. Fetch Transactions
            var fetchSql = $@"
                SELECT
                    IFNULL(a.TRANNO, '') AS TranNo,
                    IFNULL(a.TRANDATE, '') AS TranDate,
                    IFNULL(a.ORIGIN, '') AS Origin,
                    IFNULL(a.SYSTEMTYPE, 2) AS SystemType,
                    IFNULL(a.TRANTYPE, 'DI') AS TranType,
                    IFNULL(a.REASON, '') AS Reason,
                    IFNULL(a.DEBITAMOUNT, 0) AS Debit,
                    IFNULL(a.CREDITAMOUNT, 0) AS Credit,
                    IFNULL(a.SUBTOTAL, 0) AS Subtotal,
                    IFNULL(a.VATAMOUNT, 0) AS VatAmount,
                    IFNULL(a.TRANSPERSON, 2) AS TransPerson,
                    IFNULL(a.INVPERIOD, a.PERIOD) AS InvPeriod,
                    IFNULL(a.ORIGIN_NO, '') AS OriginNo,
                    IFNULL(a.AUTONO, 0) AS AutoNo
                FROM audittrans a
                {transactionWhere}
                ORDER BY a.TRANDATE ASC, a.AUTONO ASC, a.TRANNO ASC;";

            // The ORDER BY fixes the sequence the running balance is built in. AUTONO and TRANNO
            // break ties between rows that share the same date.
            var rawTransactions = await conn.QueryAsync<LedgerTransactionDto>(fetchSql, filterParams);
            var rawList = rawTransactions.ToList();

            // 5. Build overall running transaction balances
            var processedTransactions = new List<object>();
            // The running balance starts from the opening balance, not zero. With an opening of
            // 1100.00, a 200.00 debit and then a 50.00 credit give 1300.00 and then 1250.00.
            decimal currentBalance = openingBalance;

            foreach (var tran in rawList)
            {
                var balanceImpact = (tran.Debit ?? 0) - (tran.Credit ?? 0);
                // The balance is accumulated unrounded and only rounded for output, so rounding
                // errors do not build up across rows.
                currentBalance += balanceImpact;

                // Null numeric fields are replaced with defaults here: 0 for amounts, 2 for
                // TransPerson and 1 for InvPeriod. This keeps the response shape fixed for the
                // client.
                processedTransactions.Add(new
                {
                    tran.TranNo,
                    tran.TranDate,
                    tran.Origin,
                    tran.SystemType,
                    tran.TranType,
                    DocTypeName = GetDocTypeName(tran.TranType),
                    tran.Reason,
                    Debit = tran.Debit ?? 0m,
                    Credit = tran.Credit ?? 0m,
                    Subtotal = tran.Subtotal ?? 0m,
                    VatAmount = tran.VatAmount ?? 0m,
                    TransPerson = tran.TransPerson ?? 2,
                    InvPeriod = tran.InvPeriod ?? 1,
                    tran.OriginNo,
                    tran.AutoNo,
                    Balance = Math.Round(currentBalance, 2)
                });
            }

            // Null credit terms default to 30, and a null first-posting date is shown as "N/A".
            return Ok(new
            {
                Success = true,
                CustomerProfile = new
                {
                    debCode = customerData.DebCode,
                    name = customerData.Name,
                    creditTerms = customerData.CreditTerms ?? 30,
                    accountDate = customerData.AccountDate,
                    ranDate = customerData.RanDate ?? "N/A",
                    vatNo = customerData.VatNo ?? "",
                    regNo = customerData.RegNo ?? "",
                    postalNo1 = customerData.PostalNo1 ?? "",
                    postalNo2 = customerData.PostalNo2 ?? "",
                    telNo1 = customerData.TelNo1 ?? "",
                    telNo2 = customerData.TelNo2 ?? "",
                    contactPerson = customerData.ContactPerson ?? "",
                    invoiceEmail = customerData.InvoiceEmail ?? ""
                },
                OpeningBalance = Math.Round(openingBalance, 2),
                Transactions = processedTransactions
            });
        }
        catch (Exception ex)
        {
            // Any database or mapping failure is returned as a 500, with the exception message in
            // Error.
            return StatusCode(500, new { Success = false, Message = "Failed to load Customer Detail Ledger", Error = ex.Message });
        }
    }

    [HttpGet("document-preview")]
    public async Task<IActionResult> GetDocumentPreview([FromQuery] string docNo)
    {
        // A blank document number is rejected before a connection is opened.
        if (string.IsNullOrWhiteSpace(docNo))
        {
            return BadRequest(new { Message = "Document Number (docNo) is required." });
        }

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Header from audittrans
            var auditSql = @"
                SELECT 
                    a.*,
                    c.DEB_NAME AS ClientName,
                    ci.DEB_VAT_NO AS ClientVatNo,
                    ci.DEB_REG_NO AS ClientRegNo,
                    ci.DEB_POSTAL_NO1 AS ClientAddress1,
                    ci.DEB_POSTAL_NO2 AS ClientAddress2,
                    ci.DEB_CONTACT_PERSON1 AS ContactPerson,
                    ci.DEB_TEL_NO1 AS TelNo,
                    ci.DEB_INVOICE_EMAIL AS InvoiceEmail,
                    st.DESCRIPTION AS SystemName,
                    st.SYSTEMSECTION AS SystemSection
                FROM audittrans a
                LEFT JOIN clients c ON a.ACCOUNT = c.DEB_CODE
                LEFT JOIN clients_info ci ON a.ACCOUNT = ci.DEB_CODE
                LEFT JOIN systemtypes st ON a.SYSTEMTYPE = st.SYSTEMNO
                WHERE a.TRANNO = @DocNo
                ORDER BY a.AUTONO DESC
                LIMIT 1;";

            // If several audit rows share this TRANNO, the one with the highest AUTONO is used as
            // the header. The result is null when none exist.
            var auditDoc = await conn.QueryFirstOrDefaultAsync(auditSql, new { DocNo = docNo.Trim() });

            // 2. Fetch loads invoiced on this document or referenced by its load number
            var cleanDocNo = docNo.Trim();
            // LOADDIESELORDER is read as a load number. It is 0 when there is no header or the
            // value is null, and the load query ignores 0.
            int linkedInvNo = Convert.ToInt32(auditDoc?.LOADDIESELORDER ?? 0);

            // Loads match either by invoice number or by the header's load number. The @LoadNo > 0
            // guard stops a 0 from pulling in unrelated loads.
            var loadsSql = @"
                SELECT 
                    l.LOADCONNO AS LoadconNo,
                    l.LOADEDDATE AS LoadedDate,
                    l.OFFLOADEDDATE AS OffloadedDate,
                    l.REGNO AS RegNo,
                    l.FLEETNO AS FleetNo,
                    l.TRAILERA AS TrailerA,
                    l.TRAILERB AS TrailerB,
                    l.DRIVER AS Driver,
                    l.LOADING AS LoadingPoint,
                    l.OFFLOADING AS OffloadingPoint,
                    l.CINVTONS AS CinvTons,
                    l.CRATE AS CRate,
                    l.CINVOICE AS CInvoice,
                    l.CINVVAT AS CInvVat,
                    l.CINVTOT AS CInvTot,
                    l.CINVOICENO AS CInvoiceNo,
                    l.LOADING_WAYBILL AS WaybillNo,
                    l.DOCKETNO AS DocketNo,
                    cm.NAME AS CommodityName,
                    ct.CONTRACTNAME AS ContractName
                FROM loadcons l
                LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                WHERE l.CINVOICENO = @DocNo
                   OR (l.LOADCONNO = @LoadNo AND @LoadNo > 0)
                ORDER BY l.LOADCONNO ASC;";

            // Dapper is given the trimmed number here, so the loads lookup uses the same value as
            // the header lookup.
            var loadsData = await conn.QueryAsync(loadsSql, new { DocNo = cleanDocNo, LoadNo = linkedInvNo });
            var loads = loadsData.ToList();

            // 3. Fetch Additional Lines from multiinvoiceadditional
            var additionalSql = @"
                SELECT 
                    AUTONO AS AutoNo,
                    CINVOICENO AS InvoiceNo,
                    DESCRIPTION AS Description,
                    QTY AS Qty,
                    RATE AS Rate,
                    TOTAL AS Total,
                    VAT AS Vat,
                    TOTALINCL AS TotalIncl
                FROM multiinvoiceadditional 
                WHERE CINVOICENO = @DocNo 
                ORDER BY AUTONO ASC;";

            var additionalData = await conn.QueryAsync(additionalSql, new { DocNo = cleanDocNo });
            var additionalLines = additionalData.ToList();

            // 4. Fetch Linked Invoice (if this doc is a Credit Note)
            var linkedInvoice = (object?)null;
            // The linked invoice is only looked up when the header carries a non-blank
            // LINKEDINVNO. Otherwise LinkedInvoice stays null.
            var linkedNo = (string)(auditDoc?.LINKEDINVNO ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(linkedNo))
            {
                var linkedSql = @"
                    SELECT 
                        a.TRANNO AS InvoiceNo,
                        a.TRANDATE AS InvoiceDate,
                        a.SUBTOTAL AS Subtotal,
                        a.VATAMOUNT AS VatAmount,
                        a.DEBITAMOUNT AS TotalIncl,
                        a.REASON AS Reason
                    FROM audittrans a
                    WHERE a.TRANNO = @LinkedNo
                    LIMIT 1;";

                // If the linked number has no audit row, the result is null. TotalIncl is taken
                // from DEBITAMOUNT.
                linkedInvoice = await conn.QueryFirstOrDefaultAsync(linkedSql, new { LinkedNo = linkedNo });
            }

            // Document type code: from audittrans.TRANTYPE, fallback to "DI"
            var docTypeCode = auditDoc != null
                ? (string?)auditDoc.TRANTYPE ?? "DI"
                : "DI";

            // The header is returned as the raw audit row, so its field names follow the
            // audittrans columns plus the aliases above.
            return Ok(new
            {
                DocNo = cleanDocNo,
                DocType = docTypeCode,
                DocTypeName = GetDocTypeName(docTypeCode),
                Header = auditDoc,
                Loads = loads,
                AdditionalLines = additionalLines,
                LinkedInvoice = linkedInvoice,
                EditingMode = false,
                Note = "Direct invoice editing and re-dispatch will be linked once all primary invoicing cockpit screens are completed."
            });
        }
        catch (Exception ex)
        {
            // Failures return a 500 carrying the exception message.
            return StatusCode(500, new { Message = "Failed to load document preview", Error = ex.Message });
        }
    }
}
