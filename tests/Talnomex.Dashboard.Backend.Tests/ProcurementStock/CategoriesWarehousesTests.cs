using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ProcurementStock;

[Collection("app")]
public class CategoriesWarehousesTests(TestApp app)
{
    [Fact]
    public async Task Category_is_listed_with_its_gl_account_suspended_by_toggle_and_never_deleted()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT IGNORE INTO glaccounts (GLCODE, GLDESCRIPTION) VALUES ('GL-CAT', 'Tyres expense')");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/categories", new { description = "Tyres T1", glCode = "GL-CAT" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var code = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetInt32();

        var one = JsonDocument.Parse(await client.GetStringAsync($"/api/categories/{code}")).RootElement;
        Assert.Equal("Tyres expense", one.GetProperty("glDescription").GetString());

        var toggled = JsonDocument.Parse(await (await client.PatchAsync($"/api/categories/{code}/toggle-suspend", null)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Y", toggled.GetProperty("suspended").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/categories/{code}")).StatusCode);
    }

    [Fact]
    public async Task Warehouse_is_listed_under_its_site_name()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT IGNORE INTO sites (CODE, DESCRIPTION) VALUES (71, 'Warehouse Test Site')");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/warehouses", new { description = "Bay W1", siteCode = 71 });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);

        var list = JsonDocument.Parse(await client.GetStringAsync("/api/warehouses")).RootElement.EnumerateArray();
        var row = list.Single(w => w.GetProperty("description").GetString() == "Bay W1");
        Assert.Equal("Warehouse Test Site", row.GetProperty("siteName").GetString());
    }
}
