using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class BankManagerTests(TestApp app)
{
    private const string Api = "/api/financial/bank-manager";

    private async Task ResetAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM evo_cashbook; DELETE FROM unalltrans; DELETE FROM subsremittance; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'BM1';
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('BM1', 'Bank Sub', 0);
            INSERT INTO subsremittance (AUTONO, SUBCODE, CREATEDATE, PAYTOTAL, PAYMENT) VALUES (501, 'BM1', '2026-03-01', 1200, 'N');");
    }

    [Fact]
    public async Task An_imported_payment_posts_once_to_unalltrans_and_marks_its_remittance_paid()
    {
        await ResetAsync();
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Code", "FIN1");

        var import = await client.PostAsJsonAsync($"{Api}/import-payments", new
        {
            items = new object[]
            {
                new { txDate = "2026-03-05", accountCode = "BM1", amount = 1200, remittanceNo = 501 },
                new { txDate = "2026-03-05", accountCode = "BM1", amount = 0 },
                new { txDate = "2026-03-06", accountCode = "BM1", amount = 50, remittanceNo = 999 }
            }
        });
        using (var result = JsonDocument.Parse(await import.Content.ReadAsStringAsync()))
        {
            Assert.Equal(2, result.RootElement.GetProperty("importedCount").GetInt32());
            Assert.Equal(1, result.RootElement.GetProperty("linkedRemittancesCount").GetInt32());
        }

        using var list = JsonDocument.Parse(await client.GetStringAsync($"{Api}/transactions?search=REMIT"));
        var item = Assert.Single(list.RootElement.GetProperty("items").EnumerateArray());
        Assert.Equal("Bank Sub", item.GetProperty("accountName").GetString());
        Assert.Equal("CREDITOR", item.GetProperty("accountType").GetString());
        var id = item.GetProperty("id").GetInt64();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Api}/transactions/{id}/post-unallocated", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Api}/transactions/{id}/post-unallocated", null)).StatusCode);

        await using (var db = app.Db())
        {
            var posted = await db.QuerySingleAsync("SELECT TRANTYPE, ACCOUNT, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE, TRANUSER FROM unalltrans");
            Assert.Equal(("CE", "BM1", 1200m, 0m, 2, "FIN1"), ((string)posted.TRANTYPE, (string)posted.ACCOUNT, (decimal)posted.DEBITAMOUNT, (decimal)posted.CREDITAMOUNT, (int)posted.SYSTEMTYPE, (string)posted.TRANUSER));
            var remittance = await db.QuerySingleAsync("SELECT PAYMENT, PAYMENTDATE FROM subsremittance WHERE AUTONO = 501");
            Assert.Equal("Y", (string)remittance.PAYMENT);
            Assert.Equal(new DateTime(2026, 3, 5), (DateTime)remittance.PAYMENTDATE);
        }

        using var summary = JsonDocument.Parse(await client.GetStringAsync($"{Api}/summary"));
        Assert.Equal(1200m, summary.RootElement.GetProperty("postedAmount").GetDecimal());
        Assert.Equal(50m, summary.RootElement.GetProperty("pendingAmount").GetDecimal());
    }

    [Fact]
    public async Task Markers_reconcile_or_reset_rows_but_never_unpost_them_and_receipts_post_as_credits()
    {
        await ResetAsync();
        long open, posted;
        await using (var db = app.Db())
        {
            open = await db.ExecuteScalarAsync<long>(@"INSERT INTO evo_cashbook (evo_audit_no, entry_type, tx_date, account_code, reference, amount)
                VALUES (10, 'RECEIPT', '2026-03-02', 'CL9', 'RCPT-1', 300); SELECT LAST_INSERT_ID();");
            posted = await db.ExecuteScalarAsync<long>(@"INSERT INTO evo_cashbook (evo_audit_no, entry_type, tx_date, account_code, amount, status, unalltrans_autono)
                VALUES (11, 'PAYMENT', '2026-03-02', 'BM1', 80, 'POSTED', 7); SELECT LAST_INSERT_ID();");
        }
        var client = app.CreateClient();

        await client.PostAsJsonAsync($"{Api}/transactions/batch-marker", new { ids = new[] { open, posted }, marker = "R" });
        await using (var db = app.Db())
        {
            Assert.Equal(new[] { "Y RECONCILED", "Y POSTED" }, await db.QueryAsync<string>("SELECT CONCAT(marker, ' ', status) FROM evo_cashbook ORDER BY id"));
        }
        await client.PutAsJsonAsync($"{Api}/transactions/{open}/marker", new { marker = "X" });
        await using (var db = app.Db())
        {
            Assert.Equal("N PENDING", await db.ExecuteScalarAsync<string>("SELECT CONCAT(marker, ' ', status) FROM evo_cashbook WHERE id = @Id", new { Id = open }));
        }

        var batch = JsonDocument.Parse(await (await client.PostAsJsonAsync($"{Api}/transactions/batch-post-unallocated", new { ids = new[] { open, posted } })).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(1, batch.GetProperty("postedCount").GetInt32());
        Assert.Equal(1, batch.GetProperty("failedCount").GetInt32());

        await using (var db = app.Db())
        {
            var receipt = await db.QuerySingleAsync("SELECT TRANTYPE, TRANNO, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE FROM unalltrans");
            Assert.Equal(("DE", "RCPT-1", 0m, 300m, 1), ((string)receipt.TRANTYPE, (string)receipt.TRANNO, (decimal)receipt.DEBITAMOUNT, (decimal)receipt.CREDITAMOUNT, (int)receipt.SYSTEMTYPE));
        }
    }

    [Fact]
    public async Task A_posted_bank_receipt_shows_as_unallocated_on_the_customer_age_analysis()
    {
        await ResetAsync();
        long id;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM clients WHERE DEB_CODE = 'BMC1'; DELETE FROM clients_info WHERE DEB_CODE = 'BMC1';
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('BMC1', 'Bank Client'); INSERT INTO clients_info (DEB_CODE, DEB_NAME, DEB_TYPE) VALUES ('BMC1', 'Bank Client', 0);");
            id = await db.ExecuteScalarAsync<long>(@"INSERT INTO evo_cashbook (evo_audit_no, entry_type, tx_date, account_code, reference, amount)
                VALUES (12, 'RECEIPT', '2026-03-09', 'BMC1', 'RCPT-2', 300); SELECT LAST_INSERT_ID();");
        }
        var client = CustomerReceiptsTests.StaffClient(app);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Api}/transactions/{id}/post-unallocated", null)).StatusCode);

        using var aging = JsonDocument.Parse(await client.GetStringAsync("/api/reports/customers/age-analysis?period=202603&search=BMC1"));
        var row = Assert.Single(aging.RootElement.GetProperty("customers").EnumerateArray());
        Assert.Equal((-300m, -300m), (row.GetProperty("unallocatedAmount").GetDecimal(), row.GetProperty("currentAmount").GetDecimal()));
    }
}
