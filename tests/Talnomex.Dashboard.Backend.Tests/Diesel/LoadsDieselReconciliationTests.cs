using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Diesel;

[Collection("app")]
public class LoadsDieselReconciliationTests(TestApp app)
{
    private const string Report = "/api/management-reports/loads-diesel-reconciliation/report?startDate=2019-06-01&endDate=2019-06-30";

    private async Task SeedAsync()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE DEPOTCODE = 61; DELETE FROM loadcons WHERE DEBCODE = 'RK1'; DELETE FROM audittrans WHERE TRANNO IN ('PAY-61', 'RC-61') OR (TRANTYPE = 'DC' AND (LINKEDINVNO = '71001' OR LOADDIESELORDER = 61001));
                INSERT INTO dieseltrans (ODERNO, ORDERDATE, DEPOTCODE, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, CRE_INVNO) VALUES (61001, '2019-06-07', 61, 400, 21.5, 8600, 'SI-61'), (61002, '2019-06-08', 61, 100, 20, 2000, NULL);
                INSERT INTO loadcons (LOADCONNO, DEBCODE, LOADEDDATE, CINVTONS, CINVSUBT, CINVVAT, CINVTOTAL, CINVOICENO) VALUES (61003, 'RK1', '2019-06-03', 34, 1000, 150, 1150, '71001');
                INSERT INTO audittrans (TRANTYPE, TRANNO, TRANDATE, CREDITAMOUNT, LOADDIESELORDER, LINKEDINVNO, SYSTEMTYPE) VALUES ('CP', 'PAY-61', '2019-06-20', 8000, 61001, NULL, 2), ('DR', 'RC-61', '2019-06-21', 1000, NULL, '71001', 1);");
        }
    }

    [Fact]
    public async Task Diesel_orders_and_loads_are_reconciled_against_their_linked_payments()
    {
        await SeedAsync();
        var client = app.CreateClient();

        using var diesel = JsonDocument.Parse(await client.GetStringAsync(Report + "&section=DIESEL&entityCode=61"));
        var orders = diesel.RootElement.GetProperty("dieselOrders").EnumerateArray().ToDictionary(o => o.GetProperty("orderNo").GetInt32());
        Assert.Equal((600m, "PARTIALLY_PAID"), (orders[61001].GetProperty("remainingBalance").GetDecimal(), orders[61001].GetProperty("status").GetString()));
        Assert.Equal("UNINVOICED", orders[61002].GetProperty("status").GetString());
        Assert.Equal(2600m, diesel.RootElement.GetProperty("summary").GetProperty("netOutstandingBalance").GetDecimal());

        using var loads = JsonDocument.Parse(await client.GetStringAsync(Report + "&section=LOADS&entityCode=RK1"));
        Assert.Equal(150m, loads.RootElement.GetProperty("loads").EnumerateArray().Single().GetProperty("remainingBalance").GetDecimal());
    }

    [Fact]
    public async Task A_credit_note_on_a_load_invoice_or_a_diesel_order_lowers_the_balance_left()
    {
        await SeedAsync();
        var client = app.CreateClient();
        (await client.PostAsJsonAsync("/api/transportinvoicing/credit-note", new { invoiceNo = "71001", creditType = "PARTIAL", creditAmountExcl = 100, creditVat = 15, creditTotal = 115, creditDate = "2019-06-15" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/invoices/credit-debit-notes", new { noteType = "DC", accountCode = "SB61", noteDate = "2019-06-15", refOrderNo = "61001", subTotal = 200, totalAmount = 200 })).EnsureSuccessStatusCode();

        using var loads = JsonDocument.Parse(await client.GetStringAsync(Report + "&section=LOADS&entityCode=RK1"));
        Assert.Equal(35m, loads.RootElement.GetProperty("loads")[0].GetProperty("remainingBalance").GetDecimal()); // 1150 - 115 credit - 1000 paid
        using var diesel = JsonDocument.Parse(await client.GetStringAsync(Report + "&section=DIESEL&entityCode=61"));
        var order = diesel.RootElement.GetProperty("dieselOrders").EnumerateArray().Single(o => o.GetProperty("orderNo").GetInt32() == 61001);
        Assert.Equal(400m, order.GetProperty("remainingBalance").GetDecimal()); // 8600 - 200 credit - 8000 paid
    }

    [Fact]
    public async Task A_receipt_on_an_invoice_of_two_loads_is_shared_between_them()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons WHERE DEBCODE = 'RK2'; DELETE FROM audittrans WHERE TRANNO = 'RC-62';
                INSERT INTO loadcons (LOADCONNO, DEBCODE, LOADEDDATE, CINVTONS, CINVSUBT, CINVVAT, CINVTOTAL, CINVOICENO) VALUES
                    (62001, 'RK2', '2019-06-04', 30, 1000, 150, 1150, '72001'), (62002, 'RK2', '2019-06-05', 30, 1000, 150, 1150, '72001');
                INSERT INTO audittrans (TRANTYPE, TRANNO, TRANDATE, CREDITAMOUNT, LINKEDINVNO, SYSTEMTYPE) VALUES ('DR', 'RC-62', '2019-06-21', 1150, '72001', 1);");
        }

        using var loads = JsonDocument.Parse(await app.CreateClient().GetStringAsync(Report + "&section=LOADS&entityCode=RK2"));
        var rows = loads.RootElement.GetProperty("loads").EnumerateArray().ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, load => Assert.Equal((575m, "PARTIALLY_PAID"), (load.GetProperty("remainingBalance").GetDecimal(), load.GetProperty("status").GetString())));
        Assert.Equal(1150m, loads.RootElement.GetProperty("summary").GetProperty("netOutstandingBalance").GetDecimal()); // 2300 less the one 1150 receipt
    }
}
