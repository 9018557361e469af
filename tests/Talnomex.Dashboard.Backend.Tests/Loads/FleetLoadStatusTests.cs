using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

[Collection("app")]
public class FleetLoadStatusTests(TestApp app)
{
    [Fact]
    public async Task Report_weighs_a_trucks_revenue_against_diesel_and_its_prorated_budget()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"
                DELETE FROM truckinfo WHERE REGISTRATIONO = 'FL01GP'; DELETE FROM loadcons WHERE REGNO = 'FL01GP';
                DELETE FROM dieseltrans WHERE HORSEREGNO = 'FL01GP'; DELETE FROM budgets_ownfleet; DELETE FROM vehgroups WHERE CODE = 77;
                INSERT INTO vehgroups (CODE, DESCRIPTION) VALUES (77, 'Coal Ops');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP, COSTGROUP) VALUES ('FL01GP', 'F77', '999999', 77, 5);
                INSERT INTO budgets_ownfleet (monthno, yearno, costcode, surplustotal) VALUES (3, 2026, 5, 31000);
                INSERT INTO loadcons (LOADCONNO, REGNO, LOADED, OFFLOADED, LOADEDDATE, CINVSUBT) VALUES
                    (5001, 'FL01GP', 'Y', 'Y', '2026-03-04 10:00', 10000),
                    (5002, 'FL01GP', 'Y', 'Y', '2026-04-04 10:00', 99999);
                INSERT INTO dieseltrans (HORSEREGNO, ORDERDATE, ODOREADING, ORDERLITER, ORDERAMOUNT) VALUES
                    ('FL01GP', '2026-02-27', 1000, 300, 6000),
                    ('FL01GP', '2026-03-06', 1500, 200, 4000);");
        }

        var json = await app.CreateClient().GetStringAsync("/api/fleetloadstatus/report?startDate=2026-03-01&endDate=2026-03-10&regNo=FL01GP");

        using var body = JsonDocument.Parse(json);
        var truck = body.RootElement.GetProperty("vehicles").EnumerateArray().Single();
        Assert.Equal(1, truck.GetProperty("loadsOffLoadedCount").GetInt32());
        Assert.Equal(10000m, truck.GetProperty("revenue").GetDecimal());
        Assert.Equal(4000m, truck.GetProperty("dieselCost").GetDecimal());
        Assert.Equal(6000m, truck.GetProperty("surplus").GetDecimal());
        Assert.Equal(500, truck.GetProperty("totalKilometers").GetDouble());
        Assert.Equal(2.5, truck.GetProperty("fuelConsumption").GetDouble());
        Assert.Equal(10000m, truck.GetProperty("budgetSurplusTarget").GetDecimal());
        Assert.True(truck.GetProperty("isBelowBudget").GetBoolean());
        Assert.Equal("Coal Ops", body.RootElement.GetProperty("operationsGroups")[0].GetProperty("operationsGroup").GetString());
    }
}
