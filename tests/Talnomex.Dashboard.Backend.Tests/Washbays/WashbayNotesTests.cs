using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Washbays;

[Collection("app")]
public class WashbayNotesTests(TestApp app)
{
    private async Task<int> InvoiceAsync(string tranNo)
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"
            DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB2'; DELETE FROM audittrans WHERE ACCOUNT = 'WBSUB2';
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('WBSUB2', 'Bravo Transport');");
        return await db.ExecuteScalarAsync<int>(@"
            INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE, LOADDIESELORDER)
            VALUES ('DI', @tranNo, 'WBSUB2', '2025-03-10', 202503, 520, 78, 598, 0, 7, 1);
            SELECT LAST_INSERT_ID();", new { tranNo });
    }

    [Fact]
    public async Task A_credit_note_credits_an_invoice_and_is_reprinted_but_not_beyond_its_balance()
    {
        var autoNo = await InvoiceAsync("WBINV-C");
        var client = CustomerReceiptsTests.StaffClient(app);
        var line = new { autoNo, tranNo = "WBINV-C", loadDieselOrder = 1, cnAmount = 115m, subtotal = 100m, vatAmount = 15m };
        var request = new { selectionType = 0, account = "WBSUB2", tranDate = "2025-03-20", tranPeriod = 202503, reason1 = "Double wash billed", lines = new[] { line } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/washbay-credit-notes/process", request)).StatusCode);

        var done = await (await client.PostAsJsonAsync("/api/washbay-credit-notes/process", request)).Content.ReadFromJsonAsync<JsonElement>();
        var noteNo = done.GetProperty("creditNoteNo").GetString();
        var reprint = await client.GetFromJsonAsync<JsonElement>($"/api/washbay-credit-notes/{noteNo}/reprint?account=WBSUB2");
        Assert.Equal(115m, reprint.GetProperty("header").GetProperty("totalIncl").GetDecimal());
        await using (var db = app.Db())
            Assert.Equal(115m, await db.ExecuteScalarAsync<decimal>("SELECT CNAMOUNT FROM audittrans WHERE AUTONO = @autoNo", new { autoNo }));

        var tooMuch = new { selectionType = 0, account = "WBSUB2", tranDate = "2025-03-21", tranPeriod = 202503, reason1 = "Again", lines = new[] { line with { cnAmount = 500m } } };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/washbay-credit-notes/process", tooMuch)).StatusCode);
    }

    [Fact]
    public async Task A_part_credit_of_an_invoice_books_its_own_exclusive_amount_and_vat()
    {
        var autoNo = await InvoiceAsync("WBINV-P");
        var line = new { autoNo, tranNo = "WBINV-P", loadDieselOrder = 1, cnAmount = 115m, subtotal = 520m, vatAmount = 78m };
        var request = new { selectionType = 0, account = "WBSUB2", tranDate = "2025-03-20", tranPeriod = 202503, reason1 = "Part credit", lines = new[] { line } };

        var done = await (await CustomerReceiptsTests.StaffClient(app).PostAsJsonAsync("/api/washbay-credit-notes/process", request)).Content.ReadFromJsonAsync<JsonElement>();
        await using var db = app.Db();
        var note = await db.QuerySingleAsync("SELECT SUBTOTAL, VATAMOUNT FROM audittrans WHERE TRANNO = @no", new { no = done.GetProperty("creditNoteNo").GetString() });
        Assert.Equal(100m, (decimal)note.SUBTOTAL);
        Assert.Equal(15m, (decimal)note.VATAMOUNT);
    }

    [Fact]
    public async Task A_posted_washbay_invoice_is_offered_for_a_credit_note()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM washbay_depots WHERE DEPOTCODE = 9107; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'WBSUB7'; DELETE FROM audittrans WHERE ACCOUNT = 'WBSUB7';
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9107, 'Credit Wash'); INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('WBSUB7', 'Credit Haulage');");
        var client = await WashbayOrderTests.SignedInAsync(app);
        var orderNo = await WashbayOrderTests.CreateOrderAsync(client, new { horseRegNo = "CR07GP", orderDate = "2025-03-12", depotCode = 9107, amount = 200, subCode = "WBSUB7" });
        var invNo = (await (await client.PostAsJsonAsync($"/api/washbays/{orderNo}/invoice", new { })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cInvNo").GetString();

        var outstanding = await client.GetFromJsonAsync<JsonElement>("/api/washbay-credit-notes/outstanding?account=WBSUB7");
        var invoice = Assert.Single(outstanding.EnumerateArray());
        Assert.Equal(invNo, invoice.GetProperty("TranNo").GetString());
        Assert.Equal(230m, invoice.GetProperty("BalanceDue").GetDecimal());
    }

    [Fact]
    public async Task A_debit_note_adds_to_an_invoice_and_is_reprinted()
    {
        var autoNo = await InvoiceAsync("WBINV-D");
        var client = CustomerReceiptsTests.StaffClient(app);
        var request = new { selectionType = 0, account = "WBSUB2", tranDate = "2025-03-21", tranPeriod = 202503, reason1 = "Extra rinse",
            lines = new[] { new { autoNo, tranNo = "WBINV-D", loadDieselOrder = 1, dnAmount = 57.5m, subtotal = 50m, vatAmount = 7.5m } } };

        var done = await (await client.PostAsJsonAsync("/api/washbay-debit-notes/process", request)).Content.ReadFromJsonAsync<JsonElement>();
        var noteNo = done.GetProperty("debitNoteNo").GetString();
        var reprint = await client.GetFromJsonAsync<JsonElement>($"/api/washbay-debit-notes/{noteNo}/reprint?account=WBSUB2");
        Assert.Equal(57.5m, reprint.GetProperty("header").GetProperty("totalIncl").GetDecimal());
        await using var db = app.Db();
        Assert.Equal(57.5m, await db.ExecuteScalarAsync<decimal>("SELECT DNAMOUNT FROM audittrans WHERE AUTONO = @autoNo", new { autoNo }));
        Assert.Equal("DD", await db.ExecuteScalarAsync<string>("SELECT TRANTYPE FROM audittrans WHERE TRANNO = @noteNo", new { noteNo }));
    }

    [Fact]
    public async Task A_debit_note_is_refused_against_another_accounts_invoice()
    {
        var autoNo = await InvoiceAsync("WBINV-O");
        var client = CustomerReceiptsTests.StaffClient(app);
        // The line names WBSUB2's invoice on a note for another account.
        var note = new { selectionType = 0, account = "WBSUB9", tranDate = "2025-03-21", tranPeriod = 202503, reason1 = "Extra rinse",
            lines = new[] { new { autoNo, tranNo = "WBINV-O", dnAmount = 23m } } };

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/washbay-debit-notes/process", note)).StatusCode);
        await using var db = app.Db();
        Assert.Equal(0m, await db.ExecuteScalarAsync<decimal>("SELECT COALESCE(DNAMOUNT, 0) FROM audittrans WHERE AUTONO = @autoNo", new { autoNo }));
    }

    [Fact]
    public async Task A_debit_note_is_booked_under_the_signed_in_user()
    {
        var autoNo = await InvoiceAsync("WBINV-U");
        var request = new { selectionType = 0, account = "WBSUB2", tranDate = "2025-03-21", tranPeriod = 202503, reason1 = "Extra rinse",
            lines = new[] { new { autoNo, tranNo = "WBINV-U", loadDieselOrder = 1, dnAmount = 23m, subtotal = 20m, vatAmount = 3m } } };

        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/washbay-debit-notes/process", request)).StatusCode);
        var done = await (await CustomerReceiptsTests.StaffClient(app).PostAsJsonAsync("/api/washbay-debit-notes/process", request)).Content.ReadFromJsonAsync<JsonElement>();
        await using var db = app.Db();
        Assert.Equal("CASH1", await db.ExecuteScalarAsync<string>("SELECT TRANUSER FROM audittrans WHERE TRANNO = @no", new { no = done.GetProperty("debitNoteNo").GetString() }));
    }

    [Fact]
    public async Task Supplier_credit_and_debit_notes_show_their_amount_against_the_linked_invoice()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM audittrans WHERE ACCOUNT = 'WBSUP3';
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE, LOADDIESELORDER)
                VALUES ('CI', 'WBSI-3', 'WBSUP3', '2025-03-10', 202503, 400, 60, 0, 460, 7, 1);");
        var client = CustomerReceiptsTests.StaffClient(app);
        int autoNo;
        await using (var db = app.Db())
            autoNo = await db.ExecuteScalarAsync<int>("SELECT AUTONO FROM audittrans WHERE TRANNO = 'WBSI-3'");
        var head = new { selectionType = 1, account = "WBSUP3", tranDate = "2025-03-20", tranPeriod = 202503, reason1 = "Rate" };

        await client.PostAsJsonAsync("/api/washbay-credit-notes/process", new { head.selectionType, head.account, head.tranDate, head.tranPeriod, head.reason1, supplierCreditNoteNo = "SCN-3",
            lines = new[] { new { autoNo, tranNo = "WBSI-3", cnAmount = 115m, subtotal = 100m, vatAmount = 15m } } });
        var credited = await client.GetFromJsonAsync<JsonElement>("/api/washbay-credit-notes/linked-invoices?account=WBSUP3&tranNo=SCN-3&selectionType=1");
        Assert.Equal(115m, credited[0].GetProperty("CreditedAmountOnThisNote").GetDecimal());

        var debit = await (await client.PostAsJsonAsync("/api/washbay-debit-notes/process", new { head.selectionType, head.account, head.tranDate, head.tranPeriod, head.reason1,
            lines = new[] { new { autoNo, tranNo = "WBSI-3", dnAmount = 23m, subtotal = 20m, vatAmount = 3m } } })).Content.ReadFromJsonAsync<JsonElement>();
        var debited = await client.GetFromJsonAsync<JsonElement>($"/api/washbay-debit-notes/linked-invoices?account=WBSUP3&tranNo={debit.GetProperty("debitNoteNo").GetString()}&selectionType=1");
        Assert.Equal(23m, debited[0].GetProperty("DebitedAmountOnThisNote").GetDecimal());
    }
}
