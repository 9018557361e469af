using System.Net;
using System.Net.Http.Json;
using Dapper;
using static Talnomex.Dashboard.Backend.Tests.Employees.EmployeesTests;

namespace Talnomex.Dashboard.Backend.Tests.Employees;

[Collection("app")]
public class EmployeeCounsellingTests(TestApp app)
{
    private const string Api = "/api/employeecounselling";

    [Fact]
    public async Task A_briefing_keeps_its_points_and_its_signed_slip_on_the_ftp_server()
    {
        await UseFtpAsync(app);
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM driverscounelling; DELETE FROM drivercounselpoints; DELETE FROM drivers WHERE DRIVERNO = 'EC1';
                INSERT INTO drivers (DRIVERNO, DRIVERNAMES, DRIVERSURENAME) VALUES ('EC1', 'Johan', 'Smit');");
        }
        var client = app.CreateClient();
        await JsonAsync(await client.PostAsJsonAsync(Api, new { driverNo = "NOSUCH" }), HttpStatusCode.BadRequest);

        var created = await JsonAsync(await client.PostAsJsonAsync(Api, new
        {
            driverNo = "EC1", sessionType = 2, shortDesc = "Pre-trip load 55", followUp = true,
            points = new object[] { new { category = "Vehicle Inspection", discussionPoint = "Walkaround", isCompleted = true }, new { discussionPoint = "Tyres" } }
        }), HttpStatusCode.Created);
        int no = created.GetProperty("counselNo").GetInt32();

        var session = await JsonAsync(await client.GetAsync($"{Api}/{no}"));
        Assert.Equal("Pre-Trip Briefing", session.GetProperty("sessionTypeLabel").GetString());
        Assert.Equal("Y", session.GetProperty("followUp").GetString());
        Assert.Equal(1, session.GetProperty("pendingPointsCount").GetInt32());
        var tyres = session.GetProperty("points")[1];
        Assert.Equal("General", tyres.GetProperty("category").GetString());
        Assert.True((await JsonAsync(await client.PutAsync($"{Api}/{no}/points/{tyres.GetProperty("pointId").GetInt32()}/toggle", null))).GetProperty("isCompleted").GetBoolean());

        var bytes = "%PDF-1.4 signed briefing"u8.ToArray();
        var upload = await JsonAsync(await client.PostAsync($"{Api}/{no}/upload-document", PdfForm(bytes)));
        Assert.Equal(12, upload.GetProperty("scanType").GetInt32());
        Assert.Equal(bytes, await File.ReadAllBytesAsync($"/tmp/talnomex-ftp/drivers/{upload.GetProperty("autoNo").GetInt32()}.pdf"));
        Assert.Equal(bytes, await client.GetByteArrayAsync($"{Api}/{no}/document"));

        var list = await JsonAsync(await client.GetAsync($"{Api}?sessionType=2&followup=Y"));
        Assert.Equal(1, list.GetProperty("summary").GetProperty("pendingFollowUpCount").GetInt32());
        var item = list.GetProperty("items")[0];
        Assert.Equal(0, item.GetProperty("pendingPointsCount").GetInt32());
        Assert.Equal("Pre-Trip Briefing Slip", item.GetProperty("document").GetProperty("scanTypeLabel").GetString());

        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"{Api}/{no}")).StatusCode);
    }

    [Fact]
    public async Task Updating_a_session_replaces_its_points_and_completes_it()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM drivers WHERE DRIVERNO = 'EC2'; INSERT INTO drivers (DRIVERNO) VALUES ('EC2');");
        }
        var client = app.CreateClient();
        int no = (await JsonAsync(await client.PostAsJsonAsync(Api, new { driverNo = "EC2", sessionType = 3, points = new[] { new { discussionPoint = "Fuel" } } }), HttpStatusCode.Created)).GetProperty("counselNo").GetInt32();

        await JsonAsync(await client.PutAsJsonAsync($"{Api}/sessions/{no}", new
        {
            driverNo = "EC2", sessionType = 3, completed = "Y", problem = "Late delivery",
            points = new[] { new { discussionPoint = "Route" }, new { discussionPoint = "Rest stops" } }
        }));

        var session = await JsonAsync(await client.GetAsync($"{Api}/{no}"));
        Assert.Equal("Post-Trip De-Briefing", session.GetProperty("sessionTypeLabel").GetString());
        Assert.Equal("Y", session.GetProperty("completed").GetString());
        Assert.Equal("Late delivery", session.GetProperty("shortDesc").GetString());
        Assert.Equal(new[] { "Route", "Rest stops" }, session.GetProperty("points").EnumerateArray().Select(p => p.GetProperty("discussionPoint").GetString()));
        await JsonAsync(await client.PutAsJsonAsync($"{Api}/sessions/999999", new { driverNo = "EC2" }), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_session_update_whose_point_fails_keeps_the_points_it_had()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM drivers WHERE DRIVERNO = 'EC3'; INSERT INTO drivers (DRIVERNO) VALUES ('EC3');");
        }
        var client = app.CreateClient();
        int no = (await JsonAsync(await client.PostAsJsonAsync(Api, new { driverNo = "EC3", points = new[] { new { discussionPoint = "Speeding" }, new { discussionPoint = "Seatbelt" } } }), HttpStatusCode.Created)).GetProperty("counselNo").GetInt32();

        // The second point's category is longer than its 100-character column, so its insert fails.
        var failed = await client.PutAsJsonAsync($"{Api}/sessions/{no}", new
        {
            driverNo = "EC3",
            points = new[] { new { category = "General", discussionPoint = "Route" }, new { category = new string('C', 101), discussionPoint = "Rest stops" } }
        });
        Assert.False(failed.IsSuccessStatusCode);

        var session = await JsonAsync(await client.GetAsync($"{Api}/{no}"));
        Assert.Equal(new[] { "Speeding", "Seatbelt" }, session.GetProperty("points").EnumerateArray().Select(p => p.GetProperty("discussionPoint").GetString()));
    }

    [Fact]
    public async Task The_lookups_name_each_manager()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM workemail WHERE SLNCODE = 'ECM1'; INSERT INTO workemail (SLNCODE, SLNNAME) VALUES ('ECM1', 'Lerato Manager');");

        var lookups = await JsonAsync(await app.CreateClient().GetAsync($"{Api}/lookups"));

        Assert.Contains(lookups.GetProperty("managers").EnumerateArray(), m => m.GetProperty("managerName").GetString() == "Lerato Manager");
    }
}
