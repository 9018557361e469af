/*
 * Serves read-only lookup data for wash bay entry: the next order number, one bundled set of
 * reference lists, and the financial periods. Each action opens its own connection from the
 * factory, runs Dapper queries that return dynamic rows, and wraps the results in an anonymous
 * object sent back as JSON. GetEntryLookups runs its queries one after another on a single
 * connection. Its depot query is shaped by the column names that GetWashbayDepotsColumnsAsync
 * returns, and both period endpoints share GetWashbayFinancialPeriodsInternalAsync. A failed core
 * query turns the whole response into a 500 carrying the exception message, while the optional
 * lists fall back to empty.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using QRCoder;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    /// <summary>
    /// Gets the next sequential order number for a new wash bay transaction.
    /// </summary>
    [HttpGet("transactions/next-orderno")]
    public async Task<IActionResult> GetNextOrderNo()
    {
        try
        {
            // The connection is disposed when the method exits, whether it returns normally or
            // through the catch.
            using var connection = _dbConnectionFactory.CreateConnection();
            // COALESCE turns the NULL that MAX gives on an empty table into 0, so the first order
            // number is 1; with a highest ORDERNO of 41 the response is 42.
            const string query = "SELECT COALESCE(MAX(ORDERNO), 0) FROM washbaytrans;";
            var maxId = await connection.ExecuteScalarAsync<int>(query);
            return Ok(new { nextOrderNo = maxId + 1 });
        }
        catch (Exception ex)
        {
            // The exception message is sent to the client in the error field next to the fixed
            // message.
            return StatusCode(500, new { message = "Failed to get next order number", error = ex.Message });
        }
    }

    /// <summary>
    /// Gets all lookup data required for Wash Bay Entry.
    /// </summary>
    [HttpGet("entry-lookups")]
    public async Task<IActionResult> GetEntryLookups()
    {
        try
        {
            // The outer catch covers connection creation and every query not wrapped in its own
            // inner try, so a failure in depots, customers, vehicles, trailers, groups, types,
            // cost groups, commodities, wash types, price list or periods fails the whole
            // response.
            using var connection = _dbConnectionFactory.CreateConnection();

            // The column set decides, for each optional tfn_ column, whether the depot query
            // selects the column or a constant.
            var washbayDepotCols = await GetWashbayDepotsColumnsAsync(connection, null);

            // 1. Active depots from washbay_depots
            var depotsQuery = $@"
                    SELECT 
                        DEPOTCODE AS DepotCode, 
                        DEPOTNAME AS DepotName, 
                        COALESCE(SUSPENDED, 'N') AS Suspended,
                        {(washbayDepotCols.Contains("tfn_onlinelink") ? "COALESCE(tfn_onlinelink, 'N')" : "'N'")} AS TfnOnlineLink,
                        {(washbayDepotCols.Contains("tfn_autocreate") ? "COALESCE(tfn_autocreate, 'N')" : "'N'")} AS TfnAutoCreate,
                        {(washbayDepotCols.Contains("tfn_depotcode") ? "tfn_depotcode" : "''")} AS TfnDepotCode,
                        {(washbayDepotCols.Contains("tfn_supplier") ? "tfn_supplier" : "''")} AS TfnSupplier,
                        COALESCE(st_onlinelink, 'N') AS StOnlineLink
                    FROM washbay_depots 
                    WHERE UPPER(TRIM(COALESCE(SUSPENDED, 'N'))) = 'N' 
                    ORDER BY DEPOTNAME ASC;";

            // A missing tfn_ column is replaced by the literal 'N' or '' under the same alias, so
            // every row has the same properties whichever columns exist; st_onlinelink is selected
            // with no such check. SUSPENDED is trimmed and uppercased with NULL read as 'N', so
            // values like ' n ' still count as active.
            var depots = await connection.QueryAsync<dynamic>(depotsQuery);

            // 2. Active customers with Main/Sub classification based on crnumber
            var customersQuery = @"
                    SELECT crnumber AS CrNumber, crname AS CrName, COALESCE(subtypes, 0) AS SubTypes, COALESCE(mainpricetype, CASE WHEN TRIM(crnumber) IN ('999999', '0') THEN 0 ELSE 1 END) AS MainPriceType, CRE_VAT_NO AS VatNumber, CRE_TEL_NO1 AS Tel 
                    FROM subgeneralinfo 
                    WHERE crname IS NOT NULL AND TRIM(crname) != '' 
                    ORDER BY crname ASC, crnumber ASC;";
            // A NULL mainpricetype falls back to 0 when the trimmed crnumber is '999999' or '0'
            // and to 1 otherwise, and a NULL subtypes becomes 0; rows with a NULL or blank crname
            // are left out.
            var customers = await connection.QueryAsync<dynamic>(customersQuery);

            // 3. Vehicles (Trucks) from truckinfo
            var vehiclesQuery = @"
                    SELECT DISTINCT 
                        t.REGISTRATIONO AS RegistrationNo, 
                        COALESCE(t.FLEETNO, t.REGISTRATIONO) AS FleetNo,
                        'Truck' AS UnitType,
                        t.COSTGROUP AS CostGroup,
                        t.VEHGROUP AS VehGroup,
                        t.CATEGORY AS VehTypes,
                        t.CRNUMBER AS SubCode,
                        t.TRAILERA AS TrailerA,
                        t.TRAILERB AS TrailerB,
                        t.CONTROLLER AS Controller,
                        t.CONTROLLER AS controller,
                        t.acontroller AS AController,
                        t.acontroller AS aController
                    FROM truckinfo t
                    WHERE t.REGISTRATIONO IS NOT NULL AND TRIM(t.REGISTRATIONO) != ''
                    ORDER BY t.REGISTRATIONO ASC;";
            // FleetNo falls back to the registration when FLEETNO is NULL. CONTROLLER and
            // acontroller are each selected under two aliases differing only in case, so both
            // property names exist on the dynamic rows. DISTINCT drops only rows identical in
            // every selected column.
            var vehicles = await connection.QueryAsync<dynamic>(vehiclesQuery);

            // 4. Trailers from trailerainfo
            var trailersQuery = @"
                    SELECT DISTINCT 
                        REGISTRATIONNO AS RegistrationNo,
                        COALESCE(FLEETNO, REGISTRATIONNO) AS FleetNo
                    FROM trailerainfo
                    WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != ''
                    ORDER BY REGISTRATIONNO ASC;";
            // Uses the same FleetNo fallback and blank-registration filter as the vehicle query.
            var trailers = await connection.QueryAsync<dynamic>(trailersQuery);

            // 5. Vehicle Groups (Electric bill groups)
            var vehGroupsQuery = @"
                    SELECT CODE AS Code, DESCRIPTION AS Description 
                    FROM vehgroups 
                    WHERE SUSPENDED = 'N' OR SUSPENDED IS NULL 
                    ORDER BY DESCRIPTION ASC;";
            // A NULL SUSPENDED counts as active here. Unlike the depot filter, the value is
            // compared without TRIM or UPPER.
            var vehGroups = await connection.QueryAsync<dynamic>(vehGroupsQuery);

            // 6. Vehicle Types (Electric bill categories)
            var vehTypesQuery = @"
                    SELECT CODE AS Code, DESCRIPTION AS Description 
                    FROM vehcategories 
                    WHERE SUSPENDED = 'N' OR SUSPENDED IS NULL 
                    ORDER BY DESCRIPTION ASC;";
            // Filtered the same way as the vehicle groups.
            var vehTypes = await connection.QueryAsync<dynamic>(vehTypesQuery);

            // 7. Cost Groups
            var costGroupsQuery = @"
                    SELECT CODE AS Code, DESCRIPTION AS Description 
                    FROM costgroups 
                    WHERE SUSPENDED = 'N' OR SUSPENDED IS NULL 
                    ORDER BY DESCRIPTION ASC;";
            // Filtered the same way as the vehicle groups.
            var costGroups = await connection.QueryAsync<dynamic>(costGroupsQuery);

            // 8. Commodities
            var commoditiesQuery = @"
                    SELECT `NO` AS `No`, `NAME` AS `Name` 
                    FROM commodities 
                    WHERE `NAME` IS NOT NULL AND TRIM(`NAME`) != '' 
                    ORDER BY `NAME` ASC;";
            // Rows with a NULL or blank NAME are left out, and the column names are quoted with
            // backticks.
            var commodities = await connection.QueryAsync<dynamic>(commoditiesQuery);

            // 9. Wash Types
            var washTypesQuery = @"
                    SELECT `NO` AS `No`, `NAME` AS `Name` 
                    FROM washtypes 
                    WHERE `NAME` IS NOT NULL AND TRIM(`NAME`) != '' 
                    ORDER BY `NAME` ASC;";
            // Filtered the same way as commodities.
            var washTypes = await connection.QueryAsync<dynamic>(washTypesQuery);

            // 10. Price List (washbay_pricelist)
            var pricelistQuery = @"
                    SELECT 
                        AUTONO AS AutoNo,
                        DEPOTCODE AS DepotCode,
                        WASHTYPE AS WashType,
                        FROMDATE AS FromDate,
                        TODATE AS ToDate,
                        COALESCE(COSTPRICE, 0) AS CostPrice,
                        COALESCE(STDPRICE, 0) AS StdPrice,
                        COALESCE(DEBSUBPRICE, 0) AS DebSubPrice,
                        COALESCE(SPECIALPRICE, 0) AS SpecialPrice,
                        COALESCE(PRICECONFIRMED, 'N') AS PriceConfirmed
                    FROM washbay_pricelist
                    ORDER BY TODATE DESC, FROMDATE DESC;";
            // No depot, wash type or date filter is applied, and only the price columns are
            // defaulted to 0 and PRICECONFIRMED to 'N'. Sorting by TODATE and then FROMDATE
            // descending puts the latest-ending ranges first.
            var pricelist = await connection.QueryAsync<dynamic>(pricelistQuery);

            // 11. TFN Products related to Washbay (from tfn_washbay_products)
            List<dynamic> tfnProducts = new();
            // The empty catch means any failure here, including a missing table, leaves
            // tfnProducts as an empty list while the rest of the response still returns. Products
            // are excluded by their listed codes and by title substrings matched
            // case-insensitively through UPPER.
            try {
                var prodQuery = @"
                        SELECT 
                            depot_number AS DepotNumber,
                            depot_title AS DepotTitle,
                            product_code AS ProductCode,
                            product_title AS ProductTitle,
                            is_washbay_related AS IsWashbayRelated
                        FROM tfn_washbay_products
                        WHERE is_washbay_related = 'Y' 
                          AND product_code NOT IN ('D0', 'D50', 'D500', 'D', 'P95', 'P93', 'OS', 'DEF', 'ADBLUE')
                          AND UPPER(product_title) NOT LIKE '%DIESEL%'
                          AND UPPER(product_title) NOT LIKE '%OVERNIGHT%'
                          AND UPPER(product_title) NOT LIKE '%PARKING%'
                        ORDER BY depot_number ASC, product_title ASC;";
                tfnProducts = (await connection.QueryAsync<dynamic>(prodQuery)).ToList();
            } catch { }

            // 12. Wash Type Links (washbay_washtypes_link) for dynamic depot wash type filtering
            List<dynamic> washTypeLinks = new();
            // Both LEFT joins keep links whose wash type or supplier type row is missing.
            // WashTypeName is then NULL, and SupplierWashTypeName becomes a placeholder built from
            // the number, so supplier_washtype 7 gives 'Supplier Wash Type #7'. A failure leaves
            // the list empty.
            try {
                var linkQuery = @"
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
                        ORDER BY wwl.depotcode ASC, w.name ASC;";
                washTypeLinks = (await connection.QueryAsync<dynamic>(linkQuery)).ToList();
            } catch { }

            // 13. Financial periods, then controllers from workemail
            var (periods, currentPeriod, closePeriod, openPeriod) = await GetWashbayFinancialPeriodsInternalAsync(connection);

            // Each workemail column is aliased in two casings, the same way as the vehicle
            // controllers, and a failed query leaves the list empty.
            List<dynamic> controllers = new();
            try {
                var controllersQuery = @"
                        SELECT SLNCODE AS code, SLNNAME AS name, SLNCODE AS Code, SLNNAME AS Name, cellnumber AS cellNumber, telegram_chat_id AS telegramChatId
                        FROM workemail
                        WHERE SLNCODE IS NOT NULL AND TRIM(SLNCODE) != ''
                        ORDER BY SLNNAME ASC, SLNCODE ASC;";
                controllers = (await connection.QueryAsync<dynamic>(controllersQuery)).ToList();
            } catch { }

            // The anonymous object's property names become the keys of the JSON response.
            return Ok(new { 
                depots, 
                customers,
                vehicles,
                trailers,
                vehGroups,
                vehTypes,
                costGroups,
                commodities,
                washTypes,
                pricelist,
                tfnProducts,
                washTypeLinks,
                controllers,
                periods,
                currentPeriod,
                closePeriod,
                openPeriod
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to retrieve entry lookups", error = ex.Message });
        }
    }

    [HttpGet("financial-periods")]
    public async Task<IActionResult> GetWashbayFinancialPeriods()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Reuses the period helper that entry-lookups calls on the same kind of connection and
            // unpacks the same four values.
            var (periods, currentPeriod, closePeriod, openPeriod) = await GetWashbayFinancialPeriodsInternalAsync(connection);
            List<dynamic> controllers = new();
            // As in entry-lookups, any failure of this query is swallowed and the list stays
            // empty.
            try {
                var controllersQuery = @"
                        SELECT SLNCODE AS code, SLNNAME AS name, SLNCODE AS Code, SLNNAME AS Name, cellnumber AS cellNumber, telegram_chat_id AS telegramChatId
                        FROM workemail
                        WHERE SLNCODE IS NOT NULL AND TRIM(SLNCODE) != ''
                        ORDER BY SLNNAME ASC, SLNCODE ASC;";
                controllers = (await connection.QueryAsync<dynamic>(controllersQuery)).ToList();
            } catch { }

            // The response carries only the four period values.
            return Ok(new { periods, currentPeriod, closePeriod, openPeriod });
        }
        catch (Exception ex)
        {
            // As in the other actions, the exception message is returned in the error field of the
            // 500 response.
            return StatusCode(500, new { message = "Failed to load washbay financial periods", error = ex.Message });
        }
    }
}
