using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.AssetsFleet;

[Collection("app")]
public class OwnFleetStatsTests(TestApp app)
{
    [Fact]
    public async Task Twelve_months_of_own_fleet_revenue_by_group_diesel_and_odometer_kilometres()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM dieseltrans; DELETE FROM truckinfo; DELETE FROM vehgroups;
                INSERT INTO vehgroups (CODE, DESCRIPTION) VALUES (1, 'Tankers'), (2, 'Tippers');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER) VALUES ('OWN1GP', 'O1', '999999'), ('SUB9GP', 'S9', 'SUB1');
                INSERT INTO loadcons (REGNO, LOADEDDATE, VEHGROUP, CINVTONS, CINVSUBT, KILOREADING, KILOOFFLOAD, CANCEL) VALUES
                    ('OWN1GP', '2026-02-20', 1, 30, 10000, 1000, 1400, 'N'),
                    ('OWN1GP', '2026-03-05', 1, 32, 12000, 1500, 1900, 'N'),
                    ('OWN1GP', '2026-03-06', 2, 20, 5000, 1950, 2100, 'N'),
                    ('OWN1GP', '2026-03-07', 2, 99, 9999, 0, 0, 'Y'),
                    ('SUB9GP', '2026-03-08', 1, 50, 7000, 0, 0, 'N');
                INSERT INTO dieseltrans (HORSEREGNO, ORDERDATE, INVOICED, INVOICEAMOUNT, ORDERAMOUNT, INVOICELITERS, ORDERLITER, ODOREADING, CANCELORDER) VALUES
                    ('OWN1GP', '2026-03-10', 'Y', 4000, 3900, 200, 190, 2200, 'N'),
                    ('OWN1GP', '2026-03-11', 'N', 0, 1000, 0, 50, 0, 'N');");

        var report = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/ownfleetstats?year=2026&month=3");

        var columns = report.GetProperty("columns").EnumerateArray().ToList();
        Assert.Equal(12, columns.Count);
        Assert.Equal("Apr-25", columns[0].GetProperty("monthLabel").GetString());
        var march = columns[11];
        Assert.Equal(12000, march.GetProperty("revenuePerGroup").GetProperty("Tankers").GetDouble());
        Assert.Equal(5000, march.GetProperty("revenuePerGroup").GetProperty("Tippers").GetDouble());
        Assert.Equal(2, march.GetProperty("totalLoadsCount").GetInt32());
        Assert.Equal(5000, march.GetProperty("totalDieselCost").GetDouble());
        Assert.Equal(12000, march.GetProperty("netIncome").GetDouble());
        Assert.Equal(800, march.GetProperty("totalKilometers").GetDouble());
    }
}
