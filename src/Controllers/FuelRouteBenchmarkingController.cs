/*
 * Builds a fuel-efficiency report that compares each truck's kilometres per litre with the average
 * of the route (contract) it drove, and serves the lookups used to filter it. Every action opens
 * its own connection from the injected factory and runs parameterised Dapper queries whose WHERE
 * clauses are assembled from the optional filters. GetReport fetches loads and diesel orders,
 * gives each order number to at most one trip by a date window, derives a distance per trip, then
 * rolls trips up into trucks, routes and a fleet summary. GetTripDetails repeats the per-trip
 * matching for one truck on one contract. No state is kept between requests.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The two Route attributes make every action reachable under api/FuelRouteBenchmarking, where
    /// the [controller] token is replaced by the class name without its Controller suffix, and
    /// under api/fuel-route-benchmarking.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/fuel-route-benchmarking")]
    public class FuelRouteBenchmarkingController : ControllerBase
    {
        /// <summary>
        /// Only the factory is kept on the controller. Each action creates its own connection from
        /// it and disposes that connection when the action ends.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// The factory comes from dependency injection. The constructor only stores it and opens
        /// nothing.
        /// </summary>
        public FuelRouteBenchmarkingController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        #region DTOs
        /// <summary>
        /// One row per contract that has at least one qualifying load. Distance and
        /// TargetFuelConsumption are 0 when the contract columns are null, because the query wraps
        /// them in COALESCE.
        /// </summary>
        public class RouteLookupDto
        {
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public decimal Distance { get; set; }
            public decimal TargetFuelConsumption { get; set; }
        }

        /// <summary>
        /// Vehicle group code and description, taken only from groups whose SUSPENDED flag is not
        /// 'Y'.
        /// </summary>
        public class OperationsGroupLookupDto
        {
            public string Code { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// A truck from truckinfo with CRNUMBER '999999'. VehGroup is an empty string when the
        /// column is null.
        /// </summary>
        public class TruckLookupDto
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string VehGroup { get; set; } = string.Empty;
        }

        /// <summary>
        /// A diesel order as shown under a trip. Liters and Amount hold the effective (invoiced or
        /// ordered) values, rounded to 1 and 2 decimals.
        /// </summary>
        public class MatchedDieselOrderDto
        {
            public string OrderNo { get; set; } = string.Empty;
            public DateTime OrderDate { get; set; }
            public string OrderTime { get; set; } = string.Empty;
            public string HorseRegNo { get; set; } = string.Empty;
            public string DepotCode { get; set; } = string.Empty;
            public string DepotName { get; set; } = string.Empty;
            public decimal Liters { get; set; }
            public decimal Amount { get; set; }
            public decimal OdoReading { get; set; }
            public string Invoiced { get; set; } = string.Empty;
            public string DriverName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row shape shared by both load queries. Dapper maps columns by the SQL aliases, so a
        /// renamed alias must be matched here. The odometer readings are nullable so the distance
        /// fallback can tell whether both readings exist.
        /// </summary>
        public class RawLoadRecord
        {
            public string LoadConNo { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public decimal ContractDistance { get; set; }
            public decimal TargetFuelConsumption { get; set; }
            public DateTime LoadedDate { get; set; }
            public DateTime? OffloadedDate { get; set; }
            public decimal TotalKilo { get; set; }
            public decimal? KiloReading { get; set; }
            public decimal? KiloOffload { get; set; }
            public string DriverName { get; set; } = string.Empty;
            public string VehGroup { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row shape shared by both diesel queries. Null amounts and litres arrive as 0 and a null
        /// INVOICED arrives as 'N', because of the COALESCE calls in the SQL.
        /// </summary>
        public class RawDieselRecord
        {
            public string OrderNo { get; set; } = string.Empty;
            public string HorseRegNo { get; set; } = string.Empty;
            public DateTime OrderDate { get; set; }
            public string OrderTime { get; set; } = string.Empty;
            public decimal OrderLiter { get; set; }
            public decimal InvoiceLiters { get; set; }
            public decimal OrderAmount { get; set; }
            public decimal InvoiceAmount { get; set; }
            public string Invoiced { get; set; } = string.Empty;
            public decimal OdoReading { get; set; }
            public string DepotCode { get; set; } = string.Empty;
            public string DepotName { get; set; } = string.Empty;
            public string DriverName { get; set; } = string.Empty;

            /// <summary>
            /// Invoiced litres win only when the order is flagged 'Y' and the invoiced value is
            /// positive. For example, Invoiced 'Y', InvoiceLiters 410 and OrderLiter 400 gives 410.
            /// Invoiced 'Y' with InvoiceLiters 0 gives 400, and Invoiced 'N' always gives
            /// OrderLiter.
            /// </summary>
            public decimal EffectiveLiters => (Invoiced == "Y" && InvoiceLiters > 0) ? InvoiceLiters : OrderLiter;
            /// <summary>
            /// Same rule as EffectiveLiters, applied to money. An invoiced order with a zero
            /// invoice amount falls back to the order amount.
            /// </summary>
            public decimal EffectiveAmount => (Invoiced == "Y" && InvoiceAmount > 0) ? InvoiceAmount : OrderAmount;
        }

        /// <summary>
        /// One load together with the diesel orders assigned to it. KmL is 0 when no litres
        /// matched, and L100km is 0 when the distance is 0, so neither division can fail.
        /// </summary>
        public class TripAuditItemDto
        {
            public string LoadConNo { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public DateTime LoadedDate { get; set; }
            public DateTime? OffloadedDate { get; set; }
            public decimal DistanceKm { get; set; }
            public string DriverName { get; set; } = string.Empty;
            public decimal Liters { get; set; }
            public decimal FuelCost { get; set; }
            public decimal KmL { get; set; }
            public decimal L100km { get; set; }
            public int MatchedOrdersCount { get; set; }
            public List<MatchedDieselOrderDto> Orders { get; set; } = new();
        }

        /// <summary>
        /// One truck's totals on one route, compared with that route's km/L. Status starts as "On
        /// Benchmark" and is replaced only when the truck falls outside the 1% band or has no fuel.
        /// </summary>
        public class TruckBenchmarkDto
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string DriverName { get; set; } = string.Empty;
            public string VehGroup { get; set; } = string.Empty;
            public int TripsCount { get; set; }
            public int MatchedTripsCount { get; set; }
            public decimal TotalDistanceKm { get; set; }
            public decimal TotalLiters { get; set; }
            public decimal TotalFuelCost { get; set; }
            public decimal KmL { get; set; }
            public decimal L100km { get; set; }
            public decimal RouteBenchmarkKmL { get; set; }
            public decimal VarianceKmL { get; set; }
            public decimal VariancePct { get; set; }
            public string Status { get; set; } = "On Benchmark";
            public bool IsMoreEfficient { get; set; }
            public decimal LitersVariance { get; set; }
            public decimal CostVarianceZar { get; set; }
        }

        /// <summary>
        /// Totals for one contract across every fetched trip, plus the per-truck rows that passed
        /// the minTrips filter. Best and lowest truck come from the km/L ordering of those rows.
        /// </summary>
        public class RouteBenchmarkDto
        {
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public decimal ContractDistance { get; set; }
            public decimal TargetFuelConsumption { get; set; }
            public int TotalTrips { get; set; }
            public int MatchedTrips { get; set; }
            public decimal TotalDistanceKm { get; set; }
            public decimal TotalLiters { get; set; }
            public decimal TotalFuelCost { get; set; }
            public decimal BenchmarkKmL { get; set; }
            public decimal BenchmarkL100km { get; set; }
            public decimal AvgDieselPricePerLiter { get; set; }
            public int TrucksCount { get; set; }
            public int EfficientTrucksCount { get; set; }
            public int ExcessTrucksCount { get; set; }
            public string BestTruckReg { get; set; } = string.Empty;
            public decimal BestTruckKmL { get; set; }
            public string LowestTruckReg { get; set; } = string.Empty;
            public decimal LowestTruckKmL { get; set; }
            public decimal NetLitersSaved { get; set; }
            public decimal NetCostImpactZar { get; set; }
            public List<TruckBenchmarkDto> Trucks { get; set; } = new();
        }

        /// <summary>
        /// Fleet-wide totals for the response. GetReport fills it only when at least one load was
        /// found; otherwise it is returned with all defaults.
        /// </summary>
        public class ReportSummaryDto
        {
            public int TotalRoutes { get; set; }
            public int TotalTrips { get; set; }
            public int MatchedTrips { get; set; }
            public decimal TotalDistanceKm { get; set; }
            public decimal TotalLiters { get; set; }
            public decimal TotalFuelCost { get; set; }
            public decimal FleetBenchmarkKmL { get; set; }
            public decimal FleetBenchmarkL100km { get; set; }
            public decimal AvgDieselPricePerLiter { get; set; }
            public int TotalOwnFleetTrucksEvaluated { get; set; }
            public int OutperformingTrucksCount { get; set; }
            public int UnderperformingTrucksCount { get; set; }
            public decimal TotalLitersSaved { get; set; }
            public decimal TotalLitersExcess { get; set; }
            public decimal NetCostVarianceZar { get; set; }
            public string TopRouteName { get; set; } = string.Empty;
            public decimal TopRouteKmL { get; set; }
        }

        /// <summary>
        /// Top-level report payload. StartDate and EndDate echo the range actually used, including
        /// the month defaults.
        /// </summary>
        public class FuelRouteBenchmarkResponse
        {
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public ReportSummaryDto Summary { get; set; } = new();
            public List<RouteBenchmarkDto> Routes { get; set; } = new();
        }
        #endregion

        /// <summary>
        /// Returns the routes, vehicle groups and trucks used to build report filters. Only the
        /// route list honours the date and vehicle group filters; the other two lists are always
        /// complete.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? vehGroup = null)
        {
            try
            {
                // The using declaration disposes the connection when the method leaves this block,
                // including when the catch returns a 500.
                using var connection = _dbConnectionFactory.CreateConnection();
                connection.Open();

                // These two conditions apply on every call. Loads must not be cancelled, and they
                // must carry SUBCODE '999999' or belong to a truck whose CRNUMBER is '999999'.
                var loadConditions = new List<string>
                {
                    "l.CANCEL != 'Y'",
                    "(l.SUBCODE = '999999' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))"
                };

                // A parameter is added only together with its condition, so every @name in the
                // final SQL has a value and no unused ones are sent.
                var parameters = new DynamicParameters();
                if (startDate.HasValue)
                {
                    loadConditions.Add("l.LOADEDDATE >= @StartDate");
                    // Both bounds are cut to midnight with .Date, unlike GetReport, which passes
                    // the dates through unchanged.
                    parameters.Add("StartDate", startDate.Value.Date);
                }
                if (endDate.HasValue)
                {
                    loadConditions.Add("l.LOADEDDATE <= @EndDate");
                    parameters.Add("EndDate", endDate.Value.Date);
                }
                // A load passes if its own VEHGROUP matches, or if its truck's current truckinfo
                // group matches. A blank or whitespace-only value disables the filter.
                if (!string.IsNullOrWhiteSpace(vehGroup))
                {
                    loadConditions.Add("(l.VEHGROUP = @VehGroup OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroup))");
                    parameters.Add("VehGroup", vehGroup.Trim());
                }

                // Only the fixed condition strings above are spliced into the SQL; all user values
                // travel as parameters. DISTINCT is needed because the join yields one row per
                // load.
                string routesSql = $@"
                    SELECT DISTINCT 
                        c.CONTRACTNO AS ContractNo, 
                        c.CONTRACTNAME AS ContractName, 
                        COALESCE(c.DISTANCE, 0.0) AS Distance, 
                        COALESCE(c.fuel_consumption, 0.0) AS TargetFuelConsumption 
                    FROM contracts c 
                    JOIN loadcons l ON c.CONTRACTNO = l.CONTRACTNO 
                    WHERE {string.Join(" AND ", loadConditions)}
                    ORDER BY c.CONTRACTNAME ASC";

                // Suspended groups are hidden. A null SUSPENDED value counts as 'N'.
                string vehGroupsSql = @"
                    SELECT CODE AS Code, DESCRIPTION AS Description 
                    FROM vehgroups 
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                    ORDER BY Description ASC";

                // Trucks without a registration number are dropped. They are sorted by fleet
                // number, then by registration.
                string trucksSql = @"
                    SELECT 
                        t.REGISTRATIONO AS RegNo, 
                        t.FLEETNO AS FleetNo, 
                        COALESCE(t.VEHGROUP, '') AS VehGroup 
                    FROM truckinfo t 
                    WHERE t.CRNUMBER = '999999' 
                      AND t.REGISTRATIONO IS NOT NULL 
                      AND t.REGISTRATIONO <> ''
                    ORDER BY t.FLEETNO ASC, t.REGISTRATIONO ASC";

                // The three queries run one after another on the same open connection. ToList
                // materialises each result before the next query starts.
                var routes = (await connection.QueryAsync<RouteLookupDto>(routesSql, parameters)).ToList();
                var operationsGroups = (await connection.QueryAsync<OperationsGroupLookupDto>(vehGroupsSql)).ToList();
                var trucks = (await connection.QueryAsync<TruckLookupDto>(trucksSql)).ToList();

                // The anonymous object serialises with the property names Routes, OperationsGroups
                // and Trucks, so clients depend on those names.
                return Ok(new { Routes = routes, OperationsGroups = operationsGroups, Trucks = trucks });
            }
            catch (Exception ex)
            {
                // Any failure, including a failure to connect, becomes a 500 whose body carries
                // the exception message.
                return StatusCode(500, new { message = "Failed to fetch lookups", error = ex.Message });
            }
        }

        /// <summary>
        /// Computes the full report. It fetches loads in range, fetches diesel orders three days
        /// wider, assigns orders to trips per truck, derives each trip's distance, then aggregates
        /// by contract and truck. minTrips removes small trucks only from the truck lists; their
        /// trips still count in the route and fleet totals.
        /// </summary>
        [HttpGet("report")]
        public async Task<IActionResult> GetReport(
            [FromQuery] DateTime? startDate,
            [FromQuery] DateTime? endDate,
            [FromQuery] int? contractNo = null,
            [FromQuery] string? vehGroup = null,
            [FromQuery] string? regNo = null,
            [FromQuery] int minTrips = 1)
        {
            DateTime today = DateTime.Today;
            // With no startDate the range begins on the first day of the current month. With no
            // endDate it ends on that month's last day, which DaysInMonth gives, for example the
            // 30th of a 30-day month.
            DateTime start = startDate ?? new DateTime(today.Year, today.Month, 1);
            DateTime end = endDate ?? new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));

            // Rejected before any connection is opened. Equal dates are allowed and give a one-day
            // report.
            if (end < start)
            {
                return BadRequest(new { message = "End Date cannot be earlier than Start Date" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                connection.Open();

                // 1. Fetch matching loads
                var loadConditions = new List<string>
                {
                    "l.CANCEL != 'Y'",
                    "l.LOADEDDATE >= @StartDate",
                    "l.LOADEDDATE <= @EndDate",
                    "(l.SUBCODE = '999999' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))"
                };

                // start and end are passed as given. A time of day sent with a date therefore
                // becomes part of the comparison against LOADEDDATE.
                var parameters = new DynamicParameters();
                parameters.Add("StartDate", start);
                parameters.Add("EndDate", end);

                // contractNo of 0 or below is treated as no filter.
                if (contractNo.HasValue && contractNo.Value > 0)
                {
                    loadConditions.Add("l.CONTRACTNO = @ContractNo");
                    parameters.Add("ContractNo", contractNo.Value);
                }

                if (!string.IsNullOrWhiteSpace(vehGroup))
                {
                    loadConditions.Add("(l.VEHGROUP = @VehGroup OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroup))");
                    parameters.Add("VehGroup", vehGroup.Trim());
                }

                // The trimmed regNo must equal l.REGNO. The same value also narrows the diesel
                // query further down.
                if (!string.IsNullOrWhiteSpace(regNo))
                {
                    loadConditions.Add("l.REGNO = @RegNo");
                    parameters.Add("RegNo", regNo.Trim());
                }

                // LEFT JOINs keep loads that have no contract, truck or driver row. ContractName
                // then falls back to "Contract #" plus the number, and DriverName to the raw
                // driver code. FleetNo prefers the load's value over the truck's, while VehGroup
                // prefers the truck's. The ORDER BY is not what the matching relies on; those
                // lists are sorted again in memory.
                string loadsSql = $@"
                    SELECT 
                        COALESCE(CAST(l.LOADCONNO AS CHAR), '') AS LoadConNo,
                        l.REGNO AS RegNo,
                        COALESCE(l.FLEETNO, t.FLEETNO, '') AS FleetNo,
                        l.CONTRACTNO AS ContractNo,
                        COALESCE(c.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO)) AS ContractName,
                        COALESCE(c.DISTANCE, 0.0) AS ContractDistance,
                        COALESCE(c.fuel_consumption, 0.0) AS TargetFuelConsumption,
                        l.LOADEDDATE AS LoadedDate,
                        l.OFFLOADEDDATE AS OffloadedDate,
                        COALESCE(l.TOTALKILO, 0.0) AS TotalKilo,
                        l.KILOREADING AS KiloReading,
                        l.KILOOFFLOAD AS KiloOffload,
                        COALESCE(dr.FULLNAMES, CAST(l.DRIVER AS CHAR), '') AS DriverName,
                        COALESCE(t.VEHGROUP, l.VEHGROUP, '') AS VehGroup
                    FROM loadcons l
                    LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN drivers dr ON l.DRIVER = dr.DRIVERNO
                    WHERE {string.Join(" AND ", loadConditions)}
                    ORDER BY l.REGNO ASC, l.LOADEDDATE ASC, l.LOADCONNO ASC";

                var loadsResult = await connection.QueryAsync<RawLoadRecord>(loadsSql, parameters);
                var rawLoads = loadsResult.ToList();

                // With no loads, an empty report is returned straight away and the diesel and
                // price queries never run.
                if (!rawLoads.Any())
                {
                    return Ok(new FuelRouteBenchmarkResponse { StartDate = start, EndDate = end, Summary = new ReportSummaryDto(), Routes = new List<RouteBenchmarkDto>() });
                }

                // Distinct uses the default case-sensitive comparison here, while the grouping
                // below ignores case. This list feeds only TotalOwnFleetTrucksEvaluated.
                var activeTruckRegs = rawLoads.Select(l => l.RegNo).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().ToList();
                
                // 1.5. Reference distance per contract: contract distance, otherwise median of plausible trip distances
                var contractMedianDistances = rawLoads
                    .GroupBy(l => l.ContractNo)
                    .ToDictionary(
                        g => g.Key,
                        g => {
                            // If any load of the contract carries a positive contract distance,
                            // the first such value becomes the reference and the median is
                            // skipped.
                            var activeVal = g.FirstOrDefault(x => x.ContractDistance > 0)?.ContractDistance ?? 0;
                            if (activeVal > 0) return activeVal;
                            
                            // Only TotalKilo values strictly between 0 and 3000 take part. Index
                            // Count/2 picks the upper middle for even counts: [300, 320, 350, 900]
                            // gives index 2, so 350.
                            var validDist = g.Where(x => x.TotalKilo > 0 && x.TotalKilo < 3000).Select(x => x.TotalKilo).OrderBy(x => x).ToList();
                            if (validDist.Count > 0)
                            {
                                return validDist[validDist.Count / 2];
                            }
                            return 0m;
                        }
                    );

                // 2. Fetch diesel transactions within expanded timeframes for matching
                DateTime dieselStart = start.AddDays(-3);
                // Orders are fetched three days either side of the report range. Trip windows
                // reach one day before loading and one day after offloading, so edge trips can
                // still find fuel. Orders beyond these bounds are never fetched, even when a trip
                // offloads later.
                DateTime dieselEnd = end.AddDays(3);

                // Only orders for trucks with CRNUMBER '999999' are read. contractNo is not
                // applied here. When it is set, only that contract's loads exist, so the neighbour
                // bounds below come from that contract alone, and fuel from the truck's other
                // trips can fall into these windows.
                var dieselConditions = new List<string>
                {
                    "d.CANCELORDER != 'Y'",
                    "d.ORDERDATE >= @DieselStart",
                    "d.ORDERDATE <= @DieselEnd",
                    "d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999')"
                };

                var dieselParams = new DynamicParameters();
                dieselParams.Add("DieselStart", dieselStart);
                dieselParams.Add("DieselEnd", dieselEnd);

                if (!string.IsNullOrWhiteSpace(regNo))
                {
                    dieselConditions.Add("d.HORSEREGNO = @RegNo");
                    dieselParams.Add("RegNo", regNo.Trim());
                }

                // The diesel side checks only the truck's group in truckinfo. The load filter also
                // accepts a matching l.VEHGROUP, so a load can pass while its truck's orders are
                // filtered out.
                if (!string.IsNullOrWhiteSpace(vehGroup))
                {
                    dieselConditions.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroup)");
                    dieselParams.Add("VehGroup", vehGroup.Trim());
                }

                // The driver name joins first names and surname with a space and trims the result,
                // so a missing driver row yields an empty string.
                string dieselSql = $@"
                    SELECT 
                        COALESCE(CAST(d.ODERNO AS CHAR), '') AS OrderNo,
                        d.HORSEREGNO AS HorseRegNo,
                        d.ORDERDATE AS OrderDate,
                        COALESCE(CAST(d.ORDERTIME AS CHAR), '') AS OrderTime,
                        COALESCE(d.ORDERLITER, 0.0) AS OrderLiter,
                        COALESCE(d.INVOICELITERS, 0.0) AS InvoiceLiters,
                        COALESCE(d.ORDERAMOUNT, 0.0) AS OrderAmount,
                        COALESCE(d.INVOICEAMOUNT, 0.0) AS InvoiceAmount,
                        COALESCE(d.INVOICED, 'N') AS Invoiced,
                        COALESCE(d.ODOREADING, 0.0) AS OdoReading,
                        COALESCE(CAST(d.DEPOTCODE AS CHAR), '') AS DepotCode,
                        COALESCE(dep.DEPOTNAME, '') AS DepotName,
                        TRIM(CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, ''))) AS DriverName
                    FROM dieseltrans d
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    WHERE {string.Join(" AND ", dieselConditions)}
                    ORDER BY d.HORSEREGNO ASC, d.ORDERDATE ASC, d.ORDERTIME ASC, d.ODERNO ASC";

                var dieselResult = await connection.QueryAsync<RawDieselRecord>(dieselSql, dieselParams);
                var rawDiesels = dieselResult.ToList();

                // 3. Map diesel slips to trips per truck
                var dieselsByTruck = rawDiesels
                    .GroupBy(d => d.HorseRegNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.OrderDate).ThenBy(x => x.OrderTime).ThenBy(x => x.OrderNo).ToList(), StringComparer.OrdinalIgnoreCase);

                // Both dictionaries use case-insensitive keys, so a registration that differs only
                // in case between loads and orders still lines up. A null load RegNo groups under
                // the empty string. Orders are sorted by date, then by OrderTime as text, then by
                // order number.
                var loadsByTruck = rawLoads
                    .GroupBy(l => l.RegNo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.LoadedDate).ThenBy(x => x.LoadConNo).ToList(), StringComparer.OrdinalIgnoreCase);

                // Receives one entry per fetched load, whether or not fuel was matched.
                var tripAudits = new List<TripAuditItemDto>();
                // Shared across all trucks and keyed only by the order number text. Once any trip
                // claims a number, every later trip skips it.
                var assignedDieselOrders = new HashSet<string>();

                foreach (var truckEntry in loadsByTruck)
                {
                    var truckRegNo = truckEntry.Key;
                    var truckLoads = truckEntry.Value;
                    // A truck with no fetched orders gets an empty list, so its loads still
                    // produce trips with zero litres.
                    dieselsByTruck.TryGetValue(truckRegNo, out var truckDiesels);
                    truckDiesels ??= new List<RawDieselRecord>();

                    // Loads are walked in date order. An order on a day shared by two windows is
                    // therefore claimed by the earlier trip, because it is marked as assigned
                    // before the next trip looks.
                    for (int i = 0; i < truckLoads.Count; i++)
                    {
                        var load = truckLoads[i];
                        DateTime tripStartDate = load.LoadedDate.Date;
                        // A load without an offload date is treated as a one-day trip.
                        DateTime tripEndDate = load.OffloadedDate?.Date ?? load.LoadedDate.Date;

                        // Determine the date window for diesel matching, bounded by the neighbouring trips
                        DateTime tStart;
                        // The window opens the later of one day before loading or the previous
                        // trip's end date. Example: loaded on the 10th with the previous trip
                        // offloaded on the 8th gives max(8th, 9th) = 9th. If the previous trip
                        // offloaded on the 11th, the window opens on the 11th.
                        if (i > 0)
                        {
                            var prevEnd = truckLoads[i - 1].OffloadedDate?.Date ?? truckLoads[i - 1].LoadedDate.Date;
                            tStart = prevEnd > tripStartDate.AddDays(-1) ? prevEnd : tripStartDate.AddDays(-1);
                        }
                        else
                        {
                            tStart = tripStartDate.AddDays(-1);
                        }

                        DateTime tEnd;
                        // The window closes the earlier of one day after this trip ends or one day
                        // before the next load. Example: offloaded on the 12th with the next load
                        // on the 15th gives min(14th, 13th) = 13th. The last load of a truck
                        // always gets tripEnd plus one day.
                        if (i < truckLoads.Count - 1)
                        {
                            var nextStart = truckLoads[i + 1].LoadedDate.Date;
                            var divider = nextStart.AddDays(-1);
                            tEnd = divider < tripEndDate.AddDays(1) ? divider : tripEndDate.AddDays(1);
                        }
                        else
                        {
                            tEnd = tripEndDate.AddDays(1);
                        }

                        // Overlapping trips can invert the window. Example: loaded on the 10th
                        // with no offload date, the previous trip ended on the 12th and the next
                        // load is on the 11th. That gives tStart = 12th and tEnd = min(10th, 11th)
                        // = 10th, which is clamped to a single day, the 12th.
                        if (tEnd < tStart)
                        {
                            tEnd = tStart;
                        }

                        // Find unassigned diesel transactions that fall within this boundary
                        var matchedDiesel = truckDiesels.Where(o => 
                            !assignedDieselOrders.Contains(o.OrderNo) && 
                            o.OrderDate.Date >= tStart && 
                            o.OrderDate.Date <= tEnd).ToList();

                        // Orders are marked only after the whole selection is built. Both ends
                        // compare calendar dates and are inclusive, so an order on tEnd itself
                        // belongs to this trip.
                        foreach (var m in matchedDiesel)
                        {
                            assignedDieselOrders.Add(m.OrderNo);
                        }

                        // Determine reference distance for this contract
                        decimal refDist = contractMedianDistances.TryGetValue(load.ContractNo, out var cachedMedian) ? cachedMedian : 0m;
                        
                        // Calculate distance/kms with odometer reading anomaly protection
                        decimal dist = load.TotalKilo;
                        // TotalKilo is kept when it lies in (0, 3000]. Zero, negative or larger
                        // values go to the odometer fallback.
                        if (dist <= 0 || dist > 3000)
                        {
                            // The odometer difference replaces the distance only when both
                            // readings exist, the offload reading is higher, and the gap is under
                            // 3000. Example: 120500 to 120950 gives 450 km. Otherwise the bad
                            // TotalKilo stays for the next check.
                            if (load.KiloReading.HasValue && load.KiloOffload.HasValue && load.KiloOffload.Value > load.KiloReading.Value)
                            {
                                var kiloDiff = load.KiloOffload.Value - load.KiloReading.Value;
                                if (kiloDiff > 0 && kiloDiff < 3000)
                                {
                                    dist = kiloDiff;
                                }
                            }
                        }
                        
                        // A distance is also discarded when it exceeds the larger of 200 km and
                        // three times the reference. Example: with a reference of 400 the limit is
                        // 1200, so 2500 is replaced by 400. With a reference of 50 the limit is
                        // 200. If no positive reference exists, the value is kept as it stands, 0
                        // or over 3000 included.
                        if (dist <= 0 || dist > 3000 || (refDist > 0 && dist > Math.Max(200m, refDist * 3m)))
                        {
                            if (refDist > 0)
                            {
                                dist = refDist;
                            }
                            else if (load.ContractDistance > 0)
                            {
                                dist = load.ContractDistance;
                            }
                        }

                        // Litres and cost add up the effective values, so invoiced figures count
                        // where they exist.
                        decimal litres = matchedDiesel.Sum(m => m.EffectiveLiters);
                        decimal fuelCost = matchedDiesel.Sum(m => m.EffectiveAmount);
                        // Example: 450 km with 150 L gives 3.00 km/L and 33.33 L/100km. With no
                        // matched orders both stay 0 instead of dividing by zero.
                        decimal tripKmL = litres > 0 ? (dist / litres) : 0m;
                        decimal tripL100km = dist > 0 ? (litres * 100m / dist) : 0m;

                        // The stored values are rounded here, with decimal Math.Round using
                        // banker's rounding (2.345 becomes 2.34). The route, truck and fleet
                        // figures below are summed from these rounded trip values, not from the
                        // raw ones.
                        tripAudits.Add(new TripAuditItemDto
                        {
                            LoadConNo = load.LoadConNo,
                            RegNo = load.RegNo,
                            FleetNo = load.FleetNo,
                            ContractNo = load.ContractNo,
                            ContractName = load.ContractName,
                            LoadedDate = load.LoadedDate,
                            OffloadedDate = load.OffloadedDate,
                            DistanceKm = Math.Round(dist, 1),
                            DriverName = load.DriverName,
                            Liters = Math.Round(litres, 1),
                            FuelCost = Math.Round(fuelCost, 2),
                            KmL = Math.Round(tripKmL, 2),
                            L100km = Math.Round(tripL100km, 2),
                            MatchedOrdersCount = matchedDiesel.Count,
                            Orders = matchedDiesel.Select(m => new MatchedDieselOrderDto
                            {
                                OrderNo = m.OrderNo,
                                OrderDate = m.OrderDate,
                                OrderTime = m.OrderTime,
                                HorseRegNo = m.HorseRegNo,
                                DepotCode = m.DepotCode,
                                DepotName = m.DepotName,
                                Liters = Math.Round(m.EffectiveLiters, 1),
                                Amount = Math.Round(m.EffectiveAmount, 2),
                                OdoReading = m.OdoReading,
                                Invoiced = m.Invoiced,
                                DriverName = m.DriverName
                            }).ToList()
                        });
                    }
                }

                // 4. Group trips into routes, then trucks per route
                var routesGrouped = tripAudits.GroupBy(t => t.ContractNo).ToList();
                // The fleet totals below grow inside the route loop. They include every trip of
                // every route, including trips of trucks later removed by minTrips.
                var routeDtos = new List<RouteBenchmarkDto>();
                
                decimal totalFleetKm = 0m;
                decimal totalFleetLiters = 0m;
                decimal totalFleetCost = 0m;
                int outperformingTrucksTotal = 0;
                int underperformingTrucksTotal = 0;
                decimal totalLitersSavedFleet = 0m;
                decimal totalLitersExcessFleet = 0m;

                // Fetch recent average diesel price per litre as fallback for cost projections
                decimal fallbackDieselPrice = 24.00m;
                // 24.00 stays as the price when the query throws, returns null, or returns a
                // non-positive average. The empty catch swallows any error so the report still
                // completes. The price is the mean of per-row price ratios over the 100 most
                // recent non-cancelled orders that have an amount, across all trucks and
                // regardless of the report range. Each row prefers its invoice ratio over its
                // order ratio, and AVG skips rows where both give NULL.
                try
                {
                    var recentPrice = await connection.QueryFirstOrDefaultAsync<decimal?>(@"
                        SELECT AVG(
                            CASE 
                                WHEN COALESCE(INVOICELITERS, 0) > 0 AND COALESCE(INVOICEAMOUNT, 0) > 0 THEN INVOICEAMOUNT / INVOICELITERS
                                WHEN COALESCE(ORDERLITER, 0) > 0 AND COALESCE(ORDERAMOUNT, 0) > 0 THEN ORDERAMOUNT / ORDERLITER
                                ELSE NULL
                            END
                        )
                        FROM (
                            SELECT INVOICELITERS, INVOICEAMOUNT, ORDERLITER, ORDERAMOUNT
                            FROM dieseltrans
                            WHERE COALESCE(CANCELORDER, 'N') != 'Y'
                              AND (COALESCE(INVOICEAMOUNT, 0) > 0 OR COALESCE(ORDERAMOUNT, 0) > 0)
                            ORDER BY ORDERDATE DESC, ODERNO DESC
                            LIMIT 100
                        ) recent_diesel;");
                    
                    // Rounded to cents before use, so every later projection starts from a
                    // two-decimal price.
                    if (recentPrice.HasValue && recentPrice.Value > 0)
                    {
                        fallbackDieselPrice = Math.Round(recentPrice.Value, 2);
                    }
                }
                catch { }

                // Routes are built in the order the grouping met them; the list is re-sorted by
                // trip count after the loop.
                foreach (var routeGroup in routesGrouped)
                {
                    int cNo = routeGroup.Key;
                    var trips = routeGroup.ToList();
                    
                    // Lookup master contract record for metadata
                    var masterContract = rawLoads.FirstOrDefault(l => l.ContractNo == cNo);

                    // Every trip counts, matched or not, so a trip with no fuel still adds its
                    // kilometres to the numerator of the route benchmark.
                    decimal totalDist = trips.Sum(t => t.DistanceKm);
                    decimal totalLit = trips.Sum(t => t.Liters);
                    decimal totalCost = trips.Sum(t => t.FuelCost);
                    // A trip counts as matched when its rounded litres are above zero.
                    int matchedTr = trips.Count(t => t.Liters > 0);

                    // Example: trips of 400 km/130 L, 380 km/125 L and 410 km/0 L give 1190 / 255
                    // = 4.67 km/L. That is higher than the 3.03 of the two fuelled trips alone,
                    // because the unfuelled trip's distance is included.
                    decimal routeBenchmarkKmL = totalLit > 0 ? (totalDist / totalLit) : 0m;
                    decimal routeBenchmarkL100km = totalDist > 0 ? (totalLit * 100m / totalDist) : 0m;

                    // The route's own cost per litre is preferred. The recent fleet price is used
                    // only when no litres matched on this route.
                    var routeAvgPricePerLiter = totalLit > 0 ? (totalCost / totalLit) : fallbackDieselPrice;

                    // Group by TruckReg
                    var trucks = trips
                        .GroupBy(t => t.RegNo, StringComparer.OrdinalIgnoreCase)
                        .Select(tg => 
                        {
                            // truckLoad is the truck's first fetched load on any contract. It
                            // supplies fallback fleet number, driver and vehicle group.
                            var truckTrips = tg.ToList();
                            var truckLoad = rawLoads.FirstOrDefault(l => string.Equals(l.RegNo, tg.Key, StringComparison.OrdinalIgnoreCase));

                            decimal tDist = truckTrips.Sum(t => t.DistanceKm);
                            decimal tLit = truckTrips.Sum(t => t.Liters);
                            decimal tCost = truckTrips.Sum(t => t.FuelCost);
                            int tMatched = truckTrips.Count(t => t.Liters > 0);

                            // Same division rule as the route: 0 km/L without litres and 0 L/100km
                            // without distance.
                            decimal tKmL = tLit > 0 ? (tDist / tLit) : 0m;
                            decimal tL100 = tDist > 0 ? (tLit * 100m / tDist) : 0m;
                            // Positive means the truck beats the route average. The percentage
                            // stays 0 when either side is 0, so trucks with no fuel show no
                            // spread.
                            decimal varKmL = routeBenchmarkKmL > 0 ? (tKmL - routeBenchmarkKmL) : 0m;
                            decimal varPct = (routeBenchmarkKmL > 0 && tKmL > 0) ? ((tKmL - routeBenchmarkKmL) / routeBenchmarkKmL * 100m) : 0m;

                            // A 1% band on each side counts as on target. With a benchmark of 3.00
                            // a truck needs more than 3.03 to be efficient and less than 2.97 (but
                            // above 0) to be in excess.
                            bool isMoreEfficient = tKmL > (routeBenchmarkKmL * 1.01m);
                            bool isLessEfficient = tKmL < (routeBenchmarkKmL * 0.99m) && tKmL > 0;

                            // Order matters: a truck with zero litres is "No Fuel Data" before the
                            // efficiency flags are checked, and a truck inside the band keeps "On
                            // Benchmark".
                            string status = "On Benchmark";
                            if (tLit == 0) status = "No Fuel Data";
                            else if (isMoreEfficient) status = "Efficient";
                            else if (isLessEfficient) status = "Excess Consumption";

                            // Calculate liters variance & cost variance
                            // Expected Liters = (Truck Actual Distance / Route Benchmark KM/L)
                            decimal expectedLit = (routeBenchmarkKmL > 0 && tKmL > 0) ? (tDist / routeBenchmarkKmL) : 0m;
                            // Positive means litres saved. Example: 1200 km against a benchmark of
                            // 3.0 expects 400 L; using 380 L gives +20, and at 22.00 per litre
                            // that is +440.00 cost variance. A truck without litres gets 0.
                            decimal litVariance = (expectedLit > 0 && tLit > 0) ? (expectedLit - tLit) : 0m;
                            // Priced at this route's average litre price, not the fleet price.
                            decimal costVariance = litVariance * routeAvgPricePerLiter;

                            // The most frequent non-blank driver name across the truck's trips on
                            // this route. Ties go to the name seen first, because GroupBy keeps
                            // first-appearance order and OrderByDescending is stable.
                            var driverGroup = truckTrips.Where(x => !string.IsNullOrWhiteSpace(x.DriverName))
                                .GroupBy(x => x.DriverName)
                                .OrderByDescending(g => g.Count())
                                .FirstOrDefault();

                            // FleetNo comes from the first trip on this route, then from
                            // truckLoad. DriverName falls back to truckLoad and finally to
                            // "Assigned Fleet Driver". RegNo keeps the casing of the first trip in
                            // the group.
                            return new TruckBenchmarkDto
                            {
                                RegNo = tg.Key,
                                FleetNo = truckTrips.FirstOrDefault()?.FleetNo ?? truckLoad?.FleetNo ?? "",
                                DriverName = driverGroup?.Key ?? truckLoad?.DriverName ?? "Assigned Fleet Driver",
                                VehGroup = truckLoad?.VehGroup ?? "",
                                TripsCount = truckTrips.Count,
                                MatchedTripsCount = tMatched,
                                TotalDistanceKm = Math.Round(tDist, 1),
                                TotalLiters = Math.Round(tLit, 1),
                                TotalFuelCost = Math.Round(tCost, 2),
                                KmL = Math.Round(tKmL, 2),
                                L100km = Math.Round(tL100, 2),
                                RouteBenchmarkKmL = Math.Round(routeBenchmarkKmL, 2),
                                VarianceKmL = Math.Round(varKmL, 2),
                                VariancePct = Math.Round(varPct, 1),
                                Status = status,
                                IsMoreEfficient = isMoreEfficient,
                                LitersVariance = Math.Round(litVariance, 1),
                                CostVarianceZar = Math.Round(costVariance, 2)
                            };
                        })
                        .Where(t => t.TripsCount >= minTrips)
                        .OrderByDescending(t => t.KmL)
                        .ToList();

                    // Trucks without km/L are left out of the ranking. Because the list is already
                    // sorted by km/L descending, the first entry is the best and the last the
                    // lowest; with one truck both are the same.
                    var validTrucksForRanking = trucks.Where(t => t.KmL > 0).ToList();
                    var bestTruckDto = validTrucksForRanking.FirstOrDefault();
                    var lowestTruckDto = validTrucksForRanking.LastOrDefault();

                    // Both counts use only trucks that passed minTrips.
                    int routeEfficientTrucks = trucks.Count(t => t.IsMoreEfficient);
                    int routeExcessTrucks = trucks.Count(t => t.Status == "Excess Consumption");
                    // Savings and excess are kept apart so the fleet summary can report both.
                    // Their difference becomes NetLitersSaved on the route.
                    decimal routeLitersSaved = trucks.Where(t => t.LitersVariance > 0).Sum(t => t.LitersVariance);
                    decimal routeLitersExcess = trucks.Where(t => t.LitersVariance < 0).Sum(t => Math.Abs(t.LitersVariance));
                    // Adds the already rounded per-truck cost variances, each priced at this
                    // route's litre price.
                    decimal routeCostImpact = trucks.Sum(t => t.CostVarianceZar);

                    // Route distance, litres and cost use all trips, while the truck counts and
                    // litre variances use only the trucks that passed the filter.
                    totalFleetKm += totalDist;
                    totalFleetLiters += totalLit;
                    totalFleetCost += totalCost;
                    outperformingTrucksTotal += routeEfficientTrucks;
                    underperformingTrucksTotal += routeExcessTrucks;
                    totalLitersSavedFleet += routeLitersSaved;
                    totalLitersExcessFleet += routeLitersExcess;

                    // Contract metadata comes from the first fetched load of this contract. "-"
                    // and 0 mark a route with no truck that has positive km/L.
                    var routeDto = new RouteBenchmarkDto
                    {
                        ContractNo = cNo,
                        ContractName = masterContract?.ContractName ?? $"Contract #{cNo}",
                        ContractDistance = masterContract?.ContractDistance ?? 0m,
                        TargetFuelConsumption = masterContract?.TargetFuelConsumption ?? 0m,
                        TotalTrips = trips.Count,
                        MatchedTrips = matchedTr,
                        TotalDistanceKm = Math.Round(totalDist, 1),
                        TotalLiters = Math.Round(totalLit, 1),
                        TotalFuelCost = Math.Round(totalCost, 2),
                        BenchmarkKmL = Math.Round(routeBenchmarkKmL, 2),
                        BenchmarkL100km = Math.Round(routeBenchmarkL100km, 2),
                        AvgDieselPricePerLiter = Math.Round(routeAvgPricePerLiter, 2),
                        TrucksCount = trucks.Count,
                        EfficientTrucksCount = routeEfficientTrucks,
                        ExcessTrucksCount = routeExcessTrucks,
                        BestTruckReg = bestTruckDto?.RegNo ?? "-",
                        BestTruckKmL = bestTruckDto?.KmL ?? 0m,
                        LowestTruckReg = lowestTruckDto?.RegNo ?? "-",
                        LowestTruckKmL = lowestTruckDto?.KmL ?? 0m,
                        NetLitersSaved = Math.Round(routeLitersSaved - routeLitersExcess, 1),
                        NetCostImpactZar = Math.Round(routeCostImpact, 2),
                        Trucks = trucks
                    };

                    routeDtos.Add(routeDto);
                }

                // Busiest routes come first. Ties keep their previous order.
                routeDtos = routeDtos.OrderByDescending(r => r.TotalTrips).ToList();
                // The top route is the highest benchmark among routes with positive km/L,
                // regardless of its position in the sorted list.
                var topRoute = routeDtos.Where(r => r.BenchmarkKmL > 0).OrderByDescending(r => r.BenchmarkKmL).FirstOrDefault();

                // Fleet figures are recomputed from the summed totals rather than averaged from
                // route benchmarks, so routes weigh in by distance and litres.
                decimal fleetBenchmarkKmL = totalFleetLiters > 0 ? (totalFleetKm / totalFleetLiters) : 0m;
                decimal fleetBenchmarkL100km = totalFleetKm > 0 ? (totalFleetLiters * 100m / totalFleetKm) : 0m;
                // The fleet litre price is actual cost over actual litres, falling back to the
                // recent price only when no litres matched at all.
                decimal fleetAvgPricePerLiter = totalFleetLiters > 0 ? (totalFleetCost / totalFleetLiters) : fallbackDieselPrice;

                // NetCostVarianceZar prices the fleet's saved and excess litres at the fleet
                // average, so it can differ from the sum of the routes' NetCostImpactZar, which
                // use route prices. TotalTrips and MatchedTrips count every trip, including those
                // of filtered-out trucks.
                var summary = new ReportSummaryDto
                {
                    TotalRoutes = routeDtos.Count,
                    TotalTrips = tripAudits.Count,
                    MatchedTrips = tripAudits.Count(t => t.Liters > 0),
                    TotalDistanceKm = Math.Round(totalFleetKm, 1),
                    TotalLiters = Math.Round(totalFleetLiters, 1),
                    TotalFuelCost = Math.Round(totalFleetCost, 2),
                    FleetBenchmarkKmL = Math.Round(fleetBenchmarkKmL, 2),
                    FleetBenchmarkL100km = Math.Round(fleetBenchmarkL100km, 2),
                    AvgDieselPricePerLiter = Math.Round(fleetAvgPricePerLiter, 2),
                    TotalOwnFleetTrucksEvaluated = activeTruckRegs.Count,
                    OutperformingTrucksCount = outperformingTrucksTotal,
                    UnderperformingTrucksCount = underperformingTrucksTotal,
                    TotalLitersSaved = Math.Round(totalLitersSavedFleet, 1),
                    TotalLitersExcess = Math.Round(totalLitersExcessFleet, 1),
                    NetCostVarianceZar = Math.Round(((totalLitersSavedFleet * fleetAvgPricePerLiter) - (totalLitersExcessFleet * fleetAvgPricePerLiter)), 2),
                    TopRouteName = topRoute?.ContractName ?? "N/A",
                    TopRouteKmL = topRoute?.BenchmarkKmL ?? 0m
                };

                // Any exception after validation, apart from a failing price query, ends in the
                // 500 below.
                return Ok(new FuelRouteBenchmarkResponse
                {
                    StartDate = start,
                    EndDate = end,
                    Summary = summary,
                    Routes = routeDtos
                });
            }
            catch (Exception ex)
            {
                // Returns the exception message in the error field.
                return StatusCode(500, new { message = "Failed to calculate fuel route benchmarking report", error = ex.Message });
            }
        }

        /// <summary>
        /// Returns the per-trip audit for one truck on one contract, each trip with its matched
        /// orders. Results can differ from the report: only this contract's loads bound the
        /// windows, the diesel query is not limited to CRNUMBER '999999', and the reference
        /// distance is taken from this truck alone.
        /// </summary>
        [HttpGet("trip-details")]
        public async Task<IActionResult> GetTripDetails(
            [FromQuery] int contractNo,
            [FromQuery] string regNo,
            [FromQuery] DateTime startDate,
            [FromQuery] DateTime endDate)
        {
            // A blank regNo or a contract number of 0 or less is rejected before any query runs.
            if (string.IsNullOrWhiteSpace(regNo) || contractNo <= 0)
            {
                return BadRequest(new { message = "contractNo and regNo are required" });
            }

            try
            {
                // Disposed at the end of the try block, including when the empty-result path
                // returns early.
                using var connection = _dbConnectionFactory.CreateConnection();
                connection.Open();

                // Fetch loads for this exact route & truck
                var loadsSql = @"
                    SELECT 
                        COALESCE(CAST(l.LOADCONNO AS CHAR), '') AS LoadConNo,
                        l.REGNO AS RegNo,
                        COALESCE(l.FLEETNO, t.FLEETNO, '') AS FleetNo,
                        l.CONTRACTNO AS ContractNo,
                        COALESCE(c.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO)) AS ContractName,
                        COALESCE(c.DISTANCE, 0.0) AS ContractDistance,
                        COALESCE(c.fuel_consumption, 0.0) AS TargetFuelConsumption,
                        l.LOADEDDATE AS LoadedDate,
                        l.OFFLOADEDDATE AS OffloadedDate,
                        COALESCE(l.TOTALKILO, 0.0) AS TotalKilo,
                        l.KILOREADING AS KiloReading,
                        l.KILOOFFLOAD AS KiloOffload,
                        COALESCE(dr.FULLNAMES, CAST(l.DRIVER AS CHAR), '') AS DriverName,
                        COALESCE(t.VEHGROUP, l.VEHGROUP, '') AS VehGroup
                    FROM loadcons l
                    LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN drivers dr ON l.DRIVER = dr.DRIVERNO
                    WHERE l.CANCEL != 'Y'
                      AND l.CONTRACTNO = @ContractNo
                      AND l.REGNO = @RegNo
                      AND l.LOADEDDATE >= @StartDate
                      AND l.LOADEDDATE <= @EndDate
                      AND (l.SUBCODE = '999999' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))
                    ORDER BY l.LOADEDDATE ASC, l.LOADCONNO ASC";

                // Dates are passed as given, without .Date, so any time of day in them narrows the
                // LOADEDDATE range.
                var loadsResult = await connection.QueryAsync<RawLoadRecord>(loadsSql, new { ContractNo = contractNo, RegNo = regNo.Trim(), StartDate = startDate, EndDate = endDate });
                var truckLoads = loadsResult.ToList();

                // No loads gives an empty array, not a 404.
                if (!truckLoads.Any())
                {
                    return Ok(new List<TripAuditItemDto>());
                }

                // Fetch all diesel orders in a wider date window for this truck
                var dieselStart = startDate.AddDays(-3);
                // The same three-day margin as the report, applied to this endpoint's own range.
                var dieselEnd = endDate.AddDays(3);

                // Orders are restricted to the exact registration only. Unlike the report, there
                // is no check on truckinfo, so any truck's orders under this registration are
                // read.
                var dieselSql = @"
                    SELECT 
                        COALESCE(CAST(d.ODERNO AS CHAR), '') AS OrderNo,
                        d.HORSEREGNO AS HorseRegNo,
                        d.ORDERDATE AS OrderDate,
                        COALESCE(CAST(d.ORDERTIME AS CHAR), '') AS OrderTime,
                        COALESCE(d.ORDERLITER, 0.0) AS OrderLiter,
                        COALESCE(d.INVOICELITERS, 0.0) AS InvoiceLiters,
                        COALESCE(d.ORDERAMOUNT, 0.0) AS OrderAmount,
                        COALESCE(d.INVOICEAMOUNT, 0.0) AS InvoiceAmount,
                        COALESCE(d.INVOICED, 'N') AS Invoiced,
                        COALESCE(d.ODOREADING, 0.0) AS OdoReading,
                        COALESCE(CAST(d.DEPOTCODE AS CHAR), '') AS DepotCode,
                        COALESCE(dep.DEPOTNAME, '') AS DepotName,
                        TRIM(CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, ''))) AS DriverName
                    FROM dieseltrans d
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    WHERE d.CANCELORDER != 'Y'
                      AND d.HORSEREGNO = @RegNo
                      AND d.ORDERDATE >= @DieselStart
                      AND d.ORDERDATE <= @DieselEnd
                    ORDER BY d.ORDERDATE ASC, d.ORDERTIME ASC, d.ODERNO ASC";

                // regNo is trimmed here as in the loads query, so both queries look up the same
                // value.
                var dieselResult = await connection.QueryAsync<RawDieselRecord>(dieselSql, new { RegNo = regNo.Trim(), DieselStart = dieselStart, DieselEnd = dieselEnd });
                var truckDiesels = dieselResult.ToList();

                // Local to this request and this truck, so claims made by other trucks play no
                // part here.
                var assignedSlips = new HashSet<string>();
                var tripAudits = new List<TripAuditItemDto>();

                // The windows use the same previous/next-trip bounds and single-day clamp as the
                // report. The neighbours, however, are only this contract's loads for the truck.
                for (int i = 0; i < truckLoads.Count; i++)
                {
                    var load = truckLoads[i];
                    DateTime tripStartDate = load.LoadedDate.Date;
                    DateTime tripEndDate = load.OffloadedDate?.Date ?? load.LoadedDate.Date;

                    DateTime tStart;
                    if (i > 0)
                    {
                        var prevEnd = truckLoads[i - 1].OffloadedDate?.Date ?? truckLoads[i - 1].LoadedDate.Date;
                        tStart = prevEnd > tripStartDate.AddDays(-1) ? prevEnd : tripStartDate.AddDays(-1);
                    }
                    else
                    {
                        tStart = tripStartDate.AddDays(-1);
                    }

                    DateTime tEnd;
                    if (i < truckLoads.Count - 1)
                    {
                        var nextStart = truckLoads[i + 1].LoadedDate.Date;
                        var divider = nextStart.AddDays(-1);
                        tEnd = divider < tripEndDate.AddDays(1) ? divider : tripEndDate.AddDays(1);
                    }
                    else
                    {
                        tEnd = tripEndDate.AddDays(1);
                    }

                    if (tEnd < tStart)
                    {
                        tEnd = tStart;
                    }

                    var matched = truckDiesels.Where(o =>
                        !assignedSlips.Contains(o.OrderNo) &&
                        o.OrderDate.Date >= tStart &&
                        o.OrderDate.Date <= tEnd).ToList();

                    // Marked after selection, so each trip keeps every order in its inclusive
                    // window and later trips cannot take them again.
                    foreach (var m in matched)
                    {
                        assignedSlips.Add(m.OrderNo);
                    }

                    // Distance calculation with anomaly protection
                    var activeContractAvgs = truckLoads.Where(l => l.TotalKilo > 0 && l.TotalKilo < 3000).Select(l => l.TotalKilo).OrderBy(x => x).ToList();
                    // The reference is the load's own contract distance if positive, otherwise the
                    // upper-middle TotalKilo, over 0 and under 3000, among this truck's loads on
                    // the contract. The report instead takes the median across all trucks on the
                    // contract. The list is rebuilt on every pass but depends only on truckLoads.
                    decimal refDist = load.ContractDistance > 0 ? load.ContractDistance : (activeContractAvgs.Count > 0 ? activeContractAvgs[activeContractAvgs.Count / 2] : 0m);
                    decimal dist = load.TotalKilo;
                    // Same odometer fallback as the report: used only when both readings exist,
                    // the offload reading is higher, and the gap stays under 3000.
                    if (dist <= 0 || dist > 3000)
                    {
                        if (load.KiloReading.HasValue && load.KiloOffload.HasValue && load.KiloOffload.Value > load.KiloReading.Value)
                        {
                            var kiloDiff = load.KiloOffload.Value - load.KiloReading.Value;
                            if (kiloDiff > 0 && kiloDiff < 3000)
                            {
                                dist = kiloDiff;
                            }
                        }
                    }
                    
                    // The same outlier limit of max(200, 3 × reference) as the report. With no
                    // positive reference, the distance from the steps above is kept.
                    if (dist <= 0 || dist > 3000 || (refDist > 0 && dist > Math.Max(200m, refDist * 3m)))
                    {
                        if (refDist > 0)
                        {
                            dist = refDist;
                        }
                        else if (load.ContractDistance > 0)
                        {
                            dist = load.ContractDistance;
                        }
                    }

                    // Effective litres and amounts, summed as in the report.
                    decimal litres = matched.Sum(m => m.EffectiveLiters);
                    decimal fuelCost = matched.Sum(m => m.EffectiveAmount);
                    decimal kmL = litres > 0 ? (dist / litres) : 0m;
                    decimal l100km = dist > 0 ? (litres * 100m / dist) : 0m;

                    // Rounded the same way as the report, so the row for a trip that both
                    // endpoints match the same way shows the same figures.
                    tripAudits.Add(new TripAuditItemDto
                    {
                        LoadConNo = load.LoadConNo,
                        RegNo = load.RegNo,
                        FleetNo = load.FleetNo,
                        ContractNo = load.ContractNo,
                        ContractName = load.ContractName,
                        LoadedDate = load.LoadedDate,
                        OffloadedDate = load.OffloadedDate,
                        DistanceKm = Math.Round(dist, 1),
                        DriverName = load.DriverName,
                        Liters = Math.Round(litres, 1),
                        FuelCost = Math.Round(fuelCost, 2),
                        KmL = Math.Round(kmL, 2),
                        L100km = Math.Round(l100km, 2),
                        MatchedOrdersCount = matched.Count,
                        Orders = matched.Select(m => new MatchedDieselOrderDto
                        {
                            OrderNo = m.OrderNo,
                            OrderDate = m.OrderDate,
                            OrderTime = m.OrderTime,
                            HorseRegNo = m.HorseRegNo,
                            DepotCode = m.DepotCode,
                            DepotName = m.DepotName,
                            Liters = Math.Round(m.EffectiveLiters, 1),
                            Amount = Math.Round(m.EffectiveAmount, 2),
                            OdoReading = m.OdoReading,
                            Invoiced = m.Invoiced,
                            DriverName = m.DriverName
                        }).ToList()
                    });
                }

                // A bare array of trips in load date order; no summary is attached.
                return Ok(tripAudits);
            }
            catch (Exception ex)
            {
                // Any failure returns a 500 carrying the exception message.
                return StatusCode(500, new { message = "Failed to fetch trip audit details", error = ex.Message });
            }
        }
    }
}
