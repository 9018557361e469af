/*
 * Captures a new load consignment. It checks the request against rules that depend on its status,
 * works out client charges, and works out subcontractor charges when the truck belongs to a
 * subcontractor. It then inserts one loadcons row and its slot dates. All queries share the one
 * connection opened at the start. The contract, price card and truck rows read early feed the
 * tonnage, kilometre, toll and VAT figures computed later, so the lookups must run before the
 * arithmetic that uses them. The number returned by LAST_INSERT_ID then drives the slot rows, an
 * audit entry and, for some contract loads, an intercompany dispatch whose failure is only logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// POST endpoint. Each blocked case returns 400 with a text or Message body. Success
        /// returns 200 with the new load number and any intercompany dispatch details. Any
        /// exception returns 500.
        /// </summary>
        [HttpPost("planner/capture")]
        public async Task<IActionResult> CaptureLoad([FromBody] CaptureLoadRequest request)
        {
            // A null body is rejected before a database connection is opened.
            if (request == null)
            {
                return BadRequest("Invalid capture payload");
            }

            // The try covers the connection and every query, so a database error or a failed
            // dynamic conversion becomes the 500 response at the end instead of escaping the
            // action.
            try
            {
                using IDbConnection connection = _dbConnectionFactory.CreateConnection();
                
                // Check if it's a Non-Contract job
                bool isNonContract = request.IsNonContract || request.ContractNo == -1;
                // Either flag makes the load non-contract. ContractNo is then forced to -1, so
                // every later test on ContractNo > 0 skips it, including the allocation check and
                // the intercompany dispatch.
                if (isNonContract)
                {
                    request.ContractNo = -1;
                }

                // Block capture if the contract tonnage allocation does not allow this load
                if (!isNonContract && request.ContractNo > 0 && request.LoadedDate > DateTime.MinValue)
                {
                    // The allocation check runs only for a positive contract number and a loaded
                    // date that has been set. A contract load sent with ContractNo 0 skips it here
                    // and is rejected later when no contract row is found.
                    var validation = await ContractTonnageAllocationsController.ValidateAllocationInternalAsync(
                        connection, request.ContractNo, request.LoadedDate, request.RegNo, request.CinvTons, null);
                    
                    // The validator's reason is returned inside a JSON object as Message, unlike
                    // the plain-string bodies of the other 400 responses.
                    if (!validation.Allowed)
                    {
                        return BadRequest(new { Message = validation.Reason });
                    }
                }

                // A non-contract load has no contract to supply the client, so DebCode is
                // required. Because of this check, the later client VAT lookup never calls Trim on
                // a null DebCode.
                if (isNonContract && string.IsNullOrWhiteSpace(request.DebCode))
                {
                    return BadRequest("Action Blocked: Client selection is required for Non-Contract loads.");
                }

                // Check if assigned vehicle is a sub-vehicle before requiring a driver
                bool isSubVehicle = false;
                // Either the registration or the fleet number can identify the truck. NULLIF turns
                // an empty trimmed value into NULL, so a blank field cannot match rows whose
                // column is also empty.
                if (!string.IsNullOrWhiteSpace(request.RegNo) || !string.IsNullOrWhiteSpace(request.FleetNo))
                {
                    var crNumber = await connection.QueryFirstOrDefaultAsync<string>(@"
                        SELECT CRNUMBER FROM truckinfo 
                        WHERE (NULLIF(@Reg, '') IS NOT NULL AND REGISTRATIONO = @Reg)
                           OR (NULLIF(@Fleet, '') IS NOT NULL AND FLEETNO = @Fleet)
                        LIMIT 1;", new { Reg = (request.RegNo ?? "").Trim(), Fleet = (request.FleetNo ?? "").Trim() });
                    
                    // A non-blank CRNUMBER other than "999999" marks a sub-vehicle, and a
                    // sub-vehicle lifts the driver requirement below and in the completion checks.
                    if (!string.IsNullOrWhiteSpace(crNumber) && crNumber != "999999") isSubVehicle = true;
                }

                // Status is compared without regard to case. A null status is not "planned", so it
                // also demands a driver unless the truck is a sub-vehicle.
                if (!isSubVehicle && !string.Equals(request.Status, "planned", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(request.Driver))
                {
                    return BadRequest("Action Blocked: Primary Driver is required when load status is not Planned.");
                }

                // Backend Server-Side Status Gating
                var advancedStatuses = new[] { "completed", "ready to invoice", "readytoinvoice", "invoiced" };
                // A null status makes ToLower return null, Contains(null) is false, and no gating
                // happens. Both spellings of "ready to invoice" are listed.
                if (advancedStatuses.Contains(request.Status?.ToLower()))
                {
                    // Every missing field is collected before anything is returned, so one
                    // response lists all the gaps instead of stopping at the first.
                    var missingFields = new List<string>();

                    if (string.IsNullOrWhiteSpace(request.DebCode)) missingFields.Add("Client");
                    // Contract is required only for contract loads, because non-contract loads
                    // always carry -1 here.
                    if (!isNonContract && request.ContractNo <= 0) missingFields.Add("Contract");
                    // Driver is skipped for sub-vehicles
                    if (!isSubVehicle && string.IsNullOrWhiteSpace(request.Driver)) missingFields.Add("Driver");
                    // Tonnage must be strictly positive.
                    if (request.CinvTons <= 0) missingFields.Add("Tonnage");
                    // Only an exact zero rate counts as a missing rate.
                    if (request.CinvRate == 0) missingFields.Add("Pricing / Rate");
                    if (string.IsNullOrWhiteSpace(request.DocketNo)) missingFields.Add("Docket Number");
                    // A load or an offload waybill alone is enough.
                    if (string.IsNullOrWhiteSpace(request.LoadWaybill) && string.IsNullOrWhiteSpace(request.OffloadWaybill))
                        missingFields.Add("Waybill / Slip Number");
                    // Both odometer readings must be present and positive, so a reading of 0 is
                    // reported just like a null one.
                    if (request.KiloReading == null || request.KiloReading <= 0) missingFields.Add("Start Kilometers");
                    if (request.KiloOffload == null || request.KiloOffload <= 0) missingFields.Add("Closing Kilometers");

                    if (missingFields.Count > 0)
                    {
                        // The listed names are joined with commas. For example, a request with no
                        // driver and no docket reads "...: Driver, Docket Number."
                        return BadRequest($"Action Blocked: The load is missing required information for Completed stage from General & Slips/Times: {string.Join(", ", missingFields)}.");
                    }

                    // Inline dynamic validation for Docket Duplication (already in use by other consignments)
                    if (!string.IsNullOrWhiteSpace(request.DocketNo))
                    {
                        // Cancelled consignments (CANCEL = 'Y') are ignored. When no row matches,
                        // Dapper yields 0 for the int scalar, so the load is not blocked. This
                        // check runs only for the advanced statuses, so planned or loaded captures
                        // may reuse a docket.
                        var duplicateLoadNo = await connection.ExecuteScalarAsync<int>(
                            "SELECT LOADCONNO FROM loadcons WHERE DOCKETNO = @DocketNo AND CANCEL != 'Y' LIMIT 1",
                            new { DocketNo = request.DocketNo.Trim() });
                        if (duplicateLoadNo > 0)
                        {
                            // The docket is reported trimmed, matching the value that was searched
                            // for.
                            return BadRequest($"Action Blocked: Docket Number '{request.DocketNo.Trim()}' has already been used on Load Consignment #{duplicateLoadNo}.");
                        }
                    }
                }

                // Fetch contract billing/rate info if valid contract is provided
                object? contract = null;
                // These defaults stand for non-contract loads and for contract values left unset.
                // "N" means the flag is off, and clientRate starts as the captured rate.
                string straterate = "N";
                string invloading = "N";
                string invoffloading = "N";
                decimal avgTons = 0m;
                string invVatContract = "N";
                int contractSlots = 0;
                decimal contractDistance = 0m;
                decimal kmsPrice = 0m;
                decimal tollPrice = 0m;
                decimal clientRate = request.CinvRate;

                // For contract loads, the flags, average tons, slots, distance and rates all come
                // from the database. For non-contract loads, the flags come from the request and
                // only VAT is looked up.
                if (!isNonContract)
                {
                    // COALESCE turns missing slots, distance, location and commodity numbers into
                    // 0, so later parsing and the insert's contract fallbacks get numbers instead
                    // of NULL.
                    var contractSql = "SELECT INVLOADING, INVOFFLOADING, STRATERATE, AVGTONS, DEBCODE, INVVAT, SINVVAT, COALESCE(slots, 0) as SLOTS, COALESCE(DISTANCE, 0.0) as DISTANCE, COALESCE(LOADCITYNO, 0) as LOADCITYNO, COALESCE(LOADINGNO, 0) as LOADINGNO, COALESCE(OFFLOADCITYNO, 0) as OFFLOADCITYNO, COALESCE(OFFLOADINGNO, 0) as OFFLOADINGNO, COALESCE(COMMODITIESNO, 0) as COMMODITIESNO FROM contracts WHERE CONTRACTNO = @ContractNo";
                    // Querying as object returns a Dapper dynamic row, which is why each column is
                    // read through a dynamic cast below.
                    contract = await connection.QueryFirstOrDefaultAsync<object>(
                        contractSql,
                        new { ContractNo = request.ContractNo });

                    // Any contract number with no matching row is rejected, including 0 or another
                    // non-positive value that skipped the allocation check.
                    if (contract == null)
                    {
                        return BadRequest("Invalid contract selection");
                    }

                    // 1. Fetch Rates from the CONFIRMED contract pricing cards (Client Side - ONLY RATES)
                    var priceSql = @"
                        SELECT COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, COALESCE(KMSPRICE, 0) AS KMSPRICE, COALESCE(TOLLPRICE, 0) AS TOLLPRICE, CONFIREMED
                        FROM contract_price_list
                        WHERE CONTRACTNO = @ContractNo
                          AND CONFIREMED = 'Y'
                          AND STARTDATE <= @LoadedDate AND ENDDATE >= @LoadedDate
                        ORDER BY STARTDATE DESC, AUTONO DESC
                        LIMIT 1";
                    
                    // Only the date part of LoadedDate is compared. When confirmed cards overlap,
                    // the one with the latest STARTDATE wins, with the highest AUTONO breaking
                    // ties.
                    var priceCard = await connection.QueryFirstOrDefaultAsync<object>(
                        priceSql, 
                        new { ContractNo = request.ContractNo, LoadedDate = request.LoadedDate.Date });

                    // Fallback if no active range is found (fetch the latest confirmed card containing rates)
                    if (priceCard == null)
                    {
                        // The fallback ignores dates but requires a positive cost or kilometre
                        // price. It can still return null, and then the cost, kilometre and toll
                        // rates below all become 0.
                        var readerResult = await connection.QueryFirstOrDefaultAsync<object>(
                            @"
                            SELECT COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, COALESCE(KMSPRICE, 0) AS KMSPRICE, COALESCE(TOLLPRICE, 0) AS TOLLPRICE, CONFIREMED
                            FROM contract_price_list
                            WHERE CONTRACTNO = @ContractNo
                              AND CONFIREMED = 'Y'
                              AND (COALESCE(COSTPRICE, 0) > 0 OR COALESCE(KMSPRICE, 0) > 0)
                            ORDER BY STARTDATE DESC, AUTONO DESC
                            LIMIT 1",
                            new { ContractNo = request.ContractNo });
                        // From here on, priceCard is either the dated card, the fallback card or
                        // null.
                        priceCard = readerResult;
                    }

                    // FIXED RATE TYPE AND DISTANCE (Always fetch contract values)
                    straterate = ((dynamic?)contract)?.STRATERATE as string ?? "N";
                    invloading = ((dynamic?)contract)?.INVLOADING as string ?? "N";
                    invoffloading = ((dynamic?)contract)?.INVOFFLOADING as string ?? "N";
                    // AVGTONS is used only when neither a weighbridge mass nor a positive captured
                    // tonnage is available.
                    avgTons = ParseDecimal(((dynamic?)contract)?.AVGTONS);
                    // A blank INVVAT reads as "N", otherwise the value is trimmed. The company VAT
                    // rule further down can still replace it.
                    invVatContract = (string.IsNullOrWhiteSpace(((dynamic?)contract)?.INVVAT as string)) ? "N" : ((string)((dynamic?)contract)?.INVVAT).Trim();
                    // SLOTS multiplies the tonnage only on fixed-rate contracts, and DISTANCE
                    // drives kilometre billing.
                    contractSlots = ParseInt(((dynamic?)contract)?.SLOTS);
                    contractDistance = ParseDecimal(((dynamic?)contract)?.DISTANCE);

                    // Rates come from the price card; a non-zero captured rate overrides the client rate
                    // Client Cost Pricing
                    clientRate = priceCard != null ? ParseDecimal(((dynamic?)priceCard)?.COSTPRICE) : 0m;
                    // A non-zero captured rate beats the card. With a COSTPRICE of 120, a captured
                    // 135 gives 135 and a captured 0 gives 120. With no card at all and a captured
                    // 0, the rate is 0.
                    if (request.CinvRate != 0) clientRate = request.CinvRate;

                    // Client KMs rate from card
                    kmsPrice = priceCard != null ? ParseDecimal(((dynamic?)priceCard)?.KMSPRICE) : 0m;

                    // Client Toll fees rate from card
                    tollPrice = priceCard != null ? ParseDecimal(((dynamic?)priceCard)?.TOLLPRICE) : 0m;
                }
                else
                {
                    // Non-contract flags accept only "Y" after trimming and uppercasing, so any
                    // other value, including null, becomes "N".
                    clientRate = request.CinvRate;
                    invloading = request.InvLoading?.Trim().ToUpperInvariant() == "Y" ? "Y" : "N";
                    invoffloading = request.InvOffLoading?.Trim().ToUpperInvariant() == "Y" ? "Y" : "N";
                    straterate = request.InvRate?.Trim().ToUpperInvariant() == "Y" ? "Y" : "N";
                    
                    var nonContractVatCmd = "SELECT COALESCE(INVVAT, 'N') as INVVAT FROM clients WHERE DEB_CODE = @DebCode LIMIT 1";
                    // Only the first matching client row's INVVAT is read, with NULL mapped to
                    // "N". No row at all returns null.
                    var nonContractVatObj = await connection.QueryFirstOrDefaultAsync<string>(nonContractVatCmd, new { DebCode = request.DebCode.Trim() });
                    // A non-blank InvVat on the request overrides the client's setting and is used
                    // without trimming.
                    invVatContract = !string.IsNullOrWhiteSpace(request.InvVat) ? request.InvVat : (nonContractVatObj ?? "N");
                }

                // Calculate average/dynamic tons parameters first
                decimal loadMass = (request.LoadGross ?? 0m) - (request.LoadTare ?? 0m);
                // A mass can come out zero or negative when weights are missing or tare exceeds
                // gross. Only positive masses are used in the tonnage choice below.
                decimal offMass = (request.OffGross ?? 0m) - (request.OffTare ?? 0m);

                // Tonnage is chosen by precedence: a fixed rate first, then billing on loading
                // mass, then billing on offloading mass, otherwise the captured or average tons.
                decimal tons;
                if (straterate.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    // A fixed-rate contract with 3 slots bills 3 units, so the subtotal is 3 ×
                    // rate. Non-contract fixed-rate loads, and contracts with no slots, bill 1
                    // unit.
                    tons = (!isNonContract && contractSlots > 0) ? (1m * contractSlots) : 1m;
                }
                else if (invloading.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    // A loading gross of 40 and tare of 15 gives 25 tons. Without positive weights
                    // it falls back to the captured tons, then to the contract's AVGTONS.
                    tons = loadMass > 0 ? loadMass : (request.CinvTons > 0 ? request.CinvTons : avgTons);
                }
                else if (invoffloading.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    tons = offMass > 0 ? offMass : (request.CinvTons > 0 ? request.CinvTons : avgTons);
                }
                else
                {
                    // When no billing flag is set, non-contract loads fall to the captured tons or
                    // 0, because avgTons stays 0 for them.
                    tons = request.CinvTons > 0 ? request.CinvTons : avgTons;
                }

                // Calculate totals for Client
                decimal clientSubt = Math.Round(tons * clientRate, 2);

                // Calculate KMS Client Revenue
                int effectiveKms = 0;
                // Kilometre billing applies only to contract loads. Non-contract loads, and
                // contracts with no fixed rate and a zero kilometre price, keep kms and kmsTotal
                // at 0.
                decimal kmsTotal = 0m;
                int currentKms = request.KiloReading ?? 0;
                int offloadKms = request.KiloOffload ?? 0;

                // A fixed-rate contract always bills the contract distance, whatever the odometer
                // says. A distance of 312.6 is rounded to 313 before it is multiplied by kmsPrice.
                if (!isNonContract && straterate.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    // Fixed Rate (Straterate = Y) logic directly uses distance and price card kmsPrice
                    effectiveKms = (int)Math.Round(contractDistance);
                    kmsTotal = Math.Round(effectiveKms * kmsPrice, 2);
                }
                else if (!isNonContract && kmsPrice > 0)
                {
                    // Use the odometer distance when both readings are valid, otherwise the contract distance
                    if (currentKms > 0 && offloadKms > 0 && offloadKms > currentKms)
                    {
                        // Readings of 1000 and 1250 give 250 km. At a kilometre price of 2.50 that
                        // is 625.00.
                        effectiveKms = offloadKms - currentKms;
                        kmsTotal = Math.Round(effectiveKms * kmsPrice, 2);
                    }
                    else
                    {
                        // If either reading is missing or they do not increase, the contract
                        // distance is used. The stored kms is rounded, but the total uses the
                        // unrounded distance, so 312.6 × 2 gives 625.20 with 313 km stored.
                        effectiveKms = (int)Math.Round(contractDistance);
                        kmsTotal = Math.Round(contractDistance * kmsPrice, 2);
                    }
                }

                // The toll is a flat per-load amount taken straight from the card. A negative card
                // value is stored as 0.
                decimal tollFees = tollPrice > 0 ? tollPrice : 0m;

                // For example, a 2500 subtotal plus 625 in kilometres plus a 150 toll gives 3275
                // before VAT.
                decimal clientTotalExcl = clientSubt + kmsTotal + tollFees;

                var vatCmd = "SELECT TRIM(COALESCE(COMPANYVAT, '')) FROM companyinfo LIMIT 1;";
                // Only the first companyinfo row is read, and a missing row or NULL number becomes
                // an empty string.
                string companyVat = await connection.QueryFirstOrDefaultAsync<string>(vatCmd) ?? "";
                if (string.IsNullOrWhiteSpace(companyVat))
                {
                    invVatContract = "Y"; // Disable VAT automatically if company is non-vat registered
                }
                // VAT is charged at 15 only when the company has a VAT number and the load's
                // INVVAT flag is not "Y", compared without regard to case.
                decimal clientVatPerc = (!string.IsNullOrWhiteSpace(companyVat) && !invVatContract.Equals("Y", StringComparison.OrdinalIgnoreCase)) ? 15m : 0m;
                // The flag is normalised to match the outcome, so "Y" always means no VAT was
                // charged. A client value of "y" gives a rate of 0 and a stored "Y".
                invVatContract = clientVatPerc > 0m ? "N" : "Y";

                // Continuing the example, 3275 × 0.15 = 491.25, for a client total of 3766.25.
                decimal clientVat = Math.Round(clientTotalExcl * (clientVatPerc / 100m), 2);
                decimal clientTotal = clientTotalExcl + clientVat;

                // Lookup subcontractor information and subcontractor rates
                bool isSubcontractor = false;
                // These are the values stored when the truck has no subcontractor. SUBCODE then
                // holds "999999" and all subcontractor amounts stay 0.
                string subCode = "999999";
                decimal sinvTons = 0m;
                // The captured subcontractor rate stands unless a contract price card in the date
                // range replaces it below.
                decimal sinvRate = request.SinvRate ?? 0m;
                decimal sinvSubt = 0m;
                decimal sinvVatPerc = 0m;
                decimal sinvVat = 0m;
                decimal sinvTotal = 0m;
                
                int? vehGroupVal = null;
                // Only a positive vehicle group on the request counts. Otherwise the truck's group
                // or the fallback group below is used.
                if (request.VehGroup.HasValue && request.VehGroup.Value > 0)
                    vehGroupVal = request.VehGroup.Value;
                
                int? categoryVal = null;
                int? siteVal = null;

                // IsNullOrEmpty is used here, so a whitespace-only registration still triggers
                // this lookup.
                if (!string.IsNullOrEmpty(request.RegNo) || !string.IsNullOrEmpty(request.FleetNo))
                {
                    // The single parameter is matched against both registration and fleet number
                    // columns. It holds RegNo when RegNo is non-empty, otherwise FleetNo.
                    var truckSql = @"SELECT CRNUMBER, VEHGROUP, CATEGORY, SITECODE FROM truckinfo WHERE REGISTRATIONO = @RegNo OR FLEETNO = @RegNo LIMIT 1";
                    var truck = await connection.QueryFirstOrDefaultAsync<object>(truckSql, new { RegNo = !string.IsNullOrEmpty(request.RegNo) ? request.RegNo : request.FleetNo });
                    
                    if (truck != null)
                    {
                        // The truck's VEHGROUP fills in only when the request did not supply a
                        // positive group.
                        if (!vehGroupVal.HasValue || vehGroupVal.Value <= 0)
                            vehGroupVal = ParseNullableInt(((dynamic?)truck)?.VEHGROUP);
                        
                        // Category and site from the truck are defaults. Positive LoadTypes and
                        // Sites values on the request win further down.
                        categoryVal = ParseNullableInt(((dynamic?)truck)?.CATEGORY);
                        siteVal = ParseNullableInt(((dynamic?)truck)?.SITECODE);
                    }

                    // Fallback: If no vehicle group was assigned, or record is missing, default to the lowest available Vehicle Group
                    if (!vehGroupVal.HasValue || vehGroupVal.Value <= 0)
                    {
                        try
                        {
                            // The fallback is the lowest code among groups not suspended. Errors
                            // are swallowed, so the group can remain null and be stored as NULL.
                            var fallbackGroup = await connection.QueryFirstOrDefaultAsync<int?>("SELECT CODE FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY CODE ASC LIMIT 1;");
                            if (fallbackGroup.HasValue && fallbackGroup.Value > 0)
                                vehGroupVal = fallbackGroup.Value;
                        }
                        catch
                        {
                            // Lookup failures are ignored
                        }
                    }

                    // The pattern match needs CRNUMBER to be a string and applies the same
                    // "999999" exclusion used for the sub-vehicle check.
                    if (truck != null && ((dynamic?)truck)?.CRNUMBER is string crNumber && crNumber != "999999" && !string.IsNullOrEmpty(crNumber))
                    {
                        isSubcontractor = true;
                        subCode = crNumber;
                        // The subcontractor is paid on the same tonnage just chosen for the
                        // client, including the slot count on fixed-rate contracts.
                        sinvTons = tons; // subcontractor receives load quantity

                        var subSql = "SELECT LOADPRICETYPE, CRE_VAT_NO FROM subgeneralinfo WHERE CRNUMBER = @CrNumber LIMIT 1";
                        var subInfo = await connection.QueryFirstOrDefaultAsync<object>(subSql, new { CrNumber = crNumber });

                        var priceType = 0;
                        var creVatNo = "";
                        // With no subgeneralinfo row, the price type stays 0, meaning the cost
                        // price, and the blank VAT number means no subcontractor VAT.
                        if (subInfo != null)
                        {
                            priceType = Convert.ToInt32(((dynamic?)subInfo)?.LOADPRICETYPE);
                            creVatNo = ((dynamic?)subInfo)?.CRE_VAT_NO as string ?? "";
                        }

                        // Fetch subcontractor rate from down-linked contract pricing
                        if (!isNonContract && contract != null)
                        {
                            // Unlike the client lookup, this query has no AUTONO tie-break and no
                            // undated fallback. Non-contract loads never run it and keep the
                            // captured rate.
                            var subPriceSql = @"
                                SELECT COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, CONFIREMED
                                FROM contract_price_list
                                WHERE CONTRACTNO = @ContractNo
                                  AND CONFIREMED = 'Y'
                                  AND STARTDATE <= @LoadedDate AND ENDDATE >= @LoadedDate
                                ORDER BY STARTDATE DESC
                                LIMIT 1";
                            var subPriceCard = await connection.QueryFirstOrDefaultAsync<object>(
                                subPriceSql, 
                                new { ContractNo = request.ContractNo, LoadedDate = request.LoadedDate.Date });

                            if (subPriceCard != null)
                            {
                                // The price type picks a column: 1 for SUBPRICE, 2 for DEDPRICE, 3
                                // for SPEPRICE. Each falls back to COSTPRICE when it is not
                                // positive, and any other value uses COSTPRICE. For example, type
                                // 2 with DEDPRICE 0 and COSTPRICE 110 gives 110.
                                switch (priceType)
                                {
                                    case 0: sinvRate = ParseDecimal(((dynamic?)subPriceCard)?.COSTPRICE); break;
                                    case 1: sinvRate = ParseDecimal(((dynamic?)subPriceCard)?.SUBPRICE) > 0 ? ParseDecimal(((dynamic?)subPriceCard)?.SUBPRICE) : ParseDecimal(((dynamic?)subPriceCard)?.COSTPRICE); break;
                                    case 2: sinvRate = ParseDecimal(((dynamic?)subPriceCard)?.DEDPRICE) > 0 ? ParseDecimal(((dynamic?)subPriceCard)?.DEDPRICE) : ParseDecimal(((dynamic?)subPriceCard)?.COSTPRICE); break;
                                    case 3: sinvRate = ParseDecimal(((dynamic?)subPriceCard)?.SPEPRICE) > 0 ? ParseDecimal(((dynamic?)subPriceCard)?.SPEPRICE) : ParseDecimal(((dynamic?)subPriceCard)?.COSTPRICE); break;
                                    default: sinvRate = ParseDecimal(((dynamic?)subPriceCard)?.COSTPRICE); break;
                                }
                            }
                        }

                        // For example, 25 tons at a rate of 90 gives a subcontractor subtotal of
                        // 2250.
                        sinvSubt = sinvTons * sinvRate;

                        // Subcontractor VAT applies when the subcontractor is VAT registered and the contract is not marked SINVVAT = 'Y'
                        string isSinvVatContract = (!isNonContract && contract != null) ? (((dynamic?)contract)?.SINVVAT as string ?? "N") : "N";
                        // SINVVAT is read only for contract loads. For non-contract loads, VAT
                        // depends only on whether the subcontractor has a VAT number.
                        if (!string.IsNullOrWhiteSpace(creVatNo) && !isSinvVatContract.Equals("Y", StringComparison.OrdinalIgnoreCase))
                        {
                            sinvVatPerc = 15m;
                        }

                        // Continuing the example, 2250 × 0.15 = 337.50, for a subcontractor total
                        // of 2587.50.
                        sinvVat = Math.Round(sinvSubt * (sinvVatPerc / 100m), 2);
                        sinvTotal = sinvSubt + sinvVat;
                    }
                }

                // Every new load is marked allocated. The other stage flags start at "N" and are
                // raised below according to status.
                string allocated = "Y";
                string loaded = "N";
                string offloaded = "N";
                string received = "N";
                DateTime? offloadedDate = request.OffloadedDate;

                // A null status is treated as planned. Planned and any status not listed leave
                // only ALLOCATED set.
                var captureStatus = request.Status?.ToLower() ?? "planned";
                switch (captureStatus)
                {
                    case "dispatch":
                    case "loaded":
                        loaded = "Y";
                        break;
                    case "delivered":
                    case "offloaded":
                        loaded = "Y";
                        offloaded = "Y";
                        // offloadedDate already holds the request value in every branch, so an
                        // offloaded date sent with a planned or loaded status is still stored.
                        offloadedDate = request.OffloadedDate;
                        break;
                    case "completed":
                    case "ready to invoice":
                    case "readytoinvoice":
                    case "invoiced":
                        loaded = "Y";
                        offloaded = "Y";
                        // RECEIVED is set only for the advanced statuses, which are the ones that
                        // passed the completion checks above.
                        received = "Y";
                        offloadedDate = request.OffloadedDate;
                        break;
                }

                // Truncate string values to the database column lengths
                string controllerVal = string.IsNullOrWhiteSpace(request.Controller) ? "PLANNER" : request.Controller.Trim();
                // The controller defaults to "PLANNER" and is cut to 10 characters.
                if (controllerVal.Length > 10) controllerVal = controllerVal.Substring(0, 10);

                // Each text field is trimmed and cut to its column length: 20 for most fields, 10
                // for the fleet number and 50 for the docket. Nulls stay null.
                string? regNoVal = request.RegNo?.Trim();
                if (regNoVal != null && regNoVal.Length > 20) regNoVal = regNoVal.Substring(0, 20);

                string? fleetNoVal = request.FleetNo?.Trim();
                if (fleetNoVal != null && fleetNoVal.Length > 10) fleetNoVal = fleetNoVal.Substring(0, 10);

                string? driverVal = request.Driver?.Trim();
                if (driverVal != null && driverVal.Length > 20) driverVal = driverVal.Substring(0, 20);

                string? driver2Val = request.Driver2?.Trim();
                if (driver2Val != null && driver2Val.Length > 20) driver2Val = driver2Val.Substring(0, 20);

                string? trailerAVal = request.TrailerA?.Trim();
                if (trailerAVal != null && trailerAVal.Length > 20) trailerAVal = trailerAVal.Substring(0, 20);

                string? trailerBVal = request.TrailerB?.Trim();
                if (trailerBVal != null && trailerBVal.Length > 20) trailerBVal = trailerBVal.Substring(0, 20);

                string? debCodeVal = request.DebCode?.Trim();
                if (debCodeVal != null && debCodeVal.Length > 20) debCodeVal = debCodeVal.Substring(0, 20);

                string? docketNoVal = request.DocketNo?.Trim();
                if (docketNoVal != null && docketNoVal.Length > 50) docketNoVal = docketNoVal.Substring(0, 50);

                string? loadWaybillVal = request.LoadWaybill?.Trim();
                if (loadWaybillVal != null && loadWaybillVal.Length > 20) loadWaybillVal = loadWaybillVal.Substring(0, 20);

                string? offloadWaybillVal = request.OffloadWaybill?.Trim();
                if (offloadWaybillVal != null && offloadWaybillVal.Length > 20) offloadWaybillVal = offloadWaybillVal.Substring(0, 20);

                string? corderNoVal = request.CorderNo?.Trim();
                if (corderNoVal != null && corderNoVal.Length > 20) corderNoVal = corderNoVal.Substring(0, 20);

                // SUBCODE is cut to 25 characters. subCode is never null here, so only the length
                // test matters.
                if (subCode != null && subCode.Length > 25) subCode = subCode.Substring(0, 25);

                // A positive request value wins. Otherwise the truck's category or site is used,
                // and 0 when the truck supplied none.
                int finalCategory = request.LoadTypes != null && request.LoadTypes.Value > 0 ? request.LoadTypes.Value : (categoryVal ?? 0);
                int finalSite = request.Sites != null && request.Sites.Value > 0 ? request.Sites.Value : (siteVal ?? 0);

                // Automatically provision/sync new sub-vehicles and sub-trailers on the fly
                await VehicleProvisioningHelper.EnsureSubcontractorVehicleExistsAsync(connection, regNoVal, fleetNoVal, subCode, null, vehGroupVal);

                // The vehicle helper runs before the insert with the truncated registration, fleet
                // number, subcontractor code and group. Each trailer helper runs only for a
                // non-blank trailer, with position 1 for TrailerA and 2 for TrailerB.
                if (!string.IsNullOrWhiteSpace(trailerAVal))
                    await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(connection, trailerAVal, null, subCode, null, vehGroupVal, 1);
                
                if (!string.IsNullOrWhiteSpace(trailerBVal))
                    await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(connection, trailerBVal, null, subCode, null, vehGroupVal, 2);

                // COMPLETED, CANCEL and BATCHIMPORT are always inserted as 'N'. LAST_INSERT_ID
                // runs in the same command on the same connection, so it returns the key just
                // generated for this row.
                var insertSql = @"
                    INSERT INTO loadcons (
                        CONTRACTNO, ALLOCATED, LOADED, OFFLOADED, RECEIVED, 
                        LOADEDDATE, OFFLOADEDDATE, REGNO, DRIVER, driver2, TRAILERA, TRAILERB, 
                        CONTROLLER, fleetno, CINVTONS, CINVRATE, CINVSUBT, 
                        CINVVATPERC, CINVVAT, CINVTOTAL, Kmrate, kms, kmstotal, tollfees,
                        DEBCODE, COMPLETED, CANCEL, BATCHIMPORT, INVVAT,
                        DOCKETNO, LOADWAYBILL, OFFLOADWAYBILL, CORDERNO,
                        LOADTARE, LOADGROSS, LOADMASS, OFFTARE, OFFGROSS, OFFMASS,
                        LOADINGST, LOADINGET, LOADINGARRTIME, LOADINGDEPTIME, OFFLOADINGST, OFFLOADINGET, OFFLOADINGARRTIME, OFFLOADINGDEPTIME,
                        SUBCODE, SINVTONS, SINVRATE, SINVSUBT, SINVVATPERC, SINVVAT, SINVTOTAL,
                        VEHGROUP, LOADTYPES, SITES, KILOREADING, KILOOFFLOAD,
                        BOOKINGDATE, BOOKINGTIME,
                        COMMODITIESNO, LOADCITYNO, LOADINGNO, LOADINGNO2, LOADINGNO3, OFFLOADCITYNO, OFFLOADINGNO, OFFLOADINGNO2, OFFLOADINGNO3,
                        INVRATE, INVLOADING, INVOFFLOADING, MEMO
                    ) VALUES (
                        @ContractNo, @Allocated, @Loaded, @Offloaded, @Received, 
                        @LoadedDate, @OffloadedDate, @RegNo, @Driver, @Driver2, @TrailerA, @TrailerB, 
                        @Controller, @FleetNo, @CinvTons, @CinvRate, @CinvSubt, 
                        @CinvVatPerc, @CinvVat, @CinvTotal, @Kmrate, @Kms, @KmsTotal, @TollFees,
                        @DebCode, 'N', 'N', 'N', @InvVat,
                        @DocketNo, @LoadWaybill, @OffloadWaybill, @CorderNo,
                        @LoadTare, @LoadGross, @LoadMass, @OffTare, @OffGross, @OffMass,
                        @LoadingSt, @LoadingEt, @LoadingArrTime, @LoadingDepTime, @OffloadingSt, @OffloadingEt, @OffloadingArrTime, @OffloadingDepTime,
                        @SubCode, @SinvTons, @SinvRate, @SinvSubt, @SinvVatPerc, @SinvVat, @SinvTotal,
                        @VehGroup, @Category, @Site, @KiloReading, @KiloOffload,
                        @BookingDate, @BookingTime,
                        @CommoditiesNo, @LoadCityNo, @LoadingNo, @LoadingNo2, @LoadingNo3, @OffloadCityNo, @OffloadingNo, @OffloadingNo2, @OffloadingNo3,
                        @InvRate, @InvLoading, @InvOffloading, @Memo
                    );
                    SELECT LAST_INSERT_ID();";

                // Dapper binds parameters by property name, so the order here does not matter.
                // Location and commodity numbers take a positive request value, then the
                // contract's value, then 0. The second and third loading and offloading points
                // become NULL unless positive. The booking date and time default to the loaded
                // date and its HH:mm:ss time.
                int newLoadConNo = await connection.ExecuteScalarAsync<int>(insertSql, new
                {
                    VehGroup = vehGroupVal,
                    Category = finalCategory,
                    Site = finalSite,
                    KiloReading = request.KiloReading,
                    KiloOffload = request.KiloOffload,
                    request.ContractNo,
                    Allocated = allocated,
                    Loaded = loaded,
                    Offloaded = offloaded,
                    Received = received,
                    request.LoadedDate,
                    OffloadedDate = offloadedDate,
                    RegNo = regNoVal,
                    Driver = driverVal,
                    Driver2 = driver2Val,
                    TrailerA = trailerAVal,
                    TrailerB = trailerBVal,
                    Controller = controllerVal,
                    FleetNo = fleetNoVal,
                    CinvTons = tons,
                    CinvRate = clientRate,
                    CinvSubt = clientSubt,
                    CinvVatPerc = clientVatPerc,
                    Kmrate = kmsPrice,
                    Kms = effectiveKms,
                    KmsTotal = kmsTotal,
                    TollFees = tollFees,
                    CinvVat = clientVat,
                    CinvTotal = clientTotal,
                    DebCode = debCodeVal,
                    InvVat = invVatContract,
                    DocketNo = docketNoVal,
                    LoadWaybill = loadWaybillVal,
                    OffloadWaybill = offloadWaybillVal,
                    CorderNo = corderNoVal,
                    LoadTare = request.LoadTare ?? 0m,
                    LoadGross = request.LoadGross ?? 0m,
                    LoadMass = loadMass,
                    OffTare = request.OffTare ?? 0m,
                    OffGross = request.OffGross ?? 0m,
                    OffMass = offMass,
                    LoadingSt = request.LoadingSt,
                    LoadingEt = request.LoadingEt,
                    LoadingArrTime = request.LoadingArrTime,
                    LoadingDepTime = request.LoadingDepTime,
                    OffloadingSt = request.OffloadingSt,
                    OffloadingEt = request.OffloadingEt,
                    OffloadingArrTime = request.OffloadingArrTime,
                    OffloadingDepTime = request.OffloadingDepTime,
                    SubCode = subCode,
                    SinvTons = sinvTons,
                    SinvRate = sinvRate,
                    SinvSubt = sinvSubt,
                    SinvVatPerc = sinvVatPerc,
                    SinvVat = sinvVat,
                    SinvTotal = sinvTotal,
                    BookingDate = request.BookingDate ?? request.LoadedDate.Date,
                    BookingTime = string.IsNullOrWhiteSpace(request.BookingTime) ? request.LoadedDate.ToString("HH:mm:ss") : request.BookingTime,
                    CommoditiesNo = request.CommoditiesNo != null && request.CommoditiesNo.Value > 0 ? request.CommoditiesNo.Value : ((!isNonContract && contract != null) ? Convert.ToInt32(((dynamic?)contract)?.COMMODITIESNO ?? 0) : 0),
                    LoadCityNo = request.LoadCityNo != null && request.LoadCityNo.Value > 0 ? request.LoadCityNo.Value : ((!isNonContract && contract != null) ? Convert.ToInt32(((dynamic?)contract)?.LOADCITYNO ?? 0) : 0),
                    LoadingNo = request.LoadingNo != null && request.LoadingNo.Value > 0 ? request.LoadingNo.Value : ((!isNonContract && contract != null) ? Convert.ToInt32(((dynamic?)contract)?.LOADINGNO ?? 0) : 0),
                    LoadingNo2 = request.LoadingNo2 != null && request.LoadingNo2.Value > 0 ? request.LoadingNo2 : null,
                    LoadingNo3 = request.LoadingNo3 != null && request.LoadingNo3.Value > 0 ? request.LoadingNo3 : null,
                    OffloadCityNo = request.OffloadCityNo != null && request.OffloadCityNo.Value > 0 ? request.OffloadCityNo.Value : ((!isNonContract && contract != null) ? Convert.ToInt32(((dynamic?)contract)?.OFFLOADCITYNO ?? 0) : 0),
                    OffloadingNo = request.OffloadingNo != null && request.OffloadingNo.Value > 0 ? request.OffloadingNo.Value : ((!isNonContract && contract != null) ? Convert.ToInt32(((dynamic?)contract)?.OFFLOADINGNO ?? 0) : 0),
                    OffloadingNo2 = request.OffloadingNo2 != null && request.OffloadingNo2.Value > 0 ? request.OffloadingNo2 : null,
                    OffloadingNo3 = request.OffloadingNo3 != null && request.OffloadingNo3.Value > 0 ? request.OffloadingNo3 : null,
                    InvRate = straterate,
                    InvLoading = invloading,
                    InvOffloading = invoffloading,
                    Memo = request.Memo?.Trim() ?? ""
                });

                // Save the slot dates for the load; without supplied dates, one slot per day from loaded to offloaded date
                List<DateTime> slotRows = request.SlotDates != null && request.SlotDates.Count > 0 ? request.SlotDates : new List<DateTime>();
                // Supplied slot dates are used as given. Otherwise one midnight date is generated
                // per day. A load loaded on day 1 and offloaded on day 3 gets days 1, 2 and 3. A
                // missing or earlier offloaded date gives just the loaded day. With no loaded
                // date, the list stays empty.
                if (slotRows.Count == 0 && request.LoadedDate > DateTime.MinValue)
                {
                    DateTime cur = request.LoadedDate.Date;
                    DateTime lastDate = offloadedDate.HasValue && offloadedDate.Value > DateTime.MinValue ? offloadedDate.Value.Date : cur;
                    if (lastDate < cur) lastDate = cur;
                    while (cur <= lastDate)
                    {
                        slotRows.Add(cur);
                        cur = cur.AddDays(1);
                    }
                }
                // This runs after the insert because it needs the new consignment number.
                await InsertLoadSlotsAsync(connection, newLoadConNo, slotRows);

                // Log load capture activity to history audit trail
                await _auditService.LogAsync("LoadConsignment", newLoadConNo.ToString(), "CREATE", HttpContext, null, request,
                    $"Captured new load consignment #{newLoadConNo} for contract #{request.ContractNo} (Vehicle: {request.FleetNo} / {request.RegNo})");

                // Intercompany: automatically dispatch the newly captured load to the client's system
                Talnomex.Dashboard.Backend.Services.IntercompanyLoadDispatchResult? intercompanyResult = null;
                // Only contract loads are dispatched, since non-contract loads carry -1, and only
                // when no client order number was captured.
                if (request.ContractNo > 0 && string.IsNullOrWhiteSpace(request.CorderNo))
                {
                    try
                    {
                        // The load is already inserted by this point, so a failed or unsuccessful
                        // dispatch does not change the success response.
                        intercompanyResult = await _intercompanyLoadService.CreateClientLoadAsync(newLoadConNo, request.ContractNo, request);
                        if (intercompanyResult != null && intercompanyResult.Success)
                        {
                            _logger.LogInformation("Load #{LocalLoadNo} automatically dispatched to client system: {Message}", newLoadConNo, intercompanyResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception here is only logged as a warning with the local load
                        // number.
                        _logger.LogWarning(ex, "Failed to automatically dispatch load #{LocalLoadNo} to client system", newLoadConNo);
                    }
                }

                // The client-side fields are null when no dispatch was attempted or when the
                // dispatch threw.
                return Ok(new { success = true, newLoadConNo, ClientLoadConNo = intercompanyResult?.ClientLoadConNo, ClientSystem = intercompanyResult?.ClientSystem, IntercompanyMessage = intercompanyResult?.Message });
            }
            catch (Exception ex)
            {
                // An exception raised after the insert, such as while saving slots or auditing,
                // also lands here even though the consignment row has already been written.
                return StatusCode(500, new
                {
                    Message = "Failed to capture load consignment: " + ex.Message
                });
            }
        }
    }
}
