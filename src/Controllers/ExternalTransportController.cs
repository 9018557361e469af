/*
 * Exposes an HTTP API through which an outside carrier system lists open contracts, creates load
 * consignments, reads and cancels them, advances their status, and submits its subcontractor
 * invoice against a client load. Each action opens its own connection from the injected factory
 * and runs inline SQL through Dapper. The status, cancel, status-update and invoice actions can
 * target a named database through the database query parameter. Load creation reads the contract
 * and a price list, derives rates, VAT and masses, provisions the vehicle and trailers, and then
 * inserts a loadcons row. Invoice receipt runs in a fixed order: update the load, post the audit
 * entry and balance change in one transaction, copy the load to loadconshist, then store attached
 * PDFs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Every route sits under api/external/transport, and ApiController gives attribute routing and
    /// automatic model binding for the body DTOs.
    /// </summary>
    [ApiController]
    [Route("api/external/transport")]
    public class ExternalTransportController : ControllerBase
    {
        /// <summary>
        /// Creates the connections: CreateConnection opens the default database, and
        /// CreateConnectionForDatabase opens a database chosen by name.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives the PDF bytes in the invoice action, after a scancsloads row has supplied the
        /// document id.
        /// </summary>
        private readonly ILoadDocumentStorageService _loadDocumentStorage;
        /// <summary>
        /// Errors are logged by the contract, create and invoice actions; the archive and PDF steps
        /// log only warnings and carry on.
        /// </summary>
        private readonly ILogger<ExternalTransportController> _logger;

        /// <summary>
        /// All three dependencies come from dependency injection and are kept for the lifetime of
        /// the request-scoped controller.
        /// </summary>
        public ExternalTransportController(
            DbConnectionFactory dbConnectionFactory,
            ILoadDocumentStorageService loadDocumentStorage,
            ILogger<ExternalTransportController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _loadDocumentStorage = loadDocumentStorage;
            _logger = logger;
        }

        /// <summary>
        /// Both filters are optional and only narrow the result; with neither one, every contract
        /// whose COMPLETED flag is 'N' comes back, sorted by name.
        /// </summary>
        [HttpGet("contracts")]
        public async Task<IActionResult> GetContracts([FromQuery] string? debCode = null, [FromQuery] string? search = null)
        {
            try
            {
                // The connection is disposed when the method returns, whether it returns normally
                // or through the catch.
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Debtor and commodity names come through LEFT JOINs so contracts without a
                // matching client or commodity still appear, with blank names and commodity 0. The
                // debtor codes are trimmed on both sides so padded codes still match.
                var sql = @"
                    SELECT 
                        c.CONTRACTNO AS ContractNo,
                        c.CONTRACTNAME AS ContractName,
                        c.DEBCODE AS DebCode,
                        COALESCE(cl.DEB_NAME, '') AS DebName,
                        COALESCE(c.COMMODITIESNO, 0) AS CommoditiesNo,
                        COALESCE(comm.NAME, '') AS CommodityName,
                        COALESCE(c.SHORTDESC, '') AS ShortDesc
                    FROM contracts c
                    LEFT JOIN clients cl ON TRIM(cl.DEB_CODE) = TRIM(c.DEBCODE)
                    LEFT JOIN commodities comm ON comm.NO = c.COMMODITIESNO
                    WHERE c.COMPLETED = 'N'";

                // Parameters are added only alongside the WHERE fragment that uses them, so the
                // SQL text and the parameter set always stay in step.
                var parameters = new DynamicParameters();

                if (!string.IsNullOrWhiteSpace(debCode))
                {
                    // The column is trimmed in SQL and the value is trimmed in C#, so " D01 " and
                    // "D01" match the same stored code.
                    sql += " AND TRIM(c.DEBCODE) = @DebCode";
                    parameters.Add("DebCode", debCode.Trim());
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    sql += " AND (c.CONTRACTNAME LIKE @Search OR c.SHORTDESC LIKE @Search)";
                    // The term is wrapped in wildcards for a contains match; for example, the
                    // search " bulk " becomes "%bulk%" and matches either the name or the short
                    // description.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                // The ORDER BY has to be appended last because both filters add to the WHERE
                // clause before it.
                sql += " ORDER BY c.CONTRACTNAME ASC;";

                // The rows are read as dynamic, so the JSON property names are the SQL aliases
                // (ContractNo, DebName and so on) exactly as written.
                var contracts = await connection.QueryAsync<dynamic>(sql, parameters);
                var list = contracts.ToList();

                // The count equals the list length; it is returned for convenience and not
                // computed separately.
                return Ok(new { success = true, count = list.Count, contracts = list });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching external transport contracts");
                // The raw exception message is returned to the caller in the response body.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Validates the request, resolves the contract and price, derives every money and mass
        /// figure, provisions the vehicle and trailers, and then inserts one loadcons row and
        /// returns its new number.
        /// </summary>
        [HttpPost("loads")]
        public async Task<IActionResult> CreateLoad([FromBody] ExternalLoadConsignmentRequestDto? request)
        {
            // A body that fails to bind or is null arrives here as null, so it is rejected before
            // any database work.
            if (request == null)
            {
                return BadRequest(new { success = false, message = "Invalid JSON request body." });
            }

            // ContractNo must be positive; zero, which is also the value of an omitted number, is
            // rejected.
            if (request.ContractNo <= 0)
            {
                return BadRequest(new { success = false, message = "Valid ContractNo is required." });
            }

            // Only RegNo is mandatory among the vehicle fields; trailers, fleet number and driver
            // default to empty strings in the insert.
            if (string.IsNullOrWhiteSpace(request.RegNo))
            {
                return BadRequest(new { success = false, message = "Vehicle registration number (regNo) is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Load contract metadata
                var contract = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM contracts WHERE CONTRACTNO = @ContractNo LIMIT 1;", new { ContractNo = request.ContractNo });

                // The contract must exist because its debtor, commodity, location and invoicing
                // flags are copied onto the new load.
                if (contract == null)
                {
                    return NotFound(new { success = false, message = $"Contract #{request.ContractNo} not found." });
                }

                // An omitted LoadedDate binds as DateTime.MinValue, so it falls back to today; any
                // supplied value loses its time part.
                var loadDate = request.LoadedDate > DateTime.MinValue ? request.LoadedDate.Date : DateTime.Today;

                // Fetch price list
                var priceList = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM contract_price_list
                    WHERE CONTRACTNO = @ContractNo
                      AND STARTDATE <= @LoadDate
                      AND ENDDATE >= @LoadDate
                    ORDER BY STARTDATE DESC
                    LIMIT 1;", new { ContractNo = request.ContractNo, LoadDate = loadDate });

                // When no range covers the date, for example a load dated after the last ENDDATE,
                // the price list with the latest STARTDATE is used whatever its range.
                if (priceList == null)
                {
                    // Fallback to the most recent price list available for this contract
                    priceList = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM contract_price_list
                        WHERE CONTRACTNO = @ContractNo
                        ORDER BY STARTDATE DESC
                        LIMIT 1;", new { ContractNo = request.ContractNo });
                }

                // Both rates start at zero, so a contract with no price list at all still produces
                // a load with zero money values.
                decimal cinvRate = 0m;
                decimal sinvRate = 0m;

                if (priceList != null)
                {
                    // Each conversion is wrapped on its own, so a failure leaves that rate at its
                    // earlier value: zero for the cost rate, and zero for the sub rate until the
                    // fallback below. Both upper- and mixed-case column names are tried.
                    try { cinvRate = Convert.ToDecimal(priceList.COSTPRICE ?? priceList.CostPrice ?? 0m); } catch { }
                    try { sinvRate = Convert.ToDecimal(priceList.SUBPRICE ?? priceList.SubPrice ?? cinvRate); } catch { }
                }

                // A missing or non-positive tonnage defaults to 34; the same figure is used for
                // both CINVTONS and SINVTONS.
                decimal tons = request.Tons > 0 ? request.Tons : 34.0m;

                // Worked example: 30 tons at a cost rate of 100 gives 3000.00, rounded to two
                // decimals.
                decimal cinvSubt = Math.Round(tons * cinvRate, 2);
                // A zero or negative sub rate is replaced by the cost rate, so with SUBPRICE 0 and
                // COSTPRICE 100 both subtotals come out at 3000.00 for 30 tons.
                sinvRate = sinvRate > 0 ? sinvRate : cinvRate;
                decimal sinvSubt = Math.Round(tons * sinvRate, 2);

                decimal vatPerc = 15.0m;
                // A null INVVAT is read as "N", and the value is normalised to upper case and
                // trimmed before it is compared and stored as the load's INVVAT.
                string clientInvVat = (contract.INVVAT ?? "N").ToString()!.ToUpperInvariant().Trim();
                // A contract flagged INVVAT 'Y' gets a zero VAT percentage; every other value
                // keeps 15 percent.
                if (clientInvVat == "Y")
                {
                    vatPerc = 0m;
                }

                // With a sub subtotal of 3000.00 at 15 percent, VAT is 450.00 and the total is
                // 3450.00; with INVVAT 'Y', VAT is 0.00 and the total stays 3000.00.
                decimal sinvVat = Math.Round(sinvSubt * (vatPerc / 100m), 2);
                decimal sinvTotal = sinvSubt + sinvVat;

                // A missing offload date, or one equal to DateTime.MinValue, is stored as NULL
                // rather than as the minimum date.
                DateTime? offloadedDate = request.OffloadedDate.HasValue && request.OffloadedDate.Value > DateTime.MinValue ? request.OffloadedDate.Value : null;

                // Tare / Gross / Mass parameters
                decimal loadMass = request.LoadMass > 0 ? request.LoadMass : (request.LoadGross - request.LoadTare > 0 ? request.LoadGross - request.LoadTare : tons);
                // Offload mass follows the same three-step choice as load mass, using the offload
                // fields.
                decimal offMass = request.OffMass > 0 ? request.OffMass : (request.OffGross - request.OffTare > 0 ? request.OffGross - request.OffTare : tons);

                // A blank SubCode falls back to "CARRIER", and the same value owns the vehicle,
                // the trailers and the load.
                string carrierSubCode = !string.IsNullOrWhiteSpace(request.SubCode) ? request.SubCode.Trim() : "CARRIER";

                string isLoaded = request.OffloadedDate.HasValue ? "Y" : "N";
                string isOffloaded = request.OffloadedDate.HasValue ? "Y" : "N";

                // Provision missing vehicles/trailers automatically as subcontractor assets
                await Services.VehicleProvisioningHelper.EnsureSubcontractorVehicleExistsAsync(connection, request.RegNo, request.FleetNo, carrierSubCode);

                // A trailer is provisioned only when given; the last argument is 1 for trailer A
                // and 2 for trailer B.
                if (!string.IsNullOrWhiteSpace(request.TrailerA))
                {
                    await Services.VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(connection, request.TrailerA, null, carrierSubCode, null, null, 1);
                }

                if (!string.IsNullOrWhiteSpace(request.TrailerB))
                {
                    await Services.VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(connection, request.TrailerB, null, carrierSubCode, null, null, 2);
                }

                // New loads start allocated, not received, not invoiced, not cancelled and not
                // sent. ALLOCATEDDATE and LOADCREATE use the database's current date, and the
                // trailing SELECT LAST_INSERT_ID() returns the generated key from the same batch.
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
                        FLEETNO, DRIVER, TRAILERA, TRAILERB, CORDERNO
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
                        @FleetNo, @Driver, @TrailerA, @TrailerB, @CorderNo
                    );
                    SELECT LAST_INSERT_ID();";

                // ExecuteScalarAsync reads the single value produced by the trailing SELECT, which
                // is the new load number.
                int newLoadConNo = await connection.ExecuteScalarAsync<int>(insertSql, new
                {
                    ContractNo = request.ContractNo,
                    SubCode = carrierSubCode,
                    IsLoaded = isLoaded,
                    IsOffloaded = isOffloaded,
                    LoadedDate = loadDate,
                    OffloadedDate = offloadedDate,
                    OffloadWaybill = request.OffloadWaybill?.Trim() ?? string.Empty,
                    LoadWaybill = request.LoadWaybill?.Trim() ?? string.Empty,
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
                    CommoditiesNo = Convert.ToInt32(contract.COMMODITIESNO ?? 0),
                    LoadCountryNo = Convert.ToInt32(contract.LOADCOUNTRYNO ?? 0),
                    LoadProvinceNo = Convert.ToInt32(contract.LOADPROVINCENO ?? 0),
                    LoadCityNo = Convert.ToInt32(contract.LOADCITYNO ?? 0),
                    LoadingNo = Convert.ToInt32(contract.LOADINGNO ?? 0),
                    OffloadCountryNo = Convert.ToInt32(contract.OFFLOADCOUNTRYNO ?? 0),
                    OffloadProvinceNo = Convert.ToInt32(contract.OFFLOADPROVINCENO ?? 0),
                    OffloadCityNo = Convert.ToInt32(contract.OFFLOADCITYNO ?? 0),
                    OffloadingNo = Convert.ToInt32(contract.OFFLOADINGNO ?? 0),
                    InvLoading = Convert.ToString(contract.INVLOADING ?? "N"),
                    InvOffloading = Convert.ToString(contract.INVOFFLOADING ?? "N"),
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

                // ExternalOrderNo is echoed back from the request so the caller can match the
                // response; it is not written to the load row.
                return Ok(new ExternalLoadConsignmentResponseDto
                {
                    Success = true,
                    LoadConNo = newLoadConNo,
                    ContractNo = request.ContractNo,
                    ExternalOrderNo = request.ExternalOrderNo,
                    Message = $"Load consignment #{newLoadConNo} created successfully."
                });
            }
            catch (Exception ex)
            {
                // The contract number is logged as a structured property so failures can be traced
                // per contract.
                _logger.LogError(ex, "Error creating external load consignment for contract #{ContractNo}", request.ContractNo);
                return StatusCode(500, new { success = false, message = "Failed to create consignment: " + ex.Message });
            }
        }

        /// <summary>
        /// Reads a fixed set of status, vehicle and invoice columns for one load; a missing id
        /// gives 404.
        /// </summary>
        [HttpGet("loads/{id}")]
        public async Task<IActionResult> GetLoadStatus(int id, [FromQuery] string? database = null)
        {
            try
            {
                // A non-blank database query value is trimmed and passed to the factory to open
                // that database instead of the default one.
                using var connection = !string.IsNullOrWhiteSpace(database)
                    ? _dbConnectionFactory.CreateConnectionForDatabase(database.Trim())
                    : _dbConnectionFactory.CreateConnection();

                var load = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT LOADCONNO, CONTRACTNO, SUBCODE, ALLOCATED, LOADED, OFFLOADED, RECEIVED,
                           LOADEDDATE, OFFLOADEDDATE, REGNO, FLEETNO, DRIVER, TRAILERA, TRAILERB,
                           CINVTONS, LOADWAYBILL, OFFLOADWAYBILL, CORDERNO, CANCEL, CINVOICED, MLREADY
                    FROM loadcons
                    WHERE LOADCONNO = @Id
                    LIMIT 1;", new { Id = id });

                if (load == null)
                {
                    return NotFound(new { success = false, message = $"Load #{id} not found." });
                }

                // The dynamic row is serialised as-is, so the JSON property names follow the
                // selected column names.
                return Ok(new { success = true, load });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Cancels a load that has not progressed: it must exist, must not already be cancelled,
        /// and must not be loaded, offloaded, customer-invoiced or marked MLREADY.
        /// </summary>
        [HttpPost("loads/{id}/cancel")]
        public async Task<IActionResult> CancelLoad(int id, [FromBody] ExternalLoadCancelRequestDto? payload, [FromQuery] string? database = null)
        {
            try
            {
                using var connection = !string.IsNullOrWhiteSpace(database)
                    ? _dbConnectionFactory.CreateConnectionForDatabase(database.Trim())
                    : _dbConnectionFactory.CreateConnection();

                // The payload is optional; without it the reason and user fall back to fixed
                // defaults.
                string reason = payload?.Reason ?? "Cancelled by originating carrier";
                string cancelUser = payload?.User ?? "EXTERNAL_API";

                // 1. Verify if load exists
                var load = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT LOADCONNO, LOADED, OFFLOADED, CINVOICED, MLREADY, CANCEL
                    FROM loadcons
                    WHERE LOADCONNO = @Id
                    LIMIT 1;", new { Id = id });

                if (load == null)
                {
                    return NotFound(new { success = false, message = $"Load #{id} not found." });
                }

                // 2. Check if already cancelled
                string currentCancelStatus = Convert.ToString(load.CANCEL ?? "N").Trim().ToUpperInvariant();
                // A repeat cancel returns success without writing again, so the original cancel
                // date, user and reason are kept.
                if (currentCancelStatus == "Y")
                {
                    return Ok(new { success = true, message = $"Load #{id} is already cancelled." });
                }

                // 3. Check business rule checks: not offloaded, not loaded/invoiced
                string loaded = Convert.ToString(load.LOADED ?? "N").Trim().ToUpperInvariant();
                string offloaded = Convert.ToString(load.OFFLOADED ?? "N").Trim().ToUpperInvariant();
                string cinvoiced = Convert.ToString(load.CINVOICED ?? "N").Trim().ToUpperInvariant();
                string mlready = Convert.ToString(load.MLREADY ?? "N").Trim().ToUpperInvariant();

                // The checks run in this order, so a load that is both loaded and invoiced reports
                // the Loaded reason.
                if (loaded == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel load #{id}: Load is marked as Loaded." });
                }
                if (offloaded == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel load #{id}: Load is marked as Offloaded." });
                }
                if (cinvoiced == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel load #{id}: Load has already been Customer Invoiced." });
                }
                if (mlready == "Y")
                {
                    return BadRequest(new { success = false, message = $"Cannot cancel load #{id}: Load is marked as Ready to Invoice (MLREADY)." });
                }

                // 4. Perform Cancellation
                var affected = await connection.ExecuteAsync(@"
                    UPDATE loadcons
                    SET CANCEL = 'Y', 
                        CANCELDATE = @Now,
                        CANCELBY = @CancelBy,
                        CANCELREASON = @Reason
                    WHERE LOADCONNO = @Id;", new
                {
                    Id = id,
                    Now = DateTime.UtcNow.Date,
                    CancelBy = cancelUser,
                    Reason = reason
                });

                // When no row is changed here, the caller gets the same 404 as when the lookup
                // found nothing.
                if (affected == 0)
                {
                    return NotFound(new { success = false, message = $"Load #{id} not found." });
                }

                return Ok(new { success = true, message = $"Load #{id} has been cancelled." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Offloaded takes precedence over Loaded; when neither flag is set, nothing is written but
        /// success is still returned.
        /// </summary>
        [HttpPut("loads/{id}/status")]
        public async Task<IActionResult> UpdateLoadStatus(int id, [FromBody] ExternalLoadStatusUpdateRequestDto? request, [FromQuery] string? database = null)
        {
            if (request == null)
            {
                return BadRequest("Invalid status update payload.");
            }

            try
            {
                using var connection = !string.IsNullOrWhiteSpace(database)
                    ? _dbConnectionFactory.CreateConnectionForDatabase(database.Trim())
                    : _dbConnectionFactory.CreateConnection();

                // Offloading also marks the load as loaded. COALESCE keeps an offload date already
                // stored, so a repeat call does not move it.
                if (request.Offloaded)
                {
                    // Neither update checks how many rows changed, so the response is the same
                    // whether or not the id exists.
                    await connection.ExecuteAsync(@"
                        UPDATE loadcons
                        SET OFFLOADED = 'Y',
                            LOADED = 'Y',
                            OFFLOADEDDATE = COALESCE(OFFLOADEDDATE, @OffloadedDate)
                        WHERE LOADCONNO = @Id;",
                        new { Id = id, OffloadedDate = request.OffloadedDate ?? DateTime.Today });
                }
                else if (request.Loaded)
                {
                    // The WHERE clause skips rows already set to 'Y', so a repeat Loaded call
                    // changes nothing.
                    await connection.ExecuteAsync(@"
                        UPDATE loadcons
                        SET LOADED = 'Y'
                        WHERE LOADCONNO = @Id AND (LOADED IS NULL OR LOADED != 'Y');",
                        new { Id = id });
                }

                return Ok(new { success = true, message = $"Load #{id} status updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Matches a carrier invoice to a client load, writes the invoice figures onto it, posts an
        /// audit entry and balance change once per invoice and account, archives the load, and
        /// stores any attached PDFs.
        /// </summary>
        [HttpPost("invoices/receive-subcontractor-invoice")]
        public async Task<IActionResult> ReceiveSubcontractorInvoice([FromBody] ReceiveSubcontractorInvoiceRequestDto? request, [FromQuery] string? database = null)
        {
            if (request == null)
            {
                return BadRequest(new ReceiveSubcontractorInvoiceResponseDto { Success = false, Message = "Invalid JSON request payload." });
            }

            // CorderNo and InvoiceNo are both required because they drive the load lookup and the
            // duplicate-invoice checks below.
            if (string.IsNullOrWhiteSpace(request.CorderNo))
            {
                return BadRequest(new ReceiveSubcontractorInvoiceResponseDto { Success = false, Message = "CorderNo (client load reference) is required." });
            }

            if (string.IsNullOrWhiteSpace(request.InvoiceNo))
            {
                return BadRequest(new ReceiveSubcontractorInvoiceResponseDto { Success = false, Message = "InvoiceNo is required." });
            }

            try
            {
                using var connection = !string.IsNullOrWhiteSpace(database)
                    ? _dbConnectionFactory.CreateConnectionForDatabase(database.Trim())
                    : _dbConnectionFactory.CreateConnection();

                // The reference can be either a client order number or a load number written as
                // text.
                string corderRef = request.CorderNo.Trim();
                
                // 1. Find client load by CORDERNO or LOADCONNO
                var load = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT LOADCONNO, CONTRACTNO, SUBCODE, ALLOCATED, LOADED, OFFLOADED, RECEIVED,
                           SINVOICED, SINVOICENO, CORDERNO, CANCEL, REGNO, DEBCODE
                    FROM loadcons
                    WHERE CORDERNO = @CorderNo OR CAST(LOADCONNO AS CHAR) = @CorderNo
                    ORDER BY LOADCONNO DESC
                    LIMIT 1;", new { CorderNo = corderRef });

                if (load == null)
                {
                    return NotFound(new ReceiveSubcontractorInvoiceResponseDto { Success = false, Message = $"Load matching reference '{corderRef}' was not found in the client system." });
                }

                int clientLoadConNo = Convert.ToInt32(load.LOADCONNO);

                // Check CANCEL
                string cancelStatus = load.CANCEL?.ToString()?.ToUpperInvariant()?.Trim() ?? "N";
                if (cancelStatus == "Y")
                {
                    return BadRequest(new ReceiveSubcontractorInvoiceResponseDto { 
                        Success = false, 
                        ClientLoadConNo = clientLoadConNo,
                        Message = $"Client load #{clientLoadConNo} is marked as CANCELLED." 
                    });
                }

                // 2. Update ownership to carrier's SubCode
                string carrierSubCode = !string.IsNullOrWhiteSpace(request.SubCode) ? request.SubCode.Trim() : "CARRIER";
                // An omitted InvoiceDate binds as MinValue and falls back to today; it also sets
                // the default posting period below.
                DateTime invDate = request.InvoiceDate > DateTime.MinValue ? request.InvoiceDate.Date : DateTime.Today;

                // The invoice figures are always overwritten and the load is marked invoiced,
                // received and scanned. The waybill, docket, mass and vehicle fields change only
                // when the request gives a non-blank text or a positive number, so blanks or zeros
                // leave the stored values untouched.
                string updateLoadSql = @"
                    UPDATE loadcons
                    SET SUBCODE = @SubCode,
                        SINVOICENO = @InvoiceNo,
                        SINVOICEDDATE = @InvoiceDate,
                        SINVTONS = @Tons,
                        SINVRATE = @Rate,
                        SINVSUBT = @Subtotal,
                        SINVVATPERC = @VatPerc,
                        SINVVAT = @Vat,
                        SINVTOTAL = @Total,
                        SINVOICED = 'Y',
                        RECEIVED = 'Y',
                        RECEIVEDDATE = CURDATE(),
                        OFFLOADWAYBILL = CASE WHEN TRIM(COALESCE(@OffloadWaybill, '')) <> '' THEN @OffloadWaybill ELSE OFFLOADWAYBILL END,
                        LOADWAYBILL = CASE WHEN TRIM(COALESCE(@LoadWaybill, '')) <> '' THEN @LoadWaybill ELSE LOADWAYBILL END,
                        DOCKETNO = CASE WHEN TRIM(COALESCE(@DocketNo, '')) <> '' THEN @DocketNo ELSE DOCKETNO END,
                        LOADTARE = CASE WHEN @LoadTare > 0 THEN @LoadTare ELSE LOADTARE END,
                        LOADGROSS = CASE WHEN @LoadGross > 0 THEN @LoadGross ELSE LOADGROSS END,
                        OFFTARE = CASE WHEN @OffTare > 0 THEN @OffTare ELSE OFFTARE END,
                        OFFGROSS = CASE WHEN @OffGross > 0 THEN @OffGross ELSE OFFGROSS END,
                        LOADMASS = CASE WHEN @LoadMass > 0 THEN @LoadMass ELSE LOADMASS END,
                        OFFMASS = CASE WHEN @OffMass > 0 THEN @OffMass ELSE OFFMASS END,
                        REGNO = CASE WHEN TRIM(COALESCE(@RegNo, '')) <> '' THEN @RegNo ELSE REGNO END,
                        FLEETNO = CASE WHEN TRIM(COALESCE(@FleetNo, '')) <> '' THEN @FleetNo ELSE FLEETNO END,
                        FILESCANNED = 'Y',
                        SCANNEDDATE = CURDATE()
                    WHERE LOADCONNO = @ClientLoadConNo;";

                // Money values are stored exactly as sent; nothing here recomputes or cross-checks
                // Subtotal, Vat and Total.
                await connection.ExecuteAsync(updateLoadSql, new
                {
                    ClientLoadConNo = clientLoadConNo,
                    SubCode = carrierSubCode,
                    InvoiceNo = request.InvoiceNo.Trim(),
                    InvoiceDate = invDate,
                    Tons = request.Tons,
                    Rate = request.Rate,
                    Subtotal = request.Subtotal,
                    VatPerc = request.VatPerc,
                    Vat = request.Vat,
                    Total = request.Total,
                    OffloadWaybill = request.OffloadWaybill?.Trim() ?? string.Empty,
                    LoadWaybill = request.LoadWaybill?.Trim() ?? string.Empty,
                    DocketNo = request.DocketNo?.Trim() ?? string.Empty,
                    LoadTare = request.LoadTare,
                    LoadGross = request.LoadGross,
                    OffTare = request.OffTare,
                    OffGross = request.OffGross,
                    LoadMass = request.LoadMass,
                    OffMass = request.OffMass,
                    RegNo = request.RegNo?.Trim() ?? string.Empty,
                    FleetNo = request.FleetNo?.Trim() ?? string.Empty
                });

                // 3. Create AP audit transaction (unallocated invoice) if not present
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();
                using var auditTx = connection.BeginTransaction();
                // The count runs inside the transaction with FOR UPDATE, so matching audit rows
                // are locked until commit while the check and insert run.
                int existingInv = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM audittrans
                    WHERE TRANTYPE = 'CI' AND TRANNO = @InvoiceNo AND ACCOUNT = @SubCode FOR UPDATE;", new
                {
                    InvoiceNo = request.InvoiceNo.Trim(),
                    SubCode = carrierSubCode
                }, auditTx);

                // Posting happens only once per invoice number and account, and only for a
                // positive total; a resubmitted invoice still updates the load above but skips
                // posting.
                if (existingInv == 0 && request.Total > 0)
                {
                    // The default period is the invoice date's year and month as six digits; a
                    // non-blank curr_period in systemdefaults replaces it.
                    string period = invDate.ToString("yyyyMM");
                    try
                    {
                        var sysPeriod = await connection.ExecuteScalarAsync<string>(@"
                            SELECT COALESCE(curr_period, '') FROM systemdefaults LIMIT 1;", transaction: auditTx);
                        if (!string.IsNullOrWhiteSpace(sysPeriod))
                        {
                            period = sysPeriod.Trim();
                        }
                    }
                    catch { }

                    // The expense GL code depends only on whether VAT is positive.
                    string expGl = request.Vat > 0 ? "EXPCNTRL" : "EXPNVAT";

                    // The header row carries the total as credit and as balance due, and links
                    // back to the client load; LAST_INSERT_ID returns its key for the detail
                    // lines.
                    int ciAuditNo = await connection.ExecuteScalarAsync<int>(@"
                        INSERT INTO audittrans (
                            TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                            DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                            LOADDIESELORDER, FINCODE, FULLPAID, SYSTEMTYPE, SYSTEMDATETIME, BALANCEDUE
                        ) VALUES (
                            'CI', @InvoiceNo, @SubCode, @InvoiceDate, @Period, 'INTERCOMPANY',
                            0.00, @Total, @Subtotal, @Vat, @Tons, @Rate,
                            @ClientLoadConNo, @ExpGl, 'N', 1, NOW(), @Total
                        );
                        SELECT LAST_INSERT_ID();", new
                    {
                        InvoiceNo = request.InvoiceNo.Trim(),
                        SubCode = carrierSubCode,
                        InvoiceDate = invDate,
                        Period = period,
                        Total = request.Total,
                        Subtotal = request.Subtotal,
                        Vat = request.Vat,
                        Tons = request.Tons,
                        Rate = request.Rate,
                        ClientLoadConNo = clientLoadConNo,
                        ExpGl = expGl
                    }, auditTx);

                    // Detail lines are written only when a header key came back. They balance only
                    // when Subtotal plus Vat equals Total; for example, Subtotal 1000, Vat 150 and
                    // Total 1150 give a credit of 1150 against debits of 150 and 1000.
                    if (ciAuditNo > 0)
                    {
                        // Credit Control (AP control)
                        await connection.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, 'CREDCONTROL', 0, @Credit);", new
                        {
                            AuditNo = ciAuditNo,
                            Credit = request.Total
                        }, auditTx);

                        // Debit VAT input
                        if (request.Vat > 0)
                        {
                            await connection.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, 'VATIN', @Vat, 0);", new
                            {
                                AuditNo = ciAuditNo,
                                Vat = request.Vat
                            }, auditTx);
                        }

                        // Debit Expense
                        if (request.Subtotal > 0)
                        {
                            await connection.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, @ExpGl, @Subtotal, 0);", new
                            {
                                AuditNo = ciAuditNo,
                                ExpGl = expGl,
                                Subtotal = request.Subtotal
                            }, auditTx);
                        }
                    }

                    // Update subcontractor current balance
                    await connection.ExecuteAsync(@"
                        UPDATE subgeneralinfo
                        SET CURRENTBALANCE = COALESCE(CURRENTBALANCE, 0) + @Total
                        WHERE CRNUMBER = @SubCode;", new
                    {
                        Total = request.Total,
                        SubCode = carrierSubCode
                    }, auditTx);
                }

                // The commit also runs when nothing was posted, which releases the row locks taken
                // by the count.
                auditTx.Commit();

                // 4. Archive load to loadconshist table safely
                try
                {
                    // Lists insertable loadconshist columns, leaving out AUTONO and generated
                    // columns, which cannot be given values in an INSERT.
                    var common_cols_resp = await connection.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'loadconshist' 
                          AND COLUMN_NAME != 'AUTONO'
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);");
                    
                    var histCols = common_cols_resp.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                    
                    // The same list for loadcons; only names present in both tables are copied, so
                    // columns that exist in only one of the tables do not break the copy.
                    var lc_cols_resp = await connection.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'loadcons'
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);");
                    
                    var loadconsCols = lc_cols_resp.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                    
                    // Names are matched without regard to case, because INFORMATION_SCHEMA may
                    // return them in a different case from the code.
                    var commonCols = histCols.Intersect(loadconsCols, System.StringComparer.OrdinalIgnoreCase).ToList();
                    
                    if (commonCols.Any())
                    {
                        // A history row already holding this load and invoice number stops a
                        // second copy when the same invoice is submitted again.
                        int archived = await connection.ExecuteScalarAsync<int>(@"
                            SELECT COUNT(*) FROM loadconshist
                            WHERE LOADCONNO = @LoadNo AND TRIM(COALESCE(SINVOICENO, '')) = @InvoiceNo;", new
                        {
                            LoadNo = clientLoadConNo,
                            InvoiceNo = request.InvoiceNo.Trim()
                        });

                        if (archived == 0)
                        {
                            // Each column name is backtick-quoted because the names come straight
                            // from the schema.
                            string colsStr = string.Join(", ", commonCols.Select(c => $"`{c}`"));
                            // The copied row keeps the load's sub-invoice data, but DEBCODE and
                            // the customer-invoice fields are replaced with blank or 'N' values
                            // and CINVOICEDDATE with NULL.
                            string selectCols = string.Join(", ", commonCols.Select(c => {
                                if (c.Equals("DEBCODE", StringComparison.OrdinalIgnoreCase)) return "'' AS `DEBCODE`";
                                if (c.Equals("CINVOICED", StringComparison.OrdinalIgnoreCase)) return "'N' AS `CINVOICED`";
                                if (c.Equals("CINVOICENO", StringComparison.OrdinalIgnoreCase)) return "'' AS `CINVOICENO`";
                                if (c.Equals("CINVOICEDDATE", StringComparison.OrdinalIgnoreCase)) return "NULL AS `CINVOICEDDATE`";
                                if (c.Equals("LINKEDINV", StringComparison.OrdinalIgnoreCase)) return "'N' AS `LINKEDINV`";
                                return $"`{c}`";
                            }));

                            // The history row is copied from the loadcons row as it stands after
                            // the update above, so it includes the new invoice figures.
                            string insertHistSql = $@"INSERT INTO loadconshist ({colsStr}) SELECT {selectCols} FROM loadcons WHERE LOADCONNO = @LoadNo;";
                            await connection.ExecuteAsync(insertHistSql, new { LoadNo = clientLoadConNo });
                        }
                    }
                }
                catch (Exception histEx)
                {
                    // An archive failure only logs a warning; the invoice has already been posted,
                    // and the request goes on to store documents.
                    _logger.LogWarning(histEx, "Failed to archive client load #{ClientLoadConNo} to loadconshist", clientLoadConNo);
                }

                // 5. Store attached PDF documents in ScanCSLoads
                int documentsStored = 0;

                // A. Tax Invoice Document
                if (!string.IsNullOrWhiteSpace(request.InvoicePdfBase64))
                {
                    try
                    {
                        // Invalid base64 throws here and is caught below, so a bad PDF skips only
                        // itself.
                        byte[] pdfBytes = Convert.FromBase64String(request.InvoicePdfBase64);
                        // Without a file name, the title is built from the trimmed invoice number
                        // with a fixed _TaxInvoice.pdf suffix.
                        string invTitle = !string.IsNullOrWhiteSpace(request.InvoicePdfFileName) ? request.InvoicePdfFileName.Trim() : $"{request.InvoiceNo.Trim()}_TaxInvoice.pdf";
                        
                        // The scancsloads row is inserted first because its generated id keys the
                        // stored document. If the upload later throws, this row is not removed.
                        int docId = await connection.ExecuteScalarAsync<int>(@"
                            INSERT INTO scancsloads (SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME)
                            VALUES (1, @ClientLoadConNo, CURDATE(), @DisplayName);
                            SELECT LAST_INSERT_ID();", new { ClientLoadConNo = clientLoadConNo, DisplayName = invTitle });

                        if (docId > 0)
                        {
                            // The open connection is passed to the storage service so the upload
                            // runs on the same connection as the row it refers to.
                            await _loadDocumentStorage.UploadLoadDocumentWithConnectionAsync(connection, docId, clientLoadConNo, invTitle, pdfBytes);
                            documentsStored++;
                        }
                    }
                    catch (Exception pdfEx)
                    {
                        _logger.LogWarning(pdfEx, "Failed to store Tax Invoice PDF for client load #{ClientLoadConNo}", clientLoadConNo);
                    }
                }

                // B. Additional Attached Documents
                if (request.Documents != null && request.Documents.Any())
                {
                    // Documents are processed one at a time, so a failure in one is logged and the
                    // loop moves on to the next.
                    foreach (var doc in request.Documents)
                    {
                        // Entries without content are skipped silently and not counted.
                        if (string.IsNullOrWhiteSpace(doc.Base64Content)) continue;
                        
                        try
                        {
                            byte[] pdfBytes = Convert.FromBase64String(doc.Base64Content);
                            // The name is chosen in order: display name, then file name, then a
                            // generated Doc_ name built from the current tick count.
                            string fileName = !string.IsNullOrWhiteSpace(doc.DisplayName) ? doc.DisplayName.Trim() : (!string.IsNullOrWhiteSpace(doc.FileName) ? doc.FileName.Trim() : $"Doc_{DateTime.Now.Ticks}.pdf");
                            
                            int docId = await connection.ExecuteScalarAsync<int>(@"
                                INSERT INTO scancsloads (SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME)
                                VALUES (@ScanType, @ClientLoadConNo, CURDATE(), @DisplayName);
                                SELECT LAST_INSERT_ID();", new { ScanType = doc.ScanType > 0 ? doc.ScanType : 1, ClientLoadConNo = clientLoadConNo, DisplayName = fileName });

                            if (docId > 0)
                            {
                                await _loadDocumentStorage.UploadLoadDocumentWithConnectionAsync(connection, docId, clientLoadConNo, fileName, pdfBytes);
                                documentsStored++;
                            }
                        }
                        catch (Exception docEx)
                        {
                            // The log records the document's DisplayName as sent, which may be
                            // blank even though a fallback name was stored.
                            _logger.LogWarning(docEx, "Failed to store attached doc '{DocName}' for client load #{ClientLoadConNo}", doc.DisplayName, clientLoadConNo);
                        }
                    }
                }

                // Success is returned even when some documents failed; DocumentsStored tells the
                // caller how many were actually saved.
                return Ok(new ReceiveSubcontractorInvoiceResponseDto
                {
                    Success = true,
                    ClientLoadConNo = clientLoadConNo,
                    InvoiceNo = request.InvoiceNo.Trim(),
                    DocumentsStored = documentsStored,
                    Message = $"Subcontractor invoice {request.InvoiceNo.Trim()} processed successfully for client load #{clientLoadConNo}. ({documentsStored} documents stored)."
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing receive-subcontractor-invoice for CorderNo '{CorderNo}'", request.CorderNo);
                // An exception here can come after the load update or the committed audit posting,
                // so those changes may already be in place when the 500 is returned.
                return StatusCode(500, new ReceiveSubcontractorInvoiceResponseDto { Success = false, Message = "Error processing subcontractor invoice: " + ex.Message });
            }
        }
    }
}
