/*
 * Builds every dropdown list the New Order wizard needs in one response by running a sequence of
 * queries on a single connection and returning the results together. Each Dapper result comes back
 * as dynamic rows, which are then projected into anonymous objects that swap nulls for fixed
 * defaults ("" for text, 0 or another set number for numbers, "N" for flags). Depots have a
 * fallback query against a second table, and the blower-fueling company setting is read inside its
 * own try, so a failure there does not stop the other lists. Other exceptions raised in the outer
 * try end in a 500 response.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
        /// <summary>
        /// Retrieves dropdown selection options for the New Order wizard.
        /// </summary>
        [HttpGet("new-order-lookups")]
        public async Task<IActionResult> GetNewOrderLookups()
        {
            using IDbConnection connection = _dbConnectionFactory.CreateConnection();
            // The Select projections below are deferred LINQ. They run over Dapper's buffered rows
            // only when the response object is serialized, which happens after this method has
            // returned and the connection has been disposed.
            try
            {
                // A null, blank or '0' CRNUMBER is turned into '999999' in SQL, and any other
                // value is trimmed. For example, ' 0 ' becomes '999999' and 'AB12 ' becomes
                // 'AB12'. Rows without a registration number are dropped.
                var vehiclesRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT REGISTRATIONO AS regNo, FLEETNO AS fleetNo, 
                           CASE 
                               WHEN CRNUMBER IS NULL OR TRIM(CRNUMBER) = '' OR TRIM(CRNUMBER) = '0' THEN '999999' 
                               ELSE TRIM(CRNUMBER) 
                           END AS subCode, 
                           COSTGROUP AS costGroup, VEHGROUP AS vehGroup,
                           CONTROLLER AS controller, acontroller AS aController
                    FROM truckinfo 
                    WHERE REGISTRATIONO IS NOT NULL AND REGISTRATIONO <> ''
                    ORDER BY FLEETNO ASC, REGISTRATIONO ASC");

                // The (object?) casts let a dynamic ToString() result be combined with a string
                // default through ??, which gives each text property the type object. The group
                // codes become 0 when null; otherwise they go through Convert.ToInt32.
                var vehicles = vehiclesRaw.Select(v => new {
                    regNo = (object?)(v.regNo?.ToString()) ?? "",
                    fleetNo = (object?)(v.fleetNo?.ToString()) ?? "",
                    subCode = (object?)(v.subCode?.ToString()) ?? "999999",
                    costGroup = v.costGroup == null ? 0 : Convert.ToInt32(v.costGroup),
                    vehGroup = v.vehGroup == null ? 0 : Convert.ToInt32(v.vehGroup),
                    controller = (object?)(v.controller?.ToString()) ?? "",
                    aController = (object?)(v.aController?.ToString()) ?? ""
                });

                // Given names and surname are joined with a space and trimmed, so a missing part
                // leaves no stray space. A null suspension flag counts as 'N', and only a trimmed
                // 'Y' or 'y' excludes the driver.
                var driversRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT DRIVERNO AS code, 
                           TRIM(CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, ''))) AS name,
                           CASE 
                               WHEN CRNUMBER IS NULL OR TRIM(CRNUMBER) = '' OR TRIM(CRNUMBER) = '0' THEN '999999' 
                               ELSE TRIM(CRNUMBER) 
                           END AS subCode 
                    FROM drivers 
                    WHERE UPPER(TRIM(COALESCE(DRIVERSUSPENDED, 'N'))) != 'Y' 
                    ORDER BY name ASC");

                // If the name is blank, the trimmed code is used as the name. If both are present
                // and the name does not already contain the code (ignoring case), the code is
                // appended, so 'John Smith' with 'D12' becomes 'John Smith (D12)'. suspended is
                // fixed at "N" because the query already removed suspended drivers.
                var drivers = driversRaw.Select(d => new {
                    code = (object?)(d.code?.ToString()) ?? "",
                    name = string.IsNullOrWhiteSpace(d.name?.ToString())
                        ? (object?)(d.code?.ToString()?.Trim()) ?? ""
                        : (!string.IsNullOrWhiteSpace(d.code?.ToString()) && !d.name.ToString().Contains(d.code.ToString().Trim(), StringComparison.OrdinalIgnoreCase)
                            ? $"{d.name.ToString().Trim()} ({d.code.ToString().Trim()})"
                            : d.name.ToString().Trim()),
                    suspended = "N",
                    subCode = (object?)(d.subCode?.ToString()) ?? "999999"
                });

                // Only non-suspended accounts are kept, and only those that have the '999999'
                // code, own-fleet pricing set to 'Y', or SUBTYPES 0 together with diesel allowed.
                // The ORDER BY puts the '999999' row first and sorts the rest by name.
                var subsRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT CRNUMBER AS code, CRNAME AS name, 
                           COALESCE(CREDITLIMIT, 0) AS creditLimit, 
                           COALESCE(CURRENTBALANCE, 0) AS currentBalance, 
                           COALESCE(ORDERBALANCE, 0) AS orderBalance,
                           COALESCE(SUBTYPES, 0) AS subTypes,
                           COALESCE(DIESELALLOW, 'N') AS dieselAllow,
                           COALESCE(ownfleetpricing, 'N') AS ownfleetpricing,
                           COALESCE(DIESELPRICETYPE, 1) AS dieselPriceType,
                           COALESCE(dieselcustomprice, 0) AS dieselCustomPrice
                    FROM subgeneralinfo 
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                      AND (
                          TRIM(CRNUMBER) = '999999' 
                          OR UPPER(COALESCE(ownfleetpricing, 'N')) = 'Y'
                          OR (COALESCE(SUBTYPES, 0) = 0 AND UPPER(COALESCE(DIESELALLOW, 'N')) = 'Y')
                      )
                    ORDER BY CASE WHEN TRIM(CRNUMBER) = '999999' THEN 0 ELSE 1 END, name ASC");

                // availableCredit is creditLimit minus currentBalance minus orderBalance, for
                // example 10000 - 2500 - 1500 = 6000. It can go negative. isOwnFleet is true when
                // the trimmed code equals '999999' or the trimmed own-fleet flag is 'Y' in either
                // case. dieselAllow is trimmed but keeps its case.
                var subs = subsRaw.Select(s => new {
                    code = (object?)(s.code?.ToString()?.Trim()) ?? "",
                    name = (object?)(s.name?.ToString()?.Trim()) ?? "",
                    creditLimit = Convert.ToDecimal(s.creditLimit ?? 0),
                    currentBalance = Convert.ToDecimal(s.currentBalance ?? 0),
                    orderBalance = Convert.ToDecimal(s.orderBalance ?? 0),
                    availableCredit = Convert.ToDecimal(s.creditLimit ?? 0) - Convert.ToDecimal(s.currentBalance ?? 0) - Convert.ToDecimal(s.orderBalance ?? 0),
                    subTypes = Convert.ToInt32(s.subTypes ?? 0),
                    dieselAllow = (object?)((s.dieselAllow?.ToString())?.Trim()) ?? "N",
                    dieselPriceType = Convert.ToInt32(s.dieselPriceType ?? 1),
                    dieselCustomPrice = Convert.ToDecimal(s.dieselCustomPrice ?? 0),
                    isOwnFleet = string.Equals(s.code?.ToString()?.Trim(), "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(s.ownfleetpricing?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase)
                });

                // The link flags default to 'N' and the link codes to '' in SQL. A depot stays in
                // the list when suspended is null, empty or anything other than 'Y'.
                var depotsRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT DEPOTCODE AS code, DEPOTNAME AS name,
                           COALESCE(tfnonlinelink, 'N') AS tfnOnlineLink, COALESCE(tfndepotcode, '') AS tfnDepotCode, COALESCE(tfnsuppliercode, '') AS tfnSupplierCode,
                           COALESCE(stonlinelink, 'N') AS stOnlineLink,
                           COALESCE(fuelu2Link, 'N') AS fuelu2Link, COALESCE(fuelu2Depot, '') AS fuelu2Depot, COALESCE(fuelu2Supplier, '') AS fuelu2Supplier
                    FROM diesel_depots 
                    WHERE (suspended IS NULL OR suspended != 'Y' OR suspended = '')
                    ORDER BY DEPOTNAME ASC");

                // This runs only when no active depot is found. The fallback reads st_depots and
                // groups by code and name so that each distinct pair appears once. Those rows
                // carry only code and name.
                if (!depotsRaw.Any())
                {
                    depotsRaw = await connection.QueryAsync<dynamic>(@"
                        SELECT autono AS code, depotname AS name 
                        FROM st_depots 
                        GROUP BY autono, depotname 
                        ORDER BY name ASC");
                }

                // Because fallback rows have no link columns, each link field first checks the
                // row's column dictionary for its key. Dapper's dynamic rows can be cast to
                // IDictionary<string, object>. A missing key gives "N" or "". Flags are trimmed
                // and upper-cased, so 'y ' becomes 'Y'. Code and name are not trimmed.
                var depots = depotsRaw.Select(d => new {
                    tfnOnlineLink = ((d is IDictionary<string, object>) && ((IDictionary<string, object>)d).ContainsKey("tfnOnlineLink")) ? (object?)(d.tfnOnlineLink?.ToString()?.Trim().ToUpper()) ?? "N" : "N",
                    tfnDepotCode = ((d is IDictionary<string, object>) && ((IDictionary<string, object>)d).ContainsKey("tfnDepotCode")) ? (object?)(d.tfnDepotCode?.ToString()?.Trim()) ?? "" : "",
                    tfnSupplierCode = ((d is IDictionary<string, object>) && ((IDictionary<string, object>)d).ContainsKey("tfnSupplierCode")) ? (object?)(d.tfnSupplierCode?.ToString()?.Trim()) ?? "" : "",
                    stOnlineLink = ((d is IDictionary<string, object>) && ((IDictionary<string, object>)d).ContainsKey("stOnlineLink")) ? (object?)(d.stOnlineLink?.ToString()?.Trim().ToUpper()) ?? "N" : "N",
                    fuelu2Link = ((d is IDictionary<string, object>) && ((IDictionary<string, object>)d).ContainsKey("fuelu2Link")) ? (object?)(d.fuelu2Link?.ToString()?.Trim().ToUpper()) ?? "N" : "N",
                    fuelu2Depot = ((d is IDictionary<string, object>) && ((IDictionary<string, object>)d).ContainsKey("fuelu2Depot")) ? (object?)(d.fuelu2Depot?.ToString()?.Trim()) ?? "" : "",
                    fuelu2Supplier = ((d is IDictionary<string, object>) && ((IDictionary<string, object>)d).ContainsKey("fuelu2Supplier")) ? (object?)(d.fuelu2Supplier?.ToString()?.Trim()) ?? "" : "",
                    code = (object?)(d.code?.ToString()) ?? "",
                    name = (object?)(d.name?.ToString()) ?? ""
                });

                // Fuel types are sorted by name.
                var fuelTypesRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT fueltype AS code, fueltypename AS name 
                    FROM fueltypes 
                    ORDER BY name ASC");
                // Fuel type codes are sent as integers, and a null code becomes 0.
                var fuelTypes = fuelTypesRaw.Select(f => new {
                    code = f.code == null ? 0 : Convert.ToInt32(f.code),
                    name = (object?)(f.name?.ToString()) ?? ""
                });

                // All cost groups are read, with no suspension filter.
                var costGroupsRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT CODE AS code, DESCRIPTION AS name 
                    FROM costgroups 
                    ORDER BY name ASC");
                // Cost group codes are converted to int in the same way as the costGroup value on
                // vehicles and trailers.
                var costGroups = costGroupsRaw.Select(c => new {
                    code = c.code == null ? 0 : Convert.ToInt32(c.code),
                    name = (object?)(c.name?.ToString()) ?? ""
                });

                // Unlike cost groups, vehicle groups flagged 'Y' in SUSPENDED are left out.
                var vehGroupsRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT CODE AS code, DESCRIPTION AS name 
                    FROM vehgroups 
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                    ORDER BY name ASC");
                // Vehicle group codes become int, and a null code becomes 0.
                var vehGroups = vehGroupsRaw.Select(v => new {
                    code = v.code == null ? 0 : Convert.ToInt32(v.code),
                    name = (object?)(v.name?.ToString()) ?? ""
                });

                // Controller options come from workemail, using SLNCODE and SLNNAME as code and
                // name.
                var controllersRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT SLNCODE AS code, SLNNAME AS name 
                    FROM workemail 
                    ORDER BY name ASC");
                // Controller codes and names are passed through as untrimmed strings.
                var controllers = controllersRaw.Select(c => new {
                    code = (object?)(c.code?.ToString()) ?? "",
                    name = (object?)(c.name?.ToString()) ?? ""
                });

                // Check blower fueling setting from company settings
                string allowBlowerRaw = string.Empty;
                // Any exception from this query is caught and ignored. allowBlowerRaw then stays
                // empty, and the flag below evaluates to false.
                try
                {
                    // Only the first companyinfo row with COMPANYCODE 1 is read. If no row is
                    // found, the result is null and falls back to "N".
                    allowBlowerRaw = await connection.QueryFirstOrDefaultAsync<string>("SELECT COALESCE(allowtrailerblowerfueling, 'N') FROM companyinfo WHERE COMPANYCODE = 1 LIMIT 1") ?? "N";
                }
                catch { }
                // The flag is true only when the trimmed value is 'Y' in either case. 'N', an
                // empty string or any other value gives false.
                bool allowTrailerBlowerFueling = string.Equals(allowBlowerRaw?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

                // Pull trailers with their blower details
                var trailersRaw = await connection.QueryAsync<dynamic>(@"
                    SELECT TRIM(tr.REGISTRATIONNO) AS regNo, 
                           COALESCE(TRIM(tr.FLEETNO), '') AS fleetNo,
                           CASE 
                               WHEN tr.COMPANY IS NULL OR TRIM(tr.COMPANY) = '' OR TRIM(tr.COMPANY) = '0' THEN '999999' 
                               ELSE TRIM(tr.COMPANY) 
                           END AS subCode,
                           COALESCE(tr.COSTGROUP, 0) AS costGroup, 
                           COALESCE(tr.VEHGROUP, 0) AS vehGroup,
                           COALESCE(tr.has_blower, 'N') AS hasBlower,
                           COALESCE(tr.blower_make_model, '') AS blowerModel,
                           COALESCE(tr.blower_tank_capacity, 100) AS tankCapacity,
                           COALESCE(tr.blower_current_hours, 0) AS currentHours,
                           'TRAILER_BLOWER' AS assetType
                    FROM trailerainfo tr
                    WHERE tr.REGISTRATIONNO IS NOT NULL AND tr.REGISTRATIONNO != ''
                      AND COALESCE(tr.SUSPENDED, 'N') != 'Y'
                    ORDER BY tr.FLEETNO ASC, tr.REGISTRATIONNO ASC");

                // Trailers use the same '999999' rule, applied to COMPANY. The tank capacity
                // defaults to 100 and the hours to 0, both in SQL and again here. If a column
                // comes back as a decimal, Convert.ToInt32 rounds it, with halves going to even:
                // 12.5 becomes 12 and 13.5 becomes 14. The list is not filtered by hasBlower or by
                // allowTrailerBlowerFueling. Every row gets assetType "TRAILER_BLOWER".
                var trailers = trailersRaw.Select(t => new {
                    regNo = (object?)(t.regNo?.ToString()) ?? "",
                    fleetNo = (object?)(t.fleetNo?.ToString()) ?? "",
                    subCode = (object?)(t.subCode?.ToString()) ?? "999999",
                    costGroup = t.costGroup == null ? 0 : Convert.ToInt32(t.costGroup),
                    vehGroup = t.vehGroup == null ? 0 : Convert.ToInt32(t.vehGroup),
                    hasBlower = (object?)((t.hasBlower?.ToString())?.Trim()) ?? "N",
                    blowerModel = (object?)(t.blowerModel?.ToString()) ?? "",
                    tankCapacity = t.tankCapacity == null ? 100 : Convert.ToInt32(t.tankCapacity),
                    currentHours = t.currentHours == null ? 0 : Convert.ToInt32(t.currentHours),
                    assetType = "TRAILER_BLOWER"
                });

                // The response properties take their names from the local variables: nine lists
                // plus the boolean blower setting.
                return Ok(new { vehicles, drivers, subs, depots, fuelTypes, costGroups, vehGroups, controllers, trailers, allowTrailerBlowerFueling });
            }
            catch (Exception ex)
            {
                // Failures caught here return status 500 with a fixed message and the exception's
                // own message in detail.
                return StatusCode(500, new { message = "Error loading lookups", detail = ex.Message });
            }
        }
    }
}
