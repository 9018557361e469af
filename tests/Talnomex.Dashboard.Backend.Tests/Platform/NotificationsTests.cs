using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class NotificationsTests(TestApp app)
{
    [Fact]
    public async Task Memos_and_report_notices_reach_the_recipient()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM usermessages; DELETE FROM usernotification;");
            await db.ExecuteAsync(@"INSERT INTO usernotification (UNDATE, UNTIME, UNUSER, UNVIEWED, UNDESCRIPTION, UNREPORT)
                VALUES (CURRENT_DATE(), CURRENT_TIME(), 'NT2', 'N', 'Fleet report', 'PDFDATA')");
        }
        var sender = app.CreateClient();
        sender.DefaultRequestHeaders.Add("X-User-Code", "NT1");
        var recipient = app.CreateClient();
        recipient.DefaultRequestHeaders.Add("X-User-Code", "NT2");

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
}
