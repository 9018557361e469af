using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Forecourt;

namespace JALRODEX.Terminal.Api.Controllers;

public class BookWashRequest
{
    public string VehicleReg { get; set; } = string.Empty;
    public int ServiceTypeId { get; set; }
    public string? TransporterName { get; set; }
    public string? AttendantName { get; set; }
    public int BayNumber { get; set; } = 1;
}

public class UpdateWashStatusRequest
{
    public int JobId { get; set; }
    public int OrderNo { get; set; }
    public string Status { get; set; } = "IN_WASH";
}

[ApiController]
[Route("api/[controller]")]
public class YardController : ControllerBase
{
    private readonly CloudRepository _cloudRepo;
    private readonly LocalSqliteRepository _localRepo;
    private readonly LocalSyncHostedService _syncService;
    private readonly CloudDbSettings _dbSettings;

    public YardController(CloudRepository cloudRepo, LocalSqliteRepository localRepo, LocalSyncHostedService syncService, CloudDbSettings dbSettings)
    {
        _cloudRepo = cloudRepo;
        _localRepo = localRepo;
        _syncService = syncService;
        _dbSettings = dbSettings;
    }

    [HttpGet("visits")]
    public async Task<ActionResult> GetVisits()
    {
        // Depot settings come from the cloud when it is reachable, otherwise from the local copy,
        // so fees can still be computed offline.
        var depot = await _syncService.ExecuteWithOfflineFallbackAsync(
            () => _cloudRepo.GetDepotSettingsAsync(_dbSettings.DepotCode),
            () => _localRepo.GetDepotSettingsOfflineAsync()
        );

        var visitsLocal = await _localRepo.GetYardVisitsAsync();
        // One timestamp is taken for the whole list, so every visit's fee is measured against the
        // same instant.
        var now = DateTime.Now;

        var result = visitsLocal.Select(v => {
            var feeCalc = YardPolicyEngine.CalculateFee(v, depot, now);
            // Green applies only to Parking visits of two hours or less. For example, a 1.5 h
            // Parking visit is green, a 1.5 h visit for any other purpose is yellow, 5.5 h is
            // blue, and 12.1 h is red.
            var urgency = v.TotalStayHours <= 2 && v.Purpose == VisitPurpose.Parking ? "green" :
                          v.TotalStayHours <= 5 ? "yellow" :
                          v.TotalStayHours <= 12 ? "blue" : "red";

            return new {
                v.VisitId,
                v.VehicleReg,
                v.DriverName,
                v.TransporterName,
                v.Purpose,
                PurposeDescription = v.PurposeDescription,
                ArrivalTime = v.ArrivalTime.ToString("yyyy-MM-dd HH:mm:ss"),
                TotalStayHours = Math.Round(v.TotalStayHours, 1),
                FacilityFee = feeCalc.amount,
                RiskLevel = feeCalc.descriptor,
                TotalAmountDue = feeCalc.amount + v.PenaltyFee,
                UrgencyColor = urgency,
                v.BreakdownTargetReg,
                v.BreakdownNature,
                v.IsCleared,
                v.ReceiptNumber,
                ExitValidUntil = v.ExitValidUntil?.ToString("HH:mm")
            };
        });

        return Ok(result);
    }

    [HttpPost("check-in")]
    public async Task<ActionResult> CheckIn([FromBody] CheckInRequest req)
    {
        // Whitespace-only registrations are rejected along with null and empty ones.
        if (string.IsNullOrWhiteSpace(req.VehicleReg))
            return BadRequest(new { Error = "Vehicle registration is required." });

        var visit = new YardVisit
        {
            VehicleReg = req.VehicleReg.Trim().ToUpperInvariant(),
            DriverName = req.DriverName?.Trim() ?? "Driver",
            TransporterName = req.TransporterName?.Trim() ?? "General Transporter",
            Purpose = req.Purpose,
            ArrivalTime = DateTime.Now,
            BreakdownTargetReg = req.BreakdownTargetReg?.Trim().ToUpperInvariant() ?? "",
            BreakdownNature = req.BreakdownNature?.Trim() ?? ""
        };

        var createdVisit = await _localRepo.CheckInYardVisitAsync(visit, enqueueOutbox: true);
        return Ok(new { Success = true, VisitId = createdVisit.VisitId, Message = $"Checked in {createdVisit.VehicleReg} at {createdVisit.ArrivalTime:HH:mm}." });
    }

