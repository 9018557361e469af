using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class RemittanceTests(TestApp app)
{
    private static async Task<int> RemittanceNoAsync(HttpResponseMessage response, string name)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty(name).GetInt32();
    }

    [Fact]
    public async Task A_supplier_remittance_holds_its_invoices_until_cancelled_and_locks_once_allocated_for_payment()
    {
        await SupplierReportsTests.SeedLedgerAsync(app, "MS8");
        var client = app.CreateClient();

        var allocations = JsonDocument.Parse(await client.GetStringAsync("/api/supplier-remittance/allocations?subCode=MS8&dueDate=2026-12-31")).RootElement;
        var invoice = allocations.GetProperty("invoices").EnumerateArray().Single(i => i.GetProperty("tranNo").GetString() == "MS8-I1");
        var autoNo = invoice.GetProperty("autoNo").GetInt32();
        object Save(int remittanceNo) => new
        {
            remittanceNo, subCode = "MS8", remittanceDate = "2026-12-13", invoicesTotal = 1150, payTotal = 1150,
            invoices = new[] { new { autoNo, tranNo = "MS8-I1", isAllocated = true, paymentAmount = 1150 } }
        };

        var first = await RemittanceNoAsync(await client.PostAsJsonAsync("/api/supplier-remittance/save", Save(0)), "remittanceNo");
        await using (var db = app.Db())
            Assert.Equal(first, await db.ExecuteScalarAsync<int>("SELECT REMITTANCENO FROM audittrans WHERE AUTONO = @Id", new { Id = autoNo }));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/supplier-remittance/cancel-remittance", new { remittanceNo = first })).StatusCode);
        await using (var db = app.Db())
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COALESCE(REMITTANCENO, 0) FROM audittrans WHERE AUTONO = @Id", new { Id = autoNo }));

        var second = await RemittanceNoAsync(await client.PostAsJsonAsync("/api/supplier-remittance/save", Save(0)), "remittanceNo");
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/supplier-remittance/allocate-payment", new { remittanceNo = second, paymentDate = "2026-12-15" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/supplier-remittance/cancel-remittance", new { remittanceNo = second })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/supplier-remittance/save", Save(second))).StatusCode);
        var grid = JsonDocument.Parse(await client.GetStringAsync("/api/supplier-remittance/grid?subCode=MS8")).RootElement;
        Assert.Equal("Ready for Payment", Assert.Single(grid.GetProperty("items").EnumerateArray()).GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_subcontractor_remittance_stages_its_loads_diesel_and_maintenance_invoices()
    {
        await SuppliersTests.ResetSupplierAsync(app, "SUBR1");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM loadcons WHERE SUBCODE = 'SUBR1'; DELETE FROM audittrans WHERE ACCOUNT IN ('D-SUBR1', 'M-SUBR1');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('SUBR1', 'Remit Haulage', 0);
                INSERT INTO loadcons (LOADCONNO, SUBCODE, SINVOICED, SINVOICENO, SINVTOTAL, DUEDATE, CANCEL) VALUES
                    (88001, 'SUBR1', 'Y', 'SR-1', 2000, '2026-11-30', 'N'), (88002, 'SUBR1', 'Y', 'SR-2', 1500, '2027-01-31', 'N'), (88003, 'SUBR1', 'N', NULL, 700, NULL, 'N');
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, DEBITAMOUNT, SYSTEMTYPE, BALANCEDUE, duedate) VALUES
                    ('CI', 'SRD-1', 'D-SUBR1', '2026-11-03', 300, 2, 300, '2026-11-20'), ('CI', 'SRM-1', 'M-SUBR1', '2026-11-04', 120, 4, 120, '2026-11-25');");
        var client = app.CreateClient();

        var allocations = JsonDocument.Parse(await client.GetStringAsync("/api/subcontractor-remittance/allocations?subCode=SUBR1&dueDate=2026-12-01")).RootElement;
        Assert.Equal(700m, allocations.GetProperty("loadsNotInvoiced").GetDecimal());
        Assert.Equal(88001, Assert.Single(allocations.GetProperty("loads").EnumerateArray()).GetProperty("loadConNo").GetInt32());
        var diesel = Assert.Single(allocations.GetProperty("dieselInvoices").EnumerateArray());
        var maint = Assert.Single(allocations.GetProperty("maintenanceInvoices").EnumerateArray());

        var saved = await client.PostAsJsonAsync("/api/subcontractor-remittance/save", new
        {
            subCode = "SUBR1", remittanceDate = "2026-12-13", loadsTotal = 2000, dieselTotal = 300, maintenanceTotal = 120, payTotal = 1580,
            loads = new[] { new { loadConNo = 88001, isAllocated = true, paymentAmount = 2000 } },
            dieselInvoices = new[] { new { autoNo = diesel.GetProperty("autoNo").GetInt32(), tranNo = "SRD-1", isAllocated = true, paymentAmount = 300 } },
            maintenanceInvoices = new[] { new { autoNo = maint.GetProperty("autoNo").GetInt32(), tranNo = "SRM-1", isAllocated = true, paymentAmount = 120 } }
        });
        var remitNo = await RemittanceNoAsync(saved, "remitNumber");
        await using (var db = app.Db())
        {
            Assert.Equal(2000m, await db.ExecuteScalarAsync<decimal>("SELECT STPAYMENT FROM loadcons WHERE LOADCONNO = 88001 AND REMITTANCE = @R", new { R = remitNo }));
            Assert.Equal(420m, await db.ExecuteScalarAsync<decimal>("SELECT SUM(TPAYAMOUNT) FROM audittrans WHERE REMITTANCENO = @R", new { R = remitNo }));
            Assert.Equal(3, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM subremittancedetail WHERE REMITTANCENO = @R", new { R = remitNo }));
        }

        var reopened = JsonDocument.Parse(await client.GetStringAsync($"/api/subcontractor-remittance/allocations?subCode=SUBR1&dueDate=2026-12-01&remittanceNo={remitNo}")).RootElement;
        Assert.Equal("In Progress", reopened.GetProperty("status").GetString());
        Assert.True(Assert.Single(reopened.GetProperty("loads").EnumerateArray()).GetProperty("isFullPayment").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/subcontractor-remittance/allocate-payment", new { remittanceNo = remitNo, paymentDate = "2026-12-14" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/subcontractor-remittance/save", new { remittanceNo = remitNo, subCode = "SUBR1" })).StatusCode);
        var header = JsonDocument.Parse(await client.GetStringAsync($"/api/subcontractor-remittance/{remitNo}")).RootElement;
        Assert.Equal("Y", header.GetProperty("Completed").GetString());
    }

    [Fact]
    public async Task A_subcontractor_remittance_refuses_loads_and_invoices_of_another_remittance_or_subcontractor()
    {
        await SuppliersTests.ResetSupplierAsync(app, "SUBR2");
        int lockedNo, dieselNo;
        await using (var db = app.Db())
        {
            lockedNo = await db.ExecuteScalarAsync<int>(@"DELETE FROM loadcons WHERE LOADCONNO IN (88021, 88022); DELETE FROM audittrans WHERE ACCOUNT = 'D-SUBR2';
                DELETE FROM subsremittance WHERE SUBCODE = 'SUBR2'; INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('SUBR2', 'Second Haulage', 0);
                INSERT INTO subsremittance (SUBCODE, COMPLETED, PAYTOTAL) VALUES ('SUBR2', 'Y', 2300); SELECT LAST_INSERT_ID();");
            dieselNo = await db.ExecuteScalarAsync<int>(@"INSERT INTO loadcons (LOADCONNO, SUBCODE, SINVOICED, SINVTOTAL, CANCEL, REMITTANCE, STPAYMENT) VALUES
                    (88021, 'SUBR2', 'Y', 2000, 'N', @L, 2000), (88022, 'SUBR3', 'Y', 1500, 'N', 0, 0);
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, DEBITAMOUNT, SYSTEMTYPE, BALANCEDUE, REMITTANCENO, TPAYAMOUNT) VALUES ('CI', 'SR2D-1', 'D-SUBR2', 300, 2, 300, @L, 300);
                SELECT LAST_INSERT_ID();", new { L = lockedNo });
        }
        var client = app.CreateClient();

        foreach (var payload in new object[]
        {
            new { subCode = "SUBR2", loads = new[] { new { loadConNo = 88021, isAllocated = true, paymentAmount = 2000 } } },
            new { subCode = "SUBR2", loads = new[] { new { loadConNo = 88022, isAllocated = true, paymentAmount = 1500 } } },
            new { subCode = "SUBR2", dieselInvoices = new[] { new { autoNo = dieselNo, tranNo = "SR2D-1", isAllocated = true, paymentAmount = 300 } } }
        })
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/subcontractor-remittance/save", payload)).StatusCode);

        await using var check = app.Db();
        Assert.Equal(new[] { lockedNo, 0 }, await check.QueryAsync<int>("SELECT REMITTANCE FROM loadcons WHERE LOADCONNO IN (88021, 88022) ORDER BY LOADCONNO"));
        Assert.Equal(lockedNo, await check.ExecuteScalarAsync<int>("SELECT REMITTANCENO FROM audittrans WHERE AUTONO = @dieselNo", new { dieselNo }));
        Assert.Equal(1, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM subsremittance WHERE SUBCODE = 'SUBR2'"));
    }
}
