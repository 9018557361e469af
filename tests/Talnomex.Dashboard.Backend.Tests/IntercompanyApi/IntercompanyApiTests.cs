using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.IntercompanyApi;

/// <summary>
/// The intercompany API as a partner company calls it: the supplier is another company database of
/// this backend (chosen by the X-Company-Database header), the caller holds one of its pairing tokens.
/// </summary>
[Collection("app")]
public class IntercompanyApiTests(TestApp app) : IAsyncLifetime
{
    private static readonly string SupplierDb = TestApp.DatabaseName + "_icapi";
    private static Task? _created;

    public Task InitializeAsync() => _created ??= CreateSupplierAsync();
    public Task DisposeAsync() => Task.CompletedTask;

    private async Task CreateSupplierAsync()
    {
        await app.CreateCompanyDatabaseAsync(SupplierDb);
        await using var db = app.Db(SupplierDb);
        await db.ExecuteAsync(@"
            INSERT INTO companyinfo (COMPANYNAME) VALUES ('Supplier Fuels');
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('ICSUB1', 'Sister Transport'), ('ICSUB2', 'Other Transport');
            INSERT INTO intercompany_tokens (token_label, token_value, partner_company, supplier_code, scope, is_active, expires_at) VALUES
                ('Sister', 'tok-all', 'Sister Transport Ltd', 'ICSUB1', 'loads,diesel,washbays', 'Y', NULL),
                ('Sister diesel', 'tok-diesel', 'Sister Transport Ltd', 'ICSUB1', 'diesel', 'Y', NULL),
                ('Old', 'tok-revoked', '', 'ICSUB1', 'loads', 'N', NULL),
                ('Expired', 'tok-expired', '', 'ICSUB1', 'loads', 'Y', '2020-01-01');
            INSERT INTO external_api_credentials (sub_code, client_name, api_key, is_active) VALUES ('ICSUB1', 'Legacy link', 'ext-key', 'Y');");
    }

    private HttpClient Client(string? token)
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-Company-Database", SupplierDb);
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private static async Task<string> ErrorAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (body.TryGetProperty("message", out var m) ? m : body.GetProperty("error")).GetString()!;
    }

    [Fact]
    public async Task Pairing_tokens_are_checked_for_presence_state_expiry_and_scope()
    {
        Assert.Equal("Missing Authorization Bearer token or X-Intercompany-Token header.", await ErrorAsync(await Client(null).GetAsync("/api/intercompany/v1/ping")));
        Assert.Equal("Invalid or unrecognized intercompany pairing token.", await ErrorAsync(await Client("tok-nobody").GetAsync("/api/intercompany/v1/ping")));
        Assert.Equal("This intercompany pairing token has been revoked or deactivated.", await ErrorAsync(await Client("tok-revoked").GetAsync("/api/intercompany/v1/ping")));
        Assert.Equal("This intercompany pairing token has expired.", await ErrorAsync(await Client("tok-expired").GetAsync("/api/intercompany/v1/ping")));
        Assert.Equal("Token lacks the required scope: loads", await ErrorAsync(await Client("tok-diesel").GetAsync("/api/intercompany/v1/contracts")));

        var client = Client(null);
        client.DefaultRequestHeaders.Add("X-Intercompany-Token", "tok-all");
        var ping = await client.GetFromJsonAsync<JsonElement>("/api/intercompany/v1/ping");
        Assert.Equal("Supplier Fuels", ping.GetProperty("companyName").GetString());
        Assert.Equal("Sister Transport Ltd", ping.GetProperty("partnerCompany").GetString());
        var legacy = await Client("ext-key").GetFromJsonAsync<JsonElement>("/api/intercompany/v1/ping");
        Assert.Equal("Legacy link", legacy.GetProperty("partnerCompany").GetString());

        await using var db = app.Db(SupplierDb);
        Assert.NotNull(await db.ExecuteScalarAsync<DateTime?>("SELECT last_used_at FROM intercompany_tokens WHERE token_value = 'tok-all';"));
    }

