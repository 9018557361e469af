using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.IntercompanyIntake;

[Collection("app")]
public class OrderIntakeTests(TestApp app)
{
    private const string Base = "/api/intercompany/order-intake";

    private async Task<int> AddPartnerAsync(string name, string sql)
    {
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM intercompany_partners WHERE partner_name = @name;", new { name });
        return await db.ExecuteScalarAsync<int>(sql + " SELECT LAST_INSERT_ID();", new { name });
    }

    [Fact]
    public async Task Partners_are_listed_per_module_under_their_local_names_and_moved_to_the_token_api()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM clients WHERE DEB_CODE = 'ICSIS1'; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'ICSUP1';
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('ICSIS1', 'Sister Haulage Ltd');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('ICSUP1', 'SISTER FUEL');");
        await AddPartnerAsync("Sister Haulage", "INSERT INTO intercompany_partners (partner_name, client_code, connection_mode, target_database) VALUES (@name, 'ICSIS1', 'DIRECT_DB', 'sister_db');");
        await AddPartnerAsync("Sister Fuel", "INSERT INTO intercompany_partners (partner_name, supplier_code) VALUES (@name, 'ICSUP1');");
        var client = app.CreateClient();

        var loads = await client.GetFromJsonAsync<JsonElement>($"{Base}/partners?module=loads");
        var haulage = loads.EnumerateArray().Single(p => p.GetProperty("code").GetString() == "ICSIS1");
        Assert.Equal("Sister Haulage (Client: ICSIS1 - Sister Haulage Ltd)", haulage.GetProperty("display_name").GetString());
        Assert.Equal("TOKEN_API", haulage.GetProperty("connection_mode").GetString());

        var diesel = await client.GetFromJsonAsync<JsonElement>($"{Base}/partners?module=diesel");
        var fuel = diesel.EnumerateArray().Single(p => p.GetProperty("code").GetString() == "ICSUP1");
        Assert.Equal("Sister Fuel (Supplier: ICSUP1)", fuel.GetProperty("display_name").GetString());
        Assert.DoesNotContain(diesel.EnumerateArray(), p => p.GetProperty("code").GetString() == "ICSIS1");

