using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class ProcessRunLogsTests(TestApp app)
{
    [Fact]
    public async Task Staff_run_a_pull_by_hand_and_find_it_on_its_card_under_their_code()
    {
        var anonymous = app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/api/process-logs/FUELU2_INVOICE_PULL/run", null)).StatusCode);
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("OPS9", "ops9@example.com", TestApp.DatabaseName));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/process-logs/NO_SUCH_PULL/run", null)).StatusCode);

        var run = await client.PostAsync("/api/process-logs/fuelu2_invoice_pull/run", null);
        run.EnsureSuccessStatusCode();

        var summary = await client.GetFromJsonAsync<JsonElement>("/api/process-logs/summary");
        var card = summary.GetProperty("processes").EnumerateArray().Single(p => p.GetProperty("processKey").GetString() == "FUELU2_INVOICE_PULL");
        Assert.Equal("MANUAL", card.GetProperty("triggerType").GetString());
        Assert.Equal("OPS9", card.GetProperty("triggeredBy").GetString());
    }
}
