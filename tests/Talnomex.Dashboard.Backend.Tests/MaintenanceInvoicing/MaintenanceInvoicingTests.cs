using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.MaintenanceInvoicing;

[Collection("app")]
public class MaintenanceInvoicingTests(TestApp app)
{
    private const string Api = "/api/maintenanceinvoicing";

    private async Task SeedAsync(string extraSql = "")
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM subgeneralinfo; DELETE FROM clients; DELETE FROM truckinfo; DELETE FROM jobcards; DELETE FROM jobcarddetail;
            DELETE FROM purchorder; DELETE FROM purchorderdetail; DELETE FROM audittrans; DELETE FROM stocktrans; DELETE FROM stocktransheader; DELETE FROM stocktransmisc;
            DELETE FROM maintenance_invoice_holds; DELETE FROM invoicenumber;
            INSERT INTO companyinfo (COMPANYNAME, orderapproval) VALUES ('Acme Haulage', 'N');
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, CRE_VAT_NO) VALUES ('S1', 'Brake Masters', '4123456789');
            INSERT INTO clients (DEB_CODE, DEB_NAME, INVOICEBALANCE) VALUES ('D1', 'Coal Haulers', 100);
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, principaldebt) VALUES ('TRK1GP', 'T1', 'D1');
            INSERT INTO jobcards (JOBCARDNO, TRUCKREGNO, FLEETNO, JOBCARDDATE, JOBCARDCANCEL, COMPLETED, TOTALSELLEXCL, TOTALSELLVAT, TOTALSELLINCL) VALUES (10, 'TRK1GP', 'T1', '2026-11-01', 'N', 'Y', 2000, 300, 2300);
            INSERT INTO purchorder (ORDERNO, ACCOUNTCODE, ORDERDATE, TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL, SITECODE, approved) VALUES (1, 'S1', '2026-11-02', 400, 60, 460, 1, 'Y');
            INSERT INTO purchorderdetail (ORDERNO, STOCKDESCRIPTION, STOCKQTY, STOCKUNITPRICE, VATPERC, TOTALEXCL, TOTALVAT, TOTALINCL) VALUES (1, 'Brake pads', 2, 200, 15, 400, 60, 460);
            INSERT INTO jobcarddetail (JOBCARDNO, STOCKDESCRIPTION, STOCKQTY, STOCKUNITPRICE, VATPERC, detlorderno) VALUES (10, 'Brake pads', 2, 200, 15, 1);" + extraSql);
    }

    [Fact]
    public async Task An_order_invoice_off_the_order_total_is_held_and_its_release_posts_it_to_the_order_the_job_card_and_the_ledgers()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var held = await (await client.PostAsJsonAsync($"{Api}/invoice-order", new { orderNo = 1, invoiceNo = "INV-500", invoiceDate = "2026-12-01", totalExcl = 450m, vatAmount = 67.5m, totalIncl = 517.5m }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(57.5m, held.GetProperty("variance").GetDecimal());
        Assert.Equal(10, held.GetProperty("jobCardNo").GetInt32());

        var release = await client.PostAsJsonAsync($"{Api}/holds/{held.GetProperty("holdId").GetInt32()}/release", new { userCode = "U1" });
        Assert.Equal(HttpStatusCode.OK, release.StatusCode);

        await using (var db = app.Db())
        {
            Assert.Equal("INV-500", await db.ExecuteScalarAsync<string>("SELECT INVOICENO FROM purchorder WHERE ORDERNO = 1"));
            Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT CNVOICED FROM jobcards WHERE JOBCARDNO = 10"));
            Assert.Equal(517.5m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITAMOUNT FROM audittrans WHERE TRANTYPE = 'CI' AND TRANNO = 'INV-500' AND LINKEDINVNO = 'PO-1'"));
        }
        var register = await client.GetFromJsonAsync<JsonElement>($"{Api}/section-supplier-invoices?sourceMode=order");
        Assert.Equal("INV-500", Assert.Single(register.GetProperty("items").EnumerateArray()).GetProperty("TranNo").GetString());

        var pdf = PdfText.Extract(await client.GetByteArrayAsync($"{Api}/document-pdf?docType=SUPPLIER_INVOICE&docNo=INV-500&supplierCode=S1"));
        Assert.Contains("BRAKE MASTERS", pdf);
        Assert.Contains("460.00", pdf);
    }

    [Fact]
    public async Task A_hold_fix_that_only_corrects_the_invoice_number_keeps_the_held_totals()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var held = await (await client.PostAsJsonAsync($"{Api}/invoice-order", new { orderNo = 1, invoiceNo = "INV-600", invoiceDate = "2026-12-01", totalExcl = 450m, vatAmount = 67.5m, totalIncl = 517.5m }))
            .Content.ReadFromJsonAsync<JsonElement>();
        int holdId = held.GetProperty("holdId").GetInt32();

        var fix = await (await client.PutAsJsonAsync($"{Api}/holds/{holdId}/fix", new { userCode = "U1", invoiceNo = "INV-601" })).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(57.5m, fix.GetProperty("variance").GetDecimal());
        await using var db = app.Db();
        var row = await db.QuerySingleAsync("SELECT invoice_no, invoice_total_excl, invoice_total_incl FROM maintenance_invoice_holds WHERE id = @holdId", new { holdId });
        Assert.Equal("INV-601", (string)row.invoice_no);
        Assert.Equal(450m, (decimal)row.invoice_total_excl);
        Assert.Equal(517.5m, (decimal)row.invoice_total_incl);
    }

    [Fact]
    public async Task Credit_and_debit_notes_count_against_their_invoice_and_a_note_needs_its_period()
    {
        await SeedAsync(@"INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES ('CI', 'INV-7', 'S1', '2026-12-01', 202612, 1000, 150, 1150, 4);");
        var client = app.CreateClient();
        object Note(string no, decimal excl, int? period = 202612) => new { supplierCode = "S1", originalInvoiceNo = "INV-7", docNo = no, docDate = "2026-12-05", finPeriod = period, amountExcl = excl, vatAmount = excl * 0.15m, amountIncl = excl * 1.15m, reason = "Returned pads" };

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Api}/supplier-credit-note", Note("CN-1", 100m, null))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/supplier-credit-note", Note("CN-1", 100m))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/supplier-debit-note", Note("DN-1", 10m))).StatusCode);

        var register = await client.GetFromJsonAsync<JsonElement>($"{Api}/supplier-invoices?supplierCode=S1");
        var invoice = register.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("TranNo").GetString() == "INV-7");
        Assert.Equal(115m, invoice.GetProperty("TotalCredit").GetDecimal());
        Assert.Equal(11.5m, invoice.GetProperty("TotalDebit").GetDecimal());
        Assert.Equal("CN-1", invoice.GetProperty("LatestCreditNoteNo").GetString());

        var pdf = PdfText.Extract(await client.GetByteArrayAsync($"{Api}/document-pdf?docType=CREDIT_NOTE&docNo=CN-1&supplierCode=S1"));
        Assert.Contains("CREDIT NOTE", pdf);
        Assert.Contains("115.00", pdf);
    }

    [Fact]
    public async Task A_direct_invoice_archives_its_staged_scan_posts_its_draft_and_refuses_the_same_number_twice()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var draft = await (await client.PostAsJsonAsync($"{Api}/supplier-invoice-drafts", new { sourceMode = "direct", supplierCode = "S1", invoiceNo = "DIR-1", invoiceDate = "2026-12-06", totalExcl = 100m, vatAmount = 15m, totalIncl = 115m }))
            .Content.ReadFromJsonAsync<JsonElement>();
        using var form = new MultipartFormDataContent { { new ByteArrayContent("%PDF-1.4 scan"u8.ToArray()), "file", "scan.pdf" } };
        var staged = await (await client.PostAsync($"{Api}/stage-supplier-invoice-file", form)).Content.ReadFromJsonAsync<JsonElement>();

        object Invoice() => new
        {
            supplierCode = "S1", invoiceNo = "DIR-1", invoiceDate = "2026-12-07", regNo = "TRK1GP", draftId = draft.GetProperty("supplierInvoiceId").GetInt32(),
            stagedDocumentToken = staged.GetProperty("tempFileKey").GetString(), stagedDocumentFileName = "scan.pdf",
            lines = new[] { new { description = "Windscreen", qty = 2m, unitPrice = 500m, vatPerc = 15m } }
        };
        // The direct invoice action has no route of its own: it answers on the controller route for any
        // method but POST, which GetBillableDocuments takes.
        var posted = await (await client.PutAsJsonAsync(Api, Invoice())).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1150m, posted.GetProperty("totalIncl").GetDecimal());

        Assert.Equal("%PDF-1.4 scan", await client.GetStringAsync($"{Api}/supplier-invoice-document/DIR-1?supplierCode=S1"));
        await using (var db = app.Db())
            Assert.Equal("POSTED", await db.ExecuteScalarAsync<string>("SELECT status FROM maintenance_supplier_invoice_drafts WHERE invoice_no = 'DIR-1'"));
        Assert.Equal(HttpStatusCode.Conflict, (await client.PutAsJsonAsync(Api, Invoice())).StatusCode);
    }

    [Fact]
    public async Task A_customer_invoice_numbers_the_job_card_raises_the_debtor_balance_and_is_made_once()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var billable = await client.GetFromJsonAsync<JsonElement>($"{Api}/customer-billable-jobcards?debCode=D1");
        Assert.Equal(2300m, billable.GetProperty("totalSellIncl").GetDecimal());

        var invoiced = await (await client.PostAsJsonAsync($"{Api}/invoice-customer", new { jobCardNo = 10, debCode = "D1", invoiceDate = "2026-12-04" })).Content.ReadFromJsonAsync<JsonElement>();
        string invNo = invoiced.GetProperty("invNo").GetString()!;
        Assert.StartsWith("MI", invNo);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Api}/invoice-customer", new { jobCardNo = 10, debCode = "D1" })).StatusCode);

        await using (var db = app.Db())
            Assert.Equal(2400m, await db.ExecuteScalarAsync<decimal>("SELECT INVOICEBALANCE FROM clients WHERE DEB_CODE = 'D1'"));
        var pdf = PdfText.Extract(await client.GetByteArrayAsync($"{Api}/document-pdf?docType=CUSTOMER_INVOICE&docNo={invNo}"));
        Assert.Contains("COAL HAULERS", pdf);
        Assert.Contains("2,300.00", pdf);
    }

    [Fact]
    public async Task Notes_on_an_invoice_that_is_not_on_file_are_issued()
    {
        await SeedAsync();
        var client = app.CreateClient();
        foreach (var (kind, no) in new[] { ("credit", "CN-9"), ("debit", "DN-9") })
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/supplier-{kind}-note", new { supplierCode = "S1", originalInvoiceNo = "PAPER-1", docNo = no, docDate = "2026-12-05", finPeriod = 202612, amountExcl = 100m, vatAmount = 15m, reason = "Paper invoice" })).StatusCode);
    }

    [Fact]
    public async Task Invoice_lines_asked_with_a_supplier_code_are_that_suppliers_only()
    {
        await SeedAsync(@"INSERT INTO stocktransmisc (TRANTYPE, TRANNO, ACCOUNTCODE, STOCKDESCRIPTION, SUBTOTAL) VALUES ('CI', 'INV7', 'S1', 'Brake pads', 100), ('CI', 'INV7', 'S2', 'Tyre', 900);
            INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, SUBTOTAL, VATAMOUNT, REASON) VALUES ('CI', 'INV8', 'S1', 100, 15, 'Brake service'), ('CI', 'INV8', 'S2', 900, 135, 'Tyre service');");
        var client = app.CreateClient();

        var misc = await client.GetFromJsonAsync<JsonElement>($"{Api}/supplier-invoice-lines?invoiceNo=INV7&supplierCode=S2");
        Assert.Equal("Tyre", Assert.Single(misc.GetProperty("items").EnumerateArray()).GetProperty("description").GetString());
        var audit = await client.GetFromJsonAsync<JsonElement>($"{Api}/supplier-invoice-lines?invoiceNo=INV8&supplierCode=S2");
        Assert.Equal(900m, Assert.Single(audit.GetProperty("items").EnumerateArray()).GetProperty("amountExcl").GetDecimal());
    }
}
