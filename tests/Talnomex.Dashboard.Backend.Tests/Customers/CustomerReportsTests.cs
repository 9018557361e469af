using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class CustomerReportsTests(TestApp app)
{
    private async Task SeedLedgerAsync(string code)
    {
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM audittrans WHERE ACCOUNT = @Code; DELETE FROM unalltrans WHERE ACCOUNT = @Code; DELETE FROM clients WHERE DEB_CODE = @Code; DELETE FROM clients_info WHERE DEB_CODE = @Code;", new { Code = code });
        await db.ExecuteAsync("INSERT INTO clients (DEB_CODE, DEB_NAME, SUSPENDED, CREDITLIMIT) VALUES (@Code, 'Ridge Farms', 'N', 5000); INSERT INTO clients_info (DEB_CODE, DEB_NAME, DEB_TYPE) VALUES (@Code, 'Ridge Farms', 0);", new { Code = code });
        await db.ExecuteAsync(@"INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, REFPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES
            ('DI', 'INV1', @Code, '2026-01-10', 202601, 0, 1000, 0, 1),
            ('DI', 'INV2', @Code, '2026-03-05', 202603, 0, 500, 0, 1),
            ('DE', 'REC1', @Code, '2026-03-07', 202603, 202601, 0, 300, 1)", new { Code = code });
        await db.ExecuteAsync("INSERT INTO unalltrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, SYSTEMTYPE) VALUES ('DE', 'REC2', @Code, '2026-03-20', 202603, 0, 50, 50, 1)", new { Code = code });
    }

    [Fact]
    public async Task Age_analysis_ages_invoices_less_receipts_by_their_reference_period()
    {
        await SeedLedgerAsync("AGE01");
        await using (var db = app.Db()) // a receipt with no reference period ages in its own period only
            await db.ExecuteAsync("INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, REFPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES ('DE', 'REC3', 'AGE01', '2026-03-09', 202603, 0, 0, 100, 1)");

        using var body = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/reports/customers/age-analysis?period=202603&customerType=0&search=AGE01"));

        var row = Assert.Single(body.RootElement.GetProperty("customers").EnumerateArray());
        Assert.Equal(350m, row.GetProperty("currentAmount").GetDecimal());
        Assert.Equal(700m, row.GetProperty("sixtyDays").GetDecimal());
        Assert.Equal(0m, row.GetProperty("oneEightyPlusDays").GetDecimal());
        Assert.Equal(-50m, row.GetProperty("unallocatedAmount").GetDecimal());
        Assert.Equal(1050m, row.GetProperty("netBalanceDue").GetDecimal());
        Assert.Equal("60_DAYS", row.GetProperty("riskStatus").GetString());
    }

    [Fact]
    public async Task Detail_ledger_runs_the_balance_on_from_the_opening_balance()
    {
        await SeedLedgerAsync("LED01");

        using var body = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/customer-reports/detail-ledger?debCode=LED01&period=202603"));

        Assert.Equal(1000m, body.RootElement.GetProperty("openingBalance").GetDecimal());
        Assert.Equal(1150m, body.RootElement.GetProperty("closingBalance").GetDecimal());
        var balances = body.RootElement.GetProperty("transactions").EnumerateArray().Select(t => t.GetProperty("runningBalance").GetDecimal()).ToList();
        Assert.Equal(new[] { 1500m, 1200m, 1150m }, balances);
    }

    [Fact]
    public async Task Complaint_sync_ranks_customers_by_claims_and_exports_the_ranking()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM customer_complaints; DELETE FROM customer_complaint_metrics; DELETE FROM audittrans; DELETE FROM clients WHERE DEB_CODE IN ('CMP1', 'CMP2');");
            await db.ExecuteAsync("INSERT INTO clients (DEB_CODE, DEB_NAME, SUSPENDED) VALUES ('CMP1', 'Delta Mills', 'N'), ('CMP2', 'Karoo Grain', 'Y')");
            await db.ExecuteAsync("INSERT INTO customer_complaints (customer_code, complaint_date) VALUES ('CMP1', '2026-03-02'), ('CMP1', '2026-03-09'), ('CMP2', '2026-03-04'), ('CMP1', '2026-05-01')");
            await db.ExecuteAsync("INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, DEBITAMOUNT, CREDITAMOUNT) VALUES ('DI', 'C1', 'CMP1', '2026-03-03', 400, 0), ('DI', 'C2', 'CMP1', '2026-03-20', 600, 0)");
        }
        var client = app.CreateClient();

        var sync = await client.PostAsJsonAsync("/api/reports/customers/sync", new { startDate = "2026-03-01", endDate = "2026-03-31" });
        Assert.Equal(HttpStatusCode.OK, sync.StatusCode);
        using (var body = JsonDocument.Parse(await sync.Content.ReadAsStringAsync()))
            Assert.Equal(2, body.RootElement.GetProperty("data").GetProperty("snapshotRows").GetInt32());

        var trend = await client.PostAsJsonAsync("/api/reports/customers/interaction-trend", new { dateFrom = "2026-03-01", dateTo = "2026-03-31" });
        using (var body = JsonDocument.Parse(await trend.Content.ReadAsStringAsync()))
        {
            Assert.Equal("SNAPSHOTS", body.RootElement.GetProperty("meta").GetProperty("sourceModeMonth").GetString());
            var first = body.RootElement.GetProperty("data")[0];
            Assert.Equal("CMP1", first.GetProperty("customerCode").GetString());
            Assert.Equal(2, first.GetProperty("totalClaims").GetInt32());
            Assert.Equal(100m, first.GetProperty("claimRatePercent").GetDecimal());
            Assert.Equal(1000m, first.GetProperty("totalCa").GetDecimal());
        }

        var suspended = await client.PostAsJsonAsync("/api/reports/customers/interaction-trend", new { dateFrom = "2026-03-01", statuses = new[] { "suspended" } });
        using (var body = JsonDocument.Parse(await suspended.Content.ReadAsStringAsync()))
            Assert.Equal("CMP2", Assert.Single(body.RootElement.GetProperty("data").EnumerateArray()).GetProperty("customerCode").GetString());

        var export = await client.PostAsJsonAsync("/api/reports/customers/export", new { title = "Complaints March", dateFrom = "2026-03-01" });
        var text = PdfText.Extract(await export.Content.ReadAsByteArrayAsync());
        Assert.Contains("Complaints March", text);
        Assert.Contains("Delta Mills", text);
    }

    [Fact]
    public async Task Complaint_endpoints_refuse_unknown_statuses_and_incomplete_ranges()
    {
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/reports/customers/interaction-trend", new { statuses = new[] { "CLOSED" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/reports/customers/compare", new { customerCode = "CMP1" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/reports/customers/sync", new { startDate = "2026-04-01", endDate = "2026-03-01" })).StatusCode);
    }
}