    [HttpPost("check-in-walkin")]
    public async Task<ActionResult> CheckInWalkIn()
    {
        // Every walk-in gets this same registration. A registration lookup in ValidateExit
        // therefore returns the first such visit it finds.
        var visit = new YardVisit
        {
            VehicleReg = "PEDESTRIAN",
            DriverName = "Walk-in Driver",
            TransporterName = "Facility (Shower/Canteen)",
            Purpose = VisitPurpose.Parking,
            ArrivalTime = DateTime.Now
        };

        var createdVisit = await _localRepo.CheckInYardVisitAsync(visit, enqueueOutbox: true);
        return Ok(new { Success = true, VisitId = createdVisit.VisitId, Message = "Walk-in customer checked in." });
    }

    [HttpPost("checkout")]
    public async Task<ActionResult> Checkout([FromBody] CheckoutRequest req)
    {
        try
        {
            // The checkout is flagged offline whenever the sync service reports no connection. A
            // missing payment method is recorded as CASH.
            var (visit, slipText, qrBase64) = await _localRepo.CheckoutYardVisitAsync(req.VisitId, req.PaymentMethod ?? "CASH", isOffline: !_syncService.IsOnline, enqueueOutbox: true);
            // This reads only the local depot settings and never tries the cloud, so checkout
            // works without a connection.
            var depot = await _localRepo.GetDepotSettingsOfflineAsync();
            
            // A receipt number starting with "OFF-", in any letter case, marks a ticket issued
            // offline.
            bool isOfflineTicket = visit.ReceiptNumber.StartsWith("OFF-", StringComparison.OrdinalIgnoreCase);
            
            return Ok(new
            {
                Success = true,
                Visit = visit.VisitId,
                Reg = visit.VehicleReg,
                FacilityFee = visit.FacilityFee,
                TotalAmountDue = visit.TotalAmountDue,
                ExitValidUntil = visit.ExitValidUntil?.ToString("HH:mm"),
                GraceMins = depot.GateClearanceGraceMins,
                ReceiptNumber = visit.ReceiptNumber,
                IsOfflineTicket = isOfflineTicket,
                SlipText = slipText,
                QrCodeBase64 = qrBase64
            });
        }
        catch (Exception ex)
        {
            // Every failure during checkout, whatever its cause, is returned as 404 with the
            // exception message.
            return NotFound(new { Error = ex.Message });
        }
    }

    [HttpPost("validate-exit")]
    public async Task<ActionResult> ValidateExit([FromBody] ValidateExitRequest req)
    {
        // A null payload becomes an empty term, and the term is upper-cased before the prefix test
        // below.
        var term = req.QrPayloadOrReg?.Trim().ToUpperInvariant() ?? "";
        var visitsLocal = await _localRepo.GetYardVisitsAsync();

        YardVisit? match = null;
        // Because the term is already upper-cased, "exit|" in any case takes this branch. Only the
        // second segment is used, so "EXIT|ABC123|X" matches ABC123.
        if (term.StartsWith("EXIT|"))
        {
            var parts = term.Split('|');
            if (parts.Length >= 2)
            {
                var reg = parts[1];
                match = visitsLocal.FirstOrDefault(v => v.VehicleReg.Equals(reg, StringComparison.OrdinalIgnoreCase));
            }
        }
        else
        {
            match = visitsLocal.FirstOrDefault(v => v.VehicleReg.Equals(term, StringComparison.OrdinalIgnoreCase));
        }

        if (match == null)
            return Ok(new { Granted = false, Code = "DENIED", Message = "PASS INVALID: Vehicle not found in yard registry." });

        var (granted, msg) = YardPolicyEngine.ValidateExitBoom(match, DateTime.Now);
        return Ok(new
        {
            Granted = granted,
            Code = granted ? "CLEARED" : "DENIED",
            Message = msg,
            Reg = match.VehicleReg,
            ExitValidUntil = match.ExitValidUntil?.ToString("HH:mm")
        });
    }

    public record CheckInRequest(
        string VehicleReg,
        string DriverName,
        string TransporterName,
        VisitPurpose Purpose,
        string? BreakdownTargetReg = null,
        string? BreakdownNature = null
    );

    public record CheckoutRequest(int VisitId, string? PaymentMethod);

    public record ValidateExitRequest(string QrPayloadOrReg);
}
