/*
 * Confirms one depot fuel price record and closes the earlier prices it replaces, all inside one
 * database transaction. The target row is loaded first, and its fuel type and start date choose
 * which other rows for the same depot are rolled over. Each rolled-over row gets an end date one
 * day before the new start and its own audit entry. The target is then marked confirmed with the
 * open end date 9999-12-31, and the transaction is committed. Only after the commit is the
 * confirmation audited and a success response returned.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Utils;
using System.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Constants;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        /// <summary>
        /// Confirms a fuel price for a depot with auto rollover tracking and updates
        /// </summary>
        [HttpPost("confirm-depot-price")]
        [Authorize(Policy = nameof(Permissions.Configuration.EditDepotFuel))]
        [ProducesResponseType(typeof(ApiResponse<string>), 200)]
        [ProducesResponseType(typeof(ApiResponse<string>), 404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> ConfirmDepotPrice(int priceId, int depotId)
        {
            // The current user's code is read once here and stored in PRICECONFIRMBY, and it is
            // also written to the confirmation audit entry.
            var userCode = GetCurrentUserCode();
            using var connection = _dbConnectionFactory.CreateConnection();
            // The factory may return a connection that is not yet open, and BeginTransaction needs
            // an open one.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            
            // Every query and update below passes this transaction, so the rollover updates and
            // the confirmation commit or roll back together.
            using var transaction = connection.BeginTransaction();
            
            try
            {
                // 1. Check if target price record exists
                var sql = @"
                    SELECT 
                        AUTONO AS AutoNo, 
                        DEPOTCODE AS DepotCode, 
                        fueltype AS FuelTypeId, 
                        FROMDATE AS FromDate, 
                        TODATE AS ToDate
                    FROM depot_price_list 
                    WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId";
                
                // The filter uses both the price id and the depot, so an id that belongs to
                // another depot also comes back null and gets a 404.
                dynamic existing = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { PriceId = priceId, DepotId = depotId }, transaction);
                
                if (existing == null)
                {
                    // Nothing has been written yet, so the rollback only ends the transaction
                    // before the early return.
                    transaction.Rollback();
                    return NotFound(new ApiResponse<string>("Price record not found"));
                }

                // The row is dynamic, so Convert turns whatever types the driver returned into the
                // int and DateTime used for the overlap query.
                int fuelTypeId = Convert.ToInt32(existing.FuelTypeId);
                DateTime fromDate = Convert.ToDateTime(existing.FromDate);

                // 3. Previous records end exactly 1 day before this record's FROMDATE
                DateTime dayBefore = fromDate.AddDays(-1);
                
                // 4. Find any existing price records for THIS depot AND THIS fuel type that overlap with ours
                // We query depot_price_list scoping by the exact same fuel_type
                var overlapSql = @"
                    SELECT 
                        AUTONO AS AutoNo, 
                        DEPOTCODE AS DepotCode, 
                        fueltype AS FuelTypeId, 
                        FROMDATE AS FromDate, 
                        TODATE AS ToDate
                    FROM depot_price_list 
                    WHERE DEPOTCODE = @DepotId 
                      AND fueltype = @FuelTypeId 
                      AND AUTONO != @PriceId 
                      AND (FROMDATE <= @NewStartDate OR FROMDATE IS NULL)
                      AND (TODATE >= @NewStartDate OR YEAR(TODATE) = 9999 OR TODATE IS NULL)";
                
                // AUTONO != @PriceId keeps the target out of its own rollover. A TODATE in year
                // 9999 counts as still open, the same marker the confirmation writes. The time of
                // day is dropped from the start date before comparing.
                var overlapping = await connection.QueryAsync<dynamic>(overlapSql, new { DepotId = depotId, FuelTypeId = fuelTypeId, PriceId = priceId, NewStartDate = fromDate.Date }, transaction);
                
                // Every other row for this depot and fuel type that starts on or before the new
                // start and is still open or ends on or after it is closed the day before. For a
                // new price starting on the 10th, each of those rows ends on the 9th. A row that
                // starts later keeps its own dates.
                foreach (var prev in overlapping.ToList())
                {
                    // AutoNo comes from the column alias in overlapSql.
                    int prevPriceId = Convert.ToInt32(prev.AutoNo);
                    
                    var updateSql = "UPDATE depot_price_list SET TODATE = @DayBefore WHERE AUTONO = @PrevId";
                    // A row that starts on the same day as the new price also matches, so its end
                    // date lands one day before its own start. For example, both starting on the
                    // 10th gives that row an end of the 9th.
                    await connection.ExecuteAsync(updateSql, new { DayBefore = dayBefore.Date, PrevId = prevPriceId }, transaction);
                    
                    // The whole earlier row is logged as the pre-change value, and only the new
                    // end date as the post-change value. These entries are written while the
                    // transaction is still open.
                    await _auditService.LogAsync(
                        entityName: "depot_price_list",
                        entityId: prevPriceId.ToString(),
                        action: "UPDATE",
                        httpContext: HttpContext,
                        preChangeValues: prev,
                        postChangeValues: new { ToDate = dayBefore.Date },
                        details: $"Rolled over end_date to {dayBefore:yyyy-MM-dd} due to new confirmed price {priceId} for Fuel Type {fuelTypeId}"
                    );
                }

                // 5. Confirm target record & set default open end date
                var defaultEndDate = new DateTime(9999, 12, 31);
                // The confirmation date is the UTC calendar date with the time removed.
                DateTime confirmDate = DateTime.UtcNow.Date;
                
                // The confirmed flag is set whatever its current value, so confirming the same
                // record again reruns the rollover and rewrites the date and user.
                var confirmSql = @"
                    UPDATE depot_price_list 
                    SET PRICECONFIRMED = 'Y', 
                        TODATE = @DefaultEndDate, 
                        PRICECONFIRMDATE = @ConfirmDate, 
                        PRICECONFIRMBY = @ConfirmBy 
                    WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId";
                
                await connection.ExecuteAsync(confirmSql, new 
                { 
                    DefaultEndDate = defaultEndDate, 
                    ConfirmDate = confirmDate, 
                    ConfirmBy = userCode, 
                    PriceId = priceId, 
                    DepotId = depotId 
                }, transaction);

                // The commit comes before the target's audit entry, so that entry is written only
                // once the changes are stored.
                transaction.Commit();

                await _auditService.LogAsync(
                    entityName: "depot_price_list",
                    entityId: priceId.ToString(),
                    action: "UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: existing,
                    postChangeValues: new { PriceConfirmed = "Y", ToDate = defaultEndDate, PriceConfirmDate = confirmDate, PriceConfirmBy = userCode },
                    details: $"Confirmed fuel price record {priceId} for Depot ID {depotId}, Fuel Type {fuelTypeId} starting {fromDate:yyyy-MM-dd}"
                );

                // The success message is returned after both the commit and the audit call have
                // finished.
                return Ok(new ApiResponse<string>("Depot price confirmed and rollover applied successfully."));
            }
            catch (Exception ex)
            {
                // Rolling back here undoes any end dates already changed in the loop. The
                // exception message goes back to the caller inside the 500 response body.
                transaction.Rollback();
                return StatusCode(500, new ApiResponse<string>($"Failed to confirm price: {ex.Message}"));
            }
        }
    }
}
