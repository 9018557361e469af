using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.FuelDepots;

[Collection("app")]
public class FuelReportsTests(TestApp app)
{
    private async Task SeedAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE HORSEREGNO = 'FR-REG1'; DELETE FROM truckinfo WHERE REGISTRATIONO = 'FR-REG1';
            DELETE FROM drivers WHERE DRIVERNO = 'FRD1';
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER) VALUES ('FR-REG1', 'FR01', '999999');
            INSERT INTO drivers (DRIVERNO, DRIVERNAMES, DRIVERSURENAME) VALUES ('FRD1', 'Sam', 'Nkosi');
            INSERT INTO dieseltrans (ORDERDATE, ORDERTIME, HORSEREGNO, DRIVERNUMBER, ODOREADING, ORDERLITER, ORDERAMOUNT, CANCELORDER, INVOICED, SINVOICED) VALUES
              ('2031-03-02', '08:00', 'FR-REG1', 'FRD1', 1000, 200, 4000, 'N', 'N', 'N'),
              ('2031-03-10', '08:00', 'FR-REG1', 'FRD1', 1600, 300, 6000, 'N', 'Y', 'N'),
              ('2031-03-12', '08:00', 'FR-REG1', 'FRD1', 1900, 900, 9000, 'Y', 'N', 'N');");
    }

    [Fact]
    public async Task Vehicle_consumption_sums_the_uncancelled_orders_and_the_distance_between_them()
    {
        await SeedAsync();
        var json = await app.CreateClient().GetStringAsync("/api/fuel-reports/vehicle-consumption?startDate=2031-03-01&endDate=2031-03-31");

        using var body = JsonDocument.Parse(json);
        var truck = body.RootElement.GetProperty("vehicles").EnumerateArray().Single(v => v.GetProperty("registrationNo").GetString() == "FR-REG1");
        Assert.Equal(500m, truck.GetProperty("totalLiters").GetDecimal());
        Assert.Equal(10000m, truck.GetProperty("totalCost").GetDecimal());
        Assert.Equal(600, truck.GetProperty("distanceKm").GetInt32());
    }

    [Fact]
    public async Task Driver_orders_of_the_supply_data_service_leave_out_cancelled_orders()
    {
        await SeedAsync();
        var json = await app.CreateClient().GetStringAsync("/api/FuelReports/driver-consumption/FRD1/orders?startDate=2031-03-01&endDate=2031-03-31");

        using var body = JsonDocument.Parse(json);
        Assert.Equal(2, body.RootElement.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Order_edit_keeps_driver_and_date_of_an_invoiced_order_and_writes_the_odometer_of_an_open_one()
    {
        await SeedAsync();
        var client = app.CreateClient();
        await using var db = app.Db();
        var orders = (await db.QueryAsync<int>("SELECT ODERNO FROM dieseltrans WHERE HORSEREGNO = 'FR-REG1' ORDER BY ORDERDATE")).ToList();

        var refused = await client.PutAsJsonAsync($"/api/fuel-reports/orders/{orders[1]}", new { driverNumber = "OTHER" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        var saved = await client.PutAsJsonAsync($"/api/fuel-reports/orders/{orders[0]}", new { endOdo = 1100, docketNo = "DK9" });
        saved.EnsureSuccessStatusCode();
        var row = await db.QuerySingleAsync("SELECT ODOREADING, externaldocket FROM dieseltrans WHERE ODERNO = @Id", new { Id = orders[0] });
        Assert.Equal(1100, (int)row.ODOREADING);
        Assert.Equal("DK9", (string)row.externaldocket);
    }
}
