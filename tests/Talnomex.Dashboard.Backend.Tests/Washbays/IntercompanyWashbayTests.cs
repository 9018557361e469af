using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace Talnomex.Dashboard.Backend.Tests.Washbays;

[Collection("app")]
public class IntercompanyWashbayTests(TestApp app)
{
    [Fact]
    public async Task An_order_at_a_sister_depot_is_placed_with_the_sister_and_settled_from_its_invoice()
    {
        var sisterDb = TestApp.DatabaseName + "_wbsister";
        await app.CreateCompanyDatabaseAsync(sisterDb);
        await using (var sister = app.Db(sisterDb))
            await sister.ExecuteAsync(@"
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (7, 'Sister Bay');
                INSERT INTO washtypes (`NO`, NAME) VALUES (5, 'Sister Superlink');
                INSERT INTO intercompany_tokens (token_value, supplier_code) VALUES ('wb-token', 'MAINCO');");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM intercompany_partners WHERE partner_name = 'Sister Wash';
                DELETE FROM washbay_depots WHERE DEPOTCODE = 9102; DELETE FROM washtypes WHERE `NO` = 9102;
                DELETE FROM washbay_washtypes_link WHERE depotcode = 9102; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSIS';
                INSERT INTO intercompany_partners (partner_name, washbay_supplier_code, connection_mode, target_database, api_key)
                    VALUES ('Sister Wash', 'WBSIS', 'DIRECT_DB', @sisterDb, 'wb-token');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, CRE_VAT_NO) VALUES ('WBSIS', 'Sister Wash', '4999');
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME, st_onlinelink, st_supplier, st_depotcode) VALUES (9102, 'Sister Link', 'Y', 'WBSIS', '7');
                INSERT INTO washtypes (`NO`, NAME) VALUES (9102, 'Superlink');
                INSERT INTO washbay_washtypes_link (depotcode, washtype, suppliercode, supplier_washtype, supplier_depotcode) VALUES (9102, 9102, 'WBSIS', 5, 7);",
                new { sisterDb });
        var client = await WashbayOrderTests.SignedInAsync(app);

        var orderNo = await WashbayOrderTests.CreateOrderAsync(client, new { horseRegNo = "IC01GP", orderDate = "2025-06-01", depotCode = 9102, amount = 520, orderCostPrice = 400, subCode = "WBSUB1", washTypes = new[] { 9102 } });

        await using var check = app.Db();
        var remoteNo = int.Parse(await check.ExecuteScalarAsync<string>("SELECT PASTELREF FROM washbaytrans WHERE ORDERNO = @orderNo", new { orderNo }) ?? "0");
        await using (var sister = app.Db(sisterDb))
        {
            var placed = await sister.QuerySingleAsync("SELECT DEPOTCODE, AMOUNT, SUBCODE, stsuborderno FROM washbaytrans WHERE ORDERNO = @remoteNo", new { remoteNo });
            Assert.Equal(7, (int)placed.DEPOTCODE);
            Assert.Equal(400m, (decimal)placed.AMOUNT);
            Assert.Equal("MAINCO", (string)placed.SUBCODE);
            Assert.Equal(orderNo, (int)placed.stsuborderno);
            Assert.Equal(5, await sister.ExecuteScalarAsync<int>("SELECT WASHTYPE FROM washordertypes WHERE ORDERNO = @remoteNo", new { remoteNo }));
        }

        var notYet = await (await client.PostAsync($"/api/washbays/intercompany/sync/{orderNo}", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(notYet.GetProperty("success").GetBoolean());

        var sisterClient = app.CreateClient();
        sisterClient.DefaultRequestHeaders.Add("X-Company-Database", sisterDb);
        var sisterInvoice = await (await sisterClient.PostAsJsonAsync($"/api/washbays/{remoteNo}/invoice", new { })).Content.ReadFromJsonAsync<JsonElement>();
        var sisterInvNo = sisterInvoice.GetProperty("cInvNo").GetString();

        var settled = await (await client.PostAsync($"/api/washbays/intercompany/sync/{orderNo}", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(settled.GetProperty("success").GetBoolean(), settled.ToString());
        var order = await check.QuerySingleAsync("SELECT SINVOICED, SINVNO, SINVINCL, SUPPLIERCODE FROM washbaytrans WHERE ORDERNO = @orderNo", new { orderNo });
        Assert.Equal("Y", (string)order.SINVOICED);
        Assert.Equal(sisterInvNo, (string)order.SINVNO);
        Assert.Equal(460m, (decimal)order.SINVINCL);
        Assert.Equal("WBSIS", (string)order.SUPPLIERCODE);
    }

    /// <summary>
    /// A company (a second database, chosen by header) orders at a depot of its sister, the test
    /// company, whose intercompany API it reaches over HTTP with a key the sister issued.
    /// </summary>
    [Fact]
    public async Task An_order_at_a_sister_depot_reached_through_its_api_keeps_the_sisters_order_number()
    {
        var ownDb = TestApp.DatabaseName + "_wbapi";
        await app.CreateCompanyDatabaseAsync(ownDb);
        await using (var own = app.Db(ownDb))
            await own.ExecuteAsync(@"
                INSERT INTO intercompany_partners (partner_name, washbay_supplier_code, api_url, api_key) VALUES ('Api Sister', 'WBAPI', 'http://sister', 'wb-api-key');
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME, st_onlinelink, st_supplier, st_depotcode) VALUES (9104, 'Api Link', 'Y', 'WBAPI', '9105');");
        await using (var sister = app.Db())
            await sister.ExecuteAsync(@"
                DELETE FROM washbay_depots WHERE DEPOTCODE = 9105; DELETE FROM external_api_credentials WHERE api_key = 'wb-api-key';
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9105, 'Api Sister Bay');
                INSERT INTO external_api_credentials (sub_code, client_name, api_key) VALUES ('APICO', 'Own Co', 'wb-api-key');");
        var signedIn = await WashbayOrderTests.SignedInAsync(app);
        await using var ownApp = app.WithWebHostBuilder(b => b.ConfigureServices(s => s.ConfigureAll<HttpClientFactoryOptions>(o =>
            o.HttpMessageHandlerBuilderActions.Add(h => h.PrimaryHandler = app.Server.CreateHandler()))));
        var client = ownApp.CreateClient();
        client.DefaultRequestHeaders.Authorization = signedIn.DefaultRequestHeaders.Authorization;
        client.DefaultRequestHeaders.Add("X-Company-Database", ownDb);

        var body = await (await client.PostAsJsonAsync("/api/washbays/create", new { horseRegNo = "API1GP", orderDate = "2025-06-02", depotCode = 9104, amount = 300, orderCostPrice = 250 }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("interCompanyPushed").GetBoolean(), body.ToString());
        await using var check = app.Db(ownDb);
        var remoteNo = await check.ExecuteScalarAsync<string>("SELECT PASTELREF FROM washbaytrans WHERE ORDERNO = @orderNo", new { orderNo = body.GetProperty("orderNo").GetInt32() });
        await using var sisterCheck = app.Db();
        Assert.Equal(("APICO", 250m), await sisterCheck.QuerySingleAsync<(string, decimal)>("SELECT SUBCODE, AMOUNT FROM washbaytrans WHERE ORDERNO = @remoteNo AND DEPOTCODE = 9105", new { remoteNo }));
    }

    [Fact]
    public async Task The_processing_suppliers_list_shows_a_partners_api_key_and_secret_masked()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM intercompany_partners WHERE partner_name = 'Proc Wash'; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBPROC';
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES, SUSPENDED, supplierapiaccess) VALUES ('WBPROC', 'Proc Wash', 2, 'N', 'Y');
                INSERT INTO intercompany_partners (partner_name, washbay_supplier_code, api_url, api_key, api_secret) VALUES ('Proc Wash', 'WBPROC', 'https://proc.example', 'proc-key', 'proc-secret');");

        var list = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/washbays/processing/suppliers");
        var supplier = list.EnumerateArray().Single(s => s.GetProperty("SupplierCode").GetString() == "WBPROC");
        Assert.Equal(("https://proc.example", "********", "********"),
            (supplier.GetProperty("Url").GetString(), supplier.GetProperty("Username").GetString(), supplier.GetProperty("Password").GetString()));
    }
}
