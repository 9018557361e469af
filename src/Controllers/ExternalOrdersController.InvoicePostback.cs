/*
 * Records an external invoice postback against fuel orders. It re-reads the raw request body so
 * the shared authentication helper can check it, then validates the order number. It then writes
 * the invoiced litres, the amount and an optional reference onto matching dieseltrans rows. The
 * caller's sub-code narrows the update unless it is INTERCOMPANY, which removes that filter.
 */
using System.Security.Cryptography;
using System.Text;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class ExternalOrdersController : ControllerBase
{
    [HttpPost("invoices/postback")]
    public async Task<IActionResult> PostInvoicePostback([FromBody] ExternalInvoicePostbackDto dto)
    {
        string rawBody = string.Empty;
        // Any read failure is swallowed, so authentication receives an empty body.
        try
        {
            // The body was already bound into dto, so buffering lets it be rewound and read again
            // as text. The position is reset afterwards for any later reader.
            Request.EnableBuffering();
            Request.Body.Position = 0;
            using var reader = new StreamReader(Request.Body, Encoding.UTF8, leaveOpen: true);
            rawBody = await reader.ReadToEndAsync();
            Request.Body.Position = 0;
        }
        catch { }

        var (isAuthenticated, authError, creds) = await AuthenticateExternalRequestAsync(rawBody);
        if (!isAuthenticated)
        {
            return Unauthorized(new { success = false, error = authError ?? "Unauthorized request" });
        }

        if (dto == null || string.IsNullOrWhiteSpace(dto.OrderNo))
        {
            return BadRequest(new { success = false, error = "orderNo is required" });
        }

        var subCode = creds?.SubCode?.Trim() ?? string.Empty;
        // For example, "intercompany" becomes '' and the SQL's @SubCode = '' branch then drops the
        // SUBCODE filter.
        var effectiveSubCode = string.Equals(subCode, "INTERCOMPANY", StringComparison.OrdinalIgnoreCase) ? string.Empty : subCode;

        using var connection = _dbConnectionFactory.CreateConnection();
        
        // The order number may match any of three order columns, so one postback can update
        // several rows. An empty InvoiceRef keeps the existing PASTELREF.
        var sql = @"
                UPDATE dieseltrans 
                SET INVOICELITERS = @DispensedLitres, 
                    INVOICEAMOUNT = @InvoiceAmount, 
                    PASTELREF = CASE WHEN @InvoiceRef != '' THEN @InvoiceRef ELSE PASTELREF END
                WHERE (ODERNO = @OrderNo OR externalorderno = @OrderNo OR stsuborderno = @OrderNo)
                  AND (@SubCode = '' OR SUBCODE = @SubCode)";
                  
        var affectedRows = await connection.ExecuteAsync(sql, new
        {
            DispensedLitres = dto.DispensedLitres,
            InvoiceAmount = dto.InvoiceAmount,
            InvoiceRef = dto.InvoiceRef ?? "",
            OrderNo = dto.OrderNo.Trim(),
            SubCode = effectiveSubCode
        });

        // Zero means no row matched both the order number and the sub-code filter.
        if (affectedRows == 0)
        {
            return NotFound(new { success = false, error = $"Order #{dto.OrderNo} not found" });
        }

        return Ok(new { success = true, message = $"Invoice postback for Order #{dto.OrderNo} processed successfully." });
    }
}
