/*
 * Serves a revenue-versus-diesel report for trucks over HTTP, reading loads, diesel orders,
 * trucks, drivers and lookup tables through Dapper on connections from DbConnectionFactory.
 * GetLookups fills the report's filter lists. GetReport builds shared WHERE fragments from the
 * query string and then branches: a per-truck summary merges load turnover and kilometres with
 * diesel cost and litres, while two detail modes list every load or every fuel order grouped by
 * truck. GetVehicleDetail repeats the same kilometre and fuel walks for one truck. Each action
 * opens its own connection, and every kilometre walk needs its rows in odometer order, seeded with
 * a reading taken from before the start date.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The class answers under two route prefixes, the controller-name route and the hyphenated
    /// one, and both reach the same actions.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/revenue-vs-fuel")]
    public class RevenueVsFuelController : ControllerBase
    {
        /// <summary>
        /// A fresh connection is created from this per request. The controller keeps no other
        /// state, so calls share nothing.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// Receives the factory through dependency injection; nothing is opened here.
        /// </summary>
        public RevenueVsFuelController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Runs eight read-only queries one after another on a single opened connection and returns
        /// them together as one object. Any exception from opening or querying becomes a 500
        /// carrying the exception message, so a failure in one list loses all of them.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // The connection is created before the try, so the using declaration disposes it on
            // both the success and the failure path.
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                connection.Open();

                // 1. Sites (from loadcons and truckinfo)
                var sitesSql = @"
                SELECT DISTINCT SITECODE AS Code, SITECODE AS Description 
                FROM truckinfo 
                WHERE SITECODE IS NOT NULL AND SITECODE <> ''
                UNION
                SELECT DISTINCT SITES AS Code, SITES AS Description 
                FROM loadcons 
                WHERE SITES IS NOT NULL AND SITES <> ''
                ORDER BY Description ASC";
                
                // 2. Vehicle Types
                var vehicleTypesSql = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehcategories 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";
                
                // 3. Driver Types
                var driverTypesSql = @"
                SELECT DISTINCT EMPLOYEETYPE AS Code, EMPLOYEETYPE AS Description 
                FROM drivers 
                WHERE EMPLOYEETYPE IS NOT NULL AND EMPLOYEETYPE <> '' 
                ORDER BY Description ASC";

                // 4. Vehicle Groups
                var vehicleGroupsSql = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";

                // 5. Load Groups / Commodities
                var loadGroupsSql = @"
                SELECT NO AS Code, TRIM(NAME) AS Description 
                FROM commodities 
                WHERE NAME IS NOT NULL AND TRIM(NAME) <> ''
                ORDER BY Description ASC";

                // 6. Vehicles
                var vehiclesSql = @"
                SELECT 
                    REGISTRATIONO AS RegNo, 
                    COALESCE(NULLIF(FLEETNO, ''), REGISTRATIONO) AS FleetNo, 
                    COALESCE(CRNUMBER, '') AS CrNumber 
                FROM truckinfo 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                ORDER BY FLEETNO ASC, REGISTRATIONO ASC";

                // 7. Drivers
                var driversSql = @"
                SELECT 
                    DRIVERNO AS DriverNo, 
                    COALESCE(FULLNAMES, CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, ''))) AS DriverName,
                    COALESCE(EMPLOYEETYPE, '') AS DriverType
                FROM drivers
                WHERE COALESCE(DRIVERSUSPENDED, 'N') != 'Y'
                ORDER BY DriverName ASC";

                // 8. Controllers
                var controllersSql = @"
                SELECT DISTINCT CONTROLLER AS Code, CONTROLLER AS Description
                FROM (
                    SELECT CONTROLLER FROM truckinfo WHERE CONTROLLER IS NOT NULL AND CONTROLLER <> ''
                    UNION
                    SELECT CONTROLLER FROM loadcons WHERE CONTROLLER IS NOT NULL AND CONTROLLER <> ''
                ) c
                ORDER BY Description ASC";

                // Each query is awaited and materialised with ToList before the next starts, all
                // on the same connection. Sites and controllers come from UNIONs across truckinfo
                // and loadcons, so a code present in both tables appears once. Vehicle types,
                // groups, vehicles and drivers treat a null SUSPENDED flag as 'N', so only rows
                // flagged 'Y' are dropped.
                var sites = (await connection.QueryAsync<RevLookupItemDto>(sitesSql)).ToList();
                var vehicleTypes = (await connection.QueryAsync<RevLookupItemDto>(vehicleTypesSql)).ToList();
                var driverTypes = (await connection.QueryAsync<RevLookupItemDto>(driverTypesSql)).ToList();
                var vehicleGroups = (await connection.QueryAsync<RevLookupItemDto>(vehicleGroupsSql)).ToList();
                var loadGroups = (await connection.QueryAsync<RevLookupItemDto>(loadGroupsSql)).ToList();
                // A vehicle falls back to its registration for FleetNo when FLEETNO is null or
                // empty, and a missing CRNUMBER becomes an empty string rather than null.
                var vehicles = (await connection.QueryAsync<RevVehicleLookupDto>(vehiclesSql)).ToList();
                // A driver with no FULLNAMES gets first names and surname joined by a space. When
                // both are missing the name is a single space, not null. The list is sorted by
                // that computed name.
                var drivers = (await connection.QueryAsync<RevDriverLookupDto>(driversSql)).ToList();
                var controllers = (await connection.QueryAsync<RevLookupItemDto>(controllersSql)).ToList();

                // The JSON keys come from these local variable names, so renaming a local changes
                // what the client receives.
                return Ok(new { sites, vehicleTypes, driverTypes, vehicleGroups, loadGroups, vehicles, drivers, controllers });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, not the stack trace, and the using
                // declaration still disposes the connection on this path.
                return StatusCode(500, new { error = "Failed to fetch lookups", details = ex.Message });
            }
        }

        /// <summary>
        /// Builds one of three reports for a date range. A reportType of summary, or a blank one,
        /// gives one row per truck with revenue and diesel ratios. detail_loads gives every load
        /// grouped by truck, detail_diesel gives every fuel order grouped by truck, and any other
        /// value is rejected with 400. infoSelection picks one filter dimension, and
        /// reportSelection with selectedCodes narrows the report to listed vehicles, drivers or
        /// controllers. A kiloMode of 'calculated' chains odometer readings across loads; any other
        /// value uses each load's own captured kilometres. Unlike GetLookups, this action catches
        /// no exceptions.
        /// </summary>
        [HttpGet("report")]
        public async Task<IActionResult> GetReport(
            [FromQuery] DateTime? startDate,
            [FromQuery] DateTime? endDate,
            [FromQuery] string kiloMode = "calculated",
            [FromQuery] string reportType = "summary",
            [FromQuery] string infoSelection = "all",
            [FromQuery] string? siteCode = null,
            [FromQuery] string? vehicleTypeCode = null,
            [FromQuery] string? driverTypeCode = null,
            [FromQuery] string? vehGroupCode = null,
            [FromQuery] string? loadGroupCode = null,
            [FromQuery] string reportSelection = "all_vehicles",
            [FromQuery] string? selectedCodes = null)
        {
            var today = DateTime.Today;
            // Missing dates default to the first and last day of the current month as midnight
            // values. The same start and end are echoed back in every response.
            var start = startDate ?? new DateTime(today.Year, today.Month, 1);
            var end = endDate ?? new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));

            // This check runs before any connection is created, so a reversed range costs no
            // database work. Equal dates are allowed and select a single day.
            if (end < start)
                return BadRequest(new { error = "End Date cannot be earlier than Start Date" });

            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                connection.Open();

                // One parameter bag is shared by every query in all three branches. The condition
                // blocks below add to it, and later blocks use names that earlier blocks added, so
                // the order of those blocks matters.
                var queryParams = new DynamicParameters();
                queryParams.Add("StartDate", start);
                queryParams.Add("EndDate", end);

                // Example: a selectedCodes value of ' ABC1, ,XYZ2,' splits into ABC1 and XYZ2,
                // because empty pieces are dropped and the rest are trimmed. A null or blank value
                // leaves the list empty, and every filter that uses the list is then skipped
                // instead of matching nothing.
                var selectedCodeList = new List<string>();
                if (!string.IsNullOrWhiteSpace(selectedCodes))
                {
                    selectedCodeList = selectedCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                }

                // This list filters only the truckinfo query, which supplies vehicle metadata and
                // part of the set of trucks listed in the summary. Loads and diesel get their own
                // condition lists further down.
                var conditions = new List<string>();
                if (infoSelection == "own")
                {
                    // 'own' and 'subs' compare CRNUMBER with a fixed code written into the SQL
                    // text rather than passed as a parameter. A truck whose CRNUMBER is null or
                    // empty matches neither.
                    conditions.Add("t.CRNUMBER = '999999'");
                }
                else if (infoSelection == "subs")
                {
                    conditions.Add("t.CRNUMBER != '999999' AND t.CRNUMBER IS NOT NULL AND t.CRNUMBER <> ''");
                }

                // The site, vehicle-type and vehicle-group blocks each fire only when
                // infoSelection names that dimension and its code is non-blank, so a blank code
                // applies no filter. SiteCode, VehicleTypeCode and VehGroupCode are added to the
                // bag only here, yet the load and diesel conditions below reuse them; moving these
                // Add calls would leave those later placeholders unbound.
                if (infoSelection == "sites" && !string.IsNullOrWhiteSpace(siteCode))
                {
                    conditions.Add("t.SITECODE = @SiteCode");
                    queryParams.Add("SiteCode", siteCode.Trim());
                }
                if (infoSelection == "vehicle_types" && !string.IsNullOrWhiteSpace(vehicleTypeCode))
                {
                    conditions.Add("t.CATEGORY = @VehicleTypeCode");
                    queryParams.Add("VehicleTypeCode", vehicleTypeCode.Trim());
                }
                if (infoSelection == "vehicle_groups" && !string.IsNullOrWhiteSpace(vehGroupCode))
                {
                    conditions.Add("t.VEHGROUP = @VehGroupCode");
                    queryParams.Add("VehGroupCode", vehGroupCode.Trim());
                }

                // Dapper expands a list parameter used with IN into one placeholder per item.
                // SelectedRegs is added only here, and the select_vehicles filters for loads and
                // diesel rely on it.
                if (reportSelection == "select_vehicles" && selectedCodeList.Count > 0)
                {
                    conditions.Add("t.REGISTRATIONO IN @SelectedRegs");
                    queryParams.Add("SelectedRegs", selectedCodeList);
                }

                // With no conditions the truck query reads every row of truckinfo, suspended
                // trucks included. Only fixed SQL fragments are joined into the text; codes from
                // the query string travel as parameters.
                var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

                // 1. Get base info of vehicles
                var baseVehicleSql = $@"
                    SELECT 
                        t.REGISTRATIONO AS RegNo,
                        t.FLEETNO AS FleetNo,
                        t.CRNUMBER AS CrNumber,
                        t.VEHGROUP AS VehGroup,
                        t.CATEGORY AS VehicleType,
                        t.SITECODE AS Site
                    FROM truckinfo t
                    {whereClause}
                    ORDER BY t.FLEETNO ASC, t.REGISTRATIONO ASC";

                // Reads fleet number, CrNumber, group, type and site for each truck that passes
                // the conditions, ordered by fleet number and then registration.
                var truckList = (await connection.QueryAsync<TruckMetaDto>(baseVehicleSql, queryParams)).ToList();
                // The comparison ignores case, so a registration written 'abc123' in loads still
                // finds the 'ABC123' truck row. Blank registrations are skipped and only the first
                // row per registration is kept, so a duplicated truckinfo entry contributes the
                // metadata of whichever copy sorts first.
                var truckDict = new Dictionary<string, TruckMetaDto>(StringComparer.OrdinalIgnoreCase);
                foreach (var tr in truckList)
                {
                    if (!string.IsNullOrWhiteSpace(tr.RegNo) && !truckDict.ContainsKey(tr.RegNo))
                    {
                        truckDict[tr.RegNo] = tr;
                    }
                }

                // 2. Fetch Loads Query
                var loadConditions = new List<string>();
                // Every load query in every branch shares these three conditions: cancelled loads
                // are excluded, and LOADEDDATE must fall between start and end inclusive. Because
                // the list is never empty, the WHERE built from it is never empty either.
                loadConditions.Add("l.CANCEL != 'Y'");
                loadConditions.Add("l.LOADEDDATE >= @StartDate");
                loadConditions.Add("l.LOADEDDATE <= @EndDate");

                // For loads, the own/subs split accepts either the load's SUBCODE or the CRNUMBER
                // of the truck that carried it, so a load matches when either side qualifies.
                if (infoSelection == "own")
                {
                    loadConditions.Add("(l.SUBCODE = '999999' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
                }
                else if (infoSelection == "subs")
                {
                    loadConditions.Add("(l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND l.SUBCODE <> '' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
                }

                // Site, vehicle type and vehicle group likewise match on the load's own column or
                // on the truck's column through a subquery. These conditions reuse parameters that
                // were added in the truck block.
                if (infoSelection == "sites" && !string.IsNullOrWhiteSpace(siteCode))
                {
                    loadConditions.Add("(l.SITES = @SiteCode OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE SITECODE = @SiteCode))");
                }
                if (infoSelection == "vehicle_types" && !string.IsNullOrWhiteSpace(vehicleTypeCode))
                {
                    loadConditions.Add("(l.LOADTYPES = @VehicleTypeCode OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CATEGORY = @VehicleTypeCode))");
                }
                // Driver type has no truck condition, so its parameter is first added here. The
                // diesel filter for driver_types reuses it later.
                if (infoSelection == "driver_types" && !string.IsNullOrWhiteSpace(driverTypeCode))
                {
                    loadConditions.Add("l.DRIVER IN (SELECT DRIVERNO FROM drivers WHERE EMPLOYEETYPE = @DriverTypeCode)");
                    queryParams.Add("DriverTypeCode", driverTypeCode.Trim());
                }
                if (infoSelection == "vehicle_groups" && !string.IsNullOrWhiteSpace(vehGroupCode))
                {
                    loadConditions.Add("(l.VEHGROUP = @VehGroupCode OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroupCode))");
                }
                // Load group filters loads only. Neither the truck list nor the diesel conditions
                // has a load_groups case, so diesel figures in a load_groups report are not
                // narrowed by commodity.
                if (infoSelection == "load_groups" && !string.IsNullOrWhiteSpace(loadGroupCode))
                {
                    loadConditions.Add("l.COMMODITIESNO = @LoadGroupCode");
                    queryParams.Add("LoadGroupCode", loadGroupCode.Trim());
                }

                // Only one reportSelection applies. SelectedDrivers and SelectedControllers are
                // added here, hold the same list as SelectedRegs, and are reused by the matching
                // diesel filters.
                if (reportSelection == "select_vehicles" && selectedCodeList.Count > 0)
                {
                    loadConditions.Add("l.REGNO IN @SelectedRegs");
                }
                else if (reportSelection == "select_drivers" && selectedCodeList.Count > 0)
                {
                    loadConditions.Add("l.DRIVER IN @SelectedDrivers");
                    queryParams.Add("SelectedDrivers", selectedCodeList);
                }
                else if (reportSelection == "select_controllers" && selectedCodeList.Count > 0)
                {
                    loadConditions.Add("l.CONTROLLER IN @SelectedControllers");
                    queryParams.Add("SelectedControllers", selectedCodeList);
                }

                // 3. Fetch Fuel Query
                var dieselConditions = new List<string>();
                // Diesel orders follow the load filters, applied to dieseltrans: the order must
                // not be cancelled, ORDERDATE must fall in the inclusive range, and the truck is
                // identified by HORSEREGNO.
                dieselConditions.Add("d.CANCELORDER != 'Y'");
                dieselConditions.Add("d.ORDERDATE >= @StartDate");
                dieselConditions.Add("d.ORDERDATE <= @EndDate");

                // For diesel, 'own' also accepts orders whose SUBCODE is empty or null, which the
                // load filter does not.
                if (infoSelection == "own")
                {
                    dieselConditions.Add("(d.SUBCODE = '999999' OR d.SUBCODE = '' OR d.SUBCODE IS NULL OR d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
                }
                else if (infoSelection == "subs")
                {
                    dieselConditions.Add("(d.SUBCODE != '999999' AND d.SUBCODE != '' AND d.SUBCODE IS NOT NULL OR d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
                }

                // Site, type and group filters for diesel go only through the truck's truckinfo
                // row, since no dieseltrans column is compared here.
                if (infoSelection == "sites" && !string.IsNullOrWhiteSpace(siteCode))
                {
                    dieselConditions.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE SITECODE = @SiteCode)");
                }
                if (infoSelection == "vehicle_types" && !string.IsNullOrWhiteSpace(vehicleTypeCode))
                {
                    dieselConditions.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CATEGORY = @VehicleTypeCode)");
                }
                if (infoSelection == "driver_types" && !string.IsNullOrWhiteSpace(driverTypeCode))
                {
                    dieselConditions.Add("d.DRIVERNUMBER IN (SELECT DRIVERNO FROM drivers WHERE EMPLOYEETYPE = @DriverTypeCode)");
                }
                if (infoSelection == "vehicle_groups" && !string.IsNullOrWhiteSpace(vehGroupCode))
                {
                    dieselConditions.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroupCode)");
                }

                if (reportSelection == "select_vehicles" && selectedCodeList.Count > 0)
                {
                    dieselConditions.Add("d.HORSEREGNO IN @SelectedRegs");
                }
                else if (reportSelection == "select_drivers" && selectedCodeList.Count > 0)
                {
                    dieselConditions.Add("d.DRIVERNUMBER IN @SelectedDrivers");
                }
                else if (reportSelection == "select_controllers" && selectedCodeList.Count > 0)
                {
                    // Diesel controllers are matched through the truck's CONTROLLER column, while
                    // loads use the load's own CONTROLLER. A load and a fuel order for the same
                    // controller can therefore be selected by different rules.
                    dieselConditions.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CONTROLLER IN @SelectedControllers)");
                }

                // Branching based on reportType:
                if (reportType == "summary" || string.IsNullOrWhiteSpace(reportType))
                {
                    // Summary query
                    var loadSql = $@"
                    SELECT 
                        l.REGNO AS RegNo,
                        COALESCE(NULLIF(l.FLEETNO, ''), t.FLEETNO, l.REGNO) AS FleetNo,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS Turnover,
                        SUM(CASE 
                            WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 THEN (l.KILOOFFLOAD - l.KILOREADING) 
                            WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                            WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                            WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                            ELSE 0 
                        END) AS CapturedKm,
                        COUNT(l.LOADCONNO) AS LoadCount,
                        SUM(COALESCE(l.CINVTONS, 0)) AS TotalTons,
                        SUM(COALESCE(NULLIF(l.LOADGROSS, 0), l.CINVTONS, 0)) AS TotalGrossTons
                    FROM loadcons l
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    WHERE {string.Join(" AND ", loadConditions)}
                    GROUP BY l.REGNO, COALESCE(NULLIF(l.FLEETNO, ''), t.FLEETNO, l.REGNO)";

                    // Returns one row per registration and load fleet number, with summed turnover
                    // and tons and a CapturedKm per load. CapturedKm is the odometer difference
                    // when the start reading is positive, the offload reading is higher and the
                    // gap is under 50000; otherwise it is the first positive of TOTALKILO,
                    // kmstotal and kms, or 0. Example: readings 120000 and 120450 give 450 even if
                    // TOTALKILO says 500. Gross tons use LOADGROSS unless it is zero or null, and
                    // then fall back to CINVTONS.
                    var loadRows = (await connection.QueryAsync<LoadAggregationDto>(loadSql, queryParams)).ToList();

                    // Fetches the same loads again, one row each, ordered by truck, load date and
                    // load number. The odometer chain below walks this order, so changing it
                    // changes calculated kilometres.
                    var rawLoadsSql = $@"
                    SELECT 
                        l.LOADCONNO AS LoadConNo,
                        l.LOADEDDATE AS LoadedDate,
                        l.REGNO AS RegNo,
                        COALESCE(l.KILOREADING, 0) AS StartOdo,
                        COALESCE(l.KILOOFFLOAD, 0) AS EndOdo,
                        COALESCE(l.TOTALKILO, 0) AS TotalKilo
                    FROM loadcons l
                    WHERE {string.Join(" AND ", loadConditions)}
                    ORDER BY l.REGNO ASC, l.LOADEDDATE ASC, l.LOADCONNO ASC";

                    var rawLoads = (await connection.QueryAsync<RawLoadKiloDto>(rawLoadsSql, queryParams)).ToList();
                    // Grouping ignores case, so registrations that differ only in letter case form
                    // one chain; within a group the SQL order is kept.
                    var loadsByTruck = rawLoads.GroupBy(l => l.RegNo, StringComparer.OrdinalIgnoreCase)
                                               .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                    // For each registration, this finds the offload reading of the most recent
                    // non-cancelled load before StartDate that has a positive reading, ranked by
                    // load date, then offload date, then load number. The query ignores
                    // loadConditions and covers trucks outside the filter too; those entries are
                    // never looked up.
                    var priorOdoSql = $@"
                    SELECT REGNO, KILOOFFLOAD
                    FROM (
                        SELECT REGNO, KILOOFFLOAD,
                               ROW_NUMBER() OVER (PARTITION BY REGNO ORDER BY LOADEDDATE DESC, OFFLOADEDDATE DESC, LOADCONNO DESC) as rn
                        FROM loadcons
                        WHERE LOADEDDATE < @StartDate AND CANCEL != 'Y' AND KILOOFFLOAD > 0
                    ) sub
                    WHERE rn = 1";

                    var priorOdoRows = (await connection.QueryAsync<(string RegNo, int KiloOffLoad)>(priorOdoSql, queryParams)).ToList();
                    // When two registrations differ only by case, the first row returned wins.
                    var priorOdoByTruck = priorOdoRows.GroupBy(x => x.RegNo, StringComparer.OrdinalIgnoreCase)
                                                      .ToDictionary(g => g.Key, g => g.First().KiloOffLoad, StringComparer.OrdinalIgnoreCase);

                    // Calculated kilometres chain each load's offload reading to the previous one,
                    // so distance driven between loads counts as well. Example: with a prior
                    // reading of 100000 and loads ending at 100300 and 100700, the loads give 300
                    // and 400, a total of 700, even if the second load's own readings were 100400
                    // to 100700.
                    var calculatedKmByTruck = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in loadsByTruck)
                    {
                        var regNo = kvp.Key;
                        var orders = kvp.Value;
                        // A truck with no earlier load leaves priorOdo at 0, which rules out the
                        // chained case for its first load.
                        priorOdoByTruck.TryGetValue(regNo, out var priorOdo);
                        double totalCalcKm = 0;

                        foreach (var load in orders)
                        {
                            int productOdo = load.EndOdo;
                            double rowKm = 0;

                            // The chained difference is tried first, then the load's own start and
                            // end readings, then TOTALKILO. A gap of 50000 or more, a missing
                            // reading, or a reading lower than the previous one falls through to
                            // the next case. Unlike the SQL CapturedKm, this walk does not consult
                            // kmstotal or kms.
                            if (priorOdo > 0 && productOdo > priorOdo && productOdo - priorOdo < 50000)
                            {
                                rowKm = productOdo - priorOdo;
                            }
                            else if (load.EndOdo > load.StartOdo && load.StartOdo > 0 && load.EndOdo - load.StartOdo < 50000)
                            {
                                rowKm = load.EndOdo - load.StartOdo;
                            }
                            else if (load.TotalKilo > 0)
                            {
                                rowKm = load.TotalKilo;
                            }

                            totalCalcKm += rowKm;
                            // Only a positive offload reading moves the chain, so after a load
                            // without one, the next load is measured from the last known reading.
                            if (productOdo > 0)
                            {
                                priorOdo = productOdo;
                            }
                        }

                        // A truck without loads in range gets no entry here and reads as 0 later.
                        calculatedKmByTruck[regNo] = totalCalcKm;
                    }

                    // Diesel Query
                    var dieselSql = $@"
                    SELECT 
                        d.HORSEREGNO AS RegNo,
                        COALESCE(NULLIF(d.FLEETNO, ''), t.FLEETNO, d.HORSEREGNO) AS FleetNo,
                        SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) AS DieselCost,
                        SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END) AS DieselLiters,
                        
                        -- Prior Odo (Last before StartDate)
                        (SELECT d_prior.ODOREADING 
                         FROM dieseltrans d_prior 
                         WHERE d_prior.HORSEREGNO = d.HORSEREGNO 
                           AND d_prior.CANCELORDER != 'Y' 
                           AND d_prior.ORDERDATE < @StartDate 
                           AND d_prior.ODOREADING > 0 
                         ORDER BY d_prior.ORDERDATE DESC, d_prior.ORDERTIME DESC, d_prior.ODERNO DESC 
                         LIMIT 1) AS PriorOdo,

                        -- Min Odo in requested period
                        (SELECT d_first.ODOREADING 
                         FROM dieseltrans d_first 
                         WHERE d_first.HORSEREGNO = d.HORSEREGNO 
                           AND d_first.CANCELORDER != 'Y' 
                           AND d_first.ORDERDATE >= @StartDate AND d_first.ORDERDATE <= @EndDate 
                           AND d_first.ODOREADING > 0 
                         ORDER BY d_first.ORDERDATE ASC, d_first.ORDERTIME ASC, d_first.ODERNO ASC 
                         LIMIT 1) AS MinOdo,

                        -- Max Odo in requested period
                        (SELECT d_last.ODOREADING 
                         FROM dieseltrans d_last 
                         WHERE d_last.HORSEREGNO = d.HORSEREGNO 
                           AND d_last.CANCELORDER != 'Y' 
                           AND d_last.ORDERDATE >= @StartDate AND d_last.ORDERDATE <= @EndDate 
                           AND d_last.ODOREADING > 0 
                         ORDER BY d_last.ORDERDATE DESC, d_last.ORDERTIME DESC, d_last.ODERNO DESC 
                         LIMIT 1) AS MaxOdo,

                        COUNT(d.ODERNO) AS OrderCount
                    FROM dieseltrans d
                    LEFT JOIN truckinfo t ON d.HORSEREGNO = t.REGISTRATIONO
                    WHERE {string.Join(" AND ", dieselConditions)}
                    GROUP BY d.HORSEREGNO, COALESCE(NULLIF(d.FLEETNO, ''), t.FLEETNO, d.HORSEREGNO)";

                    // Returns one row per registration and order fleet number. Cost and litres use
                    // the invoiced figures when INVOICED is 'Y' and the ordered figures otherwise.
                    // PriorOdo is the last positive reading before StartDate. MinOdo and MaxOdo
                    // are the first and last positive readings in range, ordered by date, time and
                    // order number, so MaxOdo is the latest reading rather than the largest. The
                    // three subqueries apply none of the diesel conditions; they filter only on
                    // registration, cancellation, date and a positive reading.
                    var dieselRows = (await connection.QueryAsync<DieselAggregationDto>(dieselSql, queryParams)).ToList();

                    // Merge summary rows
                    var summaryRows = new List<RevenueVsFuelRowDto>();
                    // The summary covers the union of the filtered trucks, the trucks with
                    // matching loads and the trucks with matching diesel. A load or fuel order on
                    // a registration missing from the truck list still gets a row, only without
                    // metadata.
                    var allRegs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var tr in truckList)
                    {
                        if (!string.IsNullOrWhiteSpace(tr.RegNo))
                            allRegs.Add(tr.RegNo);
                    }
                    foreach (var l in loadRows)
                    {
                        if (!string.IsNullOrWhiteSpace(l.RegNo))
                            allRegs.Add(l.RegNo);
                    }
                    foreach (var d in dieselRows)
                    {
                        if (!string.IsNullOrWhiteSpace(d.RegNo))
                            allRegs.Add(d.RegNo);
                    }

                    // The load and diesel SQL groups by registration and fleet number, so one
                    // registration can return several rows. Their totals are combined here.
                    var loadsMap = loadRows.GroupBy(l => l.RegNo, StringComparer.OrdinalIgnoreCase)
                                           .ToDictionary(g => g.Key, g => new LoadAggregationDto
                                           {
                                               RegNo = g.First().RegNo,
                                               FleetNo = g.First().FleetNo,
                                               Turnover = g.Sum(x => x.Turnover),
                                               CapturedKm = g.Sum(x => x.CapturedKm),
                                               LoadCount = g.Sum(x => x.LoadCount),
                                               TotalTons = g.Sum(x => x.TotalTons),
                                               TotalGrossTons = g.Sum(x => x.TotalGrossTons)
                                           }, StringComparer.OrdinalIgnoreCase);
                    // PriorOdo, MinOdo and MaxOdo are taken from the first row, since the
                    // subqueries behind them depend only on the registration, unlike the summed
                    // values.
                    var dieselMap = dieselRows.GroupBy(d => d.RegNo, StringComparer.OrdinalIgnoreCase)
                                              .ToDictionary(g => g.Key, g => new DieselAggregationDto
                                              {
                                                  RegNo = g.First().RegNo,
                                                  FleetNo = g.First().FleetNo,
                                                  DieselCost = g.Sum(x => x.DieselCost),
                                                  DieselLiters = g.Sum(x => x.DieselLiters),
                                                  PriorOdo = g.First().PriorOdo,
                                                  MinOdo = g.First().MinOdo,
                                                  MaxOdo = g.First().MaxOdo,
                                                  OrderCount = g.Sum(x => x.OrderCount)
                                              }, StringComparer.OrdinalIgnoreCase);

                    // Each registration yields at most one row. A source with no data for it
                    // contributes zeros through the null-conditional defaults.
                    foreach (var reg in allRegs)
                    {
                        truckDict.TryGetValue(reg, out var meta);
                        loadsMap.TryGetValue(reg, out var l);
                        dieselMap.TryGetValue(reg, out var d);

                        decimal turnover = l?.Turnover ?? 0m;
                        double capturedKm = l?.CapturedKm ?? 0;
                        
                        // Determine TurnoverKm
                        calculatedKmByTruck.TryGetValue(reg, out var calculatedKm);
                        // A truck that has loads but no calculated figure falls back to the SQL
                        // captured kilometres. This happens, for example, when every reading
                        // failed and TOTALKILO was empty, because the SQL figure also consults
                        // kmstotal and kms.
                        if (calculatedKm <= 0 && l != null) calculatedKm = capturedKm;
                        // Any kiloMode other than 'calculated' takes the captured kilometres as
                        // the revenue distance.
                        double turnoverKm = kiloMode == "calculated" ? calculatedKm : capturedKm;
                        
                        decimal dieselCost = d != null ? (decimal)d.DieselCost : 0m;
                        double liters = d != null ? d.DieselLiters : 0;
                        
                        // Diesel Km calculated
                        int? priorOdo = d?.PriorOdo;
                        int? firstOdoInPeriod = d?.MinOdo;
                        int? lastOdoInPeriod = d?.MaxOdo;
                        
                        double dieselKm = 0;
                        // Diesel kilometres run from the last reading before the period to the
                        // latest reading in it; without a prior reading, the first reading in the
                        // period is the baseline. Example: a prior reading of 50000 and a latest
                        // reading of 53000 give 3000. A missing reading, or a latest reading not
                        // above the baseline, uses the revenue distance instead.
                        int? baselineOdo = priorOdo ?? firstOdoInPeriod;
                        if (baselineOdo.HasValue && lastOdoInPeriod.HasValue && lastOdoInPeriod.Value > baselineOdo.Value)
                        {
                            dieselKm = lastOdoInPeriod.Value - baselineOdo.Value;
                        }
                        else
                        {
                            dieselKm = turnoverKm;
                        }
                        if (dieselKm <= 0 && turnoverKm > 0) dieselKm = turnoverKm;

                        // Loaded distance is always the captured figure. In calculated mode, empty
                        // distance is the revenue distance minus loaded, floored at 0; in captured
                        // mode it is calculated minus captured when positive. Example: calculated
                        // 700 and captured 600 give 100 empty in both modes, while the revenue
                        // distance is 700 in one mode and 600 in the other.
                        double loadedKm = capturedKm;
                        double emptyKm;
                        if (kiloMode == "calculated")
                        {
                            emptyKm = Math.Max(0, turnoverKm - loadedKm);
                        }
                        else
                        {
                            emptyKm = calculatedKm > loadedKm ? calculatedKm - loadedKm : 0;
                        }
                        
                        // Revenue per revenue kilometre is rounded to cents; 50000 over 2500 km
                        // gives 20.00. When there are no loaded kilometres, the actual figure
                        // repeats this value instead of showing 0.
                        decimal cpk = turnoverKm > 0 ? Math.Round(turnover / (decimal)turnoverKm, 2) : 0m;
                        decimal actualCpk = loadedKm > 0 ? Math.Round(turnover / (decimal)loadedKm, 2) : cpk;
                        // Diesel cost per kilometre divides by the diesel distance, falls back to
                        // the revenue distance, and is 0 when both are 0.
                        decimal dieselCpk = dieselKm > 0 ? Math.Round(dieselCost / (decimal)dieselKm, 2) : 
                                           (turnoverKm > 0 ? Math.Round(dieselCost / (decimal)turnoverKm, 2) : 0m);
                        // Consumption is kilometres per litre, not litres per kilometre: 3000 km
                        // on 1000 litres gives 3.00.
                        double fuelConsumption = (liters > 0 && dieselKm > 0) ? Math.Round(dieselKm / liters, 2) : 0;

                        // Surplus is turnover minus diesel cost and can be negative. Diesel share
                        // is a percentage of turnover: 15000 on 50000 gives 30. It is 0 when
                        // turnover is zero or negative.
                        decimal surplus = turnover - dieselCost;
                        double dieselPerc = turnover > 0 ? Math.Round((double)(dieselCost / turnover) * 100, 2) : 0;

                        // Fleet number prefers truckinfo, then the load row, then the diesel row,
                        // and finally the registration itself. A null FLEETNO in truckinfo moves
                        // on to the next source.
                        string fleetNo = meta?.FleetNo ?? l?.FleetNo ?? d?.FleetNo ?? reg;
                        string crNumber = meta?.CrNumber ?? "";
                        // A truck missing from the filtered truck list has an empty CrNumber here
                        // and is never flagged, even when the own filter matched its loads by
                        // SUBCODE.
                        bool isOwnFleet = (crNumber == "999999");

                        // Trucks with no turnover, no revenue distance, no diesel cost and no
                        // litres are left out, so an unfiltered truck list does not produce a row
                        // for every idle vehicle. Diesel distance alone does not keep a row.
                        if (turnover != 0 || turnoverKm > 0 || dieselCost != 0 || liters > 0)
                        {
                            summaryRows.Add(new RevenueVsFuelRowDto
                            {
                                RegNo = reg,
                                FleetNo = fleetNo,
                                Turnover = turnover,
                                TurnoverKm = turnoverKm,
                                LoadedKm = loadedKm,
                                EmptyKm = emptyKm,
                                Cpk = cpk,
                                ActualCpk = actualCpk,
                                DieselCost = dieselCost,
                                DieselKm = dieselKm,
                                Liters = liters,
                                FuelConsumption = fuelConsumption,
                                DieselCpk = dieselCpk,
                                Surplus = surplus,
                                DieselPerc = dieselPerc,
                                IsOwnFleet = isOwnFleet,
                                LoadCount = l?.LoadCount ?? 0,
                                TotalTons = l?.TotalTons ?? 0,
                                TotalGrossTons = l?.TotalGrossTons ?? 0
                            });
                        }
                    }

                    // Sort by FleetNo
                    summaryRows = summaryRows.OrderBy(r => r.FleetNo, new NaturalStringComparer()).ToList();

                    // Totals
                    decimal totalTurnover = summaryRows.Sum(r => r.Turnover);
                    // Overall ratios are recomputed from the totals rather than averaged over
                    // per-truck ratios, so trucks with more kilometres weigh more. Example: 10000
                    // over 500 km gives 20.00 and 10000 over 1500 km gives 6.67, a mean of 13.33,
                    // but the overall figure is 20000 over 2000, or 10.00.
                    double totalTurnoverKm = summaryRows.Sum(r => r.TurnoverKm);
                    double totalLoadedKm = summaryRows.Sum(r => r.LoadedKm);
                    double totalEmptyKm = summaryRows.Sum(r => r.EmptyKm);
                    double totalTons = summaryRows.Sum(r => r.TotalTons);
                    double totalGrossTons = summaryRows.Sum(r => r.TotalGrossTons);

                    decimal totalDieselCost = summaryRows.Sum(r => r.DieselCost);
                    double totalDieselKm = summaryRows.Sum(r => r.DieselKm);
                    double totalLiters = summaryRows.Sum(r => r.Liters);

                    decimal totalSurplus = totalTurnover - totalDieselCost;
                    double totalDieselPerc = totalTurnover > 0 ? Math.Round((double)(totalDieselCost / totalTurnover) * 100, 2) : 0;

                    decimal overallCpk = totalTurnoverKm > 0 ? Math.Round(totalTurnover / (decimal)totalTurnoverKm, 2) : 0m;
                    // Unlike the per-truck value, the overall actual figure drops to 0 when there
                    // are no loaded kilometres instead of repeating the revenue figure.
                    decimal overallActualCpk = totalLoadedKm > 0 ? Math.Round(totalTurnover / (decimal)totalLoadedKm, 2) : 0m;
                    decimal overallDieselCpk = totalDieselKm > 0 ? Math.Round(totalDieselCost / (decimal)totalDieselKm, 2) : 
                                              (totalTurnoverKm > 0 ? Math.Round(totalDieselCost / (decimal)totalTurnoverKm, 2) : 0m);
                    double overallFuelConsumption = (totalLiters > 0 && totalDieselKm > 0) ? Math.Round(totalDieselKm / totalLiters, 2) : 0;

                    // Per-truck averages divide by the number of rows emitted, not by the number
                    // of trucks selected, so the idle trucks dropped above do not lower them.
                    // Kilometre averages round to whole numbers; money, litres and tons round to
                    // two places.
                    int totalVehicles = summaryRows.Count;
                    decimal avgPerTruckRevenue = totalVehicles > 0 ? Math.Round(totalTurnover / totalVehicles, 2) : 0m;
                    double avgPerTruckRevenueKm = totalVehicles > 0 ? Math.Round(totalTurnoverKm / totalVehicles, 0) : 0;
                    double avgPerTruckLoadedKm = totalVehicles > 0 ? Math.Round(totalLoadedKm / totalVehicles, 0) : 0;
                    double avgPerTruckEmptyKm = totalVehicles > 0 ? Math.Round(totalEmptyKm / totalVehicles, 0) : 0;
                    // The cost-per-kilometre, consumption and diesel-share entries of the average
                    // row hold the overall ratios rather than a per-truck division.
                    decimal avgPerTruckCostPerKm = overallCpk;
                    decimal avgPerTruckActualCostPerKm = overallActualCpk;
                    decimal avgPerTruckDieselCost = totalVehicles > 0 ? Math.Round(totalDieselCost / totalVehicles, 2) : 0m;
                    double avgPerTruckDieselKm = totalVehicles > 0 ? Math.Round(totalDieselKm / totalVehicles, 0) : 0;
                    double avgPerTruckLiters = totalVehicles > 0 ? Math.Round(totalLiters / totalVehicles, 2) : 0;
                    decimal avgPerTruckSurplus = totalVehicles > 0 ? Math.Round(totalSurplus / totalVehicles, 2) : 0m;
                    double avgPerTruckDieselPerc = totalDieselPerc;
                    double avgPerTruckTons = totalVehicles > 0 ? Math.Round(totalTons / totalVehicles, 2) : 0;
                    double avgPerTruckGrossTons = totalVehicles > 0 ? Math.Round(totalGrossTons / totalVehicles, 2) : 0;

                    var avgRow = new
                    {
                        RevenuePerTruck = avgPerTruckRevenue,
                        RevenuePerTruckKm = avgPerTruckRevenueKm,
                        LoadedKmPerTruck = avgPerTruckLoadedKm,
                        EmptyKmPerTruck = avgPerTruckEmptyKm,
                        CostPerKmRevTruckKm = avgPerTruckCostPerKm,
                        AverageActualCostPerKm = avgPerTruckActualCostPerKm,
                        DieselCostPerTruck = avgPerTruckDieselCost,
                        DieselKmPerTruck = avgPerTruckDieselKm,
                        LitersPerTruck = avgPerTruckLiters,
                        DieselPerKmRevTruckKm = overallFuelConsumption,
                        CostPerKmRevTruckKmDiesel = overallDieselCpk,
                        SurplusPerTruck = avgPerTruckSurplus,
                        DieselPerc = avgPerTruckDieselPerc,
                        AverageKgsPerTruck = avgPerTruckTons,
                        AverageGrossKgsPerTruck = avgPerTruckGrossTons
                    };

                    // Sum uses the same keys as Avg but carries plain totals together with the
                    // overall ratios, so its per-truck-named fields hold whole-report figures.
                    var response = new
                    {
                        Type = "summary",
                        KiloMode = kiloMode,
                        StartDate = start,
                        EndDate = end,
                        Summary = new RevenueVsFuelSummaryDto
                        {
                            TotalVehicles = totalVehicles,
                            TotalTurnover = totalTurnover,
                            TotalTurnoverKm = totalTurnoverKm,
                            TotalLoadedKm = totalLoadedKm,
                            TotalEmptyKm = totalEmptyKm,
                            OverallCpk = overallCpk,
                            OverallActualCpk = overallActualCpk,
                            TotalDieselCost = totalDieselCost,
                            TotalDieselKm = totalDieselKm,
                            TotalLiters = totalLiters,
                            OverallFuelConsumption = overallFuelConsumption,
                            OverallDieselCpk = overallDieselCpk,
                            TotalSurplus = totalSurplus,
                            OverallDieselPerc = totalDieselPerc,
                            StartDate = start,
                            EndDate = end,
                            KiloMode = kiloMode
                        },
                        Rows = summaryRows,
                        Sum = new
                        {
                            TotalTrucks = totalVehicles,
                            RevenuePerTruck = totalTurnover,
                            RevenuePerTruckKm = totalTurnoverKm,
                            LoadedKmPerTruck = totalLoadedKm,
                            EmptyKmPerTruck = totalEmptyKm,
                            CostPerKmRevTruckKm = overallCpk,
                            AverageActualCostPerKm = overallActualCpk,
                            DieselCostPerTruck = totalDieselCost,
                            DieselKmPerTruck = totalDieselKm,
                            LitersPerTruck = totalLiters,
                            DieselPerKmRevTruckKm = overallFuelConsumption,
                            CostPerKmRevTruckKmDiesel = overallDieselCpk,
                            SurplusPerTruck = totalSurplus,
                            DieselPerc = totalDieselPerc,
                            AverageKgsPerTruck = totalTons,
                            AverageGrossKgsPerTruck = totalGrossTons
                        },
                        Avg = avgRow
                    };

                    return Ok(response);
                }
                else if (reportType == "detail_loads")
                {
                    // Fetches each load with fleet, driver, contract route and invoice fields, in
                    // the same truck, date and load-number order as the summary walk; the odometer
                    // chain below depends on that order. DriverName falls back to the driver
                    // number, and Route falls back to the short description and then to the
                    // contract number as text.
                    var rawLoadsSql = $@"
                    SELECT 
                        l.LOADCONNO AS LoadConNo,
                        l.LOADEDDATE AS LoadedDate,
                        l.OFFLOADEDDATE AS OffloadedDate,
                        l.REGNO AS RegNo,
                        COALESCE(NULLIF(l.FLEETNO, ''), t.FLEETNO, l.REGNO) AS FleetNo,
                        l.DRIVER AS DriverNo,
                        COALESCE(dr.FULLNAMES, l.DRIVER) AS DriverName,
                        CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, '')) AS DriverFullName,
                        CONCAT(COALESCE(l.LOADINGST1, '00:00'), ' / ', COALESCE(l.OFFLOADINGST1, '00:00')) AS RouteTimes,
                        COALESCE(con.CONTRACTNAME, con.SHORTDESC, CAST(l.CONTRACTNO AS CHAR)) AS Route,
                        COALESCE(l.CINVTONS, 0) AS Tons,
                        COALESCE(NULLIF(l.LOADGROSS, 0), l.CINVTONS, 0) AS GrossTons,
                        COALESCE(l.CINVRATE, 0) AS Rate,
                        COALESCE(l.CINVSUBT, 0) AS Turnover,
                        COALESCE(l.KILOREADING, 0) AS StartOdo,
                        COALESCE(l.KILOOFFLOAD, 0) AS EndOdo,
                        COALESCE(l.TOTALKILO, 0) AS TotalKilo,
                        COALESCE(l.CINVOICED, '') AS Invoiced,
                        COALESCE(l.CINVOICENO, '') AS InvoiceNo
                    FROM loadcons l
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN contracts con ON l.CONTRACTNO = con.CONTRACTNO
                    LEFT JOIN drivers dr ON l.DRIVER = dr.DRIVERNO
                    WHERE {string.Join(" AND ", loadConditions)}
                    ORDER BY l.REGNO ASC, l.LOADEDDATE ASC, l.LOADCONNO ASC";

                    var allLoads = (await connection.QueryAsync<DetailLoadRowRawDto>(rawLoadsSql, queryParams)).ToList();

                    // Uses the same prior-reading query as the summary branch: the offload reading
                    // of each truck's latest load before StartDate.
                    var priorOdoSql = $@"
                    SELECT REGNO, KILOOFFLOAD
                    FROM (
                        SELECT REGNO, KILOOFFLOAD,
                               ROW_NUMBER() OVER (PARTITION BY REGNO ORDER BY LOADEDDATE DESC, OFFLOADEDDATE DESC, LOADCONNO DESC) as rn
                        FROM loadcons
                        WHERE LOADEDDATE < @StartDate AND CANCEL != 'Y' AND KILOOFFLOAD > 0
                    ) sub
                    WHERE rn = 1";

                    var priorOdoRows = (await connection.QueryAsync<(string RegNo, int KiloOffLoad)>(priorOdoSql, queryParams)).ToList();
                    var priorOdoByTruck = priorOdoRows.GroupBy(x => x.RegNo, StringComparer.OrdinalIgnoreCase)
                                                      .ToDictionary(g => g.Key, g => g.First().KiloOffLoad, StringComparer.OrdinalIgnoreCase);

                    var vehicleGroups = new List<DetailLoadsVehicleGroupDto>();
                    // GroupBy keeps groups in order of first appearance and rows in SQL order. The
                    // groups are sorted by fleet number afterwards.
                    var groupedByTruck = allLoads.GroupBy(o => o.RegNo, StringComparer.OrdinalIgnoreCase);

                    foreach (var truckGroup in groupedByTruck)
                    {
                        var regNo = truckGroup.Key;
                        var orders = truckGroup.ToList();
                        // Fleet number comes from the first load in the group, which the SQL has
                        // already resolved from the load, then the truck, then the registration.
                        var fleetNo = orders.FirstOrDefault()?.FleetNo ?? regNo;

                        priorOdoByTruck.TryGetValue(regNo, out var priorOdoVal);
                        // currentProdOdo carries the last positive offload reading through the
                        // truck's loads, seeded with the pre-period reading or 0.
                        int currentProdOdo = priorOdoVal;

                        var items = new List<DetailLoadItemDto>();

                        foreach (var rawO in orders)
                        {
                            // Captured kilometres per load use the load's own readings when valid
                            // and under 50000 apart, then TOTALKILO, else 0. This branch does not
                            // read kmstotal or kms.
                            double rowCapturedKm = 0;
                            if (rawO.EndOdo > rawO.StartOdo && rawO.StartOdo > 0 && rawO.EndOdo - rawO.StartOdo < 50000)
                                rowCapturedKm = rawO.EndOdo - rawO.StartOdo;
                            else if (rawO.TotalKilo > 0) rowCapturedKm = rawO.TotalKilo;

                            int productStartOdo;
                            int productEndOdo = rawO.EndOdo;
                            double rowCalculatedKm = 0;
                            double rowCalcEmpty = 0;

                            if (kiloMode == "calculated")
                            {
                                // With no earlier reading, the load's own start reading seeds the
                                // chain. The digit-count check rejects a chained difference when
                                // the two readings have different lengths. Example: 99950 to
                                // 100200 has lengths 5 and 6, so the load's own start and end
                                // readings are used instead.
                                productStartOdo = currentProdOdo > 0 ? currentProdOdo : rawO.StartOdo;
                                int priorLength = productEndOdo.ToString().Length;
                                int currentLength = productStartOdo.ToString().Length;

                                // Each fallback also resets the displayed start reading to the
                                // load's own, so StartKm and EndKm show the readings the distance
                                // came from. When every case fails, the distance is 0 and StartKm
                                // keeps the chained value.
                                if (priorLength == currentLength && productEndOdo > productStartOdo && productEndOdo - productStartOdo < 50000)
                                {
                                    rowCalculatedKm = productEndOdo - productStartOdo;
                                }
                                else if (rawO.EndOdo > rawO.StartOdo && rawO.StartOdo > 0 && rawO.EndOdo - rawO.StartOdo < 50000)
                                {
                                    rowCalculatedKm = rawO.EndOdo - rawO.StartOdo;
                                    productStartOdo = rawO.StartOdo;
                                }
                                else if (rawO.TotalKilo > 0)
                                {
                                    rowCalculatedKm = rawO.TotalKilo;
                                    productStartOdo = rawO.StartOdo;
                                }

                                // The chain advances only on a positive offload reading.
                                if (productEndOdo > 0) currentProdOdo = productEndOdo;

                                // Loaded kilometres are capped at the calculated distance, which
                                // keeps the empty distance from going below zero. Example:
                                // captured 500 and calculated 400 give 400 loaded and 0 empty;
                                // captured 300 and calculated 400 give 100 empty.
                                if (rowCapturedKm > rowCalculatedKm && rowCalculatedKm > 0)
                                {
                                    rowCapturedKm = rowCalculatedKm;
                                }

                                rowCalcEmpty = Math.Max(0, rowCalculatedKm - rowCapturedKm);
                            }
                            else
                            {
                                // In captured mode the total is the load's own distance. Empty
                                // kilometres are the gap from the previous load's offload reading
                                // to this load's start, counted when positive and under 50000.
                                // Example: a previous end of 100300 and a start of 100400 give 100
                                // empty.
                                productStartOdo = rawO.StartOdo;
                                productEndOdo = rawO.EndOdo;
                                rowCalculatedKm = rowCapturedKm;

                                if (currentProdOdo > 0 && rawO.StartOdo > currentProdOdo && rawO.StartOdo - currentProdOdo < 50000)
                                {
                                    rowCalcEmpty = rawO.StartOdo - currentProdOdo;
                                }

                                if (productEndOdo > 0)
                                    currentProdOdo = productEndOdo;
                            }

                            // The per-load rate divides turnover by the total distance for the
                            // current mode and is 0 when that distance is 0.
                            decimal itemCpk = rowCalculatedKm > 0 ? Math.Round(rawO.Turnover / (decimal)rowCalculatedKm, 2) : 0m;
                            // A load is marked '*' as invoiced when CINVOICED is 'Y' or when any
                            // invoice number is present.
                            string invFlag = (rawO.Invoiced == "Y" || !string.IsNullOrWhiteSpace(rawO.InvoiceNo)) ? "*" : "";

                            // EmployeeName prefers the trimmed first names and surname. When that
                            // text is blank (a single space when both names are missing), it falls
                            // back to FULLNAMES or the driver number.
                            items.Add(new DetailLoadItemDto
                            {
                                LoadConNo = rawO.LoadConNo,
                                LoadDate = rawO.LoadedDate,
                                EmpCode = rawO.DriverNo,
                                EmployeeName = !string.IsNullOrWhiteSpace(rawO.DriverFullName?.Trim()) ? rawO.DriverFullName.Trim() : rawO.DriverName,
                                Route = rawO.Route,
                                TimeEmpty = "00:00",
                                TimeLoaded = "00:00",
                                Tons = rawO.Tons,
                                GrossTons = rawO.GrossTons,
                                Rate = rawO.Rate,
                                Turnover = rawO.Turnover,
                                StartKm = productStartOdo,
                                EndKm = productEndOdo,
                                TotalKm = rowCalculatedKm,
                                LoadedKm = rowCapturedKm,
                                EmptyKm = rowCalcEmpty,
                                Cpk = itemCpk,
                                Inv = invFlag
                            });
                        }

                        decimal truckTurnover = items.Sum(i => i.Turnover);
                        double truckCapturedKm = items.Sum(i => i.LoadedKm);
                        // Truck totals follow the per-load rules. In calculated mode, the total is
                        // the sum of calculated distances and empty is that total minus loaded,
                        // floored at 0. In captured mode, empty is the sum of the gaps and the
                        // total is loaded plus empty.
                        double truckEmptyKmSum = kiloMode == "calculated" 
                            ? Math.Max(0, items.Sum(i => i.TotalKm) - truckCapturedKm) 
                            : items.Sum(i => i.EmptyKm);
                        
                        double truckTotalKmCalc = kiloMode == "calculated" 
                            ? items.Sum(i => i.TotalKm) 
                            : truckCapturedKm + truckEmptyKmSum;

                        // Here the actual rate is 0 when there are no loaded kilometres, unlike
                        // the summary, which falls back to the revenue rate.
                        decimal truckCpk = truckTotalKmCalc > 0 ? Math.Round(truckTurnover / (decimal)truckTotalKmCalc, 2) : 0m;
                        decimal truckActualCpk = truckCapturedKm > 0 ? Math.Round(truckTurnover / (decimal)truckCapturedKm, 2) : 0m;

                        vehicleGroups.Add(new DetailLoadsVehicleGroupDto
                        {
                            RegNo = regNo,
                            FleetNo = fleetNo,
                            LoadCount = items.Count,
                            TotalTons = items.Sum(i => i.Tons),
                            TotalGrossTons = items.Sum(i => i.GrossTons),
                            Turnover = truckTurnover,
                            TotalKm = truckTotalKmCalc,
                            LoadedKm = truckCapturedKm,
                            EmptyKm = truckEmptyKmSum,
                            Cpk = truckCpk,
                            ActualCpk = truckActualCpk,
                            Loads = items
                        });
                    }

                    // Uses the same NaturalStringComparer ordering as the summary rows.
                    vehicleGroups = vehicleGroups.OrderBy(g => g.FleetNo, new NaturalStringComparer()).ToList();

                    decimal totalTurnover = vehicleGroups.Sum(g => g.Turnover);
                    double totalKmRev = vehicleGroups.Sum(g => g.TotalKm);
                    double totalLoaded = vehicleGroups.Sum(g => g.LoadedKm);
                    double totalEmpty = vehicleGroups.Sum(g => g.EmptyKm);

                    decimal overallCpk = totalKmRev > 0 ? Math.Round(totalTurnover / (decimal)totalKmRev, 2) : 0m;
                    decimal overallActualCpk = totalLoaded > 0 ? Math.Round(totalTurnover / (decimal)totalLoaded, 2) : 0m;
                    // Empty ratio is empty kilometres as a percentage of the total; 150 of 1000 km
                    // gives 15.
                    double emptyRatio = totalKmRev > 0 ? Math.Round(totalEmpty / totalKmRev * 100, 2) : 0;

                    var response = new
                    {
                        Type = "detail_loads",
                        KiloMode = kiloMode,
                        StartDate = start,
                        EndDate = end,
                        TotalVehiclesInReport = vehicleGroups.Count,
                        TotalLoadsInReport = vehicleGroups.Sum(g => g.LoadCount),
                        OverallTurnover = totalTurnover,
                        OverallTotalKm = totalKmRev,
                        OverallLoadedKm = totalLoaded,
                        OverallEmptyKm = totalEmpty,
                        OverallEmptyRatio = emptyRatio,
                        OverallCpk = overallCpk,
                        OverallActualCpk = overallActualCpk,
                        TotalTons = vehicleGroups.Sum(g => g.TotalTons),
                        TotalGrossTons = vehicleGroups.Sum(g => g.TotalGrossTons),
                        VehicleGroups = vehicleGroups
                    };

                    return Ok(response);
                }
                else if (reportType == "detail_diesel")
                {
                    // Returns one row per non-cancelled order in range, using invoiced litres,
                    // price and amount when INVOICED is 'Y'. Within a truck and day, orders with a
                    // positive reading sort by that reading, and orders without one go last
                    // through the large substitute value, followed by time and order number. The
                    // consumption walk below relies on this order.
                    var ordersSql = $@"
                    SELECT 
                        COALESCE(d.ODERNO, 0) AS OrderNo,
                        d.ORDERDATE AS OrderDate,
                        d.ORDERTIME AS OrderTime,
                        d.HORSEREGNO AS RegNo,
                        COALESCE(NULLIF(d.FLEETNO, ''), t.FLEETNO, d.HORSEREGNO) AS FleetNo,
                        COALESCE(dep.DEPOTNAME, 'Depot') AS DepotName,
                        COALESCE(s.CRNAME, dep.DEPOTNAME, 'Supplier') AS SupplierName,
                        COALESCE(CAST(d.DRIVERNUMBER AS CHAR), '') AS DriverNo,
                        COALESCE(dr.FULLNAMES, CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, '')), CAST(d.DRIVERNUMBER AS CHAR), '') AS DriverName,
                        COALESCE(d.ODOREADING, 0) AS OdometerReading,
                        CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                        CASE WHEN d.INVOICED = 'Y' THEN d.INVOICECOSTPRICE ELSE d.ORDERCOSTPRICE END AS CostPrice,
                        CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END AS TotalAmount,
                        COALESCE(d.fuelfulltype, 0) AS FuelFullType,
                        COALESCE(d.INVOICED, 'N') AS InvoicedStatus
                    FROM dieseltrans d
                    LEFT JOIN truckinfo t ON d.HORSEREGNO = t.REGISTRATIONO
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    LEFT JOIN subgeneralinfo s ON d.SUBCODE = s.CRNUMBER
                    LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    WHERE {string.Join(" AND ", dieselConditions)}
                    ORDER BY d.HORSEREGNO ASC, d.ORDERDATE ASC, CASE WHEN d.ODOREADING > 0 THEN d.ODOREADING ELSE 99999999 END ASC, d.ORDERTIME ASC, d.ODERNO ASC";

                    var allOrders = (await connection.QueryAsync<DetailFuelRowRawDto>(ordersSql, queryParams)).ToList();

                    // This picks readings on each truck's last fill day before StartDate. Several
                    // fills that day give several rows, ordered latest first, and only the first
                    // row per truck is kept below.
                    var priorOdoSql = $@"
                    SELECT d.HORSEREGNO, d.ODOREADING
                    FROM dieseltrans d
                    INNER JOIN (
                        SELECT HORSEREGNO, MAX(ORDERDATE) as MaxDate
                        FROM dieseltrans
                        WHERE ORDERDATE < @StartDate AND CANCELORDER != 'Y' AND ODOREADING > 0
                        GROUP BY HORSEREGNO
                    ) d2 ON d.HORSEREGNO = d2.HORSEREGNO AND d.ORDERDATE = d2.MaxDate
                    WHERE d.CANCELORDER != 'Y' AND d.ODOREADING > 0
                    ORDER BY d.HORSEREGNO ASC, d.ODOREADING DESC, d.ORDERTIME DESC, d.ODERNO DESC";

                    // Under this ordering, First keeps for each truck the row with the highest
                    // reading on that day, with ties broken by later time and then order number.
                    var priorOdoRows = (await connection.QueryAsync<(string RegNo, int OdoReading)>(priorOdoSql, queryParams)).ToList();
                    var priorOdoByTruck = priorOdoRows.GroupBy(x => x.RegNo, StringComparer.OrdinalIgnoreCase)
                                                      .ToDictionary(g => g.Key, g => g.First().OdoReading, StringComparer.OrdinalIgnoreCase);

                    var vehicleGroups = new List<DetailDieselVehicleGroupDto>();
                    var groupedByTruck = allOrders.GroupBy(o => o.RegNo, StringComparer.OrdinalIgnoreCase);

                    foreach (var truckGroup in groupedByTruck)
                    {
                        var regNo = truckGroup.Key;
                        var orders = truckGroup.ToList();
                        var fleetNo = orders.FirstOrDefault()?.FleetNo ?? regNo;

                        priorOdoByTruck.TryGetValue(regNo, out var priorOdoVal);
                        // Two baselines run per truck. priorOdoVal is the last positive reading of
                        // any order and feeds the per-order distance. lastFullFillOdo is the
                        // reading at the last full fill and feeds consumption. Both start from the
                        // pre-period reading, or 0 when the truck has none.
                        double currentAccumulatedLiters = 0;
                        int lastFullFillOdo = priorOdoVal;

                        var items = new List<DetailDieselItemDto>();

                        foreach (var rawO in orders)
                        {
                            // Any FuelFullType other than 1 becomes 0, and 0 counts as a full
                            // fill; only 1 marks a partial fill.
                            int fuelFullTypeNormalized = rawO.FuelFullType == 1 ? 1 : 0;
                            bool isFullFill = (fuelFullTypeNormalized == 0);

                            int startOdo = priorOdoVal;
                            int endOdo = rawO.OdometerReading;
                            int calcTotalKm = 0;

                            // The per-order distance is the gap from the previous reading. It
                            // counts only when a previous reading exists, the new one is higher
                            // and the gap is under 50000; otherwise it is 0.
                            if (startOdo > 0 && endOdo > startOdo && endOdo - startOdo < 50000)
                            {
                                calcTotalKm = endOdo - startOdo;
                            }

                            double rowKmL = 0;
                            // Once a full-fill baseline exists, every order's litres accumulate,
                            // and a full fill closes the segment: kilometres since the last full
                            // fill divided by all litres since then. Example: with a baseline of
                            // 10000, a partial fill of 100 L at 10300 and a full fill of 200 L at
                            // 10900 give 900 km over 300 L. The full fill shows 3.00 km/L and the
                            // partial fill shows 0.
                            if (lastFullFillOdo > 0)
                            {
                                currentAccumulatedLiters += rawO.Liters;
                                if (isFullFill)
                                {
                                    // When the segment gap is invalid (missing, not higher, or
                                    // 50000 or more), the order's own distance from the previous
                                    // reading is used instead.
                                    int totalSegmentKm = endOdo > 0 && endOdo > lastFullFillOdo && endOdo - lastFullFillOdo < 50000 ? (endOdo - lastFullFillOdo) : calcTotalKm;
                                    
                                    if (totalSegmentKm > 0 && currentAccumulatedLiters > 0)
                                    {
                                        rowKmL = Math.Round(totalSegmentKm / currentAccumulatedLiters, 2);
                                    }

                                    // A full fill without an odometer keeps the old baseline and
                                    // its litres, so the next segment covers all litres since it.
                                    if (endOdo > 0)
                                    {
                                        lastFullFillOdo = endOdo;
                                        currentAccumulatedLiters = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Before any baseline exists, a full fill with a reading only sets
                                // the baseline, reports 0 and resets the litres, so litres from
                                // partial fills recorded before it are discarded. Orders without a
                                // reading add nothing.
                                if (endOdo > 0)
                                {
                                    if (isFullFill)
                                    {
                                        lastFullFillOdo = endOdo;
                                        currentAccumulatedLiters = 0;
                                    }
                                    else
                                    {
                                        currentAccumulatedLiters += rawO.Liters;
                                    }
                                }
                            }

                            // StartKm is the previous reading, not the start of the segment used
                            // for KmL, so a row's TotalKm and KmL can describe different spans.
                            items.Add(new DetailDieselItemDto
                            {
                                OrderNo = rawO.OrderNo,
                                OrderDate = rawO.OrderDate,
                                EmpCode = rawO.DriverNo,
                                EmployeeName = rawO.DriverName,
                                Depot = rawO.DepotName,
                                Supplier = rawO.SupplierName,
                                Liters = rawO.Liters,
                                Rate = rawO.CostPrice,
                                DieselCost = rawO.TotalAmount,
                                StartKm = startOdo,
                                EndKm = endOdo,
                                TotalKm = calcTotalKm,
                                KmL = rowKmL,
                                FuelFullType = fuelFullTypeNormalized,
                                IsFullFill = isFullFill
                            });

                            // The per-order baseline moves only on a positive reading. An order
                            // without one shows EndKm 0, and the next order measures from the
                            // earlier reading.
                            if (endOdo > 0)
                            {
                                priorOdoVal = endOdo;
                            }
                        }

                        int orderCount = items.Count;
                        double totalLiters = items.Sum(i => i.Liters);
                        decimal totalDieselCostVal = items.Sum(i => i.DieselCost);
                        // Truck distance is the sum of the per-order gaps, so gaps rejected by the
                        // 50000 rule and orders without readings add nothing. Cost per kilometre
                        // and consumption both divide by this sum.
                        int totalKmCalc = items.Sum(i => i.TotalKm);

                        decimal groupCostPerKm = totalKmCalc > 0 ? Math.Round(totalDieselCostVal / totalKmCalc, 2) : 0m;
                        double groupFuelConsumption = (totalLiters > 0 && totalKmCalc > 0) ? Math.Round(totalKmCalc / totalLiters, 2) : 0;

                        vehicleGroups.Add(new DetailDieselVehicleGroupDto
                        {
                            RegNo = regNo,
                            FleetNo = fleetNo,
                            OrderCount = orderCount,
                            TotalLiters = totalLiters,
                            TotalDieselCost = totalDieselCostVal,
                            TotalKm = totalKmCalc,
                            CostPerKm = groupCostPerKm,
                            FuelConsumption = groupFuelConsumption,
                            Orders = items
                        });
                    }

                    vehicleGroups = vehicleGroups.OrderBy(g => g.FleetNo, new NaturalStringComparer()).ToList();

                    // Overall diesel figures sum the truck groups, so the overall distance is the
                    // sum of per-order gaps across all trucks.
                    double overallLiters = vehicleGroups.Sum(g => g.TotalLiters);
                    decimal overallCost = vehicleGroups.Sum(g => g.TotalDieselCost);
                    double overallKmCalc = vehicleGroups.Sum(g => g.TotalKm);

                    decimal overallCostPerKm = overallKmCalc > 0 ? Math.Round(overallCost / (decimal)overallKmCalc, 2) : 0m;
                    // Overall consumption checks only the litres; with litres but no kilometres
                    // the division gives 0.
                    double overallFuelConsumption = overallLiters > 0 ? Math.Round(overallKmCalc / overallLiters, 2) : 0;

                    var response = new
                    {
                        Type = "detail_diesel",
                        KiloMode = kiloMode,
                        StartDate = start,
                        EndDate = end,
                        TotalVehiclesInReport = vehicleGroups.Count,
                        TotalOrdersInReport = vehicleGroups.Sum(g => g.OrderCount),
                        OverallLiters = overallLiters,
                        OverallDieselCost = overallCost,
                        OverallTotalKm = overallKmCalc,
                        OverallCostPerKm = overallCostPerKm,
                        OverallFuelConsumption = overallFuelConsumption,
                        VehicleGroups = vehicleGroups
                    };

                    return Ok(response);
                }


                // Reached for any reportType other than summary, blank, detail_loads or
                // detail_diesel. By this point the truck query has already run.
                return BadRequest(new { error = $"Unsupported report type: {reportType}" });
            }
            finally
            {
                // The try has no catch, so a query failure propagates to the caller. This block
                // and the using declaration both dispose the connection.
                if (connection != null)
                    connection.Dispose();
            }
        }

        /// <summary>
        /// Returns one truck's loads and fuel orders for a date range, with per-row kilometres and
        /// a summary. The truck is identified by registration, fleet number or both; a row matches
        /// when either matches, and an empty fleet number disables the fleet match. The load walk
        /// follows the calculated and captured rules of detail_loads but takes its fallback
        /// distances from the SQL columns. The fuel walk follows detail_diesel but without the
        /// 50000 limit. Unlike GetReport, a reversed date range is not rejected; it simply matches
        /// no loads or orders.
        /// </summary>
        [HttpGet("vehicle-detail")]
        public async Task<IActionResult> GetVehicleDetail(
            [FromQuery] string? regNo = null,
            [FromQuery] string? fleetNo = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string kiloMode = "calculated")
        {
            // At least one identifier is required. When only a fleet number is given, the
            // registration parameter is an empty string.
            if (string.IsNullOrWhiteSpace(regNo) && string.IsNullOrWhiteSpace(fleetNo))
                return BadRequest(new { error = "Registration Number or Fleet Number is required" });

            // The date defaults match GetReport: the current month when dates are missing.
            var today = DateTime.Today;
            var start = startDate ?? new DateTime(today.Year, today.Month, 1);
            var end = endDate ?? new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));

            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                connection.Open();

                // The same trimmed values are used in every query and returned in the response.
                var cleanReg = regNo?.Trim() ?? "";
                var cleanFleet = fleetNo?.Trim() ?? "";

                // 1. Fetch Loads for vehicle
                var loadsSql = @"
                SELECT 
                    l.LOADCONNO AS LoadConNo,
                    l.LOADEDDATE AS LoadedDate,
                    l.OFFLOADEDDATE AS OffloadedDate,
                    l.REGNO AS RegNo,
                    l.FLEETNO AS FleetNo,
                    l.DEBCODE AS DebCode,
                    COALESCE(c.DEB_NAME, l.DEBCODE) AS ClientName,
                    l.CONTRACTNO AS ContractNo,
                    COALESCE(con.CONTRACTNAME, CAST(l.CONTRACTNO AS CHAR)) AS ContractName,
                    l.DRIVER AS DriverNo,
                    COALESCE(dr.FULLNAMES, l.DRIVER) AS DriverName,
                    l.LOADINGST AS Origin,
                    l.OFFLOADINGST AS Destination,
                    COALESCE(l.CINVTONS, 0) AS Tonnage,
                    COALESCE(NULLIF(l.LOADGROSS, 0), l.CINVTONS, 0) AS GrossTonnage,
                    COALESCE(l.CINVRATE, 0) AS Rate,
                    COALESCE(l.CINVSUBT, 0) AS Turnover,
                    COALESCE(l.KILOREADING, 0) AS StartOdo,
                    COALESCE(l.KILOOFFLOAD, 0) AS EndOdo,
                    CASE 
                        WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 THEN (l.KILOOFFLOAD - l.KILOREADING) 
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END AS CapturedKm,
                    CASE 
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END AS CalculatedKm,
                    l.COMPLETED AS CompletedStatus,
                    COALESCE(l.CINVOICED, '') AS Invoiced,
                    COALESCE(l.CINVOICENO, '') AS InvoiceNo
                FROM loadcons l
                LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                LEFT JOIN contracts con ON l.CONTRACTNO = con.CONTRACTNO
                LEFT JOIN drivers dr ON l.DRIVER = dr.DRIVERNO
                WHERE (l.REGNO = @RegNo OR (@FleetNo <> '' AND l.FLEETNO = @FleetNo))
                  AND l.CANCEL != 'Y'
                  AND l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate
                ORDER BY l.LOADEDDATE ASC, l.LOADCONNO ASC";

                // Loads come oldest first by date and load number, the order the odometer walk
                // needs. CapturedKm arrives with the same fallback chain as the summary SQL, and
                // CalculatedKm with only TOTALKILO, kmstotal or kms; the walk below overwrites
                // both.
                var loads = (await connection.QueryAsync<VehicleLoadDetailDto>(loadsSql, new { RegNo = cleanReg, FleetNo = cleanFleet, StartDate = start, EndDate = end })).ToList();

                // 2. Fetch Prior Odometer before start date
                var priorOdoSql = @"
                SELECT l.KILOOFFLOAD
                FROM loadcons l
                WHERE (l.REGNO = @RegNo OR (@FleetNo <> '' AND l.FLEETNO = @FleetNo))
                  AND l.CANCEL != 'Y'
                  AND l.LOADEDDATE < @StartDate
                  AND l.KILOOFFLOAD > 0
                ORDER BY l.LOADEDDATE DESC, l.OFFLOADEDDATE DESC, l.LOADCONNO DESC
                LIMIT 1";

                // Fetches the latest positive offload reading before StartDate for the same
                // identifiers, or 0 when there is none.
                var priorOdo = await connection.ExecuteScalarAsync<int?>(priorOdoSql, new { RegNo = cleanReg, FleetNo = cleanFleet, StartDate = start }) ?? 0;

                // Calculated mode chains through priorOdoCalc, while captured mode advances
                // priorOdo itself, so the two walks keep separate state.
                int priorOdoCalc = priorOdo;
                foreach (var load in loads)
                {
                    double capturedKm = 0;
                    // Captured distance uses the load's own readings when valid; otherwise it
                    // takes the SQL CapturedKm, which already covers that case plus TOTALKILO,
                    // kmstotal and kms.
                    if (load.EndOdo > load.StartOdo && load.StartOdo > 0 && load.EndOdo - load.StartOdo < 50000)
                    {
                        capturedKm = load.EndOdo - load.StartOdo;
                    }
                    else if (load.CapturedKm > 0)
                    {
                        capturedKm = load.CapturedKm;
                    }

                    int productOdo = load.EndOdo;
                    int productStartOdo;
                    double calcKmVal = 0;
                    double calcEmptyKmVal = 0;

                    if (kiloMode == "calculated")
                    {
                        // Chains the same way as detail_loads. The start is seeded from the
                        // previous offload reading or the load's own start, and chained gaps that
                        // change digit count or reach 50000 are rejected. The fallbacks are then
                        // the load's own readings and finally the SQL captured figure.
                        productStartOdo = priorOdoCalc > 0 ? priorOdoCalc : load.StartOdo;
                        int priorLength = productOdo.ToString().Length;
                        int currentLength = productStartOdo.ToString().Length;

                        if (priorLength == currentLength && productOdo > productStartOdo && productOdo - productStartOdo < 50000)
                        {
                            calcKmVal = productOdo - productStartOdo;
                        }
                        else if (load.EndOdo > load.StartOdo && load.StartOdo > 0 && load.EndOdo - load.StartOdo < 50000)
                        {
                            calcKmVal = load.EndOdo - load.StartOdo;
                            productStartOdo = load.StartOdo;
                        }
                        else if (load.CapturedKm > 0)
                        {
                            calcKmVal = load.CapturedKm;
                            productStartOdo = load.StartOdo;
                        }

                        if (productOdo > 0) priorOdoCalc = productOdo;

                        // As in detail_loads, loaded distance is capped at the calculated distance
                        // before empty is derived.
                        if (capturedKm > calcKmVal && calcKmVal > 0)
                        {
                            capturedKm = calcKmVal;
                        }

                        calcEmptyKmVal = Math.Max(0, calcKmVal - capturedKm);
                    }
                    else
                    {
                        productStartOdo = load.StartOdo;
                        productOdo = load.EndOdo;
                        calcKmVal = capturedKm;

                        // Empty distance is the gap from the previous load's offload reading to
                        // this load's start reading, counted when positive and under 50000.
                        if (priorOdo > 0 && load.StartOdo > priorOdo && load.StartOdo - priorOdo < 50000)
                        {
                            calcEmptyKmVal = load.StartOdo - priorOdo;
                        }

                        if (productOdo > 0)
                            priorOdo = productOdo;
                    }

                    // The rows are updated in place, so the returned loads carry the walked
                    // readings and distances instead of the raw columns.
                    load.StartOdo = productStartOdo;
                    load.EndOdo = productOdo;
                    load.CalculatedKm = calcKmVal;
                    load.CapturedKm = capturedKm;
                    load.LoadedKm = capturedKm;
                    load.EmptyKm = calcEmptyKmVal;
                    load.Cpk = calcKmVal > 0 ? Math.Round(load.Turnover / (decimal)calcKmVal, 2) : 0m;
                    load.ActualCpk = capturedKm > 0 ? Math.Round(load.Turnover / (decimal)capturedKm, 2) : 0m;
                }

                // The response lists loads newest first. The totals below are taken from the same
                // objects, so this order does not affect them.
                var sortedLoads = loads.OrderByDescending(l => l.LoadedDate).ThenByDescending(l => l.LoadConNo).ToList();

                // 3. Fetch Fuel orders
                var priorOdoDieselSql = @"
                SELECT ODOREADING 
                FROM dieseltrans 
                WHERE (HORSEREGNO = @RegNo OR (@FleetNo <> '' AND FLEETNO = @FleetNo))
                  AND CANCELORDER != 'Y' 
                  AND ORDERDATE < @StartDate 
                  AND ODOREADING > 0
                ORDER BY ORDERDATE DESC, CASE WHEN ODOREADING > 0 THEN ODOREADING ELSE 99999999 END DESC, ORDERTIME DESC, ODERNO DESC
                LIMIT 1";

                // Fetches the latest positive diesel reading before StartDate, taking the highest
                // reading first within the same day. The result is null when none exists, and a
                // null baseline later lets the first in-period reading stand in.
                var priorOdoDiesel = await connection.ExecuteScalarAsync<int?>(priorOdoDieselSql, new { RegNo = cleanReg, FleetNo = cleanFleet, StartDate = start });

                var fuelSql = @"
                SELECT 
                    COALESCE(d.ODERNO, 0) AS OrderNo,
                    d.ORDERDATE AS OrderDate,
                    d.HORSEREGNO AS RegNo,
                    d.FLEETNO AS FleetNo,
                    COALESCE(dep.DEPOTNAME, 'Depot') AS DepotName,
                    COALESCE(s.CRNAME, dep.DEPOTNAME, 'Supplier') AS SupplierName,
                    COALESCE(CAST(d.DRIVERNUMBER AS CHAR), '') AS DriverNo,
                    COALESCE(dr.FULLNAMES, CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, '')), CAST(d.DRIVERNUMBER AS CHAR), '') AS DriverName,
                    COALESCE(d.ODOREADING, 0) AS OdometerReading,
                    CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                    CASE WHEN d.INVOICED = 'Y' THEN d.INVOICECOSTPRICE ELSE d.ORDERCOSTPRICE END AS CostPrice,
                    CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END AS TotalAmount,
                    COALESCE(d.fuelfulltype, 0) AS FuelFullType,
                    COALESCE(d.INVOICED, 'N') AS InvoicedStatus
                FROM dieseltrans d
                LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                LEFT JOIN subgeneralinfo s ON d.SUBCODE = s.CRNUMBER
                LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                WHERE (d.HORSEREGNO = @RegNo OR (@FleetNo <> '' AND d.FLEETNO = @FleetNo))
                  AND d.CANCELORDER != 'Y'
                  AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                ORDER BY d.ORDERDATE ASC, CASE WHEN d.ODOREADING > 0 THEN d.ODOREADING ELSE 99999999 END ASC, d.ORDERTIME ASC, d.ODERNO ASC";

                // Orders come oldest first, with readings ascending within a day and orders
                // without a reading last; the consumption walk needs this order.
                var fuelOrders = (await connection.QueryAsync<VehicleFuelDetailDto>(fuelSql, new { RegNo = cleanReg, FleetNo = cleanFleet, StartDate = start, EndDate = end })).ToList();

                int priorOdoDieselCalc = priorOdoDiesel ?? 0;
                int lastFullFillOdoVal = priorOdoDieselCalc;
                double currentAccumulatedLiters = 0;

                foreach (var order in fuelOrders)
                {
                    // The value is normalised in place: only 1 stays 1, and every other value
                    // counts as a full fill.
                    order.FuelFullType = order.FuelFullType == 1 ? 1 : 0;
                    order.IsFullFill = !(order.FuelFullType == 1);

                    int currentOdo = order.OdometerReading;
                    int startOdo = priorOdoDieselCalc;
                    int endOdo = currentOdo;
                    int distance = 0;

                    // Unlike detail_diesel, no 50000 limit applies here. When there is no earlier
                    // reading, the first reading becomes its own start with 0 distance. A missing
                    // reading leaves the start at the previous value and the distance at 0.
                    if (startOdo > 0 && endOdo > startOdo)
                    {
                        distance = endOdo - startOdo;
                    }
                    else if (startOdo == 0 && endOdo > 0)
                    {
                        startOdo = endOdo;
                        distance = 0;
                    }

                    double consumption = 0;
                    // Applies the same full-fill segment rule as detail_diesel: litres accumulate
                    // from the first full-fill baseline, and each full fill with a reading reports
                    // kilometres since the previous full fill over those litres, then resets. The
                    // segment gap here has no upper limit.
                    if (lastFullFillOdoVal > 0)
                    {
                        currentAccumulatedLiters += order.Liters;
                        if (order.IsFullFill)
                        {
                            int totalSegmentKm = (endOdo > 0 && endOdo > lastFullFillOdoVal) ? (endOdo - lastFullFillOdoVal) : distance;
                            if (totalSegmentKm > 0 && currentAccumulatedLiters > 0)
                            {
                                consumption = Math.Round(totalSegmentKm / currentAccumulatedLiters, 2);
                            }
                            if (endOdo > 0)
                            {
                                lastFullFillOdoVal = endOdo;
                                currentAccumulatedLiters = 0;
                            }
                        }
                    }
                    else
                    {
                        if (endOdo > 0)
                        {
                            if (order.IsFullFill)
                            {
                                lastFullFillOdoVal = endOdo;
                                currentAccumulatedLiters = 0;
                            }
                            else
                            {
                                currentAccumulatedLiters += order.Liters;
                            }
                        }
                    }

                    order.StartOdo = startOdo;
                    order.EndOdo = endOdo;
                    order.Distance = distance;
                    order.FuelConsumption = consumption;

                    // Only a positive reading advances the baseline for the next order's distance.
                    if (currentOdo > 0)
                        priorOdoDieselCalc = currentOdo;
                }

                // Metrics calculation
                decimal totalLoadsTurnover = loads.Sum(l => l.Turnover);
                // In calculated mode, loaded kilometres are the capped captured values. Revenue
                // distance is the calculated or captured total depending on the mode, and empty
                // follows the same rule as the detail_loads truck totals.
                double totalActualKm = loads.Sum(l => l.LoadedKm);
                double totalCalculatedKm = loads.Sum(l => l.CalculatedKm);
                double totalEmptyKmVal = kiloMode == "calculated" ? Math.Max(0, totalCalculatedKm - totalActualKm) : loads.Sum(l => l.EmptyKm);
                double totalKmForConsumption = kiloMode == "calculated" ? totalCalculatedKm : totalActualKm;

                // Diesel cost and litres already use the invoiced figures for invoiced orders,
                // through the SQL.
                decimal totalFuelCost = fuelOrders.Sum(d => d.TotalAmount);
                double totalFuelLiters = fuelOrders.Sum(d => d.Liters);

                // Diesel distance
                var validFuelOrders = fuelOrders.Where(d => d.EndOdo > 0).ToList();
                // The first and last in-period readings follow the walk's order, so the last is
                // the latest order that has a reading. The baseline prefers the pre-period
                // reading; a prior reading of 80000 and a last reading of 82500 give 2500 diesel
                // kilometres. Without a usable pair, the revenue distance stands in.
                var firstOdo = validFuelOrders.Select(d => (int?)d.EndOdo).FirstOrDefault();
                var lastOdo = validFuelOrders.Select(d => (int?)d.EndOdo).LastOrDefault();
                int? baselineOdo = priorOdoDiesel ?? firstOdo;
                double totalFuelKm = 0;
                if (baselineOdo.HasValue && lastOdo.HasValue && lastOdo.Value > baselineOdo.Value)
                {
                    totalFuelKm = lastOdo.Value - baselineOdo.Value;
                }
                if (totalFuelKm <= 0) totalFuelKm = totalKmForConsumption;

                // Ratios follow the summary report: rates per kilometre rounded to cents, empty
                // ratio and diesel share as percentages, and consumption as kilometres per litre.
                decimal overallCpkVal = totalKmForConsumption > 0 ? Math.Round(totalLoadsTurnover / (decimal)totalKmForConsumption, 2) : 0m;
                decimal overallActualCpkVal = totalActualKm > 0 ? Math.Round(totalLoadsTurnover / (decimal)totalActualKm, 2) : 0m;
                double emptyRatioVal = totalKmForConsumption > 0 ? Math.Round(totalEmptyKmVal / totalKmForConsumption * 100, 2) : 0;
                // Diesel cost per kilometre has no further fallback here, since totalFuelKm has
                // already fallen back to the revenue distance.
                decimal dieselCpkVal = totalFuelKm > 0 ? Math.Round(totalFuelCost / (decimal)totalFuelKm, 2) : 0m;
                double fuelConsumptionVal = (totalFuelLiters > 0 && totalFuelKm > 0) ? Math.Round(totalFuelKm / totalFuelLiters, 2) : 0;
                decimal surplusVal = totalLoadsTurnover - totalFuelCost;
                double dieselPercVal = totalLoadsTurnover > 0 ? Math.Round((double)(totalFuelCost / totalLoadsTurnover) * 100, 2) : 0;

                // Some keys repeat a value under two names, such as TotalRevenueKm and TotalKm, or
                // TotalActualKm and TotalLoadedKm.
                var summary = new
                {
                    TotalTurnover = totalLoadsTurnover,
                    TotalRevenueKm = totalKmForConsumption,
                    TotalActualKm = totalActualKm,
                    TotalCalculatedKm = totalCalculatedKm,
                    TotalKm = totalKmForConsumption,
                    TotalLoadedKm = totalActualKm,
                    TotalEmptyKm = totalEmptyKmVal,
                    EmptyRatio = emptyRatioVal,
                    OverallActualCpk = overallActualCpkVal,
                    OverallCpk = overallCpkVal,
                    TotalFuelCost = totalFuelCost,
                    TotalFuelKm = totalFuelKm,
                    TotalFuelLiters = totalFuelLiters,
                    OverallFuelConsumption = fuelConsumptionVal,
                    OverallDieselCpk = dieselCpkVal,
                    TotalSurplus = surplusVal,
                    OverallDieselPerc = dieselPercVal,
                    TotalLoadsCount = loads.Count,
                    TotalFuelOrdersCount = fuelOrders.Count,
                    TotalTonnage = loads.Sum(l => l.Tonnage),
                    TotalGrossTonnage = loads.Sum(l => l.GrossTonnage)
                };

                // Fuel orders are returned newest first by date and order number. Their per-order
                // figures were computed in ascending order before this sort.
                var response = new
                {
                    RegNo = cleanReg,
                    FleetNo = cleanFleet,
                    StartDate = start,
                    EndDate = end,
                    KiloMode = kiloMode,
                    Summary = summary,
                    Loads = sortedLoads,
                    FuelOrders = fuelOrders.OrderByDescending(d => d.OrderDate).ThenByDescending(d => d.OrderNo).ToList()
                };

                return Ok(response);
            }
            finally
            {
                // The connection is disposed here as well as through the using declaration. With
                // no catch, query failures propagate to the caller.
                if (connection != null)
                    connection.Dispose();
            }
        }
    }
}
