/*
 * Serves an overload compliance report over HTTP. It reads load records plus truck, trailer and
 * combination configuration through Dapper, on connections from DbConnectionFactory. Each report
 * action first loads the three spec maps, then queries loads with a WHERE clause built from fixed
 * fragments and named parameters. Every load is judged against a legal limit from
 * ResolveCombinationMassLimits and an effective gross mass from CalculateEffectiveGross.
 * GetSummary rolls loads up per truck and trailer combination, GetDrilldown lists the trips of one
 * combination, and GetTrendAnalysis buckets twelve months. Any exception becomes a 500 response
 * that carries the exception message.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Both route templates map to the same actions, so api/reports/overload/summary and
/// api/overload-report/summary both reach GetSummary.
/// </summary>
[ApiController]
[Route("api/reports/overload")]
[Route("api/overload-report")]
public class OverloadReportController : ControllerBase
{
    /// <summary>
    /// Each action creates its own connection from this factory in a using declaration, so the
    /// connection is disposed when the action returns.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    public OverloadReportController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Returns the reference lists in one payload: the first companyinfo row, the clients, the open
    /// contracts and the trucks. The four queries run one after another on the same connection.
    /// </summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Query Company Info
            var companySql = @"
                    SELECT 
                        COMPANYNAME as CompanyName,
                        COMPANYREG as RegNo,
                        COMPANYVAT as VatNo
                    FROM companyinfo
                    LIMIT 1";
            // LIMIT 1 with QueryFirstOrDefaultAsync yields one row or null, so Company is
            // serialized as null when the table is empty.
            var company = await conn.QueryFirstOrDefaultAsync<dynamic>(companySql);

            // Query Clients
            var clientsSql = @"
                    SELECT DISTINCT 
                        c.DEB_CODE as Code, 
                        COALESCE(NULLIF(TRIM(c.DEB_NAME), ''), c.DEB_CODE) as Description
                    FROM clients c
                    WHERE c.DEB_CODE IS NOT NULL AND TRIM(c.DEB_CODE) != ''
                    ORDER BY Description ASC";
            // A client with a blank name falls back to its code as Description, so code X with
            // name '  ' is listed as X. DISTINCT drops repeated code and name pairs.
            var clients = (await conn.QueryAsync<dynamic>(clientsSql)).ToList();

            // Query Contracts
            var contractsSql = @"
                    SELECT 
                        cnt.CONTRACTNO as Code, 
                        COALESCE(NULLIF(TRIM(cnt.CONTRACTNAME), ''), CAST(cnt.CONTRACTNO AS CHAR)) as Description,
                        cnt.DEBCODE as DebCode,
                        COALESCE(cnt.AVGTONS, 0) as AvgTons,
                        COALESCE(cnt.PBSAVGTONS, 0) as PbsAvgTons
                    FROM contracts cnt
                    WHERE cnt.CONTRACTNO IS NOT NULL AND COALESCE(cnt.COMPLETED, 'N') != 'Y'
                    ORDER BY Description ASC";
            // Contracts whose COMPLETED flag is 'Y' are left out, and a null flag counts as 'N',
            // so unflagged contracts stay listed. AvgTons and PbsAvgTons default to 0 when null.
            var contracts = (await conn.QueryAsync<dynamic>(contractsSql)).ToList();

            // Query Vehicles
            var vehiclesSql = @"
                    SELECT DISTINCT 
                        t.REGISTRATIONO as RegNo,
                        COALESCE(NULLIF(TRIM(t.FLEETNO), ''), t.REGISTRATIONO) as FleetNo,
                        COALESCE(TRIM(t.MAKE), '') as Make,
                        COALESCE(TRIM(t.model), '') as Model,
                        COALESCE(t.PBS, 'N') as Pbs
                    FROM truckinfo t
                    WHERE t.REGISTRATIONO IS NOT NULL AND TRIM(t.REGISTRATIONO) != ''
                    ORDER BY FleetNo ASC";
            // FleetNo falls back to the registration when blank, and the sort uses that fallback,
            // so trucks without a fleet number sort by registration among the others.
            var vehicles = (await conn.QueryAsync<dynamic>(vehiclesSql)).ToList();

            return Ok(new
            {
                Company = company,
                Clients = clients,
                Contracts = contracts,
                Vehicles = vehicles
            });
        }
        catch (Exception ex)
        {
            // A failure in any of the four queries ends here, and the client gets the exception
            // message in Details rather than a partial payload.
            return StatusCode(500, new { Error = "Failed to load overload report lookups", Details = ex.Message });
        }
    }

    /// <summary>
    /// Filter model bound from the summary query string. Dates are optional and get defaults in
    /// GetSummary. Blank or 'ALL' for DebCode and RegNo, and null or zero for ContractNo, mean no
    /// restriction.
    /// </summary>
    public class OverloadFilterRequest
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string? DebCode { get; set; }
        public int? ContractNo { get; set; }
        public string? RegNo { get; set; }
        /// <summary>
        /// Extra tolerance in percent. It only matters when it is larger than the built-in grace (2
        /// for non-PBS, 0 for PBS), because GetSummary takes the larger of the two.
        /// </summary>
        public decimal TolerancePercent { get; set; } = 0.0m;
        public string? Search { get; set; }
        /// <summary>
        /// Recognised values are PBS_ONLY and STANDARD_ONLY; any other value, including the
        /// default, leaves the rows unfiltered.
        /// </summary>
        public string PbsFilter { get; set; } = "ALL";
        /// <summary>
        /// Recognised values are OVERLOAD_ONLY and COMPLIANT_ONLY; any other value leaves the rows
        /// unfiltered.
        /// </summary>
        public string OverloadFilter { get; set; } = "ALL";
    }

    /// <summary>
    /// Totals over every combination row built in GetSummary. They are computed before the PBS,
    /// overload and search filters narrow the returned rows.
    /// </summary>
    public class OverloadReportSummaryDto
    {
        public int TotalCombinations { get; set; }
        public int TotalLoads { get; set; }
        public int TotalOverloadedLoads { get; set; }
        public int TotalCompliantLoads { get; set; }
        /// <summary>
        /// Percent of loads above the allowed limit, rounded to two places, so 3 overloaded out of
        /// 40 gives 7.5. With no loads this is 0, while ComplianceRate is 100.
        /// </summary>
        public decimal OverloadPercentage => TotalLoads > 0 ? Math.Round((decimal)TotalOverloadedLoads / TotalLoads * 100, 2) : 0;
        public decimal ComplianceRate => TotalLoads > 0 ? Math.Round((decimal)TotalCompliantLoads / TotalLoads * 100, 2) : 100;
        
        /// <summary>
        /// Load-weighted mean of the row averages in whole kg; it stays 0 when there are no loads.
        /// </summary>
        public decimal AverageGrossMassKg { get; set; }
        public decimal AverageGrossMassTons => Math.Round(AverageGrossMassKg / 1000m, 2);
        
        public decimal TotalPayloadTons { get; set; }
        
        public decimal TotalExcessOverloadKg { get; set; }
        public decimal TotalExcessOverloadTons => Math.Round(TotalExcessOverloadKg / 1000m, 2);
        
        /// <summary>
        /// Highest effective gross of any single load across all combinations.
        /// </summary>
        public decimal MaxGrossMassRecordedKg { get; set; }
        public decimal MaxGrossMassRecordedTons => Math.Round(MaxGrossMassRecordedKg / 1000m, 2);
        
        /// <summary>
        /// PbsLoadsCount and StandardLoadsCount split TotalLoads by each combination's IsPbs flag,
        /// so together they always equal TotalLoads.
        /// </summary>
        public int PbsLoadsCount { get; set; }
        public int StandardLoadsCount { get; set; }
        /// <summary>
        /// Loads above 105 percent of the legal limit, counted regardless of tolerance.
        /// </summary>
        public int ProsecutableOverloadsCount { get; set; }
    }

    /// <summary>
    /// One row per distinct truck and trailer key. It is filled from ResolveCombinationMassLimits
    /// and from the loads grouped under that key.
    /// </summary>
    public class CombinationOverloadRowDto
    {
        public string CombinationKey { get; set; } = string.Empty;
        public string CombinationName { get; set; } = string.Empty;
        public string TruckRegNo { get; set; } = string.Empty;
        public string TruckFleetNo { get; set; } = string.Empty;
        public string TrailerA { get; set; } = string.Empty;
        public string TrailerB { get; set; } = string.Empty;
        public string TruckMakeModel { get; set; } = string.Empty;
        /// <summary>
        /// The defaults of 7 axles and 56000 kg are overwritten in GetSummary with the resolved
        /// specs.
        /// </summary>
        public int TotalAxles { get; set; } = 7;
        public bool IsPbs { get; set; }
        public bool IsRtms { get; set; }
        
        public decimal LegalGcmKg { get; set; } = 56000;
        public decimal LegalGcmTons => Math.Round(LegalGcmKg / 1000m, 2);
        /// <summary>
        /// Grace here depends only on IsPbs and ignores TolerancePercent. A standard combination
        /// therefore shows AllowableGcmKg 56000 * 1.02 = 57120 even when a larger tolerance was
        /// used to count overloads.
        /// </summary>
        public decimal GracePercent => IsPbs ? 0m : 2.0m;
        public decimal AllowableGcmKg => Math.Round(LegalGcmKg * (1.0m + (GracePercent / 100m)), 0);
        public decimal AllowableGcmTons => Math.Round(AllowableGcmKg / 1000m, 2);
        
        public decimal CombinationTareKg { get; set; }
        /// <summary>
        /// Payload headroom is the legal limit minus the estimated tare, floored at zero; 56000 -
        /// 18500 gives 37500 kg, shown as 37.5 tons.
        /// </summary>
        public decimal MaxLegalPayloadKg => Math.Max(0, LegalGcmKg - CombinationTareKg);
        public decimal MaxLegalPayloadTons => Math.Round(MaxLegalPayloadKg / 1000m, 2);
        
        public int TotalLoads { get; set; }
        public int OverloadedLoadsCount { get; set; }
        public int CompliantLoadsCount { get; set; }
        public int ProsecutableCount { get; set; }
        
        /// <summary>
        /// These rates round to one decimal, unlike the two decimals used in the summary.
        /// </summary>
        public decimal OverloadRate => TotalLoads > 0 ? Math.Round((decimal)OverloadedLoadsCount / TotalLoads * 100, 1) : 0;
        public decimal ComplianceRate => TotalLoads > 0 ? Math.Round((decimal)CompliantLoadsCount / TotalLoads * 100, 1) : 100;
        
        /// <summary>
        /// Mean effective gross over the group's loads, rounded to whole kg in GetSummary.
        /// </summary>
        public decimal AvgGrossMassKg { get; set; }
        public decimal AvgGrossMassTons => Math.Round(AvgGrossMassKg / 1000m, 2);
        /// <summary>
        /// Average and total payload come from the CINVTONS column as stored, with no kg scaling.
        /// </summary>
        public decimal AvgPayloadTons { get; set; }
        
        public decimal MaxGrossMassKg { get; set; }
        public decimal MaxGrossMassTons => Math.Round(MaxGrossMassKg / 1000m, 2);
        
        public decimal TotalExcessKg { get; set; }
        public decimal TotalExcessTons => Math.Round(TotalExcessKg / 1000m, 2);
        
        public decimal TotalPayloadTons { get; set; }
        
        /// <summary>
        /// The client and contract names that appear on the most loads in the group; empty when
        /// none of the loads carries a name.
        /// </summary>
        public string PrimaryClient { get; set; } = string.Empty;
        public string PrimaryContract { get; set; } = string.Empty;
        /// <summary>
        /// One of COMPLIANT, WARNING or OVERLOADED, set from the overload rate in GetSummary.
        /// </summary>
        public string ComplianceStatus { get; set; } = "COMPLIANT";
    }

    /// <summary>
    /// One trip returned by GetDrilldown. It carries the raw mass columns, normalised to kg, and
    /// the effective gross used for the overload decision.
    /// </summary>
    public class LoadTripDetailDto
    {
        public int LoadconNo { get; set; }
        public DateTime? LoadedDate { get; set; }
        public DateTime? OffloadedDate { get; set; }
        public string ClientCode { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = string.Empty;
        public string Commodity { get; set; } = string.Empty;
        public string LoadingPoint { get; set; } = string.Empty;
        public string OffloadingPoint { get; set; } = string.Empty;
        public string Driver { get; set; } = string.Empty;
        public string WaybillNo { get; set; } = string.Empty;
        public string DeliveryDocketNo { get; set; } = string.Empty;
        
        public decimal LoadTareKg { get; set; }
        public decimal LoadGrossKg { get; set; }
        public decimal LoadMassKg { get; set; }
        /// <summary>
        /// Kept as read, not scaled, unlike the kg fields above it.
        /// </summary>
        public decimal CinvTons { get; set; }
        
        /// <summary>
        /// The value chosen by CalculateEffectiveGross; this, not LoadGrossKg, is what gets
        /// compared with the limit.
        /// </summary>
        public decimal EffectiveGrossKg { get; set; }
        public decimal EffectiveGrossTons => Math.Round(EffectiveGrossKg / 1000m, 2);
        
        public decimal LegalGcmKg { get; set; }
        public decimal LegalGcmTons => Math.Round(LegalGcmKg / 1000m, 2);
        
        /// <summary>
        /// Grace here is derived from the limit alone: 0 at 64000 kg or more, otherwise 2 percent.
        /// So 56000 gives an allowable 57120, while 68000 stays 68000. GetDrilldown decides PBS
        /// from the resolved specs instead.
        /// </summary>
        public decimal GracePercent => LegalGcmKg >= 64000 ? 0m : 2.0m;
        public decimal AllowableGcmKg => Math.Round(LegalGcmKg * (1.0m + (GracePercent / 100m)), 0);
        public decimal AllowableGcmTons => Math.Round(AllowableGcmKg / 1000m, 2);
        
        /// <summary>
        /// Variance is measured against the legal limit, not the allowable one. A 57000 kg load
        /// against 56000 gives 1000 kg, 1.0 tons and 1.79 percent, even though that load sits
        /// inside the 2 percent grace.
        /// </summary>
        public decimal VarianceKg => EffectiveGrossKg - LegalGcmKg;
        public decimal VarianceTons => Math.Round(VarianceKg / 1000m, 2);
        /// <summary>
        /// A zero limit returns 0 instead of dividing by zero.
        /// </summary>
        public decimal VariancePercent => LegalGcmKg > 0 ? Math.Round((VarianceKg / LegalGcmKg) * 100m, 2) : 0;
        
        public bool IsOverloaded { get; set; }
        public bool IsProsecutableOverload { get; set; }
        /// <summary>
        /// One of LEGAL, LEGAL (2% GRACE), OVERLOAD or PROSECUTABLE, as assigned in GetDrilldown.
        /// </summary>
        public string OverloadSeverity { get; set; } = "LEGAL";
    }

    /// <summary>
    /// Builds the combination overview. Loads in the date range are grouped by truck and trailers,
    /// and each group becomes a row with counts, masses and a status. Totals are summed over all
    /// rows, and only then do the PBS, overload and search filters narrow the rows returned.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary([FromQuery] OverloadFilterRequest req)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            var today = DateTime.Today;
            // Missing dates default to the first of the current month through today. Only the date
            // part of a supplied value is kept.
            var start = req.StartDate?.Date ?? new DateTime(today.Year, today.Month, 1);
            var end = req.EndDate?.Date ?? today;
            // Reversed bounds are swapped, so a start after the end still yields a valid range
            // instead of no rows.
            if (end < start) { var tmp = start; start = end; end = tmp; }
            // The upper bound is 23:59:59 on the end day, so loads stamped up to that second of
            // the end day are included.
            var endOfDay = end.Date.AddDays(1).AddSeconds(-1);

            // The three maps are loaded in full once per request and then shared by every group's
            // ResolveCombinationMassLimits call.
            var vehicleSpecs = await LoadVehicleSpecsMap(conn);
            var trailerSpecs = await LoadTrailerSpecsMap(conn);
            var combinationConfigs = await LoadCombinationConfigMap(conn);

            // Only these fixed fragments are joined into the SQL. Every value from the request
            // goes in through the matching DynamicParameters entry.
            var whereClauses = new List<string>
            {
                "l.CANCEL != 'Y'",
                "l.LOADEDDATE >= @StartDate",
                "l.LOADEDDATE <= @EndDate"
            };
            
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", endOfDay);
            
            // 'ALL' is treated like an empty filter; any other value is trimmed before binding.
            if (!string.IsNullOrWhiteSpace(req.DebCode) && req.DebCode != "ALL")
            {
                whereClauses.Add("l.DEBCODE = @DebCode");
                parameters.Add("DebCode", req.DebCode.Trim());
            }
            if (req.ContractNo.HasValue && req.ContractNo.Value > 0)
            {
                whereClauses.Add("l.CONTRACTNO = @ContractNo");
                parameters.Add("ContractNo", req.ContractNo.Value);
            }
            if (!string.IsNullOrWhiteSpace(req.RegNo) && req.RegNo != "ALL")
            {
                // The registration filter matches either REGNO or FLEETNO, so a fleet number also
                // works as the filter value.
                whereClauses.Add("(l.REGNO = @RegNo OR l.FLEETNO = @RegNo)");
                parameters.Add("RegNo", req.RegNo.Trim());
            }
            
            var whereSql = "WHERE " + string.Join(" AND ", whereClauses);
            
            // Query all relevant loads
            var sql = $@"
                    SELECT 
                        l.LOADCONNO as LoadconNo,
                        l.LOADEDDATE as LoadedDate,
                        l.OFFLOADEDDATE as OffloadedDate,
                        TRIM(l.REGNO) as RegNo,
                        COALESCE(TRIM(l.FLEETNO), '') as FleetNo,
                        COALESCE(TRIM(l.TRAILERA), '') as TrailerA,
                        COALESCE(TRIM(l.TRAILERB), '') as TrailerB,
                        COALESCE(TRIM(l.DEBCODE), '') as DebCode,
                        COALESCE(TRIM(cl.DEB_NAME), l.DEBCODE, '') as ClientName,
                        l.CONTRACTNO as ContractNo,
                        COALESCE(TRIM(cnt.CONTRACTNAME), '') as ContractName,
                        COALESCE(TRIM(com.NAME), '') as Commodity,
                        COALESCE(TRIM(lp_load.NAME), TRIM(l.INVLOADING), '') as LoadingPoint,
                        COALESCE(TRIM(lp_off.NAME), TRIM(l.INVOFFLOADING), '') as OffloadingPoint,
                        COALESCE(TRIM(d.FULLNAMES), TRIM(l.DRIVER), '') as Driver,
                        COALESCE(TRIM(l.OFFLOADWAYBILL), TRIM(l.LOADWAYBILL), '') as WaybillNo,
                        COALESCE(l.LOADTARE, 0) as LoadTare,
                        COALESCE(l.LOADGROSS, 0) as LoadGross,
                        COALESCE(l.LOADMASS, 0) as LoadMass,
                        COALESCE(l.OFFTARE, 0) as OffTare,
                        COALESCE(l.OFFGROSS, 0) as OffGross,
                        COALESCE(l.OFFMASS, 0) as OffMass,
                        COALESCE(l.CINVTONS, 0) as CinvTons
                    FROM loadcons l
                    LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                    LEFT JOIN contracts cnt ON l.CONTRACTNO = cnt.CONTRACTNO
                    LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                    LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                    LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                    LEFT JOIN drivers d ON l.DRIVER = d.DRIVERNO
                    {whereSql}
                    ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC";
                    
            // Client, contract, commodity, place and driver names come from LEFT JOINs, so a load
            // with no matching lookup row still appears, with its own code or an empty string.
            // Rows arrive newest first.
            var loads = (await conn.QueryAsync<dynamic>(sql, parameters)).ToList();

            // Group by Truck + Trailer A + Trailer B combinations
            var groups = new Dictionary<string, List<dynamic>>();
            
            // Groups use the normalised key, so 'abc123' and 'ABC123' with the same trailers fall
            // into one group.
            foreach (var load in loads)
            {
                string truckReg = (string)(load.RegNo ?? "");
                string trA = (string)(load.TrailerA ?? "");
                string trB = (string)(load.TrailerB ?? "");
                
                string comboKey = BuildCombinationKey(truckReg, trA, trB);
                
                if (!groups.TryGetValue(comboKey, out var glist))
                {
                    glist = new List<dynamic>();
                    groups[comboKey] = glist;
                }
                glist.Add(load);
            }

            var rows = new List<CombinationOverloadRowDto>();
            var summary = new OverloadReportSummaryDto();

            foreach (var group in groups)
            {
                var gLoads = group.Value;
                // Because rows are ordered newest first, the reference load is the most recent in
                // the group. Its spelling of the registrations and its fleet number are used for
                // display.
                var refLoad = gLoads.First();
                string truckReg = (string)(refLoad.RegNo ?? "");
                string truckFleet = (string)(refLoad.FleetNo ?? "");
                string trA = (string)(refLoad.TrailerA ?? "");
                string trB = (string)(refLoad.TrailerB ?? "");
                
                // Limits are resolved once per group from the reference load's registrations, then
                // reused for every load in the group.
                var massSpecs = ResolveCombinationMassLimits(truckReg, trA, trB, vehicleSpecs, trailerSpecs, combinationConfigs);
                
                // TruckFleetNo falls back to the registration when the fleet number is blank.
                var row = new CombinationOverloadRowDto
                {
                    CombinationKey = group.Key,
                    CombinationName = BuildCombinationDisplayName(truckFleet, truckReg, trA, trB),
                    TruckRegNo = truckReg,
                    TruckFleetNo = !string.IsNullOrWhiteSpace(truckFleet) ? truckFleet : truckReg,
                    TrailerA = trA,
                    TrailerB = trB,
                    TruckMakeModel = massSpecs.MakeModel,
                    TotalAxles = massSpecs.TotalAxles,
                    IsPbs = massSpecs.IsPbs,
                    IsRtms = massSpecs.IsRtms,
                    LegalGcmKg = massSpecs.LegalGcmKg,
                    CombinationTareKg = massSpecs.EstimatedTareKg,
                    TotalLoads = gLoads.Count
                };

                // Running totals over the group: the sum and maximum of effective gross, excess
                // over the allowed limit, payload tons, and the overloaded and prosecutable
                // counts.
                decimal sumGross = 0;
                decimal maxGross = 0;
                decimal totalExcess = 0;
                decimal totalPayload = 0;
                int over = 0;
                int pros = 0;
                
                var clientCounts = new Dictionary<string, int>();
                var contractCounts = new Dictionary<string, int>();

                foreach (var l in gLoads)
                {
                    // When a load has no usable gross data, CalculateEffectiveGross rebuilds it
                    // from CINVTONS plus the combination's estimated tare.
                    decimal grossKg = CalculateEffectiveGross((object)l, row.CombinationTareKg);
                    decimal gracePct = row.IsPbs ? 0m : 2.0m;
                    // The threshold uses the larger of the built-in grace and the requested
                    // tolerance. For a standard 56000 kg limit, TolerancePercent 3 gives max(2, 3)
                    // = 3 and 57680 kg; with TolerancePercent 1 the 2 percent grace wins, giving
                    // 57120 kg.
                    decimal tolerancePct = Math.Max(gracePct, req.TolerancePercent);
                    decimal maxAllowedGrossKg = row.LegalGcmKg * (1.0m + (tolerancePct / 100m));
                    // Excess counts only the mass above the allowed limit, so a 58000 kg load
                    // against 57120 adds 880 kg.
                    decimal excessKg = Math.Max(0, grossKg - maxAllowedGrossKg);
                    
                    sumGross += grossKg;
                    totalPayload += (decimal)(l.CinvTons ?? 0m);
                    
                    // The maximum starts at 0, so a group whose loads all resolve to 0 reports a
                    // maximum of 0.
                    if (grossKg > maxGross) maxGross = grossKg;
                    if (grossKg > maxAllowedGrossKg)
                    {
                        over++;
                        totalExcess += excessKg;
                    }
                    // The prosecutable test is a fixed 5 percent over the legal limit and ignores
                    // tolerance. So with a large tolerance a load can be prosecutable without
                    // being overloaded: at 56000 kg and TolerancePercent 8, 59000 kg exceeds 58800
                    // but not 60480.
                    if (grossKg > row.LegalGcmKg * 1.05m)
                    {
                        pros++;
                    }

                    // Tally Clients & Contracts
                    string clientName = (string)(l.ClientName ?? "");
                    // Blank names are not tallied. ClientName already falls back to the client
                    // code in the SQL.
                    if (!string.IsNullOrWhiteSpace(clientName))
                    {
                        clientCounts[clientName] = clientCounts.TryGetValue(clientName, out int c) ? c + 1 : 1;
                    }
                    string contName = (string)(l.ContractName ?? "");
                    if (!string.IsNullOrWhiteSpace(contName))
                    {
                        contractCounts[contName] = contractCounts.TryGetValue(contName, out int c) ? c + 1 : 1;
                    }
                }

                row.OverloadedLoadsCount = over;
                // Every load not over the allowed limit counts as compliant, so overloaded plus
                // compliant always equals TotalLoads.
                row.CompliantLoadsCount = row.TotalLoads - over;
                row.ProsecutableCount = pros;
                // Every group holds at least one load, so the zero branches only guard the
                // arithmetic.
                row.AvgGrossMassKg = row.TotalLoads > 0 ? Math.Round(sumGross / row.TotalLoads, 0) : 0;
                row.AvgPayloadTons = row.TotalLoads > 0 ? Math.Round(totalPayload / row.TotalLoads, 2) : 0;
                row.MaxGrossMassKg = maxGross;
                row.TotalExcessKg = totalExcess;
                row.TotalPayloadTons = Math.Round(totalPayload, 2);
                
                // The name with the highest tally wins. An empty tally gives null from
                // FirstOrDefault, which the null-coalescing turns into an empty string.
                row.PrimaryClient = clientCounts.OrderByDescending(f => f.Value).Select(f => f.Key).FirstOrDefault() ?? "";
                row.PrimaryContract = contractCounts.OrderByDescending(f => f.Value).Select(f => f.Key).FirstOrDefault() ?? "";
                
                // No overloaded loads means COMPLIANT, a rate under 15 means WARNING, and anything
                // else means OVERLOADED. So 1 of 10 loads (10.0) is WARNING, and 2 of 10 (20.0) is
                // OVERLOADED.
                if (row.OverloadedLoadsCount == 0)
                {
                    row.ComplianceStatus = "COMPLIANT";
                }
                else if (row.OverloadRate < 15m)
                {
                    row.ComplianceStatus = "WARNING";
                }
                else
                {
                    row.ComplianceStatus = "OVERLOADED";
                }

                rows.Add(row);
            }

            // Aggregate overall summary
            summary.TotalCombinations = rows.Count;
            // Totals are summed from all rows before filtering, so Summary covers the whole date
            // and key filter range, not just the rows returned.
            summary.TotalLoads = rows.Sum(c => c.TotalLoads);
            summary.TotalOverloadedLoads = rows.Sum(c => c.OverloadedLoadsCount);
            summary.TotalCompliantLoads = rows.Sum(c => c.CompliantLoadsCount);
            summary.TotalExcessOverloadKg = rows.Sum(c => c.TotalExcessKg);
            summary.TotalPayloadTons = rows.Sum(c => c.TotalPayloadTons);
            summary.ProsecutableOverloadsCount = rows.Sum(c => c.ProsecutableCount);
            summary.PbsLoadsCount = rows.Where(c => c.IsPbs).Sum(c => c.TotalLoads);
            summary.StandardLoadsCount = rows.Where(c => !c.IsPbs).Sum(c => c.TotalLoads);
            
            if (summary.TotalLoads > 0)
            {
                // Each row average was already rounded to whole kg, so the overall mean is rebuilt
                // from those values weighted by load count. Rows of 50000 kg over 3 loads and
                // 54000 kg over 1 load give 204000 / 4 = 51000 kg.
                decimal totalGrossSum = rows.Sum(c => c.AvgGrossMassKg * c.TotalLoads);
                summary.AverageGrossMassKg = Math.Round(totalGrossSum / summary.TotalLoads, 0);
                summary.MaxGrossMassRecordedKg = rows.Count > 0 ? rows.Max(c => c.MaxGrossMassKg) : 0;
            }

            // Apply additional frontend filters (Filter by PBS or Overload flags)
            var filteredRows = rows;
            // The row filters compare exact strings, so a value in different letter case leaves
            // the rows unchanged.
            if (req.PbsFilter == "PBS_ONLY")
                filteredRows = filteredRows.Where(c => c.IsPbs).ToList();
            else if (req.PbsFilter == "STANDARD_ONLY")
                filteredRows = filteredRows.Where(c => !c.IsPbs).ToList();

            if (req.OverloadFilter == "OVERLOAD_ONLY")
                filteredRows = filteredRows.Where(c => c.OverloadedLoadsCount > 0).ToList();
            else if (req.OverloadFilter == "COMPLIANT_ONLY")
                filteredRows = filteredRows.Where(c => c.OverloadedLoadsCount == 0).ToList();
            
            // Search is a case-insensitive substring match over the display name, registrations,
            // trailers, primary client, primary contract, and make and model. For example, 'abc'
            // matches a row whose TruckRegNo is ABC123.
            if (!string.IsNullOrWhiteSpace(req.Search))
            {
                var q = req.Search.Trim().ToLowerInvariant();
                filteredRows = filteredRows.Where(c => 
                    c.CombinationName.ToLowerInvariant().Contains(q) ||
                    c.TruckRegNo.ToLowerInvariant().Contains(q) ||
                    c.TruckFleetNo.ToLowerInvariant().Contains(q) ||
                    c.TrailerA.ToLowerInvariant().Contains(q) ||
                    c.TrailerB.ToLowerInvariant().Contains(q) ||
                    c.PrimaryClient.ToLowerInvariant().Contains(q) ||
                    c.PrimaryContract.ToLowerInvariant().Contains(q) ||
                    c.TruckMakeModel.ToLowerInvariant().Contains(q)
                ).ToList();
            }

            // Ties on overloaded count are broken by overload rate and then by load count, all
            // descending.
            var sortedRows = filteredRows.OrderByDescending(c => c.OverloadedLoadsCount)
                                         .ThenByDescending(c => c.OverloadRate)
                                         .ThenByDescending(c => c.TotalLoads)
                                         .ToList();

            // EndDate is the date-only end, not the end-of-day bound used in the query.
            return Ok(new
            {
                StartDate = start,
                EndDate = end,
                Summary = summary,
                Rows = sortedRows
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Error = "Failed to load overload report summary", Details = ex.Message });
        }
    }

    /// <summary>
    /// Lists the trips of one combination within a date range. Each trip is judged with the limits
    /// resolved for the given truck and trailers, and the resolved specs are returned alongside the
    /// trips.
    /// </summary>
    [HttpGet("drilldown")]
    public async Task<IActionResult> GetDrilldown(
        [FromQuery] string truckReg,
        [FromQuery] string? trailerA = null,
        [FromQuery] string? trailerB = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] string? debCode = null,
        [FromQuery] int? contractNo = null,
        [FromQuery] bool overloadOnly = false,
        [FromQuery] decimal tolerancePercent = 0.0m)
    {
        // A blank truck registration is rejected before any database work.
        if (string.IsNullOrWhiteSpace(truckReg))
        {
            return BadRequest(new { Error = "Truck registration number is required." });
        }

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            var today = DateTime.Today;
            // Dates default as in GetSummary, but a start after the end is not swapped here, so
            // such a request returns no trips.
            var start = startDate?.Date ?? new DateTime(today.Year, today.Month, 1);
            var end = endDate?.Date ?? today;
            var endOfDay = end.Date.AddDays(1).AddSeconds(-1);

            var vehicleSpecs = await LoadVehicleSpecsMap(conn);
            var trailerSpecs = await LoadTrailerSpecsMap(conn);
            var combinationConfigs = await LoadCombinationConfigMap(conn);

            // Trailer values are trimmed, and null becomes empty, which
            // ResolveCombinationMassLimits treats as no trailer.
            var trA = trailerA?.Trim() ?? "";
            var trB = trailerB?.Trim() ?? "";
            
            // Unlike GetSummary, limits come from the registrations passed in rather than from a
            // load row, and one set of specs serves every trip.
            var massSpecs = ResolveCombinationMassLimits(truckReg.Trim(), trA, trB, vehicleSpecs, trailerSpecs, combinationConfigs);

            var whereClauses = new List<string>
            {
                "l.CANCEL != 'Y'",
                "l.LOADEDDATE >= @StartDate",
                "l.LOADEDDATE <= @EndDate",
                "(l.REGNO = @TruckReg OR l.FLEETNO = @TruckReg)"
            };
            
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", endOfDay);
            parameters.Add("TruckReg", truckReg.Trim());
            
            // A trailer condition is added only when that trailer is given, so a blank trailerA
            // returns the truck's loads with any trailer A.
            if (!string.IsNullOrWhiteSpace(trA))
            {
                // The column is trimmed and null-coalesced in SQL, so it compares with the trimmed
                // parameter.
                whereClauses.Add("COALESCE(TRIM(l.TRAILERA), '') = @TrailerA");
                parameters.Add("TrailerA", trA);
            }
            if (!string.IsNullOrWhiteSpace(trB))
            {
                whereClauses.Add("COALESCE(TRIM(l.TRAILERB), '') = @TrailerB");
                parameters.Add("TrailerB", trB);
            }
            
            if (!string.IsNullOrWhiteSpace(debCode) && debCode != "ALL")
            {
                whereClauses.Add("l.DEBCODE = @DebCode");
                parameters.Add("DebCode", debCode.Trim());
            }
            if (contractNo.HasValue && contractNo.Value > 0)
            {
                whereClauses.Add("l.CONTRACTNO = @ContractNo");
                parameters.Add("ContractNo", contractNo.Value);
            }
            
            var whereSql = "WHERE " + string.Join(" AND ", whereClauses);
            
            var sql = $@"
                    SELECT 
                        l.LOADCONNO as LoadconNo,
                        l.LOADEDDATE as LoadedDate,
                        l.OFFLOADEDDATE as OffloadedDate,
                        TRIM(l.REGNO) as RegNo,
                        COALESCE(TRIM(l.FLEETNO), '') as FleetNo,
                        COALESCE(TRIM(l.TRAILERA), '') as TrailerA,
                        COALESCE(TRIM(l.TRAILERB), '') as TrailerB,
                        COALESCE(TRIM(l.DEBCODE), '') as DebCode,
                        COALESCE(TRIM(cl.DEB_NAME), l.DEBCODE, '') as ClientName,
                        l.CONTRACTNO as ContractNo,
                        COALESCE(TRIM(cnt.CONTRACTNAME), '') as ContractName,
                        COALESCE(TRIM(com.NAME), '') as Commodity,
                        COALESCE(TRIM(lp_load.NAME), TRIM(l.INVLOADING), '') as LoadingPoint,
                        COALESCE(TRIM(lp_off.NAME), TRIM(l.INVOFFLOADING), '') as OffloadingPoint,
                        COALESCE(TRIM(d.FULLNAMES), TRIM(l.DRIVER), '') as Driver,
                        COALESCE(TRIM(l.OFFLOADWAYBILL), TRIM(l.LOADWAYBILL), '') as WaybillNo,
                        COALESCE(TRIM(l.DOCKETNO), '') as DeliveryDocketNo,
                        COALESCE(l.LOADTARE, 0) as LoadTare,
                        COALESCE(l.LOADGROSS, 0) as LoadGross,
                        COALESCE(l.LOADMASS, 0) as LoadMass,
                        COALESCE(l.OFFTARE, 0) as OffTare,
                        COALESCE(l.OFFGROSS, 0) as OffGross,
                        COALESCE(l.OFFMASS, 0) as OffMass,
                        COALESCE(l.CINVTONS, 0) as CinvTons
                    FROM loadcons l
                    LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                    LEFT JOIN contracts cnt ON l.CONTRACTNO = cnt.CONTRACTNO
                    LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                    LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                    LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                    LEFT JOIN drivers d ON l.DRIVER = d.DRIVERNO
                    {whereSql}
                    ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC";
                    
            // This query also selects DOCKETNO, which the summary query does not read.
            var loads = (await conn.QueryAsync<dynamic>(sql, parameters)).ToList();
            
            var results = new List<LoadTripDetailDto>();
            
            foreach (var load in loads)
            {
                // Same threshold rule as GetSummary: the allowed limit is the legal limit raised
                // by the larger of grace and tolerancePercent.
                decimal grossKg = CalculateEffectiveGross((object)load, massSpecs.EstimatedTareKg);
                decimal gracePct = massSpecs.IsPbs ? 0m : 2.0m;
                decimal tolerancePct = Math.Max(gracePct, tolerancePercent);
                decimal maxAllowedGrossKg = massSpecs.LegalGcmKg * (1.0m + (tolerancePct / 100m));
                
                bool isOverloaded = grossKg > maxAllowedGrossKg;
                bool isPros = grossKg > (massSpecs.LegalGcmKg * 1.05m);
                
                // Checks run from most to least severe. PROSECUTABLE means above 105 percent of
                // legal, and OVERLOAD means above the allowed limit. A non-PBS load above legal
                // but within the allowed limit is LEGAL (2% GRACE). At 56000 kg with no tolerance,
                // 57000 is grace, 58000 is OVERLOAD and 59000 is PROSECUTABLE.
                string sev = "LEGAL";
                if (isPros) sev = "PROSECUTABLE";
                else if (isOverloaded) sev = "OVERLOAD";
                else if (!massSpecs.IsPbs && grossKg > massSpecs.LegalGcmKg && grossKg <= maxAllowedGrossKg) sev = "LEGAL (2% GRACE)";

                // The overloadOnly filter runs after classification, so the totals in the response
                // count only the trips that pass it.
                if (overloadOnly && !isOverloaded) continue;

                // Raw tare, gross and mass go through NormalizeKg, so small stored values appear
                // in kg; CinvTons is left as stored.
                results.Add(new LoadTripDetailDto
                {
                    LoadconNo = (int)(load.LoadconNo ?? 0),
                    LoadedDate = (DateTime?)load.LoadedDate,
                    OffloadedDate = (DateTime?)load.OffloadedDate,
                    ClientCode = (string)(load.DebCode ?? ""),
                    ClientName = (string)(load.ClientName ?? ""),
                    ContractNo = (int)(load.ContractNo ?? 0),
                    ContractName = (string)(load.ContractName ?? ""),
                    Commodity = (string)(load.Commodity ?? ""),
                    LoadingPoint = (string)(load.LoadingPoint ?? ""),
                    OffloadingPoint = (string)(load.OffloadingPoint ?? ""),
                    Driver = (string)(load.Driver ?? ""),
                    WaybillNo = (string)(load.WaybillNo ?? ""),
                    DeliveryDocketNo = (string)(load.DeliveryDocketNo ?? ""),
                    LoadTareKg = NormalizeKg((decimal)(load.LoadTare ?? 0m)),
                    LoadGrossKg = NormalizeKg((decimal)(load.LoadGross ?? 0m)),
                    LoadMassKg = NormalizeKg((decimal)(load.LoadMass ?? 0m)),
                    CinvTons = (decimal)(load.CinvTons ?? 0m),
                    EffectiveGrossKg = grossKg,
                    LegalGcmKg = massSpecs.LegalGcmKg,
                    IsOverloaded = isOverloaded,
                    IsProsecutableOverload = isPros,
                    OverloadSeverity = sev
                });
            }

            // Trips and Loads carry the same list. OverloadedLoads and ProsecutableLoads are
            // counted over the returned trips only.
            return Ok(new
            {
                TruckReg = truckReg,
                TrailerA = trA,
                TrailerB = trB,
                Specs = massSpecs,
                TotalLoads = results.Count,
                OverloadedLoads = results.Count(t => t.IsOverloaded),
                ProsecutableLoads = results.Count(t => t.IsProsecutableOverload),
                Trips = results,
                Loads = results
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Error = "Failed to load combination drilldown detail", Details = ex.Message });
        }
    }

    /// <summary>
    /// One month bucket of the trend series. While loads are accumulated, AvgGrossMassKg holds a
    /// running sum of effective gross, which GetTrendAnalysis divides by TotalLoads at the end.
    /// </summary>
    public class MonthlyTrendPointDto
    {
        public string YearMonth { get; set; } = string.Empty;
        public string MonthLabel { get; set; } = string.Empty;
        public int TotalLoads { get; set; }
        public int OverloadedLoads { get; set; }
        public int CompliantLoads { get; set; }
        /// <summary>
        /// Rates round to one decimal; an empty month shows 0 overload and 100 compliance.
        /// </summary>
        public decimal OverloadRate => TotalLoads > 0 ? Math.Round((decimal)OverloadedLoads / TotalLoads * 100m, 1) : 0;
        public decimal ComplianceRate => TotalLoads > 0 ? Math.Round((decimal)CompliantLoads / TotalLoads * 100m, 1) : 100;
        
        public decimal AvgGrossMassKg { get; set; }
        public decimal AvgGrossMassTons => Math.Round(AvgGrossMassKg / 1000m, 2);
        public decimal TotalExcessKg { get; set; }
        public decimal TotalExcessTons => Math.Round(TotalExcessKg / 1000m, 2);
        public int PbsLoads { get; set; }
        public int StandardLoads { get; set; }
        /// <summary>
        /// Fixed reference values in tons, matching the 56000 and 68000 kg fallback limits in
        /// ResolveCombinationMassLimits.
        /// </summary>
        public decimal BenchmarkStandardGcm => 56.0m;
        public decimal BenchmarkPbsGcm => 68.0m;
    }

    /// <summary>
    /// Buckets the last twelve calendar months, including the current one, into
    /// MonthlyTrendPointDto slots. The client, contract and vehicle filters run in SQL, and the PBS
    /// filter runs per load. It takes no dates and no tolerance, and counts overloads against the
    /// fixed grace only.
    /// </summary>
    [HttpGet("trend-analysis")]
    public async Task<IActionResult> GetTrendAnalysis(
        [FromQuery] string? debCode = null,
        [FromQuery] int? contractNo = null,
        [FromQuery] string? regNo = null,
        [FromQuery] string pbsFilter = "ALL")
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            var today = DateTime.Today;
            // Start is the first day of the month eleven months before the current one, so
            // together with the current month this covers exactly twelve months.
            var startMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-11); // Last 12 months
            // End is the last second of the current month's final day, so loads dated later in
            // this month are included too.
            var endMonth = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)).AddDays(1).AddSeconds(-1);

            var vehicleSpecs = await LoadVehicleSpecsMap(conn);
            var trailerSpecs = await LoadTrailerSpecsMap(conn);
            var combinationConfigs = await LoadCombinationConfigMap(conn);

            var whereClauses = new List<string>
            {
                "l.CANCEL != 'Y'",
                "l.LOADEDDATE >= @StartDate",
                "l.LOADEDDATE <= @EndDate"
            };
            
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", startMonth);
            parameters.Add("EndDate", endMonth);
            
            if (!string.IsNullOrWhiteSpace(debCode) && debCode != "ALL")
            {
                whereClauses.Add("l.DEBCODE = @DebCode");
                parameters.Add("DebCode", debCode.Trim());
            }
            if (contractNo.HasValue && contractNo.Value > 0)
            {
                whereClauses.Add("l.CONTRACTNO = @ContractNo");
                parameters.Add("ContractNo", contractNo.Value);
            }
            if (!string.IsNullOrWhiteSpace(regNo) && regNo != "ALL")
            {
                whereClauses.Add("(l.REGNO = @RegNo OR l.FLEETNO = @RegNo)");
                parameters.Add("RegNo", regNo.Trim());
            }
            
            var whereSql = "WHERE " + string.Join(" AND ", whereClauses);
            
            var sql = $@"
                    SELECT 
                        l.LOADCONNO as LoadconNo,
                        l.LOADEDDATE as LoadedDate,
                        TRIM(l.REGNO) as RegNo,
                        COALESCE(TRIM(l.FLEETNO), '') as FleetNo,
                        COALESCE(TRIM(l.TRAILERA), '') as TrailerA,
                        COALESCE(TRIM(l.TRAILERB), '') as TrailerB,
                        COALESCE(l.LOADTARE, 0) as LoadTare,
                        COALESCE(l.LOADGROSS, 0) as LoadGross,
                        COALESCE(l.LOADMASS, 0) as LoadMass,
                        COALESCE(l.OFFTARE, 0) as OffTare,
                        COALESCE(l.OFFGROSS, 0) as OffGross,
                        COALESCE(l.CINVTONS, 0) as CinvTons
                    FROM loadcons l
                    {whereSql}
                    ORDER BY l.LOADEDDATE ASC";
                    
            var loads = (await conn.QueryAsync<dynamic>(sql, parameters)).ToList();

            // All twelve slots are created up front, so months without loads still appear with
            // zero counts.
            var months = new List<MonthlyTrendPointDto>();
            for (int i = 0; i < 12; i++)
            {
                var target = startMonth.AddMonths(i);
                // yyyy-MM is the key that matches loads to slots; the MMM yyyy label is formatted
                // with the current culture.
                string ym = target.ToString("yyyy-MM");
                string label = target.ToString("MMM yyyy");
                months.Add(new MonthlyTrendPointDto { YearMonth = ym, MonthLabel = label });
            }
            var monthsMap = months.ToDictionary(s => s.YearMonth, s => s);

            foreach (var load in loads)
            {
                DateTime? ldDate = load.LoadedDate;
                // Loads without a loaded date, or whose month falls outside the twelve slots, are
                // skipped.
                if (ldDate == null) continue;
                
                string ym = ldDate.Value.ToString("yyyy-MM");
                if (!monthsMap.TryGetValue(ym, out var slot)) continue;
                
                string regNoLoad = (string)(load.RegNo ?? "");
                string trA = (string)(load.TrailerA ?? "");
                string trB = (string)(load.TrailerB ?? "");
                
                // Limits are resolved per load here, because loads of different combinations share
                // a month.
                var massSpecs = ResolveCombinationMassLimits(regNoLoad, trA, trB, vehicleSpecs, trailerSpecs, combinationConfigs);
                
                // Skip filters
                if (pbsFilter == "PBS_ONLY" && !massSpecs.IsPbs) continue;
                // The PBS filter runs per load after its specs are resolved, so skipped loads
                // count toward no month total.
                if (pbsFilter == "STANDARD_ONLY" && massSpecs.IsPbs) continue;
                
                decimal grossKg = CalculateEffectiveGross((object)load, massSpecs.EstimatedTareKg);

                // Grace is written here as a fraction (0.02) rather than a percent. It gives the
                // same 56000 * 1.02 = 57120 kg for a standard limit, and no tolerance is applied.
                decimal gracePct = massSpecs.IsPbs ? 0m : 0.02m;
                decimal maxAllowedGrossKg = massSpecs.LegalGcmKg * (1.0m + gracePct);
                decimal excess = Math.Max(0, grossKg - maxAllowedGrossKg);
                
                slot.TotalLoads++;
                slot.AvgGrossMassKg += grossKg; // Sum, calculate avg below
                
                // PbsLoads plus StandardLoads equals TotalLoads for the month, and so does
                // OverloadedLoads plus CompliantLoads.
                if (massSpecs.IsPbs) slot.PbsLoads++; else slot.StandardLoads++;
                
                if (grossKg > maxAllowedGrossKg)
                {
                    slot.OverloadedLoads++;
                    slot.TotalExcessKg += excess;
                }
                else
                {
                    slot.CompliantLoads++;
                }
            }
            
            // Calculate averages
            foreach (var m in months)
            {
                if (m.TotalLoads > 0)
                {
                    // Turns the running sum into a whole-kg mean, so 110000 over 2 loads gives
                    // 55000.
                    m.AvgGrossMassKg = Math.Round(m.AvgGrossMassKg / m.TotalLoads, 0);
                }
            }

            // Months and Trends are the same list under two names.
            return Ok(new
            {
                StartMonth = startMonth,
                EndMonth = endMonth,
                Months = months,
                Trends = months
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Error = "Failed to load overload trend analysis", Details = ex.Message });
        }
    }

    /// <summary>
    /// Builds the grouping key from the upper-cased, trimmed registrations joined with ' + ',
    /// leaving out blank trailers, so ' abc123', 'T1', '' gives 'ABC123 + T1'. Because blanks are
    /// dropped, a truck with X only as trailer B gets the same key as one with X only as trailer A.
    /// </summary>
    private static string BuildCombinationKey(string truckReg, string trA, string trB)
    {
        var list = new List<string> { truckReg.Trim().ToUpperInvariant() };
        if (!string.IsNullOrWhiteSpace(trA)) list.Add(trA.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(trB)) list.Add(trB.Trim().ToUpperInvariant());
        return string.Join(" + ", list);
    }

    /// <summary>
    /// Display form of the combination: the fleet number when present, otherwise the registration,
    /// then any non-blank trailers in their original case.
    /// </summary>
    private static string BuildCombinationDisplayName(string truckFleet, string truckReg, string trA, string trB)
    {
        var mainTruck = !string.IsNullOrWhiteSpace(truckFleet) ? truckFleet.Trim() : truckReg.Trim();
        var list = new List<string> { mainTruck };
        if (!string.IsNullOrWhiteSpace(trA)) list.Add(trA.Trim());
        if (!string.IsNullOrWhiteSpace(trB)) list.Add(trB.Trim());
        return string.Join(" + ", list);
    }

    /// <summary>
    /// Values strictly between 0 and 250 are multiplied by 1000, so 34.5 becomes 34500. Values of
    /// 34500, 0 and negatives pass through unchanged.
    /// </summary>
    private static decimal NormalizeKg(decimal val)
    {
        if (val > 0 && val < 250)
        {
            return val * 1000m;
        }
        return val;
    }

    /// <summary>
    /// Picks a load's effective gross in kg from the first usable source: loading gross, then
    /// offloading gross, then loading mass plus tare when both are positive, then CINVTONS in kg
    /// plus the fallback tare. With the gross fields empty, 34 tons and an 18500 kg tare give 52500
    /// kg. The result is 0 when nothing is usable, and every resolved limit is positive, so 0 never
    /// counts as overloaded.
    /// </summary>
    private static decimal CalculateEffectiveGross(dynamic load, decimal fallbackTareKg)
    {
        decimal loadGross = NormalizeKg((decimal)(load.LoadGross ?? 0m));
        decimal offGross = NormalizeKg((decimal)(load.OffGross ?? 0m));
        decimal loadMass = NormalizeKg((decimal)(load.LoadMass ?? 0m));
        decimal loadTare = NormalizeKg((decimal)(load.LoadTare ?? 0m));
        decimal cinvTons = (decimal)(load.CinvTons ?? 0m);

        if (loadGross > 0) return loadGross;
        if (offGross > 0) return offGross;
        if (loadMass > 0 && loadTare > 0) return loadMass + loadTare;
        if (cinvTons > 0) return (cinvTons * 1000m) + fallbackTareKg; // Reconstruct GCM: payload (kg) + tare (kg)
        return 0m;
    }

    /// <summary>
    /// Loads every truck into a map keyed by upper-cased, trimmed registration, and a later row
    /// with the same key replaces an earlier one. TAREWEIGHT and GCM values strictly between 0 and
    /// 200 are scaled by 1000, a missing tare becomes 8500 kg, GVM is kept as stored, and every
    /// truck gets 3 axles.
    /// </summary>
    private static async Task<Dictionary<string, VehicleSpec>> LoadVehicleSpecsMap(System.Data.IDbConnection conn)
    {
        var sql = @"
                SELECT 
                    UPPER(TRIM(REGISTRATIONO)) as RegNo,
                    COALESCE(TRIM(FLEETNO), '') as FleetNo,
                    COALESCE(TRIM(MAKE), '') as Make,
                    COALESCE(TRIM(model), '') as Model,
                    COALESCE(TAREWEIGHT, 0) as TareWeight,
                    COALESCE(GCM, 0) as Gcm,
                    COALESCE(GVM, 0) as Gvm,
                    CASE WHEN UPPER(TRIM(COALESCE(PBS, 'N'))) = 'Y' THEN 1 ELSE 0 END as IsPbs
                FROM truckinfo
                WHERE REGISTRATIONO IS NOT NULL";
                
        var rows = await conn.QueryAsync<dynamic>(sql);
        var map = new Dictionary<string, VehicleSpec>();
        foreach (var row in rows)
        {
            string reg = (string)(row.RegNo ?? "");
            if (string.IsNullOrWhiteSpace(reg)) continue;
            
            decimal tare = (decimal)(row.TareWeight ?? 0m);
            // The scaling cutoff here is 200, not the 250 used by NormalizeKg.
            if (tare > 0 && tare < 200) tare *= 1000m;
            
            decimal gcm = (decimal)(row.Gcm ?? 0m);
            if (gcm > 0 && gcm < 200) gcm *= 1000m;
            
            map[reg] = new VehicleSpec
            {
                RegNo = reg,
                FleetNo = (string)(row.FleetNo ?? ""),
                Make = (string)(row.Make ?? ""),
                Model = (string)(row.Model ?? ""),
                TareWeight = tare > 0 ? tare : 8500m,
                Gcm = gcm,
                Gvm = (decimal)(row.Gvm ?? 0m),
                Axles = 3,
                IsPbs = (int)(row.IsPbs ?? 0) == 1
            };
        }
        return map;
    }

    /// <summary>
    /// Follows the truck loader for trailers from trailerainfo. Tare between 0 and 200 is scaled by
    /// 1000, a missing tare becomes 5000 kg, and each trailer gets 2 axles. Trailer A and trailer B
    /// are both looked up in this one map.
    /// </summary>
    private static async Task<Dictionary<string, TrailerSpec>> LoadTrailerSpecsMap(System.Data.IDbConnection conn)
    {
        var sql = @"
                SELECT 
                    UPPER(TRIM(REGISTRATIONNO)) as RegNo,
                    COALESCE(TRIM(FLEETNO), '') as FleetNo,
                    COALESCE(TAREWEIGHT, 0) as TareWeight,
                    COALESCE(GVM, 0) as Gvm,
                    CASE WHEN UPPER(TRIM(COALESCE(PBS, 'N'))) = 'Y' THEN 1 ELSE 0 END as IsPbs
                FROM trailerainfo
                WHERE REGISTRATIONNO IS NOT NULL";
                
        var rows = await conn.QueryAsync<dynamic>(sql);
        var map = new Dictionary<string, TrailerSpec>();
        foreach (var row in rows)
        {
            string reg = (string)(row.RegNo ?? "");
            if (string.IsNullOrWhiteSpace(reg)) continue;
            
            decimal tare = (decimal)(row.TareWeight ?? 0m);
            if (tare > 0 && tare < 200) tare *= 1000m;
            
            map[reg] = new TrailerSpec
            {
                RegNo = reg,
                FleetNo = (string)(row.FleetNo ?? ""),
                TareWeight = tare > 0 ? tare : 5000m,
                Gvm = (decimal)(row.Gvm ?? 0m),
                Axles = 2,
                IsPbs = (int)(row.IsPbs ?? 0) == 1
            };
        }
        return map;
    }

    /// <summary>
    /// Reads legal limits from combinationconfig keyed by AUTONO, scaling values between 0 and 200
    /// by 1000. ResolveCombinationMassLimits looks entries up by total axle count and also scans
    /// all the values.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> LoadCombinationConfigMap(System.Data.IDbConnection conn)
    {
        var map = new Dictionary<int, decimal>();
        // Any failure in the query or in row conversion is swallowed, and whatever rows were read
        // so far are returned. An empty map sends callers to the hard-coded defaults.
        try
        {
            var sql = "SELECT AUTONO as Id, COALESCE(LEGALGCM, 0) as LegalGcm FROM combinationconfig";
            var rows = await conn.QueryAsync<dynamic>(sql);
            foreach (var row in rows)
            {
                int id = (int)(row.Id ?? 0);
                decimal gcm = (decimal)(row.LegalGcm ?? 0m);
                if (gcm > 0 && gcm < 200) gcm *= 1000m;
                map[id] = gcm;
            }
        }
        catch
        {
            // combinationconfig might not exist in this schema
        }
        return map;
    }

    /// <summary>
    /// Works out axle count, PBS status, estimated tare and legal limit for a truck and up to two
    /// trailers, using the preloaded maps and filling gaps with defaults. A blank trailer
    /// registration counts as absent. A trailer that is named but not in the map is taken to have 2
    /// axles and 5000 kg tare.
    /// </summary>
    private static ResolvedCombinationMassSpecs ResolveCombinationMassLimits(
        string truckReg,
        string trA,
        string trB,
        Dictionary<string, VehicleSpec> vehicleSpecs,
        Dictionary<string, TrailerSpec> trailerSpecs,
        Dictionary<int, decimal> combinationConfigs)
    {
        string t = truckReg.Trim().ToUpperInvariant();
        string a = trA.Trim().ToUpperInvariant();
        string b = trB.Trim().ToUpperInvariant();
        
        // Lookup keys are normalised like the map keys, so case and spacing do not matter. A blank
        // trailer looks up the empty string, which the loaders never store.
        bool hasT = vehicleSpecs.TryGetValue(t, out var truckSpec);
        bool hasA = trailerSpecs.TryGetValue(a, out var trAlSpec);
        bool hasB = trailerSpecs.TryGetValue(b, out var trBlSpec);
        
        int truckAxles = hasT ? truckSpec!.Axles : 3;
        int trAlAxles = hasA ? trAlSpec!.Axles : (!string.IsNullOrWhiteSpace(trA) ? 2 : 0);
        int trBlAxles = hasB ? trBlSpec!.Axles : (!string.IsNullOrWhiteSpace(trB) ? 2 : 0);
        
        // With the axle counts the loaders set, this gives 3 for a truck alone, 5 with one trailer
        // and 7 with two.
        int totalAxles = truckAxles + trAlAxles + trBlAxles;
        if (totalAxles < 3) totalAxles = 7; // Default 3+2+2
        
        // A PBS flag on the truck or on either trailer makes the whole combination PBS.
        bool isPbs = (hasT && truckSpec!.IsPbs) || (hasA && trAlSpec!.IsPbs) || (hasB && trBlSpec!.IsPbs) || totalAxles >= 9;
        
        decimal tTare = hasT ? truckSpec!.TareWeight : 8500m;
        decimal aTare = hasA ? trAlSpec!.TareWeight : (!string.IsNullOrWhiteSpace(trA) ? 5000m : 0m);
        decimal bTare = hasB ? trBlSpec!.TareWeight : (!string.IsNullOrWhiteSpace(trB) ? 5000m : 0m);
        
        decimal totalTareKg = tTare + aTare + bTare;
        // A total tare under 10000 kg is replaced by 18500. A truck alone with the default 8500 kg
        // gets 18500, while 8500 plus one 5000 kg trailer keeps 13500.
        if (totalTareKg < 10000m) totalTareKg = 18500m;
        
        decimal legalGcmKg;
        // Make and model come from the truck record, and when both are blank the empty result
        // becomes 'Freight Combination' below. An unknown truck gets 'Commercial Freight
        // Combination'.
        string make = hasT ? $"{truckSpec!.Make} {truckSpec!.Model}".Trim() : "Commercial Freight Combination";
        
        // For PBS the limit is chosen in order. First comes the truck's GCM if it lies from 60000
        // to 74000 kg, then the config entry keyed by total axles if it is at least 60000. After
        // that comes the first config value found in 60000 to 74000, and finally 68000.
        if (isPbs)
        {
            if (hasT && truckSpec!.Gcm >= 60000m && truckSpec!.Gcm <= 74000m)
            {
                legalGcmKg = truckSpec!.Gcm;
            }
            else if (combinationConfigs.TryGetValue(totalAxles, out decimal pbsConfig) && pbsConfig >= 60000m)
            {
                legalGcmKg = pbsConfig;
            }
            else
            {
                decimal bestPbs = combinationConfigs.Values.FirstOrDefault(v => v >= 60000m && v <= 74000m);
                legalGcmKg = bestPbs > 0 ? bestPbs : 68000m; // Default PBS
            }
        }
        else
        {
            // For standard combinations the order is the truck's GCM if above 0 and below 60000,
            // then the config entry for the axle count if below 60000. Next comes the first config
            // value from 40000 up to 60000, and finally 56000. A truck GCM of 62000 is therefore
            // ignored for a non-PBS combination.
            if (hasT && truckSpec!.Gcm > 0m && truckSpec!.Gcm < 60000m)
            {
                legalGcmKg = truckSpec!.Gcm;
            }
            else if (combinationConfigs.TryGetValue(totalAxles, out decimal rtmsConfig) && rtmsConfig > 0 && rtmsConfig < 60000m)
            {
                legalGcmKg = rtmsConfig;
            }
            else
            {
                decimal bestRtms = combinationConfigs.Values.FirstOrDefault(v => v >= 40000m && v < 60000m);
                legalGcmKg = bestRtms > 0 ? bestRtms : 56000m; // RTMS 7-axle limit
            }
        }
        
        // IsRtms is set to true for every result.
        return new ResolvedCombinationMassSpecs
        {
            MakeModel = !string.IsNullOrWhiteSpace(make) ? make : "Freight Combination",
            TotalAxles = totalAxles,
            IsPbs = isPbs,
            IsRtms = true,
            LegalGcmKg = legalGcmKg,
            EstimatedTareKg = totalTareKg
        };
    }

    /// <summary>
    /// Truck data loaded per request by LoadVehicleSpecsMap, with tare and GCM already in kg.
    /// </summary>
    public class VehicleSpec
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public decimal TareWeight { get; set; }
        public decimal Gcm { get; set; }
        public decimal Gvm { get; set; }
        public int Axles { get; set; } = 3;
        public bool IsPbs { get; set; }
    }

    /// <summary>
    /// Trailer data loaded per request by LoadTrailerSpecsMap, with tare already in kg.
    /// </summary>
    public class TrailerSpec
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public decimal TareWeight { get; set; }
        public decimal Gvm { get; set; }
        public int Axles { get; set; } = 2;
        public bool IsPbs { get; set; }
    }

    /// <summary>
    /// Result of ResolveCombinationMassLimits, which GetDrilldown also returns to the client as
    /// Specs.
    /// </summary>
    public class ResolvedCombinationMassSpecs
    {
        public string MakeModel { get; set; } = string.Empty;
        public int TotalAxles { get; set; } = 7;
        public bool IsPbs { get; set; }
        public bool IsRtms { get; set; }
        public decimal LegalGcmKg { get; set; } = 56000m;
        /// <summary>
        /// These defaults match the fallback values used in ResolveCombinationMassLimits.
        /// </summary>
        public decimal EstimatedTareKg { get; set; } = 18500m;
    }
}
