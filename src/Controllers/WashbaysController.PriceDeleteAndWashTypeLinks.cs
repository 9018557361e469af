/*
 * These endpoints delete one price tariff row and manage links between a depot's local wash types
 * and a supplier's wash types. They also list supplier depots and supplier wash types. Each action
 * opens its own connection from _dbConnectionFactory, runs Dapper statements on it, and turns any
 * exception into a 500 response that carries the exception message. Optional supplier filters
 * treat blank input as null, and the SQL "@SupplierCode IS NULL OR" clause then matches every
 * supplier. Saving a link runs deletes before upserts, so the new link replaces older links that
 * used the same local wash type or the same supplier wash type and depot. The save can also create
 * or adjust the latest price tariff for that local wash type.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Removes the tariff row whose AUTONO matches. It returns 404 when no row exists, 400 when
        /// the row is confirmed, and otherwise deletes the row and returns 200.
        /// </summary>
        [HttpDelete("pricelist/{autoNo:int}")]
        public async Task<IActionResult> DeleteWashbayPrice(int autoNo)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Adds owndepot and tfn_onlinelink to the query only when they appear in the
                // column list. Otherwise it selects the literal 'N', so the statement never names
                // a column the depot table lacks.
                var columns = await GetWashbayDepotsColumnsAsync(connection);
                string ownDepotSelect = columns.Contains("owndepot") ? "COALESCE(d.owndepot, 'N')" : "'N'";
                string tfnSelect = columns.Contains("tfn_onlinelink") ? "COALESCE(d.tfn_onlinelink, 'N')" : "'N'";
                // The {0} and {1} slots are filled only with the two fixed expressions chosen
                // above, and AUTONO stays a bound parameter. The joined depot flags are selected,
                // but only PRICECONFIRMED is read below.
                const string selectSql = @"
                    SELECT wpl.PRICECONFIRMED, {0} AS owndepot, {1} AS tfn_onlinelink, COALESCE(d.st_onlinelink, 'N') AS st_onlinelink 
                    FROM washbay_pricelist wpl 
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = wpl.DEPOTCODE 
                    WHERE wpl.AUTONO = @AutoNo LIMIT 1;";
                var sql = string.Format(selectSql, ownDepotSelect, tfnSelect);
                var priceRow = await connection.QueryFirstOrDefaultAsync(sql, new { AutoNo = autoNo });
                
                // The LEFT JOIN keeps a price row even when its depot is missing, so null here
                // means the AUTONO itself does not exist.
                if (priceRow == null)
                {
                    return NotFound(new { Message = $"Price tariff #{autoNo} not found." });
                }

                // A NULL PRICECONFIRMED counts as "N", so such rows can be deleted.
                string confirmed = priceRow.PRICECONFIRMED ?? "N";

                // The comparison ignores case: "y" and "Y" both block the delete, while "N" or
                // NULL let it proceed.
                if (string.Equals(confirmed, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new { Message = "Confirmed prices cannot be removed. Please open the price first before removing." });
                }

                await connection.ExecuteAsync("DELETE FROM washbay_pricelist WHERE AUTONO = @AutoNo;", new { AutoNo = autoNo });
                return Ok(new { Message = "Price tariff removed successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to remove price tariff", Details = ex.Message });
            }
        }

        /// <summary>
        /// Returns every link of the depot, with the local name from washtypes and the supplier
        /// name from st_washbay_depots_types. When no name row matches the supplier code, wash type
        /// and supplier depot, the name falls back to text built from the number, e.g.
        /// supplier_washtype 7 gives "Supplier Wash Type #7". The outer joins keep links whose
        /// local wash type has no row, with WashTypeName NULL. Results are sorted by local name.
        /// </summary>
        [HttpGet("{depotCode:int}/washtype-links")]
        public async Task<IActionResult> GetWashTypeLinks(int depotCode, [FromQuery] string? supplierCode = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // A blank or whitespace supplierCode becomes null and returns links for all
                // suppliers. Any other value is trimmed, so " ABC " filters on "ABC".
                var links = await connection.QueryAsync(@"
                    SELECT 
                        wwl.depotcode AS DepotCode,
                        wwl.washtype AS WashType,
                        wwl.suppliercode AS SupplierCode,
                        wwl.supplier_washtype AS SupplierWashType,
                        wwl.supplier_depotcode AS SupplierDepotCode,
                        w.name AS WashTypeName,
                        COALESCE(wdt.washtypename, CONCAT('Supplier Wash Type #', wwl.supplier_washtype)) AS SupplierWashTypeName
                    FROM washbay_washtypes_link wwl
                    LEFT OUTER JOIN washtypes w ON w.`NO` = wwl.washtype
                    LEFT OUTER JOIN st_washbay_depots_types wdt 
                        ON wdt.suppliercode = wwl.suppliercode 
                       AND wdt.washtype = wwl.supplier_washtype 
                       AND wdt.depotcode = wwl.supplier_depotcode
                    WHERE wwl.depotcode = @DepotCode
                      AND (@SupplierCode IS NULL OR wwl.suppliercode = @SupplierCode)
                    ORDER BY w.name ASC;", new
                {
                    DepotCode = depotCode,
                    SupplierCode = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode.Trim()
                });

                return Ok(links);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to retrieve wash type links", Details = ex.Message });
            }
        }

        /// <summary>
        /// Validates the request before opening a connection. It then runs, in order: removal of
        /// the link being edited, removal of conflicting links, an upsert of the supplier wash type
        /// name, an upsert of the link, and optional price handling. The conflict delete removes
        /// any link of this depot and supplier that uses the same local wash type, or the same
        /// supplier wash type with the same supplier depot. The insert that follows therefore does
        /// not sit beside an older mapping of either side.
        /// </summary>
        [HttpPost("{depotCode:int}/washtype-links")]
        public async Task<IActionResult> SaveWashTypeLink(int depotCode, [FromBody] SaveWashTypeLinkRequest request)
        {
            // Rejects a missing body or a local WashType of zero or below with 400.
            if (request == null || request.WashType <= 0)
            {
                return BadRequest(new { Message = "Valid local Wash Type is required." });
            }

            // Links saved without a supplier code are stored under "TFN".
            string supplierCode = string.IsNullOrWhiteSpace(request.SupplierCode) ? "TFN" : request.SupplierCode.Trim();

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // 0. Delete the link of the original wash type
                if (request.OriginalWashType.HasValue && request.OriginalWashType.Value > 0)
                {
                    // When an existing link is edited, OriginalWashType names the row being
                    // replaced, so the row is removed even if the local wash type changed.
                    // Example: changing a link from wash type 3 to 5 deletes the row for 3 here,
                    // and the next delete clears any row for 5.
                    await connection.ExecuteAsync(@"DELETE FROM washbay_washtypes_link 
                          WHERE depotcode = @DepotCode 
                            AND washtype = @OriginalWashType 
                            AND (@SupplierCode IS NULL OR suppliercode = @SupplierCode);",
                        new
                        {
                            DepotCode = depotCode,
                            OriginalWashType = request.OriginalWashType.Value,
                            SupplierCode = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode
                        });
                }

                // 1. Ensure no duplicate active links: Delete any other record mapping this local washtype or this supplier record
                await connection.ExecuteAsync(@"DELETE FROM washbay_washtypes_link 
                      WHERE depotcode = @DepotCode 
                        AND (washtype = @WashType OR (supplier_washtype = @SupplierWashType AND supplier_depotcode = @SupplierDepotCode))
                        AND (@SupplierCode IS NULL OR suppliercode = @SupplierCode);",
                    new
                    {
                        DepotCode = depotCode,
                        WashType = request.WashType,
                        SupplierWashType = request.SupplierWashType,
                        SupplierDepotCode = request.SupplierDepotCode,
                        SupplierCode = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode
                    });

                // 2. Save the actual Supplier Wash Type Name into st_washbay_depots_types
                if (!string.IsNullOrWhiteSpace(request.SupplierWashTypeName) && !string.IsNullOrWhiteSpace(supplierCode))
                {
                    // The name step runs only when a supplier wash type name is sent. The name is
                    // trimmed first.
                    string onlyValidName = request.SupplierWashTypeName.Trim();
                    // Names longer than 50 characters keep only their first 50, e.g. a
                    // 60-character name loses its last 10.
                    if (onlyValidName.Length > 50) onlyValidName = onlyValidName.Substring(0, 50);

                    // If a row with the same key already exists, only its name is overwritten, so
                    // resaving a link renames rather than duplicates. Which columns form the key
                    // is defined by the table.
                    await connection.ExecuteAsync(@"
                        INSERT INTO st_washbay_depots_types (washtype, depotcode, suppliercode, washtypename)
                        VALUES (@SupplierWashType, @SupplierDepotCode, @SupplierCode, @SupplierWashTypeName)
                        ON DUPLICATE KEY UPDATE washtypename = @SupplierWashTypeName;",
                        new
                        {
                            SupplierWashType = request.SupplierWashType,
                            SupplierDepotCode = request.SupplierDepotCode,
                            SupplierCode = supplierCode,
                            SupplierWashTypeName = onlyValidName
                        });
                }

                // 3. Save the new dynamic link into the main table
                await connection.ExecuteAsync(@"
                    INSERT INTO washbay_washtypes_link 
                        (depotcode, washtype, suppliercode, supplier_washtype, supplier_depotcode)
                    VALUES 
                        (@DepotCode, @WashType, @SupplierCode, @SupplierWashType, @SupplierDepotCode)
                    ON DUPLICATE KEY UPDATE 
                        supplier_washtype = @SupplierWashType,
                        supplier_depotcode = @SupplierDepotCode;",
                    new
                    {
                        DepotCode = depotCode,
                        WashType = request.WashType,
                        SupplierCode = supplierCode,
                        SupplierWashType = request.SupplierWashType,
                        SupplierDepotCode = request.SupplierDepotCode
                    });

                // Handle Supplier Price Tariff Overrides
                if (request.SupplierPrice.HasValue)
                {
                    // Price handling is skipped when SupplierPrice is null, zero or negative.
                    decimal sPrice = request.SupplierPrice.Value;
                    // The tariff touched is the latest one for this depot and local wash type,
                    // ordered by TODATE and then by AUTONO, both descending.
                    if (sPrice > 0)
                    {
                        // Check for the latest tariff
                        var existingPrice = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT AUTONO, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE 
                        FROM washbay_pricelist 
                        WHERE DEPOTCODE = @DepotCode AND WASHTYPE = @WashType 
                        ORDER BY TODATE DESC, AUTONO DESC LIMIT 1;",
                            new
                            {
                                DepotCode = depotCode,
                                WashType = request.WashType
                            });

                        if (existingPrice == null)
                        {
                            // With no tariff yet, a new unconfirmed one starts today and stays
                            // open-ended. Cost, standard and DEBSUB price all take the supplier
                            // price and the special price is 0, e.g. 12.50 gives 12.50, 12.50,
                            // 12.50, 0.
                            await connection.ExecuteAsync(@"
                            INSERT INTO washbay_pricelist 
                                (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE, PRICELOADDATE, PRICELOADBY, PRICECONFIRMED)
                            VALUES 
                                (@DepotCode, @WashType, CURDATE(), '9999-12-31', @Price, @Price, @Price, 0, CURDATE(), 'TFN', 'N');",
                                new
                                {
                                    DepotCode = depotCode,
                                    WashType = request.WashType,
                                    Price = sPrice
                                });
                        }
                        else
                        {
                            // Cost is always replaced, but standard and DEBSUB prices are filled
                            // only when they are NULL or not above zero. Example: STDPRICE 15,
                            // DEBSUBPRICE NULL and a price of 12 give cost 12, standard 15 and
                            // DEBSUB 12. The statement does not check PRICECONFIRMED.
                            await connection.ExecuteAsync(@"
                            UPDATE washbay_pricelist 
                            SET COSTPRICE = @Price,
                                STDPRICE = CASE WHEN COALESCE(STDPRICE, 0) <= 0 THEN @Price ELSE STDPRICE END,
                                DEBSUBPRICE = CASE WHEN COALESCE(DEBSUBPRICE, 0) <= 0 THEN @Price ELSE DEBSUBPRICE END
                            WHERE AUTONO = @AutoNo;",
                                new
                                {
                                    AutoNo = Convert.ToInt32(existingPrice.AUTONO),
                                    Price = sPrice
                                });
                        }
                    }
                }

                // The same success message is returned whether or not a price was written.
                return Ok(new { Message = "Wash type link saved successfully." });
            }
            catch (Exception ex)
            {
                // Statements that completed before the exception are not undone here.
                return StatusCode(500, new { Message = "Failed to save wash type link", Details = ex.Message });
            }
        }

        /// <summary>
        /// Deletes the link for one local wash type of the depot. A blank supplierCode removes that
        /// wash type's links for every supplier. The response reports RowsAffected and is 200 even
        /// when nothing matched, e.g. when washType is omitted from the query and binds as 0.
        /// </summary>
        [HttpDelete("{depotCode:int}/washtype-links")]
        public async Task<IActionResult> DeleteWashTypeLink(int depotCode, [FromQuery] int washType, [FromQuery] string? supplierCode = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                int rowsAffected = await connection.ExecuteAsync(@"
                    DELETE FROM washbay_washtypes_link 
                    WHERE depotcode = @DepotCode 
                      AND washtype = @WashType 
                      AND (@SupplierCode IS NULL OR suppliercode = @SupplierCode);",
                    new
                    {
                        DepotCode = depotCode,
                        WashType = washType,
                        SupplierCode = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode.Trim()
                    });

                return Ok(new { Message = "Wash type link removed successfully.", RowsAffected = rowsAffected });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to delete wash type link", Details = ex.Message });
            }
        }

        /// <summary>
        /// Lists supplier depots sorted by name, then by code, optionally filtered by supplier.
        /// This table's filter column is supplier_code, while the link and type tables use
        /// suppliercode.
        /// </summary>
        [HttpGet("st-depots")]
        public async Task<IActionResult> GetStDepots([FromQuery] string? supplierCode = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var depots = await connection.QueryAsync(@"
                    SELECT 
                        depotcode AS DepotCode,
                        supplier_code AS SupplierCode,
                        depotname AS DepotName
                    FROM st_washbay_depots
                    WHERE (@SupplierCode IS NULL OR supplier_code = @SupplierCode)
                    ORDER BY depotname ASC, depotcode ASC;", new
                {
                    SupplierCode = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode.Trim()
                });

                return Ok(depots);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to retrieve Talnomex depots", Details = ex.Message });
            }
        }

        /// <summary>
        /// Lists the supplier wash type names that SaveWashTypeLink upserts and GetWashTypeLinks
        /// joins for display. The supplier and depot filters are independent, and each one left
        /// null matches all rows.
        /// </summary>
        [HttpGet("st-washtypes")]
        public async Task<IActionResult> GetStWashTypes([FromQuery] string? supplierCode = null, [FromQuery] int? depotCode = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var washTypes = await connection.QueryAsync(@"
                    SELECT 
                        washtype AS WashType,
                        depotcode AS DepotCode,
                        suppliercode AS SupplierCode,
                        washtypename AS WashTypeName
                    FROM st_washbay_depots_types
                    WHERE (@SupplierCode IS NULL OR suppliercode = @SupplierCode)
                      AND (@DepotCode IS NULL OR depotcode = @DepotCode)
                    ORDER BY washtypename ASC, washtype ASC;", new
                {
                    SupplierCode = string.IsNullOrWhiteSpace(supplierCode) ? null : supplierCode.Trim(),
                    DepotCode = depotCode
                });

                return Ok(washTypes);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to retrieve Talnomex wash types", Details = ex.Message });
            }
        }
    }
}
