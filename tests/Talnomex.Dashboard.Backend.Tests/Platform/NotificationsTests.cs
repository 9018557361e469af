using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class NotificationsTests(TestApp app)
{
    private HttpClient SignedIn(string code)
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken(code, code.ToLower() + "@example.com", TestApp.DatabaseName));
        return client;
    }

    [Fact]
    public async Task Memos_and_report_notices_reach_the_recipient()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM usermessages; DELETE FROM usernotification;");
            await db.ExecuteAsync(@"INSERT INTO usernotification (UNDATE, UNTIME, UNUSER, UNVIEWED, UNDESCRIPTION, UNREPORT)
                VALUES (CURRENT_DATE(), CURRENT_TIME(), 'NT2', 'N', 'Fleet report', 'PDFDATA')");
        }
        var sender = SignedIn("NT1");
        var recipient = SignedIn("NT2");

        await sender.PostAsJsonAsync("/api/notifications/messages", new { toUser = "NT2", message = "Truck 7 due", priority = "urgent" });

        var summary = JsonDocument.Parse(await recipient.GetStringAsync("/api/notifications/summary")).RootElement;
        Assert.Equal(1, summary.GetProperty("unreadMessages").GetInt32());
        Assert.Equal(1, summary.GetProperty("urgentMessages").GetInt32());
        Assert.Equal(2, summary.GetProperty("totalUnread").GetInt32());

        var inbox = JsonDocument.Parse(await recipient.GetStringAsync("/api/notifications/messages")).RootElement.GetProperty("data");
        Assert.Equal("Truck 7 due", inbox[0].GetProperty("message").GetString());

        var reportId = JsonDocument.Parse(await recipient.GetStringAsync("/api/notifications/reports")).RootElement.GetProperty("data")[0].GetProperty("Id").GetInt32();
        Assert.Equal("PDFDATA", await recipient.GetStringAsync($"/api/notifications/reports/{reportId}/pdf"));
        summary = JsonDocument.Parse(await recipient.GetStringAsync("/api/notifications/summary")).RootElement;
        Assert.Equal(0, summary.GetProperty("unviewedReports").GetInt32());
    }

    [Fact]
    public async Task Memos_are_sent_and_read_as_the_signed_in_user_only()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM usermessages;");
        var anonymous = app.CreateClient();
        anonymous.DefaultRequestHeaders.Add("X-User-Code", "NT4");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/notifications/messages")).StatusCode);

        var sender = SignedIn("NT3");
        sender.DefaultRequestHeaders.Add("X-User-Code", "NT4");
        await sender.PostAsJsonAsync("/api/notifications/messages", new { toUser = "NT4", message = "Tyres done" });

        var sent = JsonDocument.Parse(await sender.GetStringAsync("/api/notifications/messages?folder=sent")).RootElement.GetProperty("data");
        Assert.Equal("NT3", Assert.Single(sent.EnumerateArray()).GetProperty("from_user").GetString());
        Assert.Empty(JsonDocument.Parse(await sender.GetStringAsync("/api/notifications/messages")).RootElement.GetProperty("data").EnumerateArray());
    }
}
