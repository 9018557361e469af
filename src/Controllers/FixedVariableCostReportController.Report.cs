/*
 * Builds a fixed and variable cost report for one client's transport loads over a date range and
 * returns it as JSON, grouped by trailer and then by day. GetReport reads company details, settles
 * on a client code, and loads that client's price-list rows. It then fetches the client's
 * non-cancelled loads and their day-slot dates from MySQL through Dapper. Each load is enriched
 * with a slot rate, tonnage factor, distance, fuel rate and toll, then split into slot
 * occurrences: one primary occurrence carries the fixed cost for its main date plus the variable
 * and toll costs, and every other slot date adds a fixed-cost-only occurrence. Occurrences dated
 * outside the period are dropped, and the day, trailer and report totals are all sums over that
 * one occurrence list.
 */
using Microsoft.AspNetCore.Mvc;
using System.Data;
using MySqlConnector;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FixedVariableCostReportController : ControllerBase
    {
        // -------------------------------------------------------------------
        // GET: api/transport/reports/fixed-variable-cost
        // -------------------------------------------------------------------
        [HttpGet]
        public async Task<IActionResult> GetReport(
            [FromQuery] string? clientCode = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null)
        {
            // When a bound is missing, the start becomes the first day of the current month and
            // the end becomes today, both in server local time. Time parts are dropped so that the
            // later range checks compare whole days.
            DateTime now = DateTime.Now;
            DateTime sDate = (startDate ?? new DateTime(now.Year, now.Month, 1)).Date;
            DateTime eDate = (endDate ?? now.Date).Date;

            // Reversed bounds are swapped instead of rejected. A start after the end therefore
            // still produces a report covering the days between them.
            if (sDate > eDate)
            {
                var temp = sDate;
                sDate = eDate;
                eDate = temp;
            }

            // The using declaration disposes the connection when the method returns. Every query
            // below runs on this one connection, one after another.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Company Name & LOADCONPREFIX
            var companyRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT companyname, COALESCE(LOADCONPREFIX, '') AS LoadconPrefix FROM companyinfo LIMIT 1");
            // The ?? fallbacks only apply when the converted and trimmed value is null. The
            // company name is echoed in the response and, upper-cased, also becomes the memo of
            // credit-adjustment rows.
            string companyName = Convert.ToString(companyRow?.companyname)?.Trim() ?? "Transport Carrier";
            // The prefix is only applied later to trailer fleet numbers that parse as integers.
            string loadconPrefix = Convert.ToString(companyRow?.LoadconPrefix)?.Trim() ?? "";

            // 2. Resolve default Client code if parameter is blank (from contract_price_list)
            if (string.IsNullOrWhiteSpace(clientCode))
            {
                // Picks a debtor that has a contract with slots and a price-list row with a
                // positive km or toll price. The query has no ORDER BY, so when several clients
                // qualify, the one returned follows the database's row order.
                clientCode = await connection.QueryFirstOrDefaultAsync<string>(@"
                    SELECT c.DEBCODE
                    FROM contracts c
                    LEFT JOIN contract_price_list p ON c.CONTRACTNO = p.CONTRACTNO
                    WHERE c.DEBCODE IS NOT NULL AND TRIM(c.DEBCODE) != ''
                      AND COALESCE(c.slots, 0) > 0
                      AND (COALESCE(p.kmsprice, 0) > 0 OR COALESCE(p.tollprice, 0) > 0)
                    LIMIT 1");
            }

            // A code that is still blank means no client could be resolved. The method then
            // returns an all-zero summary and an empty item list instead of an error; this shape
            // lacks the startDateStr and endDateStr fields of the full response.
            if (string.IsNullOrWhiteSpace(clientCode))
            {
                return Ok(new { 
                    clientCode = "", 
                    clientName = "", 
                    companyName = companyName,
                    currencySymbol = "South African Rands",
                    startDate = sDate.ToString("yyyy-MM-dd"),
                    endDate = eDate.ToString("yyyy-MM-dd"),
                    summary = new { totalLoads = 0, totalSlots = 0m, totalFixedCost = 0m, totalFixedAdjustment = 0m, totalNettFixedCost = 0m, totalVariableCost = 0m, totalExtraCost = 0m, totalTollCost = 0m, totalGrandCost = 0m, totalGrossCost = 0m, totalDistance = 0m, totalRevenueLoads = 0 }, 
                    items = Array.Empty<object>() 
                });
            }

            // The trimmed code is used as the parameter for every later query and is the
            // clientCode echoed back.
            string cleanClientCode = clientCode.Trim();

            // 3. Resolve Client Name from DEB_CODE
            const string clientSql = "SELECT DEB_NAME FROM clients WHERE DEB_CODE = @DebCode LIMIT 1";
            string? clientNameResult = await connection.QueryFirstOrDefaultAsync<string>(clientSql, new { DebCode = cleanClientCode });
            // With no matching clients row, the report shows the code itself as the client name.
            string clientName = clientNameResult ?? cleanClientCode;

            // 4. Fetch contract_price_list rates for this client (applied ONLY if contract price is 0)
            const string priceListSql = @"
                SELECT 
                    p.CONTRACTNO,
                    p.STARTDATE,
                    p.ENDDATE,
                    COALESCE(p.COSTPRICE, 0) AS CostPrice,
                    COALESCE(p.kmsprice, 0) AS KmsPrice,
                    COALESCE(p.tollprice, 0) AS TollPrice
                FROM contract_price_list p
                JOIN contracts c ON p.CONTRACTNO = c.CONTRACTNO
                WHERE c.DEBCODE = @DebCode
                  AND COALESCE(c.slots, 0) > 0
                ORDER BY p.STARTDATE DESC, p.AUTONO DESC";

            // The rows cover every slot-bearing contract of the client, newest STARTDATE first
            // with AUTONO breaking ties. They are materialised once and then reused by the
            // defaults below and by the per-load ResolveContractRates call.
            var priceListRecords = await connection.QueryAsync<dynamic>(priceListSql, new { DebCode = cleanClientCode });
            var priceRows = priceListRecords.ToList();

            // Default fallback fixed cost rate for unmapped/missing contracts
            decimal defaultSlotRate = priceRows.Where(p => Convert.ToDecimal(p.CostPrice) > 0).Select(p => (decimal)Convert.ToDecimal(p.CostPrice)).FirstOrDefault();
            // Because the rows are newest first, the default slot rate is the cost price of the
            // most recently starting row with a positive cost. It stays 0 when no row has one, and
            // this block then looks again with a threshold of 1.
            if (defaultSlotRate <= 0)
            {
                defaultSlotRate = priceRows.Where(p => Convert.ToDecimal(p.CostPrice) > 1).Select(p => (decimal)Convert.ToDecimal(p.CostPrice)).FirstOrDefault();
            }

            // This is the newest positive km price, or 0 if there is none. It never feeds a load's
            // own variable cost; it is only the fallback mileage rate in the day and trailer
            // summaries.
            decimal defaultKmRate = priceRows.Where(p => Convert.ToDecimal(p.KmsPrice) > 0).Select(p => (decimal)Convert.ToDecimal(p.KmsPrice)).FirstOrDefault();

            // 5. Load Base details for period (exclude CANCEL = 'Y')
            const string loadSql = @"
                SELECT 
                    l.LOADCONNO AS LoadConNo,
                    l.CONTRACTNO AS ContractNo,
                    COALESCE(c.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO)) AS ContractName,
                    COALESCE(c.slots, 1) AS ContractSlots,
                    COALESCE(c.STRATERATE, 'N') AS StrateRate,
                    COALESCE(c.DISTANCE, 0) AS ContractDistance,
                    COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) AS LoadDate,
                    COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) AS OffloadDate,
                    COALESCE(l.REGNO, '') AS TruckRegNo,
                    COALESCE(NULLIF(TRIM(l.fleetno), ''), ti.FLEETNO, '') AS TruckFleetNo,
                    COALESCE(l.TRAILERA, '') AS TrailerARegNo,
                    COALESCE(l.TRAILERB, '') AS TrailerBRegNo,
                    COALESCE(NULLIF(TRIM(ta.FLEETNO), ''), NULLIF(TRIM(l.TRAILERA), ''), 'UNASSIGNED') AS TrailerAFleetNo,
                    COALESCE(NULLIF(TRIM(tb.FLEETNO), ''), '') AS TrailerBFleetNo,
                    COALESCE(l.CINVTONS, 0) AS CInvTons,
                    COALESCE(l.CINVRATE, 0) AS CInvRate,
                    COALESCE(l.CINVSUBT, 0) AS CInvSubt,
                    COALESCE(l.LOADMASS, 0) AS LoadMass,
                    COALESCE(l.OFFMASS, l.OFFLOADMASS, 0) AS OffMass,
                    COALESCE(l.KILOREADING, 0) AS KiloReading,
                    COALESCE(l.KILOOFFLOAD, 0) AS KiloOffload,
                    COALESCE(l.kms, 0) AS LoadKms,
                    COALESCE(l.Kmrate, 0) AS LoadKmRate,
                    COALESCE(l.tollfees, 0) AS LoadTollFees,
                    COALESCE(l.kmstotal, 0) AS LoadKmsTotal,
                    COALESCE(l.LOADWAYBILL, '') AS LoadWaybill,
                    COALESCE(l.OFFLOADWAYBILL, '') AS OffloadWaybill,
                    COALESCE(l.CORDERNO, '') AS SalesOrderNo,
                    COALESCE(l.DOCKETNO, '') AS DocketNo,
                    CAST(COALESCE(l.MEMO, '') AS CHAR) AS Memo
                FROM loadcons l
                JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN truckinfo ti ON l.REGNO = ti.REGISTRATIONO AND l.REGNO != ''
                LEFT JOIN trailerainfo ta ON l.TRAILERA = ta.REGISTRATIONNO AND l.TRAILERA != ''
                LEFT JOIN trailerainfo tb ON l.TRAILERB = tb.REGISTRATIONNO AND l.TRAILERB != ''
                WHERE l.DEBCODE = @DebCode
                  AND COALESCE(l.CANCEL, 'N') != 'Y'
                  AND COALESCE(c.slots, 0) > 0
                  AND (
                      (COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) >= @StartDate 
                       AND COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) <= @EndDateEndOfDay)
                      OR EXISTS (
                          SELECT 1 FROM loadconslots s 
                          WHERE s.loadconno = l.LOADCONNO 
                            AND s.Date >= @StartDate 
                            AND s.Date <= @EndDateEndOfDay
                      )
                  )
                ORDER BY COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.LOADCREATE) ASC, l.LOADCONNO ASC";

            // A load qualifies if its load date (loaded, else allocated, else created) is in the
            // period, or if any of its slot rows is. A load that started before the period can
            // therefore still contribute overlap slots. EndDateEndOfDay is the end day plus one
            // day minus one tick, so timestamps late on the end day are still included.
            var rawLoadsQuery = await connection.QueryAsync<dynamic>(loadSql, new
            {
                DebCode = cleanClientCode,
                StartDate = sDate,
                EndDateEndOfDay = eDate.AddDays(1).AddTicks(-1)
            });
            var rawLoads = rawLoadsQuery.ToList();

            // 6. Fetch all day slots for these loads directly
            var loadConNos = rawLoads.Select(r => Convert.ToInt32(r.LoadConNo)).Distinct().ToList();
            var slotsByLoadCon = new Dictionary<int, List<DateTime>>();
            // Slot dates are only queried when at least one load was found. Dapper expands
            // @LoadConNos into an IN list of the distinct load numbers.
            if (loadConNos.Count > 0)
            {
                const string slotsSql = @"
                    SELECT loadconno AS LoadConNo, Date AS SlotDate
                    FROM loadconslots
                    WHERE loadconno IN @LoadConNos
                    ORDER BY loadconno ASC, Date ASC, autono ASC";

                // Rows arrive ordered by load and then by date, so each per-load list is built
                // already ascending.
                var slotsQuery = await connection.QueryAsync<dynamic>(slotsSql, new { LoadConNos = loadConNos });
                foreach (var s in slotsQuery)
                {
                    int lc = Convert.ToInt32(s.LoadConNo);
                    // The time part is dropped, and repeated dates are kept. Each slot row counts
                    // as one slot, so two rows on the same day give that day two slots.
                    DateTime sd = Convert.ToDateTime(s.SlotDate).Date;
                    if (!slotsByLoadCon.TryGetValue(lc, out var list))
                    {
                        list = new List<DateTime>();
                        slotsByLoadCon[lc] = list;
                    }
                    list.Add(sd);
                }
            }

            // 7. Enrich Loads with Rate/Distances & Slots
            var enrichedLoads = new List<EnrichedLoadItem>();
            // Each raw row becomes one EnrichedLoadItem carrying all per-load rates and costs.
            // Costs are not split into slot occurrences until step 8.
            foreach (var row in rawLoads)
            {
                int loadConNo = Convert.ToInt32(row.LoadConNo);
                int contractNo = Convert.ToInt32(row.ContractNo);
                string contractName = SafeStr(row.ContractName);
                // The minimum of 1 means a load always has at least one fallback slot and avoids a
                // zero divisor in the tonnage step.
                int contractSlots = Math.Max(1, Convert.ToInt32(row.ContractSlots));
                string strateRate = SafeStr(row.StrateRate).ToUpperInvariant();
                // A blank StrateRate is treated as 'N', meaning the per-ton branch below.
                if (string.IsNullOrEmpty(strateRate)) strateRate = "N";
                decimal contractDistance = Convert.ToDecimal(row.ContractDistance);
                DateTime loadDate = Convert.ToDateTime(row.LoadDate).Date;
                DateTime offloadDate = Convert.ToDateTime(row.OffloadDate).Date;
                string truckRegNo = SafeStr(row.TruckRegNo);
                string truckFleetNo = SafeStr(row.TruckFleetNo);
                string trailerARegNo = SafeStr(row.TrailerARegNo);
                string trailerBRegNo = SafeStr(row.TrailerBRegNo);
                string trailerAFleetNo = SafeStr(row.TrailerAFleetNo);
                // Keeps the step 9 grouping key non-empty; loads without a trailer A collect under
                // UNASSIGNED.
                if (string.IsNullOrEmpty(trailerAFleetNo)) trailerAFleetNo = "UNASSIGNED";
                string trailerBFleetNo = SafeStr(row.TrailerBFleetNo);
                decimal cInvTons = Convert.ToDecimal(row.CInvTons);
                decimal cInvRate = Convert.ToDecimal(row.CInvRate);
                decimal loadMass = Convert.ToDecimal(row.LoadMass);
                decimal offMass = Convert.ToDecimal(row.OffMass);
                decimal kiloReading = Convert.ToDecimal(row.KiloReading);
                decimal kiloOffload = Convert.ToDecimal(row.KiloOffload);
                decimal loadKms = Convert.ToDecimal(row.LoadKms);
                decimal loadKmRate = Convert.ToDecimal(row.LoadKmRate);
                decimal loadTollFees = Convert.ToDecimal(row.LoadTollFees);

                // These contract-level rates are second choices. The slot rate is only used when
                // the invoice rate is not above 1, the km rate only when the load's own km rate is
                // not positive, and the toll only when the load's own toll fees are not positive.
                var (contractSlotRate, contractKmRate, contractTollRate) = ResolveContractRates(priceRows, contractNo, loadDate);

                bool isCreditAdjustment = IsCreditAdjustmentContract(contractName);
                bool isNonRevenueSlot = IsNonRevenueSlotContract(contractName);

                // The first value above 1 wins, in this order: invoice rate, contract rate, client
                // default. For example, an invoice rate of 0.5 and a contract rate of 4500 give
                // 4500. If all three fail, the default is used even when it is 0.
                decimal slotRate = cInvRate > 1 ? cInvRate : (contractSlotRate > 1 ? contractSlotRate : defaultSlotRate);
                decimal tonnageFactor = 1.0m;
                // For non-strate contracts, the invoiced tons multiply the slot rate, and values
                // above 1000 are divided by 1000. For example, 34000 gives 34, while 34 stays 34.
                // With no positive tons, the factor stays 1.
                if (strateRate != "Y" && cInvTons > 0)
                {
                    tonnageFactor = cInvTons > 1000m ? cInvTons / 1000m : cInvTons;
                }
                else if (strateRate == "Y" && cInvTons > 0 && contractSlots > 0)
                {
                    // For strate contracts, the invoiced tons are shared across the contract's
                    // slots. For example, 30 tons on a 2-slot contract gives a factor of 15.
                    decimal computedTonnage = cInvTons / contractSlots;
                    tonnageFactor = computedTonnage > 0 ? computedTonnage : 1.0m;
                }

                // Use odometer distance only when KILOREADING > 0 and KILOOFFLOAD > KILOREADING for non-service loads.
                bool hasOdometer = !isNonRevenueSlot 
                                  && kiloReading > 0 
                                  && kiloOffload > kiloReading;

                // Non-revenue slot loads keep 0 km, so they have no variable cost, and they keep
                // the "Contract" label.
                decimal effectiveFuelKm = 0m;
                string kmSource = "Contract";

                if (!isNonRevenueSlot)
                {
                    if (hasOdometer)
                    {
                        // For example, readings of 1000 and 1250 give 250 km. A reading that runs
                        // backwards never gets here, because hasOdometer requires the offload
                        // reading to be larger.
                        effectiveFuelKm = kiloOffload - kiloReading;
                        kmSource = "Odometer";
                    }
                    else
                    {
                        // Without usable odometer readings, the load's own kms figure is used,
                        // then the contract distance.
                        effectiveFuelKm = loadKms > 0 ? loadKms : contractDistance;
                        kmSource = "Contract";
                    }
                }

                // The load's own km rate wins when positive, otherwise the contract km rate; it is
                // 0 for non-revenue slots.
                decimal effectiveFuelRate = !isNonRevenueSlot 
                    ? (loadKmRate > 0 ? loadKmRate : contractKmRate)
                    : 0m;

                // Toll is the load's own toll fee when positive, else the contract toll, rounded
                // to cents. It is reported through ExtraCost and summed as tollCost further down.
                decimal extraTollCost = !isNonRevenueSlot
                    ? Math.Round(loadTollFees > 0 ? loadTollFees : contractTollRate, 2)
                    : 0m;

                decimal rawTons = offMass > 0 ? offMass : loadMass;
                // Offload mass is preferred over load mass. Values above 1000 are divided by 1000,
                // so 34500 gives 34.5. The result is rounded to 4 decimals.
                decimal actualTons = rawTons > 1000m ? Math.Round(rawTons / 1000m, 4) : Math.Round(rawTons, 4);

                // Parse clean day slot duplicate/primary dates list for this load
                List<DateTime> daySlots;
                // A load with no slot rows gets one slot per contract slot, all on its load date.
                // A 3-slot contract thus gives three entries of the same date, so the list is
                // never empty.
                if (!slotsByLoadCon.TryGetValue(loadConNo, out daySlots!) || daySlots.Count == 0)
                {
                    daySlots = new List<DateTime>();
                    for (int s = 0; s < contractSlots; s++)
                    {
                        daySlots.Add(loadDate); // fallback
                    }
                }

                // ContractDistance falls back to the load's kms when the contract has none, and
                // step 9 compares it with the odometer distance. VariableCost is km times fuel
                // rate, rounded to cents; for example, 250 km at 12.5 gives 3125.
                enrichedLoads.Add(new EnrichedLoadItem
                {
                    LoadConNo = loadConNo,
                    ContractNo = contractNo,
                    ContractName = contractName,
                    ContractSlots = contractSlots,
                    TonnageFactor = tonnageFactor,
                    SlotRate = slotRate,
                    LoadDate = loadDate,
                    OffloadDate = offloadDate,
                    TruckRegNo = truckRegNo,
                    TruckFleetNo = truckFleetNo,
                    TrailerARegNo = trailerARegNo,
                    TrailerBRegNo = trailerBRegNo,
                    TrailerAFleetNo = trailerAFleetNo,
                    TrailerBFleetNo = trailerBFleetNo,
                    IsCreditAdjustment = isCreditAdjustment,
                    IsNonRevenueSlot = isNonRevenueSlot,
                    HasOdometer = hasOdometer,
                    KmSource = kmSource,
                    KiloReading = kiloReading,
                    KiloOffload = kiloOffload,
                    ContractDistance = contractDistance > 0 ? contractDistance : loadKms,
                    EffectiveFuelKm = effectiveFuelKm,
                    EffectiveFuelRate = effectiveFuelRate,
                    VariableCost = Math.Round(effectiveFuelKm * effectiveFuelRate, 2),
                    ExtraTollCost = extraTollCost,
                    ActualTons = actualTons,
                    LoadWaybill = SafeStr(row.LoadWaybill),
                    OffloadWaybill = SafeStr(row.OffloadWaybill),
                    SalesOrderNo = SafeStr(row.SalesOrderNo),
                    DocketNo = SafeStr(row.DocketNo),
                    Memo = SafeStr(row.Memo),
                    SlotDates = daySlots
                });
            }

            // 8. Build Occurrence Records for Primary Slot Load and Overlap Slots
            var occurrences = new List<DailySlotOccurrence>();
            // Every load yields at most one primary occurrence and one occurrence per remaining
            // slot date. Only occurrences inside the period are kept.
            foreach (var l in enrichedLoads)
            {
                var sortedSlotDates = l.SlotDates.OrderBy(d => d).ToList();
                // The primary date is the load date when that date is one of the slot dates,
                // otherwise the earliest slot date. The fallback list above guarantees that index
                // 0 exists.
                DateTime primaryDate = sortedSlotDates.Contains(l.LoadDate) ? l.LoadDate : sortedSlotDates[0];

                // Primary occurrence is the load date itself
                int primarySlotsInLoadDate = sortedSlotDates.Count(d => d == primaryDate);
                // All slots on the primary date are charged together. For example, a factor of 34,
                // 2 slots and a rate of 100 give 6800. If the primary date is outside the period,
                // the load's variable and toll costs are left out as well, since only this
                // occurrence carries them.
                if (primarySlotsInLoadDate > 0 && primaryDate >= sDate && primaryDate <= eDate)
                {
                    decimal slotCost = Math.Round(l.TonnageFactor * primarySlotsInLoadDate * l.SlotRate, 2);
                    // For credit-adjustment contracts, the adjustment equals minus the fixed cost,
                    // so the nett fixed cost is 0 while the gross fixed cost stays visible.
                    decimal adj = l.IsCreditAdjustment ? -slotCost : 0m;
                    occurrences.Add(new DailySlotOccurrence
                    {
                        SlotDate = primaryDate,
                        DespatchDate = primaryDate,
                        Load = l,
                        SlotIndex = 1,
                        SlotsCount = primarySlotsInLoadDate,
                        TotalSlotsForLoad = sortedSlotDates.Count,
                        IsPrimaryLoadSlot = true,
                        IsOverlapSlot = false,
                        FixedCost = slotCost,
                        FixedCostAdjustment = adj,
                        NettFixedCost = slotCost + adj,
                        VariableCost = l.VariableCost,
                        ExtraCost = l.ExtraTollCost,
                        DistanceKm = l.EffectiveFuelKm,
                        ContractDistanceKm = l.ContractDistance,
                        ActualTons = l.ActualTons,
                        IsCountedAsRevenueLoad = !l.IsNonRevenueSlot
                    });
                }

                // Subsequent overlapping slot dates
                int nthSlotIndex = 1;
                foreach (var slotDate in sortedSlotDates.Where(d => d != primaryDate))
                {
                    nthSlotIndex++;
                    // The index is incremented before the range check. It therefore records each
                    // date's position in the load's full slot list, even when earlier dates were
                    // skipped.
                    if (slotDate < sDate || slotDate > eDate) continue;

                    // Each further slot date is charged one slot at the load's tonnage factor and
                    // rate, rounded to cents. Repeated dates give separate occurrences.
                    decimal overlapCost = Math.Round(l.TonnageFactor * 1.0m * l.SlotRate, 2);
                    decimal overlapAdj = l.IsCreditAdjustment ? -overlapCost : 0m;

                    // Overlap occurrences carry no variable cost, toll, distance or tons, and they
                    // never count as revenue loads. Non-revenue loads are not flagged as overlaps,
                    // so their extra slots sort and describe like ordinary rows.
                    occurrences.Add(new DailySlotOccurrence
                    {
                        SlotDate = slotDate,
                        DespatchDate = slotDate,
                        Load = l,
                        SlotIndex = nthSlotIndex,
                        SlotsCount = 1,
                        TotalSlotsForLoad = sortedSlotDates.Count,
                        IsPrimaryLoadSlot = false,
                        IsOverlapSlot = !l.IsNonRevenueSlot,
                        FixedCost = overlapCost,
                        FixedCostAdjustment = overlapAdj,
                        NettFixedCost = overlapCost + overlapAdj,
                        VariableCost = 0m,
                        ExtraCost = 0m,
                        DistanceKm = 0m,
                        ContractDistanceKm = 0m,
                        ActualTons = 0m,
                        IsCountedAsRevenueLoad = false
                    });
                }
            }

            // 9. Group by Trailer A FleetNo, then by Slot Date
            var groupedByTrailer = occurrences
                .GroupBy(s => s.Load.TrailerAFleetNo, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => int.TryParse(g.Key, out int val) ? val : int.MaxValue)
                .ThenBy(g => g.Key)
                .ToList();

            var items = new List<object>();

            // Trailer groups are compared case-insensitively. Keys that parse as integers come
            // first in numeric order, and all others follow, sorted by key.
            foreach (var trailerGroup in groupedByTrailer)
            {
                string trailerName = trailerGroup.Key;
                
                // Take the first non-empty trailer registrations within the group
                string tARegNo = trailerGroup.Select(x => x.Load.TrailerARegNo).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
                // The first non-empty value found in occurrence order represents the whole group.
                // Other registrations inside the same group do not appear in these fields.
                string tBFleetNo = trailerGroup.Select(x => x.Load.TrailerBFleetNo).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
                string tBRegNo = trailerGroup.Select(x => x.Load.TrailerBRegNo).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
                
                // Construct trailerFleetNo: "TrailerAFleetNo" or "TrailerAFleetNo/TrailerBFleetNo"
                string trailerFleetNo = !string.IsNullOrEmpty(tBFleetNo) 
                    ? $"{trailerName}/{tBFleetNo}" 
                    : trailerName;

                // Numeric trailer fleet numbers carry the company's load-con prefix
                string prefixedTrailerNo = !string.IsNullOrWhiteSpace(loadconPrefix) && int.TryParse(trailerName, out _)
                    ? loadconPrefix + "-" + trailerName
                    : trailerName;

                // Compute distinct truck fleets for this trailer group (e.g. "6104 (ABC123GP), 1903 (DEF456GP)")
                var distinctTrucks = trailerGroup
                    .Select(x => new { x.Load.TruckFleetNo, x.Load.TruckRegNo })
                    .Where(x => !(string.IsNullOrEmpty(x.TruckFleetNo) && string.IsNullOrEmpty(x.TruckRegNo)))
                    .GroupBy(x => x.TruckFleetNo + "|" + x.TruckRegNo, StringComparer.OrdinalIgnoreCase)
                    .Select(g =>
                    {
                        // A truck's display text is "fleet (reg)" when both values exist,
                        // otherwise whichever value is present. Trucks with neither value were
                        // already filtered out.
                        var first = g.First();
                        string display = !string.IsNullOrEmpty(first.TruckFleetNo) && !string.IsNullOrEmpty(first.TruckRegNo)
                            ? first.TruckFleetNo + " (" + first.TruckRegNo + ")"
                            : !string.IsNullOrEmpty(first.TruckFleetNo) ? first.TruckFleetNo : first.TruckRegNo;
                        return new { truckFleetNo = first.TruckFleetNo, truckRegNo = first.TruckRegNo, display = display };
                    })
                    .ToList();

                // A trailer whose occurrences name no truck shows "Unassigned".
                string truckFleetsConcat = distinctTrucks.Count > 0
                    ? string.Join(", ", distinctTrucks.Select(t => t.display))
                    : "Unassigned";

                // Group slots by SlotDate date key within this trailer group
                var dayDates = trailerGroup
                    .GroupBy(s => s.SlotDate)
                    .OrderBy(g => g.Key)
                    .ToList();

                var trailerDays = new List<object>();
                foreach (var dayGroup in dayDates)
                {
                    // Days are keyed on the slot date, not the load date. One load can therefore
                    // appear under several days of the same trailer.
                    DateTime dayDate = dayGroup.Key;

                    // Overlap slots are listed ahead of the day's own loads
                    var slotsInDay = dayGroup.OrderBy(s => !s.IsOverlapSlot ? 1 : 0).ThenBy(s => s.Load.LoadConNo).ThenBy(s => s.SlotIndex).ToList();

                    // Day totals are plain sums over the day's occurrences. The sums over all days
                    // equal the trailer totals computed later.
                    decimal dayTotalFixed = slotsInDay.Sum(s => s.FixedCost);
                    decimal dayTotalAdj = slotsInDay.Sum(s => s.FixedCostAdjustment);
                    decimal dayTotalNett = dayTotalFixed + dayTotalAdj;
                    decimal dayTotalVar = slotsInDay.Sum(s => s.VariableCost);
                    decimal dayTotalExtra = 0m;
                    decimal dayTotalToll = slotsInDay.Sum(s => s.ExtraCost);
                    // The grand cost is nett fixed plus variable plus toll; the extra cost is
                    // fixed at 0 here and in every total. For example, nett 6800, variable 3125
                    // and toll 150 give 10075.
                    decimal dayGrandCost = dayTotalNett + dayTotalVar + dayTotalExtra + dayTotalToll;
                    decimal dayTotalDist = slotsInDay.Sum(s => s.DistanceKm);
                    // Only primary occurrences of revenue loads count, so overlap slots never add
                    // to the load count.
                    int dayTotalLoads = slotsInDay.Count(s => s.IsCountedAsRevenueLoad);

                    // Compile occurrences for this day
                    var loadsInDay = new List<object>();
                    foreach (var slotOcc in slotsInDay)
                    {
                        // Load Memo / Description
                        string loadMemo = "";
                        // The memo is chosen by the first match: the credit-adjustment contract
                        // name, then an overlap reference to the source load and its load date,
                        // then the memo or "Toll Route" when toll was charged, then the plain
                        // memo.
                        if (slotOcc.Load.IsCreditAdjustment)
                        {
                            loadMemo = slotOcc.Load.ContractName;
                        }
                        else if (slotOcc.IsOverlapSlot)
                        {
                            loadMemo = $"Overlap Load Ref.: {slotOcc.Load.LoadConNo} ({slotOcc.Load.LoadDate:dd/MM/yyyy})";
                        }
                        else if (slotOcc.ExtraCost > 0)
                        {
                            // Only primary occurrences can reach this branch, because overlap
                            // occurrences always carry zero ExtraCost.
                            loadMemo = !string.IsNullOrEmpty(slotOcc.Load.Memo) ? slotOcc.Load.Memo : "Toll Route";
                        }
                        else if (!string.IsNullOrEmpty(slotOcc.Load.Memo))
                        {
                            loadMemo = slotOcc.Load.Memo;
                        }

                        // Load Waybill / Memo
                        string loadWaybill = "No Load";
                        // Credit adjustments are labelled by keywords in the upper-cased contract
                        // name, checked in the order SERVICE, BREAKDOWN, ACCIDENT, with
                        // "Adjustment" as the fallback. Overlap rows keep "No Load".
                        if (slotOcc.Load.IsCreditAdjustment)
                        {
                            string upperName = slotOcc.Load.ContractName.ToUpperInvariant();
                            loadWaybill = upperName.Contains("SERVICE") ? "Service" :
                                          upperName.Contains("BREAKDOWN") ? "Breakdown" :
                                          upperName.Contains("ACCIDENT") ? "Accident" : "Adjustment";
                        }
                        else if (slotOcc.IsPrimaryLoadSlot)
                        {
                            // For a primary row, the label is the first non-empty of load waybill,
                            // offload waybill and docket number, and finally the load number
                            // itself.
                            loadWaybill = !string.IsNullOrEmpty(slotOcc.Load.LoadWaybill) ? slotOcc.Load.LoadWaybill :
                                          !string.IsNullOrEmpty(slotOcc.Load.OffloadWaybill) ? slotOcc.Load.OffloadWaybill :
                                          !string.IsNullOrEmpty(slotOcc.Load.DocketNo) ? slotOcc.Load.DocketNo : $"{slotOcc.Load.LoadConNo}";
                        }

                        // Non-revenue loads show no docket. All other loads show the docket number
                        // or, failing that, the load number.
                        string docket = slotOcc.Load.IsNonRevenueSlot ? "" : (!string.IsNullOrEmpty(slotOcc.Load.DocketNo) ? slotOcc.Load.DocketNo : $"{slotOcc.Load.LoadConNo}");
                        // Only the primary row of a revenue load shows a sales order; every other
                        // row, and any load without one, shows "0".
                        string salesOrder = (slotOcc.IsPrimaryLoadSlot && !slotOcc.Load.IsNonRevenueSlot)
                                            ? (!string.IsNullOrEmpty(slotOcc.Load.SalesOrderNo) ? slotOcc.Load.SalesOrderNo : "0")
                                            : "0";
                        string trailerDisplayFleet = !string.IsNullOrEmpty(slotOcc.Load.TrailerBFleetNo) 
                            ? $"{slotOcc.Load.TrailerAFleetNo}/{slotOcc.Load.TrailerBFleetNo}" 
                            : slotOcc.Load.TrailerAFleetNo;

                        // Odometer readings, km source and fuel rate are only shown on the primary
                        // row. Overlap rows show the source "Slot" and zeros, which matches their
                        // zero variable cost.
                        loadsInDay.Add(new
                        {
                            loadConNo = slotOcc.Load.LoadConNo,
                            contractNo = slotOcc.Load.ContractNo,
                            memo = slotOcc.Load.IsCreditAdjustment ? companyName.ToUpperInvariant() : slotOcc.Load.ContractName,
                            loadMemo = loadMemo,
                            fixedCost = slotOcc.FixedCost,
                            fixedCostAdjustment = slotOcc.FixedCostAdjustment,
                            distanceKm = slotOcc.DistanceKm,
                            actualTons = slotOcc.ActualTons,
                            docket = docket,
                            loadWaybill = loadWaybill,
                            salesOrderNo = salesOrder,
                            trailerFleetNo = trailerDisplayFleet,
                            isOverlapSlot = slotOcc.IsOverlapSlot,
                            isCreditAdjustment = slotOcc.Load.IsCreditAdjustment,
                            kmSource = slotOcc.IsPrimaryLoadSlot ? slotOcc.Load.KmSource : "Slot",
                            kiloReading = slotOcc.IsPrimaryLoadSlot ? slotOcc.Load.KiloReading : 0m,
                            kiloOffload = slotOcc.IsPrimaryLoadSlot ? slotOcc.Load.KiloOffload : 0m,
                            effectiveFuelRate = slotOcc.IsPrimaryLoadSlot ? slotOcc.Load.EffectiveFuelRate : 0m,
                            variableCost = slotOcc.VariableCost,
                            extraCost = slotOcc.ExtraCost,
                            truckFleetNo = slotOcc.Load.TruckFleetNo,
                            truckRegNo = slotOcc.Load.TruckRegNo
                        });
                    }

                    // Odometer adjustments and rates summary
                    decimal trueFixedBasis = slotsInDay.Where(s => s.IsPrimaryLoadSlot && s.Load.HasOdometer && s.DistanceKm > s.ContractDistanceKm)
                                                      .Sum(s => s.DistanceKm - s.ContractDistanceKm);
                    // The day's mileage rate comes from the first primary occurrence with a
                    // positive rate, in the day's sort order. When there is none, it falls back to
                    // the client default km rate.
                    decimal summaryFuelRate = slotsInDay.Where(s => s.IsPrimaryLoadSlot && s.Load.EffectiveFuelRate > 0).Select(s => s.Load.EffectiveFuelRate).FirstOrDefault();
                    if (summaryFuelRate <= 0)
                    {
                        summaryFuelRate = defaultKmRate;
                    }

                    // Each credit-adjustment contract name appears once in the notes, even if it
                    // has several slots that day.
                    var distinctCreditAdjNames = slotsInDay.Where(s => s.Load.IsCreditAdjustment).Select(s => s.Load.ContractName).Distinct().ToList();

                    var rateDetails = new
                    {
                        fixedCost = dayTotalFixed,
                        fixedAdjustment = dayTotalAdj,
                        tollCost = dayTotalToll,
                        nettFixedCost = dayTotalNett,
                        actualTons = slotsInDay.Sum(s => s.ActualTons),
                        adjustmentNotes = distinctCreditAdjNames.Count > 0 ? string.Join(", ", distinctCreditAdjNames) : "",
                        nettFixedPlusToll = dayTotalNett + dayTotalToll,
                        calcTrueFixedBasis = trueFixedBasis,
                        distanceKm = dayTotalDist,
                        mileageRate = summaryFuelRate,
                        extraCost = dayTotalExtra,
                        calcRevenueLoads = dayTotalLoads,
                        variableCost = dayTotalVar,
                        grandCost = dayGrandCost
                    };

                    trailerDays.Add(new
                    {
                        visitDate = dayDate.ToString("yyyy-MM-dd"),
                        visitDateStr = dayDate.ToString("dd/MM/yyyy"),
                        loadDate = dayDate.ToString("dd/MM/yyyy"),
                        fixedCost = dayTotalFixed,
                        fixedAdjustment = dayTotalAdj,
                        nettFixedCost = dayTotalNett,
                        variableCost = dayTotalVar,
                        extraCost = dayTotalExtra,
                        tollCost = dayTotalToll,
                        grandCost = dayGrandCost,
                        distanceKm = dayTotalDist,
                        loadsCount = dayTotalLoads,
                        slotsCount = slotsInDay.Sum(s => s.SlotsCount),
                        loads = loadsInDay,
                        rateDetails = rateDetails
                    });
                }

                // Trailer totals are sums over every occurrence in the group, which equal the sums
                // of its day totals.
                decimal totalT_fixed = trailerGroup.Sum(s => s.FixedCost);
                decimal totalT_fixedAdj = trailerGroup.Sum(s => s.FixedCostAdjustment);
                decimal totalT_nettFixed = totalT_fixed + totalT_fixedAdj;
                decimal totalT_var = trailerGroup.Sum(s => s.VariableCost);
                decimal totalT_extra = 0m;
                decimal totalT_toll = trailerGroup.Sum(s => s.ExtraCost);
                decimal totalT_gross = totalT_nettFixed + totalT_var + totalT_extra + totalT_toll;
                // The gross cost ignores adjustments while grandCost includes them. For example,
                // fixed 1000, adjustment -1000, variable 300 and toll 50 give grandCost 350 and
                // grossCost 1350.
                decimal totalT_grossBeforeAdj = totalT_fixed + totalT_var + totalT_extra + totalT_toll;
                decimal totalT_dist = trailerGroup.Sum(s => s.DistanceKm);
                int totalT_revenueLoads = trailerGroup.Count(s => s.IsCountedAsRevenueLoad);
                // The trailer's slot and fuel rates come from the first occurrence in the group
                // with a positive value. Only the fuel rate falls back to the client default.
                decimal trailerSlotRate = trailerGroup.Select(s => s.Load.SlotRate).FirstOrDefault(r => r > 0);
                decimal trailerFuelRate = trailerGroup.Select(s => s.Load.EffectiveFuelRate).FirstOrDefault(r => r > 0);
                if (trailerFuelRate <= 0) trailerFuelRate = defaultKmRate;

                items.Add(new
                {
                    trailerFleetNo = trailerName,
                    prefixedTrailerNo = prefixedTrailerNo,
                    trailerARegNo = tARegNo,
                    trailerBFleetNo = tBFleetNo,
                    trailerBRegNo = tBRegNo,
                    trailerFleetNoDisplay = trailerFleetNo,
                    trucks = distinctTrucks,
                    truckFleetsConcat = truckFleetsConcat,
                    slotRate = trailerSlotRate,
                    fuelRate = trailerFuelRate,
                    slotsCount = trailerGroup.Sum(s => s.SlotsCount),
                    fixedCost = totalT_fixed,
                    fixedAdjustment = totalT_fixedAdj,
                    nettFixedCost = totalT_nettFixed,
                    variableCost = totalT_var,
                    extraCost = totalT_extra,
                    tollCost = totalT_toll,
                    grandCost = totalT_gross,
                    grossCost = totalT_grossBeforeAdj,
                    distanceKm = totalT_dist,
                    revenueLoads = totalT_revenueLoads,
                    days = trailerDays
                });
            }

            // The report totals are sums over the same occurrence list, so they match the sum of
            // the trailer totals.
            decimal grandTotalFixed = occurrences.Sum(s => s.FixedCost);
            decimal grandTotalFixedAdj = occurrences.Sum(s => s.FixedCostAdjustment);
            decimal grandTotalNett = grandTotalFixed + grandTotalFixedAdj;
            decimal grandTotalVar = occurrences.Sum(s => s.VariableCost);
            decimal grandTotalExtra = 0m;
            decimal grandTotalToll = occurrences.Sum(s => s.ExtraCost);
            decimal grandTotalSummary = grandTotalNett + grandTotalVar + grandTotalExtra + grandTotalToll;
            decimal grandTotalBeforeAdj = grandTotalFixed + grandTotalVar + grandTotalExtra + grandTotalToll;
            decimal grandTotalDist = occurrences.Sum(s => s.DistanceKm);
            int grandRevenueLoads = occurrences.Count(s => s.IsCountedAsRevenueLoad);

            // totalLoads counts distinct loads with any occurrence in the period, overlap-only
            // loads included. totalRevenueLoads counts only primary occurrences of revenue loads.
            return Ok(new
            {
                clientCode = cleanClientCode,
                clientName = clientName,
                companyName = companyName,
                currencySymbol = "South African Rands",
                startDate = sDate.ToString("yyyy-MM-dd"),
                endDate = eDate.ToString("yyyy-MM-dd"),
                startDateStr = sDate.ToString("dd/MM/yyyy"),
                endDateStr = eDate.ToString("dd/MM/yyyy"),
                summary = new
                {
                    totalLoads = occurrences.Select(s => s.Load.LoadConNo).Distinct().Count(),
                    totalSlots = occurrences.Sum(s => s.SlotsCount),
                    totalFixedCost = grandTotalFixed,
                    totalFixedAdjustment = grandTotalFixedAdj,
                    totalNettFixedCost = grandTotalNett,
                    totalVariableCost = grandTotalVar,
                    totalExtraCost = grandTotalExtra,
                    totalTollCost = grandTotalToll,
                    totalGrandCost = grandTotalSummary,
                    totalGrossCost = grandTotalBeforeAdj,
                    totalDistance = grandTotalDist,
                    totalRevenueLoads = grandRevenueLoads
                },
                items = items
            });
        }
    }
}
