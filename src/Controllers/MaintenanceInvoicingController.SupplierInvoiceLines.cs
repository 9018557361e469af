/*
 * Returns the item lines of a supplier invoice by trying several tables in a fixed order and
 * answering from the first one that yields rows. The order is stocktransmisc, then stocktrans,
 * then the lines of a purchase order or job card whose number is linked from the invoice's
 * audittrans record, and last a single line built from the audittrans totals. Each response names
 * the table it used in a source field, or "empty" when nothing matched. The optional supplier code
 * narrows the stocktransmisc, stocktrans and audittrans lookups, but the linked order and job card
 * lookups use only the linked number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// A GET with only a supplierCode, or with an empty invoiceNo, is rejected below before any
        /// query runs.
        /// </summary>
        [HttpGet("supplier-invoice-lines")]
        public async Task<IActionResult> GetSupplierInvoiceLines([FromQuery] string invoiceNo, [FromQuery] string? supplierCode = null)
        {
            // Blank or whitespace-only numbers get a 400 here rather than matching rows with an
            // empty TRANNO.
            if (string.IsNullOrWhiteSpace(invoiceNo)) return BadRequest(new { message = "Invoice number is required." });

            try
            {
                // One connection serves every lookup in this request and is disposed when the try
                // block exits, on any return or exception.
                using var conn = _dbConnectionFactory.CreateConnection();
                // Trimming keeps stray spaces from the query string from turning an exact TRANNO
                // match into a miss.
                var invNo = invoiceNo.Trim();
                // A supplier code, when given, narrows every source to that supplier's invoice, as
                // two suppliers may use the same invoice number.
                var acc = (supplierCode ?? string.Empty).Trim();
                // The flag lets each query keep one fixed SQL text. When it is 0, the account
                // condition is true for every row. For example, supplierCode "  " trims to empty,
                // gives hasAcc 0, and the lines of every supplier using that invoice number are
                // returned.
                int hasAcc = acc.Length > 0 ? 1 : 0;

                // 1. CHECK INSTALLED FLEET INVOICING (STOCKTRANSMISC - PATHWAY A)
                var miscLines = (await conn.QueryAsync<InvoiceItemLineDto>(
                    @"SELECT AUTONO AS LineId,
                           COALESCE(STOCKCODE, '') AS StockCode,
                           COALESCE(STOCKDESCRIPTION, 'Item') AS Description,
                           COALESCE(STOCKQTY, 1) AS Qty,
                           COALESCE(UNITPRICE, 0) AS UnitPrice,
                           COALESCE(SUBTOTAL, 0) AS AmountExcl,
                           COALESCE(VATPERC, 15.00) AS VatPerc,
                           COALESCE(VATAMOUNT, 0) AS VatAmount,
                           COALESCE(TOTAL, 0) AS AmountIncl,
                           COALESCE(TRUCKREGNO, '') AS TruckRegNo,
                           COALESCE(TRAILERREGNO, '') AS TrailerRegNo,
                           SYSTEMTYPE AS SystemType,
                           COSTGROUP AS CostGroup,
                           VEHGROUP AS VehGroup,
                           VEHCATEGORY AS VehCategory,
                           COALESCE(glaccount, '') AS GlAccount,
                           'PART' AS Category
                    FROM stocktransmisc
                    WHERE TRANNO = @InvNo
                      AND (@HasAcc = 0 OR ACCOUNTCODE = @Acc)
                    ORDER BY AUTONO ASC;",
                    new { InvNo = invNo, HasAcc = hasAcc, Acc = acc })).ToList();

                // Returning on the first non-empty source means stocktrans is never read when
                // stocktransmisc already has lines for this number.
                if (miscLines.Count > 0)
                    return Ok(new { success = true, source = "stocktransmisc", items = miscLines });

                // 2. CHECK STANDARD SHOP INVOICING (STOCKTRANS - PATHWAY B)
                var shopLines = (await conn.QueryAsync<InvoiceItemLineDto>(
                    @"SELECT AUTONO AS LineId,
                           COALESCE(STOCKCODE, '') AS StockCode,
                           COALESCE(STOCKDESCRIPTION, 'Item') AS Description,
                           COALESCE(STOCKQTY, 1) AS Qty,
                           COALESCE(UNITPRICE, 0) AS UnitPrice,
                           COALESCE(SUBTOTAL, 0) AS AmountExcl,
                           COALESCE(VATPERC, 15.00) AS VatPerc,
                           COALESCE(VATAMOUNT, 0) AS VatAmount,
                           COALESCE(TOTAL, 0) AS AmountIncl,
                           SYSTEMTYPE AS SystemType,
                           COALESCE(GLACCOUNT, '') AS GlAccount,
                           'PART' AS Category
                    FROM stocktrans
                    WHERE TRANNO = @InvNo
                      AND (@HasAcc = 0 OR ACCOUNTCODE = @Acc)
                    ORDER BY AUTONO ASC;",
                    new { InvNo = invNo, HasAcc = hasAcc, Acc = acc })).ToList();

                // This query selects no registration, cost group or vehicle columns, so those
                // fields are not filled for stocktrans lines.
                if (shopLines.Count > 0)
                    return Ok(new { success = true, source = "stocktrans", items = shopLines });

                // 3. ACCOUNTING-ONLY INVOICE (FETCH AUDITTRANS AMOUNTS)
                var audit = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT a.LOADDIESELORDER AS LinkedOrderOrJob, a.SUBTOTAL, a.VATAMOUNT, a.CREDITAMOUNT, a.DEBITAMOUNT, a.REASON, a.SYSTEMTYPE
                    FROM audittrans a
                    WHERE a.TRANNO = @InvNo AND a.TRANTYPE IN ('CI', 'CIN')
                      AND (@HasAcc = 0 OR a.ACCOUNT = @Acc)
                    LIMIT 1;",
                    new { InvNo = invNo, HasAcc = hasAcc, Acc = acc });

                // A missing audit row or a null LOADDIESELORDER both become 0, which skips the
                // linked-document lookups below.
                int linkedId = Convert.ToInt32(audit?.LinkedOrderOrJob ?? 0);

                // The same linked number is tried first as a purchase order number and then as a
                // job card number. Zero or negative means no link.
                if (linkedId > 0)
                {
                    // The supplier code does not filter this query or the job card query. They
                    // match on the linked number alone.
                    var poLines = (await conn.QueryAsync<InvoiceItemLineDto>(
                        @"SELECT AUTONO AS LineId,
                               COALESCE(STOCKCODE, '') AS StockCode,
                               COALESCE(STOCKDESCRIPTION, 'Item') AS Description,
                               COALESCE(STOCKQTY, 1) AS Qty,
                               COALESCE(STOCKUNITPRICE, 0) AS UnitPrice,
                               COALESCE(TOTALEXCL, 0) AS AmountExcl,
                               COALESCE(VATPERC, 15.00) AS VatPerc,
                               COALESCE(TOTALVAT, 0) AS VatAmount,
                               COALESCE(TOTALINCL, 0) AS AmountIncl,
                               'PART' AS Category
                        FROM purchorderdetail
                        WHERE ORDERNO = @PoNo
                        ORDER BY AUTONO ASC;",
                        new { PoNo = linkedId })).ToList();

                    if (poLines.Count > 0)
                        return Ok(new { success = true, source = "purchorderdetail", items = poLines });

                    var jcLines = (await conn.QueryAsync<InvoiceItemLineDto>(
                        @"SELECT AUTONO AS LineId,
                               COALESCE(STOCKCODE, '') AS StockCode,
                               COALESCE(STOCKDESCRIPTION, 'Item') AS Description,
                               COALESCE(STOCKQTY, 1) AS Qty,
                               COALESCE(STOCKUNITPRICE, 0) AS UnitPrice,
                               COALESCE(TOTALEXCL, 0) AS AmountExcl,
                               COALESCE(VATPERC, 15.00) AS VatPerc,
                               COALESCE(TOTALVAT, 0) AS VatAmount,
                               COALESCE(TOTALINCL, 0) AS AmountIncl,
                               'PART' AS Category
                        FROM jobcarddetail
                        WHERE JOBCARDNO = @JcNo
                        ORDER BY AUTONO ASC;",
                        new { JcNo = linkedId })).ToList();

                    // When neither linked table has lines, control falls through to the audittrans
                    // fallback below.
                    if (jcLines.Count > 0)
                        return Ok(new { success = true, source = "jobcarddetail", items = jcLines });
                }

                if (audit != null)
                {
                    // Fallback: Create a single comprehensive invoice item using the audittrans totals
                    decimal subtotal = Convert.ToDecimal(audit.SUBTOTAL ?? 0m);
                    // Null amounts count as zero, so an audit row with no totals still produces a
                    // line.
                    decimal vatAmount = Convert.ToDecimal(audit.VATAMOUNT ?? 0m);

                    // The total is the credit amount when it is positive, otherwise the debit
                    // amount when positive, otherwise subtotal plus VAT. For example, credit 0,
                    // debit 0, subtotal 100 and VAT 15 give 115.
                    decimal totalAmount = Convert.ToDecimal(audit.CREDITAMOUNT > 0 ? audit.CREDITAMOUNT : (audit.DEBITAMOUNT > 0 ? audit.DEBITAMOUNT : subtotal + vatAmount));
                    
                    // The rate is derived from the amounts: VAT 15 on subtotal 100 gives 15 / 100
                    // × 100 = 15.00. A zero subtotal skips the division and uses 15.00. The
                    // description is the audit REASON, or "Invoice #" plus the number when that is
                    // null.
                    var fallbackItem = new InvoiceItemLineDto
                    {
                        LineId = 1,
                        StockCode = "",
                        Description = (string)(audit.REASON ?? "Invoice #" + invNo),
                        Qty = 1m,
                        UnitPrice = subtotal,
                        AmountExcl = subtotal,
                        VatPerc = subtotal > 0m ? Math.Round((vatAmount / subtotal) * 100m, 2) : 15.00m,
                        VatAmount = vatAmount,
                        AmountIncl = totalAmount,
                        SystemType = audit.SYSTEMTYPE is null ? null : Convert.ToInt32(audit.SYSTEMTYPE),
                        Category = "PART"
                    };
                    // The single synthetic line always has LineId 1 and quantity 1, so its unit
                    // price equals the subtotal.
                    return Ok(new { success = true, source = "audittrans", items = new List<InvoiceItemLineDto> { fallbackItem } });
                }

                // No source matched, yet success stays true. Callers must look at items or source,
                // not success, to detect an unknown invoice.
                return Ok(new { success = true, source = "empty", items = new List<InvoiceItemLineDto>() });
            }
            catch (Exception ex)
            {
                // Any failure in the queries or conversions becomes a 500 that carries the
                // exception message.
                return StatusCode(500, new { message = "Failed to fetch invoice lines", error = ex.Message });
            }
        }
    }
}
