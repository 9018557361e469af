/*
 * Serves HTTP endpoints for a washbay depot's price tariffs: it lists them, creates them, edits
 * them, confirms them and reopens them. Each action opens its own connection from
 * _dbConnectionFactory, runs parameterised SQL through Dapper, and turns any exception into a 500
 * response that carries the exception message. PRICECONFIRMED acts as a lock: the edit endpoint
 * refuses rows marked 'Y', confirm sets that mark, and open clears it. Create also shortens the
 * end date of any overlapping tariff for the same depot and wash type before it inserts the new
 * row.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Returns every tariff row for the depot, sorted by end date and then start date, latest
        /// first.
        /// </summary>
        [HttpGet("{depotCode:int}/pricelist")]
        public async Task<IActionResult> GetWashbayPricelist(int depotCode)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The LEFT JOIN keeps a row even when its wash type has no match in washtypes; the
                // name then falls back to the text "Wash Type #" plus the number. A null
                // confirmation flag is reported as 'N'.
                var pricelist = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        wpl.AUTONO,
                        wpl.DEPOTCODE,
                        wpl.FROMDATE,
                        wpl.TODATE,
                        wpl.COSTPRICE,
                        wpl.STDPRICE,
                        wpl.DEBSUBPRICE,
                        wpl.SPECIALPRICE,
                        wpl.PRICELOADDATE,
                        wpl.PRICELOADBY,
                        wpl.PRICECONFIRMDATE,
                        wpl.PRICECONFIRMBY,
                        COALESCE(wpl.PRICECONFIRMED, 'N') AS PRICECONFIRMED,
                        wpl.WASHTYPE,
                        COALESCE(wt.NAME, CONCAT('Wash Type #', wpl.WASHTYPE)) AS WashTypeName
                    FROM washbay_pricelist wpl
                    LEFT OUTER JOIN washtypes wt ON wt.`NO` = wpl.WASHTYPE
                    WHERE wpl.DEPOTCODE = @DepotCode
                    ORDER BY wpl.TODATE DESC, wpl.FROMDATE DESC;", new { DepotCode = depotCode });

                // An unknown depot, or a depot with no rows, gives 200 with an empty list rather
                // than 404.
                return Ok(pricelist);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to retrieve washbay pricelist", details = ex.Message });
            }
        }

        /// <summary>
        /// Adds a tariff for the depot given in the route and closes off the older tariffs it
        /// overlaps.
        /// </summary>
        [HttpPost("{depotCode:int}/pricelist")]
        public async Task<IActionResult> CreateWashbayPrice(int depotCode, [FromBody] SaveWashbayPriceRequest request)
        {
            // Only the wash type is checked here; the prices and the date order are written as
            // sent.
            if (request == null || request.WashType <= 0)
            {
                return BadRequest(new { message = "Valid Wash Type is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Check if depot exists
                var depot = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT DEPOTCODE FROM washbay_depots WHERE DEPOTCODE = @DepotCode LIMIT 1;", new { DepotCode = depotCode });
                // A depot missing from washbay_depots returns 404 before any row is changed.
                if (depot == null)
                {
                    return NotFound(new { message = $"Washbay depot #{depotCode} was not found." });
                }

                // A missing end date is stored as 9999-12-31, which the rest of the code treats as
                // open-ended.
                var toDateStr = request.ToDate.HasValue ? request.ToDate.Value.ToString("yyyy-MM-dd") : "9999-12-31";
                var fromDateStr = request.FromDate.ToString("yyyy-MM-dd");
                // This is the day before the new start date, so a start on the 1st gives the last
                // day of the previous month. The UPDATE below sets it as the end date of every row
                // for the same depot and wash type that starts on or before that day and still
                // runs into the new period, including rows whose end date is open-ended
                // (9999-01-01 or later, or null). Rows that start on or after the new start date
                // are not changed.
                var previousEndDateStr = request.FromDate.AddDays(-1).ToString("yyyy-MM-dd");
                // An empty or missing loader name is stored as "USER"; any other name is trimmed
                // and upper-cased.
                var loadedBy = string.IsNullOrWhiteSpace(request.LoadedBy) ? "USER" : request.LoadedBy.Trim().ToUpper();

                // Automatically end-date or truncate overlapping price records
                await connection.ExecuteAsync(@"
                    UPDATE washbay_pricelist 
                    SET TODATE = @PreviousEndDate
                    WHERE DEPOTCODE = @DepotCode 
                      AND WASHTYPE = @WashType 
                      AND FROMDATE <= @PreviousEndDate 
                      AND (TODATE >= @FromDate OR TODATE >= '9999-01-01' OR TODATE IS NULL);",
                    new { DepotCode = depotCode, WashType = request.WashType, FromDate = fromDateStr, PreviousEndDate = previousEndDateStr });

                // Insert new row
                var insertSql = @"
                    INSERT INTO washbay_pricelist 
                        (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE, PRICELOADDATE, PRICELOADBY, PRICECONFIRMED)
                    VALUES 
                        (@DepotCode, @WashType, @FromDate, @ToDate, @CostPrice, @StdPrice, @DebSubPrice, @SpecialPrice, CURDATE(), @LoadedBy, 'N');
                    SELECT LAST_INSERT_ID();";

                // The new row starts unconfirmed with today's load date. The SELECT
                // LAST_INSERT_ID() in the same batch returns the generated AUTONO from this
                // connection, and that value is sent back as id.
                int newId = await connection.ExecuteScalarAsync<int>(insertSql, new
                {
                    DepotCode = depotCode,
                    WashType = request.WashType,
                    FromDate = fromDateStr,
                    ToDate = toDateStr,
                    request.CostPrice,
                    request.StdPrice,
                    request.DebSubPrice,
                    request.SpecialPrice,
                    LoadedBy = loadedBy
                });

                return Ok(new { id = newId, message = "Price tariff created successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create price tariff", details = ex.Message });
            }
        }

        /// <summary>
        /// Overwrites a tariff found by its AUTONO, but only while the tariff is not confirmed.
        /// </summary>
        [HttpPut("pricelist/{autoNo:int}")]
        public async Task<IActionResult> UpdateWashbayPrice(int autoNo, [FromBody] SaveWashbayPriceRequest request)
        {
            // Uses the same body check as create: the body must be present and WashType must be
            // positive.
            if (request == null || request.WashType <= 0)
            {
                return BadRequest(new { message = "Valid Wash Type is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Get depot mapping columns
                var colMap = await GetWashbayDepotsColumnsAsync(connection);
                // When washbay_depots lacks the owndepot or tfn_onlinelink column, a literal 'N'
                // takes its place so the query still runs. st_onlinelink is read without such a
                // check.
                var confirmedCol = colMap.Contains("owndepot") ? "COALESCE(d.owndepot, 'N')" : "'N'";
                var nonComplianceCol = colMap.Contains("tfn_onlinelink") ? "COALESCE(d.tfn_onlinelink, 'N')" : "'N'";

                var existingSql = $@"
                    SELECT wpl.PRICECONFIRMED, {confirmedCol} AS owndepot, {nonComplianceCol} AS tfn_onlinelink, COALESCE(d.st_onlinelink, 'N') AS st_onlinelink 
                    FROM washbay_pricelist wpl 
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = wpl.DEPOTCODE 
                    WHERE wpl.AUTONO = @AutoNo LIMIT 1;";

                var existingPrice = await connection.QueryFirstOrDefaultAsync<dynamic>(existingSql, new { AutoNo = autoNo });
                // Because of the LEFT JOIN, the tariff is found even when its depot row is
                // missing; only an unknown AUTONO gives 404.
                if (existingPrice == null)
                {
                    return NotFound(new { message = $"Price tariff #{autoNo} was not found." });
                }

                // A null flag counts as 'N'. The check ignores case, so 'y' also blocks the edit.
                var isConfirmed = (string)(existingPrice.PRICECONFIRMED ?? "N");
                if (string.Equals(isConfirmed, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new { message = "Confirmed prices cannot be edited until they are opened again. Please click 'Open Price' first." });
                }

                // Unlike create, this path does not shorten neighbouring rows, so an edited period
                // can overlap other tariffs for the same wash type.
                var toDateStr = request.ToDate.HasValue ? request.ToDate.Value.ToString("yyyy-MM-dd") : "9999-12-31";
                var fromDateStr = request.FromDate.ToString("yyyy-MM-dd");

                // The depot, the load fields and the confirmation fields stay as they are;
                // LoadedBy in the request is not used here.
                await connection.ExecuteAsync(@"
                    UPDATE washbay_pricelist
                    SET 
                        WASHTYPE = @WashType,
                        FROMDATE = @FromDate,
                        TODATE = @ToDate,
                        COSTPRICE = @CostPrice,
                        STDPRICE = @StdPrice,
                        DEBSUBPRICE = @DebSubPrice,
                        SPECIALPRICE = @SpecialPrice
                    WHERE AUTONO = @AutoNo;",
                    new
                    {
                        AutoNo = autoNo,
                        WashType = request.WashType,
                        FromDate = fromDateStr,
                        ToDate = toDateStr,
                        request.CostPrice,
                        request.StdPrice,
                        request.DebSubPrice,
                        request.SpecialPrice
                    });

                return Ok(new { id = autoNo, message = "Price tariff updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update price tariff", details = ex.Message });
            }
        }

        /// <summary>
        /// Marks a tariff as confirmed, which locks it against edits until it is opened again.
        /// </summary>
        [HttpPatch("pricelist/{autoNo:int}/confirm")]
        public async Task<IActionResult> ConfirmWashbayPrice(int autoNo, [FromQuery] string? confirmedBy = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The joined depot columns are fetched in the same way as in the edit path, but
                // here only the existence of the row matters.
                var colMap = await GetWashbayDepotsColumnsAsync(connection);
                var confirmedCol = colMap.Contains("owndepot") ? "COALESCE(d.owndepot, 'N')" : "'N'";
                var nonComplianceCol = colMap.Contains("tfn_onlinelink") ? "COALESCE(d.tfn_onlinelink, 'N')" : "'N'";

                var existingSql = $@"
                    SELECT wpl.PRICECONFIRMED, {confirmedCol} AS owndepot, {nonComplianceCol} AS tfn_onlinelink, COALESCE(d.st_onlinelink, 'N') AS st_onlinelink 
                    FROM washbay_pricelist wpl 
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = wpl.DEPOTCODE 
                    WHERE wpl.AUTONO = @AutoNo LIMIT 1;";

                var existingPrice = await connection.QueryFirstOrDefaultAsync<dynamic>(existingSql, new { AutoNo = autoNo });
                // Confirming a row that is already confirmed is allowed and overwrites its
                // confirmation date and confirmer.
                if (existingPrice == null)
                {
                    return NotFound(new { message = $"Price tariff #{autoNo} not found." });
                }

                // An empty confirmer is stored as "USER"; any other name is trimmed and
                // upper-cased.
                var confirmBy = string.IsNullOrWhiteSpace(confirmedBy) ? "USER" : confirmedBy.Trim().ToUpper();

                var affected = await connection.ExecuteAsync(@"
                    UPDATE washbay_pricelist
                    SET 
                        PRICECONFIRMED = 'Y',
                        PRICECONFIRMDATE = CURDATE(),
                        PRICECONFIRMBY = @ConfirmedBy
                    WHERE AUTONO = @AutoNo;",
                    new { AutoNo = autoNo, ConfirmedBy = confirmBy });

                return Ok(new { id = autoNo, confirmed = true, message = "Price tariff confirmed successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to confirm price tariff", details = ex.Message });
            }
        }

        /// <summary>
        /// Reverses a confirmation so that the edit endpoint accepts the tariff again.
        /// </summary>
        [HttpPatch("pricelist/{autoNo:int}/open")]
        public async Task<IActionResult> OpenWashbayPrice(int autoNo)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                var colMap = await GetWashbayDepotsColumnsAsync(connection);
                var confirmedCol = colMap.Contains("owndepot") ? "COALESCE(d.owndepot, 'N')" : "'N'";
                var nonComplianceCol = colMap.Contains("tfn_onlinelink") ? "COALESCE(d.tfn_onlinelink, 'N')" : "'N'";

                var existingSql = $@"
                    SELECT wpl.PRICECONFIRMED, {confirmedCol} AS owndepot, {nonComplianceCol} AS tfn_onlinelink, COALESCE(d.st_onlinelink, 'N') AS st_onlinelink 
                    FROM washbay_pricelist wpl 
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = wpl.DEPOTCODE 
                    WHERE wpl.AUTONO = @AutoNo LIMIT 1;";

                var existingPrice = await connection.QueryFirstOrDefaultAsync<dynamic>(existingSql, new { AutoNo = autoNo });
                if (existingPrice == null)
                {
                    // Only an unknown AUTONO stops the call; opening a row that is already open
                    // still succeeds.
                    return NotFound(new { message = $"Price tariff #{autoNo} not found." });
                }

                // The confirmation date and confirmer are cleared as well as the flag, so a later
                // confirm records a fresh date and name.
                var affected = await connection.ExecuteAsync(@"
                    UPDATE washbay_pricelist
                    SET 
                        PRICECONFIRMED = 'N',
                        PRICECONFIRMDATE = NULL,
                        PRICECONFIRMBY = NULL
                    WHERE AUTONO = @AutoNo;",
                    new { AutoNo = autoNo });

                // The response sets confirmed to false so the caller can update its state without
                // reloading the list.
                return Ok(new { id = autoNo, confirmed = false, message = "Price tariff opened. You may now edit or change the price." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to open price tariff", details = ex.Message });
            }
        }
    }
}
