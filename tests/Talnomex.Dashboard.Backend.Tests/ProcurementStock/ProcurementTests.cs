using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ProcurementStock;

[Collection("app")]
public class ProcurementTests(TestApp app)
{
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Order_is_received_invoiced_and_partly_returned_to_the_supplier()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT IGNORE INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('PS-SUP', 'Proc Supplier', 2)");
            await db.ExecuteAsync("INSERT IGNORE INTO workemail (SLNCODE, SLNNAME, maxorderconfirmamount) VALUES ('PS-BOSS', 'Boss', -1)");
            await db.ExecuteAsync("INSERT INTO stockmain (STOCKCODE, STOCKDESC, SERIALIZED) VALUES ('PS-OIL', 'Engine oil', 'N')");
        }
        var client = app.CreateClient();

        var created = await Json(await client.PostAsJsonAsync("/api/procurement/orders", new
        {
            accountCode = "PS-SUP", orderDate = "2026-05-04", siteCode = 1,
            lines = new[] { new { stockCode = "PS-OIL", stockDescription = "Engine oil", stockQty = 10, stockUnitPrice = 12.345, vatPerc = 15 } }
        }));
        int orderNo = created.GetProperty("data").GetInt32();
        var order = JsonDocument.Parse(await client.GetStringAsync($"/api/procurement/orders/{orderNo}")).RootElement;
        Assert.Equal(123.45m, order.GetProperty("totalCostExcl").GetDecimal());
        Assert.Equal(141.97m, order.GetProperty("totalCostIncl").GetDecimal());

        var pendingBefore = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/pending-deliveries?search=PS-SUP")).RootElement;
        Assert.Equal(0, pendingBefore.GetProperty("total").GetInt32());
        await client.PostAsJsonAsync($"/api/poapproval/approve/{orderNo}", new { approvedBy = "PS-BOSS" });
        var preview = JsonDocument.Parse(await client.GetStringAsync($"/api/procurement/orders/{orderNo}/delivery-preview")).RootElement;
        int lineNo = preview.GetProperty("lines")[0].GetProperty("autoNo").GetInt32();

        var delivery = await Json(await client.PostAsJsonAsync("/api/procurement/deliveries", new
        {
            orderNo, suppRefNo = "WB-1", delDate = "2026-05-06", siteCode = 1,
            lines = new[] { new { orderLineAutoNo = lineNo, stockCode = "PS-OIL", stockDescription = "Engine oil", receivedQty = 6, unitPrice = 12.345, vatPerc = 15, warehouseNo = 1 } }
        }));
        int delNo = delivery.GetProperty("data").GetInt32();
        var pending = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/pending-deliveries?search=PS-SUP")).RootElement.GetProperty("data")[0];
        Assert.Equal("P", pending.GetProperty("completed").GetString());
        Assert.Equal(4m, pending.GetProperty("totalRemainingQty").GetDecimal());
        var edit = await client.PutAsJsonAsync($"/api/procurement/orders/{orderNo}", new { accountCode = "PS-SUP", lines = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, edit.StatusCode);

        var invoice = await client.PostAsJsonAsync("/api/procurement/invoices", new
        {
            invoiceNo = "PS-INV-1", accountCode = "PS-SUP", invoiceDate = "2026-05-07", delNo, orderNo, siteCode = 1,
            lines = new[] { new { stockCode = "PS-OIL", invoicedQty = 6, invoicedUnitPrice = 13, poUnitPrice = 12.345, vatPerc = 15, warehouseNo = 1 } }
        });
        Assert.Equal(HttpStatusCode.OK, invoice.StatusCode);
        var uninvoiced = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/uninvoiced-deliveries?search=PS-SUP")).RootElement;
        Assert.Equal(0, uninvoiced.GetProperty("total").GetInt32());

        var tooMany = await client.PostAsJsonAsync("/api/procurement/returns", new { supplierCode = "PS-SUP", siteCode = 1, lines = new[] { new { stockCode = "PS-OIL", returnQty = 7, unitCreditPrice = 13 } } });
        Assert.Equal(HttpStatusCode.BadRequest, tooMany.StatusCode);
        var returned = await client.PostAsJsonAsync("/api/procurement/returns", new { supplierCode = "PS-SUP", returnDate = "2026-05-08", siteCode = 1, reason = "Leaking", creditNoteNo = "PS-CRN-1", lines = new[] { new { stockCode = "PS-OIL", returnQty = 2, unitCreditPrice = 13, vatPerc = 15 } } });
        Assert.Equal(HttpStatusCode.OK, returned.StatusCode);

        var returns = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/returns?search=PS-CRN")).RootElement.GetProperty("data")[0];
        Assert.Equal(26m, returns.GetProperty("totalCreditExcl").GetDecimal());
        Assert.Equal(29.9m, returns.GetProperty("totalCreditIncl").GetDecimal());
        await using (var db = app.Db())
        {
            var stock = await db.QuerySingleAsync("SELECT STOCKQTY, COSTPRICE FROM stock WHERE STOCKCODE = 'PS-OIL' AND SITECODE = 1 AND WAREHOUSE = 1");
            Assert.Equal(4m, (decimal)stock.STOCKQTY);
            Assert.Equal(13m, (decimal)stock.COSTPRICE);
        }
    }

    [Fact]
    public async Task Supplier_invoices_and_returns_posted_here_count_in_the_supplier_age_analysis()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('PS-AGE', 'Aged Supplier', 2);
                INSERT INTO stock (STOCKCODE, SITECODE, WAREHOUSE, STOCKQTY) VALUES ('PS-BOLT', 1, 1, 5);");
        var client = app.CreateClient();

        await client.PostAsJsonAsync("/api/procurement/invoices", new { invoiceNo = "PS-AGE-1", accountCode = "PS-AGE", invoiceDate = "2026-03-10", delNo = 9801, siteCode = 1,
            lines = new[] { new { stockCode = "PS-BOLT", invoicedQty = 2, invoicedUnitPrice = 50, vatPerc = 15, warehouseNo = 1 } } });
        await client.PostAsJsonAsync("/api/procurement/returns", new { supplierCode = "PS-AGE", returnDate = "2026-03-11", siteCode = 1, creditNoteNo = "PS-AGE-C1",
            lines = new[] { new { stockCode = "PS-BOLT", returnQty = 1, unitCreditPrice = 50, vatPerc = 15 } } });

        var report = JsonDocument.Parse(await client.GetStringAsync("/api/reports/suppliers/age-analysis?period=202603")).RootElement;
        var row = report.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("crNumber").GetString() == "PS-AGE");
        Assert.Equal(57.5m, row.GetProperty("totalAuditedBalance").GetDecimal());
    }

    [Fact]
    public async Task Site_price_overrides_the_global_price_until_it_is_reverted()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT INTO stockmain (STOCKCODE, STOCKDESC, STOCKSTDPERC) VALUES ('PS-PRC', 'Grease', 25)");
            await db.ExecuteAsync("INSERT INTO stock (STOCKCODE, SITECODE, WAREHOUSE, STOCKQTY, COSTPRICE) VALUES ('PS-PRC', 4, 1, 3, 10)");
        }
        var client = app.CreateClient();

        var global = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/pricing/resolved/PS-PRC?siteCode=4")).RootElement;
        Assert.Equal(12.5m, global.GetProperty("stdPrice").GetDecimal());
        Assert.Equal("GLOBAL", global.GetProperty("priceSource").GetString());

        await client.PutAsJsonAsync("/api/procurement/pricing/PS-PRC", new { siteCode = 4, stdPrice = 20, dedPrice = 18, spePrice = 16 });
        var listed = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/pricing?search=PS-PRC&siteCode=4")).RootElement.GetProperty("data")[0];
        Assert.Equal(20m, listed.GetProperty("stdPrice").GetDecimal());
        Assert.Equal(12.5m, listed.GetProperty("globalStdPrice").GetDecimal());
        Assert.Equal("SITE", listed.GetProperty("priceSource").GetString());

        await client.PostAsync("/api/procurement/pricing/PS-PRC/revert-to-global?siteCode=4", null);
        var reverted = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/pricing/resolved/PS-PRC?siteCode=4")).RootElement;
        Assert.Equal(12.5m, reverted.GetProperty("stdPrice").GetDecimal());
        Assert.False(reverted.GetProperty("hasSiteOverride").GetBoolean());
    }

    [Fact]
    public async Task A_cost_only_price_update_keeps_the_site_selling_prices()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO stockmain (STOCKCODE, STOCKDESC, STOCKSTDPERC) VALUES ('PS-PRK', 'Grease', 25)");
        var client = app.CreateClient();

        await client.PutAsJsonAsync("/api/procurement/pricing/PS-PRK", new { siteCode = 4, stdPrice = 20, dedPrice = 18, spePrice = 16 });
        await client.PutAsJsonAsync("/api/procurement/pricing/PS-PRK", new { siteCode = 4, costPrice = 11 });
        var resolved = JsonDocument.Parse(await client.GetStringAsync("/api/procurement/pricing/resolved/PS-PRK?siteCode=4")).RootElement;

        Assert.Equal(20m, resolved.GetProperty("stdPrice").GetDecimal());
        Assert.Equal(18m, resolved.GetProperty("dedPrice").GetDecimal());
    }

    [Fact]
    public async Task Delivery_history_is_searched_by_supplier_name()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('PS-DH', 'Harbour Spares', 2);
                INSERT INTO purchdelivery (DELDATE, ORDERNO, SUPPREFNO, ACCOUNTCODE, SITECODE) VALUES ('2026-07-01', 9701, 'PS-DH-WB', 'PS-DH', 1);");

        var found = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/procurement/deliveries?search=Harbour")).RootElement;

        Assert.Equal("PS-DH-WB", found.GetProperty("data")[0].GetProperty("suppRefNo").GetString());
    }

    [Fact]
    public async Task A_delivery_without_a_site_puts_its_stock_at_the_orders_site()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO purchorder (ORDERNO, ACCOUNTCODE, ORDERDATE, SITECODE) VALUES (9703, 'PS-SITE', '2026-07-01', 3)");

        await app.CreateClient().PostAsJsonAsync("/api/procurement/deliveries", new
        {
            orderNo = 9703, suppRefNo = "PS-SITE-WB", delDate = "2026-07-02", siteCode = 0,
            lines = new[] { new { stockCode = "PS-SITE", receivedQty = 2, unitPrice = 5, vatPerc = 15, warehouseNo = 1 } }
        });

        await using var check = app.Db();
        Assert.Equal(3, await check.ExecuteScalarAsync<int>("SELECT SITECODE FROM purchdelivery WHERE ORDERNO = 9703"));
        Assert.Equal(new[] { 3 }, await check.QueryAsync<int>("SELECT SITECODE FROM stock WHERE STOCKCODE = 'PS-SITE'"));
        Assert.Equal(new[] { 3 }, await check.QueryAsync<int>("SELECT SITECODE FROM stocktrans WHERE STOCKCODE = 'PS-SITE'"));
    }

    [Fact]
    public async Task A_cancelled_order_no_longer_holds_its_job_card_back_from_being_invoiced()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO stock (STOCKCODE, SITECODE, WAREHOUSE, STOCKQTY) VALUES ('PS-JCX', 1, 1, 5)");
        var client = app.CreateClient();
        async Task<int> OrderAsync() => (await Json(await client.PostAsJsonAsync("/api/procurement/orders", new
            { accountCode = "PS-JCS", orderDate = "2026-07-02", siteCode = 1, lines = new[] { new { stockCode = "PS-JCX", stockQty = 1, stockUnitPrice = 10 } } }))).GetProperty("data").GetInt32();
        int kept = await OrderAsync(), dropped = await OrderAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO jobcards (JOBCARDNO, JOBCARDDATE, ORDERNO) VALUES (88601, '2026-07-02', @kept);
                INSERT INTO jobcarddetail (JOBCARDNO, detlorderno) VALUES (88601, @dropped);", new { kept, dropped });

        await client.DeleteAsync($"/api/procurement/orders/{dropped}");
        await client.PostAsJsonAsync("/api/procurement/invoices", new { invoiceNo = "PS-JC-INV", accountCode = "PS-JCS", invoiceDate = "2026-07-03", delNo = 9702, orderNo = kept, siteCode = 1,
            lines = new[] { new { stockCode = "PS-JCX", invoicedQty = 1, invoicedUnitPrice = 10, warehouseNo = 1 } } });

        await using var check = app.Db();
        Assert.Equal("Y", await check.ExecuteScalarAsync<string>("SELECT CNVOICED FROM jobcards WHERE JOBCARDNO = 88601"));
    }
}
