using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class AuditAndSetupTests(TestApp app)
{
    private async Task<HttpClient> SignedInAsync(string code, bool auditRights)
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM workemail WHERE SLNCODE = @Code", new { Code = code });
            await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, SLNNAME, PASSWORD, access_audit_logs) VALUES (@Code, @Name, 'pw', @Rights)",
                new { Code = code, Name = "Name of " + code, Rights = auditRights });
        }
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await AuthTests.LoginAsync(client, code, "pw"));
        return client;
    }

    [Fact]
    public async Task Cost_description_changes_are_audited_and_shown_to_auditors_only()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM jobcostdesc; DELETE FROM audit_logs;");
        var client = await SignedInAsync("AD1", auditRights: true);

        var created = await client.PostAsJsonAsync("/api/costdescriptions", new { name = " tyres ", useInFuelWashReport = "true" });
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("autoNo").GetInt32();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/costdescriptions", new { name = "TYRES" })).StatusCode);
        await client.PatchAsync($"/api/costdescriptions/{id}/toggle-suspend", null);

        var list = JsonDocument.Parse(await client.GetStringAsync("/api/costdescriptions")).RootElement[0];
        Assert.Equal("TYRES", list.GetProperty("name").GetString());
        Assert.Equal("Y", list.GetProperty("suspended").GetString());
        Assert.Equal("Y", list.GetProperty("useInFuelWashReport").GetString());

        var logs = JsonDocument.Parse(await client.GetStringAsync("/api/auditlogs?entityName=CostDescription&action=update")).RootElement;
        Assert.Equal(1, logs.GetProperty("totalRecords").GetInt32());
        var row = logs.GetProperty("data")[0];
        Assert.Equal("AD1", row.GetProperty("changedByUserCode").GetString());
        Assert.Equal("Name of AD1", row.GetProperty("changedByUserName").GetString());
        Assert.Contains("\"Y\"", row.GetProperty("postChangeValues").GetString());

        var clerk = await SignedInAsync("AD2", auditRights: false);
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.GetAsync("/api/auditlogs")).StatusCode);
    }

    [Fact]
    public async Task Locations_are_created_and_suspended()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM main_locations");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/locations", new { description = "yard a" });
        var code = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetInt32();
        await client.PatchAsync($"/api/locations/{code}/toggle-suspend", null);

        var location = JsonDocument.Parse(await client.GetStringAsync($"/api/locations/{code}")).RootElement;
        Assert.Equal("YARD A", location.GetProperty("description").GetString());
        Assert.Equal("Y", location.GetProperty("suspended").GetString());
    }

    [Fact]
    public async Task An_api_child_account_saved_again_replaces_its_mapping()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM apiserverschild WHERE apiserverno = 2");
        var client = app.CreateClient();

        await client.PostAsJsonAsync("/api/apiconnections/child", new { apiserverno = 2, subcontractorno = " SC1 ", apiaccountno = "A1", apiKey = "k1" });
        await client.PostAsJsonAsync("/api/apiconnections/child", new { apiserverno = 2, subcontractorno = "SC1", apiaccountno = "A2", apiKey = "********" });

        var children = JsonDocument.Parse(await client.GetStringAsync("/api/apiconnections")).RootElement.GetProperty("children").EnumerateArray()
            .Where(c => c.GetProperty("apiserverno").GetInt32() == 2).ToList();
        Assert.Equal("A2", Assert.Single(children).GetProperty("apiaccountno").GetString());
        await using (var db = app.Db())
            Assert.Equal("k1", await db.ExecuteScalarAsync<string>("SELECT ApiKey FROM apiserverschild WHERE apiserverno = 2"));
    }

    [Fact]
    public async Task Api_errors_are_logged_per_integration_table()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM fuelu2_api_errors");
        var client = app.CreateClient();

        await client.PostAsJsonAsync("/api/errors/fuelu2/test-log", new { errorCode = "E42", errorMessage = "pull failed" });

        var rows = JsonDocument.Parse(await client.GetStringAsync("/api/errors/FUELU2")).RootElement;
        Assert.Equal("E42", rows[0].GetProperty("errorCode").GetString());
        Assert.Equal("TEST_USER", rows[0].GetProperty("userCode").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/errors/unknown")).StatusCode);
    }
}
