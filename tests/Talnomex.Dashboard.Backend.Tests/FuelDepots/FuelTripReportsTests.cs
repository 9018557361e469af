using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.FuelDepots;

/// <summary>The reports that set fuel orders against depots, routes and revenue.</summary>
[Collection("app")]
public class FuelTripReportsTests(TestApp app)
{
    private async Task SeedAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE HORSEREGNO = 'TR-REG1'; DELETE FROM loadcons WHERE REGNO = 'TR-REG1';
            DELETE FROM truckinfo WHERE REGISTRATIONO = 'TR-REG1'; DELETE FROM contracts WHERE CONTRACTNO = 9301; DELETE FROM diesel_depots WHERE DEPOTCODE = 9301;
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER) VALUES ('TR-REG1', 'TR01', '999999');
            INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (9301, 'Trip depot');
            INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DISTANCE) VALUES (9301, 'Coal run', 300);
            INSERT INTO loadcons (REGNO, FLEETNO, CONTRACTNO, LOADEDDATE, OFFLOADEDDATE, TOTALKILO, CINVTONS, CINVSUBT, SUBCODE, CANCEL) VALUES
              ('TR-REG1', 'TR01', 9301, '2032-05-05', '2032-05-06', 300, 34, 30000, '999999', 'N');
            INSERT INTO dieseltrans (ORDERDATE, ORDERTIME, HORSEREGNO, DEPOTCODE, ORDERLITER, ORDERAMOUNT, ORDERCOSTPRICE, CANCELORDER, INVOICED, SUBCODE) VALUES
              ('2032-05-05', '08:00', 'TR-REG1', 9301, 150, 3000, 18, 'N', 'N', '999999'),
              ('2032-05-20', '08:00', 'TR-REG1', 9301, 50, 1000, 0, 'Y', 'N', '999999');");
    }

    [Fact]
    public async Task Fuel_orders_report_totals_open_and_cancelled_orders_of_a_depot_apart()
    {
        await SeedAsync();
        var client = app.CreateClient();

        using var open = JsonDocument.Parse(await client.GetStringAsync("/api/reports/fuel-orders/depots?startDate=2032-05-01&endDate=2032-05-31&depotCode=9301"));
        var depot = open.RootElement.GetProperty("depots")[0];
        Assert.Equal(150m, depot.GetProperty("totalLiters").GetDecimal());
        Assert.Equal(2700m, depot.GetProperty("totalCost").GetDecimal());
        Assert.Equal(300m, depot.GetProperty("grossProfit").GetDecimal());

        using var cancelled = JsonDocument.Parse(await client.GetStringAsync("/api/fuel-orders-report/orders?startDate=2032-05-01&endDate=2032-05-31&depotCode=9301&status=CANCELED"));
        Assert.Equal(1, cancelled.RootElement.GetProperty("count").GetInt32());
        Assert.Equal(50m, cancelled.RootElement.GetProperty("totalLiters").GetDecimal());
    }

    [Fact]
    public async Task Route_benchmark_matches_the_fuel_slips_around_a_trip_to_its_distance()
    {
        await SeedAsync();
        using var body = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/fuel-route-benchmarking/report?startDate=2032-05-01&endDate=2032-05-31&contractNo=9301"));

        var route = body.RootElement.GetProperty("routes")[0];
        Assert.Equal(1, route.GetProperty("matchedTrips").GetInt32());
        Assert.Equal(150m, route.GetProperty("totalLiters").GetDecimal());
        Assert.Equal(2m, route.GetProperty("benchmarkKmL").GetDecimal());
    }

    [Fact]
    public async Task Fuel_cost_vs_revenue_sets_a_trucks_diesel_cost_against_its_turnover()
    {
        await SeedAsync();
        using var body = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/fuelcostvsrevenue/month-breakdown?year=2032&month=5&fleetScope=own"));

        var truck = body.RootElement.GetProperty("vehicles").EnumerateArray().Single(v => v.GetProperty("regNo").GetString() == "TR-REG1");
        Assert.Equal(30000m, truck.GetProperty("grossRevenue").GetDecimal());
        Assert.Equal(3000m, truck.GetProperty("dieselCost").GetDecimal());
        Assert.Equal(10m, truck.GetProperty("fuelRatio").GetDecimal());
    }

    [Fact]
    public async Task Fuel_cost_vs_revenue_adds_up_a_trucks_loads_under_each_of_its_fleet_numbers()
    {
        await SeedAsync();
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"INSERT INTO loadcons (REGNO, FLEETNO, CONTRACTNO, LOADEDDATE, OFFLOADEDDATE, TOTALKILO, CINVTONS, CINVSUBT, SUBCODE, CANCEL) VALUES
                ('TR-REG1', 'TR01-OLD', 9301, '2032-05-12', '2032-05-13', 300, 30, 20000, '999999', 'N');");
        }
        using var body = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/fuelcostvsrevenue/month-breakdown?year=2032&month=5&fleetScope=own"));

        var truck = body.RootElement.GetProperty("vehicles").EnumerateArray().Single(v => v.GetProperty("regNo").GetString() == "TR-REG1");
        Assert.Equal(2, truck.GetProperty("loadCount").GetInt32());
        Assert.Equal(50000m, truck.GetProperty("grossRevenue").GetDecimal());
        Assert.Equal(6m, truck.GetProperty("fuelRatio").GetDecimal());
    }
}
