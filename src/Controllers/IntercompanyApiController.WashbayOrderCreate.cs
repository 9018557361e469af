/*
 * Creates a washbay order in this system from a request sent by another company's system, and
 * returns the new order number, or the existing one when the request repeats. After token
 * authentication, one connection is opened and passed through every step. The steps are: normalise
 * the payload, resolve the depot and subcontractor code, check for a duplicate, map wash types,
 * pick the rate type, sum prices, look up vehicle groups, provision the horse and trailers, then
 * write the order. The header insert must come first, because its generated ORDERNO keys the
 * wash-type and trailer rows and the history archive that follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Returns 401 on failed authentication and 400 on a null body. It returns 200 with the
        /// existing number on a repeat, 200 with the new number on success, and 500 with the
        /// exception message on any unhandled failure.
        /// </summary>
        [HttpPost("washbays/orders")]
        public async Task<IActionResult> CreateTokenWashJob([FromBody] CreateIntercompanyWashbayOrderRequestDto? body)
        {
            (bool Success, string Message, dynamic? TokenRecord) authTuple = await AuthenticateTokenAsync("washbays");
            // Authentication is checked before the payload, so an unauthenticated caller gets 401
            // even when the body is also null.
            if (!authTuple.Success)
                return Unauthorized(new { success = false, message = authTuple.Message });
            if (body == null)
                return BadRequest(new { success = false, message = "Invalid request payload." });

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                // The connection is opened only if the factory did not already open it, and the
                // using declaration disposes it when the try block exits.
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();

                int origOrdNo = body.OriginatingOrderNo;
                // Registration and fleet numbers are trimmed and uppercased, so " abc123 " becomes
                // "ABC123". This form is used for the truckinfo lookup, provisioning and the
                // stored order.
                string horseReg = (body.HorseRegNo ?? "").Trim().ToUpperInvariant();
                string fleetNo = (body.FleetNo ?? "").Trim().ToUpperInvariant();
                
                DateTime orderDate = DateTime.Today;
                // A blank or unparseable date silently becomes today. The time part is dropped so
                // the price-list date window compares whole days.
                if (!string.IsNullOrWhiteSpace(body.OrderDate) && DateTime.TryParse(body.OrderDate, out var od))
                {
                    orderDate = od.Date;
                }
                
                int depotCode = body.DepotCode;
                string localDepotName = (body.LocalDepotName ?? "").Trim();
                
                // The caller's Amount is only a fallback; it is used when no price-list row yields
                // a positive total.
                decimal indentAmount = body.Amount;
                string docket = (body.Docket ?? "").Trim();
                string driver = (body.Driver ?? "").Trim();
                // Blank entries are removed and the rest trimmed and uppercased before Distinct,
                // so ["t1 ", "T1", ""] gives ["T1"]. First-seen order is kept, which later sets
                // each trailer's TRAILERPOS.
                var inputTrailers = ((body.Trailers ?? new List<string>()))
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim().ToUpperInvariant())
                    .Distinct()
                    .ToList();
                
                // Resolve the target DepotCode: the supplied code if it exists locally, else by name, else the first active depot
                int resolvedDepotCode = 0;
                if (depotCode > 0)
                {
                    // QueryFirstOrDefaultAsync<int> yields 0 when no row matches, which is why
                    // each following step tests for <= 0.
                    resolvedDepotCode = await conn.QueryFirstOrDefaultAsync<int>("SELECT DEPOTCODE FROM washbay_depots WHERE DEPOTCODE = @DepotCode LIMIT 1;", new { DepotCode = depotCode });
                }

                // Try to resolve by name if name is supplied
                if (resolvedDepotCode <= 0 && !string.IsNullOrWhiteSpace(localDepotName))
                {
                    resolvedDepotCode = await conn.QueryFirstOrDefaultAsync<int>(
                        "SELECT DEPOTCODE FROM washbay_depots WHERE UPPER(TRIM(DEPOTNAME)) = UPPER(TRIM(@Name)) LIMIT 1;",
                        new { Name = localDepotName });
                }
                
                // If still not found, select the first non-suspended depot as the fallback
                if (resolvedDepotCode <= 0)
                {
                    // If every depot is suspended or none exist, the code stays 0. Pricing is then
                    // skipped and the order is stored with depot 0.
                    resolvedDepotCode = await conn.QueryFirstOrDefaultAsync<int>(
                        "SELECT DEPOTCODE FROM washbay_depots WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DEPOTCODE ASC LIMIT 1;");
                }

                depotCode = resolvedDepotCode;

                string subCode = await ResolveAuthenticatedSubCodeAsync(conn, authTuple.Item3, body.SubCode);
                if (string.IsNullOrWhiteSpace(subCode))
                {
                    // A blank resolved code is replaced with "999999", and that value then drives
                    // the duplicate check, rate type and vehicle lookups.
                    subCode = "999999";
                }
                
                // Idempotency check
                if (origOrdNo > 0)
                {
                    // A repeat is a non-cancelled order with the same originating number and
                    // subcontractor code; TRIM lets padded stored codes match. When several exist,
                    // the highest ORDERNO is returned. An originating number of 0 or less skips
                    // the check and always creates a new order.
                    var existingOrderNo = await conn.QueryFirstOrDefaultAsync<int?>(@"
                        SELECT ORDERNO
                        FROM washbaytrans
                        WHERE stsuborderno = @OrigOrderNo
                          AND TRIM(SUBCODE) = @SubCode
                          AND COALESCE(CANCELORDER, 'N') != 'Y'
                        ORDER BY ORDERNO DESC
                        LIMIT 1;", new { OrigOrderNo = origOrdNo, SubCode = subCode });
                    
                    if (existingOrderNo.HasValue && existingOrderNo.Value > 0)
                    {
                        return Ok(new
                        {
                            success = true,
                            orderNo = existingOrderNo.Value,
                            stSubOrderNo = origOrdNo,
                            message = $"Reciprocal washbay order #{existingOrderNo.Value} already exists."
                        });
                    }
                }
                
                // Resolve Wash Types FIRST so we can precisely look up matching prices
                // Collect wash type Nos using exact CleanName matching with trimming and case-insensitivity
                var resolvedWashTypes = new List<int>();
                if (body.WashTypeItems != null && body.WashTypeItems.Count > 0)
                {
                    // All wash types are loaded once. Because rows come in ascending NO order and
                    // only the first name is kept, duplicate names map to the lowest number: "FULL
                    // WASH" on rows 3 and 7 maps to 3.
                    var allWashTypes = (await conn.QueryAsync<dynamic>("SELECT `NO`, UPPER(TRIM(COALESCE(`NAME`, ''))) AS CleanName FROM washtypes ORDER BY `NO` ASC;")).ToList();
                    var validNos = allWashTypes.Select(w => (int)Convert.ToInt32(w.NO)).ToHashSet();
                    var nameToNo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var wt in allWashTypes)
                    {
                        // The SQL has already trimmed and uppercased the name, and the dictionary
                        // ignores case, so an incoming "full wash" still matches.
                        string cleanName = Convert.ToString(wt.CleanName ?? "").Trim();
                        int no = Convert.ToInt32(wt.NO);
                        if (!string.IsNullOrEmpty(cleanName) && no > 0 && !nameToNo.ContainsKey(cleanName))
                        {
                            nameToNo[cleanName] = no;
                        }
                    }
                    
                    foreach (var item in body.WashTypeItems)
                    {
                        int mappedType = 0;
                        string incomingName = (item.WashTypeName ?? "").Trim();

                        // 1. Check if site already mapped explicitly via portal flag (and matches a valid active ID!)
                        if (item.IsLinkedMapping && item.WashType > 0 && validNos.Contains(item.WashType))
                        {
                            mappedType = item.WashType;
                        }

                        // 2. Lookup by incoming name valid mapping (takes priority over potentially dead raw IDs!)
                        if (mappedType <= 0 && !string.IsNullOrWhiteSpace(incomingName))
                        {
                            if (nameToNo.TryGetValue(incomingName, out int mapped))
                            {
                                mappedType = mapped;
                            }
                        }

                        // 3. Fall back to the raw Intercompany WashType ID
                        if (mappedType <= 0 && item.WashType > 0)
                        {
                            mappedType = item.WashType;
                        }

                        // Items that map to no positive number are dropped, and duplicates keep
                        // their first position.
                        if (mappedType > 0 && !resolvedWashTypes.Contains(mappedType))
                        {
                            resolvedWashTypes.Add(mappedType);
                        }
                    }
                }
                else if (body.WashTypes != null && body.WashTypes.Count > 0)
                {
                    // This plain list is used only when WashTypeItems is null or empty.
                    // Non-positive numbers are ignored.
                    foreach (var w in body.WashTypes.Where(w => w > 0))
                    {
                        if (!resolvedWashTypes.Contains(w))
                            resolvedWashTypes.Add(w);
                    }
                }

                // Determine Customer Rate Type (RateType) from subgeneralinfo using MAINPRICETYPE
                int rateType = 1;
                // Rate type stays 1 when no subgeneralinfo row matches, the column is NULL, or the
                // query or conversion throws. The WHERE matches CRNUMBER either exactly or after
                // trimming.
                try
                {
                    var priceTypeRaw = await conn.ExecuteScalarAsync<object?>(
                        "SELECT MAINPRICETYPE FROM subgeneralinfo WHERE CRNUMBER = @SubCode OR TRIM(CRNUMBER) = @SubCode LIMIT 1;",
                        new { SubCode = subCode });
                    if (priceTypeRaw != null && priceTypeRaw != DBNull.Value)
                        rateType = Convert.ToInt32(priceTypeRaw);
                }
                catch { }

                // Resolve Cost, Debtor, and Special prices using resolved wash types and boundary matching
                decimal costPrice = 0m;
                decimal stdPrice = 0m;
                if (resolvedWashTypes.Count > 0 && depotCode > 0)
                {
                    // Any failure here is swallowed, and whatever totals were accumulated before
                    // it are kept.
                    try
                    {
                        // Dapper expands the wash-type list into the IN clause. The ordering puts
                        // confirmed rows first (a NULL flag counts as confirmed), then the latest
                        // FROMDATE, then the highest AUTONO. A TODATE of 9999-12-31 is accepted as
                        // open-ended.
                        var priceRows = await conn.QueryAsync<dynamic>(@"
                            SELECT WASHTYPE, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE
                            FROM washbay_pricelist
                            WHERE DEPOTCODE = @DepotCode
                              AND WASHTYPE IN @WashTypes
                              AND (FROMDATE IS NULL OR DATE(FROMDATE) <= @OrderDate)
                              AND (TODATE IS NULL OR DATE(TODATE) >= @OrderDate OR TODATE = '9999-12-31')
                            ORDER BY (COALESCE(PRICECONFIRMED, 'Y') = 'Y') DESC, FROMDATE DESC, AUTONO DESC;", 
                            new { DepotCode = depotCode, WashTypes = resolvedWashTypes, OrderDate = orderDate.Date });
                        
                        var priceRowsList = priceRows.ToList();
                        foreach (var wt in resolvedWashTypes)
                        {
                            // Because of that ordering, the first row found for each wash type is
                            // its preferred price. A wash type with no matching row adds nothing
                            // to either total.
                            var row = priceRowsList.FirstOrDefault(r => Convert.ToInt32(r.WASHTYPE ?? 0) == wt);
                            if (row != null)
                            {
                                decimal cp = Convert.ToDecimal(row.COSTPRICE ?? 0m);
                                decimal sp = Convert.ToDecimal(row.STDPRICE ?? 0m);
                                decimal dest = Convert.ToDecimal(row.DEBSUBPRICE ?? 0m);
                                decimal spcl = Convert.ToDecimal(row.SPECIALPRICE ?? 0m);
                                
                                // Example: cp 50, sp 0, dest 40, spcl 0 gives debSubPrice 50. Rate
                                // 2 selects 40, adding 40 to costPrice and 50 to stdPrice. Rate 3
                                // finds spcl 0 and falls back to 50. Unknown rates behave like
                                // rate 1.
                                decimal debSubPrice = (sp > 0m) ? sp : cp;
                                decimal selected;
                                switch (rateType)
                                {
                                    case 0: selected = (cp > 0m) ? cp : debSubPrice; break;
                                    case 1: selected = debSubPrice; break;
                                    case 2: selected = (dest > 0m) ? dest : debSubPrice; break;
                                    case 3: selected = (spcl > 0m) ? spcl : debSubPrice; break;
                                    default: selected = debSubPrice; break;
                                }
                                
                                costPrice += selected;
                                // The cost total takes the row's cost price when positive,
                                // otherwise the selected price.
                                stdPrice += (cp > 0m ? cp : selected);
                            }
                        }
                    }
                    catch {}
                }

                // With no usable price rows and an Amount of 120, both finalUnitPrice and
                // stSubOrdCost become 120. With summed prices of 40 and 50, they become 40 and 50.
                decimal finalUnitPrice = (costPrice > 0m) ? costPrice : indentAmount;
                decimal stSubOrdCost = (stdPrice > 0m) ? stdPrice : finalUnitPrice;

                // VEHICLE SEGREGATION & COSTGROUP LOOKUP
                int debVehGroup = 0, debVehTypes = 0, debCostGroup = 0;
                try
                {
                    // A truckinfo row owned by this subcontractor code sorts first, because the
                    // equality is 1 when true. Otherwise any row with the registration is used. No
                    // row, or an error, leaves all three groups at 0. Only a positive vehicle
                    // group is passed to the horse provisioning call above; otherwise it receives
                    // null.
                    var truckInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT COALESCE(VEHGROUP, 0) AS VEHGROUP,
                               COALESCE(VEHTYPES, 0) AS VEHTYPES,
                               COALESCE(COSTGROUP, 0) AS COSTGROUP
                        FROM truckinfo
                        WHERE REGISTRATIONO = @Reg
                        ORDER BY (CRNUMBER = @SubCode) DESC
                        LIMIT 1;", new { Reg = horseReg, SubCode = subCode });
                    if (truckInfo != null)
                    {
                        debVehGroup = Convert.ToInt32(truckInfo.VEHGROUP ?? 0);
                        debVehTypes = Convert.ToInt32(truckInfo.VEHTYPES ?? 0);
                        debCostGroup = Convert.ToInt32(truckInfo.COSTGROUP ?? 0);
                    }
                }
                catch { }

                // Provision missing records in subcontractor portal's own tables
                await VehicleProvisioningHelper.EnsureSubcontractorVehicleExistsAsync(
                    conn, horseReg, fleetNo, subCode, null, debVehGroup > 0 ? debVehGroup : null);
                // Trailer provisioning runs outside any inner try, so a failure here ends in the
                // 500 response before the order row is written.
                foreach (var tReg in inputTrailers)
                {
                    await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(
                        conn, tReg, null, subCode, null, null, 1);
                }

                // Insert into washbaytrans
                int newOrderNo = await conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO washbaytrans (
                        HORSEREGNO, FLEETNO, ORDERDATE, MANUALTRAN, DEPOTCODE, DEPOTPRICE, AMOUNT, SUBCODE,
                        CAPTUREDATETIME, CAPTUREBY, CANCELORDER, PASTELREF, EXPORTED, DOCKET, DRIVER,
                        VEHGROUP, VEHTYPES, COSTGROUP,
                        stsuborderno, CINVOICED, SINVOICED, ORDERCOMP, ORDERCOSTPRICE, INVOICECOSTPRICE
                    ) VALUES (
                        @HorseRegNo, @FleetNo, @OrderDate, 'N', @DepotCode, @DepotPrice, @Amount, @SubCode,
                        NOW(), 'TOKEN_API', 'N', '', 'N', @Docket, @Driver,
                        @VehGroup, @VehTypes, @CostGroup,
                        @StSubOrderNo, 'N', 'N', 'N', @CostPrice, @CostPrice
                    );
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        HorseRegNo = horseReg,
                        FleetNo = fleetNo,
                        OrderDate = orderDate,
                        DepotCode = depotCode,
                        DepotPrice = stSubOrdCost,
                        Amount = finalUnitPrice,
                        SubCode = subCode,
                        Docket = docket,
                        Driver = driver,
                        VehGroup = debVehGroup,
                        VehTypes = debVehTypes,
                        CostGroup = debCostGroup,
                        CostPrice = stSubOrdCost,
                        StSubOrderNo = (origOrdNo > 0 ? (int?)origOrdNo : null)
                    });

                // Insert Wash Types
                foreach (var w in resolvedWashTypes.Where(w => w > 0))
                {
                    // newOrderNo comes from LAST_INSERT_ID in the same command as the header
                    // insert. That header row stores finalUnitPrice as AMOUNT, stSubOrdCost as
                    // DEPOTPRICE and both cost-price columns, and NULL stsuborderno when there is
                    // no originating order. A failed wash-type row is skipped, and the order still
                    // succeeds with fewer types.
                    try
                    {
                        await conn.ExecuteAsync(
                            "INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE) VALUES (@OrderNo, @WashType, @DepotCode);",
                            new { OrderNo = newOrderNo, WashType = w, DepotCode = depotCode });
                    }
                    catch { }
                }

                // The position is incremented when the parameters are built, before the insert
                // runs. A failed trailer therefore leaves a gap: if the second of three fails, the
                // stored positions are 1 and 3.
                int trailerPos = 1;
                foreach (var tReg in inputTrailers)
                {
                    try
                    {
                        await conn.ExecuteAsync(
                            "INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS) VALUES (@OrderNo, @TrailerRegNo, @Pos);",
                            new { OrderNo = newOrderNo, TrailerRegNo = tReg, Pos = trailerPos++ });
                    }
                    catch { }
                }

                // Archiving runs after the wash-type and trailer rows are written, and it is
                // called with null as its second argument. An exception thrown here goes to the
                // outer catch, even though the order rows already exist.
                await WashbaysController.ArchiveWashbayOrderToHistAsync(conn, null, newOrderNo, _logger);

                // The originating number is logged as received, so 0 appears when the caller sent
                // none.
                _logger.LogInformation("Intercompany Token API created washbay order #{OrderNo} from originating #{OriginatingOrderNo} (SubCode={SubCode}, Depot={DepotCode})",
                    newOrderNo, origOrdNo, subCode, depotCode);

                return Ok(new
                {
                    success = true,
                    orderNo = newOrderNo,
                    stSubOrderNo = origOrdNo,
                    message = $"Reciprocal washbay order #{newOrderNo} created successfully."
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating intercompany washbay order via Token API");
                // The raw exception message is sent back to the caller. Failures from the
                // connection, depot, duplicate check, provisioning, header insert and archive
                // steps all end here.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }
    }
}
