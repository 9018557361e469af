using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;

namespace Talnomex.Dashboard.Backend.Tests.FuelProviders;

/// <summary>Orders pushed to and cancelled at the fuel providers' APIs (stand-ins in stubs/ExternalApis).</summary>
[Collection("app")]
public class FuelProviderOrdersTests(TestApp app)
{
    private ExternalApis.Store Stub => app.Stubs.Services.GetRequiredService<ExternalApis.Store>();

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private async Task OrderAsync(int orderNo, int depot, string reg, decimal litres, string driver = "D1")
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE ODERNO = @OrderNo;
            INSERT INTO dieseltrans (ODERNO, DEPOTCODE, HORSEREGNO, ORDERLITER, ORDERDATE, DRIVERNUMBER, controllernotification, CANCELORDER)
            VALUES (@OrderNo, @Depot, @Reg, @Litres, '2026-03-05', @Driver, @Driver, 'N')", new { OrderNo = orderNo, Depot = depot, Reg = reg, Litres = litres, Driver = driver });
    }

    private async Task<dynamic> RowAsync(int orderNo)
    {
        await using var db = app.Db();
        return await db.QuerySingleAsync("SELECT PASTELREF, CRE_INVNO, fuelonlinesystem, CANCELORDER, CANCELBY, rpsid, tdnotp, tdnorderid FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });
    }

    [Fact]
    public async Task Tungsten_syncs_its_sites_places_an_order_for_a_cardless_code_and_cancels_it()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 13; DELETE FROM tungstendepots; DELETE FROM diesel_depots WHERE DEPOTCODE = 31;
                INSERT INTO apiservers (apino, apikey, apiuser, apipassword) VALUES (13, 'ST9', 'tuser', 'tpass');
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, tungstenDepot) VALUES (31, 'Tungsten North', '77');
                DELETE FROM workemail WHERE SLNCODE = 'TC1'; INSERT INTO workemail (SLNCODE, SLNNAME) VALUES ('TC1', 'Tess Controller');");
        }
        Stub.Add("Tungsten/sites", new JsonObject { ["ID"] = 77, ["SiteName"] = "Tungsten Site 77", ["stid"] = "ST9" });
        Stub.Add("Tungsten/sites", new JsonObject { ["ID"] = 78, ["SiteName"] = "Other vendor", ["stid"] = "ST1" });
        await OrderAsync(3101, 31, "TG 1 GP", 250, "TC1");
        var client = app.CreateClient();

        var sync = await JsonAsync(await client.PostAsync("/api/tungsten/sync-depots", null));
        Assert.Contains("(1 depots)", sync.GetProperty("msg").GetString());
        var depots = await JsonAsync(await client.GetAsync("/api/tungsten/depots"));
        Assert.Equal("Tungsten Site 77", depots.EnumerateArray().Single().GetProperty("depotName").GetString());

        var push = await JsonAsync(await client.PostAsync("/api/tungsten/push-order/3101", null));
        var code = push.GetProperty("cardlessCode").GetString()!;
        var sent = Stub.List("Tungsten/orders").Single(o => o["CardlessCode"]!.ToString() == code)["request"]!;
        Assert.Equal(("TG 1 GP", "Tess Controller", "77", "250.00"), (sent["RegisterationNo"]!.ToString(), sent["AwardedTo"]!.ToString(), sent["SiteID"]!.ToString(), sent["Quantity"]!.ToString()));
        var row = await RowAsync(3101);
        Assert.Equal((code, "3101", "Y"), ((string)row.PASTELREF, (string)row.CRE_INVNO, (string)row.fuelonlinesystem));

        var cancel = await client.PostAsync("/api/tungsten/cancel-order/3101?cancelUser=%20%20dispatcher01%20", null);
        Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);
        row = await RowAsync(3101);
        Assert.Equal(("Y", "dispatcher"), ((string)row.CANCELORDER, (string)row.CANCELBY));
        var again = await JsonAsync(await client.PostAsync("/api/tungsten/cancel-order/3101", null));
        Assert.False(again.GetProperty("status").GetBoolean());
        Assert.Contains("No open order", again.GetProperty("msg").GetString());
    }

    [Fact]
    public async Task Rps_sends_millilitres_keeps_the_rps_id_and_cancels_by_it()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 10; DELETE FROM RPSDepots; DELETE FROM diesel_depots WHERE DEPOTCODE = 32;
                INSERT INTO apiservers (apino, apiurl, apikey, apiaccount) VALUES (10, 'http://127.0.0.1:1/ignored', 'rps-key', 'CONTR-9');
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, RPSDepot) VALUES (32, 'RPS Depot', '12');");
        }
        Stub.Add("Rps/depots", new JsonObject { ["id"] = 12, ["name"] = "RPS Twelve" });
        await OrderAsync(3201, 32, "RP 2 GP", 12.3456m);
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/rps/sync-depots", null)).StatusCode);
        Assert.Equal("RPS Twelve", (await JsonAsync(await client.GetAsync("/api/rps/depots")))[0].GetProperty("depotName").GetString());

        var push = await JsonAsync(await client.PostAsync("/api/rps/push-order/3201", null));
        var rpsId = push.GetProperty("rpsId").GetInt32();
        var sent = Stub.List("Rps/orders").Single(o => o["id"]!.GetValue<int>() == rpsId)["request"]!;
        Assert.Equal((12350L, 12, "CONTR-9", "RP 2 GP"), (sent["fuel_litres"]!.GetValue<long>(), sent["depot_id"]!.GetValue<int>(), sent["contractor_account_number"]!.ToString(), sent["account_number"]!.ToString()));
        var row = await RowAsync(3201);
        Assert.Equal((rpsId, rpsId.ToString(), $"RPS{rpsId:D6}"), ((int)row.rpsid, (string)row.PASTELREF, (string)row.CRE_INVNO));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/rps/cancel-order/3201", null)).StatusCode);
        Assert.Equal("cancelled", Stub.List("Rps/orders").Single(o => o["id"]!.GetValue<int>() == rpsId)["status"]!.ToString());
        Assert.Equal("Y", (string)(await RowAsync(3201)).CANCELORDER);
    }

    [Fact]
    public async Task Rps_cancel_of_an_order_that_kept_its_own_number_as_reference_leaves_the_provider_order_alone()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 10;
                INSERT INTO apiservers (apino, apiurl, apikey, apiaccount) VALUES (10, 'http://127.0.0.1:1/ignored', 'rps-key', 'CONTR-9');");
        Stub.Add("Rps/orders", new JsonObject { ["id"] = 3202, ["status"] = "open" });
        await OrderAsync(3202, 32, "RP 3 GP", 100);
        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE dieseltrans SET rpsid = 0, PASTELREF = '3202', CRE_INVNO = '' WHERE ODERNO = 3202");

        var cancel = await JsonAsync(await app.CreateClient().PostAsync("/api/rps/cancel-order/3202", null));

        Assert.False(cancel.GetProperty("status").GetBoolean());
        Assert.Equal("open", Stub.List("Rps/orders").Single(o => o["id"]!.GetValue<int>() == 3202)["status"]!.ToString());
    }

    [Fact]
    public async Task Tdn_registers_an_unknown_vehicle_and_driver_then_places_the_order_once_more()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 8; DELETE FROM diesel_depots WHERE DEPOTCODE = 33;
                INSERT INTO apiservers (apino, apipassword, apikey, organisationId) VALUES (8, 'tdn-client', 'tdn-secret', 'ORG-5');
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, tdndepotcode) VALUES (33, 'TDN Depot', 'TDN-D3');
                DELETE FROM truckinfo WHERE REGISTRATIONO = 'TD 3 GP'; INSERT INTO truckinfo (REGISTRATIONO, FLEETNO) VALUES ('TD 3 GP', 'T3');
                DELETE FROM workemail WHERE SLNCODE = 'TDC'; INSERT INTO workemail (SLNCODE, SLNNAME, cellnumber) VALUES ('TDC', 'Tom Driver', '0825550000');");
        }
        await OrderAsync(3301, 33, "TD 3 GP", 120.2m, "TDC");
        var client = app.CreateClient();

        var push = await JsonAsync(await client.PostAsync("/api/tdn/push-order/3301", null));

        Assert.True(push.GetProperty("status").GetBoolean(), push.ToString());
        var vehicle = Stub.List("Tdn/vehicles").Last();
        Assert.Equal(("TD 3 GP", "ORG-5"), (vehicle["request"]!["registrationNo"]!.ToString(), vehicle["request"]!["organisationId"]!.ToString()));
        var sent = Stub.List("Tdn/orders").Last()["request"]!;
        Assert.Equal((vehicle["entityId"]!.ToString(), 121, "TDN-D3"), (sent["vehicleId"]!.ToString(), sent["quantity"]!.GetValue<int>(), sent["depotId"]!.ToString()));
        await using (var db = app.Db())
        {
            Assert.Equal(vehicle["entityId"]!.ToString(), await db.ExecuteScalarAsync<string>("SELECT TDNvehicleId FROM truckinfo WHERE REGISTRATIONO = 'TD 3 GP'"));
            Assert.Equal(sent["driverId"]!.ToString(), await db.ExecuteScalarAsync<string>("SELECT tdndriverid FROM workemail WHERE SLNCODE = 'TDC'"));
        }
        var row = await RowAsync(3301);
        Assert.Equal((push.GetProperty("orderId").GetString(), push.GetProperty("otp").GetString()), ((string)row.tdnorderid, (string)row.tdnotp));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/tdn/cancel-order/3301?cancelUser=ops", null)).StatusCode);
        Assert.Equal(("Y", "ops"), ((string)(await RowAsync(3301)).CANCELORDER, (string)(await RowAsync(3301)).CANCELBY));
    }

    [Fact]
    public async Task Melnezo_pushes_with_the_server_token_and_reports_a_duplicate_by_its_error_code()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 5; DELETE FROM diesel_depots WHERE DEPOTCODE = 34;
                INSERT INTO apiservers (apino, apikey, apiurl) VALUES (5, 'mz-token', 'https://otr.example');
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, melnezoonlinelink, xfuelsdepotcode) VALUES (34, 'Melnezo Depot', 'Y', 'MZ-77');");
        }
        Stub.Add("Melnezo/depots", new JsonObject { ["DepotNumber"] = 77, ["DepotName"] = "Melnezo Seventy-Seven", ["Discount"] = "0.25" });
        await OrderAsync(3401, 34, "MZ 4 GP", 300, "Sam");
        var client = app.CreateClient();

        var push = await JsonAsync(await client.PostAsync("/api/melnezo/push/3401", null));

        Assert.True(push.GetProperty("success").GetBoolean(), push.ToString());
        var sent = Stub.List("Melnezo/orders").Single(o => o["custorderref"]!.ToString() == "3401");
        Assert.Equal(("LIVE", "mz-token", "MZ-77", "20260305"), (sent["env"]!.ToString(), sent["token"]!.ToString(), sent["depot"]!.ToString(), sent["orderdate"]!.ToString()));
        var row = await RowAsync(3401);
        Assert.Equal((sent["ordernumber"]!.ToString(), sent["pin"]!.ToString(), "Y"), ((string)row.PASTELREF, (string)row.tdnotp, (string)row.fuelonlinesystem));

        var duplicate = await JsonAsync(await client.PostAsync("/api/melnezo/push/3401", null));
        Assert.Equal(("04", "Duplicate order create"), (duplicate.GetProperty("errorCode").GetString(), duplicate.GetProperty("errorMessage").GetString()));

        var depots = await JsonAsync(await client.GetAsync("/api/melnezo/depots"));
        Assert.Equal("Melnezo Seventy-Seven", depots[0].GetProperty("DepotName").GetString());
    }

    [Fact]
    public async Task The_tffl_route_pushes_the_order_to_tffl_and_keeps_its_id()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 6; DELETE FROM diesel_depots WHERE DEPOTCODE = 35; DELETE FROM tffl_depots;
                INSERT INTO apiservers (apino, apikey) VALUES (6, 'tffl-key');
                INSERT INTO tffl_depots (tffl_depot_id, tffl_depot_name) VALUES (9, 'TFFL Branch Nine');
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, tfflonlinelink, tffldepotcode) VALUES (35, 'TFFL Depot', 'Y', '9');");
        }
        await OrderAsync(3501, 35, "TF 5 GP", 410);
        var client = app.CreateClient();

        var push = await JsonAsync(await client.PostAsync("/api/tffl/push/3501", null));

        Assert.True(push.GetProperty("success").GetBoolean(), push.ToString());
        var sent = Stub.List("Tffl/orders").Last();
        Assert.Equal(("tffl-key", "TFFL Branch Nine", "3501", 410d), (sent["apiKey"]!.ToString(), sent["body"]!["branch"]!.ToString(), sent["body"]!["custOrderRef"]!.ToString(), sent["body"]!["litres"]!.GetValue<double>()));
        var row = await RowAsync(3501);
        Assert.Equal((sent["id"]!.ToString(), sent["orderNumber"]!.ToString()), ((string)row.PASTELREF, (string)row.CRE_INVNO));
    }
}
