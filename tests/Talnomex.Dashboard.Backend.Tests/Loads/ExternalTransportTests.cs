using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

[Collection("app")]
public class ExternalTransportTests(TestApp app)
{
    [Fact]
    public async Task A_carrier_load_is_priced_from_the_contract_and_only_an_unloaded_one_can_be_cancelled()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM contracts WHERE CONTRACTNO = '71'; DELETE FROM contract_price_list; DELETE FROM truckinfo WHERE REGISTRATIONO = 'CR71GP';
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, COMPLETED, INVVAT) VALUES ('71', 'Coal to Port', 'PORT01', 'N', 'N');
                INSERT INTO contract_price_list (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, SUBPRICE) VALUES
                    (71, '2025-01-01', '2025-12-31', 300, 250), (71, '2026-01-01', '2026-12-31', 450, 400);");
        }
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/external/transport/loads", new { contractNo = 71, regNo = "cr71gp", subCode = "SUBX", loadedDate = "2026-05-04" });
        created.EnsureSuccessStatusCode();
        var loadNo = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("loadConNo").GetInt32();
        var delivered = await client.PostAsJsonAsync("/api/external/transport/loads", new { contractNo = 71, regNo = "CR71GP", subCode = "SUBX", loadedDate = "2026-05-04", offloadedDate = "2026-05-05" });
        var deliveredNo = JsonDocument.Parse(await delivered.Content.ReadAsStringAsync()).RootElement.GetProperty("loadConNo").GetInt32();

        await using (var db = app.Db())
        {
            var load = await db.QuerySingleAsync("SELECT CINVRATE, CINVSUBT, SINVSUBT, SINVVAT, SINVTOTAL, DEBCODE FROM loadcons WHERE LOADCONNO = @loadNo", new { loadNo });
            Assert.Equal(15300m, (decimal)load.CINVSUBT);
            Assert.Equal(13600m, (decimal)load.SINVSUBT);
            Assert.Equal(2040m, (decimal)load.SINVVAT);
            Assert.Equal(15640m, (decimal)load.SINVTOTAL);
            Assert.Equal("PORT01", (string)load.DEBCODE);
            Assert.Equal("SUBX", await db.ExecuteScalarAsync<string>("SELECT CRNUMBER FROM truckinfo WHERE REGISTRATIONO = 'CR71GP'"));
        }
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/external/transport/loads/{loadNo}/cancel", new { reason = "Truck broke down" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/external/transport/loads/{deliveredNo}/cancel", new { reason = "Late" })).StatusCode);
        using var status = JsonDocument.Parse(await client.GetStringAsync($"/api/external/transport/loads/{loadNo}"));
        Assert.Equal("Y", status.RootElement.GetProperty("load").GetProperty("CANCEL").GetString());
    }

    [Fact]
    public async Task A_subcontractor_invoice_marks_the_load_posts_the_creditor_and_stores_its_pdf_on_ftp()
    {
        int loadNo;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM audittrans; DELETE FROM audittransdetail; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'CARR9';
                INSERT INTO companyinfo (COMPANYNAME, ftpserver, ftpport, ftpuser, ftppassword) VALUES ('Test Co', '127.0.0.1', 2121, 'talnomex', 'talnomex');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, CURRENTBALANCE) VALUES ('CARR9', 'Carrier Nine', 100);");
            loadNo = await db.ExecuteScalarAsync<int>("INSERT INTO loadcons (CORDERNO, REGNO) VALUES ('ORD-9', 'CA9GP'); SELECT LAST_INSERT_ID();");
        }
        var pdf = "%PDF-1.4 invoice INV-77"u8.ToArray();

        var response = await app.CreateClient().PostAsJsonAsync("/api/external/transport/invoices/receive-subcontractor-invoice", new
        {
            corderNo = "ORD-9", subCode = "CARR9", invoiceNo = "INV-77", invoiceDate = "2026-05-06",
            tons = 10, rate = 100, subtotal = 1000, vat = 150, total = 1150, invoicePdfBase64 = Convert.ToBase64String(pdf)
        });

        response.EnsureSuccessStatusCode();
        await using var check = app.Db();
        var load = await check.QuerySingleAsync("SELECT SINVOICED, SINVOICENO, SUBCODE, RECEIVED FROM loadcons WHERE LOADCONNO = @loadNo", new { loadNo });
        Assert.Equal("Y", (string)load.SINVOICED);
        Assert.Equal("INV-77", (string)load.SINVOICENO);
        Assert.Equal("CARR9", (string)load.SUBCODE);
        var audit = await check.QuerySingleAsync("SELECT AUTONO, CREDITAMOUNT, FINCODE FROM audittrans WHERE TRANTYPE = 'CI' AND TRANNO = 'INV-77'");
        Assert.Equal(1150m, (decimal)audit.CREDITAMOUNT);
        Assert.Equal("EXPCNTRL", (string)audit.FINCODE);
        Assert.Equal(1150m, await check.ExecuteScalarAsync<decimal>("SELECT SUM(debitamount) FROM audittransdetail WHERE audittransno = @a", new { a = (int)audit.AUTONO }));
        Assert.Equal(1250m, await check.ExecuteScalarAsync<decimal>("SELECT CURRENTBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'CARR9'"));
        Assert.Equal(1, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM loadconshist WHERE LOADCONNO = @loadNo AND SINVOICENO = 'INV-77'", new { loadNo }));
        var scan = await check.ExecuteScalarAsync<int>("SELECT AUTONO FROM scancsloads WHERE LOADCONNO = @loadNo", new { loadNo });
        Assert.Equal(pdf, await File.ReadAllBytesAsync($"/tmp/talnomex-ftp/loads/{scan}.pdf"));
    }
}
