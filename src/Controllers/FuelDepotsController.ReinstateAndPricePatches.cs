/*
 * Three PATCH actions that reinstate a depot by clearing its suspended flag, confirm a price
 * record by stamping it with the date and user, and reopen a confirmed price record. Each action
 * gets a connection from the factory, reads the existing row and returns 404 if it is missing,
 * runs one UPDATE, and then sends the prior row and the changed fields to the audit service.
 * Reopening is refused with 400 while a later confirmed record exists for the same depot and fuel
 * type, so confirmations are undone from the newest first.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Helpers;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpPatch("{id}/reinstate")]
        public async Task<IActionResult> ReinstateDepot(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The whole row is read before the update, so a missing depot gives 404 and its prior
            // values can go to the audit log.
            var depot = await connection.QueryFirstOrDefaultAsync<object>("SELECT * FROM diesel_depots WHERE DEPOTCODE = @id", new { id });
            if (depot == null) return NotFound(new { Message = "Site not found" });

            var sql = @"
                UPDATE diesel_depots 
                SET suspended = 'N'
                WHERE DEPOTCODE = @id
            ";

            await connection.ExecuteAsync(sql, new { id = id });

            // The audit entry records only the suspended field as the new value, with the
            // untouched row as the old value.
            await _auditService.LogAsync("diesel_depots", id.ToString(), "UPDATE", HttpContext, (object?)depot, new { suspended = 'N' }, $"Reinstated Depot ID {id}");

            return Ok(new { Message = "Depot reinstated successfully" });
        }

        [HttpPatch("prices/{id}/confirm")]
        public async Task<IActionResult> ConfirmPrice(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            var existing = await connection.QueryFirstOrDefaultAsync<object>("SELECT * FROM depot_price_list WHERE AUTONO = @id", new { id });
            if (existing == null) return NotFound(new { Message = "Price record not found" });

            var sql = @"
                UPDATE depot_price_list 
                SET PRICECONFIRMED = 'Y', 
                    PRICECONFIRMDATE = NOW(), 
                    PRICECONFIRMBY = @user
                WHERE AUTONO = @id
            ";
            
            // When the request has no identity name, the confirmation is recorded as "system".
            string user = User?.Identity?.Name ?? "system";
            await connection.ExecuteAsync(sql, new { id = id, user = user });

            await _auditService.LogAsync("depot_price_list", id.ToString(), "UPDATE", HttpContext, (object?)existing, new { PRICECONFIRMED = 'Y', PRICECONFIRMBY = user }, $"Confirmed price record {id}");

            return Ok(new { Message = "Price confirmed successfully." });
        }

        [HttpPatch("{depotId}/prices/{priceId}/open")]
        public async Task<IActionResult> OpenPrice(int priceId, int depotId)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Both ids must match, so a price id that belongs to another depot gives 404.
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM depot_price_list WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId", new { PriceId = priceId, DepotId = depotId });
            if (existing == null) return NotFound(new { Message = "Price record not found" });

            // The fuel type and start date of this record set the ordering that the newer-record
            // check compares against.
            int fuelTypeId = Convert.ToInt32(existing.fueltype);
            DateTime startDate = Convert.ToDateTime(existing.FROMDATE);

            // Verify that no newer record is currently confirmed
            var checkSql = @"
                SELECT COUNT(*) 
                FROM depot_price_list 
                WHERE DEPOTCODE = @DepotId 
                  AND fueltype = @FuelTypeId 
                  AND AUTONO != @PriceId 
                  AND (PRICECONFIRMED = 'Y' OR PRICECONFIRMED = '1') 
                  AND (FROMDATE > @StartDate OR (FROMDATE = @StartDate AND AUTONO > @PriceId))";
                  
            // A record counts as newer if it starts later, or starts on the same date with a
            // higher AUTONO, and as confirmed if PRICECONFIRMED is 'Y' or '1'. For example, if
            // records 5 and 9 are both confirmed from the same date, opening 5 counts 9 and is
            // refused, but opening 9 is allowed.
            int newerCount = await connection.ExecuteScalarAsync<int>(checkSql, new { DepotId = depotId, FuelTypeId = fuelTypeId, StartDate = startDate, PriceId = priceId });
            if (newerCount > 0)
            {
                return BadRequest(new { Message = "The newest confirmed pricing for a fuel type must first be opened before older prices can be opened." });
            }

            var sql = @"
                UPDATE depot_price_list 
                SET PRICECONFIRMED = 'N', 
                    PRICECONFIRMDATE = NULL, 
                    PRICECONFIRMBY = NULL 
                WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId";

            // The confirm date and confirming user are cleared along with the flag.
            await connection.ExecuteAsync(sql, new { PriceId = priceId, DepotId = depotId });

            await _auditService.LogAsync("depot_price_list", priceId.ToString(), "UPDATE", HttpContext, (object?)existing, new { PRICECONFIRMED = "N" }, $"Opened fuel price record {priceId} for Depot ID {depotId}");

            return Ok(new { Message = "Depot price opened successfully." });
        }
    }

}
