using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.ContractsInvoicing;

[Collection("app")]
public class TransportInvoicingTests(TestApp app)
{
    private const string Base = "/api/transportinvoicing";

    private async Task SeedAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"
            DELETE FROM companyinfo; DELETE FROM vattable;
            DELETE FROM loadcons WHERE DEBCODE = 'TIN01'; DELETE FROM loadconshist WHERE DEBCODE = 'TIN01';
            DELETE FROM multiloadinvoices WHERE CLIENTCODE = 'TIN01'; DELETE FROM audittrans WHERE ACCOUNT = 'TIN01';
            DELETE FROM invoice_adjustments WHERE deb_code = 'TIN01'; DELETE FROM clients WHERE DEB_CODE = 'TIN01';
            DELETE FROM contracts WHERE CONTRACTNO = '7401'; DELETE FROM document_templates WHERE template_type = 'CREDIT_NOTE';
            INSERT INTO companyinfo (COMPANYNAME, COMPANYVAT) VALUES ('Lowveld Haulage', '4110001111');
            INSERT INTO vattable (VATPERC, STARTDATE) VALUES (15, '2018-04-01');
            INSERT INTO clients (DEB_CODE, DEB_NAME, INVOICEBALANCE, ORDERBALANCE) VALUES ('TIN01', 'Invoiced Minerals', 0, 50000);
            INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, INVVAT) VALUES ('7401', 'Magnetite Run', 'TIN01', 'N');
            INSERT INTO loadcons (LOADCONNO, DEBCODE, CONTRACTNO, REGNO, LOADED, OFFLOADED, CANCEL, CINVOICED, MLREADY, INVOFFLOADING,
                                  LOADMASS, OFFMASS, CINVRATE, LOADEDDATE, OFFLOADEDDATE) VALUES
                (74001, 'TIN01', '7401', 'LH01GP', 'Y', 'Y', 'N', 'N', 'N', 'Y', 35, 34, 400, '2026-03-02', '2026-03-03'),
                (74002, 'TIN01', '7401', 'LH02GP', 'Y', 'Y', 'N', 'N', 'N', 'Y', 30, 30, 400, '2026-03-04', '2026-03-05');");
    }

    [Fact]
    public async Task A_load_invoice_posts_the_ledger_and_a_full_credit_note_reopens_the_load()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var open = await client.GetFromJsonAsync<JsonElement>($"{Base}/uninvoiced-loads?debCode=TIN01");
        Assert.Equal(2, open.GetProperty("items").GetArrayLength());

        var single = await client.PostAsJsonAsync($"{Base}/invoice-single", new { loadconNos = new[] { 74001 }, invoiceDate = "2026-03-10" });
        single.EnsureSuccessStatusCode();
        string invoiceNo = (await single.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("invoices")[0].GetProperty("invoiceNo").GetString()!;

        await using (var db = app.Db())
        {
            var load = await db.QuerySingleAsync("SELECT CINVOICED, CINVOICENO, CINVSUBT, CINVVAT, CINVTOTAL FROM loadcons WHERE LOADCONNO = 74001");
            Assert.Equal(("Y", invoiceNo), ((string)load.CINVOICED, (string)load.CINVOICENO));
            Assert.Equal((13600m, 2040m, 15640m), ((decimal)load.CINVSUBT, (decimal)load.CINVVAT, (decimal)load.CINVTOTAL)); // 34 t offloaded x R400 + 15%
            Assert.Equal(15640m, await db.ExecuteScalarAsync<decimal>("SELECT DEBITAMOUNT FROM audittrans WHERE TRANTYPE = 'DI' AND TRANNO = @invoiceNo", new { invoiceNo }));
            Assert.Equal(15640m, await db.ExecuteScalarAsync<decimal>("SELECT INVOICEBALANCE FROM clients WHERE DEB_CODE = 'TIN01'"));
        }

        var invoices = await client.GetFromJsonAsync<JsonElement>($"{Base}/invoices?debCode=TIN01");
        var listed = Assert.Single(invoices.GetProperty("items").EnumerateArray());
        Assert.Equal(15640m, listed.GetProperty("TotalIncl").GetDecimal());

        var pdf = PdfText.Extract(await client.GetByteArrayAsync($"{Base}/document/INVOICE/{invoiceNo}/pdf"));
        Assert.Contains("Lowveld Haulage", pdf);
        Assert.Contains("LH01GP", pdf);
        Assert.Contains("15,640.00", pdf);

        using (var scope = app.Services.CreateScope())
        {
            var taxInvoice = PdfText.Extract(await scope.ServiceProvider.GetRequiredService<ITaxInvoicePdfService>().GenerateTaxInvoicePdfAsync(invoiceNo));
            Assert.Contains($"Invoice #: {invoiceNo}", taxInvoice);
            Assert.Contains("Invoiced Minerals", taxInvoice);
            Assert.Contains("15640.00", taxInvoice);
        }

        var credit = await client.PostAsJsonAsync($"{Base}/credit-note", new { invoiceNo, creditType = "FULL", reason = "Wrong weight", creditDate = "2026-03-12" });
        credit.EnsureSuccessStatusCode();
        string creditNo = (await credit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("creditDocNo").GetString()!;

        await using (var db = app.Db())
        {
            Assert.Equal("N", await db.ExecuteScalarAsync<string>("SELECT CINVOICED FROM loadcons WHERE LOADCONNO = 74001"));
            Assert.Equal(15640m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITAMOUNT FROM audittrans WHERE TRANTYPE = 'DC' AND TRANNO = @creditNo", new { creditNo }));
        }
        var creditPdf = PdfText.Extract(await client.GetByteArrayAsync($"{Base}/document/CREDIT_NOTE/{creditNo}/pdf"));
        Assert.Contains("CREDIT NOTE", creditPdf);
        Assert.Contains("Wrong weight", creditPdf);
        Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>($"{Base}/uninvoiced-loads?debCode=TIN01")).GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task A_consolidated_invoice_covers_several_loads_less_its_discount()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var res = await client.PostAsJsonAsync($"{Base}/invoice-consolidated", new
        {
            loadconNos = new[] { 74001, 74002 }, debCode = "TIN01", invoiceDate = "2026-03-31", discountAmount = 600
        });
        res.EnsureSuccessStatusCode();
        string invoiceNo = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("invoiceNo").GetString()!;

        await using var db = app.Db();
        Assert.Equal(2, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM loadcons WHERE CINVOICENO = @invoiceNo AND CINVOICED = 'Y'", new { invoiceNo }));
        var header = await db.QuerySingleAsync("SELECT TOTALEXCL, TOTALVAT, TOTALINCL FROM multiloadinvoices WHERE INVOICENO = @invoiceNo", new { invoiceNo });
        Assert.Equal((25000m, 3750m, 28750m), ((decimal)header.TOTALEXCL, (decimal)header.TOTALVAT, (decimal)header.TOTALINCL)); // (34 + 30) t x R400 - R600
    }

    [Fact]
    public async Task An_invoiced_load_counts_its_total_excluding_vat_in_the_weekly_flash_revenue()
    {
        await SeedAsync();
        var client = app.CreateClient();
        (await client.PostAsJsonAsync($"{Base}/invoice-single", new { loadconNos = new[] { 74002 }, invoiceDate = "2026-03-10" })).EnsureSuccessStatusCode();
        var report = await client.GetFromJsonAsync<JsonElement>("/api/weeklyflashrevenuereport?year=2026&month=3&fleetScope=all");
        var load = report.GetProperty("loadBreakdowns").EnumerateArray().Single(l => l.GetProperty("consignmentNo").GetInt32() == 74002);
        Assert.Equal(("TON_X_RATE", 12000m), (load.GetProperty("pricingMethod").GetString(), load.GetProperty("calculatedRevenue").GetDecimal()));
    }

    [Fact]
    public async Task Load_details_list_the_scanned_documents_of_the_load()
    {
        await SeedAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM scancsloads WHERE LOADCONNO = 74001; INSERT INTO scancsloads (LOADCONNO, SCANTYPE, SCANDATE, FILEDISPLAYNAME) VALUES (74001, 1, '2026-03-03', 'POD 74001.pdf')");
        var details = await app.CreateClient().GetFromJsonAsync<JsonElement>($"{Base}/load-details/74001");
        var doc = Assert.Single(details.GetProperty("scanDocs").EnumerateArray());
        Assert.Equal("POD 74001.pdf", doc.GetProperty("FILEDISPLAYNAME").GetString());
        Assert.StartsWith("2026-03-03", doc.GetProperty("DATECAPTURED").GetString());
    }

    [Fact]
    public async Task A_multi_line_invoice_charges_vat_only_on_its_vat_lines_in_the_invoice_list()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var res = await client.PostAsJsonAsync($"{Base}/invoice-multiline", new
        {
            loadconNo = 74002, invoiceDate = "2026-03-12",
            lines = new object[] { new { description = "Freight", qty = 30, rate = 400, vatPerc = 15 }, new { description = "Tolls", qty = 1, rate = 300, vatPerc = 0 } }
        });
        res.EnsureSuccessStatusCode();
        var listed = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{Base}/invoices?debCode=TIN01")).GetProperty("items").EnumerateArray());
        Assert.Equal((12300m, 1800m, 14100m), (listed.GetProperty("TotalExcl").GetDecimal(), listed.GetProperty("TotalVat").GetDecimal(), listed.GetProperty("TotalIncl").GetDecimal())); // VAT on the R12000 freight only
    }

    [Fact]
    public async Task Debit_and_partial_credit_notes_are_shared_over_the_loads_of_the_invoice()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var res = await client.PostAsJsonAsync($"{Base}/invoice-consolidated", new { loadconNos = new[] { 74001, 74002 }, debCode = "TIN01", invoiceDate = "2026-03-31" });
        string invoiceNo = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("invoiceNo").GetString()!;
        (await client.PostAsJsonAsync($"{Base}/debit-note", new { invoiceNo, debitLines = new[] { new { description = "Standing time", qty = 1, rate = 1000, vatPerc = 15 } } })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync($"{Base}/credit-note", new { invoiceNo, creditType = "PARTIAL", creditAmountExcl = 1000 })).EnsureSuccessStatusCode();
        await using var db = app.Db();
        var sums = await db.QuerySingleAsync("SELECT SUM(CDEBITAMOUNT) AS Debit, SUM(CCREDITAMOUNT) AS Credit FROM loadcons WHERE CINVOICENO = @invoiceNo", new { invoiceNo });
        Assert.Equal((1150m, 1150m), ((decimal)sums.Debit, (decimal)sums.Credit));
    }

    [Fact]
    public async Task A_partial_credit_sends_the_sister_company_only_the_credit_issued_shared_over_its_loads()
    {
        string partnerDb = TestApp.DatabaseName + "_tinpartner";
        await SeedAsync();
        await app.CreateCompanyDatabaseAsync(partnerDb);
        await using (var partner = app.Db(partnerDb))
            await partner.ExecuteAsync(@"INSERT INTO intercompany_tokens (token_label, token_value, supplier_code, scope) VALUES ('Our carrier', 'pair-tin-1', 'ICCARR', 'loads');
                INSERT INTO loadcons (LOADCONNO, CONTRACTNO, SUBCODE, SINVOICED, SINVOICENO) VALUES (601, '900', 'ICCARR', 'Y', 'SI-601'), (602, '900', 'ICCARR', 'Y', 'SI-602');");
        var client = app.CreateClient();
        var res = await client.PostAsJsonAsync($"{Base}/invoice-consolidated", new { loadconNos = new[] { 74001, 74002 }, debCode = "TIN01", invoiceDate = "2026-03-31" });
        string invoiceNo = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("invoiceNo").GetString()!;
        await using (var db = app.Db())
            await db.ExecuteAsync(@"UPDATE loadcons SET LINKEDLOADCON = LOADCONNO - 73400 WHERE LOADCONNO IN (74001, 74002);
                DELETE FROM intercompany_partners WHERE client_code = 'TIN01';
                INSERT INTO intercompany_partners (partner_name, client_code, connection_mode, target_database, api_key) VALUES ('Sister Client', 'TIN01', 'DIRECT_DB', @partnerDb, 'pair-tin-1');", new { partnerDb });

        (await client.PostAsJsonAsync($"{Base}/credit-note", new { invoiceNo, creditType = "PARTIAL", creditAmountExcl = 1000 })).EnsureSuccessStatusCode();

        await using var check = app.Db(partnerDb);
        Assert.Equal(new[] { 575m, 575m }, await check.QueryAsync<decimal>("SELECT SCREDITAMOUNT FROM loadcons ORDER BY LOADCONNO")); // R1150 incl. over two loads
    }

    [Fact]
    public async Task Uninvoiced_loads_up_to_a_date_include_loads_later_on_that_day()
    {
        await SeedAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE loadcons SET LOADEDDATE = '2026-03-02 14:30' WHERE LOADCONNO = 74001");
        var open = await app.CreateClient().GetFromJsonAsync<JsonElement>($"{Base}/uninvoiced-loads?debCode=TIN01&dateTo=2026-03-02");
        Assert.Equal(74001, Assert.Single(open.GetProperty("items").EnumerateArray()).GetProperty("loadconNo").GetInt32());
    }

    [Fact]
    public async Task A_consolidated_invoice_charges_vat_only_on_its_vat_rated_loads()
    {
        await SeedAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM contracts WHERE CONTRACTNO = '7402';
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, INVVAT) VALUES ('7402', 'Export Run', 'TIN01', 'Y');
                UPDATE loadcons SET CONTRACTNO = '7402' WHERE LOADCONNO = 74002;");
        var res = await app.CreateClient().PostAsJsonAsync($"{Base}/invoice-consolidated", new { loadconNos = new[] { 74001, 74002 }, debCode = "TIN01", invoiceDate = "2026-03-31" });
        res.EnsureSuccessStatusCode();
        string invoiceNo = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("invoiceNo").GetString()!;
        await using var check = app.Db();
        var header = await check.QuerySingleAsync("SELECT TOTALEXCL, TOTALVAT FROM multiloadinvoices WHERE INVOICENO = @invoiceNo", new { invoiceNo });
        Assert.Equal((25600m, 2040m), ((decimal)header.TOTALEXCL, (decimal)header.TOTALVAT)); // VAT on the R13600 of 74001 only
    }

    [Fact]
    public async Task Consolidating_only_already_invoiced_loads_makes_no_second_invoice()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var request = new { loadconNos = new[] { 74001 }, debCode = "TIN01", invoiceDate = "2026-03-31" };
        (await client.PostAsJsonAsync($"{Base}/invoice-consolidated", request)).EnsureSuccessStatusCode();
        Assert.Equal(System.Net.HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"{Base}/invoice-consolidated", request)).StatusCode);
        await using var db = app.Db();
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM multiloadinvoices WHERE CLIENTCODE = 'TIN01'"));
    }
}
