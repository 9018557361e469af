/*
 * Records a customer's own order number against one of this system's diesel orders. It checks the
 * caller's token for the diesel scope, validates the route and body numbers, and finds which
 * subcontractor the token belongs to. It then updates only a non-cancelled order owned by that
 * subcontractor.
 */
using System.Security.Cryptography;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyApiController : ControllerBase
{
    [HttpPut("diesel/orders/{orderNo:int}/reference")]
    public async Task<IActionResult> UpdateSupplierDieselReference(int orderNo, [FromBody] UpdateSupplierDieselReferenceDto? body)
    {
        (bool ok, string message, dynamic? subCode) auth = await AuthenticateTokenAsync("diesel");
        if (!auth.ok)
        {
            return Unauthorized(new { success = false, message = auth.message });
        }

        // A missing body, or an order number of zero or below on either side, is rejected before
        // any database work.
        if (orderNo <= 0 || body == null || body.CustomerOrderNo <= 0)
        {
            return BadRequest(new { success = false, message = "Valid supplier orderNo and customerOrderNo are required." });
        }

        using var db = _dbConnectionFactory.CreateConnection();

        // An empty result means the token maps to no subcontractor, so nothing is updated.
        string resolvedSubCode = await ResolveAuthenticatedSubCodeAsync(db, auth.subCode);
        if (string.IsNullOrWhiteSpace(resolvedSubCode))
        {
            return BadRequest(new { success = false, message = "Token is not linked to a valid subcontractor account on supplier system." });
        }

        // The SUBCODE filter limits the update to the caller's own orders, and COALESCE treats a
        // NULL CANCELORDER as not cancelled.
        var updatedRows = await db.ExecuteAsync(@"
                UPDATE dieseltrans
                SET stsuborderno = @CustomerOrderNo
                WHERE ODERNO = @RemoteOrderNo
                  AND TRIM(SUBCODE) = @SubCode
                  AND COALESCE(CANCELORDER, 'N') != 'Y';",
            new
            {
                CustomerOrderNo = body.CustomerOrderNo,
                RemoteOrderNo = orderNo,
                SubCode = resolvedSubCode
            });

        // Zero rows covers an unknown order, another subcontractor's order and a cancelled order
        // alike.
        if (updatedRows == 0)
        {
            return NotFound(new { success = false, message = $"Supplier order #{orderNo} was not found for subcontractor '{resolvedSubCode}'." });
        }

        return Ok(new
        {
            success = true,
            orderNo,
            customerOrderNo = body.CustomerOrderNo,
            message = $"Supplier order #{orderNo} stsuborderno updated to #{body.CustomerOrderNo}."
        });
    }
}
