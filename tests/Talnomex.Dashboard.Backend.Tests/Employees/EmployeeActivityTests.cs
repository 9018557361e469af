using System.Net;
using System.Net.Http.Json;
using Dapper;
using static Talnomex.Dashboard.Backend.Tests.Employees.EmployeesTests;

namespace Talnomex.Dashboard.Backend.Tests.Employees;

[Collection("app")]
public class EmployeeActivityTests(TestApp app)
{
    [Fact]
    public async Task A_completed_trip_reports_kilos_and_hours_and_can_no_longer_be_edited()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM employeeactivity; DELETE FROM drivers WHERE DRIVERNO = 'EA1';
                INSERT INTO drivers (DRIVERNO, DRIVERNAMES, DRIVERSURENAME) VALUES ('EA1', 'Lerato', 'Mokoena');");
        }
        var client = app.CreateClient();
        var open = new { EmployeeNo = "EA1", RegNo = "TRK001GP", StartDate = "2026-03-01T06:00:00", StartKilos = 120500 };

        var created = await JsonAsync(await client.PostAsJsonAsync("/api/employeeactivity", open));
        int id = created.GetProperty("autoNo").GetInt32();
        Assert.Equal("Lerato Mokoena", created.GetProperty("driverName").GetString());
        Assert.Equal(1, (await JsonAsync(await client.GetAsync("/api/employeeactivity?filterType=open"))).GetProperty("openCount").GetInt32());

        var done = await JsonAsync(await client.PutAsJsonAsync($"/api/employeeactivity/{id}",
            new { open.EmployeeNo, open.RegNo, open.StartDate, open.StartKilos, Completed = "y", EndDate = "2026-03-01T16:30:00", EndKilos = 121250 }));
        Assert.Equal(750, done.GetProperty("kilosDriven").GetInt32());
        Assert.Equal(10.5, done.GetProperty("durationHours").GetDouble());

        var completed = await JsonAsync(await client.GetAsync("/api/employeeactivity?filterType=completed&driverNo=EA1"));
        Assert.Equal(id, completed.GetProperty("items")[0].GetProperty("autoNo").GetInt32());
        Assert.Equal(0, completed.GetProperty("openCount").GetInt32());
        await JsonAsync(await client.PutAsJsonAsync($"/api/employeeactivity/{id}", open), HttpStatusCode.BadRequest);
        await JsonAsync(await client.PostAsJsonAsync("/api/employeeactivity", new { EmployeeNo = "EA1" }), HttpStatusCode.BadRequest);
    }
}
