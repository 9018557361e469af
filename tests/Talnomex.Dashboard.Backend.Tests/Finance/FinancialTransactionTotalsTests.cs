using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class FinancialTransactionTotalsTests(TestApp app)
{
    [Fact]
    public async Task Totals_join_audit_and_unallocated_rows_of_the_period_by_system_and_type()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM audittrans; DELETE FROM unalltrans; DELETE FROM systemtypes;
                INSERT INTO systemtypes (SYSTEMNO, DESCRIPTION) VALUES (1, 'Loads'), (2, 'Diesel');
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES
                ('DI', 'I1', 'C1', '2026-03-10', 202603, 1000, 150, 1150, 0, 1),
                (' dc ', 'C1', 'C1', '2026-03-12', 202603, 200, 30, 0, 230, 1),
                ('CI', 'S1', 'S1', '2026-03-15', 202603, 500, 75, 0, 575, 2),
                ('DI', 'I9', 'C1', '2026-03-20', 999912, 777, 0, 777, 0, 1);
                INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES
                ('DE', 'R1', 'C1', '2026-03-20', 202603, 400, 0, 0, 400, 1);");
        }
        var client = app.CreateClient();

        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/financialtransactiontotals/report?period=202603"));
        var summary = report.RootElement.GetProperty("summary");
        Assert.Equal(800m, summary.GetProperty("customerNetSalesExcl").GetDecimal());
        Assert.Equal(400m, summary.GetProperty("customerPaymentsExcl").GetDecimal());
        Assert.Equal(500m, summary.GetProperty("supplierInvoicesExcl").GetDecimal());
        Assert.Equal((3, 1), (summary.GetProperty("auditTransCount").GetInt32(), summary.GetProperty("unallTransCount").GetInt32()));
        var loads = report.RootElement.GetProperty("systems").EnumerateArray().Single(s => s.GetProperty("systemNo").GetInt32() == 1);
        Assert.Equal("Loads", loads.GetProperty("systemName").GetString());

        using var details = JsonDocument.Parse(await client.GetStringAsync("/api/financialtransactiontotals/details?period=202603&tranType=DC"));
        var row = Assert.Single(details.RootElement.GetProperty("details").EnumerateArray());
        Assert.Equal("Customer Credit Notes", row.GetProperty("tranTypeName").GetString());
    }
}
