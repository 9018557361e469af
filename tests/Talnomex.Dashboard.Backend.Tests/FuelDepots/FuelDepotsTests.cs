using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.FuelDepots;

/// <summary>The depot screens: depots, their price lists and the provider depot lists.</summary>
[Collection("app")]
public class FuelDepotsTests(TestApp app)
{
    [Fact]
    public async Task Depot_is_created_suspended_and_deleted_with_its_prices()
    {
        var client = app.CreateClient();
        var created = await client.PostAsJsonAsync("/api/fueldepots", new { depotName = " FD Depot ", stockControl = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        int id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();

        await using var db = app.Db();
        var row = await db.QuerySingleAsync("SELECT DEPOTNAME, CONTROLSTOCK FROM diesel_depots WHERE DEPOTCODE = @id", new { id });
        Assert.Equal("FD Depot", (string)row.DEPOTNAME);
        Assert.Equal("Y", (string)row.CONTROLSTOCK);

        (await client.PutAsJsonAsync($"/api/fueldepots/{id}/suspend", new { suspend = true })).EnsureSuccessStatusCode();
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT suspended FROM diesel_depots WHERE DEPOTCODE = @id", new { id }));

        var price = await client.PostAsJsonAsync($"/api/fueldepots/{id}/prices", new { fuelTypeId = 1, price = 21.5m, startDate = "2031-05-01" });
        price.EnsureSuccessStatusCode();
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM depot_price_list WHERE DEPOTCODE = @id", new { id }));

        (await client.DeleteAsync($"/api/fueldepots/{id}")).EnsureSuccessStatusCode();
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM depot_price_list WHERE DEPOTCODE = @id", new { id }));
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/fueldepots/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_depot_is_edited_only_by_a_role_that_role_access_gives_the_edit_screen()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM diesel_depots WHERE DEPOTCODE = 9407; DELETE FROM role_access; DELETE FROM workemail WHERE SLNCODE = 'FDU';
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (9407, 'Old Name'); INSERT INTO workemail (SLNCODE, SLNNAME, PASSWORD) VALUES ('FDU', 'Depot User', 'pw');");
        var client = app.CreateClient();
        async Task<HttpStatusCode> EditAsync(string depotName)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Platform.AuthTests.LoginAsync(client, "FDU", "pw"));
            return (await client.PutAsJsonAsync("/api/fueldepots/9407", new { depotName })).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Forbidden, await EditAsync("New Name"));
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO role_access (application_no, role_code, screen_name) VALUES ('FUEL', 'staff', 'dfEditCreate')");
        Assert.Equal(HttpStatusCode.BadRequest, await EditAsync(" "));
        Assert.Equal(HttpStatusCode.OK, await EditAsync("New Name"));
        await using (var check = app.Db())
            Assert.Equal("New Name", await check.ExecuteScalarAsync<string>("SELECT DEPOTNAME FROM diesel_depots WHERE DEPOTCODE = 9407"));
    }

    [Fact]
    public async Task Supplier_depots_are_synced_from_the_suppliers_api()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM diesel_depots WHERE DEPOTCODE = 9408; DELETE FROM intercompany_partners WHERE supplier_code = 'STSUP1';
                DELETE FROM intercompany_tokens WHERE token_value = 'st-sync-1'; DELETE FROM fms_depots WHERE suppliercode = 'STSUP1';
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (9408, 'Supplier Yard');
                INSERT INTO intercompany_tokens (token_label, token_value, supplier_code) VALUES ('Client', 'st-sync-1', 'STCLI1');
                INSERT INTO intercompany_partners (partner_name, supplier_code, connection_mode, api_url, api_key) VALUES ('ST Supplier', 'STSUP1', 'TOKEN_API', 'http://supplier', 'st-sync-1');");
        // The supplier's program is reached over HTTP.
        await using var clientApp = app.WithWebHostBuilder(b => b.ConfigureServices(s => s.ConfigureAll<HttpClientFactoryOptions>(o =>
            o.HttpMessageHandlerBuilderActions.Add(h => h.PrimaryHandler = app.Server.CreateHandler()))));

