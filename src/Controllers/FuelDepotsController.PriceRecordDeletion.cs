/*
 * Deletes one depot price row matched by both its AUTONO and DEPOTCODE, refusing missing or
 * confirmed rows, then audits the removed row's prior values.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    [HttpDelete("{priceId}/depot/{depotId}")]
    public async Task<IActionResult> Delete(int priceId, int depotId)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // The row is read first so its confirmation flag can be checked and its values passed to
        // the audit log; a priceId under another depot returns 404.
        var record = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM depot_price_list WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId",
            new { PriceId = priceId, DepotId = depotId });

        if (record == null)
        {
            return NotFound(new { message = "Price record not found" });
        }

        // Check if price already confirmed
        string priceConfirmed = record.PRICECONFIRMED?.ToString() ?? "";
        // A confirmed flag may be stored as "Y" or "1"; null becomes "" and, like "N", counts as
        // unconfirmed.
        if (priceConfirmed.Equals("Y", StringComparison.OrdinalIgnoreCase) || priceConfirmed.Equals("1", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { message = "Confirmed prices cannot be deleted. Please open the price first." });
        }

        var sql = "DELETE FROM depot_price_list WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId";
        // The audit entry follows only if this delete completes without throwing.
        await connection.ExecuteAsync(sql, new { PriceId = priceId, DepotId = depotId });

        // Log the deletion
        await _auditService.LogAsync(
            entityName: "depot_price_list",
            entityId: priceId.ToString(),
            action: "DELETE",
            httpContext: HttpContext,
            preChangeValues: record,
            details: $"Deleted depot price record {priceId} from Depot ID {depotId}"
        );

        return Ok(new { message = "Depot price record deleted successfully" });
    }
}