        await using var check = app.Db();
        var stored = await check.QuerySingleAsync("SELECT connection_mode, target_database FROM intercompany_partners WHERE partner_name = 'Sister Haulage';");
        Assert.Equal("TOKEN_API", (string)stored.connection_mode);
        Assert.Equal("", (string)stored.target_database);
    }

    private async Task<int> AddDieselSetupAsync()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM truckinfo WHERE REGISTRATIONO = 'IC 100 GP'; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'ICSUB9';
                DELETE FROM diesel_depots WHERE DEPOTCODE = 941; DELETE FROM depot_price_list WHERE DEPOTCODE = 941;
                DELETE FROM subsdepotprice WHERE crnumber = 'ICSUB9'; DELETE FROM dieseltrans WHERE PASTELREF IN ('5501', '5502');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, DIESELPRICETYPE) VALUES ('ICSUB9', 'Sub Nine', 1);
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, COSTGROUP, VEHGROUP) VALUES ('IC 100 GP', 'F100', 'ICSUB9', 3, 4);
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (941, 'Sister North');
                INSERT INTO depot_price_list (DEPOTCODE, FROMDATE, COSTPRICE, STDPRICE) VALUES (941, '2026-01-01', 20.1234, 21.5);
                INSERT INTO subsdepotprice (crnumber, depotcode, pricetype, customprice) VALUES ('ICSUB9', 941, 4, 0.75);");
        return await AddPartnerAsync("Sister Fuel Depot", "INSERT INTO intercompany_partners (partner_name, supplier_code) VALUES (@name, 'ICSUP2');");
    }

    [Fact]
    public async Task Diesel_lookups_give_each_truck_its_subcontractor_price_type_and_depot_overrides()
    {
        await AddDieselSetupAsync();

        var body = await app.CreateClient().GetFromJsonAsync<JsonElement>($"{Base}/diesel-onboarding/lookups");

        Assert.Contains(body.GetProperty("partners").EnumerateArray(), p => p.GetProperty("displayName").GetString() == "Sister Fuel Depot (Supplier: ICSUP2)");
        var truck = body.GetProperty("vehicles").EnumerateArray().Single(v => v.GetProperty("regNo").GetString() == "IC 100 GP");
        Assert.Equal("IC100GP", truck.GetProperty("regNoClean").GetString());
        Assert.Equal("Sub Nine", truck.GetProperty("subName").GetString());
        Assert.Equal("Standard Price", truck.GetProperty("autoPriceTypeLabel").GetString());
        var over = body.GetProperty("subDepotOverrides").EnumerateArray().Single(o => o.GetProperty("subCode").GetString() == "ICSUB9");
        Assert.Equal(4, over.GetProperty("priceType").GetInt32());
        Assert.Equal(0.75m, over.GetProperty("customPrice").GetDecimal());
    }

    [Fact]
    public async Task Supplier_diesel_orders_become_open_local_orders_priced_for_the_trucks_subcontractor()
    {
        int partnerId = await AddDieselSetupAsync();
        var order = new { remoteOrderNo = "5501", selectedRegNo = "ic100gp", orderDate = "2026-03-02", depotCode = 941, litres = 150.12345m, docketNo = "D-1" };

        var response = await app.CreateClient().PostAsJsonAsync($"{Base}/diesel-onboarding/create-orders", new
        {
            partnerId,
            orders = new object[] { order, order with { litres = 10m }, new { remoteOrderNo = "5502", selectedRegNo = "IC100GP", depotCode = 941, litres = 0m } }
        });

        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, body.GetProperty("createdCount").GetInt32());
        Assert.Equal(2, body.GetProperty("failedCount").GetInt32());
        var results = body.GetProperty("results").EnumerateArray().ToList();
        Assert.StartsWith("Supplier Order #5501 already has local Order #", results[1].GetProperty("message").GetString());
        Assert.Equal("Order litres must be greater than zero.", results[2].GetProperty("message").GetString());

        await using var db = app.Db();
        var row = await db.QuerySingleAsync("SELECT * FROM dieseltrans WHERE PASTELREF = '5501';");
        Assert.Equal(results[0].GetProperty("localOrderNo").GetInt32(), (int)row.ODERNO);
        Assert.Equal("IC 100 GP", (string)row.HORSEREGNO);
        Assert.Equal("ICSUB9", (string)row.SUBCODE);
        Assert.Equal(20.1234m, (decimal)row.ORDERCOSTPRICE);
        Assert.Equal(20.8734m, (decimal)row.DEPOTPRICE);   // cost price plus the subcontractor's 0.75 markup at this depot
        Assert.Equal(3133.59m, (decimal)row.ORDERAMOUNT);
        Assert.Equal("5501", (string)row.onlineorderno);
        Assert.Equal("Y", (string)row.fuelonlinesystem);
        Assert.Equal("N", (string)row.INVOICED);
        Assert.Equal("IC_SYNC", (string)row.ORDERBYCODE);
    }

    [Fact]
    public async Task Washbay_lookups_give_each_truck_its_subcontractor_washbay_price_type()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM truckinfo WHERE REGISTRATIONO = 'IC200GP'; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'ICSUB8';
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, MAINPRICETYPE) VALUES ('ICSUB8', 'Sub Eight', 3);
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER) VALUES ('IC200GP', 'F200', 'ICSUB8');");
        await AddPartnerAsync("Sister Wash", "INSERT INTO intercompany_partners (partner_name, supplier_code, washbay_supplier_code) VALUES (@name, 'ICSUP5', 'ICWB1');");

        var body = await app.CreateClient().GetFromJsonAsync<JsonElement>($"{Base}/washbay-onboarding/lookups");

        var partner = body.GetProperty("partners").EnumerateArray().Single(p => p.GetProperty("partnerName").GetString() == "Sister Wash");
        Assert.Equal("ICWB1", partner.GetProperty("washbaySupplierCode").GetString());
        var truck = body.GetProperty("vehicles").EnumerateArray().Single(v => v.GetProperty("regNo").GetString() == "IC200GP");
        Assert.Equal(3, truck.GetProperty("washbayPriceType").GetInt32());
        Assert.Equal("Special Price", truck.GetProperty("priceTypeLabel").GetString());
    }

    [Fact]
    public async Task A_supplier_washbay_order_is_created_once_at_the_price_of_the_trucks_price_type()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM truckinfo WHERE REGISTRATIONO = 'IC300GP'; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'ICSUB9';
                DELETE FROM washbaytrans WHERE PASTELREF = 'SUPWB-77'; DELETE FROM washbay_depots WHERE DEPOTCODE = 9301; DELETE FROM washbay_pricelist WHERE DEPOTCODE = 9301;
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, MAINPRICETYPE) VALUES ('ICSUB9', 'Sub Nine', 3);
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER) VALUES ('IC300GP', 'F300', 'ICSUB9');
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9301, 'Local Wash');
                INSERT INTO washbay_pricelist (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE)
                VALUES (9301, 4, '2026-01-01', '2026-12-31', 80, 100, 90, 85);");
        int partnerId = await AddPartnerAsync("Sister Wash Orders", "INSERT INTO intercompany_partners (partner_name, supplier_code, washbay_supplier_code) VALUES (@name, 'ICSUP6', 'ICWB6');");
        var order = new { partnerId, orders = new[] { new { remoteOrderNo = "SUPWB-77", selectedRegNo = "ic 300 gp", orderDate = "2026-06-01", depotCode = 9301, washTypes = new[] { new { localWashType = 4 } } } } };
        var client = app.CreateClient();

        var first = await (await client.PostAsJsonAsync($"{Base}/washbay-onboarding/create-orders", order)).Content.ReadFromJsonAsync<JsonElement>();
        var again = await (await client.PostAsJsonAsync($"{Base}/washbay-onboarding/create-orders", order)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(1, first.GetProperty("count").GetInt32());
        Assert.Equal(0, again.GetProperty("count").GetInt32());
        Assert.StartsWith("Skipped", again.GetProperty("results")[0].GetProperty("message").GetString());
        await using var check = app.Db();
        var row = await check.QuerySingleAsync("SELECT DEPOTPRICE, ORDERCOSTPRICE, SUPPLIERCODE FROM washbaytrans WHERE PASTELREF = 'SUPWB-77'");
        Assert.Equal(85m, (decimal)row.DEPOTPRICE);
        Assert.Equal(80m, (decimal)row.ORDERCOSTPRICE);
        Assert.Equal("ICWB6", (string)row.SUPPLIERCODE);
    }

    [Fact]
    public async Task Previews_say_why_the_supplier_could_not_be_read()
    {
        int unreachable = await AddPartnerAsync("Sister Offline", "INSERT INTO intercompany_partners (partner_name, supplier_code, api_url, api_key) VALUES (@name, 'ICSUP3', 'http://127.0.0.1:9', 'tok-3');");
        int noToken = await AddPartnerAsync("Sister Tokenless", "INSERT INTO intercompany_partners (partner_name, supplier_code, api_url) VALUES (@name, 'ICSUP4', 'http://127.0.0.1:9');");
        int unset = await AddPartnerAsync("Sister Unset", "INSERT INTO intercompany_partners (partner_name, supplier_code) VALUES (@name, 'ICSUP6');");
        var client = app.CreateClient();

        async Task<string> ErrorAsync(string route, int partnerId)
        {
            var response = await client.PostAsJsonAsync($"{Base}/{route}", new { partnerId, startDate = "2026-03-01", endDate = "2026-03-31" });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
        }

        Assert.StartsWith("Failed to contact Supplier API 'http://127.0.0.1:9'", await ErrorAsync("preview-diesel", unreachable));
        Assert.Equal("Partner 'Sister Tokenless' has no API token configured.", await ErrorAsync("preview-diesel", noToken));
        Assert.Equal("Partner 'Sister Unset' has neither a target database nor an API URL configured.", await ErrorAsync("preview-diesel", unset));
        Assert.StartsWith("Failed to contact Supplier API 'http://127.0.0.1:9'", await ErrorAsync("onboard-washbay", unreachable));
    }
}