    [Fact]
    public async Task Diesel_orders_are_shown_only_to_their_own_subcontractor_and_take_its_order_reference()
    {
        await using (var db = app.Db(SupplierDb))
            await db.ExecuteAsync(@"
                DELETE FROM dieseltrans WHERE ODERNO BETWEEN 7001 AND 7005;
                INSERT INTO dieseltrans (ODERNO, ORDERDATE, SUBCODE, HORSEREGNO, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, INVOICED, invoicenumber, INVOICELITERS, INVOICEAMOUNT, CANCELORDER) VALUES
                    (7001, CURDATE(), 'ICSUB1', 'SIS 1 GP', 300, 20.5, 6150, 'N', NULL, 0, 0, 'N'),
                    (7002, CURDATE(), 'ICSUB1', 'SIS 1 GP', 100, 20.5, 2050, 'N', NULL, 0, 0, 'Y'),
                    (7003, CURDATE(), 'ICSUB2', 'OTH 1 GP', 100, 20.5, 2050, 'N', NULL, 0, 0, 'N'),
                    (7004, CURDATE(), 'ICSUB1', 'SIS 2 GP', 200, 20.5, 4100, 'Y', 'INV-74', 198, 4059, 'N'),
                    (7005, CURDATE(), 'ICSUB1', 'SIS 2 GP', 50, 20.5, 1025, 'N', NULL, 0, 0, 'Y');");
        var client = Client("tok-diesel");

        var orders = await client.GetFromJsonAsync<JsonElement>("/api/intercompany/v1/diesel/orders");
        Assert.Equal(new[] { 7004, 7001 }, orders.GetProperty("orders").EnumerateArray().Select(o => o.GetProperty("orderNo").GetInt32()));
        Assert.Equal(300m, orders.GetProperty("orders")[1].GetProperty("orderLiter").GetDecimal());

        var invoiced = await client.GetFromJsonAsync<JsonElement>("/api/intercompany/v1/diesel/invoiced-orders?orderNos=7001,7004,7005,x");
        var order = Assert.Single(invoiced.GetProperty("orders").EnumerateArray());
        Assert.Equal("INV-74", order.GetProperty("invoiceNumber").GetString());
        Assert.Equal(7005, Assert.Single(invoiced.GetProperty("cancelledOrders").EnumerateArray()).GetProperty("orderNo").GetInt32());

        Assert.True((await client.PutAsJsonAsync("/api/intercompany/v1/diesel/orders/7001/reference", new { localOrderNo = 555 })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/intercompany/v1/diesel/orders/7003/reference", new { localOrderNo = 556 })).StatusCode);
        await using var check = app.Db(SupplierDb);
        Assert.Equal(new[] { 555, 0 }, await check.QueryAsync<int>("SELECT COALESCE(stsuborderno, 0) FROM dieseltrans WHERE ODERNO IN (7001, 7003) ORDER BY ODERNO;"));
    }

    [Fact]
    public async Task Wash_jobs_become_priced_washbay_orders_once_and_are_listed_with_their_types_and_trailers()
    {
        await using (var db = app.Db(SupplierDb))
            await db.ExecuteAsync(@"
                DELETE FROM washbay_depots WHERE DEPOTCODE = 61; DELETE FROM washtypes WHERE `NO` IN (3, 4); DELETE FROM washbay_pricelist WHERE DEPOTCODE = 61;
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (61, 'Supplier Wash North');
                INSERT INTO washtypes (`NO`, `NAME`) VALUES (3, 'Exterior'), (4, 'Interior');
                INSERT INTO washbay_pricelist (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, COSTPRICE, STDPRICE) VALUES (61, 3, '2000-01-01', '9999-12-31', 150, 180), (61, 4, '2000-01-01', '9999-12-31', 80, 95);");
        var client = Client("tok-all");
        var job = new
        {
            originatingOrderNo = 9100, horseRegNo = " sis 9 gp", depotCode = 61, amount = 999m, docket = "W-1",
            washTypeItems = new[] { new { washType = 77, washTypeName = "exterior" }, new { washType = 4, washTypeName = "" } },
            trailers = new[] { "tra 1", "TRA 1", "tra 2" }
        };

        var created = await (await client.PostAsJsonAsync("/api/intercompany/v1/washbays/orders", job)).Content.ReadFromJsonAsync<JsonElement>();
        int orderNo = created.GetProperty("orderNo").GetInt32();
        var again = await (await client.PostAsJsonAsync("/api/intercompany/v1/washbays/orders", job)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(orderNo, again.GetProperty("orderNo").GetInt32());

        var list = await client.GetFromJsonAsync<JsonElement>("/api/intercompany/v1/washbays/orders");
        var order = Assert.Single(list.GetProperty("orders").EnumerateArray());
        Assert.Equal("SIS 9 GP", order.GetProperty("horseRegNo").GetString());
        Assert.Equal(275m, order.GetProperty("amount").GetDecimal());      // standard prices of both wash types
        Assert.Equal(230m, order.GetProperty("depotPrice").GetDecimal());  // their cost prices
        Assert.Equal(new[] { "Exterior", "Interior" }, order.GetProperty("washTypes").EnumerateArray().Select(w => w.GetProperty("washTypeName").GetString()));
        Assert.Equal(new[] { "TRA 1", "TRA 2" }, order.GetProperty("trailers").EnumerateArray().Select(t => t.GetProperty("trailerRegNo").GetString()));
    }

    [Fact]
    public async Task A_partner_load_is_priced_from_the_contract_follows_its_status_and_is_cancelled_only_before_loading()
    {
        await using (var db = app.Db(SupplierDb))
            await db.ExecuteAsync(@"
                DELETE FROM contracts WHERE CONTRACTNO = '810'; DELETE FROM contract_price_list WHERE CONTRACTNO = 810;
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, COMPLETED, INVVAT) VALUES ('810', 'Sand run', 'END9', 'N', 'N');
                INSERT INTO contract_price_list (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, SUBPRICE) VALUES (810, '2026-01-01', '2026-12-31', 100, 90);");
        var client = Client("tok-all");

        var contracts = await client.GetFromJsonAsync<JsonElement>("/api/intercompany/v1/contracts");
        Assert.Contains(contracts.GetProperty("contracts").EnumerateArray(), c => c.GetProperty("contractName").GetString() == "Sand run");

        async Task<int> CreateAsync() => (await (await client.PostAsJsonAsync("/api/intercompany/v1/loads",
            new { contractNo = 810, regNo = "SIS 3 GP", tons = 30m, loadedDate = "2026-05-04" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("loadConNo").GetInt32();
        int first = await CreateAsync(), second = await CreateAsync();

        await using (var db = app.Db(SupplierDb))
        {
            var load = await db.QuerySingleAsync("SELECT * FROM loadcons WHERE LOADCONNO = @first;", new { first });
            Assert.Equal("ICSUB1", (string)load.SUBCODE);
            Assert.Equal(3000m, (decimal)load.CINVSUBT);
            Assert.Equal(2700m, (decimal)load.SINVSUBT);
            Assert.Equal(405m, (decimal)load.SINVVAT);
        }

        Assert.True((await client.PutAsJsonAsync($"/api/intercompany/v1/loads/{first}/status", new { loaded = true })).IsSuccessStatusCode);
        var status = await client.GetFromJsonAsync<JsonElement>($"/api/intercompany/v1/loads/{first}");
        Assert.Equal("Y", status.GetProperty("load").GetProperty("LOADED").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/intercompany/v1/loads/{first}/cancel", new { reason = "late" })).StatusCode);
        Assert.True((await client.PostAsJsonAsync($"/api/intercompany/v1/loads/{second}/cancel", new { reason = "Truck broke down" })).IsSuccessStatusCode);
        await using var check = app.Db(SupplierDb);
        Assert.Equal("Truck broke down", await check.ExecuteScalarAsync<string>("SELECT CANCELREASON FROM loadcons WHERE LOADCONNO = @second AND CANCEL = 'Y';", new { second }));
    }

    [Fact]
    public async Task A_subcontractor_invoice_is_recorded_on_the_load_and_posted_to_its_account_once()
    {
        await using (var db = app.Db(SupplierDb))
            await db.ExecuteAsync(@"
                DELETE FROM loadcons WHERE CORDERNO = 'SUB-LC-41'; DELETE FROM audittrans WHERE TRANNO = 'SINV-41';
                UPDATE subgeneralinfo SET CURRENTBALANCE = 0 WHERE CRNUMBER = 'ICSUB1';
                INSERT INTO loadcons (CONTRACTNO, CORDERNO, SUBCODE, CANCEL) VALUES ('810', 'SUB-LC-41', 'ICSUB1', 'N');");
        var client = Client("tok-all");
        var invoice = new { corderNo = "SUB-LC-41", invoiceNo = "SINV-41", invoiceDate = "2026-05-05", tons = 30m, rate = 90m, subtotal = 2700m, vatPerc = 15m, vat = 405m, total = 3105m };

        var response = await client.PostAsJsonAsync("/api/intercompany/v1/loads/receive-subcontractor-invoice", invoice);
        Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        await client.PostAsJsonAsync("/api/intercompany/v1/loads/receive-subcontractor-invoice", invoice);

        await using var check = app.Db(SupplierDb);
        var load = await check.QuerySingleAsync("SELECT SINVOICED, SINVOICENO, SINVTOTAL FROM loadcons WHERE CORDERNO = 'SUB-LC-41';");
        Assert.Equal("Y", (string)load.SINVOICED);
        Assert.Equal(3105m, (decimal)load.SINVTOTAL);
        Assert.Equal(1, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM audittrans WHERE TRANTYPE = 'CI' AND TRANNO = 'SINV-41' AND ACCOUNT = 'ICSUB1';"));
        Assert.Equal(3105m, await check.ExecuteScalarAsync<decimal>("SELECT CURRENTBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'ICSUB1';"));
    }

    [Fact]
    public async Task A_partial_credit_note_sent_again_is_credited_on_the_load_once()
    {
        await using (var db = app.Db(SupplierDb))
            await db.ExecuteAsync(@"
                DELETE FROM loadcons WHERE CORDERNO = 'SUB-LC-42'; DELETE FROM audittrans WHERE TRANNO IN ('SINV-42', 'SCN-42');
                INSERT INTO loadcons (CONTRACTNO, CORDERNO, SUBCODE, CANCEL) VALUES ('810', 'SUB-LC-42', 'ICSUB1', 'N');");
        var client = Client("tok-all");
        await client.PostAsJsonAsync("/api/intercompany/v1/loads/receive-subcontractor-invoice",
            new { corderNo = "SUB-LC-42", invoiceNo = "SINV-42", invoiceDate = "2026-05-05", tons = 30m, rate = 90m, subtotal = 2700m, vatPerc = 15m, vat = 405m, total = 3105m });
        var credit = new { corderNo = "SUB-LC-42", originalInvoiceNo = "SINV-42", creditNoteNo = "SCN-42", creditDate = "2026-05-06", creditType = "PARTIAL", subtotal = 270m, vat = 40.5m, total = 310.5m };

        Assert.True((await client.PostAsJsonAsync("/api/intercompany/v1/loads/receive-subcontractor-credit-note", credit)).IsSuccessStatusCode);
        Assert.True((await client.PostAsJsonAsync("/api/intercompany/v1/loads/receive-subcontractor-credit-note", credit)).IsSuccessStatusCode);

        await using var check = app.Db(SupplierDb);
        Assert.Equal(1, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM audittrans WHERE TRANTYPE = 'CC' AND TRANNO = 'SCN-42';"));
        Assert.Equal(310.5m, await check.ExecuteScalarAsync<decimal>("SELECT SCREDITAMOUNT FROM loadcons WHERE CORDERNO = 'SUB-LC-42';"));
    }

    [Fact]
    public async Task Depot_prices_follow_the_subcontractors_price_type_and_its_depot_overrides()
    {
        await using (var db = app.Db(SupplierDb))
            await db.ExecuteAsync(@"
                DELETE FROM st_depots WHERE autono IN (31, 32); DELETE FROM subsdepotprice WHERE crnumber = 'ICSUB1';
                UPDATE subgeneralinfo SET DIESELPRICETYPE = 4, dieselcustomprice = 0.35 WHERE CRNUMBER = 'ICSUB1';
                INSERT INTO st_depots (autono, DepotCode, DepotName, StdPrice, CostPrice) VALUES (31, 31, 'Depot East', 21.40, 18.20), (32, 32, 'Depot West', 22.00, 19.00);
                INSERT INTO subsdepotprice (crnumber, depotcode, pricetype, customprice) VALUES ('ICSUB1', 32, 1, 0);");

        var body = await Client("tok-diesel").GetFromJsonAsync<JsonElement>("/api/intercompany/v1/depots");

        Assert.Equal("ICSUB1", body.GetProperty("subCode").GetString());
        decimal Price(string depot) => body.GetProperty("depots").EnumerateArray().Single(d => d.GetProperty("depotName").GetString() == depot)
            .GetProperty("products")[0].GetProperty("stdPrice").GetDecimal();
        Assert.Equal(18.55m, Price("Depot East"));   // cost plus the sub's margin
        Assert.Equal(22.00m, Price("Depot West"));   // market price by the depot override
    }
}
