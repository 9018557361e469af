using Dapper;

namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class ShiftsTests(TerminalApp app)
{
    [Fact]
    public async Task AShiftOpenedAndClosedByAWorkEmailUserReconcilesTheDrawer()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, SLNNAME, EMAIL, PASSWORD) VALUES ('SHIFT1', 'Nomsa Dube', 'nomsa@karoo.test', 'shift-pass')");

        var (status, body) = await app.PostAsync("/api/shifts/open", new { openingCashFloat = 500, userIdentifier = "nomsa@karoo.test", password = "wrong" });
        Assert.Equal(400, status);
        Assert.Equal("Invalid email address / user code or password.", body.GetProperty("error").GetString());

        (status, body) = await app.PostAsync("/api/shifts/open", new { openingCashFloat = 500, userIdentifier = "nomsa@karoo.test", password = "shift-pass" });
        Assert.Equal(200, status);
        Assert.Equal("Nomsa Dube (SHIFT1)", body.GetProperty("attendantName").GetString());
        var current = await app.GetAsync("/api/shifts/current");
        Assert.Equal("OPEN", current.GetProperty("status").GetString());
        Assert.StartsWith("$pbkdf2-sha256$", await db.ExecuteScalarAsync<string>("SELECT password_hash FROM workemail WHERE SLNCODE = 'SHIFT1'"));

        var recon = await app.GetAsync("/api/shifts/reconciliation");
        var expectedCash = recon.GetProperty("expectedCashInDrawer").GetDecimal();
        Assert.Equal(500m + recon.GetProperty("cashSalesTotal").GetDecimal(), expectedCash);
        (status, body) = await app.PostAsync("/api/shifts/close", new { countedCashInDrawer = expectedCash - 20, countedCardSlipsTotal = recon.GetProperty("cardSalesTotal").GetDecimal(), userIdentifier = "SHIFT1", password = "shift-pass" });
        Assert.Equal(200, status);
        Assert.Equal("CLOSED", body.GetProperty("status").GetString());
        Assert.Equal(500m, body.GetProperty("openingFloat").GetDecimal());
        Assert.Equal(-20m, body.GetProperty("cashVariance").GetDecimal());
        Assert.False(body.GetProperty("isBalanced").GetBoolean());
        Assert.Contains("NOMSA", body.GetProperty("thermalCashupSlipText").GetString()!.ToUpperInvariant());
        Assert.Equal("CLOSED", await db.ExecuteScalarAsync<string>("SELECT status FROM truckstop_shifts WHERE shift_id = @id", new { id = body.GetProperty("shiftNumber").GetInt32() }));
    }

    [Fact]
    public async Task TheCloseAnswerAndSlipShowTheClosedShiftsDips()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, SLNNAME, EMAIL, PASSWORD) VALUES ('SHIFT2', 'Dip Closer', 'dips@karoo.test', 'dip-pass')");
        await app.PostAsync("/api/shifts/open", new { openingCashFloat = 0, userIdentifier = "SHIFT2", password = "dip-pass", tankReadings = new[] { new { tankNo = 1, openingDip = 9600 } } });
        var (status, body) = await app.PostAsync("/api/shifts/close", new { userIdentifier = "SHIFT2", password = "dip-pass", tankReadings = new[] { new { tankNo = 1, closingDip = 9500 } } });
        Assert.Equal(200, status);
        var tank = body.GetProperty("tankReadings").EnumerateArray().Single(t => t.GetProperty("tankNo").GetInt32() == 1);
        Assert.Equal((9600m, 9500m), (tank.GetProperty("openingDip").GetDecimal(), tank.GetProperty("closingDip").GetDecimal()));
        Assert.Matches(@"OPENING DIP:\s+9600\.00 L", body.GetProperty("thermalCashupSlipText").GetString());
    }

    [Fact]
    public async Task TheGrandTurnoverCountsFuelOnce()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO workemail (SLNCODE, SLNNAME, EMAIL, PASSWORD) VALUES ('SHIFT3', 'Grand Total', 'grand@karoo.test', 'gt-pass');
            INSERT INTO truckstop_shift_payments (depotcode, system_module, orderno, invoiceno, payment_type, liters, amount_excl, amount_incl) VALUES (12, 'DIESEL', 9301, 'DSL-9301', 'ACCOUNT', 50, 500, 500);");
        await app.PostAsync("/api/shifts/open", new { openingCashFloat = 0, userIdentifier = "SHIFT3", password = "gt-pass" });
        var (_, body) = await app.PostAsync("/api/shifts/close", new { userIdentifier = "SHIFT3", password = "gt-pass" });
        Assert.True(body.GetProperty("fuelTotalAmount").GetDecimal() >= 500m);
        Assert.Equal(body.GetProperty("washbayTotalRevenue").GetDecimal(), body.GetProperty("grandTotalTurnover").GetDecimal());
    }

    [Fact]
    public async Task AShiftOpenedOnAnEarlierDayClosesOntoTheRowsItsOpenWrote()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, SLNNAME, EMAIL, PASSWORD) VALUES ('SHIFT4', 'Late Opener', 'late@karoo.test', 'late-pass')");
        var (_, opened) = await app.PostAsync("/api/shifts/open", new { openingCashFloat = 0, userIdentifier = "SHIFT4", password = "late-pass", tankReadings = new[] { new { tankNo = 1, openingDip = 8000 } }, pumpReadings = new[] { new { tankNo = 1, pumpNo = 1, openingMeter = 70000 } } });
        var shiftNo = $"12_{opened.GetProperty("shiftNumber").GetInt32()}";
        await app.PostAsync("/api/shifts/fuel-intake", new { tankNumber = 1, litersReceived = 500 });
        await db.ExecuteAsync("UPDATE truckstop_shifts SET opened_at = opened_at - INTERVAL 1 DAY WHERE status = 'OPEN'");

        var (status, _) = await app.PostAsync("/api/shifts/close", new { userIdentifier = "SHIFT4", password = "late-pass", tankReadings = new[] { new { tankNo = 1, openingDip = 8000, closingDip = 8300 } }, pumpReadings = new[] { new { tankNo = 1, pumpNo = 1, openingMeter = 70000, closingMeter = 70200 } } });
        Assert.Equal(200, status);
        var tank = Assert.Single(await db.QueryAsync<(decimal, decimal, string)>("SELECT PURCHASEL, CLOSINGREADING, COMPLETED FROM dieselcontrol WHERE SHIFTNO = @shiftNo", new { shiftNo }));
        Assert.Equal((500m, 8300m, "Y"), tank);
        Assert.Equal(70200, Assert.Single(await db.QueryAsync<int>("SELECT CLOSINGREADING FROM dieselcontrolpumps WHERE SHIFTNO = @shiftNo", new { shiftNo })));
    }

    [Fact]
    public async Task AFuelDeliveryIntakeCalculatesTheLitresReceivedFromTheDips()
    {
        var (status, body) = await app.PostAsync("/api/shifts/fuel-intake", new { tankNumber = 9, litersReceived = 5000, preDeliveryDip = 8000, postDeliveryDip = 12950 });
        Assert.Equal(200, status);
        Assert.Equal(4950m, body.GetProperty("calculatedLitersReceived").GetDecimal());
    }
}
