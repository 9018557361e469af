using Dapper;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;
using Microsoft.Extensions.DependencyInjection;

namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class WashbayTests(TerminalApp app)
{
    [Fact]
    public async Task AWalkInWashIsQueuedThenInvoicedWithVatAndChange()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO washtypes VALUES (31, 'Superlink Wash');
            INSERT INTO washbay_pricelist (WASHTYPE, DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE, DEBSUBPRICE) VALUES (31, 12, '2020-01-01', 300, 400, 380);");

        var (status, job) = await app.PostAsync("/api/washbay/authorize-non-order", new { subCode = "CASH", horseRegNo = "wb 31-gp", washTypeIds = new[] { 31 }, bayNumber = 2, attendantName = "Bay Two" });
        Assert.Equal(200, status);
        Assert.Equal(400m, job.GetProperty("price").GetDecimal());
        var jobId = job.GetProperty("jobId").GetInt32();
        var orderNo = job.GetProperty("orderNo").GetInt32();
        Assert.Contains((await app.GetAsync("/api/washbay/queue")).EnumerateArray(), j => j.GetProperty("jobId").GetInt32() == jobId);

        var (shortStatus, shortBody) = await app.PostAsync("/api/washbay/complete", new { jobId, orderNo, paymentMethod = "CASH", amountTendered = 450, driverName = "Thabo" });
        Assert.Equal(400, shortStatus);
        Assert.Equal("Amount paid (R 450.00) cannot be less than the invoice total (R 460.00).", shortBody.GetProperty("error").GetString());

        var (doneStatus, done) = await app.PostAsync("/api/washbay/complete", new { jobId, orderNo, paymentMethod = "CASH", amountTendered = 500, driverName = "Thabo", attendantName = "Bay Two" });
        Assert.Equal(200, doneStatus);
        Assert.Equal(460m, done.GetProperty("amountIncl").GetDecimal());
        Assert.Equal(40m, done.GetProperty("changeGiven").GetDecimal());
        Assert.StartsWith("OWI", done.GetProperty("invoiceNo").GetString());
        Assert.Contains(done.GetProperty("invoiceNo").GetString()!, done.GetProperty("thermalSlipText").GetString());
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT ORDERCOMP FROM washbaytrans WHERE ORDERNO = @orderNo", new { orderNo }));
        Assert.DoesNotContain((await app.GetAsync("/api/washbay/queue")).EnumerateArray(), j => j.GetProperty("jobId").GetInt32() == jobId);
        Assert.Contains((await app.GetAsync("/api/washbay/completed-slips?search=WB 31")).EnumerateArray(), s => s.GetProperty("orderNo").GetInt32() == orderNo);
    }

    [Fact]
    public async Task AWashSlipShowsItsOwnPaymentNotADieselOrdersOfTheSameNumber()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO washtypes VALUES (32, 'Rigid Wash');
            INSERT INTO washbay_pricelist (WASHTYPE, DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE, DEBSUBPRICE) VALUES (32, 12, '2020-01-01', 100, 200, 190);");
        var (_, job) = await app.PostAsync("/api/washbay/authorize-non-order", new { subCode = "CASH", horseRegNo = "WB 32-GP", washTypeIds = new[] { 32 }, bayNumber = 1 });
        var orderNo = job.GetProperty("orderNo").GetInt32();
        await db.ExecuteAsync("INSERT INTO truckstop_shift_payments (depotcode, system_module, orderno, invoiceno, payment_type) VALUES (12, 'DIESEL', @orderNo, 'DSL-32', 'ACCOUNT')", new { orderNo });
        await app.PostAsync("/api/washbay/complete", new { jobId = job.GetProperty("jobId").GetInt32(), orderNo, paymentMethod = "CASH", amountTendered = 230, driverName = "Sipho" });

        Assert.Equal("CASH", (await app.PostAsync("/api/washbay/reprint-slip", new { orderNo })).Body.GetProperty("paymentMethod").GetString());
        var slip = (await app.GetAsync($"/api/washbay/completed-slips?search={orderNo}")).EnumerateArray().Single(s => s.GetProperty("orderNo").GetInt32() == orderNo);
        Assert.Equal("CASH", slip.GetProperty("paymentMethod").GetString());
    }

    [Fact]
    public async Task AnOfflineWashSyncsItsStageAndItsSlipTakesTheLiveInvoice()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO washtypes VALUES (33, 'Tipper Wash');
            INSERT INTO washbay_pricelist (WASHTYPE, DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE, DEBSUBPRICE) VALUES (33, 12, '2020-01-01', 100, 200, 190);");
        await app.PostAsync("/api/sync/trigger?forceSnapshot=true", new { }, app.SiteClient());
        await app.PostAsync("/api/sync/simulate-offline", new { simulateOffline = true }, app.SiteClient());
        try
        {
            var staged = (await app.PostAsync("/api/washbay/authorize-non-order", new { subCode = "CASH", horseRegNo = "WB 33-GP", washTypeIds = new[] { 33 }, bayNumber = 1 })).Body;
            await app.PostAsync("/api/washbay/update-status", new { jobId = staged.GetProperty("jobId").GetInt32(), orderNo = staged.GetProperty("orderNo").GetInt32(), status = "rinse" });
            var done = (await app.PostAsync("/api/washbay/authorize-non-order", new { subCode = "CASH", horseRegNo = "WB 34-GP", washTypeIds = new[] { 33 }, bayNumber = 2 })).Body;
            await app.PostAsync("/api/washbay/complete", new { jobId = done.GetProperty("jobId").GetInt32(), orderNo = done.GetProperty("orderNo").GetInt32(), paymentMethod = "CASH", amountTendered = 230, driverName = "Bo" });
        }
        finally
        {
            await app.PostAsync("/api/sync/simulate-offline", new { simulateOffline = false }, app.SiteClient());
        }

        Assert.Equal("RINSE", await db.ExecuteScalarAsync<string>("SELECT a.washstatus FROM washbayauthorized a JOIN washbaytrans w ON w.ORDERNO = a.washorder WHERE w.HORSEREGNO = 'WB 33-GP'"));
        var slip = Assert.Single((await app.GetAsync("/api/washbay/completed-slips?search=WB 34")).EnumerateArray());
        Assert.Equal(await db.ExecuteScalarAsync<string>("SELECT CINVNO FROM washbaytrans WHERE HORSEREGNO = 'WB 34-GP'"), slip.GetProperty("invoiceNo").GetString());
    }

    [Fact]
    public async Task AnOfflineWashCompletedTwiceIsInvoicedOnce()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO washtypes VALUES (35, 'Bakkie Wash');
            INSERT INTO washbay_pricelist (WASHTYPE, DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE, DEBSUBPRICE) VALUES (35, 12, '2020-01-01', 100, 200, 190);");
        await app.PostAsync("/api/sync/trigger?forceSnapshot=true", new { }, app.SiteClient());
        var settings = app.Services.GetRequiredService<AppsServerSyncSettings>();
        settings.SimulateOfflineMode = true;
        try
        {
            var job = (await app.PostAsync("/api/washbay/authorize-non-order", new { subCode = "CASH", horseRegNo = "WB 35-GP", washTypeIds = new[] { 35 }, bayNumber = 1 })).Body;
            var complete = new { jobId = job.GetProperty("jobId").GetInt32(), orderNo = job.GetProperty("orderNo").GetInt32(), paymentMethod = "CASH", amountTendered = 600, driverName = "Bo" };
            Assert.Equal(200, (await app.PostAsync("/api/washbay/complete", complete)).Status);
            Assert.Equal(400, (await app.PostAsync("/api/washbay/complete", complete)).Status);
        }
        finally
        {
            settings.SimulateOfflineMode = false;
        }
    }

    [Fact]
    public async Task AWashTypeWithNoActiveTariffIsRefusedNotSwappedForAnother()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO washtypes VALUES (36, 'Bus Wash'), (37, 'Tanker Wash');
            INSERT INTO washbay_pricelist (WASHTYPE, DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE, DEBSUBPRICE) VALUES (36, 12, '2020-01-01', 100, 200, 190);");
        var request = new { subCode = "CASH", horseRegNo = "WB 37-GP", washTypeIds = new[] { 37 }, bayNumber = 1 };
        Assert.Equal(400, (await app.PostAsync("/api/washbay/authorize-non-order", request)).Status);

        await app.PostAsync("/api/sync/trigger?forceSnapshot=true", new { }, app.SiteClient());
        var settings = app.Services.GetRequiredService<AppsServerSyncSettings>();
        settings.SimulateOfflineMode = true;
        try
        {
            Assert.Equal(400, (await app.PostAsync("/api/washbay/authorize-non-order", request)).Status);
        }
        finally
        {
            settings.SimulateOfflineMode = false;
        }
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM washbaytrans WHERE HORSEREGNO = 'WB 37-GP'"));
    }

    [Fact]
    public async Task AWashCompletionThatFailsPartWayLeavesTheOrderQueuedForAnotherTry()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO washtypes VALUES (38, 'Horse Wash');
            INSERT INTO washbay_pricelist (WASHTYPE, DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE, DEBSUBPRICE) VALUES (38, 12, '2020-01-01', 100, 200, 190);");
        var job = (await app.PostAsync("/api/washbay/authorize-non-order", new { subCode = "CASH", horseRegNo = "WB 38-GP", washTypeIds = new[] { 38 }, bayNumber = 1 })).Body;
        var cloud = app.Services.GetRequiredService<CloudRepository>();
        // A name longer than the authorization's attendant column fails the last update, after the invoice and receipt.
        var request = new CompleteWashOrderRequest { JobId = job.GetProperty("jobId").GetInt32(), OrderNo = job.GetProperty("orderNo").GetInt32(), PaymentMethod = "CASH", AmountTendered = 230, DriverName = "Bo", AttendantName = "Nomvula Thandiwe Mokoena-Dlamini (Night Shift Washbay B)" };
        await Assert.ThrowsAnyAsync<Exception>(() => cloud.CompleteWashOrderAsync(request, skipThermalPrint: true));

        request.AttendantName = "Bay One";
        Assert.True((await cloud.CompleteWashOrderAsync(request, skipThermalPrint: true)).Success);
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM truckstop_shift_payments WHERE system_module = 'WASHBAY' AND orderno = @OrderNo", new { request.OrderNo }));
    }

    [Fact]
    public async Task AnOfflineWashCompletionThatFailsAfterItsPaymentLeavesTheOrderQueuedForAnotherTry()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO washtypes VALUES (39, 'Trailer Wash');
            INSERT INTO washbay_pricelist (WASHTYPE, DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE, DEBSUBPRICE) VALUES (39, 12, '2020-01-01', 100, 200, 190);");
        await app.PostAsync("/api/sync/trigger?forceSnapshot=true", new { }, app.SiteClient());
        await using var local = await app.Services.GetRequiredService<LocalSqliteDatabase>().OpenConnectionAsync();
        var settings = app.Services.GetRequiredService<AppsServerSyncSettings>();
        settings.SimulateOfflineMode = true;
        try
        {
            var job = (await app.PostAsync("/api/washbay/authorize-non-order", new { subCode = "CASH", horseRegNo = "WB 39-GP", washTypeIds = new[] { 39 }, bayNumber = 1 })).Body;
            var complete = new { jobId = job.GetProperty("jobId").GetInt32(), orderNo = job.GetProperty("orderNo").GetInt32(), paymentMethod = "CASH", amountTendered = 230, driverName = "Bo" };
            // The slip history write fails, as on a full disk, after the order and payment rows are written.
            await local.ExecuteAsync("CREATE TRIGGER wash_slip_write_fails BEFORE INSERT ON local_completed_wash_slips BEGIN SELECT RAISE(ABORT, 'disk I/O error'); END;");
            Assert.Equal(400, (await app.PostAsync("/api/washbay/complete", complete)).Status);
            await local.ExecuteAsync("DROP TRIGGER wash_slip_write_fails;");

            Assert.Equal(200, (await app.PostAsync("/api/washbay/complete", complete)).Status);
            Assert.Equal(1, await local.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM local_depot_payments WHERE order_no = @orderNo", new { complete.orderNo }));
        }
        finally
        {
            await local.ExecuteAsync("DROP TRIGGER IF EXISTS wash_slip_write_fails;");
            settings.SimulateOfflineMode = false;
        }
    }
}
