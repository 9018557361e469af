using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.OpsReports;

[Collection("app")]
public class TransportReportsTests(TestApp app)
{
    [Fact]
    public async Task Volume_report_sums_the_tons_of_the_uncancelled_loads_per_client_and_contract()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM clients;
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('C1', 'Coal Client');
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME) VALUES (11, 'Coal Run');
                INSERT INTO loadcons (LOADCONNO, DEBCODE, CONTRACTNO, LOADEDDATE, LOADMASS, OFFMASS, CINVOICED, CANCEL) VALUES
                    (7001, 'C1', 11, '2025-03-03', 30, 29.5, 'Y', 'N'),
                    (7002, 'C1', 11, '2025-03-10', 34, 33.5, 'N', 'N'),
                    (7003, 'C1', 11, '2025-03-11', 40, 40, 'N', 'Y'),
                    (7004, 'C1', 11, '2025-04-02', 50, 50, 'N', 'N')");
        }
        var client = app.CreateClient();

        using var all = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/volume?startDate=2025-03-01&endDate=2025-03-31"));
        var totals = all.RootElement.GetProperty("totals");
        Assert.Equal(2, totals.GetProperty("loads").GetInt32());
        Assert.Equal(64m, totals.GetProperty("loadedTons").GetDecimal());
        Assert.Equal(-1m, totals.GetProperty("varianceTons").GetDecimal());
        Assert.Equal(1, totals.GetProperty("invoicedLoads").GetInt32());
        var contract = all.RootElement.GetProperty("clients")[0].GetProperty("contracts")[0];
        Assert.Equal("Coal Run", contract.GetProperty("contractName").GetString());
        Assert.Equal(32m, contract.GetProperty("avgTonsPerLoad").GetDecimal());
        var trend = all.RootElement.GetProperty("monthlyTrend").EnumerateArray().ToList();
        Assert.Equal(12, trend.Count);
        Assert.Equal(2, trend[^1].GetProperty("totalLoads").GetInt32());

        using var notInvoiced = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/volume?startDate=2025-03-31&endDate=2025-03-01&invoiceStatus=not_invoiced"));
        Assert.Equal(34m, notInvoiced.RootElement.GetProperty("totals").GetProperty("loadedTons").GetDecimal());
    }

    [Fact]
    public async Task Capture_progress_counts_loads_captured_more_than_the_threshold_after_their_load_day_as_delayed()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM workemail WHERE SLNCODE = 'U1';
                INSERT INTO workemail (SLNCODE, SLNNAME) VALUES ('U1', 'Una User');
                INSERT INTO loadcons (LOADCONNO, LOADEDDATE, LOADCREATE, USERCODE, CONTROLLER, SUBCODE, CANCEL) VALUES
                    (7101, '2025-03-01 08:00', '2025-03-04 18:00', 'U1', NULL, '999999', 'N'),
                    (7102, '2025-03-02 08:00', '2025-03-02 15:00', NULL, 'CTRL', 'SUB1', 'N')");
        }
        var client = app.CreateClient();

        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/capture-progress?startDate=2025-03-01&endDate=2025-03-31"));
        var summary = report.RootElement.GetProperty("summary");
        Assert.Equal(2, summary.GetProperty("totalCaptured").GetInt32());
        Assert.Equal(1, summary.GetProperty("totalDelayed").GetInt32());
        Assert.Equal(1, summary.GetProperty("ownFleetCount").GetInt32());
        var users = report.RootElement.GetProperty("users");
        Assert.Equal("Una User", users[0].GetProperty("userName").GetString());
        Assert.Equal("3d 18h", users[0].GetProperty("loads")[0].GetProperty("delayLabel").GetString());
        Assert.Equal("CTRL", users[1].GetProperty("userCode").GetString());

        using var lateOnly = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/capture-progress?startDate=2025-03-01&endDate=2025-03-31&delayedOnly=true&delayThresholdDays=4"));
        Assert.Equal(0, lateOnly.RootElement.GetProperty("summary").GetProperty("totalCaptured").GetInt32());

        using var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/capture-progress/lookups"));
        Assert.Contains(lookups.RootElement.GetProperty("users").EnumerateArray(), u => u.GetProperty("userCode").GetString() == "U1");
    }

    [Fact]
    public async Task Progress_lookups_list_clients_subcontractors_and_the_controllers_of_live_loads()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM clients; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'SUB1';
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('C1', 'Coal Client');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('SUB1', 'Sub Haulers');
                INSERT INTO loadcons (LOADCONNO, CONTROLLER, CANCEL) VALUES (7201, ' Ann ', 'N'), (7202, 'Bob', 'Y')");
        }

        using var lookups = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/transport/reports/progress/lookups"));
        Assert.Equal("Coal Client", lookups.RootElement.GetProperty("clients")[0].GetProperty("name").GetString());
        Assert.Contains(lookups.RootElement.GetProperty("subClients").EnumerateArray(), s => s.GetProperty("code").GetString() == "SUB1");
        Assert.Equal(new[] { "Ann" }, lookups.RootElement.GetProperty("controllers").EnumerateArray().Select(c => c.GetString()));
    }
}