        var sync = await (await clientApp.CreateClient().PostAsync("/api/fueldepots/sync/st-depots?supplierCode=STSUP1", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(sync.GetProperty("success").GetBoolean(), sync.ToString());
        await using var check = app.Db();
        Assert.Equal("Supplier Yard", await check.ExecuteScalarAsync<string>("SELECT depotname FROM fms_depots WHERE autono = 9408 AND suppliercode = 'STSUP1'"));
    }

    [Fact]
    public async Task Confirming_a_price_closes_the_open_one_the_day_before_and_locks_it_against_edits()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM depot_price_list WHERE DEPOTCODE = 9401; DELETE FROM diesel_depots WHERE DEPOTCODE = 9401;
            INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (9401, 'Price depot');
            INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9401, 2, '2031-01-01', '9999-12-31', 20, 'Y');
            INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9401, 2, '2031-02-10', '9999-12-31', 22, 'N');");
        var ids = (await db.QueryAsync<int>("SELECT AUTONO FROM depot_price_list WHERE DEPOTCODE = 9401 ORDER BY FROMDATE")).ToList();

        var url = $"/api/fueldepots/confirm-depot-price?priceId={ids[1]}&depotId=9401";
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync(url, null)).StatusCode);

        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("FDU", "fdu@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        (await client.PostAsync(url, null)).EnsureSuccessStatusCode();

        Assert.Equal(new DateTime(2031, 2, 9), await db.ExecuteScalarAsync<DateTime>("SELECT TODATE FROM depot_price_list WHERE AUTONO = @Id", new { Id = ids[0] }));
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT PRICECONFIRMED FROM depot_price_list WHERE AUTONO = @Id", new { Id = ids[1] }));

        var edit = await client.PutAsJsonAsync($"/api/fueldepots/9401/prices/{ids[1]}", new { fuelTypeId = 2, price = 25m, startDate = "2031-02-10" });
        Assert.Equal(HttpStatusCode.BadRequest, edit.StatusCode);
    }

    [Fact]
    public async Task A_later_starting_price_keeps_its_dates_when_an_earlier_price_is_confirmed_or_batch_updated()
    {
        await using var db = app.Db();
        int later = await db.ExecuteScalarAsync<int>(@"DELETE FROM depot_price_list WHERE DEPOTCODE = 9409;
            INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9409, 1, '2031-03-01', '9999-12-31', 23, 'Y'); SELECT LAST_INSERT_ID();");
        int earlier = await db.ExecuteScalarAsync<int>("INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9409, 1, '2031-02-10', '9999-12-31', 22, 'N'); SELECT LAST_INSERT_ID();");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("FDU", "fdu@example.com", TestApp.DatabaseName));

        (await client.PostAsync($"/api/fueldepots/confirm-depot-price?priceId={earlier}&depotId=9409", null)).EnsureSuccessStatusCode();
        Assert.Equal(new DateTime(9999, 12, 31), await db.ExecuteScalarAsync<DateTime>("SELECT TODATE FROM depot_price_list WHERE AUTONO = @later", new { later }));
        (await client.PostAsJsonAsync("/api/fueldepots/global-prices/batch-update", new { startDate = "2031-02-20", items = new[] { new { depotCode = 9409, fuelTypeId = 1, newStd = 22.5m } } })).EnsureSuccessStatusCode();
        Assert.Equal(new DateTime(9999, 12, 31), await db.ExecuteScalarAsync<DateTime>("SELECT TODATE FROM depot_price_list WHERE AUTONO = @later", new { later }));
        Assert.Equal(new DateTime(2031, 2, 19), await db.ExecuteScalarAsync<DateTime>("SELECT TODATE FROM depot_price_list WHERE AUTONO = @earlier", new { earlier }));
    }

    [Fact]
    public async Task A_batch_price_update_closes_only_the_open_price_of_each_items_fuel_type()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM depot_price_list WHERE DEPOTCODE = 9410;
            INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9410, 1, '2031-01-01', '9999-12-31', 20, 'Y'), (9410, 2, '2031-01-01', '9999-12-31', 24, 'Y');");
        var items = new[] { new { depotCode = 9410, fuelTypeId = 1, newStd = 21m }, new { depotCode = 9410, fuelTypeId = 2, newStd = 25m } };

        (await app.CreateClient().PostAsJsonAsync("/api/fueldepots/global-prices/batch-update", new { startDate = "2031-02-01", items })).EnsureSuccessStatusCode();
        var ends = await db.QueryAsync<DateTime>("SELECT TODATE FROM depot_price_list WHERE DEPOTCODE = 9410 ORDER BY fueltype, FROMDATE");
        Assert.Equal(new[] { new DateTime(2031, 1, 31), new DateTime(9999, 12, 31), new DateTime(2031, 1, 31), new DateTime(9999, 12, 31) }, ends);
    }

    [Fact]
    public async Task Tffl_depot_list_is_synced_from_the_provider()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 6; DELETE FROM tffl_depots WHERE tffl_depot_id = 9402;
            INSERT INTO apiservers (apino, apikey) VALUES (6, 'fd-key');");
        app.Stubs.Services.GetRequiredService<ExternalApis.Store>().Add("Tffl/depots", new JsonObject { ["id"] = 9402, ["name"] = "Harbour", ["location"] = "Durban" });

        var json = await app.CreateClient().PostAsync("/api/fueldepots/sync/tffl-depots", null);
        json.EnsureSuccessStatusCode();

        var row = await db.QuerySingleAsync("SELECT tffl_depot_name, tffl_depot_location FROM tffl_depots WHERE tffl_depot_id = 9402");
        Assert.Equal("Harbour", (string)row.tffl_depot_name);
        Assert.Equal("Durban", (string)row.tffl_depot_location);
    }

    [Fact]
    public async Task Reinstating_a_suspended_depot_clears_its_suspended_flag()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM diesel_depots WHERE DEPOTCODE = 9403; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, suspended) VALUES (9403, 'Suspended depot', 'Y');");

        (await app.CreateClient().PatchAsync("/api/fueldepots/9403/reinstate", null)).EnsureSuccessStatusCode();
        Assert.Equal("N", await db.ExecuteScalarAsync<string>("SELECT suspended FROM diesel_depots WHERE DEPOTCODE = 9403"));
    }

    [Fact]
    public async Task Confirming_a_price_by_its_number_marks_it_confirmed()
    {
        await using var db = app.Db();
        int id = await db.ExecuteScalarAsync<int>(@"DELETE FROM depot_price_list WHERE DEPOTCODE = 9404;
            INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9404, 1, '2031-04-01', '9999-12-31', 23, 'N'); SELECT LAST_INSERT_ID();");

        (await app.CreateClient().PatchAsync($"/api/fueldepots/prices/{id}/confirm", null)).EnsureSuccessStatusCode();
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT PRICECONFIRMED FROM depot_price_list WHERE AUTONO = @id", new { id }));
    }

    [Fact]
    public async Task Tfn_depot_sync_stores_the_depots_and_the_default_products()
    {
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/users", new JsonObject { ["username"] = "fd-tfn", ["password"] = "pw" });
        store.Add("Tfn/depots", new JsonObject { ["Number"] = 9405, ["Title"] = "Karoo - Beaufort West", ["Products"] = new JsonArray(new JsonObject { ["ProductCode"] = "D0", ["ProductTitle"] = "Diesel 50" }) });
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM apiservers WHERE apino = 1; INSERT INTO apiservers (apino, apiuser, apipassword, apiaccount) VALUES (1, 'fd-tfn', 'pw', '01/9405');");

        var body = await (await app.CreateClient().PostAsync("/api/fueldepots/sync/tfn-depots", null)).Content.ReadAsStringAsync();
        Assert.Contains("\"success\":true", body);
        Assert.Equal("Karoo", await db.ExecuteScalarAsync<string>("SELECT region FROM tfn_depots WHERE number = 9405"));
        Assert.Equal("Canteen", await db.ExecuteScalarAsync<string>("SELECT name FROM tfn_products WHERE code = 'CAN'"));
    }

    [Fact]
    public async Task Supplier_invoices_list_the_oil_marketers_missing_invoices_of_the_depots_invoice_codes()
    {
        var config = app.Services.GetRequiredService<IConfiguration>();
        (config["OilMarketingApi:Email"], config["OilMarketingApi:Password"]) = ("fd@example.com", "oil-pw");
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("OilMarketing/users", new JsonObject { ["email"] = "fd@example.com", ["password"] = "oil-pw" });
        store.Add("OilMarketing/suppliers", new JsonObject { ["ocode"] = 9406, ["supplierName"] = "Vaal Oil" });
        store.Add("OilMarketing/invoices", new JsonObject { ["ocode"] = 9406, ["INVOICECODE"] = 61, ["invoiceNo"] = "VO-1", ["invoiceDate"] = "2031-01-05" });
        store.Add("OilMarketing/invoices", new JsonObject { ["ocode"] = 9406, ["INVOICECODE"] = 62, ["invoiceNo"] = "VO-2", ["invoiceDate"] = "2031-01-06" });
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM diesel_depots WHERE DEPOTCODE = 9406; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, OCODE, INVOICECODE) VALUES (9406, 'Oil depot', 9406, 61);");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("FDU", "fdu@example.com", TestApp.DatabaseName));

        var json = JsonDocument.Parse(await client.GetStringAsync("/api/fueldepots/supplier-invoices/9406")).RootElement;
        Assert.Equal("Vaal Oil", json.GetProperty("supplierData").GetProperty("supplierName").GetString());
        Assert.Equal("VO-1", json.GetProperty("missingLocalInvoices").EnumerateArray().Single().GetProperty("invoiceNo").GetString());
    }
}
