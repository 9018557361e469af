using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SupplierReportsController : ControllerBase
{
    /// <summary>
    /// Shared helper method to fetch single-row Company Information 
    /// along with the Base64 encoded logo image.
    /// </summary>
    private async Task<(object? CompanyData, string CompanyLogo)> GetCompanyInfoAsync()
    {
        try 
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // Only the row with the lowest COMPANYCODE is used when companyinfo holds several.
            var companyData = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COMPANYCODE, COMPANYNAME, COMPANYREG, COMPANYVAT,
                        COMPANYTEL, COMPANYFAX,
                        ADDRESS1, ADDRESS2, ADDRESS3, ADDRESSCODE,
                        POSTALADDRESS1, POSTALADDRESS2, POSTALCODE,
                        compemail, emailaddress,
                        BANKDETAILS1, BANKDETAILS2, BANKDETAILS3, BANKDETAILS4,
                        BANKDETAIL5, BANKDETAILS6, BANKDETAILS7, BANKDETAILS8,
                        COALESCE(BANKSTATEMENT, 'N') AS BANKSTATEMENT,
                        COALESCE(BANKSTATEMENT2, 'N') AS BANKSTATEMENT2,
                        BTBRANCHCODE, BTACCOUNTNO,
                        logo
                    FROM companyinfo
                    ORDER BY COMPANYCODE ASC
                    LIMIT 1;");

            var companyLogo = string.Empty;
            // A missing or non-binary logo column leaves the logo empty and does not fail the
            // company data. The inner catch swallows a failed cast to byte[].
            if (companyData?.logo != null)
            {
                try
                {
                    byte[] logoBytes = (byte[])companyData.logo;
                    if (logoBytes.Length > 0)
                    {
                        // The prefix always says PNG, whatever format the stored bytes are in.
                        companyLogo = "data:image/png;base64," + Convert.ToBase64String(logoBytes);
                    }
                }
                catch { }
            }

            return (companyData, companyLogo);
        }
        catch 
        {
            // Any database failure gives null company data and an empty logo, and no exception
            // reaches the caller.
            return (null, string.Empty);
        }
    }

    // 11. Detail / Journal Ledger (Unified Ledger Log)
    [HttpGet("detail-ledger")]
    public async Task<IActionResult> GetDetailLedger(
        [FromQuery] string crNumber, 
        [FromQuery] string mode = "PERIOD", 
        [FromQuery] int? period = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? systemType = null,
        [FromQuery] string? tranType = null,
        [FromQuery] string? search = null)
    {
        if (string.IsNullOrWhiteSpace(crNumber))
        {
            return BadRequest(new ApiResponse<string>("Supplier CR Number is required."));
        }

        DateTime start;
        DateTime end;

        if (string.Equals(mode, "DATECRITERIA", StringComparison.OrdinalIgnoreCase))
        {
            // If no dates are given, the range defaults to the first of January of the current
            // year through now.
            start = startDate ?? new DateTime(DateTime.Now.Year, 1, 1);
            end = endDate ?? DateTime.Now;
        }
        else
        {
            // Period is read as yyyymm, so 202405 gives year 2024 and month 5. A month outside 1
            // to 12, or a year out of range, makes the DateTime constructor throw before the try
            // block, so it is not turned into the 500 response.
            int year = period.HasValue ? period.Value / 100 : DateTime.Now.Year;
            int month = period.HasValue ? period.Value % 100 : DateTime.Now.Month;

            start = new DateTime(year, month, 1);
            // End is the last day of the same month, found as one month on, less a day. For
            // 2024-02 this gives 2024-02-29.
            end = start.AddMonths(1).AddDays(-1);
        }

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // The window always opens on the last day of the previous year, so every row from the
            // start of the year up to the end date is fetched and summed into the running balance.
            // The requested start only picks the year; for period 202405 the rows run from
            // 2023-12-31 to 2024-05-31.
            DateTime openingDate = new DateTime(start.Year, 1, 1).AddDays(-1);

            var upperSearch = (search ?? string.Empty).ToUpperInvariant();

            var query = @"
                WITH unified_ledger AS (
                    SELECT 
                        a.TRANNO AS JournalNo,
                        a.TRANDATE AS TranDate,
                        a.SYSTEMTYPE AS SystemType,
                        s.SYSTEMSECTION AS ModuleName,
                        COALESCE(a.DOCTYPE, 'JOURNAL') AS TranType,
                        a.REFERENCE AS RefNo,
                        a.REASON AS DocDetail,
                        CASE WHEN TRIM(a.TRANTYPE) = 'D' OR UPPER(TRIM(a.TRANTYPE)) = 'DEBIT' THEN a.DEBITAMOUNT ELSE 0 END AS Debit,
                        CASE WHEN TRIM(a.TRANTYPE) = 'C' OR UPPER(TRIM(a.TRANTYPE)) = 'CREDIT' THEN a.CREDITAMOUNT ELSE 0 END AS Credit
                    FROM audittrans a
                    LEFT JOIN systemtypes s ON a.SYSTEMTYPE = s.SYSTEMNO
                    WHERE TRIM(a.ACCOUNT) = @CrNumber 
                      AND (a.REVERSED = 0 OR a.REVERSED IS NULL)
                      AND a.TRANSTATUS NOT IN ('D', 'C')
                      AND a.TRANDATE >= @OpeningDate
                      AND a.TRANDATE <= @End
                      AND (a.JOURNAL_TYPE = 'M' OR a.JOURNAL_TYPE IS NULL OR TRIM(a.JOURNAL_TYPE) = '')
                      AND (@SystemType IS NULL OR a.SYSTEMTYPE = @SystemType)
                      AND (@TranType IS NULL OR TRIM(a.DOCTYPE) = @TranType OR TRIM(a.TRANTYPE) = @TranType)
                      AND (@Search IS NULL OR UPPER(IFNULL(a.TRANNO, '')) LIKE @SearchPattern OR UPPER(IFNULL(a.REFERENCE, '')) LIKE @SearchPattern OR UPPER(IFNULL(a.REASON, '')) LIKE @SearchPattern)

                    UNION ALL

                    SELECT 
                        i.INVNO AS JournalNo,
                        i.INVDATE AS TranDate,
                        11 AS SystemType,
                        'SUPPLIER INVOICES' AS ModuleName,
                        CASE WHEN UPPER(i.TYPE) = 'D' OR UPPER(i.TYPE) = 'DEBIT' THEN 'JI' ELSE 'JC' END AS TranType,
                        i.INVNO AS RefNo,
                        'Supplier Invoice' AS DocDetail,
                        CASE WHEN UPPER(i.TYPE) = 'D' OR UPPER(i.TYPE) = 'DEBIT' THEN i.INVTOT ELSE 0 END AS Debit,
                        CASE WHEN UPPER(i.TYPE) = 'D' OR UPPER(i.TYPE) = 'DEBIT' THEN 0 ELSE i.INVTOT END AS Credit
                    FROM subsinvoice i
                    WHERE TRIM(i.SUBCODE) = @CrNumber 
                      AND i.CLEARED = 0 
                      AND i.DELETED = 0
                      AND i.INVDATE >= @OpeningDate
                      AND i.INVDATE <= @End
                      AND (@SystemType IS NULL OR @SystemType = 11)
                      AND (@TranType IS NULL OR @TranType = 'JI' OR @TranType = 'JC' OR @TranType = 'CI' OR @TranType = 'CC')
                      AND (@Search IS NULL OR UPPER(IFNULL(i.INVNO, '')) LIKE @SearchPattern)

                    UNION ALL

                    SELECT 
                        p.PAYNO AS JournalNo,
                        p.PAYDATE AS TranDate,
                        8 AS SystemType,
                        'PAYMENTS' AS ModuleName,
                        'PY' AS TranType,
                        p.PAYNO AS RefNo,
                        'Payment' AS DocDetail,
                        CASE WHEN UPPER(p.TYPE) = 'C' OR UPPER(p.TYPE) = 'CREDIT' THEN p.AMOUNT ELSE 0 END AS Debit,
                        CASE WHEN UPPER(p.TYPE) = 'C' OR UPPER(p.TYPE) = 'CREDIT' THEN 0 ELSE p.AMOUNT END AS Credit
                    FROM subspay p
                    WHERE TRIM(p.SUBCODE) = @CrNumber 
                      AND p.CLEARED = 0 
                      AND (p.REVERSAL = 0 OR p.REVERSAL IS NULL)
                      AND p.PAYDATE >= @OpeningDate
                      AND p.PAYDATE <= @End
                      AND (@SystemType IS NULL OR @SystemType = 8)
                      AND (@TranType IS NULL OR @TranType = 'PY')
                      AND (@Search IS NULL OR UPPER(IFNULL(p.PAYNO, '')) LIKE @SearchPattern OR UPPER(IFNULL(p.CHEQUENO, '')) LIKE @SearchPattern)
                )
                SELECT 
                    ul.JournalNo, ul.TranDate, ul.SystemType, ul.ModuleName, ul.TranType, ul.RefNo, ul.DocDetail, ul.Debit, ul.Credit,
                    (SELECT IFNULL(SUM(h.DEBITAMOUNT), 0) - IFNULL(SUM(h.CREDITAMOUNT), 0) FROM audittrans_history h WHERE TRIM(h.ACCOUNT) = @CrNumber) AS BroughtForward
                FROM unified_ledger ul
                ORDER BY ul.TranDate ASC, ul.JournalNo ASC;";

            var parameters = new
            {
                CrNumber = crNumber.Trim(),
                Start = start.Date,
                End = end.Date.AddDays(1).AddSeconds(-1),
                OpeningDate = openingDate.Date,
                SystemType = systemType,
                TranType = tranType,
                Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
                SearchPattern = string.IsNullOrWhiteSpace(search) ? "%" : "%" + upperSearch + "%"
            };

            var rawEntries = (await conn.QueryAsync<dynamic>(query, parameters)).ToList();

            // BroughtForward is the same scalar subquery on every row, so the first row carries
            // it; with no rows it falls back to zero and both summary balances are zero.
            var brf = (decimal)(rawEntries.FirstOrDefault()?.BroughtForward ?? 0m);
            decimal runningBalance = brf;

            var ledgerData = new List<object>();

            // Each row is trimmed and null-coalesced so the client always gets strings. Dates are
            // formatted as yyyy-MM-dd, or empty when missing.
            foreach (var row in rawEntries)
            {
                // A NULL amount from any branch of the union counts as zero, so it cannot break
                // the running sum.
                decimal rowDebit = (decimal)(row.Debit ?? 0m);
                decimal rowCredit = (decimal)(row.Credit ?? 0m);

                // The balance adds debit less credit, in the order the query returns rows: date
                // first, then journal number. Changing that ORDER BY changes each row's Balance.
                runningBalance += rowDebit - rowCredit;

                ledgerData.Add(new
                {
                    JournalNo = ((string)(row.JournalNo ?? string.Empty)).Trim(),
                    TranDate = row.TranDate != null ? ((DateTime)row.TranDate).ToString("yyyy-MM-dd") : string.Empty,
                    SystemType = (int?)row.SystemType,
                    ModuleName = ((string)(row.ModuleName ?? string.Empty)).Trim(),
                    TranType = ((string)(row.TranType ?? string.Empty)).Trim(),
                    RefNo = ((string)(row.RefNo ?? string.Empty)).Trim(),
                    DocDetail = ((string)(row.DocDetail ?? string.Empty)).Trim(),
                    DebitAmount = rowDebit,
                    CreditAmount = rowCredit,
                    Balance = runningBalance
                });
            }

            return Ok(new
            {
                armFullLedger = ledgerData,
                armSummary = new
                {
                    BroughtBalance = brf,
                    CurrentBalance = runningBalance
                }
            });
        }
        catch (Exception ex)
        {
            // The exception message is passed back to the client in the 500 body.
            return StatusCode(500, new ApiResponse<string>($"Failed to load supplier ledger detail payload. {ex.Message}"));
        }
    }

    // ==========================================
    // 12. SUPPLIER DOCUMENT PREVIEW / COCKPIT
    // ==========================================

    [HttpGet("document-preview")]
    public async Task<IActionResult> GetDocumentPreview(
        [FromQuery] string docNo,
        [FromQuery] string? crNumber = null)
    {
        if (string.IsNullOrWhiteSpace(docNo))
        {
            return BadRequest(new { message = "Document Number (docNo) is required." });
        }

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Trim inputs to handle potential space trailing issues from browser query parameters
            var cleanDocNo = docNo.Trim();

            var requestQuery = @"
                    SELECT 
                        a.*,
                        s.CRNAME AS SupplierName,
                        s.CRE_VAT_NO AS SupplierVatNo,
                        s.CRE_REG_NO AS SupplierRegNo,
                        s.CRE_ADDRESS_NO1 AS SupplierAddress1,
                        s.CRE_ADDRESS_NO2 AS SupplierAddress2,
                        s.CRE_CONTACT AS ContactPerson,
                        s.CRE_TEL_NO1 AS TelNo,
                        s.SUBTYPES AS SubTypes,
                        COALESCE(
                            (SELECT se.MAILADDRESS FROM subsemail se WHERE TRIM(se.SUBCODE) = TRIM(s.CRNUMBER) AND se.MAILADDRESS IS NOT NULL AND TRIM(se.MAILADDRESS) != '' ORDER BY se.AUTONO ASC LIMIT 1),
                            ''
                        ) AS SupplierEmail,
                        st.DESCRIPTION AS SystemName,
                        st.SYSTEMSECTION AS SystemSection
                    FROM audittrans a
                    LEFT JOIN subgeneralinfo s ON TRIM(a.ACCOUNT) = TRIM(s.CRNUMBER)
                    LEFT JOIN systemtypes st ON a.SYSTEMTYPE = st.SYSTEMNO
                    WHERE TRIM(a.TRANNO) = @DocNo";

            if (!string.IsNullOrWhiteSpace(crNumber))
            {
                // The account filter is only appended when crNumber is given, and its parameter is
                // only added under the same condition. The two checks must stay in step, or the
                // SQL would name a parameter that was never added.
                requestQuery += " AND TRIM(a.ACCOUNT) = @CrNumber";
            }

            // If several audit rows share the document number, the one with the highest AUTONO is
            // used.
            requestQuery += " ORDER BY a.AUTONO DESC LIMIT 1;";

            var queryParams = new DynamicParameters();
            queryParams.Add("DocNo", cleanDocNo);
            if (!string.IsNullOrWhiteSpace(crNumber))
            {
                queryParams.Add("CrNumber", crNumber.Trim());
            }

            // 1. Fetch Primary Audit Trans Header
            var auditDoc = await conn.QueryFirstOrDefaultAsync<dynamic>(requestQuery, queryParams);

            // 2. Extract Linked Load Consignments Order ID
            int linkedOrderNo = Convert.ToInt32(auditDoc?.LOADDIESELORDER ?? 0);

            // Loads match either on their supplier invoice number or on the header's
            // LOADDIESELORDER. The "@LoadNo > 0" guard keeps a missing header, which maps to 0,
            // from matching a load numbered 0.
            var loads = (await conn.QueryAsync<dynamic>(@"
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
                        l.STONSSUB AS StonsSub,
                        l.SRATE AS SRate,
                        l.SINVOICE AS SInvoice,
                        l.SINVVAT AS SInvVat,
                        l.SINVTOT AS SInvTot,
                        l.SINVOICENO AS SInvoiceNo,
                        l.LOADING_WAYBILL AS WaybillNo,
                        l.DOCKETNO AS DocketNo,
                        cm.NAME AS CommodityName,
                        ct.CONTRACTNAME AS ContractName
                    FROM loadcons l
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    WHERE l.SINVOICENO = @DocNo
                       OR (l.LOADCONNO = @LoadNo AND @LoadNo > 0)
                    ORDER BY l.LOADCONNO ASC;",
                    new { DocNo = cleanDocNo, LoadNo = linkedOrderNo })).ToList();

            // 3. Fetch Line Item Additional Charges for Manual Invoices
            var additionalLines = (await conn.QueryAsync<dynamic>(@"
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
                    ORDER BY AUTONO ASC;",
                    new { DocNo = cleanDocNo })).ToList();

            // 4. Check if this document is a Credit Note linked to an original Invoice
            dynamic? parentInvoice = null;
            // A missing header or an empty LINKEDINVNO skips the parent lookup, so
            // armParentInvoice stays null.
            string linkedInvoiceNo = (string)(auditDoc?.LINKEDINVNO ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(linkedInvoiceNo))
            {
                parentInvoice = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT 
                            a.TRANNO AS InvoiceNo,
                            a.TRANDATE AS InvoiceDate,
                            a.SUBTOTAL AS Subtotal,
                            a.VATAMOUNT AS VatAmount,
                            a.CREDITAMOUNT AS TotalIncl,
                            a.REASON AS Reason
                        FROM audittrans a
                        WHERE a.TRANNO = @LinkedNo AND a.TRANTYPE LIKE 'C%'
                        LIMIT 1;",
                        new { LinkedNo = linkedInvoiceNo });
            }

            const string transactionSalesMessage = "Direct supplier invoice / credit note editing and processing will be linked once all primary supplier invoicing cockpit screens are completed.";

            // When the header or its TRANTYPE is missing, the type falls back to "CI". A document
            // that was not found still returns 200 with a null header.
            string docType = auditDoc != null ? (string)(auditDoc.TRANTYPE ?? "CI") : "CI";

            return Ok(new
            {
                documentNo = cleanDocNo,
                documentType = docType,
                documentTypeLabel = GetDocTypeName(docType),
                armDocumentHeader = (object?)auditDoc,
                armLinkedLoadConsignments = loads,
                armAdditionalInvoiceLines = additionalLines,
                armParentInvoice = (object?)parentInvoice,
                isReadOnly = false,
                note = transactionSalesMessage
            });
        }
        catch (Exception ex)
        {
            // The exception message is returned to the client in the error field.
            return StatusCode(500, new { message = "Failed to load supplier document preview", error = ex.Message });
        }
    }
}
