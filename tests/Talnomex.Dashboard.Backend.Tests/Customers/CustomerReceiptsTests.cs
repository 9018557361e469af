using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class CustomerReceiptsTests(TestApp app)
{
    internal static HttpClient StaffClient(TestApp app)
    {
        var client = app.CreateClient();
        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("CASH1", "cash@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private async Task<int> SeedInvoiceAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM audittrans; DELETE FROM unalltrans; DELETE FROM recpayaudit; DELETE FROM invoicenumber; DELETE FROM loadcons; DELETE FROM clients WHERE DEB_CODE = 'RC1';");
        await db.ExecuteAsync("INSERT INTO clients (DEB_CODE, DEB_NAME, SUSPENDED) VALUES ('RC1', 'Receipt Client', 'N')");
        await db.ExecuteAsync("INSERT INTO loadcons (LOADCONNO, DEBCODE, CINVOICENO, CINVTOTAL) VALUES (9, 'RC1', 'RI1', 1000)");
        return await db.ExecuteScalarAsync<int>(@"INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE, FULLPAID)
            VALUES ('DI', 'RI1', 'RC1', '2026-02-10', 202602, 1000, 0, 1, 'N'); SELECT LAST_INSERT_ID();");
    }

    [Fact]
    public async Task Posting_a_receipt_pays_the_invoice_and_keeps_the_upfront_part_unallocated()
    {
        var invoice = await SeedInvoiceAsync();
        var client = StaffClient(app);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("/api/customer-receipts/lookups")).StatusCode);

        using (var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/customer-receipts/lookups")))
        {
            var rc1 = lookups.RootElement.GetProperty("clients").EnumerateArray().Single(c => c.GetProperty("code").GetString() == "RC1");
            Assert.Equal(1000m, rc1.GetProperty("openBalance").GetDecimal());
        }

        var receipt = new
        {
            clientCode = "RC1", receiptDate = "2026-03-15", paymentPeriod = 202603, receiptAmount = 1100, loadsAmount = 1100, loadsUpfrontPayment = 100,
            loadAllocations = new[] { new { autoNo = invoice, invoiceNo = "RI1", payAmount = 1000 } }
        };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/customer-receipts/update", receipt with { loadsAmount = 900 })).StatusCode);
        var posted = await client.PostAsJsonAsync("/api/customer-receipts/update", receipt);
        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        var receiptNo = JsonDocument.Parse(await posted.Content.ReadAsStringAsync()).RootElement.GetProperty("receiptNo").GetString();
        Assert.Equal("DDR00001", receiptNo);

        await using (var db = app.Db())
        {
            var paid = await db.QuerySingleAsync("SELECT BALANCEDUE, FULLPAID FROM audittrans WHERE AUTONO = @Id", new { Id = invoice });
            Assert.Equal(0m, (decimal)paid.BALANCEDUE);
            Assert.Equal("Y", (string)paid.FULLPAID);
            Assert.Equal(1000m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITAMOUNT FROM audittrans WHERE TRANTYPE = 'DE' AND TRANNO = @No AND LINKEDINVNO = 'RI1'", new { No = receiptNo }));
            Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT CPAYED FROM loadcons WHERE CINVOICENO = 'RI1'"));
            Assert.Equal(100m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITAMOUNT FROM unalltrans WHERE TRANNO = @No", new { No = receiptNo }));
        }

        using var history = JsonDocument.Parse(await client.GetStringAsync("/api/customer-receipts/history?accountCode=RC1"));
        var row = Assert.Single(history.RootElement.EnumerateArray());
        Assert.Equal(1100m, row.GetProperty("LoadsTotal").GetDecimal());
    }

    [Fact]
    public async Task A_receipt_consumes_only_its_own_accounts_unallocated_credit_up_to_what_it_allocates()
    {
        var invoice = await SeedInvoiceAsync();
        int own, other;
        await using (var db = app.Db())
        {
            own = await db.ExecuteScalarAsync<int>("INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES ('DE', 'DDR00005', 'RC1', '2026-03-01', 202603, 0, 300, 1); SELECT LAST_INSERT_ID();");
            other = await db.ExecuteScalarAsync<int>("INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES ('DE', 'DDR00006', 'RC2', '2026-03-01', 202603, 0, 300, 1); SELECT LAST_INSERT_ID();");
        }
        var client = StaffClient(app);
        object Receipt(int autoNo, decimal consumed) => new
        {
            clientCode = "RC1", receiptDate = "2026-03-15", receiptAmount = 700, loadsAmount = 1000,
            loadAllocations = new[] { new { autoNo = invoice, invoiceNo = "RI1", payAmount = 1000 } },
            consumedUnallocatedItems = new[] { new { autoNo, consumedAmount = consumed } }
        };

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/customer-receipts/update", Receipt(other, 300))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/customer-receipts/update", Receipt(own, 1300))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/customer-receipts/update", Receipt(own, 300))).StatusCode);
        await using var check = app.Db();
        Assert.Equal(new[] { other }, await check.QueryAsync<int>("SELECT AUTONO FROM unalltrans"));
    }

    [Fact]
    public async Task A_reversed_unallocated_receipt_nets_off_the_clients_unallocated_balance()
    {
        await SeedInvoiceAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE)
                VALUES ('DE', 'DDR00007', 'RC1', '2026-03-02', 202603, 0, 500, 1), ('DE', 'DDR00007', 'RC1', '2026-03-04', 202603, 150, 0, 1)");

        using var lookups = JsonDocument.Parse(await StaffClient(app).GetStringAsync("/api/customer-receipts/lookups"));
        var rc1 = lookups.RootElement.GetProperty("clients").EnumerateArray().Single(c => c.GetProperty("code").GetString() == "RC1");
        Assert.Equal(350m, rc1.GetProperty("unallocatedBalance").GetDecimal());
    }

    [Fact]
    public async Task A_saved_draft_holds_the_allocation_until_it_is_cancelled()
    {
        var invoice = await SeedInvoiceAsync();
        var client = StaffClient(app);

        await client.PostAsJsonAsync("/api/customer-receipts/save", new { clientCode = "RC1", loadAllocations = new[] { new { autoNo = invoice, invoiceNo = "RI1", payAmount = 250 } } });
        await using var db = app.Db();
        Assert.Equal(750m, await db.ExecuteScalarAsync<decimal>("SELECT TBALANCEDUE FROM audittrans WHERE AUTONO = @Id", new { Id = invoice }));

        await client.PostAsJsonAsync("/api/customer-receipts/cancel", new { clientCode = "RC1" });
        Assert.Equal(0m, await db.ExecuteScalarAsync<decimal>("SELECT TPAYAMOUNT FROM audittrans WHERE AUTONO = @Id", new { Id = invoice }));
    }

    [Fact]
    public async Task A_draft_saved_without_an_earlier_allocation_clears_its_invoice_payment()
    {
        var invoice = await SeedInvoiceAsync();
        var client = StaffClient(app);

        await client.PostAsJsonAsync("/api/customer-receipts/save", new { clientCode = "RC1", loadAllocations = new[] { new { autoNo = invoice, invoiceNo = "RI1", payAmount = 250 } } });
        (await client.PostAsJsonAsync("/api/customer-receipts/save", new { clientCode = "RC1" })).EnsureSuccessStatusCode();
        await using var db = app.Db();
        Assert.Equal(0m, await db.ExecuteScalarAsync<decimal>("SELECT CTPAYMENT FROM loadcons WHERE CINVOICENO = 'RI1'"));
    }

    [Fact]
    public async Task A_till_receipt_is_found_with_its_items_and_payments()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM customer_receipt; DELETE FROM customer_receipt_items; DELETE FROM customer_receipt_payment; DELETE FROM terminal; DELETE FROM outlet;");
            await db.ExecuteAsync("INSERT INTO outlet VALUES ('O1', 'Main Street'); INSERT INTO terminal VALUES ('T1', 'TILL-1')");
            await db.ExecuteAsync(@"INSERT INTO customer_receipt (customer_receipt_id, customer_receipt_no, outlet_id, terminal_id, receipt_date, total_amount, total_cash)
                VALUES ('R-1', 'RCPT-100', 'O1', 'T1', '2026-03-02 10:00', 45.50, 45.50), ('R-2', 'RCPT-200', 'O1', 'T1', '2026-03-05 10:00', 10, 10)");
            await db.ExecuteAsync("INSERT INTO customer_receipt_items (customer_receipt_no, terminal_no, customer_receipt_items_name, qty, sell_price, total_amount) VALUES ('RCPT-100', 'TILL-1', 'Coffee', 2, 22.75, 45.50)");
            await db.ExecuteAsync("INSERT INTO customer_receipt_payment (customer_receipt_no, terminal_no, payment_type, payment_amount) VALUES ('RCPT-100', 'TILL-1', 'CASH', 45.50)");
        }
        var client = StaffClient(app);

        using (var found = JsonDocument.Parse(await client.GetStringAsync("/api/customer-receipts/search?terminalNo=TILL-1&toDate=2026-03-02")))
        {
            Assert.Equal(1, found.RootElement.GetProperty("totalRows").GetInt32());
            Assert.Equal("Main Street", found.RootElement.GetProperty("data")[0].GetProperty("outlet_name").GetString());
        }
        using (var detail = JsonDocument.Parse(await client.GetStringAsync("/api/customer-receipts/detail/R-1")))
        {
            Assert.Equal("Coffee", detail.RootElement.GetProperty("items")[0].GetProperty("itemName").GetString());
            Assert.Equal(45.50m, detail.RootElement.GetProperty("payments")[0].GetProperty("amount").GetDecimal());
        }
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/customer-receipts/R-1/email", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/customer-receipts/R-9/whatsapp", null)).StatusCode);
    }
}
