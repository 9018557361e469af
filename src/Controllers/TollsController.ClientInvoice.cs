/*
 * Marks a toll order as invoiced to its client by reading the order's stored totals, drawing an
 * invoice number from the TOLL counter row, and writing the invoice fields back onto the order
 * row. The number is reserved in its own transaction before the invoice update, which then runs
 * outside that transaction on the same connection. Request values override the stored totals
 * wherever they are supplied. Any failure after the connection is created returns a 500 with the
 * exception message.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TollsController : ControllerBase
{
    [HttpPost("{orderNo}/invoice-client")]
    public async Task<IActionResult> InvoiceClient(int orderNo, [FromBody] ClientInvoiceRequest request)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            dynamic? order = await connection.QueryFirstOrDefaultAsync<dynamic>("""
                    SELECT ORDERNO, SUBCODE, VOUCHER, TOTALEXCL, TOTALVAT, TOTALINCL 
                    FROM tolltrans 
                    WHERE ORDERNO = @OrderNo;
                """, new { OrderNo = orderNo });

            if (order == null)
                return NotFound(new { message = $"Toll order #{orderNo} not found." });

            // This number is kept when the counter step fails or finds no TOLL row; order 42 gives
            // INV000042.
            string invoiceNo = $"INV{orderNo:D6}";
            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                using var tx = connection.BeginTransaction();
                // FOR UPDATE locks the counter row until commit, so concurrent calls cannot read
                // the same suffix.
                var tranTypeVal = await connection.QueryFirstOrDefaultAsync<dynamic>("""
                        SELECT Prefix, Suffix FROM invoicenumber WHERE TranType = 'TOLL' LIMIT 1 FOR UPDATE;
                    """, transaction: tx);
                // Without a row, the transaction is disposed uncommitted and the fallback number
                // stands.
                if (tranTypeVal != null)
                {
                    int newSuffix = Convert.ToInt32(tranTypeVal.Suffix) + 1;
                    string prefix = (string)tranTypeVal.Prefix ?? "TL";
                    await connection.ExecuteAsync("""
                            UPDATE invoicenumber SET Suffix = @Suffix WHERE TranType = 'TOLL';
                        """, new { Suffix = newSuffix }, tx);
                    tx.Commit();
                    // With prefix TL and a stored suffix of 41, this yields TL000042; D6 pads to
                    // six digits but does not truncate longer values.
                    invoiceNo = $"{prefix}{newSuffix:D6}";
                }
            }
            catch { }

            DateTime invoiceDate = request.InvoiceDate ?? DateTime.Today;
            // Each total falls back to the order's stored value, then to zero when that column is
            // null.
            decimal amountExcl = request.AmountExcl ?? Convert.ToDecimal(order.TOTALEXCL ?? 0);
            decimal vat = request.Vat ?? Convert.ToDecimal(order.TOTALVAT ?? 0);
            decimal totalIncl = request.TotalIncl ?? Convert.ToDecimal(order.TOTALINCL ?? 0);
            string user = request.User ?? "USER";

            // The VAT percentage is written as a fixed 15.00 whatever amounts are supplied, and
            // the amount due is set to the inclusive total.
            string updateSql = """
                    UPDATE tolltrans SET
                        CINVOICED = 'Y',
                        CINVNO = @CInvNo,
                        CINVDATE = @CInvDate,
                        CINVPERIOD = @CInvPeriod,
                        CINVOICEDBY = @CInvoicedBy,
                        CVATPERC = 15.00,
                        CINVTOTALEXCL = @CInvTotalExcl,
                        CINVVAT = @CInvVat,
                        CINVTOTALINCL = @CInvTotalIncl,
                        CAMOUNTDUE = @CInvTotalIncl
                    WHERE ORDERNO = @OrderNo;
                """;

            // No transaction is passed, so this update commits independently of the number
            // reservation.
            await connection.ExecuteAsync(updateSql, new {
                OrderNo = orderNo,
                CInvNo = invoiceNo,
                CInvDate = invoiceDate,
                CInvPeriod = request.Period,
                CInvoicedBy = user,
                CInvTotalExcl = amountExcl,
                CInvVat = vat,
                CInvTotalIncl = totalIncl
            });

            return Ok(new { message = "Subcontractor/Client invoice " + invoiceNo + " generated successfully.", invoice_no = invoiceNo, order_no = orderNo });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to invoice client/subcontractor", details = ex.Message });
        }
    }
}
