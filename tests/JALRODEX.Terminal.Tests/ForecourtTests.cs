using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;

namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class ForecourtTests(TerminalApp app)
{
    [Fact]
    public async Task AnOrderAuthorizedOnAPumpIsInvoicedForTheMeteredLitres()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("INSERT INTO subgeneralinfo (crnumber, crname, subtypes, dieselallow, suspended, fuelmanprintslipprice) VALUES ('FC01', 'Forecourt Haulage', 1, 'Y', 'N', 'Y')");
        var orderNo = await db.ExecuteScalarAsync<int>(@"INSERT INTO dieseltrans (HORSEREGNO, ORDERDATE, ORDERLITER, DEPOTCODE, DEPOTPRICE, ORDERAMOUNT, SUBCODE, CANCELORDER, INVOICED, busydispense)
            VALUES ('FC 100-GP', CURDATE(), 300, 12, 10, 3000, 'FC01', 'N', 'N', 'N'); SELECT LAST_INSERT_ID();");

        var (status, auth) = await app.PostAsync("/api/forecourt/authorize-order", new { orderNo, pumpNumber = 3, driverName = "Sipho" });
        Assert.Equal(200, status);
        var pump3 = (await app.GetAsync("/api/forecourt/pumps")).EnumerateArray().Single(p => p.GetProperty("pumpNumber").GetInt32() == 3);
        Assert.Equal(orderNo, pump3.GetProperty("activeOrderNo").GetInt32());
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT busydispense FROM dieseltrans WHERE ODERNO = @orderNo", new { orderNo }));

        var (fStatus, fin) = await app.PostAsync("/api/forecourt/finalize", new { orderNo, openingReading = 1000, closingReading = 1250.5, odoReading = 120000, driverName = "Sipho", pumpNumber = 3 });
        Assert.Equal(200, fStatus);
        Assert.Equal(250.5m, fin.GetProperty("dispensed").GetDecimal());
        var row = await db.QueryFirstAsync("SELECT INVOICED, INVOICENUMBER, INVOICELITERS, INVOICEAMOUNT FROM dieseltrans WHERE ODERNO = @orderNo", new { orderNo });
        Assert.Equal("Y", (string)row.INVOICED);
        Assert.Equal(fin.GetProperty("stInvoiceNo").GetString(), (string)row.INVOICENUMBER);
        Assert.Equal(2505.00m, (decimal)row.INVOICEAMOUNT);
        pump3 = (await app.GetAsync("/api/forecourt/pumps")).EnumerateArray().Single(p => p.GetProperty("pumpNumber").GetInt32() == 3);
        Assert.Equal(0, pump3.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task FinalizingWithoutAnOdometerReadingOrAuthorizingAnUnknownOrderIsRefused()
    {
        var (status, body) = await app.PostAsync("/api/forecourt/finalize", new { orderNo = 999999, openingReading = 10, closingReading = 20, driverName = "X" });
        Assert.Equal(400, status);
        Assert.Equal("No Odo Reading Was Supplied", body.GetProperty("message").GetString());

        (status, body) = await app.PostAsync("/api/forecourt/authorize-order", new { orderNo = 999999, pumpNumber = 1 });
        Assert.Equal(400, status);
        Assert.Contains("was not found", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task TheSageOnlineBalanceCountsAgainstTheCreditLimitUntilASupervisorOverrides()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"INSERT INTO subgeneralinfo (crnumber, crname, subtypes, dieselallow, suspended, UpfrontCL, diesellinkaccount) VALUES ('SAGE01', 'Sage Linked Freight', 1, 'Y', 'N', 1000, 'SAGEDEB');
            INSERT INTO clients_info VALUES ('SAGEDEB', 4711);
            INSERT INTO dieselattendants VALUES (41, 'Shift Supervisor', 'sup-4141', 'Y');");
        app.Stubs.Services.GetRequiredService<ExternalApis.Store>().Add("SageOnline/customers", new JsonObject { ["CompanyId"] = "55", ["Code"] = "4711", ["Balance"] = 900m });
        var request = new { subCode = "SAGE01", horseRegNo = "SG 1-GP", orderLiters = 100, pumpNumber = 5 };

        var (status, body) = await app.PostAsync("/api/forecourt/authorize-non-order", request);
        Assert.Equal(400, status);
        Assert.Contains("Sage Bal: R 900.00", body.GetProperty("message").GetString());
        Assert.Equal(900m, await db.ExecuteScalarAsync<decimal>("SELECT sageonlinebalance FROM subgeneralinfo WHERE crnumber = 'SAGE01'"));

        (status, body) = await app.PostAsync("/api/forecourt/authorize-non-order", new { request.subCode, request.horseRegNo, request.orderLiters, request.pumpNumber, supervisorPin = "wrong" });
        Assert.Equal("Invalid Supervisor Override Password.", body.GetProperty("message").GetString());

        (status, body) = await app.PostAsync("/api/forecourt/authorize-non-order", new { request.subCode, request.horseRegNo, request.orderLiters, request.pumpNumber, supervisorPin = "sup-4141" });
        Assert.Equal(200, status);
        Assert.Equal(1000.00m, body.GetProperty("order").GetProperty("orderAmount").GetDecimal());
    }

    [Fact]
    public async Task AnOrderThePumpRefusesIsNotLeftAuthorized()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("INSERT INTO subgeneralinfo (crnumber, crname, subtypes, dieselallow, suspended) VALUES ('FC09', 'Pump Nine Haulage', 1, 'Y', 'N')");
        var orderNo = await db.ExecuteScalarAsync<int>(@"INSERT INTO dieseltrans (HORSEREGNO, ORDERDATE, ORDERLITER, DEPOTCODE, DEPOTPRICE, ORDERAMOUNT, SUBCODE, CANCELORDER, INVOICED, busydispense)
            VALUES ('FC 109-GP', CURDATE(), 100, 12, 10, 1000, 'FC09', 'N', 'N', 'N'); SELECT LAST_INSERT_ID();");

        var (status, _) = await app.PostAsync("/api/forecourt/authorize-order", new { orderNo, pumpNumber = 9, driverName = "Sipho" });
        Assert.Equal(400, status);
        Assert.Equal("N", await db.ExecuteScalarAsync<string>("SELECT busydispense FROM dieseltrans WHERE ODERNO = @orderNo", new { orderNo }));
    }
}
