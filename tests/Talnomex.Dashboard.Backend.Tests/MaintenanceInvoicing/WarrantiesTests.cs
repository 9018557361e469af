using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.MaintenanceInvoicing;

[Collection("app")]
public class WarrantiesTests(TestApp app)
{
    [Fact]
    public async Task A_warranty_term_is_stored_upper_case_shown_with_its_period_and_suspended_by_toggle()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM main_waranties");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/warranties", new { description = " gearbox rebuild ", iTotal = 12, iPeriod = 2, suspended = "N" });
        int code = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32();

        var term = await client.GetFromJsonAsync<JsonElement>($"/api/warranties/{code}");
        Assert.Equal("GEARBOX REBUILD", term.GetProperty("description").GetString());
        Assert.Equal("12 Months", term.GetProperty("termDisplay").GetString());

        var toggled = await client.PatchAsync($"/api/warranties/{code}/toggle-suspend", null);
        Assert.Equal("Y", (await toggled.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("suspended").GetString());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/warranties", new { description = new string('x', 31), iTotal = 1, suspended = "N" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/warranties/{code}", new { description = "X", iTotal = 1, iPeriod = 4, suspended = "N" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/warranties/{code}")).StatusCode);
    }
}
