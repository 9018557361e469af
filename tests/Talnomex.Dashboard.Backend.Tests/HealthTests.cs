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

[Collection("app")]
public class MigrationTests(TestApp app)
{
    [Fact]
    public async Task The_start_runs_every_schema_step_through_to_the_standard_invoice_template()
    {
        await using var db = app.Db();
        Assert.Equal(1, await Dapper.SqlMapper.ExecuteScalarAsync<int>(db,
            "SELECT COUNT(*) FROM document_templates WHERE template_code = 'STD-SINGLE-LOAD-INV' AND is_active = 'Y'"));
        Assert.True(await Dapper.SqlMapper.ExecuteScalarAsync<int>(db, "SELECT COUNT(*) FROM diesel_message_templates") > 0);
    }
}
