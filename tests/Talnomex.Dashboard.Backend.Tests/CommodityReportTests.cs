using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class CommodityReportTests(TestApp app)
{
    [Fact]
    public async Task Monthly_commodity_report_sums_own_and_sub_fleet_tons_of_the_loads()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM commodities;");
            await db.ExecuteAsync("INSERT INTO commodities (NO, NAME) VALUES (1, 'Coal'), (2, 'Maize')");
            await db.ExecuteAsync("INSERT INTO contracts (CONTRACTNO, COMMODITIESNO) VALUES (11, 1)");
            await db.ExecuteAsync(@"INSERT INTO loadcons (LOADEDDATE, CONTRACTNO, COMMODITIESNO, CINVTONS, SUBCODE, CANCEL) VALUES
                ('2026-03-05', 11, NULL, 34.5, '999999', 'N'),
                ('2026-03-20', 11, NULL, 30, 'SUB01', 'N'),
                ('2026-04-02', NULL, 2, 12.25, 'SUB01', 'N'),
                ('2026-04-03', 11, NULL, 99, '999999', 'Y')");
        }

        var json = await app.CreateClient().GetStringAsync("/api/reports/commodity-monthly?startDate=2026-03-01&endDate=2026-04-30");

        using var body = JsonDocument.Parse(json);
        var rows = body.RootElement.GetProperty("commodities").EnumerateArray().ToDictionary(r => r.GetProperty("commodityName").GetString()!);
        Assert.Equal(64.5m, rows["Coal"].GetProperty("periodTotalTons").GetDecimal());
        Assert.Equal(34.5m, rows["Coal"].GetProperty("periodOwnFleetTons").GetDecimal());
        Assert.Equal(12.25m, rows["Maize"].GetProperty("monthlyData").GetProperty("2026-04").GetProperty("subFleetTons").GetDecimal());
        Assert.Equal(76.75m, body.RootElement.GetProperty("footerTotals").GetProperty("periodGrandTotal").GetDecimal());
    }
}
