/*
 * Builds a read-only preview of one document, identified by its trimmed number, from several
 * queries on a single connection. The header row is read first, because two of its columns drive
 * later steps: LOADDIESELORDER adds one load by its number, and LINKEDINVNO triggers a lookup of
 * another audittrans row. Loads and extra invoice lines are also matched on the document number
 * itself, so they can still be returned when no header exists. The results, the type code and its
 * display name are returned together as one anonymous JSON object.
 */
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
    /// <summary>
    /// Returns 400 for a blank number, 200 with the assembled preview otherwise, even when nothing
    /// matches, and 500 if any query or conversion throws.
    /// </summary>
    [HttpGet("document-preview")]
    public async Task<IActionResult> GetDocumentPreview([FromQuery] string docNo)
    {
        if (string.IsNullOrWhiteSpace(docNo))
        {
            return BadRequest(new { Message = "Document Number (docNo) is required." });
        }

        try
        {
            // The using declaration disposes the connection when the method returns, after all
            // four queries and on the error path too.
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

            // When several audit rows share the number, the highest AUTONO wins. With no match the
            // result is null, and each later read of the header uses ?. to handle that.
            var auditDoc = await conn.QueryFirstOrDefaultAsync(auditSql, new { DocNo = docNo.Trim() });

            // 2. Fetch loads invoiced on this document or referenced by its load number
            var cleanDocNo = docNo.Trim();
            // A missing header or a null column gives 0, which switches off the load-number branch
            // through the @LoadNo > 0 guard. A value such as 1234 also pulls in load 1234. A
            // non-numeric value makes Convert.ToInt32 throw, which ends up in the 500 response.
            int linkedInvNo = Convert.ToInt32(auditDoc?.LOADDIESELORDER ?? 0);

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

            // A load matching both conditions is still returned only once, because the WHERE uses
            // OR within a single SELECT.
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

            // These lines are matched only on the trimmed document number, not on the header, so
            // they can appear even without a header row.
            var additionalData = await conn.QueryAsync(additionalSql, new { DocNo = cleanDocNo });
            var additionalLines = additionalData.ToList();

            // 4. Fetch Linked Invoice (if this doc is a Credit Note)
            var linkedInvoice = (object?)null;
            // A null header or a null column becomes an empty string, so the linked lookup is
            // skipped.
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

                // This stays null if the linked number has no audittrans row.
                linkedInvoice = await conn.QueryFirstOrDefaultAsync(linkedSql, new { LinkedNo = linkedNo });
            }

            // Document type code: from audittrans.TRANTYPE, fallback to "DI"
            var docTypeCode = auditDoc != null
                ? (string?)auditDoc.TRANTYPE ?? "DI"
                : "DI";

            // EditingMode is always false here, and the Note text is fixed.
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
            // Only the exception message is returned to the caller, not the stack trace.
            return StatusCode(500, new { Message = "Failed to load document preview", Error = ex.Message });
        }
    }
}
