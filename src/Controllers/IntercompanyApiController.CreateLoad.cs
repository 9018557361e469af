/*
 * Creates a load consignment record for an authenticated intercompany caller and returns the new
 * load number. The request is checked, then the contract is read, and a price row is chosen for
 * the load date. From these the code works out the client and subcontractor invoice amounts and
 * the VAT. The carrier code and vehicle group are resolved next, and the helper calls for the
 * vehicle and trailers run before the single loadcons insert. Each database call uses the one
 * connection opened in the try block.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers {
    public partial class IntercompanyApiController : ControllerBase {
        /// <summary>
        /// Responds with 401 when authentication fails, 400 for a missing contract number or
        /// registration, 404 for an unknown contract, 500 for any exception inside the try block,
        /// and otherwise 200 with the new id.
        /// </summary>
        [HttpPost("loads")]
        public async Task<IActionResult> CreateLoad([FromBody] ExternalLoadConsignmentRequestDto request) {
            (bool isValid, string error, dynamic? TokenRecord) authResult = await AuthenticateTokenAsync("loads");
            // The third tuple item, the token record, is read later to find the supplier code, so
            // this call must succeed before the carrier is resolved.
            if (!authResult.isValid)
                return Unauthorized(new { success = false, error = authResult.error });

            // ContractNo must be positive and RegNo non-blank; RegNo is trimmed later without a
            // null guard, so this check is what keeps that trim safe.
            if (request == null || request.ContractNo <= 0 || string.IsNullOrWhiteSpace(request.RegNo))
                return BadRequest(new { success = false, error = "Valid contractNo and vehicle regNo are required." });

            try {
                using (var conn = _dbConnectionFactory.CreateConnection()) {
                    // 1. Verify contract exists
                    var contract = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM contracts WHERE CONTRACTNO = @ContractNo LIMIT 1;",
                        new { ContractNo = request.ContractNo });

                    if (contract == null) {
                        return NotFound(new { success = false, error = $"Contract #{request.ContractNo} not found." });
                    }

                    // 2. Map financial rates and VAT
                    var loadDate = request.LoadedDate > DateTime.MinValue ? request.LoadedDate.Date : DateTime.Today;
                    // Picks the price row whose STARTDATE..ENDDATE range covers the load date,
                    // taking the latest start if several overlap.
                    var priceRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM contract_price_list
                    WHERE CONTRACTNO = @ContractNo
                      AND STARTDATE <= @LoadDate
                      AND ENDDATE >= @LoadDate
                    ORDER BY STARTDATE DESC
                    LIMIT 1;",
                        new { ContractNo = request.ContractNo, LoadDate = loadDate });

                    // With no row covering the date, the latest-starting row for the contract is
                    // used whatever its dates; with no row at all, both prices stay zero.
                    if (priceRow == null) {
                        priceRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM contract_price_list
                        WHERE CONTRACTNO = @ContractNo
                        ORDER BY STARTDATE DESC
                        LIMIT 1;",
                            new { ContractNo = request.ContractNo });
                    }

                    // These stay zero unless a price row supplies a value that converts.
                    decimal cinvCostPrice = 0;
                    decimal cinvSubPrice = 0;

                    if (priceRow != null) {
                        // The column is tried under both upper-case and mixed-case names; a null
                        // or unconvertible value leaves the cost price at 0.
                        try { cinvCostPrice = priceRow.COSTPRICE != null ? Convert.ToDecimal(priceRow.COSTPRICE) : (priceRow.CostPrice != null ? Convert.ToDecimal(priceRow.CostPrice) : 0m); } catch { }
                        // With no sub price column the sub price falls back to the cost price just
                        // read, so the cost-price line must run first.
                        try { cinvSubPrice = priceRow.SUBPRICE != null ? Convert.ToDecimal(priceRow.SUBPRICE) : (priceRow.SubPrice != null ? Convert.ToDecimal(priceRow.SubPrice) : cinvCostPrice); } catch { }
                    }

                    // A missing or non-positive tonnage defaults to 34, and both invoice lines use
                    // it; e.g. 34 t at a cost rate of 120 gives a client subtotal of 4080.00.
                    decimal tons = request.Tons > 0 ? request.Tons : 34.0m;
                    decimal cinvRate = cinvCostPrice;
                    decimal cinvSubt = Math.Round(tons * cinvRate, 2);

                    // The subcontractor rate uses the sub price only when it is positive; e.g. a
                    // sub price of 110 gives 34 × 110 = 3740.00.
                    decimal sinvRate = cinvSubPrice > 0 ? cinvSubPrice : cinvRate;
                    decimal sinvSubt = Math.Round(tons * sinvRate, 2);

                    // VAT is 15% unless the contract's INVVAT is "Y", which sets it to 0; a null
                    // INVVAT counts as "N".
                    decimal vatPerc = 15.0m;
                    string clientInvVat = Convert.ToString(contract?.INVVAT ?? "N")?.Trim().ToUpperInvariant();
                    if (clientInvVat == "Y") {
                        vatPerc = 0.0m;
                    }

                    // VAT is added only to the subcontractor side; continuing the example, 3740.00
                    // × 0.15 = 561.00, giving a total of 4301.00. The client line stores the same
                    // percentage but no VAT amount.
                    decimal sinvVat = Math.Round(sinvSubt * (vatPerc / 100.0m), 2);
                    decimal sinvTotal = sinvSubt + sinvVat;

                    // 3. Resolve fields
                    DateTime? offloadedDate = (request.OffloadedDate.HasValue && request.OffloadedDate.Value > DateTime.MinValue)
                        ? request.OffloadedDate.Value
                        : null;

                    // Load mass comes from the explicit value, then gross minus tare, then the
                    // tonnage; e.g. LoadMass 0, gross 50 and tare 16 give 34, while a gross at or
                    // below the tare falls back to tons.
                    decimal loadMass = request.LoadMass > 0 ? request.LoadMass :
                                       (request.LoadGross - request.LoadTare > 0) ? (request.LoadGross - request.LoadTare) : tons;
                    // Offload mass follows the same three-step fallback using the offload weights.
                    decimal offMass = request.OffMass > 0 ? request.OffMass :
                                      (request.OffGross - request.OffTare > 0) ? (request.OffGross - request.OffTare) : tons;

                    // A supplier code on the token record takes priority over the request's
                    // SubCode, and "CARRIER" is used when both are blank.
                    string supplierCode = Convert.ToString(authResult.Item3?.supplier_code ?? "").Trim();
                    string carrierSubCode = !string.IsNullOrWhiteSpace(supplierCode)
                                            ? supplierCode
                                            : (!string.IsNullOrWhiteSpace(request.SubCode)
                                                ? request.SubCode.Trim()
                                                : "CARRIER");

                    // Both flags depend on OffloadedDate being present, not on its value, so a
                    // MinValue date still sets them to "Y" even though the stored offload date
                    // becomes null.
                    string isLoaded = request.OffloadedDate.HasValue ? "Y" : "N";
                    string isOffloaded = request.OffloadedDate.HasValue ? "Y" : "N";

                    // Any exception in this block is swallowed, leaving whatever group had been
                    // found by then, or 0.
                    int effectiveVehGroup = 0;
                    try {
                        var truckRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            @"SELECT VEHGROUP FROM truckinfo WHERE REGISTRATIONO = @Reg OR FLEETNO = @Fleet LIMIT 1",
                            new { Reg = request.RegNo, Fleet = request.FleetNo });
                        // The truck is matched by registration or fleet number; only a positive
                        // VEHGROUP is accepted.
                        if (truckRow != null && truckRow.VEHGROUP != null && Convert.ToInt32(truckRow.VEHGROUP) > 0) {
                            effectiveVehGroup = Convert.ToInt32(truckRow.VEHGROUP);
                        }
                        // The fallback takes the lowest non-suspended group code; with no such row
                        // the query yields 0.
                        if (effectiveVehGroup <= 0) {
                            effectiveVehGroup = await conn.QueryFirstOrDefaultAsync<int>(
                                @"SELECT CODE FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY CODE ASC LIMIT 1;");
                        }
                    } catch { }

                    // These helpers run before the insert and receive the same carrier code and
                    // vehicle group that the load row will store; trailer A is passed position 1
                    // and trailer B position 2, and each trailer call is skipped when its
                    // registration is blank.
                    await VehicleProvisioningHelper.EnsureSubcontractorVehicleExistsAsync(conn, request.RegNo, request.FleetNo, carrierSubCode, vehGroup: effectiveVehGroup);
                    if (!string.IsNullOrWhiteSpace(request.TrailerA)) {
                        await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(conn, request.TrailerA, null, carrierSubCode, vehGroup: effectiveVehGroup, trailerPos: 1);
                    }
                    if (!string.IsNullOrWhiteSpace(request.TrailerB)) {
                        await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(conn, request.TrailerB, null, carrierSubCode, vehGroup: effectiveVehGroup, trailerPos: 2);
                    }

                    // 4. Insert Load Consignment into loadcons table
                    string insertSql = @"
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

                    // The insert and the SELECT of the generated id run as one batch on the same
                    // connection, so the scalar result is the new loadcons key. Location,
                    // commodity and invoicing fields are copied from the contract, with 0 or "N"
                    // used when a column is null.
                    var loadConsignmentId = await conn.ExecuteScalarAsync<int>(insertSql, new {
                        ContractNo = request.ContractNo,
                        SubCode = carrierSubCode,
                        VehGroup = effectiveVehGroup,
                        IsLoaded = isLoaded,
                        IsOffloaded = isOffloaded,
                        LoadedDate = loadDate,
                        OffloadedDate = offloadedDate,
                        OffloadWaybill = (request.OffloadWaybill ?? string.Empty).Trim(),
                        LoadWaybill = (request.LoadWaybill ?? string.Empty).Trim(),
                        RegNo = request.RegNo.Trim(),
                        CinvTons = tons,
                        CinvRate = cinvRate,
                        CinvSubt = cinvSubt,
                        SinvTons = tons,
                        SinvRate = sinvRate,
                        SinvSubt = sinvSubt,
                        SinvVat = sinvVat,
                        SinvTotal = sinvTotal,
                        LoadTare = request.LoadTare,
                        LoadGross = request.LoadGross,
                        OffTare = request.OffTare,
                        OffGross = request.OffGross,
                        LoadMass = loadMass,
                        OffMass = offMass,
                        DebCode = Convert.ToString(contract.DEBCODE ?? "").Trim(),
                        CommoditiesNo = contract != null && contract.COMMODITIESNO != null ? Convert.ToInt32(contract.COMMODITIESNO) : 0,
                        LoadCountryNo = (contract != null && contract.LOADCOUNTRYNO != null) ? Convert.ToInt32(contract.LOADCOUNTRYNO) : 0,
                        LoadProvinceNo = (contract != null && contract.LOADPROVINCENO != null) ? Convert.ToInt32(contract.LOADPROVINCENO) : 0,
                        LoadCityNo = (contract != null && contract.LOADCITYNO != null) ? Convert.ToInt32(contract.LOADCITYNO) : 0,
                        LoadingNo = (contract != null && contract.LOADINGNO != null) ? Convert.ToInt32(contract.LOADINGNO) : 0,
                        OffloadCountryNo = (contract != null && contract.OFFLOADCOUNTRYNO != null) ? Convert.ToInt32(contract.OFFLOADCOUNTRYNO) : 0,
                        OffloadProvinceNo = (contract != null && contract.OFFLOADPROVINCENO != null) ? Convert.ToInt32(contract.OFFLOADPROVINCENO) : 0,
                        OffloadCityNo = (contract != null && contract.OFFLOADCITYNO != null) ? Convert.ToInt32(contract.OFFLOADCITYNO) : 0,
                        OffloadingNo = (contract != null && contract.OFFLOADINGNO != null) ? Convert.ToInt32(contract.OFFLOADINGNO) : 0,
                        InvLoading = (contract?.INVLOADING?.ToString() ?? "N"),
                        InvOffloading = (contract?.INVOFFLOADING?.ToString() ?? "N"),
                        InvVat = clientInvVat,
                        CinvVatPerc = vatPerc,
                        SinvVatPerc = vatPerc,
                        Controller = string.IsNullOrWhiteSpace(request.Controller) ? "INTERCOMPANY_API" : request.Controller.Trim(),
                        FleetNo = request.FleetNo?.Trim() ?? string.Empty,
                        Driver = request.Driver?.Trim() ?? string.Empty,
                        TrailerA = request.TrailerA?.Trim() ?? string.Empty,
                        TrailerB = request.TrailerB?.Trim() ?? string.Empty,
                        CorderNo = string.Empty
                    });

                    // ExternalOrderNo is echoed back to the caller but not written to the load
                    // row.
                    return Ok(new {
                        success = true,
                        loadConNo = loadConsignmentId,
                        contractNo = request.ContractNo,
                        externalOrderNo = request.ExternalOrderNo,
                        message = $"Intercompany load #{loadConsignmentId} created successfully in host system."
                    });
                }
            } catch (Exception ex) {
                // The exception message is returned to the caller in the 500 body as well as
                // logged.
                _logger.LogError(ex, "Error creating intercompany load");
                return StatusCode(500, new { success = false, error = ex.Message });
            }
        }
    }
}
