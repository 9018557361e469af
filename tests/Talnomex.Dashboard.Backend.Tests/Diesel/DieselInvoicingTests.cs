using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Diesel;

[Collection("app")]
public class DieselInvoicingTests(TestApp app)
{
    [Fact]
    public async Task A_supplier_invoice_is_posted_on_the_order_once()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE ODERNO = 88101; DELETE FROM dieseltranshist WHERE ODERNO = 88101;
                DELETE FROM audittrans WHERE TRANNO = 'SUPINV-77'; DELETE FROM diesel_depots WHERE DEPOTCODE = 881;
                INSERT INTO diesel_depots (DEPOTCODE, depotname, CONTROLSTOCK) VALUES (881, 'Vaal Depot', 'N');
                INSERT INTO dieseltrans (ODERNO, DEPOTCODE, SUBCODE, HORSEREGNO, ORDERLITER, INVOICELITERS) VALUES (88101, 881, 'SB9', 'HX101GP', 450, 400);");
        }

        var invoice = new { orderNo = 88101, supplierCode = "SUPX", supplierInvoiceNo = "SUPINV-77", supplierInvoiceDate = "2026-03-10", costPrice = 20m };
        var client = app.CreateClient();
        var first = await client.PostAsJsonAsync("/api/invoices/order-supplier-invoice", invoice);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);

        await using (var db = app.Db())
        {
            var order = await db.QuerySingleAsync("SELECT SINVOICED, CRE_INVNO, SINVOICEAMOUNT FROM dieseltrans WHERE ODERNO = 88101");
            Assert.Equal("Y", (string)order.SINVOICED);
            Assert.Equal(8000m, (decimal)order.SINVOICEAMOUNT);
            Assert.Equal(8000m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITAMOUNT FROM audittrans WHERE TRANNO = 'SUPINV-77' AND TRANTYPE = 'CI' AND ACCOUNT = 'SUPX'"));
            Assert.Equal("SUPINV-77", await db.ExecuteScalarAsync<string>("SELECT CRE_INVNO FROM dieseltranshist WHERE ODERNO = 88101"));
        }

        var again = await client.PostAsJsonAsync("/api/invoices/order-supplier-invoice", invoice);
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
    }

    [Fact]
    public async Task The_export_batch_history_lists_batch_10_before_batch_9()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM exportbatchfile WHERE EXPORTBYCODE = 'BATCHT';
                INSERT INTO exportbatchfile (BATCHNUMBER, BATCHDATE, EXPORTBYCODE, TRANTYPE) VALUES ('9', '2026-03-01', 'BATCHT', 'DIESEL'), ('10', '2026-03-02', 'BATCHT', 'DIESEL');");

        using var batches = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/invoices/accounting/export-batches"));
        var numbers = batches.RootElement.EnumerateArray().Where(b => b.GetProperty("exportByCode").GetString() == "BATCHT").Select(b => b.GetProperty("batchNumber").GetString());
        Assert.Equal(new[] { "10", "9" }, numbers);
    }

    [Fact]
    public async Task The_order_details_name_each_dropdown_entry()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE ODERNO = 88102; DELETE FROM sites WHERE CODE = 882;
                INSERT INTO dieseltrans (ODERNO, HORSEREGNO) VALUES (88102, 'HX102GP'); INSERT INTO sites (CODE, DESCRIPTION, SUSPENDED) VALUES (882, 'Vaal Yard', 'N');");

        using var details = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/invoices/order-details/88102"));
        var site = details.RootElement.GetProperty("sites").EnumerateArray().Single(s => s.GetProperty("code").GetString() == "882");
        Assert.Equal("Vaal Yard", site.GetProperty("description").GetString());
    }

    [Fact]
    public async Task Changing_only_the_odometer_keeps_the_orders_docket_and_driver()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE ODERNO = 88103;
                INSERT INTO dieseltrans (ODERNO, HORSEREGNO, KWSORDER, DRIVERNUMBER, ODOREADING, fuelfulltype) VALUES (88103, 'HX103GP', 'DK-5521', 'DRV7', 120500, 0);");

        var patch = new HttpRequestMessage(HttpMethod.Patch, "/api/invoices/orders/88103/operational-details") { Content = JsonContent.Create(new { odoReading = 120800 }) };
        Assert.Equal(HttpStatusCode.OK, (await app.CreateClient().SendAsync(patch)).StatusCode);

        await using (var db = app.Db())
        {
            var order = await db.QuerySingleAsync("SELECT KWSORDER, DRIVERNUMBER, ODOREADING FROM dieseltrans WHERE ODERNO = 88103");
            Assert.Equal(120800, (int)order.ODOREADING);
            Assert.Equal("DK-5521", (string)order.KWSORDER);
            Assert.Equal("DRV7", (string)order.DRIVERNUMBER);
        }
    }
}
