/*
 * Serves a GET endpoint that builds a supplier document preview from several queries on one
 * connection. It first reads the newest audit transaction row for the trimmed document number,
 * optionally limited to one account. From that row it takes a linked order number and a linked
 * invoice number, which drive the load consignment query and the credit-type parent lookup. It
 * also fetches additional invoice lines and returns everything as one JSON object. A separate
 * private helper reads the first company info row and turns its logo bytes into a PNG data URI,
 * falling back to null and an empty string on any failure.
 */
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
        // Any exception in the helper, including connection errors, ends in the outer catch, so
        // callers never see an error from it.
        try 
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // Ordering by COMPANYCODE and taking one row returns the row with the lowest code, or
            // null when the table is empty.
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
            // When no row was found, the null-conditional access leaves the logo as an empty
            // string.
            if (companyData?.logo != null)
            {
                try
                {
                    // The cast throws if the column is not a byte array, and the empty catch below
                    // still lets the company data be returned without a logo.
                    byte[] logoBytes = (byte[])companyData.logo;
                    if (logoBytes.Length > 0)
                    {
                        // The prefix is always image/png, whatever format the stored bytes hold;
                        // for bytes 1, 2, 3 the result is "data:image/png;base64,AQID".
                        companyLogo = "data:image/png;base64," + Convert.ToBase64String(logoBytes);
                    }
                }
                catch { }
            }

            return (companyData, companyLogo);
        }
        catch 
        {
            return (null, string.Empty);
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
        // A null, empty or whitespace-only docNo is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(docNo))
        {
            return BadRequest(new { message = "Document Number (docNo) is required." });
        }

        try
        {
            // The connection is shared by all four queries, which run one after another, and it is
            // disposed when the try block exits.
            using var conn = _dbConnectionFactory.CreateConnection();

            // Trim inputs to handle potential space trailing issues from browser query parameters
            var cleanDocNo = docNo.Trim();

            // Both sides of the joins and the TRANNO match are trimmed, so padded stored values
            // still match the trimmed input. The email subquery takes the non-blank address with
            // the lowest AUTONO, or '' when there is none.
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

            // The SQL refers to @CrNumber only under this check, and the same check below adds
            // that parameter, so the two conditions must stay identical.
            if (!string.IsNullOrWhiteSpace(crNumber))
            {
                requestQuery += " AND TRIM(a.ACCOUNT) = @CrNumber";
            }

            // When several rows share the document number, descending AUTONO with LIMIT 1 keeps
            // only the highest-numbered one.
            requestQuery += " ORDER BY a.AUTONO DESC LIMIT 1;";

            // Parameters are built separately from the SQL because the account filter is optional.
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

            // If no header is found or LOADDIESELORDER is null, linkedOrderNo is 0, and the
            // @LoadNo > 0 guard then matches loads by SINVOICENO alone. If that value cannot be
            // converted to an int, the exception surfaces as a 500.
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
            // A missing header or a null LINKEDINVNO gives an empty string, and the parent lookup
            // is then skipped.
            string linkedInvoiceNo = (string)(auditDoc?.LINKEDINVNO ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(linkedInvoiceNo))
            {
                // Only a row whose TRANTYPE starts with C can match, compared without trimming, so
                // parentInvoice stays null when none is found.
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

            // The same fixed note is attached to every successful response.
            const string transactionSalesMessage = "Direct supplier invoice / credit note editing and processing will be linked once all primary supplier invoicing cockpit screens are completed.";

            // The type falls back to "CI" when no header exists or TRANTYPE is null. A document
            // number with no header therefore still returns 200, with a null header and any loads
            // matched by invoice number.
            string docType = auditDoc != null ? (string)(auditDoc.TRANTYPE ?? "CI") : "CI";

            // The casts to object? give the dynamic header and parent rows plain object members in
            // the anonymous response.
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
            // Conversion, query and connection failures all return 500, with the exception message
            // included in the body.
            return StatusCode(500, new { message = "Failed to load supplier document preview", error = ex.Message });
        }
    }
}
