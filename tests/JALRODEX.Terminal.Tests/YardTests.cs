using Dapper;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class YardTests(TerminalApp app)
{
    [Fact]
    public async Task AVisitorCheckedInAndPaidIsLetThroughTheBoomGate()
    {
        var (status, body) = await app.PostAsync("/api/yard/check-in", new { vehicleReg = "yd 77-gp", driverName = "Lwazi", transporterName = "Yard Freight", purpose = (int)VisitPurpose.Parking });
        Assert.Equal(200, status);
        var visitId = body.GetProperty("visitId").GetInt32();

        var exit = (await app.PostAsync("/api/yard/validate-exit", new { qrPayloadOrReg = "YD 77-GP" })).Body;
        Assert.Equal("DENIED", exit.GetProperty("code").GetString());

        var visit = (await app.GetAsync("/api/yard/visits")).EnumerateArray().Single(v => v.GetProperty("visitId").GetInt32() == visitId);
        Assert.Equal(25m, visit.GetProperty("facilityFee").GetDecimal());

        (status, body) = await app.PostAsync("/api/yard/checkout", new { visitId, paymentMethod = "CARD" });
        Assert.Equal(200, status);
        Assert.Equal(25m, body.GetProperty("totalAmountDue").GetDecimal());
        Assert.Contains("TOTAL PAID  : R 25.00 (CARD)", body.GetProperty("slipText").GetString());

        exit = (await app.PostAsync("/api/yard/validate-exit", new { qrPayloadOrReg = "EXIT|YD 77-GP|X|Y" })).Body;
        Assert.Equal("CLEARED", exit.GetProperty("code").GetString());
        exit = (await app.PostAsync("/api/yard/validate-exit", new { qrPayloadOrReg = "NO SUCH REG" })).Body;
        Assert.Equal("PASS INVALID: Vehicle not found in yard registry.", exit.GetProperty("message").GetString());
        Assert.Equal(404, (await app.PostAsync("/api/yard/checkout", new { visitId = 987654 })).Status);
    }

    [Fact]
    public async Task TheGuardScannerTurnsAnExpiredPermitRed()
    {
        var scan = (await app.PostAsync("/api/guard/scan-disc", new { rawBarcodeData = " ab 12 cd exp ", regNo = "ignored" })).Body;
        Assert.Equal("AB 12 CD EXP", scan.GetProperty("regNo").GetString());
        Assert.Equal("RED_EXPIRED", scan.GetProperty("prdpAlertStatus").GetString());
        Assert.False(scan.GetProperty("isPrdpValid").GetBoolean());

        scan = (await app.PostAsync("/api/guard/scan-driver", new { rawCardData = "J. Sithole", vehicleReg = "CA 1" })).Body;
        Assert.Equal("GREEN", scan.GetProperty("prdpAlertStatus").GetString());
    }

    [Theory]
    [InlineData(VisitPurpose.DieselFuel, 2.0, "DEDUCT", 0.0, 0.00)]      // inside the refuel grace
    [InlineData(VisitPurpose.DieselFuel, 3.25, "DEDUCT", 2.0, 50.00)]    // only the overstay, whole hours
    [InlineData(VisitPurpose.DieselFuel, 3.1, "FORFEIT", 4.0, 100.00)]   // the whole stay
    [InlineData(VisitPurpose.Parking, 8.0, "DEDUCT", 8.0, 185.00)]       // tier 2 day rate
    [InlineData(VisitPurpose.Parking, 14.5, "DEDUCT", 15.0, 260.00)]     // day rate + 3 h extended
    public void YardFeesFollowTheGraceAndTierRules(VisitPurpose purpose, double hours, string mode, double billed, double amount)
    {
        var arrival = new DateTime(2026, 5, 1, 8, 0, 0);
        var depot = new WashbayDepot { OverstayBillingMode = mode };
        var (billedHours, _, fee) = YardPolicyEngine.CalculateFee(new YardVisit { Purpose = purpose, ArrivalTime = arrival }, depot, arrival.AddHours(hours));
        Assert.Equal((decimal)billed, billedHours);
        Assert.Equal((decimal)amount, fee);
    }

    [Fact]
    public void TheBoomGateRefusesAnExpiredPass()
    {
        var until = new DateTime(2026, 5, 1, 10, 0, 0);
        var visit = new YardVisit { IsCleared = true, ExitValidUntil = until };
        Assert.True(YardPolicyEngine.ValidateExitBoom(visit, until).allowed);
        var (allowed, reason) = YardPolicyEngine.ValidateExitBoom(visit, until.AddMinutes(7));
        Assert.False(allowed);
        Assert.StartsWith("PASS EXPIRED by 7 mins", reason);
    }

    [Fact]
    public async Task ACheckedOutVisitIsOneClearedRowInTheCloud()
    {
        var visitId = (await app.PostAsync("/api/yard/check-in", new { vehicleReg = "YD 88-GP", purpose = (int)VisitPurpose.Parking })).Body.GetProperty("visitId").GetInt32();
        await app.PostAsync("/api/sync/trigger?forceSnapshot=false", new { }, app.SiteClient());
        await app.PostAsync("/api/yard/checkout", new { visitId, paymentMethod = "CASH" });
        await app.PostAsync("/api/sync/trigger?forceSnapshot=false", new { }, app.SiteClient());
        await using var db = app.Db();
        Assert.Equal("Y", Assert.Single(await db.QueryAsync<string>("SELECT is_cleared FROM truckstop_yard_visits WHERE vehicle_reg = 'YD 88-GP'")));
    }
}
