using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class SupplierReportsTests(TestApp app)
{
    // MS9: invoices of 1150 (period 202610) and 230 (202611), a credit note of 115 (202611) and
    // an unallocated payment of 100 (202611).
    internal static async Task SeedLedgerAsync(TestApp app, string code)
    {
        await SuppliersTests.ResetSupplierAsync(app, code);
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM audittrans WHERE ACCOUNT = @Code; DELETE FROM unalltrans WHERE ACCOUNT = @Code;
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES, SUPTERMS) VALUES (@Code, 'Ledger Supplier', 2, 30);
            INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, CREDITAMOUNT, DEBITAMOUNT, SYSTEMTYPE, BALANCEDUE, duedate) VALUES
                ('CI', CONCAT(@Code, '-I1'), @Code, '2026-10-05', 202610, 1000, 150, 1150, 0, 4, 1150, '2026-11-04'),
                ('CI', CONCAT(@Code, '-I2'), @Code, '2026-11-10', 202611, 200, 30, 230, 0, 4, 230, '2026-12-10'),
                ('CC', CONCAT(@Code, '-C1'), @Code, '2026-11-12', 202611, 100, 15, 0, 115, 4, 0, NULL);
            INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES ('CE', CONCAT(@Code, '-P1'), @Code, '2026-11-20', 202611, 100, 0, 4);", new { Code = code });
    }

    [Fact]
    public async Task The_age_analysis_nets_unallocated_payments_off_the_audited_balance()
    {
        await SeedLedgerAsync(app, "MS9");
        var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/reports/suppliers/age-analysis?period=202612")).RootElement;
        var row = report.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("crNumber").GetString() == "MS9");
        Assert.Equal(1265m, row.GetProperty("totalAuditedBalance").GetDecimal());
        Assert.Equal(100m, row.GetProperty("unallocatedAmount").GetDecimal());
        Assert.Equal(1165m, row.GetProperty("netBalanceDue").GetDecimal());
    }

    [Fact]
    public async Task The_detail_ledger_and_its_history_export_carry_the_same_opening_and_running_balance()
    {
        await SeedLedgerAsync(app, "MS9");
        var client = app.CreateClient();

        var ledger = JsonDocument.Parse(await client.GetStringAsync("/api/reports/suppliers/detail-ledger?crNumber=MS9&period=202611")).RootElement;
        Assert.Equal(1150m, ledger.GetProperty("openingBalance").GetDecimal());
        Assert.Equal(1165m, ledger.GetProperty("closingBalance").GetDecimal());

        var history = JsonDocument.Parse(await client.GetStringAsync("/api/reports/suppliers/detail/export?crNumber=MS9&mode=history&startDate=2026-11-01&endDate=2026-11-30")).RootElement.EnumerateArray().ToList();
        var opening = history.Single(r => r.GetProperty("AutoNo").GetString() == "OPENING");
        Assert.Equal(1150m, opening.GetProperty("RunningBalance").GetDecimal());
        Assert.Equal(1165m, history[0].GetProperty("RunningBalance").GetDecimal());
        Assert.Equal("Unallocated Payment", history[0].GetProperty("DocTypeName").GetString());

        var activity = JsonDocument.Parse(await client.GetStringAsync("/api/reports/suppliers/detail/export?crNumber=MS9&period=202611")).RootElement;
        Assert.Equal(new[] { -100m, -115m, 230m }, activity.EnumerateArray().Select(r => r.GetProperty("NetAmount").GetDecimal()));
    }

    [Fact]
    public async Task The_history_export_runs_the_balance_row_by_row_through_movements_of_one_date()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM audittrans WHERE ACCOUNT = 'MS8'; DELETE FROM unalltrans WHERE ACCOUNT = 'MS8';
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, CREDITAMOUNT, DEBITAMOUNT, SYSTEMTYPE) VALUES
                    ('CI', 'MS8-I1', 'MS8', '2026-11-10', 202611, 100, 0, 100, 0, 4), ('CI', 'MS8-I2', 'MS8', '2026-11-10', 202611, 200, 0, 200, 0, 4);");

        var history = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/reports/suppliers/detail/export?crNumber=MS8&mode=history&startDate=2026-11-01&endDate=2026-11-30")).RootElement;
        Assert.Equal(new[] { ("MS8-I2", 300m), ("MS8-I1", 100m), ("", 0m) }, history.EnumerateArray().Select(r => (r.GetProperty("TranNo").GetString(), r.GetProperty("RunningBalance").GetDecimal())));
    }
}
