/*
 * Adds endpoints that post a supplier invoice against a toll order and mark a toll order as
 * cancelled, each opening its own connection from the factory and running Dapper statements
 * against the tolltrans table. Invoicing reads the order first so that missing request fields can
 * fall back to its stored voucher, totals and supplier code, then writes the invoice columns.
 * Cancelling sets a flag and uses the affected-row count to detect an unknown order. The delete
 * route goes through the cancel path, so no row is removed.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TollsController : ControllerBase
    {
        [HttpPost("{orderNo}/invoice-supplier")]
        public async Task<IActionResult> InvoiceSupplier(int orderNo, [FromBody] SupplierInvoiceRequest request)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                var order = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<dynamic>(connection, @"
                    SELECT ORDERNO, VOUCHER, TOTALEXCL, TOTALVAT, TOTALINCL, SUBCODE 
                    FROM tolltrans 
                    WHERE ORDERNO = @OrderNo;", new { OrderNo = orderNo });

                if (order == null)
                    return NotFound(new { message = $"Toll order #{orderNo} not found." });

                // A blank or whitespace voucher is replaced by a generated number, e.g. order 42
                // becomes "SINV000042" because D6 pads to six digits.
                string voucher = string.IsNullOrWhiteSpace((string)order.VOUCHER) ? $"SINV{orderNo:D6}" : (string)order.VOUCHER;
                DateTime invoiceDate = request.InvoiceDate ?? DateTime.Today;
                
                // A value supplied in the request wins even when it is zero; only a missing value
                // falls back to the stored column, and a null column becomes 0.
                decimal totalExcl = request.AmountExcl ?? Convert.ToDecimal(order.TOTALEXCL ?? 0);
                decimal totalVat = request.Vat ?? Convert.ToDecimal(order.TOTALVAT ?? 0);
                decimal totalIncl = request.TotalIncl ?? Convert.ToDecimal(order.TOTALINCL ?? 0);
                
                string user = request.User ?? "USER";
                // Order of preference is the request's creditor code, then the stored SUBCODE,
                // then an empty string.
                string creCode = request.CreditorCode ?? (string)order.SUBCODE ?? "";

                // The VAT percentage is written as a fixed 15.00 whatever totals are supplied, and
                // the amount due starts out equal to the invoice total including VAT.
                string sql = @"
                    UPDATE tolltrans SET
                        SINVOICED = 'Y',
                        SINVNO = @SInvNo,
                        SINVDATE = @SInvDate,
                        SINVPERIOD = @SInvPeriod,
                        SINVOICEDBY = @SInvoicedBy,
                        CRE_CODE = @CreCode,
                        SVATPERC = 15.00,
                        SINVTOTALEXCL = @SInvTotalExcl,
                        SINVVAT = @SInvVat,
                        SINVTOTALINCL = @SInvTotalIncl,
                        SAMOUNTDUE = @SInvTotalIncl
                    WHERE ORDERNO = @OrderNo;";

                // The period is written exactly as supplied in the request, with no default
                // applied.
                await Dapper.SqlMapper.ExecuteAsync(connection, sql, new
                {
                    OrderNo = orderNo,
                    SInvNo = voucher,
                    SInvDate = invoiceDate,
                    SInvPeriod = request.Period,
                    SInvoicedBy = user,
                    CreCode = creCode,
                    SInvTotalExcl = totalExcl,
                    SInvVat = totalVat,
                    SInvTotalIncl = totalIncl
                });

                return Ok(new { 
                    message = $"Supplier invoice {voucher} posted successfully.",
                    voucher = voucher,
                    orderNo = orderNo
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to invoice supplier", error = ex.Message });
            }
        }

        [HttpPost("{orderNo}/cancel")]
        public async Task<IActionResult> CancelTransaction(int orderNo, [FromBody] dynamic? payload)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The user is read only when the body binds as a JSON object with a non-null
                // "user" property; a missing body, a non-object body or an absent or null property
                // all give "USER".
                string user = payload is System.Text.Json.JsonElement body && body.ValueKind == System.Text.Json.JsonValueKind.Object && body.TryGetProperty("user", out System.Text.Json.JsonElement userValue) && userValue.ValueKind != System.Text.Json.JsonValueKind.Null ? userValue.ToString() : "USER";

                string sql = @"
                    UPDATE tolltrans 
                    SET CANCELORDER = 'Y', CANCELBY = @CancelBy 
                    WHERE ORDERNO = @OrderNo;";

                int rows = await Dapper.SqlMapper.ExecuteAsync(connection, sql, new
                {
                    OrderNo = orderNo,
                    CancelBy = user
                });

                // Zero affected rows means no order has this number.
                if (rows == 0)
                    return NotFound(new { message = $"Toll order #{orderNo} not found." });

                return Ok(new { message = $"Toll order #{orderNo} cancelled/voided successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = $"Failed to cancel toll order #{orderNo}", error = ex.Message });
            }
        }

        [HttpDelete("{orderNo}")]
        public async Task<IActionResult> DeleteTransaction(int orderNo)
        {
            // Passes no payload, so the order is flagged as cancelled by "USER" and its row stays
            // in the table.
            return await CancelTransaction(orderNo, null);
        }
    }
}
