using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace Talnomex.Dashboard.Backend.Tests.IntercompanyApi;

[Collection("app")]
public class IntercompanySetupTests(TestApp app)
{
    private const string Base = "/api/administration/intercompany-setup";

    [Fact]
    public async Task Pairing_tokens_are_shown_masked_and_stop_opening_the_api_once_revoked()
    {
        var client = app.CreateClient();
        var created = await (await client.PostAsJsonAsync($"{Base}/generate-token", new { tokenLabel = "Sister Haulage", supplierCode = "ICTOK1", scope = "diesel" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        string token = created.GetProperty("tokenValue").GetString()!;
        int id = created.GetProperty("tokenId").GetInt32();
        Assert.StartsWith("st_live_tok_", token);

        var listed = (await client.GetFromJsonAsync<JsonElement>($"{Base}/tokens")).GetProperty("tokens").EnumerateArray().Single(t => t.GetProperty("id").GetInt32() == id);
        Assert.Equal("st_live_..." + token[^4..], listed.GetProperty("token_value").GetString());
        Assert.True(listed.GetProperty("expires_at").GetDateTime() > DateTime.UtcNow.AddDays(364));

        var partner = app.CreateClient();
        partner.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await partner.GetAsync("/api/intercompany/v1/ping")).StatusCode);
        await client.PostAsync($"{Base}/revoke-token/{id}", null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await partner.GetAsync("/api/intercompany/v1/ping")).StatusCode);

        await client.DeleteAsync($"{Base}/token/{id}");
        await using var db = app.Db();
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM intercompany_tokens WHERE id = @id;", new { id }));
    }

    [Fact]
    public async Task The_partner_list_shows_when_a_partner_last_synced()
    {
        int id;
        await using (var db = app.Db())
            id = await db.ExecuteScalarAsync<int>("INSERT INTO intercompany_partners (partner_name, supplier_code) VALUES ('Synced Sister', 'ICLS1'); SELECT LAST_INSERT_ID();");
        var client = app.CreateClient();

        await client.PostAsync($"{Base}/sync-partner/{id}", null);

        var partner = (await client.GetFromJsonAsync<JsonElement>($"{Base}/partners")).GetProperty("partners").EnumerateArray().Single(p => p.GetProperty("id").GetInt32() == id);
        Assert.Equal(DateTime.Today, partner.GetProperty("last_sync_date").GetDateTime().Date);
    }

