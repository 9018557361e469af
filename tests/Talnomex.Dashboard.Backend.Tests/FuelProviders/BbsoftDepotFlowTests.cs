using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;

namespace Talnomex.Dashboard.Backend.Tests.FuelProviders;

/// <summary>api/bbsoft and api/depotflow against their stand-ins (stubs/ExternalApis/BbsoftApi.cs, DepotFlowApi.cs).</summary>
[Collection("app")]
public class BbsoftDepotFlowTests(TestApp app)
{
    private ExternalApis.Store Stub => app.Stubs.Services.GetRequiredService<ExternalApis.Store>();

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Bbsoft_syncs_products_registers_the_unknown_truck_places_the_order_with_the_depot_product_and_cancels_it()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 9; INSERT INTO apiservers (apino, apiurl) VALUES (9, @Url);
                DELETE FROM diesel_depots WHERE DEPOTCODE = 51; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, bbsoftAPIKey, bbsoftAccountNo, bbsoftfueltype) VALUES (51, 'BB Depot', 'BBKEY', 'ACC51', 12);
                DELETE FROM dieseltrans WHERE ODERNO = 5101; INSERT INTO dieseltrans (ODERNO, DEPOTCODE, HORSEREGNO, ORDERLITER, DRIVERNUMBER) VALUES (5101, 51, 'BB51GP', 220, 'Sam');",
                new { Url = app.StubsUrl + "/Bbsoft" });
        }
        Stub.Add("Bbsoft/products", new JsonObject { ["id"] = 12, ["product_code"] = "ULP95", ["product_description"] = "Unleaded 95" });
        var client = app.CreateClient();

        var sync = await JsonAsync(await client.PostAsJsonAsync("/api/bbsoft/sync-products", new { }));
        Assert.Equal("ULP95", sync.GetProperty("products").EnumerateArray().Single(p => p.GetProperty("productId").GetInt32() == 12).GetProperty("productCode").GetString());

        var push = await client.PostAsync("/api/bbsoft/push-order/5101", null);
        Assert.Equal(HttpStatusCode.OK, push.StatusCode);
        var id = (await JsonAsync(push)).GetProperty("bbsoftOrderId").GetString();
        var order = Stub.List("Bbsoft/orders").Single(o => o["id"]!.ToString() == id);
        Assert.Equal(("ULP95", "ACC51", "BB51GP", "Sam", "220.00"), (order["product"]!.ToString(), order["account"]!.ToString(), order["regNo"]!.ToString(), order["driver"]!.ToString(), order["litres"]!.ToString()));
        Assert.Contains(Stub.List("Bbsoft/vehicles"), v => v["regNo"]!.ToString() == "BB51GP" && v["account"]!.ToString() == "ACC51");
        await using (var db = app.Db())
            Assert.Equal((id, "5101"), await db.QuerySingleAsync<(string, string)>("SELECT PASTELREF, CRE_INVNO FROM dieseltrans WHERE ODERNO = 5101"));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/bbsoft/cancel-order/5101", null)).StatusCode);
        Assert.Equal("CANCELLED", order["status"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/bbsoft/cancel-order/5101", null)).StatusCode);
    }

    [Fact]
    public async Task DepotFlow_syncs_depots_pushes_an_order_with_its_otp_and_cancels_it()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 12; INSERT INTO apiservers (apino, apikey) VALUES (12, 'DFKEY');
                DELETE FROM diesel_depots WHERE DEPOTCODE = 61; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, depotflowDepot) VALUES (61, 'DF Depot', 901);
                DELETE FROM dieseltrans WHERE ODERNO IN (6101, 6102); INSERT INTO dieseltrans (ODERNO, DEPOTCODE, HORSEREGNO, ORDERLITER) VALUES (6101, 61, 'DF61GP', 150), (6102, 61, 'DF62GP', 0);");
        }
        Stub.Add("DepotFlow/depots", new JsonObject { ["id"] = 901, ["name"] = "DepotFlow Site 901" });
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/depotflow/sync-depots", null)).StatusCode);
        Assert.Contains((await JsonAsync(await client.GetAsync("/api/depotflow/depots"))).EnumerateArray(), d => d.GetProperty("name").GetString() == "DepotFlow Site 901");

        var push = await JsonAsync(await client.PostAsync("/api/depotflow/push-order/6101", null));
        var number = push.GetProperty("orderNumber").GetString();
        var order = Stub.List("DepotFlow/orders").Single(o => o["order_number"]!.ToString() == number);
        Assert.Equal(("901", "DF61GP", "150", "6101"), (order["request"]!["depot_id"]!.ToString(), order["request"]!["truck_reg"]!.ToString(), order["request"]!["litres"]!.ToString(), order["request"]!["order_number"]!.ToString()));
        await using (var db = app.Db())
            Assert.Equal((order["otp"]!.ToString(), number), await db.QuerySingleAsync<(string, string)>("SELECT PASTELREF, CRE_INVNO FROM dieseltrans WHERE ODERNO = 6101"));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/depotflow/cancel-order/6101?cancelUser=disp", null)).StatusCode);
        Assert.Equal("CANCELLED", order["status"]!.ToString());
        await using (var db = app.Db())
            Assert.Equal(("Y", "disp"), await db.QuerySingleAsync<(string, string)>("SELECT CANCELORDER, CANCELBY FROM dieseltrans WHERE ODERNO = 6101"));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/depotflow/cancel-order/6102", null)).StatusCode);
    }
}
