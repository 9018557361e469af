using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Talnomex.Dashboard.Backend.Tests.FuelProviders;

/// <summary>The FuelU 2.0 link (api/fuelu2 and its pull job) against the stand-in in stubs/ExternalApis.</summary>
[Collection("app")]
public class FuelU2Tests(TestApp app)
{
    private const string DepotId = "6f1c2a4e-0000-4000-8000-00000000d041";
    private ExternalApis.Store Stub => app.Stubs.Services.GetRequiredService<ExternalApis.Store>();

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private async Task SetUpAsync(int orderNo, string depotLink = DepotId)
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 11; DELETE FROM supplierapiaccessinfo WHERE apitype = 11;
            INSERT INTO apiservers (apino, apidescription, apiuser, apipassword) VALUES (11, 'FuelU 2.0', 'fleet@haul.example', 'fu2-pass');
            DELETE FROM diesel_depots WHERE DEPOTCODE = 41;
            INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, fuelu2Link, fuelu2Depot, fuelu2Supplier, autocanceldays) VALUES (41, 'FuelU Depot', 'Y', @Depot, 'FU2SUP', 2);
            DELETE FROM truckinfo WHERE REGISTRATIONO = 'FU 4-GP'; INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, tanksize) VALUES ('FU 4-GP', 'F4', 600);
            DELETE FROM workemail WHERE SLNCODE = 'FC1'; INSERT INTO workemail (SLNCODE, SLNNAME, cellnumber) VALUES ('FC1', 'Fred', '082 555 1234');
            DELETE FROM dieseltrans WHERE ODERNO = @OrderNo;
            INSERT INTO dieseltrans (ODERNO, DEPOTCODE, HORSEREGNO, ORDERLITER, ORDERDATE, controllernotification, SUBCODE, DEPOTPRICE, ORDERAMOUNT, CANCELORDER, INVOICED, SINVOICED)
            VALUES (@OrderNo, 41, 'FU 4-GP', 300.4, CURDATE(), 'FC1', 'SUB9', 22.50, 6759, 'N', 'N', 'N');",
            new { OrderNo = orderNo, Depot = depotLink });
        if (!Stub.List("FuelU2/accounts").Any())
        {
            Stub.Add("FuelU2/accounts", new JsonObject { ["email"] = "fleet@haul.example", ["password"] = "fu2-pass", ["customerId"] = "C-77", ["customerName"] = "Haul Co" });
            Stub.Add("FuelU2/depots", new JsonObject { ["id"] = DepotId, ["name"] = "FuelU Depot A", ["prices"] = new JsonArray(new JsonObject { ["productId"] = "p-50", ["price"] = 21.347 }) });
            Stub.Add("FuelU2/products", new JsonObject { ["id"] = "p-50", ["number"] = "D50", ["name"] = "Diesel 50ppm" });
        }
    }

    [Fact]
    public async Task FuelU2_syncs_its_catalog_registers_the_truck_and_driver_on_the_first_order_and_cancels_it()
    {
        await SetUpAsync(4101);
        var client = app.CreateClient();

        var sync = await JsonAsync(await client.PostAsync("/api/fuelu2/sync-all", null));
        Assert.True(sync.GetProperty("success").GetBoolean(), sync.ToString());
        Assert.Equal(("Haul Co", 1, 1), (sync.GetProperty("customerName").GetString(), sync.GetProperty("depotCount").GetInt32(), sync.GetProperty("productCount").GetInt32()));
        Assert.Equal("D50", (await JsonAsync(await client.GetAsync("/api/fuelu2/products")))[0].GetProperty("number").GetString());

        var push = await JsonAsync(await client.PostAsync("/api/fuelu2/push-order/4101", null));

        Assert.True(push.GetProperty("status").GetBoolean(), push.ToString());
        var order = Stub.List("FuelU2/orders").Last();
        var vehicle = Stub.List("FuelU2/vehicles").Last();
        var driver = Stub.List("FuelU2/drivers").Last();
        Assert.Equal(("FU4GP", 600), (vehicle["registrationNumber"]!.ToString(), vehicle["capacity"]!.GetValue<int>()));
        Assert.Equal(("Fred", "27825551234"), (driver["firstName"]!.ToString(), driver["mobileNumber"]!.ToString()));
        var sent = order["request"]!;
        Assert.Equal((301, "4101", 2, vehicle["guid"]!.ToString(), driver["guid"]!.ToString()),
            (sent["maxFillAmount"]!.GetValue<int>(), sent["pastelReference"]!.ToString(), sent["autoCancelDays"]!.GetValue<int>(), sent["vehicleId"]!.ToString(), sent["driverId"]!.ToString()));
        await using (var db = app.Db())
        {
            var row = await db.QuerySingleAsync("SELECT CRE_INVNO, PASTELREF, fuelu2pushed FROM dieseltrans WHERE ODERNO = 4101");
            Assert.Equal((order["orderId"]!.ToString(), order["otp"]!.ToString(), "Y"), ((string)row.CRE_INVNO, (string)row.PASTELREF, (string)row.fuelu2pushed));
            Assert.Equal(vehicle["guid"]!.ToString(), await db.ExecuteScalarAsync<string>("SELECT fuelu2truckid FROM truckinfo WHERE REGISTRATIONO = 'FU 4-GP'"));
        }
        var again = await JsonAsync(await client.PostAsync("/api/fuelu2/push-order/4101", null));
        Assert.Contains("already authorized", again.GetProperty("msg").GetString());
        Assert.Single(Stub.List("FuelU2/orders"), o => o["request"]!["pastelReference"]!.ToString() == "4101");

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/fuelu2/cancel-order/4101?cancelUser=ops", null)).StatusCode);
        Assert.Equal(7, order["orderStatus"]!.GetValue<int>());
        await using (var db = app.Db())
        {
            Assert.Equal("C", await db.ExecuteScalarAsync<string>("SELECT fuelu2pushed FROM dieseltrans WHERE ODERNO = 4101 AND CANCELORDER = 'Y'"));
        }
    }

    [Fact]
    public async Task An_order_whose_depot_has_no_fuelu2_link_is_marked_failed_without_calling_fuelu2()
    {
        await SetUpAsync(4102, depotLink: "");
        var before = Stub.List("FuelU2/orders").Count;

        var push = await JsonAsync(await app.CreateClient().PostAsync("/api/fuelu2/push-order/4102", null));

        Assert.False(push.GetProperty("status").GetBoolean());
        Assert.Equal(before, Stub.List("FuelU2/orders").Count);
        await using var db = app.Db();
        var row = await db.QuerySingleAsync("SELECT fuelu2pushed, fuelu2errormsg FROM dieseltrans WHERE ODERNO = 4102");
        Assert.Equal("N", (string)row.fuelu2pushed);
        Assert.Contains("does not have a valid Fuel U 2 Supplier Depot Link", (string)row.fuelu2errormsg);
    }
}
