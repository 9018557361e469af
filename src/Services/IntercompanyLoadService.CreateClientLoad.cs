/*
 * Creates a matching load in a partner company's system for a local load whose contract is linked
 * to an intercompany contract, then marks the local load as linked to it. CreateClientLoadAsync
 * checks its inputs and the local contract and load, then finds the partner through
 * ResolvePartnerForClientAsync. It then either posts a DTO to the partner's HTTP endpoint (token
 * API mode) or writes directly into the partner's database. The direct-write path validates a
 * token in the target database and resolves the carrier subcode, contract, price and vehicle group
 * there. It then provisions the truck and trailers and inserts the load. Both paths end by writing
 * the link into the local loadcons row, and every failure, including a logged exception, comes
 * back as a result with a Message rather than being thrown.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Controllers;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        /// <summary>
        /// Success stays false unless a client load is created or an existing link is found.
        /// ClientLoadConNo then carries the client-side load number. localLoadConNo is the local
        /// loadcons key, contractNo is the local contract, and request holds the captured vehicle,
        /// driver, date, waybill and mass data.
        /// </summary>
        public async Task<IntercompanyLoadDispatchResult> CreateClientLoadAsync(int localLoadConNo, int contractNo, CaptureLoadRequest request)
        {
            // Starts as a failure, so each early return below only has to set Message.
            var result = new IntercompanyLoadDispatchResult { Success = false };

            // Non-positive ids or a null request are rejected before any connection is opened.
            if (localLoadConNo <= 0 || contractNo <= 0 || request == null)
            {
                result.Message = "Invalid parameters for intercompany load dispatch.";
                return result;
            }

            try
            {
                // The local connection stays open for the whole method, because both dispatch
                // paths write the link back through it at the end.
                using var localConn = _dbConnectionFactory.CreateConnection();

                // 1. Check local contract
                var contract = await localConn.QueryFirstOrDefaultAsync(@"
                    SELECT CONTRACTNO, CONTRACTNAME, DEBCODE, CLIENTLINKCONTRACT
                    FROM contracts
                    WHERE CONTRACTNO = @ContractNo
                    LIMIT 1;", new { ContractNo = contractNo });

                if (contract == null)
                {
                    result.Message = $"Contract #{contractNo} not found locally.";
                    return result;
                }

                int clientLinkContract = 0;
                // A value that cannot be converted, such as non-numeric text, leaves 0. The next
                // check treats 0 as "not linked", so bad data ends in a refusal rather than an
                // exception.
                try { clientLinkContract = Convert.ToInt32(contract.CLIENTLINKCONTRACT ?? 0); } catch { }

                // Only dispatch if CLIENTLINKCONTRACT is set (is an intercompany contract)
                if (clientLinkContract <= 0)
                {
                    result.Message = $"Contract #{contractNo} is not linked to any intercompany contract.";
                    return result;
                }

                // 2. Check if load is already linked/created
                var localLoad = await localConn.QueryFirstOrDefaultAsync(@"
                    SELECT LOADCONNO, CORDERNO, CLIENTLC, LINKEDLOADCON
                    FROM loadcons
                    WHERE LOADCONNO = @LoadConNo
                    LIMIT 1;", new { LoadConNo = localLoadConNo });

                // CLIENTLC is compared trimmed and upper-cased, so " y " matches. A match returns
                // success with the stored link, so calling again does not create a second client
                // load. A missing local load row (localLoad null) does not stop the method: it
                // carries on using the request's values.
                if (localLoad != null && Convert.ToString(localLoad.CLIENTLC ?? "").Trim().ToUpperInvariant() == "Y")
                {
                    int linkedCon = 0;
                    // A LINKEDLOADCON that cannot be converted gives 0, and the result is still
                    // reported as a success.
                    try { linkedCon = Convert.ToInt32(localLoad.LINKEDLOADCON ?? 0); } catch { }

                    result.Success = true;
                    result.ClientLoadConNo = linkedCon;
                    result.Message = $"Load #{localLoadConNo} was already linked to client load #{linkedCon}.";
                    return result;
                }

                // The stored CORDERNO wins. request.CorderNo only counts when the load row is
                // missing or its CORDERNO is null. Any non-blank value refuses creation with
                // Success false. Both success paths below write CORDERNO, so a load they linked
                // would be stopped here too if CLIENTLC were not "Y".
                string existingCorder = Convert.ToString((localLoad != null ? localLoad.CORDERNO : null) ?? request.CorderNo ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(existingCorder))
                {
                    result.Success = false;
                    result.Message = $"Originating load #{localLoadConNo} already has CORDERNO ('{existingCorder}'). Client load creation skipped.";
                    return result;
                }

                // 3. Retrieve contract partner, target debtor, and loading configurations
                string debCode = Convert.ToString(contract.DEBCODE ?? "").Trim();

                // Check partner settings in local database (Administration > Intercompany Setup)
                var partner = await ResolvePartnerForClientAsync(localConn, debCode);

                // A null partner means the contract's trimmed DEBCODE did not resolve to a
                // configured partner.
                if (partner == null)
                {
                    result.Message = $"Client '{debCode}' is not configured as an intercompany partner in Administration > Intercompany Setup.";
                    return result;
                }

                // The comparison is exact: only an upper-case "Y" enables dispatch, while "y" or "
                // Y" leave it disabled.
                if (partner.AutoDispatchLoads != "Y")
                {
                    result.Message = $"Automated load dispatching is disabled for partner '{partner.PartnerName}' in Intercompany Setup.";
                    return result;
                }

                // Fallback order is the partner's CarrierSubCode, then its SupplierCode, then the
                // literal "CARRIER". This value is used only as SubCode in the token-API DTO.
                string sourceCarrierSubCode = !string.IsNullOrWhiteSpace(partner.CarrierSubCode) ? partner.CarrierSubCode.Trim() : (!string.IsNullOrWhiteSpace(partner.SupplierCode) ? partner.SupplierCode.Trim() : "CARRIER");
                // Set before the branch, so failed results also report which partner was tried.
                result.ClientSystem = partner.PartnerName;

                // ========================================================================
                // MODE A: Token API Handshake (Path 1)
                // ========================================================================
                if (IsTokenApiMode(partner))
                {
                    // Trailing slashes are trimmed, so a base URL ending in one or more slashes
                    // does not produce a double slash before the /api path.
                    string baseUrl = (partner.ApiUrl ?? "").TrimEnd('/');
                    string url = baseUrl + "/api/intercompany/v1/loads";

                    // Build DTO
                    var dto = new ExternalLoadConsignmentRequestDto
                    {
                        ContractNo = clientLinkContract,
                        SubCode = sourceCarrierSubCode,
                        ExternalOrderNo = localLoadConNo.ToString(),
                        CorderNo = String.Empty,
                        RegNo = request.RegNo?.Trim() ?? "",
                        FleetNo = request.FleetNo?.Trim() ?? "",
                        Driver = request.Driver?.Trim() ?? "",
                        Driver2 = request.Driver2?.Trim() ?? "",
                        TrailerA = request.TrailerA?.Trim() ?? "",
                        TrailerB = request.TrailerB?.Trim() ?? "",
                        LoadedDate = request.LoadedDate > DateTime.MinValue ? request.LoadedDate.Date : DateTime.Today,
                        OffloadedDate = request.OffloadedDate > DateTime.MinValue ? request.OffloadedDate : null,
                        LoadWaybill = request.LoadWaybill?.Trim() ?? "",
                        OffloadWaybill = request.OffloadWaybill?.Trim() ?? "",
                        DocketNo = request.DocketNo?.Trim() ?? "",
                        Tons = request.CinvTons > 0 ? request.CinvTons : 34.0M,
                        LoadTare = request.LoadTare ?? 0,
                        LoadGross = request.LoadGross ?? 0,
                        OffTare = request.OffTare ?? 0,
                        OffGross = request.OffGross ?? 0,
                        Controller = string.IsNullOrWhiteSpace(request.Controller) ? "PLANNER" : request.Controller.Trim()
                    };

                    // In the DTO, ExternalOrderNo carries the local load number and CorderNo is
                    // sent blank. LoadedDate falls back to today when the request holds
                    // DateTime.MinValue, and OffloadedDate is null in that case. Tons defaults to
                    // 34.0 when CinvTons is not positive, and Controller defaults to "PLANNER".
                    string json = JsonSerializer.Serialize(dto);
                    // The request message is disposed when the branch exits, after the response
                    // has been read.
                    using var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };

                    // Authentication header
                    if (!string.IsNullOrWhiteSpace(partner.ApiKey))
                    {
                        // The same trimmed key is sent as a bearer token and in the
                        // X-Intercompany-Token header. A blank ApiKey sends neither header.
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", partner.ApiKey.Trim());
                        req.Headers.Add("X-Intercompany-Token", partner.ApiKey.Trim());
                    }

                    // The body is read whatever the status, so an error response's text can be
                    // returned in Message.
                    var resp = await _httpClient.SendAsync(req);
                    string respBody = await resp.Content.ReadAsStringAsync();

                    if (resp.IsSuccessStatusCode)
                    {
                        // A success body that is not JSON, or a loadConNo that is not an integer,
                        // throws here. The outer catch turns that into a failed result.
                        using var doc = JsonDocument.Parse(respBody);
                        int apiClientLoadConNo = 0;
                        // JsonElement.TryGetProperty matches names case-sensitively, so only
                        // "loadConNo" is read.
                        if (doc.RootElement.TryGetProperty("loadConNo", out var clEl))
                        {
                            apiClientLoadConNo = clEl.GetInt32();
                        }

                        // A success response without a positive loadConNo falls through to the
                        // failure message below, which shows the status code (for example 200) and
                        // the body.
                        if (apiClientLoadConNo > 0)
                        {
                            // LINKEDLOADCON and CORDERNO both receive the client load number,
                            // passed as text. CLIENTLC "Y" makes later calls return early at the
                            // link check above.
                            string updateCLC = @"
                                UPDATE loadcons
                                SET CLIENTLC = 'Y',
                                    LINKEDLOADCON = @ClientLoadConNo,
                                    CORDERNO = @ClientLoadConNo
                                WHERE LOADCONNO = @LocalLoadConNo;";
                            await localConn.ExecuteAsync(updateCLC, new { ClientLoadConNo = apiClientLoadConNo.ToString(), LocalLoadConNo = localLoadConNo });

                            result.Success = true;
                            result.ClientLoadConNo = apiClientLoadConNo;
                            result.Message = $"Dispatched to {partner.PartnerName} via Token Handshake as Load #{apiClientLoadConNo}.";
                            return result;
                        }
                    }

                    // Reached on a non-success status, or on a success that had no usable
                    // loadConNo.
                    result.Message = $"Token API dispatch returned {(int)resp.StatusCode}: {respBody}";
                    return result;
                }

                // ========================================================================
                // MODE B: Cross-Database Direct Write
                // ========================================================================
                string targetDb = (partner.TargetDatabase ?? "").Trim();
                // A partner not in token mode must name a target database for the direct write.
                if (string.IsNullOrWhiteSpace(targetDb))
                {
                    result.Message = $"Target database not specified for partner '{partner.PartnerName}'.";
                    return result;
                }

                // The client insert runs on this connection and the local link update runs later
                // on localConn, in that order.
                using var clientConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);

                // Retrieve Target Carrier SubCode via token validation helper
                (bool Valid, string Error, string? PartnerSubCode) tokenResult = await ValidateTargetDatabaseTokenAsync(clientConn, partner.ApiKey, targetDb, "loads", partner);
                // Checks partner.ApiKey against the target database with the scope "loads". An
                // invalid result stops dispatch before anything is written to either database.
                if (!tokenResult.Valid)
                {
                    result.Message = $"Load dispatch blocked: {tokenResult.Error}";
                    return result;
                }

                // Preference order is the subcode returned by token validation, then the partner's
                // CarrierSubCode. If both are blank, the lookup below is tried, and then
                // "CARRIER".
                string targetCarrierSubCode = !string.IsNullOrWhiteSpace(tokenResult.PartnerSubCode) ? tokenResult.PartnerSubCode.Trim() : (!string.IsNullOrWhiteSpace(partner.CarrierSubCode) ? partner.CarrierSubCode.Trim() : "");

                if (string.IsNullOrWhiteSpace(targetCarrierSubCode))
                {
                    // Takes a row whose SUBTYPES is zero or null, preferring names containing
                    // "SUB". The LIKE result is 1 or 0, so DESC puts matches first. Among equal
                    // rows, the database decides which comes back.
                    var activeSub = await clientConn.QueryFirstOrDefaultAsync(@"
                        SELECT CRNUMBER FROM subgeneralinfo 
                        WHERE COALESCE(SUBTYPES, 0) = 0
                        ORDER BY (CRNAME LIKE '%SUB%') DESC
                        LIMIT 1;");
                    if (activeSub != null)
                    {
                        targetCarrierSubCode = Convert.ToString(activeSub.CRNUMBER ?? "").Trim();
                    }
                }

                if (string.IsNullOrWhiteSpace(targetCarrierSubCode))
                {
                    targetCarrierSubCode = "CARRIER";
                }

                // Get target contract details
                var clientContract = await clientConn.QueryFirstOrDefaultAsync(@"
                    SELECT * FROM contracts WHERE CONTRACTNO = @ClientContractNo LIMIT 1;",
                    new { ClientContractNo = clientLinkContract });

                // The linked contract must exist in the target database, because its debtor,
                // commodity, location and invoicing flags are copied into the new load.
                if (clientContract == null)
                {
                    result.Message = $"Linked contract #{clientLinkContract} not found in client database '{targetDb}'.";
                    return result;
                }

                // Resolve client pricing
                var loadDate = request.LoadedDate > DateTime.MinValue ? request.LoadedDate.Date : DateTime.Today;
                // Picks the latest-starting price entry whose range covers the load date, with
                // both ends inclusive. For example, if ranges starting on day 1 and day 60 both
                // cover day 90, the day-60 entry wins.
                var clientPrice = await clientConn.QueryFirstOrDefaultAsync(@"
                    SELECT * FROM contract_price_list
                    WHERE CONTRACTNO = @ClientContractNo
                      AND STARTDATE <= @LoadDate
                      AND ENDDATE >= @LoadDate
                    ORDER BY STARTDATE DESC
                    LIMIT 1;", new { ClientContractNo = clientLinkContract, LoadDate = loadDate });

                // With no covering range, the newest entry is used regardless of its dates. With
                // no entry at all, both rates stay 0.
                if (clientPrice == null)
                {
                    clientPrice = await clientConn.QueryFirstOrDefaultAsync(@"
                        SELECT * FROM contract_price_list
                        WHERE CONTRACTNO = @ClientContractNo
                        ORDER BY STARTDATE DESC
                        LIMIT 1;", new { ClientContractNo = clientLinkContract });
                }

                decimal cinvRate = 0m;
                decimal sinvRate = 0m;
                if (clientPrice != null)
                {
                    // Each price is read under the upper-case column name, then the mixed-case
                    // one. A conversion failure leaves that rate unchanged. SUBPRICE falls back to
                    // the already resolved cost rate when both sub columns are null.
                    try { cinvRate = Convert.ToDecimal(clientPrice.COSTPRICE ?? clientPrice.CostPrice ?? 0m); } catch { }
                    try { sinvRate = Convert.ToDecimal(clientPrice.SUBPRICE ?? clientPrice.SubPrice ?? cinvRate); } catch { }
                }

                // Tons defaults to 34.0 when CinvTons is not positive, the same default the token
                // path sends.
                decimal tons = request.CinvTons > 0 ? request.CinvTons : (decimal?)34.0m ?? 34.0m;
                // Math.Round on decimals rounds exact midpoints to even. For example, 30.5 tons at
                // 11.111 gives 338.8855, which rounds to 338.89, while 0.125 would round to 0.12.
                decimal cinvSubt = Math.Round(tons * cinvRate, 2);
                // A zero or negative sub rate falls back to the client rate, so both subtotals
                // then match.
                sinvRate = sinvRate > 0 ? sinvRate : cinvRate;
                decimal sinvSubt = Math.Round(tons * sinvRate, 2);

                // VAT is 15% unless the target contract's INVVAT is "Y" (trimmed, any case), which
                // sets it to 0. For example, a 1000.00 subtotal gives VAT 150.00 and a total of
                // 1150.00. VAT is computed only on the sub-side subtotal. The same percentage is
                // stored in both CINVVATPERC and SINVVATPERC.
                decimal vatPerc = 15.0m;
                string clientInvVat = Convert.ToString(clientContract.INVVAT ?? "N").Trim().ToUpperInvariant();
                if (clientInvVat == "Y")
                {
                    vatPerc = 0m;
                }
                decimal sinvVat = Math.Round(sinvSubt * (vatPerc / 100m), 2);
                decimal sinvTotal = sinvSubt + sinvVat;

                // DateTime.MinValue, the default when no date was given, is stored as NULL.
                DateTime? offloadedDate = request.OffloadedDate > DateTime.MinValue ? request.OffloadedDate : null;
                string isClientLoaded = request.OffloadedDate > DateTime.MinValue ? "Y" : "N";
                string isClientOffloaded = request.OffloadedDate > DateTime.MinValue ? "Y" : "N";

                // Resolve target Vehicle Group Code from registration/fleet number, else default VehGroup code
                int targetVehGroup = 0;
                // Uses the group of a truck matched by registration or fleet number when that
                // group is positive. Otherwise it takes the lowest code among non-suspended
                // groups. An exception in either lookup keeps whatever was found so far, which is
                // 0 if nothing was.
                try
                {
                    var matchedVeh = await clientConn.QueryFirstOrDefaultAsync(
                        "SELECT VEHGROUP FROM truckinfo WHERE REGISTRATIONO = @Reg OR FLEETNO = @Fleet LIMIT 1",
                        new { Reg = request.RegNo, Fleet = request.FleetNo });
                    if (matchedVeh != null && matchedVeh.VEHGROUP != null && Convert.ToInt32(matchedVeh.VEHGROUP) > 0)
                    {
                        targetVehGroup = Convert.ToInt32(matchedVeh.VEHGROUP);
                    }

                    if (targetVehGroup <= 0)
                    {
                        // The generic int query returns 0 when no row matches.
                        targetVehGroup = await clientConn.QueryFirstOrDefaultAsync<int>("SELECT CODE FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY CODE ASC LIMIT 1;");
                    }
                }
                catch { }

                // Insert load into target client database
                string insertClientLoadSql = @"
                        INSERT INTO loadcons (
                            CONTRACTNO, SUBCODE, ALLOCATED, LOADED, OFFLOADED, RECEIVED,
                            ALLOCATEDDATE, LOADEDDATE, OFFLOADEDDATE,
                            CINVOICED, SINVOICED, OFFLOADWAYBILL, LOADWAYBILL, REGNO,
                            CINVTONS, CINVRATE, CINVSUBT, SINVTONS, SINVRATE, SINVSUBT, SINVVAT, SINVTOTAL,
                            LOADTARE, LOADGROSS, OFFTARE, OFFGROSS, LOADMASS, OFFMASS,
                            CANCEL, SENDED, DEBCODE, commoditiesNO,
                            LOADcountryNO, LOADprovinceNO, LOADcityNO, LOADINGNO,
                            OFFLOADcountryNO, OFFLOADprovinceNO, OFFLOADcityNO, OFFLOADINGNO,
                            INVLOADING, INVOFFLOADING, INVVAT,
                            CINVVATPERC, SINVVATPERC, LOADCREATE, CONTROLLER,
                            FLEETNO, DRIVER, TRAILERA, TRAILERB, CORDERNO, VEHGROUP
                        ) VALUES (
                            @ContractNo, @SubCode, 'Y', @IsLoaded, @IsOffloaded, 'N',
                            CURDATE(), @LoadedDate, @OffloadedDate,
                            'N', 'N', @OffloadWaybill, @LoadWaybill, @RegNo,
                            @CinvTons, @CinvRate, @CinvSubt, @SinvTons, @SinvRate, @SinvSubt, @SinvVat, @SinvTotal,
                            @LoadTare, @LoadGross, @OffTare, @OffGross, @LoadMass, @OffMass,
                            'N', 'N', @DebCode, @CommoditiesNo,
                            @LoadCountryNo, @LoadProvinceNo, @LoadCityNo, @LoadingNo,
                            @OffloadCountryNo, @OffloadProvinceNo, @OffloadCityNo, @OffloadingNo,
                            @InvLoading, @InvOffloading, @InvVat,
                            @CinvVatPerc, @SinvVatPerc, CURDATE(), @Controller,
                            @FleetNo, @Driver, @TrailerA, @TrailerB, @CorderNo, @VehGroup
                        );
                        SELECT LAST_INSERT_ID();";

                // Automatically provision truck and trailers inside the target database
                await VehicleProvisioningHelper.EnsureSubcontractorVehicleExistsAsync(
                    clientConn,
                    request.RegNo,
                    request.FleetNo,
                    targetCarrierSubCode,
                    null,
                    targetVehGroup
                );

                // Trailers are provisioned only when named, and the truck call above runs first
                // whatever the request holds. The final argument is 1 for TrailerA and 2 for
                // TrailerB.
                if (!string.IsNullOrWhiteSpace(request.TrailerA))
                {
                    await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(
                        clientConn,
                        request.TrailerA,
                        null,
                        targetCarrierSubCode,
                        null,
                        targetVehGroup,
                        1
                    );
                }

                if (!string.IsNullOrWhiteSpace(request.TrailerB))
                {
                    await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(
                        clientConn,
                        request.TrailerB,
                        null,
                        targetCarrierSubCode,
                        null,
                        targetVehGroup,
                        2
                    );
                }

                // The insert and SELECT LAST_INSERT_ID() run as one batch on the same connection,
                // so the scalar is the new row's id. ALLOCATED is fixed at 'Y' and RECEIVED,
                // CINVOICED, SINVOICED, CANCEL and SENDED at 'N'. ALLOCATEDDATE and LOADCREATE
                // take the database's CURDATE(). LoadMass is gross minus tare when positive, else
                // tons: gross 50 and tare 16 give 16. A missing gross gives a negative difference,
                // so 34 tons is used. OffMass works the same way. Text fields pass through
                // Truncate with limits of 20 or 10.
                int clientLoadConNo = await clientConn.ExecuteScalarAsync<int>(insertClientLoadSql, new
                {
                    ContractNo = clientLinkContract,
                    SubCode = targetCarrierSubCode,
                    IsLoaded = isClientLoaded,
                    IsOffloaded = isClientOffloaded,
                    LoadedDate = loadDate,
                    OffloadedDate = offloadedDate,
                    OffloadWaybill = Truncate(request.OffloadWaybill, 20),
                    LoadWaybill = Truncate(request.LoadWaybill, 20),
                    RegNo = Truncate(request.RegNo, 20),
                    CinvTons = tons,
                    CinvRate = cinvRate,
                    CinvSubt = cinvSubt,
                    SinvTons = tons,
                    SinvRate = sinvRate,
                    SinvSubt = sinvSubt,
                    SinvVat = sinvVat,
                    SinvTotal = sinvTotal,
                    LoadTare = request.LoadTare ?? 0,
                    LoadGross = request.LoadGross ?? 0,
                    OffTare = request.OffTare ?? 0,
                    OffGross = request.OffGross ?? 0,
                    LoadMass = (request.LoadGross ?? 0) - (request.LoadTare ?? 0) > 0 ? (request.LoadGross ?? 0) - (request.LoadTare ?? 0) : tons,
                    OffMass = (request.OffGross ?? 0) - (request.OffTare ?? 0) > 0 ? (request.OffGross ?? 0) - (request.OffTare ?? 0) : tons,
                    DebCode = Convert.ToString(clientContract.DEBCODE ?? "").Trim(),
                    CommoditiesNo = Convert.ToInt32(clientContract.COMMODITIESNO ?? 0),
                    LoadCountryNo = Convert.ToInt32(clientContract.LOADCOUNTRYNO ?? 0),
                    LoadProvinceNo = Convert.ToInt32(clientContract.LOADPROVINCENO ?? 0),
                    LoadCityNo = Convert.ToInt32(clientContract.LOADCITYNO ?? 0),
                    LoadingNo = Convert.ToInt32(clientContract.LOADINGNO ?? 0),
                    OffloadCountryNo = Convert.ToInt32(clientContract.OFFLOADCOUNTRYNO ?? 0),
                    OffloadProvinceNo = Convert.ToInt32(clientContract.OFFLOADPROVINCENO ?? 0),
                    OffloadCityNo = Convert.ToInt32(clientContract.OFFLOADCITYNO ?? 0),
                    OffloadingNo = Convert.ToInt32(clientContract.OFFLOADINGNO ?? 0),
                    InvLoading = Convert.ToString(clientContract.INVLOADING ?? "N"),
                    InvOffloading = Convert.ToString(clientContract.INVOFFLOADING ?? "N"),
                    InvVat = clientInvVat,
                    CinvVatPerc = vatPerc,
                    SinvVatPerc = vatPerc,
                    Controller = Truncate(string.IsNullOrWhiteSpace(request.Controller) ? "PLANNER" : request.Controller, 10),
                    FleetNo = Truncate(request.FleetNo, 10),
                    Driver = Truncate(request.Driver, 20),
                    TrailerA = Truncate(request.TrailerA, 20),
                    TrailerB = Truncate(request.TrailerB, 20),
                    CorderNo = string.Empty, // Explicitly blank to obtain separate CORDERNO for client load
                    VehGroup = targetVehGroup
                });

                // A returned 0 means no id came back, and the local load is left unlinked.
                if (clientLoadConNo <= 0)
                {
                    result.Message = "Client load insertion succeeded but failed to retrieve LAST_INSERT_ID().";
                    return result;
                }

                // Cross-link in local database
                string updateLocalLink = @"
                        UPDATE loadcons
                        SET CLIENTLC = 'Y',
                            LINKEDLOADCON = @ClientLoadConNo,
                            CORDERNO = @ClientLoadConNo
                        WHERE LOADCONNO = @LocalLoadConNo;";

                // Writes the same link as the token path. CLIENTLC "Y" makes later calls return
                // the stored link instead of inserting again.
                await localConn.ExecuteAsync(updateLocalLink, new { ClientLoadConNo = clientLoadConNo.ToString(), LocalLoadConNo = localLoadConNo });

                result.Success = true;
                result.ClientLoadConNo = clientLoadConNo;
                result.Message = $"Successfully created in {targetDb} as Load #{clientLoadConNo}.";
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from either database, the HTTP call or JSON parsing end here. They
                // are logged with both ids and their message is returned, not rethrown. Writes
                // that already completed, such as vehicle provisioning or the client insert, are
                // not undone here.
                _logger.LogError(ex, "Error creating client load for local load #{LocalLoadConNo}, contract #{ContractNo}", localLoadConNo, contractNo);
                result.Message = "Intercompany dispatch exception: " + ex.Message;
                return result;
            }
        }
    }
}
