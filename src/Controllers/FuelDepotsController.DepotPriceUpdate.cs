/*
 * Handles an HTTP PUT that edits one depot price row. It checks the price and start date, then
 * loads the existing row matched on both the price id and the depot id, and refuses the edit if
 * that row is confirmed. Only then does it update the row and pass the old row and the new values
 * to the audit service. The read must come before the update so that the audit gets the old
 * values.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpPut("{depotId}/prices/{priceId}")]
        public async Task<IActionResult> UpdateDepotPrice(int priceId, int depotId, [FromBody] SaveDepotPriceRequest request)
        {
            // A zero or negative price is rejected before any database work.
            if (request.Price <= 0)
                return BadRequest(new { message = "Price must be greater than zero." });

            if (!DateTime.TryParse(request.StartDate, out var startDate))
                return BadRequest(new { message = "Valid Start Date is required." });

            // A blank or unparsable EndDate falls back to this far-future date, which leaves the
            // price open-ended rather than returning an error.
            var endDate = new DateTime(9999, 12, 31);
            if (!string.IsNullOrWhiteSpace(request.EndDate) && DateTime.TryParse(request.EndDate, out var parsedEndDate))
                endDate = parsedEndDate;

            using var conn = _dbConnectionFactory.CreateConnection();

            // Matching on both keys means a price id that belongs to another depot gets a 404.
            var preChangeValues = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM depot_price_list WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId", 
                new { PriceId = priceId, DepotId = depotId });

            if (preChangeValues == null) return NotFound(new { message = "Price record not found" });
            
            // A null PRICECONFIRMED becomes an empty string, so only "Y", in any case, blocks the
            // edit.
            string priceConfirmed = preChangeValues.PRICECONFIRMED?.ToString() ?? "";
            if (priceConfirmed.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "Confirmed prices cannot be edited. Please open the price first." });
            }

            var query = @"
                UPDATE depot_price_list 
                SET fueltype = @FuelTypeId,
                    FROMDATE = @StartDate,
                    TODATE = @EndDate,
                    STDPRICE = @Price,
                    COSTPRICE = @CostPrice,
                    SPECIALPRICE = @SpecialPrice,
                    DEDSUBPRICE = @DedSubPrice
                WHERE AUTONO = @PriceId AND DEPOTCODE = @DepotId";

            // When CostPrice is not positive it takes the Price value. For example, CostPrice 0
            // with Price 1.45 stores 1.45 in COSTPRICE.
            var parameters = new {
                PriceId = priceId,
                DepotId = depotId,
                FuelTypeId = request.FuelTypeId,
                StartDate = startDate,
                EndDate = endDate,
                Price = request.Price,
                CostPrice = request.CostPrice > 0 ? request.CostPrice : request.Price,
                request.SpecialPrice,
                request.DedSubPrice
            };

            await conn.ExecuteAsync(query, parameters);

            // The audit's post-change values are the same parameters object sent to the update, so
            // they include the CostPrice after that fallback.
            await _auditService.LogAsync(
                entityName: "depot_price_list",
                entityId: priceId.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: preChangeValues,
                postChangeValues: parameters,
                details: $"Updated price record {priceId} for Depot ID {depotId}");

            return Ok(new { message = "Depot price updated successfully" });
        }
    }
}
