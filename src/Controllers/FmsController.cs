/*
 * Exposes HTTP endpoints that link local diesel orders and depots, read from the dieseltrans and
 * diesel_depots tables through Dapper, to the remote FMS service, and write the remote outcome
 * back locally. Pushing an order stores the returned identifiers on the order row. Cancelling
 * first cancels remotely, then marks the row cancelled, lowers the subcontractor's order balance
 * and optionally archives and audits, all inside one transaction. The two optional services may be
 * null: cancelling then skips archiving and auditing, and the load-invoice sync answers 503. The
 * helpers FirstNonEmpty and Truncate normalise values before they are stored or sent.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/fms")]
public class FmsController : ControllerBase
{
    private readonly ITalnoMexFmsService _fmsService;
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// May be null; CancelOrder then skips archiving and auditing.
    /// </summary>
    private readonly IDieselInvoicingService? _dieselInvoicingService;
    /// <summary>
    /// May be null; PushPendingLoadInvoices then returns 503.
    /// </summary>
    private readonly IIntercompanyLoadService? _intercompanyLoadService;

    public FmsController(
        ITalnoMexFmsService fmsService, 
        DbConnectionFactory dbConnectionFactory,
        IDieselInvoicingService? dieselInvoicingService = null,
        IIntercompanyLoadService? intercompanyLoadService = null)
    {
        _fmsService = fmsService;
        _dbConnectionFactory = dbConnectionFactory;
        _dieselInvoicingService = dieselInvoicingService;
        _intercompanyLoadService = intercompanyLoadService;
    }

    /// <summary>
    /// Returns the first candidate that is not null, empty or whitespace, trimmed, or an empty
    /// string if none qualify. For example, ("", "  AB ", "C") gives "AB".
    /// </summary>
    private static string FirstNonEmpty(params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c))
            {
                return c.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Null becomes an empty string, which is trimmed and then cut to at most maxLen characters.
    /// For example, Truncate(" ABCDEF ", 3) gives "ABC".
    /// </summary>
    private static string Truncate(string value, int maxLen)
    {
        var v = (value ?? string.Empty).Trim();
        return v.Length <= maxLen ? v : v[..maxLen];
    }

    /// <summary>Push a fuel order from Dashboard to TalnoMex FMS.</summary>
    [HttpPost("push-order/{orderNo}")]
    public async Task<IActionResult> PushOrder(int orderNo)
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });

        // A missing order returns 404, but a missing depot below returns 400.
        if (order == null) return NotFound(new { success = false, message = $"Fuel order #{orderNo} not found." });

        // Look up depot
        var depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode", new { DepotCode = order.DEPOTCODE });

        if (depot == null) return BadRequest(new { success = false, message = $"Fuel depot #{order.DEPOTCODE} not found." });

        // Call TalnoMex FMS
        var result = await _fmsService.PushInterCompanyOrderAsync(order, depot);
        
        // If the remote push fails, nothing is written locally.
        if (!result.Success)
        {
            return BadRequest(new { success = false, message = result.Message });
        }

        // Update dieseltrans with remote order IDs
        string remoteOrderNo = Truncate(result.RemoteOrderNo, 100);
        // CRE_INVNO takes the TFN order number, else the FuelU2 order id, else the remote order
        // number, cut to 20 characters.
        string creInvNo = Truncate(FirstNonEmpty(result.TfnOrderNo, result.FuelU2OrderId, result.RemoteOrderNo), 20);
        // A blank OTP becomes null, so the COALESCE in the update keeps the stored tdnotp.
        string? otp = !string.IsNullOrWhiteSpace(result.FuelU2Otp) ? result.FuelU2Otp.Trim() : null;

        // PASTELREF is always overwritten, but CRE_INVNO is set only when it is empty or
        // whitespace, so an existing invoice number survives a repeat push.
        await conn.ExecuteAsync(@"
                UPDATE dieseltrans 
                SET PASTELREF = @PastelRef,
                    CRE_INVNO = CASE WHEN COALESCE(TRIM(CRE_INVNO), '') = '' THEN @CreInvNo ELSE CRE_INVNO END,
                    tdnotp = COALESCE(@Otp, tdnotp),
                    fuelonlinesystem = 'Y' 
                WHERE ODERNO = @OrderNo",
            new
            {
                PastelRef = remoteOrderNo,
                CreInvNo = creInvNo,
                Otp = otp,
                OrderNo = orderNo
            });

        return Ok(new
        {
            success = true,
            message = result.Message,
            remoteOrderNo = result.RemoteOrderNo
        });
    }

    /// <summary>Cancel a pushed fuel order remotely.</summary>
    [HttpPost("cancel-order/{orderNo}")]
    public async Task<IActionResult> CancelOrder(int orderNo, [FromQuery] string cancelUser = "FMS_API")
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        // BeginTransaction below needs an open connection, so it is opened explicitly here.
        if (conn.State != System.Data.ConnectionState.Open)
        {
            conn.Open();
        }

        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });

        if (order == null) return NotFound(new { success = false, message = $"Fuel order #{orderNo} not found." });

        // Look up depot
        var depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode", new { DepotCode = order.DEPOTCODE });

        // The remote reference falls back from PASTELREF to CRE_INVNO and then to the local order
        // number.
        string pastelRef = FirstNonEmpty(
            Convert.ToString(order.PASTELREF ?? ""),
            Convert.ToString(order.CRE_INVNO ?? ""),
            orderNo.ToString());

        // Call TalnoMex API to cancel the order remotely
        bool cancelResult = await _fmsService.CancelInterCompanyOrderAsync(orderNo, pastelRef, depot);
        
        // The remote cancel runs before the local transaction starts, so a remote failure leaves
        // the local row unchanged.
        if (!cancelResult)
        {
            return BadRequest(new { success = false, message = "Failed to cancel remote inter-company order." });
        }

        // A blank cancelUser falls back to FMS_API, and the result is cut to 10 characters.
        var cleanReqUser = Truncate(FirstNonEmpty(cancelUser, "FMS_API"), 10);
        string subCode = Convert.ToString(order.SUBCODE ?? "").Trim();
        decimal orderAmount = Convert.ToDecimal(order.ORDERAMOUNT ?? 0m);
        // Orders with subcode 999999 never reduce a balance.
        var shouldDecreaseInternalBalance = !string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase);

        using var txn = conn.BeginTransaction();

        // Local update to cancel the record in Dashboard
        var affected = await conn.ExecuteAsync(@"
                UPDATE dieseltrans 
                SET CANCELORDER = 'Y', CANCELBY = @CancelBy, CANCELDATE = @Now, CANCELTIME = @Time 
                WHERE ODERNO = @OrderNo AND COALESCE(CANCELORDER, 'N') != 'Y'",
            new 
            { 
                OrderNo = orderNo, 
                CancelBy = cleanReqUser,
                Now = DateTime.Today,
                Time = DateTime.Now.ToString("HH:mm:ss")
            }, transaction: txn);

        if (affected > 0)
        {
            if (shouldDecreaseInternalBalance && !string.IsNullOrWhiteSpace(subCode) && orderAmount > 0)
            {
                // GREATEST keeps the balance at or above zero. For example, a balance of 300 minus
                // an order of 500 gives 0, not -200.
                await conn.ExecuteAsync(@"
                        UPDATE subgeneralinfo
                        SET OrderBalance = GREATEST(0, COALESCE(OrderBalance, 0) - @OrderAmount)
                        WHERE CRNumber = @SubCode;",
                    new { OrderAmount = orderAmount, SubCode = subCode }, transaction: txn);
            }

            // Archiving and auditing reuse the same connection and transaction, so they commit
            // together with the cancellation.
            if (_dieselInvoicingService is not null)
            {
                await _dieselInvoicingService.ArchiveDieselOrderToHistAsync(conn, txn, orderNo, 0);
                await _dieselInvoicingService.LogDieselSystemAuditAsync(
                    conn,
                    txn,
                    "C",
                    "O",
                    orderNo,
                    cleanReqUser,
                    Truncate(pastelRef, 20),
                    "Y",
                    $"Inter-company order #{orderNo} cancelled remotely via FMS API.");
            }
        }

        // The commit also runs when no row was affected, which then commits nothing.
        txn.Commit();
        return Ok(new { success = true, message = $"Inter-company order #{orderNo} cancelled successfully." });
    }

    [HttpPost("push-pending-load-invoices")]
    public async Task<IActionResult> PushPendingLoadInvoices([FromQuery] string? triggeredBy = null)
    {
        if (_intercompanyLoadService is null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { success = false, message = "Intercompany Load Service is not registered." });
        }

        // The triggering user comes from the query string, else the X-User-Code header, else
        // "MANUAL", and is always upper-cased.
        var clean = !string.IsNullOrWhiteSpace(triggeredBy)
            ? triggeredBy.Trim().ToUpperInvariant()
            : Request.Headers.TryGetValue("X-User-Code", out var header) && !string.IsNullOrWhiteSpace(header)
                ? header.ToString().Trim().ToUpperInvariant()
                : "MANUAL";

        // The first argument is fixed to "MANUAL"; only the second varies with the caller. The
        // service result is returned unchanged.
        var result = await _intercompanyLoadService.SyncPendingClientLoadInvoicesAsync("MANUAL", clean);
        return Ok(result);
    }

    /// <summary>Register or update vehicle in FMS for inter-company fueling.</summary>
    [HttpPost("register-vehicle")]
    public async Task<IActionResult> RegisterVehicle([FromBody] RegisterVehicleRequest request)
    {
        // A depot code of zero or less counts as missing.
        if (request == null || string.IsNullOrWhiteSpace(request.RegNo) || request.DepotCode <= 0)
            return BadRequest(new { success = false, message = "regNo and depotCode are required." });

        using var conn = _dbConnectionFactory.CreateConnection();
        var depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode", new { DepotCode = request.DepotCode });

        if (depot == null) return BadRequest(new { success = false, message = $"Depot #{request.DepotCode} not found." });

        // FleetNo defaults to the registration number, and SubCode defaults to an empty string.
        var vehicle = new JalroDexVehicleRegistrationDto
        {
            RegNo = request.RegNo,
            FleetNo = request.FleetNo ?? request.RegNo,
            SubCode = request.SubCode ?? ""
        };

        var result = await _fmsService.RegisterVehicleAsync(vehicle, depot);
        
        if (!result.Success)
            return BadRequest(new { success = false, message = result.Message });

        return Ok(new { success = true, message = result.Message });
    }

    /// <summary>Fetch available depots from the remote FMS instance.</summary>
    [HttpGet("remote-depots/{depotCode}")]
    public async Task<IActionResult> GetRemoteDepots(int depotCode)
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        var depot = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode", new { DepotCode = depotCode });

        if (depot == null) return BadRequest(new { success = false, message = $"Depot #{depotCode} not found." });

        // The count in the response is the Count of the list the remote service returns.
        var result = await _fmsService.GetRemoteDepotsAsync(depot);

        return Ok(new { 
            success = true, 
            count = result.Count,
            data = result
        });
    }
}
