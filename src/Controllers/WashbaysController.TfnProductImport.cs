/*
 * Imports a washbay depot's TFN products into the local wash-type, price-list and supplier-link
 * tables, and reports what it mapped. It reads the depot row, resolves a numeric TFN depot
 * reference, and gathers products from one of three sources in order: the live pricing call, its
 * single live price, or locally mapped rows (re-read after a live product fetch if none exist).
 * Each product is then matched or created in washtypes by title. Its price row and two link tables
 * are then written, all on the one connection opened at the start.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// POST with an optional body; when the body is absent, request is null and every setting
        /// comes from the depot row.
        /// </summary>
        [HttpPost("{depotCode:int}/import-tfn-products")]
        public async Task<IActionResult> ImportTfnProducts(int depotCode, [FromBody] ImportTfnProductsRequest? request = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Runs before the column probe so the TFN columns can exist by the time
                // GetWashbayDepotsColumnsAsync lists them.
                await EnsureWashbayTfnSchemaAsync(connection);

                var washbayColumns = await GetWashbayDepotsColumnsAsync(connection);
                var hasOnlineLink = washbayColumns.Contains("tfn_onlinelink");
                var hasTfnDepotCode = washbayColumns.Contains("tfn_depotcode");
                var hasTfnSupplier = washbayColumns.Contains("tfn_supplier");

                // Missing columns are replaced by literals, so the SELECT still runs on a table
                // without them. Such a depot then reads as link 'N', an empty depot code and an
                // empty supplier.
                var selectOnlineLink = hasOnlineLink ? "COALESCE(tfn_onlinelink, 'N')" : "'N'";
                var selectTfnDepotCode = hasTfnDepotCode ? "COALESCE(tfn_depotcode, '')" : "''";
                var selectTfnSupplier = hasTfnSupplier ? "COALESCE(tfn_supplier, '')" : "''";

                var depot = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    $"SELECT DEPOTCODE, DEPOTNAME, {selectOnlineLink} AS tfn_onlinelink, {selectTfnDepotCode} AS tfn_depotcode, {selectTfnSupplier} AS tfn_supplier FROM washbay_depots WHERE DEPOTCODE = @DepotCode LIMIT 1;",
                    new { DepotCode = depotCode });
                // Only the DEPOTCODE filter decides existence; the TFN values may all be defaults
                // at this point.
                if (depot == null)
                    return NotFound(new { message = $"Washbay depot #{depotCode} was not found." });

                // The request value wins whenever it is non-null, even if blank. A blank request
                // value is not replaced by the depot's code and falls into the BadRequest below.
                string tfnDepotRefStr = request?.TfnDepotCode ?? Convert.ToString(depot.tfn_depotcode ?? "");
                if (string.IsNullOrWhiteSpace(tfnDepotRefStr))
                    return BadRequest(new { message = "No TFN depot reference code configured for this washbay." });

                // The parse result is ignored, so a non-numeric reference leaves tfnDepotNum at 0.
                // For example, " 42 " becomes 42 after trimming, while "A12" becomes 0, which
                // still queries depot_number 0 but skips the live product fetch below.
                int.TryParse(tfnDepotRefStr.Trim(), out var tfnDepotNum);

                // Step 1: Try to fetch live pricing data from TFN
                var livePricing = await FetchLiveTfnPricingDataAsync(connection, tfnDepotNum);

                // Step 2: Fetch local mapped products (from tfn_washbay_products) for this depot
                var products = (await connection.QueryAsync<dynamic>(
                    "SELECT * FROM tfn_washbay_products WHERE depot_number = @DepotNum;",
                    new { DepotNum = tfnDepotNum })).ToList();

                // If no local products are mapped yet, fetch the live TFN products first
                if (products.Count == 0 && tfnDepotNum > 0)
                {
                    // The table is re-read only when this call reports at least one product;
                    // otherwise the empty list stands.
                    var liveProducts = await FetchLiveTfnDepotProductsAsync(connection, tfnDepotNum);
                    if (liveProducts.Count > 0)
                    {
                        // Re-query refreshed list after live fetch retrieved them from TFN
                        products = (await connection.QueryAsync<dynamic>(
                            "SELECT * FROM tfn_washbay_products WHERE depot_number = @DepotNum;",
                            new { DepotNum = tfnDepotNum })).ToList();
                    }
                }

                // Step 3: Prepare consolidated list of products and prices to inject
                var productsToSync = new List<(string Code, string Title, decimal Price)>();

                // Live product records take priority over everything else, and local rows are only
                // consulted when the live call returned nothing usable.
                if (livePricing != null && livePricing.Value.Products.Count > 0)
                {
                    // Priority A: Use freshly downloaded live pricing records from TFN server
                    foreach (var item in livePricing.Value.Products)
                    {
                        // A blank product code is stored as "W" so later output always has a code.
                        productsToSync.Add((
                            string.IsNullOrWhiteSpace(item.Code) ? "W" : item.Code,
                            item.Title,
                            Convert.ToDecimal(item.Price)
                        ));
                    }
                }
                else if (livePricing != null && livePricing.Value.Price > 0)
                {
                    // Priority B: Fall back to the single live price
                    productsToSync.Add(("W", "Truck Wash", Convert.ToDecimal(livePricing.Value.Price)));
                }
                else
                {
                    // Locally mapped products carry no price here, so each is queued at zero.
                    // Existing prices are then left untouched further down.
                    if (products.Count > 0)
                    {
                        foreach (var p in products)
                        {
                            // Whichever of the two column spellings holds a non-null value is
                            // used, falling back to "W" or "Truck Wash" when both are null.
                            string pCode = Convert.ToString(p.ProductCode ?? p.product_code ?? "W").Trim();
                            string pTitle = Convert.ToString(p.ProductTitle ?? p.product_title ?? "Truck Wash").Trim();
                            productsToSync.Add((pCode, pTitle, decimal.Zero));
                        }
                    }
                    else
                    {
                        // With no live data and no mapped rows, a single default "Truck Wash"
                        // entry at zero is still imported, so the loop always runs at least once.
                        productsToSync.Add(("W", "Truck Wash", decimal.Zero));
                    }
                }

                // Step 4: Process and Import each product as a separate wash service type
                int importedCount = 0;
                var importedList = new List<object>();

                // A blank or missing tfn_supplier falls back to "TFN", which then keys both link
                // tables.
                string supplierCode = string.IsNullOrWhiteSpace(Convert.ToString(depot.tfn_supplier))
                    ? "TFN"
                    : Convert.ToString(depot.tfn_supplier);

                // Products sharing a title resolve to the same wash type id, so a later duplicate
                // rewrites the same price and link rows.
                foreach (var (pCode, pTitle, price) in productsToSync)
                {
                    // 1. Register wash service type in global washtypes table
                    var existingType = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT `NO`, `NAME` FROM washtypes WHERE UPPER(TRIM(`NAME`)) = UPPER(TRIM(@Name)) LIMIT 1;",
                        new { Name = pTitle });

                    // Matching is by title alone, trimmed and case-insensitive, so " truck wash"
                    // and "Truck Wash" share one id.
                    int washTypeId;
                    if (existingType != null)
                    {
                        // Reads whichever casing of the NO column the dynamic row exposes.
                        washTypeId = Convert.ToInt32(existingType.NO ?? existingType.No);
                    }
                    else
                    {
                        // The new id is the current maximum plus one. For example, a maximum of 17
                        // gives 18, and an empty table gives 1.
                        var maxTypeId = await connection.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(`NO`), 0) FROM washtypes;");
                        washTypeId = maxTypeId + 1;
                        await connection.ExecuteAsync(
                            "INSERT INTO washtypes (`NO`, `NAME`) VALUES (@No, @Name);",
                            new { No = washTypeId, Name = pTitle });
                    }

                    // 2. Register base washbay pricelist
                    var existingPrice = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT AUTONO, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE FROM washbay_pricelist 
                        WHERE DEPOTCODE = @DepotCode AND WASHTYPE = @WashType
                        ORDER BY TODATE DESC, AUTONO DESC LIMIT 1;",
                        new { DepotCode = depotCode, WashType = washTypeId });

                    // The lookup takes the row with the latest TODATE, breaking ties by highest
                    // AUTONO, so only that row can be updated below.
                    if (existingPrice == null)
                    {
                        // A new row is open-ended, from today to 9999-12-31, with cost, standard
                        // and debtor prices all set to the imported price, which may be zero.
                        await connection.ExecuteAsync(@"
                            INSERT INTO washbay_pricelist 
                                (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE, PRICELOADDATE, PRICELOADBY, PRICECONFIRMED)
                            VALUES 
                                (@DepotCode, @WashType, CURDATE(), '9999-12-31', @Price, @Price, @Price, 0, CURDATE(), 'TFN', 'N');",
                            new { DepotCode = depotCode, WashType = washTypeId, Price = price });
                    }
                    else if (price > 0)
                    {
                        // Cost is always overwritten, but standard and debtor prices are filled
                        // only if null or not positive. For example, an existing STDPRICE of 45
                        // with price 50 keeps 45, while a STDPRICE of 0 becomes 50.
                        await connection.ExecuteAsync(@"
                            UPDATE washbay_pricelist 
                            SET COSTPRICE = @Price,
                                STDPRICE = CASE WHEN COALESCE(STDPRICE, 0) <= 0 THEN @Price ELSE STDPRICE END,
                                DEBSUBPRICE = CASE WHEN COALESCE(DEBSUBPRICE, 0) <= 0 THEN @Price ELSE DEBSUBPRICE END
                            WHERE AUTONO = @AutoNo;",
                            new { AutoNo = Convert.ToInt32(existingPrice.AUTONO), Price = price });
                    }

                    // 3. Write WashBay Supplier Link (washbay_washtypes_link)
                    await connection.ExecuteAsync(@"
                        DELETE FROM washbay_washtypes_link 
                        WHERE depotcode = @DepotCode AND washtype = @WashType AND suppliercode = @SupplierCode;",
                        new { DepotCode = depotCode, WashType = washTypeId, SupplierCode = supplierCode });

                    // The preceding DELETE clears the exact depot, type and supplier link. The
                    // upsert then covers any other unique key the insert might hit, and records
                    // the internal wash type id as the supplier's wash type.
                    await connection.ExecuteAsync(@"
                        INSERT INTO washbay_washtypes_link 
                            (depotcode, washtype, suppliercode, supplier_washtype, supplier_depotcode)
                        VALUES 
                            (@DepotCode, @WashType, @SupplierCode, @SupplierWashType, @SupplierDepotCode)
                        ON DUPLICATE KEY UPDATE 
                            supplier_washtype = VALUES(supplier_washtype),
                            supplier_depotcode = VALUES(supplier_depotcode);",
                        new
                        {
                            DepotCode = depotCode,
                            WashType = washTypeId,
                            SupplierCode = supplierCode,
                            SupplierWashType = washTypeId,
                            SupplierDepotCode = tfnDepotNum
                        });

                    // 4. Write/Update WashBay Depot Types Link (st_washbay_depots_types)
                    var safeTitle = pTitle.Length > 50 ? pTitle.Substring(0, 50) : pTitle;
                    // This table is keyed by the TFN depot number rather than the local depot
                    // code. On a duplicate, only the name, cut to at most 50 characters on the
                    // line above, is refreshed.
                    await connection.ExecuteAsync(@"
                        INSERT INTO st_washbay_depots_types 
                            (washtype, depotcode, suppliercode, washtypename)
                        VALUES 
                            (@SupplierWashType, @SupplierDepotCode, @SupplierCode, @SupplierWashTypeName)
                        ON DUPLICATE KEY UPDATE 
                            washtypename = VALUES(washtypename);",
                        new
                        {
                            SupplierWashType = washTypeId,
                            SupplierDepotCode = tfnDepotNum,
                            SupplierCode = supplierCode,
                            SupplierWashTypeName = safeTitle
                        });

                    // Counts every processed product, including zero-price entries and duplicates
                    // that hit existing rows.
                    importedCount++;
                    importedList.Add(new
                    {
                        ProductCode = pCode,
                        ProductTitle = pTitle,
                        MappedInternalWashType = washTypeId,
                        MappedInternalName = pTitle,
                        BasePrice = price
                    });
                }

                // Statements run one by one without a transaction, so an exception partway leaves
                // rows already written for earlier products in place.
                return Ok(new
                {
                    success = true,
                    message = $"Successfully synced {importedCount} product(s) and price(s) for depot #{depotCode}.",
                    products = importedList
                });
            }
            catch (Exception ex)
            {
                // The response body carries the exception message only; the full exception text
                // and stack trace are not returned to the client.
                return StatusCode(500, new
                {
                    message = "Failed to import TFN products: " + ex.Message,
                    details = "An internal error occurred while importing TFN products."
                });
            }
        }
    }
}
