using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.FuelProviders;

/// <summary>The FMS fuel system link of ITalnoMexFmsService (stand-in stubs/ExternalApis/FmsApi.cs).</summary>
[Collection("app")]
public class FmsLinkTests(TestApp app)
{
    [Fact]
    public async Task An_order_is_placed_for_a_vehicle_it_registers_first_and_is_cancelled()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 2; DELETE FROM apiserverschild WHERE apiserverno = 2;
            INSERT INTO apiservers (apino, apiuser, apipassword, apiorderprefix) VALUES (2, 'fmsuser', 'fmspass', 'TX');
            INSERT INTO apiserverschild (apiserverno, subcontractorno, apiaccountno, subsregno) VALUES (2, 'FMS1', 'ACC9', '');
            DELETE FROM diesel_depots WHERE DEPOTCODE = 43; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, fmssupplier, fmsdepotcode) VALUES (43, 'FMS Depot', 'FMS1', 7);
            DELETE FROM dieseltrans WHERE ODERNO = 4301; INSERT INTO dieseltrans (ODERNO, DEPOTCODE, HORSEREGNO, ORDERLITER) VALUES (4301, 43, 'FM 43 GP', 300);");
        var stub = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        stub.Add("Fms/users", new JsonObject { ["ApiUserName"] = "fmsuser", ["ApiPwordAuth"] = "fmspass" });
        object depot = await db.QuerySingleAsync("SELECT * FROM diesel_depots WHERE DEPOTCODE = 43");
        using var scope = app.Services.CreateScope();
        var fms = scope.ServiceProvider.GetRequiredService<ITalnoMexFmsService>();

        var (ok, apiRef, error) = await fms.PushFmsFuelSystemOrderAsync(db, 4301, "FM 43 GP", "S1", new DateTime(2026, 3, 5), 300m, depot);
        Assert.True(ok, error);
        var order = stub.List("Fms/orders").Single(o => o["FmsOrderNo"]!.ToString() == apiRef);
        Assert.Equal(("ACC9", "FM 43 GP", "TX4301", "300"), (order["ApiClientNo"]!.ToString(), order["ApiRegNo"]!.ToString(), order["ApiOrderRef"]!.ToString(), order["ApiMaxLitres"]!.ToString()));
        Assert.Single(stub.List("Fms/vehicles"), v => v["ApiRegNo"]!.ToString() == "FM 43 GP");
        Assert.Equal(apiRef, await db.ExecuteScalarAsync<string>("SELECT PASTELREF FROM dieseltrans WHERE ODERNO = 4301"));

        var cancel = await fms.CancelFmsFuelSystemOrderAsync(db, 4301, "FM 43 GP", "S1", apiRef, depot);
        Assert.True(cancel.Success, cancel.ErrorMessage);
        Assert.Equal("CANCELLED", order["status"]!.ToString());
    }

    [Fact]
    public async Task A_wrong_password_ends_the_push_at_the_token()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 2; INSERT INTO apiservers (apino, apiuser, apipassword) VALUES (2, 'fmsuser', 'nope');
            DELETE FROM apiserverschild WHERE apiserverno = 2; INSERT INTO apiserverschild (apiserverno, subcontractorno, apiaccountno) VALUES (2, 'FMS1', 'ACC9');
            DELETE FROM diesel_depots WHERE DEPOTCODE = 44; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, fmssupplier, fmsdepotcode) VALUES (44, 'FMS Depot 2', 'FMS1', 7);");
        object depot = await db.QuerySingleAsync("SELECT * FROM diesel_depots WHERE DEPOTCODE = 44");
        using var scope = app.Services.CreateScope();
        var fms = scope.ServiceProvider.GetRequiredService<ITalnoMexFmsService>();

        var (ok, _, error) = await fms.PushFmsFuelSystemOrderAsync(db, 4302, "FM 44 GP", "S1", DateTime.Today, 100m, depot);
        Assert.False(ok);
        Assert.Equal("FMS Error: Username & Password mismatch", error);
    }
}
