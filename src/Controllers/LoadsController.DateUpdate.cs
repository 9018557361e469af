/*
 * Moves a load consignment to a new date and re-prices it from the contract that applies on that
 * date. The handler reads the load row and rejects invoiced loads and failed contract allocation
 * checks. It then reads the contract settings and a confirmed price-list row, recalculates the
 * client invoice (tons, kilometres, tolls, VAT) and the subcontractor invoice, and writes them in
 * one UPDATE to loadcons. It can also replace the registration and fleet number, looking up
 * whichever one is missing in truckinfo. The linked loadconslots rows then move by the same
 * whole-day offset, and the change goes to the audit service with the row as it was before.
 */
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using System.ComponentModel.DataAnnotations;
using Talnomex.Dashboard.Backend.Services;
using FluentFTP;
using QRCoder;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// PATCH endpoint keyed by LOADCONNO. It returns 400 for a bad body, an invoiced load or a
        /// failed allocation check, and 404 when the row is absent. It returns 200 only after the
        /// row, its slots and the audit entry have been written.
        /// </summary>
        [HttpPatch("{id}/date")]
        public async Task<IActionResult> UpdateLoadDate(int id, [FromBody] DateUpdateRequest request)
        {
            // A missing body and a NewDate left at DateTime's default value (year 1, midnight) are
            // both treated as no date supplied.
            if (request == null || request.NewDate == default)
            {
                return BadRequest("Invalid date update request");
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch the current load record to check prerequisites manually
            var loadSql = @"SELECT CINVOICED, LOADEDDATE, OFFLOADEDDATE, CONTRACTNO, CINVTONS, LOADTARE, LOADGROSS, OFFTARE, OFFGROSS, REGNO, FLEETNO, KILOREADING, KILOOFFLOAD, VEHGROUP, tollfees FROM loadcons WHERE LOADCONNO = @Id";
            // The row is dynamic so its columns can be read by name below; every value is
            // converted or as-cast before use, so a null column falls back to a default.
            var loadData = await connection.QueryFirstOrDefaultAsync<dynamic>(loadSql, new { Id = id });
            if (loadData == null)
            {
                return NotFound(new { message = "Logistics load transaction not found" });
            }

            // Invoice Check
            string isInvoiced = loadData.CINVOICED as string ?? "N";
            // The comparison ignores case, so "y" also blocks the move; a null CINVOICED counts as
            // "N".
            if (isInvoiced.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "Cannot move a load that is in the Invoiced state." });
            }

            // Combine date and time for accurate validation check
            DateTime loadedDate = loadData.LOADEDDATE is DateTime d ? d : request.NewDate.Date;
            // Only the day comes from the request; the time of day is kept from the stored
            // LOADEDDATE, or is midnight when that column was null.
            DateTime newLoadedDateTime = request.NewDate.Date.Add(loadedDate.TimeOfDay);

            // Both sides are cut to whole dates, so the shift is a whole number of days: moving a
            // load from a Monday to the next Thursday gives +3 days. The same shift is applied to
            // OFFLOADEDDATE and to every slot row, so their spacing from the loaded date does not
            // change.
            TimeSpan dateShift = request.NewDate.Date - loadedDate.Date;
            // A null OFFLOADEDDATE is not left empty; it becomes the new loaded date and time.
            DateTime newOffloadedDateTime = loadData.OFFLOADEDDATE is DateTime od ? od.Add(dateShift) : newLoadedDateTime;

            // A contract number of 0 or less means no contract, so the allocation check, contract
            // settings and price lookups are skipped and every rate stays 0.
            int contractNo = ParseInt(loadData.CONTRACTNO);

            // Contract Allocation Validation Check (purchase slots)
            if (contractNo > 0)
            {
                // The check runs against the vehicle the load will carry after this update; a
                // blank or whitespace RegNo keeps the stored one.
                string allocationRegNo = string.IsNullOrWhiteSpace(request.RegNo) ? (loadData.REGNO as string ?? "") : request.RegNo;
                decimal currentTons = Convert.ToDecimal(loadData.CINVTONS ?? 0);
                // Validated for the new date, not the old one, with this load's id and its
                // currently stored tons passed in.
                var validation = await ContractTonnageAllocationsController.ValidateAllocationInternalAsync(connection, contractNo, newLoadedDateTime.Date, allocationRegNo, currentTons, id);
                if (!validation.Allowed)
                {
                    return BadRequest(new { message = validation.Reason });
                }
            }

            // 2. Fetch Contract constraints and pricing configuration
            dynamic? contractConfig = null;
            if (contractNo > 0)
            {
                // COALESCE makes SLOTS and DISTANCE read as 0 when they are null.
                contractConfig = await connection.QueryFirstOrDefaultAsync<dynamic>(@"SELECT INVLOADING, INVOFFLOADING, STRATERATE, AVGTONS, DEBCODE, INVVAT, SINVVAT, COALESCE(slots, 0) as SLOTS, COALESCE(DISTANCE, 0.0) as DISTANCE FROM contracts WHERE CONTRACTNO = @ContractNo", new { ContractNo = contractNo });
            }

            dynamic? priceListRaw = null;
            if (contractNo > 0)
            {
                // Picks the confirmed price row whose date range covers the new loaded date; the
                // latest STARTDATE wins, and AUTONO breaks ties.
                priceListRaw = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, COALESCE(KMSPRICE, 0) AS KMSPRICE, COALESCE(TOLLPRICE, 0) AS TOLLPRICE, CONFIREMED
                    FROM contract_price_list
                    WHERE CONTRACTNO = @ContractNo
                      AND CONFIREMED = 'Y'
                      AND STARTDATE <= @LoadedDate AND ENDDATE >= @LoadedDate
                    ORDER BY STARTDATE DESC, AUTONO DESC
                    LIMIT 1", new { ContractNo = contractNo, LoadedDate = newLoadedDateTime.Date });
            }

            if (priceListRaw == null && contractNo > 0)
            {
                // Fallback when no range covers the date: the newest confirmed row with a positive
                // cost or km price, whatever its dates.
                priceListRaw = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, COALESCE(KMSPRICE, 0) AS KMSPRICE, COALESCE(TOLLPRICE, 0) AS TOLLPRICE, CONFIREMED
                    FROM contract_price_list
                    WHERE CONTRACTNO = @ContractNo
                      AND CONFIREMED = 'Y'
                      AND (COALESCE(COSTPRICE, 0) > 0 OR COALESCE(KMSPRICE, 0) > 0)
                    ORDER BY STARTDATE DESC, AUTONO DESC
                    LIMIT 1", new { ContractNo = contractNo });
            }

            // Without any price row all three rates are 0, so the client subtotal and km total
            // become 0.
            decimal cinvRate = priceListRaw != null ? ParseDecimal(priceListRaw.COSTPRICE) : 0m;
            decimal kmRate = priceListRaw != null ? ParseDecimal(priceListRaw.KMSPRICE) : 0m;
            decimal tollRate = priceListRaw != null ? ParseDecimal(priceListRaw.TOLLPRICE) : 0m;
            int slots = contractConfig != null ? ParseInt(contractConfig.SLOTS) : 0;
            decimal distance = contractConfig != null ? ParseDecimal(contractConfig.DISTANCE) : 0m;

            // 3. Recalculate tonnage quantities
            decimal existingTons = ParseDecimal(loadData.CINVTONS);
            decimal loadTare = ParseDecimal(loadData.LOADTARE);
            decimal loadGross = ParseDecimal(loadData.LOADGROSS);
            decimal offTare = ParseDecimal(loadData.OFFTARE);
            decimal offGross = ParseDecimal(loadData.OFFGROSS);

            // Net weight is gross minus tare at each weighbridge: gross 40 and tare 12 give 28
            // tons.
            decimal loadingTons = loadGross - loadTare;
            decimal offloadingTons = offGross - offTare;
            decimal cinvTons = 0m;

            // Each flag defaults to "N" when there is no contract row or the column is null.
            string strateRate = contractConfig != null ? (contractConfig.STRATERATE as string ?? "N") : "N";
            string invLoading = contractConfig != null ? (contractConfig.INVLOADING as string ?? "N") : "N";
            string invOffloading = contractConfig != null ? (contractConfig.INVOFFLOADING as string ?? "N") : "N";
            decimal avgTons = contractConfig != null ? ParseDecimal(contractConfig.AVGTONS) : 0m;

            // The first matching flag wins, in this order: flat STRATERATE, loading weight,
            // offloading weight, then the stored or average tons.
            if (strateRate.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                // For a flat rate the quantity is the contract's slot count, or 1 when slots is 0,
                // so the subtotal is the rate times the slots.
                cinvTons = contractNo > 0 && slots > 0 ? slots * 1m : 1m;
            }
            else if (invLoading.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                // Uses the loading net weight when it is positive, otherwise the tons already
                // stored on the load, otherwise the contract AVGTONS.
                cinvTons = loadingTons > 0 ? loadingTons : (existingTons > 0 ? existingTons : avgTons);
            }
            else if (invOffloading.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                cinvTons = offloadingTons > 0 ? offloadingTons : (existingTons > 0 ? existingTons : avgTons);
            }
            else
            {
                // With neither weight flag set, the stored tons are kept, or AVGTONS when none are
                // stored.
                cinvTons = existingTons > 0 ? existingTons : avgTons;
            }

            // Rounded to cents before VAT: 28 tons at rate 100 give 2800.00.
            decimal cinvSubT = Math.Round(cinvTons * cinvRate, 2);

            // Kilos logic
            int kiloReading = ParseInt(loadData.KILOREADING);
            int kiloOffload = ParseInt(loadData.KILOOFFLOAD);
            int kms = 0;
            decimal kmsTotal = 0m;
            // Flat-rate contracts bill the contract DISTANCE, rounded to whole km, and ignore the
            // odometer readings.
            if (contractNo > 0 && strateRate.Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                kms = (int)Math.Round(distance);
                kmsTotal = Math.Round(kms * kmRate, 2);
            }
            else if (contractNo > 0 && kmRate > 0)
            {
                // The odometer difference is used only when both readings are positive and rising:
                // 1000 and 1250 at 2.50 give 250 km and 625.00.
                if (kiloReading > 0 && kiloOffload > 0 && kiloOffload > kiloReading)
                {
                    kms = kiloOffload - kiloReading;
                    kmsTotal = Math.Round(kms * kmRate, 2);
                }
                else
                {
                    // Otherwise, for example when no offload reading exists, the contract distance
                    // is billed.
                    kms = (int)Math.Round(distance);
                    kmsTotal = Math.Round(distance * kmRate, 2);
                }
            }

            decimal existingTollFees = ParseDecimal(loadData.tollfees);
            // A positive toll price from the price list replaces the stored toll fees; it is a
            // flat amount per load and is not multiplied by tons.
            decimal tollFees = tollRate > 0 ? tollRate : existingTollFees;
            decimal cinvTotalBeforeVat = cinvSubT + kmsTotal + tollFees;

            // Fetch company VAT charging flag
            string vatFlowString = await connection.QueryFirstOrDefaultAsync<string>("SELECT TRIM(COALESCE(COMPANYVAT, '')) FROM companyinfo LIMIT 1;");
            // VAT applies only when COMPANYVAT is non-blank; an empty companyinfo table returns
            // null, which is turned into an empty string here so no VAT is charged.
            if (vatFlowString == null) vatFlowString = "";
            // An INVVAT of "Y" turns VAT off for the client invoice; a blank or null value counts
            // as "N".
            string invVat = contractConfig != null
                ? (!string.IsNullOrWhiteSpace(contractConfig.INVVAT as string) ? ((string)contractConfig.INVVAT).Trim() : "N")
                : (!string.IsNullOrWhiteSpace(loadData.INVVAT as string) ? ((string)loadData.INVVAT).Trim() : "N");
            // A pre-VAT total of 1000.00 with VAT active gives 150.00 VAT and a total of 1150.00.
            decimal cinvVatPerc = !string.IsNullOrWhiteSpace(vatFlowString) && !invVat.Equals("Y", StringComparison.OrdinalIgnoreCase) ? 15m : 0m;
            decimal cinvVat = Math.Round(cinvTotalBeforeVat * (cinvVatPerc / 100m), 2);
            decimal cinvTotal = cinvTotalBeforeVat + cinvVat;

            // Subcontractor invoice calculation
            string regNo = string.IsNullOrEmpty(request.RegNo) ? (loadData.REGNO as string ?? "") : request.RegNo;
            // The load keeps 999999 when the truck has no subcontractor number, and all
            // subcontractor amounts then stay 0.
            string subCode = "999999";
            decimal sinvTons = 0m;
            decimal sinvRate = 0m;
            decimal sinvSubT = 0m;
            decimal sinvVat = 0m;
            decimal sinvTotal = 0m;

            if (!string.IsNullOrEmpty(regNo))
            {
                // The same value is matched against both registration and fleet number, and the
                // first truck found is used.
                var crRow = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT CRNUMBER FROM truckinfo WHERE REGISTRATIONO = @RegNo OR FLEETNO = @RegNo LIMIT 1", new { RegNo = regNo });
                if (crRow != null)
                {
                    string crNumber = crRow.CRNUMBER as string ?? "999999";
                    // Only a real CR number produces a subcontractor invoice; its tons are the
                    // same as the client tons.
                    if (crNumber != "999999" && !string.IsNullOrEmpty(crNumber))
                    {
                        subCode = crNumber;
                        sinvTons = cinvTons;

                        var subInfo = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT LOADPRICETYPE, CRE_VAT_NO FROM subgeneralinfo WHERE CRNUMBER = @CrNumber LIMIT 1", new { CrNumber = crNumber });
                        // LOADPRICETYPE chooses which price column pays the subcontractor; a
                        // missing subgeneralinfo row gives type 0 and no VAT number.
                        int priceType = subInfo != null ? ParseInt(subInfo.LOADPRICETYPE) : 0;
                        string creVatNo = subInfo != null ? (subInfo.CRE_VAT_NO as string ?? "") : "";

                        if (priceListRaw != null)
                        {
                            // Types 1 to 3 use SUBPRICE, DEDPRICE or SPEPRICE, each falling back
                            // to COSTPRICE when not positive; 0 and unknown types use COSTPRICE.
                            // Without a price row the rate stays 0.
                            switch (priceType)
                            {
                                case 0:
                                    sinvRate = ParseDecimal(priceListRaw.COSTPRICE);
                                    break;
                                case 1:
                                    sinvRate = ParseDecimal(priceListRaw.SUBPRICE) > 0 ? ParseDecimal(priceListRaw.SUBPRICE) : ParseDecimal(priceListRaw.COSTPRICE);
                                    break;
                                case 2:
                                    sinvRate = ParseDecimal(priceListRaw.DEDPRICE) > 0 ? ParseDecimal(priceListRaw.DEDPRICE) : ParseDecimal(priceListRaw.COSTPRICE);
                                    break;
                                case 3:
                                    sinvRate = ParseDecimal(priceListRaw.SPEPRICE) > 0 ? ParseDecimal(priceListRaw.SPEPRICE) : ParseDecimal(priceListRaw.COSTPRICE);
                                    break;
                                default:
                                    sinvRate = ParseDecimal(priceListRaw.COSTPRICE);
                                    break;
                            }
                        }

                        // The subcontractor subtotal is tons times rate only; it has no km or toll
                        // component.
                        sinvSubT = sinvTons * sinvRate;

                        string sinvVatFlag = contractConfig != null ? (contractConfig.SINVVAT as string ?? "N") : "N";
                        decimal sinvVatPerc = 0m;
                        // The subcontractor is charged 15 percent VAT only when the creditor has a
                        // VAT number and the contract's SINVVAT is not "Y".
                        if (!string.IsNullOrWhiteSpace(creVatNo) && !sinvVatFlag.Equals("Y", StringComparison.OrdinalIgnoreCase))
                        {
                            sinvVatPerc = 15m;
                        }
                        sinvVat = Math.Round(sinvSubT * (sinvVatPerc / 100m), 2);
                        sinvTotal = sinvSubT + sinvVat;
                    }
                }
            }

            // 4. Perform database update
            string sql = @"
                UPDATE loadcons 
                SET LOADEDDATE = @NewLoadedDate,
                    OFFLOADEDDATE = @NewOffloadedDate,
                    CINVRATE = @CinvRate,
                    CINVTONS = @CinvTons,
                    CINVSUBT = @CinvSubt,
                    CINVVATPERC = @CinvVatPerc,
                    CINVVAT = @CinvVat,
                    CINVTOTAL = @CinvTotal,
                    Kmrate = @Kmrate,
                    kms = @Kms,
                    kmstotal = @KmsTotal,
                    tollfees = @TollFees,
                    SUBCODE = @SubCode,
                    SINVTONS = @SinvTons,
                    SINVRATE = @SinvRate,
                    SINVSUBT = @SinvSubt,
                    SINVVAT = @SinvVat,
                    SINVTOTAL = @SinvTotal";

            // DynamicParameters is used so the vehicle branch below can add parameters that match
            // the SET columns it appends.
            var parameters = new Dapper.DynamicParameters();
            parameters.Add("Id", id);
            parameters.Add("NewLoadedDate", newLoadedDateTime);
            parameters.Add("NewOffloadedDate", newOffloadedDateTime);
            parameters.Add("CinvRate", cinvRate);
            parameters.Add("CinvTons", cinvTons);
            parameters.Add("CinvSubt", cinvSubT);
            parameters.Add("CinvVatPerc", cinvVatPerc);
            parameters.Add("CinvVat", cinvVat);
            parameters.Add("CinvTotal", cinvTotal);
            parameters.Add("Kmrate", kmRate);
            parameters.Add("Kms", kms);
            parameters.Add("KmsTotal", kmsTotal);
            parameters.Add("TollFees", tollFees);
            parameters.Add("SubCode", subCode);
            parameters.Add("SinvTons", sinvTons);
            parameters.Add("SinvRate", sinvRate);
            parameters.Add("SinvSubt", sinvSubT);
            parameters.Add("SinvVat", sinvVat);
            parameters.Add("SinvTotal", sinvTotal);

            // 5. Update regno/fleetno if provided
            if (!string.IsNullOrEmpty(request.RegNo) || !string.IsNullOrEmpty(request.FleetNo))
            {
                // Request values override the stored ones; an empty string counts as not supplied.
                var regParam = string.IsNullOrEmpty(request.RegNo) ? (loadData.REGNO as string ?? "") : request.RegNo;
                var flParam = string.IsNullOrEmpty(request.FleetNo) ? (loadData.FLEETNO as string ?? "") : request.FleetNo;
                
                // The missing half is filled from truckinfo only when the other half is known; if
                // no truck matches, an empty string is stored.
                if (string.IsNullOrEmpty(flParam) && !string.IsNullOrEmpty(regParam))
                {
                    flParam = await connection.QueryFirstOrDefaultAsync<string>("SELECT FLEETNO FROM truckinfo WHERE REGISTRATIONO = @RegNo LIMIT 1", new { RegNo = regParam }) ?? "";
                }
                if (string.IsNullOrEmpty(regParam) && !string.IsNullOrEmpty(flParam))
                {
                    regParam = await connection.QueryFirstOrDefaultAsync<string>("SELECT REGISTRATIONO FROM truckinfo WHERE FLEETNO = @FleetNo LIMIT 1", new { FleetNo = flParam }) ?? "";
                }

                // The SET clause grows here, and the WHERE clause is added last, so the fragments
                // must be appended in this order.
                sql += @",
                    REGNO = @RegNo,
                    FLEETNO = @FleetNo";
                parameters.Add("RegNo", regParam);
                parameters.Add("FleetNo", flParam);

                // Also update VEHGROUP, LOADTYPES, and SITES if they exist
                var crRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(@"SELECT VEHGROUP, CATEGORY, SITECODE FROM truckinfo WHERE REGISTRATIONO = @RegNo OR FLEETNO = @RegNo LIMIT 1", new { RegNo = regParam, FleetNo = flParam });
                if (crRecord != null)
                {
                    int? vehGroup = ParseNullableInt(loadData.VEHGROUP);
                    // A positive stored VEHGROUP is kept, otherwise the truck's group is used;
                    // CATEGORY and SITECODE always overwrite, even with null.
                    int? finalVehGroup = vehGroup.HasValue && vehGroup.Value > 0 ? vehGroup.Value : ParseNullableInt(crRecord.VEHGROUP);
                    int? loadType = ParseNullableInt(crRecord.CATEGORY);
                    int? site = ParseNullableInt(crRecord.SITECODE);

                    sql += @",
                        VEHGROUP = @VehGroup,
                        LOADTYPES = @Category,
                        SITES = @Site";
                    parameters.Add("VehGroup", finalVehGroup);
                    parameters.Add("Category", loadType);
                    parameters.Add("Site", site);
                }
            }

            // Must stay the final fragment so that every SET column comes before it.
            sql += " WHERE LOADCONNO = @Id";

            // The load row is written before the slot rows are moved and before the audit call.
            await connection.ExecuteAsync(sql, parameters);

            // 6. Shift timesheets and tracking slots
            var getSlotsSql = "SELECT autono, Date FROM loadconslots WHERE loadconno = @Id";
            // Each slot row is read here and then updated on its own by autono.
            var slotRows = await connection.QueryAsync<dynamic>(getSlotsSql, new { Id = id });
            string updateSlotSql = "UPDATE loadconslots SET Date = @NewDate WHERE autono = @Autono";

            foreach (var slot in slotRows)
            {
                DateTime? slotDate = null;
                // Date may come back as a DateTime or in another form; other forms are parsed from
                // their string value, and a null or unparseable date leaves that slot unchanged.
                if (slot.Date is DateTime slotDt)
                {
                    slotDate = slotDt;
                }
                else if (slot.Date != null)
                {
                    if (DateTime.TryParse(Convert.ToString(slot.Date), out DateTime parsedSlot))
                    {
                        slotDate = parsedSlot;
                    }
                }

                if (slotDate.HasValue)
                {
                    // Slots move by the same whole-day shift as the load and keep their own time
                    // of day.
                    var newSlotDate = slotDate.Value.Add(dateShift);
                    await connection.ExecuteAsync(updateSlotSql, new 
                    { 
                        NewDate = newSlotDate, 
                        Autono = Convert.ToString(slot.autono)
                    });
                }
            }

            // Log the date change
            await _auditService.LogAsync(
                entityName: "LoadConsignment",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: loadData,
                postChangeValues: request,
                details: $"Moved load consignment #{id} to {request.NewDate:yyyy-MM-dd}");

            // Reached only after the update, the slot moves and the audit call; the audit entry
            // records the row as it was read and the request, not the recalculated amounts.
            return Ok(new { success = true, message = "Load consignment date updated successfully" });
        }
    }
}
