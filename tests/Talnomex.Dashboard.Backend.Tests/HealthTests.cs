using System.Net;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class HealthTests(TestApp app)
{
    [Fact]
    public async Task Health_reports_the_company_database_reachable()
    {
        var response = await app.CreateClient().GetAsync("/api/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("Connected", body.RootElement.GetProperty("database").GetString());
        Assert.Equal(TestApp.DatabaseName, body.RootElement.GetProperty("databaseName").GetString());
    }
}
