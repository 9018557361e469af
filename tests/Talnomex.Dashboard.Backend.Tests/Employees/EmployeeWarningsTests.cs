using System.Net;
using System.Net.Http.Json;
using Dapper;
using static Talnomex.Dashboard.Backend.Tests.Employees.EmployeesTests;

namespace Talnomex.Dashboard.Backend.Tests.Employees;

[Collection("app")]
public class EmployeeWarningsTests(TestApp app)
{
    private const string Api = "/api/employeewarnings";

    private async Task ResetAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM driverswarnings; DELETE FROM drivers WHERE DRIVERNO = 'EW1';
            INSERT INTO drivers (DRIVERNO, DRIVERNAMES, DRIVERSURENAME) VALUES ('EW1', 'Anna', 'Pretorius');");
    }

    [Fact]
    public async Task A_written_warning_sent_without_a_period_expires_after_six_months()
    {
        await ResetAsync();
        var client = app.CreateClient();
        var written = await JsonAsync(await client.PostAsJsonAsync(Api, new { driverNo = "EW1", warningDate = "2026-01-15", shortDesc = "late", detailsOffence = "Late for load", warningType = 2 }), HttpStatusCode.Created);
        Assert.Equal(new DateTime(2026, 7, 15), written.GetProperty("expDate").GetDateTime());
    }

    [Fact]
    public async Task A_final_warning_without_a_period_expires_after_a_year_and_blocks_a_lower_warning_while_active()
    {
        await ResetAsync();
        await UseFtpAsync(app);
        var client = app.CreateClient();
        var today = DateTime.Today;

        var final = await JsonAsync(await client.PostAsJsonAsync(Api, new { driverNo = "EW1", warningDate = today, shortDesc = "speeding", detailsOffence = "92 in an 80 zone", warningType = 3, warningPeriod = 0 }), HttpStatusCode.Created);
        int no = final.GetProperty("warningNo").GetInt32();
        Assert.Equal(today.AddMonths(12), final.GetProperty("expDate").GetDateTime());

        var refused = await JsonAsync(await client.PostAsJsonAsync(Api, new { driverNo = "EW1", shortDesc = "late", detailsOffence = "Late for load", warningType = 1 }), HttpStatusCode.BadRequest);
        Assert.Equal(3, refused.GetProperty("activeHighestType").GetInt32());
        Assert.Equal(1, refused.GetProperty("requestedType").GetInt32());

        var status = await JsonAsync(await client.GetAsync($"{Api}/active-status/EW1"));
        Assert.Equal(3, status.GetProperty("minAllowedWarningType").GetInt32());
        Assert.Equal("Pretorius", (await JsonAsync(await client.GetAsync($"{Api}/{no}"))).GetProperty("driverSurname").GetString());
        Assert.Equal("92 in an 80 zone", (await JsonAsync(await client.GetAsync($"{Api}/{no}"))).GetProperty("detailsOffence").GetString());

        var bytes = "%PDF-1.4 signed warning"u8.ToArray();
        var upload = await JsonAsync(await client.PostAsync($"{Api}/{no}/upload-document", PdfForm(bytes)));
        Assert.Equal(bytes, await File.ReadAllBytesAsync($"/tmp/talnomex-ftp/drivers/{upload.GetProperty("autoNo").GetInt32()}.pdf"));
        Assert.Equal(bytes, await client.GetByteArrayAsync($"{Api}/{no}/document"));
        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"{Api}/{no}")).StatusCode);
    }

    [Fact]
    public async Task The_list_counts_active_and_expired_warnings_and_an_edit_is_not_blocked_by_its_own_level()
    {
        await ResetAsync();
        var today = DateTime.Today;
        int written;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT INTO driverswarnings (DRIVERNO, WARNINGTYPE, WARNINGDATE, OFFENCEDATE, EXPDATE, SHORTDESC) VALUES ('EW1', 4, @Old, @Old, @Expired, 'OLD')",
                new { Old = today.AddYears(-2), Expired = today.AddDays(-1) });
            written = await db.ExecuteScalarAsync<int>("INSERT INTO driverswarnings (DRIVERNO, WARNINGTYPE, WARNINGDATE, OFFENCEDATE, EXPDATE, SHORTDESC) VALUES ('EW1', 2, @Today, @Today, @Exp, 'NEW'); SELECT LAST_INSERT_ID();",
                new { Today = today, Exp = today.AddMonths(6) });
        }
        var client = app.CreateClient();

        var list = await JsonAsync(await client.GetAsync($"{Api}?driverNo=EW1&status=expired"));
        Assert.Equal(1, list.GetProperty("expiredCount").GetInt32());
        Assert.False(list.GetProperty("items")[0].GetProperty("isActive").GetBoolean());
        Assert.Equal(-1, list.GetProperty("items")[0].GetProperty("daysUntilExpiry").GetInt32());

        await JsonAsync(await client.PutAsJsonAsync($"{Api}/{written}", new { driverNo = "EW1", warningDate = today, shortDesc = "late", detailsOffence = "Late", warningType = 1, warningPeriod = 0 }));
        var edited = await JsonAsync(await client.GetAsync($"{Api}/{written}"));
        Assert.Equal("Verbal Warning", edited.GetProperty("warningTypeLabel").GetString());
        Assert.Equal(today.AddMonths(3), edited.GetProperty("expDate").GetDateTime());
    }
}
