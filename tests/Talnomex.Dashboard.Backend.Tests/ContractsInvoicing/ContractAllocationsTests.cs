using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ContractsInvoicing;

[Collection("app")]
public class ContractAllocationsTests(TestApp app)
{
    private async Task SeedAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"
            DELETE FROM contract_tonnage_allocations; DELETE FROM loadcons WHERE CONTRACTNO = '701';
            DELETE FROM contracts WHERE CONTRACTNO = '701'; DELETE FROM clients WHERE DEB_CODE = 'ALC01';
            DELETE FROM truckinfo WHERE REGISTRATIONO = 'SUB1GP';
            INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('ALC01', 'Allocated Mining');
            INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE) VALUES ('701', 'Chrome Run', 'ALC01');
            INSERT INTO truckinfo (REGISTRATIONO, CRNUMBER) VALUES ('SUB1GP', 'SUB77');
            INSERT INTO loadcons (CONTRACTNO, CANCEL, LOADED, OFFLOADED, LOADEDDATE, OFFLOADEDDATE, CINVTONS, SUBCODE) VALUES
                ('701', 'N', 'Y', 'Y', '2026-06-03 10:00', '2026-06-04 15:00', 34, ''),
                ('701', 'N', 'Y', 'N', '2026-06-30 18:00', NULL, 33, 'SUB77'),
                ('701', 'Y', 'Y', 'Y', '2026-06-10', '2026-06-11', 40, ''),
                ('701', 'N', 'Y', 'Y', '2026-07-02', '2026-07-03', 30, '');");
    }

    private static object Allocation(decimal target, bool allowOverlap = false) => new
    {
        debCode = "ALC01", contractNo = 701, startDate = "2026-06-01", endDate = "2026-06-30",
        targetTonnage = target, ownFleetTons = 0, subsFleetTons = 34, avgTonsPerLoad = 34, allowOverlap
    };

    [Fact]
    public async Task An_allocation_reports_the_loads_of_its_contract_and_period()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/contract-allocations", Allocation(100));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        int id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("allocationId").GetInt32();

        var list = await client.GetFromJsonAsync<JsonElement>("/api/contract-allocations?search=Chrome");
        var alloc = Assert.Single(list.EnumerateArray());
        Assert.Equal("Allocated Mining", alloc.GetProperty("debName").GetString());
        Assert.Equal(2, alloc.GetProperty("loadedLoads").GetInt32());
        Assert.Equal(34m, alloc.GetProperty("offloadedTons").GetDecimal());
        Assert.Equal(1, alloc.GetProperty("subsLoadedLoads").GetInt32());
        Assert.Equal(66m, alloc.GetProperty("remainingTons").GetDecimal());
        Assert.Equal(34m, alloc.GetProperty("strikeRate").GetDecimal());

        // A second active allocation over the same days needs confirmation.
        var overlap = await client.PostAsJsonAsync("/api/contract-allocations", Allocation(50));
        Assert.Equal(HttpStatusCode.Conflict, overlap.StatusCode);

        // Deleting cancels the allocation, which no longer limits planning.
        Assert.True((await client.DeleteAsync($"/api/contract-allocations/{id}")).IsSuccessStatusCode);
        var cancelled = await client.GetFromJsonAsync<JsonElement>($"/api/contract-allocations/{id}");
        Assert.Equal("Cancelled", cancelled.GetProperty("status").GetString());
        var free = await client.GetFromJsonAsync<JsonElement>("/api/contract-allocations/check-availability?contractNo=701&date=2026-06-15");
        Assert.False(free.GetProperty("hasAllocation").GetBoolean());
    }

    [Fact]
    public async Task Planning_is_blocked_once_the_target_or_the_fleet_share_is_used_up()
    {
        await SeedAsync();
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync("/api/contract-allocations", Allocation(100))).StatusCode);

        var own = await client.GetFromJsonAsync<JsonElement>("/api/contract-allocations/check-availability?contractNo=701&date=2026-06-15&tons=30");
        Assert.True(own.GetProperty("allowed").GetBoolean());
        Assert.Equal(33m, own.GetProperty("remainingTons").GetDecimal());

        var tooMuch = await client.GetFromJsonAsync<JsonElement>("/api/contract-allocations/check-availability?contractNo=701&date=2026-06-15&tons=34");
        Assert.False(tooMuch.GetProperty("allowed").GetBoolean());

        // The subcontractor share (34t, one load) is already planned.
        var sub = await client.GetFromJsonAsync<JsonElement>("/api/contract-allocations/check-availability?contractNo=701&date=2026-06-15&regNo=SUB1GP&tons=1");
        Assert.True(sub.GetProperty("isSubcontractor").GetBoolean());
        Assert.False(sub.GetProperty("allowed").GetBoolean());
        Assert.Contains("Subcontractor load allocation reached", sub.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task An_own_fleet_load_captured_with_subcode_999999_counts_toward_the_own_fleet_share()
    {
        await SeedAsync();
        await using (var db = app.Db()) await db.ExecuteAsync("UPDATE loadcons SET SUBCODE = '999999' WHERE CONTRACTNO = '701' AND SUBCODE = ''");
        var client = app.CreateClient();
        var created = await client.PostAsJsonAsync("/api/contract-allocations", Allocation(100));
        int id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("allocationId").GetInt32();

        var listed = Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/contract-allocations?search=Chrome")).EnumerateArray());
        var detail = await client.GetFromJsonAsync<JsonElement>($"/api/contract-allocations/{id}");
        foreach (var alloc in new[] { listed, detail })
        {
            Assert.Equal((1, 1), (alloc.GetProperty("ownLoadedLoads").GetInt32(), alloc.GetProperty("subsLoadedLoads").GetInt32()));
            Assert.Equal(34m, alloc.GetProperty("ownOffloadedTons").GetDecimal());
        }
    }
}
