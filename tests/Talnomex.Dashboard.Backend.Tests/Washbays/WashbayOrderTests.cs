using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Washbays;

[Collection("app")]
public class WashbayOrderTests(TestApp app)
{
    internal static async Task<HttpClient> SignedInAsync(TestApp app)
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM workemail WHERE SLNCODE = 'WBU';
                INSERT INTO workemail (SLNCODE, SLNNAME, PASSWORD) VALUES ('WBU', 'Wash User', 'pw');");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Platform.AuthTests.LoginAsync(client, "WBU", "pw"));
        client.DefaultRequestHeaders.Add("X-User-Code", "WBU");
        return client;
    }

    internal static async Task<int> CreateOrderAsync(HttpClient client, object order)
    {
        var response = await client.PostAsJsonAsync("/api/washbays/create", order);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(response.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("orderNo").GetInt32();
    }

    [Fact]
    public async Task An_order_is_captured_invoiced_to_the_customer_booked_and_printed()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM washbay_depots WHERE DEPOTCODE = 9101; DELETE FROM washtypes WHERE `NO` = 9101;
                DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB1'; DELETE FROM washbaytrans WHERE DOCKET = 'WB-D1';
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9101, 'Karoo Wash');
                INSERT INTO washtypes (`NO`, NAME) VALUES (9101, 'Superlink Wash');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, CRE_VAT_NO) VALUES ('WBSUB1', 'Acme Haulage', '4001');");
        var client = await SignedInAsync(app);

        var orderNo = await CreateOrderAsync(client, new { horseRegNo = "ab12cd gp", orderDate = "2025-03-10", depotCode = 9101, amount = 520, orderCostPrice = 400, subCode = "WBSUB1", docket = "WB-D1", washTypes = new[] { 9101 }, trailers = new[] { "TR1" } });
        var duplicate = await client.PostAsJsonAsync("/api/washbays/create", new { horseRegNo = "XX1", depotCode = 9101, amount = 1, docket = "WB-D1" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);

        var invoice = await (await client.PostAsJsonAsync($"/api/washbays/{orderNo}/invoice", new { })).Content.ReadFromJsonAsync<JsonElement>();
        var invNo = invoice.GetProperty("cInvNo").GetString()!;
        Assert.Equal(598m, invoice.GetProperty("cInvIncl").GetDecimal());

        await using (var db = app.Db())
        {
            var booked = await db.QuerySingleAsync("SELECT TRANTYPE, ACCOUNT, DEBITAMOUNT, VATAMOUNT FROM audittrans WHERE TRANNO = @invNo", new { invNo });
            Assert.Equal("DI", (string)booked.TRANTYPE);
            Assert.Equal(598m, (decimal)booked.DEBITAMOUNT);
            Assert.Equal(78m, (decimal)booked.VATAMOUNT);
            Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM autoemailwashbay WHERE InvoiceNo = @invNo", new { invNo }));
            Assert.True(await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM washbaytranshist WHERE ORDERNO = @orderNo AND CINVNO = @invNo", new { orderNo, invNo }) > 0);
        }

        var pdf = PdfText.Extract(await client.GetByteArrayAsync($"/api/washbays/transactions/{orderNo}/tax-invoice-pdf"));
        Assert.Contains(invNo, pdf);
        Assert.Contains("Acme Haulage", pdf);
        Assert.Contains("Superlink Wash", pdf);
        Assert.Contains("598.00", pdf);
    }

    [Fact]
    public async Task An_order_auto_invoiced_with_own_invoice_numbers_keeps_both()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM washbay_depots WHERE DEPOTCODE = 9106; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB6';
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9106, 'Own Numbers Wash');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('WBSUB6', 'Numbers Haulage');");
        var client = await SignedInAsync(app);
        var orderNo = await CreateOrderAsync(client, new { horseRegNo = "NU06GP", orderDate = "2025-03-12", depotCode = 9106, amount = 100, orderCostPrice = 80, subCode = "WBSUB6" });

        var done = await (await client.PostAsJsonAsync($"/api/washbays/transactions/{orderNo}/auto-invoice", new { cInvNo = "OWN-C6", sInvNo = "OWN-S6" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("OWN-C6", done.GetProperty("cInvNo").GetString());
        Assert.Equal("OWN-S6", done.GetProperty("sInvNo").GetString());
    }

    [Fact]
    public async Task An_auto_invoice_whose_balance_update_fails_is_reported_and_leaves_the_order_to_be_invoiced_again()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM washbay_depots WHERE DEPOTCODE = 9110; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB10';
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9110, 'Locked Wash');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, CURRENTBALANCE) VALUES ('WBSUB10', 'Locked Haulage', 50);
                DROP TRIGGER IF EXISTS wb_balance_locked;");
            // Stands in for a lock wait timeout on the customer's row.
            await db.ExecuteAsync(@"CREATE TRIGGER wb_balance_locked BEFORE UPDATE ON subgeneralinfo FOR EACH ROW
                IF NEW.CRNUMBER = 'WBSUB10' THEN SIGNAL SQLSTATE 'HY000' SET MYSQL_ERRNO = 1205, MESSAGE_TEXT = 'Lock wait timeout exceeded'; END IF;");
        }
        var client = await SignedInAsync(app);
        var orderNo = await CreateOrderAsync(client, new { horseRegNo = "LK10GP", orderDate = "2025-03-15", depotCode = 9110, amount = 100, orderCostPrice = 80, subCode = "WBSUB10" });

        try
        {
            Assert.False((await client.PostAsJsonAsync($"/api/washbays/transactions/{orderNo}/auto-invoice", new { })).IsSuccessStatusCode);
        }
        finally
        {
            await using var db = app.Db();
            await db.ExecuteAsync("DROP TRIGGER IF EXISTS wb_balance_locked;");
        }
        (await client.PostAsJsonAsync($"/api/washbays/transactions/{orderNo}/auto-invoice", new { })).EnsureSuccessStatusCode();
        await using var check = app.Db();
        Assert.Equal(165m, await check.ExecuteScalarAsync<decimal>("SELECT CURRENTBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB10'"));
    }

    [Fact]
    public async Task An_auto_invoice_run_again_with_a_corrected_supplier_number_books_the_balance_from_none_and_e_mail_once()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM washbay_depots WHERE DEPOTCODE = 9111; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB11';
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9111, 'Rerun Wash');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('WBSUB11', 'Rerun Haulage');");
        var client = await SignedInAsync(app);
        var orderNo = await CreateOrderAsync(client, new { horseRegNo = "RR11GP", orderDate = "2025-03-16", depotCode = 9111, amount = 100, orderCostPrice = 80, subCode = "WBSUB11" });

        (await client.PostAsJsonAsync($"/api/washbays/transactions/{orderNo}/auto-invoice", new { })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync($"/api/washbays/transactions/{orderNo}/auto-invoice", new { sInvNo = $"RR-S{orderNo}" })).EnsureSuccessStatusCode();
        await using var check = app.Db();
        Assert.Equal(115m, await check.ExecuteScalarAsync<decimal?>("SELECT CURRENTBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB11'"));
        Assert.Equal(1, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM autoemailwashbay WHERE OrderNo = @orderNo", new { orderNo }));
    }

    [Fact]
    public async Task A_cancelled_order_is_archived_and_can_no_longer_be_invoiced()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM washbaytrans WHERE DOCKET = 'WB-D2';");
        var client = await SignedInAsync(app);
        var orderNo = await CreateOrderAsync(client, new { horseRegNo = "CX1", orderDate = "2025-03-11", depotCode = 9101, amount = 300, docket = "WB-D2" });

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/washbays/cancel-order/{orderNo}", new { reason = "Driver left" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/washbays/cancel-order/{orderNo}", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/washbays/{orderNo}/invoice", new { })).StatusCode);

        await using var check = app.Db();
        Assert.Equal("Y", await check.ExecuteScalarAsync<string>("SELECT CANCELORDER FROM washbaytrans WHERE ORDERNO = @orderNo", new { orderNo }));
        Assert.Equal("Y", await check.ExecuteScalarAsync<string>("SELECT CANCELORDER FROM washbaytranshist WHERE ORDERNO = @orderNo ORDER BY AUTONO DESC LIMIT 1", new { orderNo }));
    }

    [Fact]
    public async Task A_reprint_lists_each_wash_once_at_the_price_of_the_order_date()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM washbay_depots WHERE DEPOTCODE = 9109; DELETE FROM washtypes WHERE `NO` = 9109; DELETE FROM washbay_pricelist WHERE DEPOTCODE = 9109;
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9109, 'Period Wash'); INSERT INTO washtypes (`NO`, NAME) VALUES (9109, 'Rigid Wash');
                INSERT INTO washbay_pricelist (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, STDPRICE) VALUES (9109, 9109, '2025-01-01', '2025-02-28', 300), (9109, 9109, '2025-03-01', NULL, 350);");
        var client = await SignedInAsync(app);
        var orderNo = await CreateOrderAsync(client, new { horseRegNo = "PW09GP", orderDate = "2025-03-14", depotCode = 9109, amount = 350, washTypes = new[] { 9109 } });

        var reprint = await client.GetFromJsonAsync<JsonElement>($"/api/washbays/transactions/{orderNo}/reprint-data");
        var wash = Assert.Single(reprint.GetProperty("washTypes").EnumerateArray());
        Assert.Equal(350m, wash.GetProperty("price").GetDecimal());
    }

    [Fact]
    public async Task Orders_invoiced_without_an_invoice_number_each_keep_their_own_ledger_entry()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM washbay_depots WHERE DEPOTCODE = 9108; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB8'; DELETE FROM audittrans WHERE ACCOUNT = 'WBSUB8';
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9108, 'Flag Wash'); INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('WBSUB8', 'Flag Haulage');");
        var client = await SignedInAsync(app);
        var first = await CreateOrderAsync(client, new { horseRegNo = "FL08GP", orderDate = "2025-03-13", depotCode = 9108, amount = 100, subCode = "WBSUB8" });
        var second = await CreateOrderAsync(client, new { horseRegNo = "FL09GP", orderDate = "2025-03-13", depotCode = 9108, amount = 200, subCode = "WBSUB8" });
        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE washbaytrans SET CINVOICED = 'Y', CINVNO = '', CINVEXCL = AMOUNT WHERE ORDERNO IN @orders", new { orders = new[] { first, second } });

        foreach (var orderNo in new[] { first, second })
            (await client.PostAsJsonAsync($"/api/washbays/{orderNo}/invoice-supplier", new { })).EnsureSuccessStatusCode();
        await using var check = app.Db();
        Assert.Equal(2, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM audittrans WHERE TRANTYPE = 'DI' AND ACCOUNT = 'WBSUB8'"));
    }
}