    [Fact]
    public async Task The_partner_list_shows_the_role_a_partner_was_saved_with()
    {
        var client = app.CreateClient();
        var saved = await (await client.PostAsJsonAsync($"{Base}/save-partner", new { partnerName = "Role Sister", partnerRole = "WASHBAY_SUPPLIER", supplierCode = "ICRL1" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        int id = saved.GetProperty("partnerId").GetInt32();

        var partner = (await client.GetFromJsonAsync<JsonElement>($"{Base}/partners")).GetProperty("partners").EnumerateArray().Single(p => p.GetProperty("id").GetInt32() == id);
        Assert.Equal("WASHBAY_SUPPLIER", partner.GetProperty("partner_type").GetString());
    }

    /// <summary>
    /// The client company (a second company database, chosen by header) syncs from its supplier
    /// partner, the test company, whose intercompany API it reaches over HTTP with the pairing token.
    /// </summary>
    [Fact]
    public async Task A_partner_sync_brings_the_suppliers_depots_washbays_and_prices_through_its_api()
    {
        string clientDb = TestApp.DatabaseName + "_icsetup";
        await app.CreateCompanyDatabaseAsync(clientDb);
        await using (var supplier = app.Db())
            await supplier.ExecuteAsync(@"
                DELETE FROM intercompany_tokens WHERE token_value = 'pair-sync-1'; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'ICSYN1';
                DELETE FROM diesel_depots WHERE DEPOTCODE = 4711; DELETE FROM depot_price_list WHERE DEPOTCODE = 4711;
                DELETE FROM washbay_depots WHERE DEPOTNAME = 'Sync Wash Bay'; DELETE FROM washtypes WHERE `NAME` = 'Sync Full Wash';
                INSERT INTO intercompany_tokens (token_label, token_value, supplier_code) VALUES ('Client', 'pair-sync-1', 'ICSYN1');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, DIESELPRICETYPE) VALUES ('ICSYN1', 'Client Transport', 1);
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (4711, 'Sync Depot');
                INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, COSTPRICE, STDPRICE) VALUES (4711, 2, '2020-01-01', '9999-12-31', 19.10, 21.25);
                INSERT INTO washtypes (`NO`, `NAME`) VALUES (8801, 'Sync Full Wash');
                INSERT INTO washbay_depots (DEPOTNAME) VALUES ('Sync Wash Bay');
                INSERT INTO washbay_pricelist (DEPOTCODE, WASHTYPE, COSTPRICE, STDPRICE)
                    SELECT d.DEPOTCODE, w.`NO`, 120, 150 FROM washbay_depots d, washtypes w WHERE d.DEPOTNAME = 'Sync Wash Bay' AND w.`NAME` = 'Sync Full Wash';");
        await using (var local = app.Db(clientDb))
            await local.ExecuteAsync("INSERT INTO washtypes (`NO`, `NAME`) VALUES (12, 'Sync Full Wash');");

        // The client company's program reaches the supplier's program over HTTP.
        await using var clientApp = app.WithWebHostBuilder(b => b.ConfigureServices(s => s.ConfigureAll<HttpClientFactoryOptions>(o =>
            o.HttpMessageHandlerBuilderActions.Add(h => h.PrimaryHandler = app.Server.CreateHandler()))));
        var client = clientApp.CreateClient();
        client.DefaultRequestHeaders.Add("X-Company-Database", clientDb);

        var check = await (await client.PostAsJsonAsync($"{Base}/test-connection", new { apiUrl = "http://supplier", pairingToken = "pair-sync-1" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(check.GetProperty("success").GetBoolean(), check.ToString());
        int partnerId = (await (await client.PostAsJsonAsync($"{Base}/save-partner", new
        {
            partnerName = "Supplier Sister", supplierCode = "ICSUPS", washbaySupplierCode = "ICWBS", apiUrl = "http://supplier", pairingToken = "pair-sync-1"
        })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("partnerId").GetInt32();

        var sync = await (await client.PostAsync($"{Base}/sync-partner/{partnerId}", null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(sync.GetProperty("syncedDepots").GetInt32() >= 1, sync.ToString());
        await using var db = app.Db(clientDb);
        Assert.Equal("Sync Depot", await db.ExecuteScalarAsync<string>("SELECT depotname FROM st_depots WHERE autono = 4711 AND suppliercode = 'ICSUPS';"));
        Assert.Equal(21.25m, await db.ExecuteScalarAsync<decimal>("SELECT STDPRICE FROM depot_price_list WHERE DEPOTCODE = 4711 AND fueltype = 2;"));
        var wash = await db.QuerySingleAsync(@"SELECT d.st_supplier, p.COSTPRICE, p.STDPRICE FROM washbay_depots d
            JOIN washbay_pricelist p ON p.DEPOTCODE = d.DEPOTCODE JOIN washtypes w ON w.`NO` = p.WASHTYPE
            WHERE d.DEPOTNAME = 'Sync Wash Bay' AND w.`NAME` = 'Sync Full Wash';");
        Assert.Equal("ICWBS", (string)wash.st_supplier);
        Assert.Equal(150m, (decimal)wash.STDPRICE);
        Assert.StartsWith("Synced ", await db.ExecuteScalarAsync<string>("SELECT last_sync_status FROM intercompany_partners WHERE id = @partnerId;", new { partnerId }));
    }
}
