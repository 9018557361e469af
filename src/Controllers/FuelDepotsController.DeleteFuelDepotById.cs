using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class FuelDepotsController : ControllerBase
{
    [HttpDelete("{id}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteFuelDepotById(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        const string getSql = "SELECT * FROM diesel_depots WHERE DEPOTCODE = @Id";
        // The full row is read before deleting because the audit entry stores these pre-change
        // values.
        var preChangeValues = await connection.QueryFirstOrDefaultAsync(getSql, new { Id = id });

        // A missing depot stops here, before any delete runs.
        if (preChangeValues == null) return NotFound(new { message = "Fuel Depot record not found" });

        // The Cascade Hack: Manually delete prices first
        const string deletePricesSql = "DELETE FROM depot_price_list WHERE DEPOTCODE = @Id;";
        // Price list rows go first, so the depot row is never removed while entries still
        // reference its code. The two deletes share one transaction, so a failure rolls both back.
        if (connection.State != ConnectionState.Open) connection.Open();
        using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync(deletePricesSql, new { Id = id }, transaction);

        // Now safely delete the depot
        const string deleteDepotSql = "DELETE FROM diesel_depots WHERE DEPOTCODE = @Id";
        await connection.ExecuteAsync(deleteDepotSql, new { Id = id }, transaction);
        transaction.Commit();

        // Log the deletion
        await _auditService.LogAsync(entityName: "diesel_depots", entityId: id.ToString(), action: "DELETE",
            httpContext: HttpContext, preChangeValues: preChangeValues,
            details: $"Deleted fuel depot ID: {id}"
        );

        return Ok(new { message = "Fuel Depot deleted successfully" });
    }
}
