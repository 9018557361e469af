using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.AssetsFleet;

[Collection("app")]
public class OwnFleetBudgetTests(TestApp app)
{
    private const string Api = "/api/ownfleetbudget";

    [Fact]
    public async Task A_saved_year_is_summed_per_cost_group_and_copied_to_the_next_year_with_the_increase()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM budgets_ownfleet; DELETE FROM costgroups; DELETE FROM truckinfo;
                INSERT INTO costgroups (CODE, DESCRIPTION) VALUES (5, 'Long haul');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, COSTGROUP) VALUES ('BUD1GP', 'B1', '999999', 5), ('BUD2GP', 'B2', 'SUB1', 5);");
        var client = app.CreateClient();

        var saved = await client.PostAsJsonAsync($"{Api}/save-year", new { yearNo = 2025, costCode = 5, months = new[]
        {
            new { monthNo = 1, yearNo = 2025, costCode = 5, revenueTotal = 50000m, surplusTotal = 5000m },
            new { monthNo = 2, yearNo = 2025, costCode = 5, revenueTotal = 70000m, surplusTotal = 9000m }
        } });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        var summary = await client.GetFromJsonAsync<JsonElement>($"{Api}/cost-groups-summary?year=2025");
        var group = summary.GetProperty("costGroups").EnumerateArray().Single(c => c.GetProperty("costCode").GetInt32() == 5);
        Assert.Equal(1, group.GetProperty("truckCount").GetInt32());
        Assert.Equal(120000m, group.GetProperty("totalRevenue").GetDecimal());
        Assert.Equal(2, group.GetProperty("recordedMonthsCount").GetInt32());

        await client.PostAsJsonAsync($"{Api}/copy-year", new { sourceYear = 2025, targetYear = 2026, costCode = 5, targetCostCode = 5, percentageIncrease = 10 });
        var next = await client.GetFromJsonAsync<JsonElement>($"{Api}?year=2026&costCode=5");
        var february = next.GetProperty("months")[1];
        Assert.True(february.GetProperty("isRecorded").GetBoolean());
        Assert.Equal(77000m, february.GetProperty("revenueTotal").GetDecimal());

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Api}/2026/2?costCode=5")).StatusCode);
        Assert.False((await client.GetFromJsonAsync<JsonElement>($"{Api}?year=2026&costCode=5")).GetProperty("months")[1].GetProperty("isRecorded").GetBoolean());
    }
}
