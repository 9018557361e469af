using System.Text.Json;
using Dapper;
using JALRODEX.Terminal.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class SyncTests(TerminalApp app)
{
    private HttpClient SiteClient()
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-Site-Api-Key", TerminalApp.SiteApiKey);
        return client;
    }

    [Fact]
    public async Task TheAppsServerAnswersOnlyASiteWithItsKeyAndAppliesEachPushedItemOnce()
    {
        Assert.Equal(401, (int)(await app.CreateClient().GetAsync("/api/sync/ping")).StatusCode);
        var ping = JsonDocument.Parse(await SiteClient().GetStringAsync("/api/sync/ping")).RootElement;
        Assert.True(ping.GetProperty("databaseReachable").GetBoolean());
        Assert.Equal(TerminalApp.CloudDb, ping.GetProperty("companyDatabase").GetString());

        var snapshot = JsonDocument.Parse(await SiteClient().GetStringAsync("/api/sync/snapshot?depotCode=12")).RootElement;
        Assert.Equal("Karoo Truck Stop", snapshot.GetProperty("company").GetProperty("companyName").GetString());
        Assert.Equal(10.00m, snapshot.GetProperty("activeDepotFuelPrice").GetDecimal());

        var visit = new { vehicleReg = "SYNC 1-GP", driverName = "Remote", purpose = 1, arrivalTime = DateTime.Now.AddHours(-1), isCleared = true, facilityFee = 25m, receiptNumber = "OFF-YRD-1" };
        var item = new { transactionGuid = Guid.NewGuid().ToString(), module = "YARD", operationType = "YARD_CHECKOUT", payloadJson = JsonSerializer.Serialize(visit), tempInvoiceNo = "OFF-YRD-1" };
        var batch = new { depotCode = 12, items = new[] { item } };
        var (status, result) = await app.PostAsync("/api/sync/push-batch", batch, SiteClient());
        Assert.Equal(200, status);
        Assert.Equal(1, result.GetProperty("succeededCount").GetInt32());
        Assert.StartsWith("REC", result.GetProperty("results")[0].GetProperty("liveInvoiceNo").GetString());

        (_, result) = await app.PostAsync("/api/sync/push-batch", batch, SiteClient());
        Assert.True(result.GetProperty("results")[0].GetProperty("duplicateIgnored").GetBoolean());
        await using var db = app.Db();
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM truckstop_yard_visits WHERE vehicle_reg = 'SYNC 1-GP' AND offline_ref = 'OFF-YRD-1'"));
    }

    [Fact]
    public async Task TheSyncSwitchesAnswerOnlyASiteWithItsKey()
    {
        Assert.Equal(401, (await app.PostAsync("/api/sync/simulate-offline", new { simulateOffline = false })).Status);
        Assert.Equal(401, (await app.PostAsync("/api/sync/retry-failed", new { })).Status);
    }

    [Fact]
    public async Task OfflineYardCheckoutsPushedInOneBatchGetTheirOwnReceipts()
    {
        var items = new[] { "SYNC 2-GP", "SYNC 3-GP" }.Select(reg => new { transactionGuid = Guid.NewGuid().ToString(), module = "YARD", operationType = "YARD_CHECKOUT",
            payloadJson = JsonSerializer.Serialize(new { vehicleReg = reg, driverName = "Remote", purpose = 1, arrivalTime = DateTime.Now.AddHours(-1), isCleared = true, facilityFee = 25m, receiptNumber = "OFF-YRD-" + reg }),
            tempInvoiceNo = "OFF-YRD-" + reg }).ToArray();
        var (_, result) = await app.PostAsync("/api/sync/push-batch", new { depotCode = 12, items }, SiteClient());
        var receipts = result.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("liveInvoiceNo").GetString()).ToList();
        Assert.Equal(2, receipts.Distinct().Count());
    }

    [Fact]
    public async Task FuelingWhileOfflineIsQueuedLocallyAndSyncedToTheCloudOnReconnect()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("INSERT INTO subgeneralinfo (crnumber, crname, subtypes, dieselallow, suspended) VALUES ('OFF01', 'Offline Carriers', 1, 'Y', 'N')");
        await app.PostAsync("/api/sync/trigger?forceSnapshot=true", new { }, SiteClient());
        try
        {
            Assert.False((await app.PostAsync("/api/sync/simulate-offline", new { simulateOffline = true }, SiteClient())).Body.GetProperty("effectiveOnline").GetBoolean());
            var (status, auth) = await app.PostAsync("/api/forecourt/authorize-non-order", new { subCode = "OFF01", horseRegNo = "OFF 9-GP", orderLiters = 40, pumpNumber = 6, driverName = "Vusi" });
            Assert.Equal(200, status);
            Assert.True(auth.GetProperty("isOffline").GetBoolean());
            var tempOrderNo = auth.GetProperty("order").GetProperty("orderNo").GetInt32();
            Assert.True(tempOrderNo < 0);

            var (_, fin) = await app.PostAsync("/api/forecourt/finalize", new { orderNo = tempOrderNo, openingReading = 500, closingReading = 540, odoReading = 9000, driverName = "Vusi", pumpNumber = 6 });
            Assert.True(fin.GetProperty("isOffline").GetBoolean());
            Assert.Equal(2, (await app.GetAsync("/api/sync/status")).GetProperty("pendingOutboxCount").GetInt32());
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM dieseltrans WHERE HORSEREGNO = 'OFF 9-GP'"));
        }
        finally
        {
            await app.PostAsync("/api/sync/simulate-offline", new { simulateOffline = false }, SiteClient());
        }

        var status2 = await app.GetAsync("/api/sync/status");
        Assert.Equal(0, status2.GetProperty("pendingOutboxCount").GetInt32());
        var row = await db.QueryFirstAsync("SELECT INVOICED, INVOICELITERS, INVOICENUMBER FROM dieseltrans WHERE HORSEREGNO = 'OFF 9-GP'");
        Assert.Equal("Y", (string)row.INVOICED);
        Assert.Equal(40m, (decimal)row.INVOICELITERS);
        Assert.DoesNotContain("OFF-", (string)row.INVOICENUMBER);
    }

    [Fact]
    public async Task TheBackgroundServicePushesTheOutboxOnItsOwnTimer()
    {
        var settings = app.Services.GetRequiredService<AppsServerSyncSettings>();
        settings.SimulateOfflineMode = true;
        try
        {
            var (_, sale) = await app.PostAsync("/api/shop/checkout", new { paymentMode = "CARD", vehicleReg = "TIMER 1", items = new[] { new { stockCode = "COOLANT-5L", quantity = 1 } } });
            Assert.StartsWith("OFF-SHP-", sale.GetProperty("invoiceNumber").GetString());
        }
        finally
        {
            settings.SimulateOfflineMode = false;
        }

        await using var db = app.Db();
        for (var i = 0; i < 40 && await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM shop_sales_cloud WHERE vehicle_reg = 'TIMER 1'") == 0; i++)
            await Task.Delay(500);
        Assert.Equal(207.00m, await db.ExecuteScalarAsync<decimal>("SELECT total_incl FROM shop_sales_cloud WHERE vehicle_reg = 'TIMER 1'"));
    }
}
