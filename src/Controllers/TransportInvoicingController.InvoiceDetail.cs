using Dapper;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
namespace Talnomex.Dashboard.Backend.Controllers { public partial class TransportInvoicingController : ControllerBase { [HttpGet("invoice/{invoiceNo}")] public async Task<IActionResult> GetInvoiceDetail(string invoiceNo) { try { if (string.IsNullOrWhiteSpace(invoiceNo)) return BadRequest(new { error = "Invoice number is required." }); using IDbConnection conn = _dbConnectionFactory.CreateConnection(); await EnsureMultiloadInvoiceHeaderAsync(conn, invoiceNo); var header = await conn.QueryFirstOrDefaultAsync<object>(@"
                    SELECT m.*, c.DEB_NAME AS ClientName, ci.DEB_VAT_NO AS ClientVatNo,
                           ci.DEB_POSTAL_NO1 AS ClientAddress1, ci.DEB_POSTAL_NO2 AS ClientAddress2,
                           ci.DEB_CONTACT_PERSON1 AS ContactPerson, ci.DEB_TEL_NO1 AS TelNo,
                           ci.DEB_INVOICE_EMAIL AS InvoiceEmail
                    FROM multiloadinvoices m
                    LEFT JOIN clients c ON m.CLIENTCODE = c.DEB_CODE
                    LEFT JOIN clients_info ci ON m.CLIENTCODE = ci.DEB_CODE
                    WHERE m.INVOICENO = @InvoiceNo
                    LIMIT 1;", new { InvoiceNo = invoiceNo }); var loadsRaw = await conn.QueryAsync<object>(@"
                    SELECT l.*, COALESCE(cm.NAME, '') AS CommodityName, ct.CONTRACTNAME AS ContractName
                    FROM loadcons l
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    WHERE l.CINVOICENO = @InvoiceNo
                    ORDER BY l.LOADCONNO ASC;", new { InvoiceNo = invoiceNo }); var loads = loadsRaw.ToList(); var additionalRaw = await conn.QueryAsync<object>(@"
                    SELECT * FROM multiinvoiceadditional
                    WHERE CINVOICENO = @InvoiceNo
                    ORDER BY AUTONO ASC;", new { InvoiceNo = invoiceNo }); var additionalLines = additionalRaw.ToList(); var adjustmentsRaw = await conn.QueryAsync<object>(@"
                    SELECT * FROM invoice_adjustments
                    WHERE invoice_no = @InvoiceNo
                    ORDER BY doc_date DESC, id DESC;", new { InvoiceNo = invoiceNo }); var adjustments = adjustmentsRaw.ToList(); return Ok(new { header, loads, additionalLines, adjustments }); } catch (Exception ex) { return StatusCode(500, new { error = "Failed to load invoice details", details = ex.Message }); } } } }
