using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.OpsReports;

[Collection("app")]
public class ContractFulfillmentTests(TestApp app)
{
    [Fact]
    public async Task Fulfillment_sets_the_tons_delivered_on_each_contract_against_its_allocated_target()
    {
        int allocationId;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM contract_tonnage_allocations; DELETE FROM clients;
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('C1', 'Coal Client');
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, AVGTONS) VALUES (21, 'Coal Run', 'C1', 34), (22, 'Spot Run', 'C1', 30);
                INSERT INTO loadcons (LOADCONNO, CONTRACTNO, DEBCODE, SUBCODE, LOADEDDATE, OFFLOADEDDATE, LOADED, OFFLOADED, COMPLETED, CINVTONS, CANCEL) VALUES
                    (8001, 21, 'C1', '999999', '2025-03-02', '2025-03-03', 'Y', 'Y', 'N', 34, 'N'),
                    (8002, 21, 'C1', 'S1', '2025-03-04', '2025-03-05', 'Y', 'Y', 'N', 34, 'N'),
                    (8003, 21, 'C1', NULL, '2025-03-06', NULL, 'Y', 'N', 'N', 30, 'N'),
                    (8004, 22, 'C1', NULL, '2025-03-07', '2025-03-08', 'Y', 'N', 'Y', 30, 'N'),
                    (8005, 21, 'C1', NULL, '2025-03-07', '2025-03-08', 'Y', 'Y', 'N', 99, 'Y')");
            allocationId = await db.ExecuteScalarAsync<int>(@"INSERT INTO contract_tonnage_allocations
                (contract_no, deb_code, start_date, end_date, target_tonnage, total_planned_loads, own_fleet_tons, subs_fleet_tons, subs_target_loads, status)
                VALUES (21, 'C1', '2025-03-01', '2025-03-31', 100, 4, 60, 40, 0, 'Active'); SELECT LAST_INSERT_ID();");
        }
        var client = app.CreateClient();
        const string period = "startDate=2025-03-01&endDate=2025-03-31";

        using var contracts = JsonDocument.Parse(await client.GetStringAsync($"/api/contract-fulfillment/contracts?{period}"));
        var rows = contracts.RootElement.EnumerateArray().ToList();
        Assert.Equal(new[] { 21, 22 }, rows.Select(r => r.GetProperty("contractNo").GetInt32()));
        Assert.Equal(68m, rows[0].GetProperty("deliveredTons").GetDecimal());
        Assert.Equal(98m, rows[0].GetProperty("loadedTons").GetDecimal());
        Assert.Equal(68m, rows[0].GetProperty("strikeRate").GetDecimal());
        Assert.Equal(34m, rows[0].GetProperty("subsFleetDeliveredTons").GetDecimal());
        Assert.Equal(2, rows[0].GetProperty("ownPlannedLoads").GetInt32());
        Assert.Equal("BEHIND", rows[0].GetProperty("pacingHealth").GetString());
        Assert.Equal("NO_TARGET", rows[1].GetProperty("pacingHealth").GetString());

        using var kpi = JsonDocument.Parse(await client.GetStringAsync($"/api/contract-fulfillment/kpi-summary?{period}"));
        Assert.Equal(100m, kpi.RootElement.GetProperty("totalTargetTons").GetDecimal());
        Assert.Equal(98m, kpi.RootElement.GetProperty("totalDeliveredTons").GetDecimal());
        Assert.Equal(1, kpi.RootElement.GetProperty("totalContractsUnallocated").GetInt32());

        using var trends = JsonDocument.Parse(await client.GetStringAsync($"/api/contract-fulfillment/trends?{period}&contractNo=21"));
        var days = trends.RootElement.EnumerateArray().ToList();
        Assert.Equal(31, days.Count);
        Assert.Equal(34m, days[4].GetProperty("dailySubsTons").GetDecimal());
        Assert.Equal(68m, days[30].GetProperty("cumulativeDeliveredTons").GetDecimal());
        Assert.Equal(100m, days[30].GetProperty("plannedTrajectoryTons").GetDecimal());

        using var drill = JsonDocument.Parse(await client.GetStringAsync($"/api/contract-fulfillment/drilldown/{allocationId}"));
        Assert.Equal(new[] { 8003, 8002, 8001 }, drill.RootElement.EnumerateArray().Select(l => l.GetProperty("loadconNo").GetInt32()));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/api/contract-fulfillment/drilldown/0")).StatusCode);
    }
}
