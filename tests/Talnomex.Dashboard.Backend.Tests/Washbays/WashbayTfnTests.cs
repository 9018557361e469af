using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;

namespace Talnomex.Dashboard.Backend.Tests.Washbays;

[Collection("app")]
public class WashbayTfnTests(TestApp app)
{
    [Fact]
    public async Task An_order_at_a_TFN_linked_depot_is_authorised_on_TFN_and_withdrawn_there_and_the_login_syncs_the_wash_depots()
    {
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/users", new JsonObject { ["username"] = "wb-tfn", ["password"] = "pw" });
        store.Add("Tfn/depots", new JsonObject { ["Number"] = 9104, ["Title"] = "TFN Depot Wash", ["GPSLatitude"] = -26.25, ["Products"] = new JsonArray(
            new JsonObject { ["ProductCode"] = "TW", ["ProductTitle"] = "Truck Wash" }, new JsonObject { ["ProductCode"] = "D50", ["ProductTitle"] = "Diesel 50ppm" }) });
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM apiservers WHERE apino = 1; DELETE FROM washbay_depots WHERE DEPOTCODE = 9103;
                DELETE FROM truckinfo WHERE REGISTRATIONO = 'TW 10 GP';
                INSERT INTO apiservers (apino, apiurl, apiuser, apipassword, apiaccount) VALUES (1, 'https://api.tfn.co.za', 'wb-tfn', 'pw', '01/9103');
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME, tfn_onlinelink, tfn_depotcode, tfn_supplier) VALUES (9103, 'TFN Wash', 'Y', '501', '01/9103');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, tanksize) VALUES ('TW 10 GP', 'F10', 600);");
        var client = await WashbayOrderTests.SignedInAsync(app);

        var response = await client.PostAsJsonAsync("/api/washbays/create", new { horseRegNo = "TW 10 GP", orderDate = "2025-07-01", depotCode = 9103, amount = 520, orderCostPrice = 400 });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("tfnPushed").GetBoolean(), body.ToString());
        var orderNo = body.GetProperty("orderNo").GetInt32();
        var tfnOrderNo = body.GetProperty("tfnOrderNumber").GetString();
        var sent = store.List("Tfn/orders").Single(o => o["OrderNumber"]?.ToString() == tfnOrderNo);
        Assert.Equal(orderNo.ToString(), sent["CustomerReference"]?.ToString());
        Assert.Equal(400, sent["Entries"]![0]!["MaxAllocation"]!.GetValue<double>());
        Assert.Equal("W", sent["Entries"]![0]!["ProductCode"]!.ToString());

        (await client.PostAsJsonAsync($"/api/washbays/cancel-order/{orderNo}", new { reason = "No show" })).EnsureSuccessStatusCode();
        Assert.True(sent["IsDeleted"]?.GetValue<bool>());

        // The TFN login the order used lists its customer's depots; the wash depot is kept with its wash product.
        (await client.PostAsJsonAsync("/api/washbays/tfn/sync-depots", new { })).EnsureSuccessStatusCode();
        await using var db2 = app.Db();
        Assert.Equal(("TFN Depot Wash", -26.25, "9103", 2, 1), await db2.QuerySingleAsync<(string, double, string, int, int)>(
            "SELECT depot_title, gps_latitude, customer_number, total_products_count, washbay_products_count FROM tfn_washbays WHERE depot_number = 9104"));
        Assert.Equal("TW", await db2.ExecuteScalarAsync<string>("SELECT GROUP_CONCAT(product_code) FROM tfn_washbay_products WHERE depot_number = 9104"));
    }

    [Fact]
    public async Task The_washbay_depot_sync_signs_in_to_TFN_and_keeps_the_wash_depots()
    {
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/users", new JsonObject { ["username"] = "wb-sync", ["password"] = "pw" });
        store.Add("Tfn/depots", new JsonObject { ["Number"] = 9105, ["Title"] = "TFN Sync Wash", ["Products"] = new JsonArray(new JsonObject { ["ProductCode"] = "TW", ["ProductTitle"] = "Truck Wash" }) });
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 1;
            INSERT INTO apiservers (apino, apiurl, apiuser, apipassword, apiaccount) VALUES (1, @url, 'wb-sync', 'pw', '01/9105');", new { url = app.StubsUrl + "/Tfn" });
        var client = await WashbayOrderTests.SignedInAsync(app);

        var body = await (await client.PostAsJsonAsync("/api/washbays/sync-depots", new { })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        Assert.Equal("TFN Sync Wash", await db.ExecuteScalarAsync<string>("SELECT depot_title FROM tfn_washbays WHERE depot_number = 9105"));
    }

    [Fact]
    public async Task The_washbay_depot_sync_refuses_a_local_address_other_than_the_stored_one()
    {
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/users", new JsonObject { ["username"] = "wb-local", ["password"] = "pw" });
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 1;
            INSERT INTO apiservers (apino, apiurl, apiuser, apipassword, apiaccount) VALUES (1, 'https://api.tfn.co.za', 'wb-tfn', 'pw', '01/9105');");
        var client = await WashbayOrderTests.SignedInAsync(app);

        var response = await client.PostAsJsonAsync("/api/washbays/sync-depots", new { baseUrl = app.StubsUrl + "/Tfn", username = "wb-local", password = "pw" });
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, response.StatusCode);
        Assert.DoesNotContain(store.List("Tfn/tokens"), t => t["username"]?.ToString() == "wb-local");
    }

    [Fact]
    public async Task A_TFN_depot_is_priced_from_TFNs_price_of_its_wash_product()
    {
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/users", new JsonObject { ["username"] = "wb-price", ["password"] = "pw" });
        store.Add("Tfn/prices", new JsonObject { ["ProductCode"] = "W", ["SupplierNumber"] = "9106", ["Price"] = 850.5 });
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 1;
            INSERT INTO apiservers (apino, apiurl, apiuser, apipassword, apiaccount) VALUES (1, @url, 'wb-price', 'pw', '01/9106');", new { url = app.StubsUrl + "/Tfn" });
        var client = await WashbayOrderTests.SignedInAsync(app);

        var body = await (await client.GetAsync("/api/washbays/tfn/pricing/9106?productCode=W")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(850.5, body.GetProperty("finalPrice").GetDouble());
    }
}
