using System.Net;
using System.Net.Http.Json;
using Dapper;
using static Talnomex.Dashboard.Backend.Tests.Employees.EmployeesTests;

namespace Talnomex.Dashboard.Backend.Tests.Employees;

[Collection("app")]
public class EmployeeTypesAndExpiryTests(TestApp app)
{
    [Fact]
    public async Task Employee_types_are_stored_upper_case_once_and_kept_while_assigned()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM empaddtypes; DELETE FROM employeetypes WHERE DESCRIPTION IN ('MECHANIC', 'WELDER');");
        }
        var client = app.CreateClient();

        int mechanic = (await JsonAsync(await client.PostAsJsonAsync("/api/employeetypes", new { description = " mechanic " }))).GetProperty("code").GetInt32();
        await JsonAsync(await client.PostAsJsonAsync("/api/employeetypes", new { description = "Mechanic" }), HttpStatusCode.BadRequest);
        Assert.Contains((await JsonAsync(await client.GetAsync("/api/employeetypes"))).EnumerateArray(), t => t.GetProperty("Description").GetString() == "MECHANIC");

        await JsonAsync(await client.PostAsJsonAsync("/api/employees/ET1/types", new { EmpType = mechanic }));
        await JsonAsync(await client.DeleteAsync($"/api/employeetypes/{mechanic}"), HttpStatusCode.BadRequest);
        await JsonAsync(await client.PutAsJsonAsync($"/api/employeetypes/{mechanic}", new { description = "welder" }));
        await JsonAsync(await client.DeleteAsync("/api/employees/ET1/types/" + mechanic));
        await JsonAsync(await client.DeleteAsync($"/api/employeetypes/{mechanic}"));
    }

    [Fact]
    public async Task The_expiry_report_bands_each_document_by_days_left_and_leaves_out_suspended_staff()
    {
        var today = DateTime.Today;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM drivers WHERE CRNUMBER = 'EXPCO'; DELETE FROM drivermedicals WHERE DRIVERNO IN ('EX1', 'EX2');
                INSERT INTO drivers (DRIVERNO, DRIVERNAMES, DRIVERSURENAME, CRNUMBER, DRIVERSUSPENDED, DRIVERLICENSEEXPDATE, DRIVERPDPEXPDATE)
                    VALUES ('EX1', 'Ruth', 'Khumalo', 'EXPCO', 'N', @In10, @Ago1), ('EX2', 'Gone', 'Away', 'EXPCO', 'Y', @In10, NULL);
                INSERT INTO drivermedicals (DRIVERNO, MEDICALCODE, MEDICALEXPDATE) VALUES ('EX1', 1, @In90);",
                new { In10 = today.AddDays(10), Ago1 = today.AddDays(-1), In90 = today.AddDays(90) });
        }
        var client = app.CreateClient();

        var report = await JsonAsync(await client.GetAsync("/api/reports/employee-expiry/report?reportType=LICENSE&window=14_DAYS&companyCode=EXPCO"));
        var licence = Assert.Single(report.GetProperty("items").EnumerateArray());
        Assert.Equal("EX1", licence.GetProperty("employeeNo").GetString());
        Assert.Equal(10, licence.GetProperty("daysRemaining").GetInt32());
        Assert.Equal("EXPIRING_14", licence.GetProperty("status").GetString());
        Assert.Empty((await JsonAsync(await client.GetAsync("/api/reports/employee-expiry/report?reportType=LICENSE&window=7_DAYS&companyCode=EXPCO"))).GetProperty("items").EnumerateArray());
        Assert.Equal(2, (await JsonAsync(await client.GetAsync("/api/reports/employee-expiry/report?reportType=LICENSE&companyCode=EXPCO&suspended=ALL"))).GetProperty("totalRecords").GetInt32());

        var stats = await JsonAsync(await client.GetAsync("/api/reports/employee-expiry/stats?companyCode=EXPCO"));
        Assert.Equal(1, stats.GetProperty("pdp").GetProperty("expired").GetInt32());
        Assert.Equal(1, stats.GetProperty("medical").GetProperty("valid").GetInt32());
        Assert.Equal(3, stats.GetProperty("overall").GetProperty("total").GetInt32());
    }
}
