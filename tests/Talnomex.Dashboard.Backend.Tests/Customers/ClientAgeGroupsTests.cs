using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class ClientAgeGroupsTests(TestApp app)
{
    [Fact]
    public async Task An_age_group_counts_its_clients_and_cannot_be_deleted_while_linked()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM client_age_analysis_links WHERE deb_code = 'AG1'; DELETE FROM client_age_analysis_groups WHERE group_code = 'NORTH'; DELETE FROM clientgroup;");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/clientagegroups", new { groupCode = "north", groupName = "Northern Region" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/clientagegroups", new { groupCode = "NORTH", groupName = "Again" })).StatusCode);

        await using (var db = app.Db())
        {
            Assert.Equal("Northern Region", await db.ExecuteScalarAsync<string>("SELECT DESCRIPTION FROM clientgroup WHERE AUTONO = @Id", new { Id = id }));
            await db.ExecuteAsync("INSERT INTO client_age_analysis_links (deb_code, group_id, is_default) VALUES ('AG1', @Id, 1)", new { Id = id });
        }

        using (var group = JsonDocument.Parse(await client.GetStringAsync($"/api/clientagegroups/{id}")))
            Assert.Equal(1, group.RootElement.GetProperty("group").GetProperty("linkedClientsCount").GetInt32());
        var linked = await client.DeleteAsync($"/api/clientagegroups/{id}");
        Assert.Equal(HttpStatusCode.BadRequest, linked.StatusCode);
        Assert.Contains("Group 'NORTH' because", JsonDocument.Parse(await linked.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());

        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM client_age_analysis_links WHERE deb_code = 'AG1'");
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/clientagegroups/{id}")).StatusCode);
    }
}
