using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.AssetsFleet;

[Collection("app")]
public class AssetSetupTests(TestApp app)
{
    private const string Api = "/api/assetsetup";

    [Fact]
    public async Task Costing_group_keeps_its_gl_map_and_a_detail_save_replaces_the_gl_of_the_same_key()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM costgroupsdetail; DELETE FROM costgroups; DELETE FROM glaccounts;
                INSERT INTO glaccounts (GLCODE, GLDESCRIPTION) VALUES ('5000', 'Fuel'), ('5100', 'Tyres');");
        var client = app.CreateClient();

        var saved = await client.PostAsJsonAsync($"{Api}/costing-groups", new { code = 0, description = "Long haul", details = new[] { new { fleetType = 1, valueType = 3, systemType = 9000, glCode = "5000" } } });
        int code = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32();
        var detailSave = await client.PostAsJsonAsync($"{Api}/costing-groups/{code}/details", new { fleetType = 1, valueType = 3, systemType = 9000, glCode = "5100" });
        Assert.Equal(HttpStatusCode.OK, detailSave.StatusCode);

        var group = await client.GetFromJsonAsync<JsonElement>($"{Api}/costing-groups/{code}");
        var detail = Assert.Single(group.GetProperty("details").EnumerateArray());
        Assert.Equal("Tyres", detail.GetProperty("GlDescription").GetString());
        Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>($"{Api}/costing-groups"))[0].GetProperty("DetailCount").GetInt32());
    }

    [Fact]
    public async Task Vehicle_group_in_use_is_refused_a_hard_delete_and_a_free_one_is_removed()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM vehgroups; DELETE FROM truckinfo WHERE REGISTRATIONO = 'VG71GP';
                INSERT INTO vehgroups (CODE, DESCRIPTION) VALUES (71, 'Tankers'), (72, 'Spare');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, VEHGROUP) VALUES ('VG71GP', 'VG71', 71);");
        var client = app.CreateClient();

        var refused = await client.DeleteAsync($"{Api}/groups/71/hard-delete");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("1 truck(s)", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Api}/groups/72/hard-delete")).StatusCode);

        await using var check = app.Db();
        Assert.Equal(new[] { 71 }, await check.QueryAsync<int>("SELECT CODE FROM vehgroups"));
    }

    [Fact]
    public async Task Unit_sums_the_rated_load_of_its_axles_and_a_combination_adds_its_trailers()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM combinationtrailerconfig; DELETE FROM combinationconfig; DELETE FROM unitaxleconfig; DELETE FROM unitconfig; DELETE FROM axleinformation;");
        var client = app.CreateClient();
        async Task<int> Id(HttpResponseMessage r) => (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();

        int steer = await Id(await client.PostAsJsonAsync($"{Api}/axle-mass", new { description = "Steer", maxLoad = 7700 }));
        int drive = await Id(await client.PostAsJsonAsync($"{Api}/axle-mass", new { description = "Drive", maxLoad = 9000 }));
        int horse = await Id(await client.PostAsJsonAsync($"{Api}/units", new { description = "6x4 horse", type = 1, gcm = 56, pictureBase64 = "AAAA", axleTypeIds = new[] { steer, drive, drive } }));
        int trailer = await Id(await client.PostAsJsonAsync($"{Api}/units", new { description = "Tri-axle", type = 2, pictureBase64 = "AAAA", axleTypeIds = new[] { drive, drive, drive } }));
        await client.PostAsJsonAsync($"{Api}/combinations", new { truckUnitId = horse, legalGcm = 56, trailerUnitIds = new[] { trailer } });

        var units = await client.GetFromJsonAsync<JsonElement>($"{Api}/units");
        var unit = units.EnumerateArray().Single(u => u.GetProperty("id").GetInt32() == horse);
        Assert.Equal(3, unit.GetProperty("axleCount").GetInt32());
        Assert.Equal(25700m, unit.GetProperty("totalAxleCapacity").GetDecimal());
        var combination = (await client.GetFromJsonAsync<JsonElement>($"{Api}/combinations"))[0];
        Assert.Equal(6, combination.GetProperty("totalAxles").GetInt32());
        Assert.Equal(52700m, combination.GetProperty("totalAxleCapacity").GetDecimal());
    }
}
