using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class AccountAllocationTests(TestApp app)
{
    [Fact]
    public async Task A_receipt_is_allocated_to_an_invoice_and_unallocated_again()
    {
        int invoice, receipt;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM audittrans; DELETE FROM unalltrans; DELETE FROM clients WHERE DEB_CODE = 'AL1';");
            await db.ExecuteAsync("INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('AL1', 'Allocation Client')");
            invoice = await db.ExecuteScalarAsync<int>(@"INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE, FULLPAID)
                VALUES ('DI', 'AI1', 'AL1', '2026-02-01', 202602, 500, 0, 1, 'N'); SELECT LAST_INSERT_ID();");
            receipt = await db.ExecuteScalarAsync<int>(@"INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, SYSTEMTYPE)
                VALUES ('DE', 'AR1', 'AL1', '2026-02-20', 202602, 0, 800, 800, 1); SELECT LAST_INSERT_ID();");
        }
        var client = CustomerReceiptsTests.StaffClient(app);

        using (var accounts = JsonDocument.Parse(await client.GetStringAsync("/api/account-allocations/accounts?ledgerType=customer&search=AL1")))
        {
            var account = Assert.Single(accounts.RootElement.EnumerateArray());
            Assert.Equal(500m, account.GetProperty("outstandingAmount").GetDecimal());
            Assert.Equal(800m, account.GetProperty("unallocatedAmount").GetDecimal());
            Assert.Equal(-300m, account.GetProperty("netBalance").GetDecimal());
        }

        object Request(decimal amount) => new
        {
            ledgerType = "customer", accountCode = "AL1",
            allocations = new[] { new { sourceAutoNo = receipt, sourceTable = "unalltrans", sourceTranNo = "AR1", invoiceAutoNo = invoice, invoiceNo = "AI1", appliedAmount = amount } }
        };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/account-allocations/allocate", Request(900))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/account-allocations/allocate", Request(500))).StatusCode);

        int allocation;
        await using (var db = app.Db())
        {
            Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT FULLPAID FROM audittrans WHERE AUTONO = @Id", new { Id = invoice }));
            Assert.Equal(300m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITAMOUNT FROM unalltrans WHERE AUTONO = @Id", new { Id = receipt }));
            allocation = await db.ExecuteScalarAsync<int>("SELECT AUTONO FROM audittrans WHERE TRANTYPE = 'DE' AND LINKEDINVNO = 'AI1' AND CREDITAMOUNT = 500");
        }

        var undone = await client.PostAsJsonAsync("/api/account-allocations/unallocate", new { ledgerType = "customer", accountCode = "AL1", allocationAutoNos = new[] { allocation } });
        Assert.Equal(HttpStatusCode.OK, undone.StatusCode);
        await using (var db = app.Db())
        {
            Assert.Equal("N", await db.ExecuteScalarAsync<string>("SELECT FULLPAID FROM audittrans WHERE AUTONO = @Id", new { Id = invoice }));
            Assert.Equal(800m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITAMOUNT FROM unalltrans WHERE AUTONO = @Id", new { Id = receipt }));
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM audittrans WHERE AUTONO = @Id", new { Id = allocation }));
        }
    }

    [Fact]
    public async Task A_part_allocation_leaves_the_rest_open_on_the_receipts_screen()
    {
        int invoice, receipt;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM audittrans; DELETE FROM unalltrans; DELETE FROM clients WHERE DEB_CODE = 'AL2'; DELETE FROM clients_info WHERE DEB_CODE = 'AL2';
                INSERT INTO clients (DEB_CODE, DEB_NAME, CLIENTEMAIL) VALUES ('AL2', 'Part Client', 'Y'); INSERT INTO clients_info (DEB_CODE, DEB_NAME, DEB_INVOICE_EMAIL) VALUES ('AL2', 'Part Client', 'ar@part.example');");
            invoice = await db.ExecuteScalarAsync<int>(@"INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE, FULLPAID, BALANCEDUE)
                VALUES ('DI', 'AI2', 'AL2', '2026-02-01', 202602, 500, 0, 1, 'N', 500); SELECT LAST_INSERT_ID();");
            receipt = await db.ExecuteScalarAsync<int>(@"INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, SYSTEMTYPE)
                VALUES ('DE', 'AR2', 'AL2', '2026-02-20', 202602, 0, 200, 200, 1); SELECT LAST_INSERT_ID();");
        }
        var client = CustomerReceiptsTests.StaffClient(app);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/account-allocations/allocate", new
        {
            ledgerType = "customer", accountCode = "AL2",
            allocations = new[] { new { sourceAutoNo = receipt, sourceTable = "unalltrans", sourceTranNo = "AR2", invoiceAutoNo = invoice, invoiceNo = "AI2", appliedAmount = 200 } }
        })).StatusCode);

        using var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/customer-receipts/lookups"));
        var al2 = lookups.RootElement.GetProperty("clients").EnumerateArray().Single(c => c.GetProperty("code").GetString() == "AL2");
        Assert.Equal(300m, al2.GetProperty("openBalance").GetDecimal());
        Assert.Equal("ar@part.example", al2.GetProperty("email").GetString());
    }
}
