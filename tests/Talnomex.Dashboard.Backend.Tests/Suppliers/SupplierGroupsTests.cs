using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class SupplierGroupsTests(TestApp app)
{
    [Fact]
    public async Task An_account_group_counts_its_suppliers_and_cannot_be_deleted_while_used()
    {
        await SuppliersTests.ResetSupplierAsync(app, "SUPG1");
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM subgroup WHERE DESCRIPTION IN ('Tippers', 'Tipper Fleet')");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/suppliergroups", new { description = "Tippers" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();
        Assert.NotEqual(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/suppliergroups", new { description = "tippers" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/suppliergroups/{id}", new { description = "Tipper Fleet" })).StatusCode);

        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES, GROUPNO) VALUES ('SUPG1', 'Grouped', 0, @Id)", new { Id = id });
        var group = JsonDocument.Parse(await client.GetStringAsync($"/api/suppliergroups/{id}")).RootElement;
        Assert.Equal("Tipper Fleet", group.GetProperty("description").GetString());
        Assert.Equal(1, group.GetProperty("assignedSuppliersCount").GetInt32());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/suppliergroups/{id}")).StatusCode);
        await SuppliersTests.ResetSupplierAsync(app, "SUPG1");
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/suppliergroups/{id}")).StatusCode);
    }

    [Fact]
    public async Task An_age_group_lists_the_suppliers_linked_to_it_and_deleting_it_drops_the_links()
    {
        await SuppliersTests.ResetSupplierAsync(app, "SUPA1");
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM supplier_age_analysis_groups WHERE group_code = 'WEST'; INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('SUPA1', 'Aged Supplier', 2);");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/supplieragegroups", new { groupCode = "west", groupName = "Western" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();
        Assert.NotEqual(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/supplieragegroups", new { groupCode = "WEST", groupName = "Again" })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/suppliers/SUPA1/age-groups", new { linkedAgeGroupIds = new[] { id }, defaultAgeGroupId = id })).StatusCode);
        var detail = JsonDocument.Parse(await client.GetStringAsync($"/api/supplieragegroups/{id}")).RootElement;
        Assert.Equal(1, detail.GetProperty("group").GetProperty("linkedSuppliersCount").GetInt32());
        var linked = Assert.Single(detail.GetProperty("linkedSuppliers").EnumerateArray());
        Assert.Equal("SUPA1", linked.GetProperty("CrNumber").GetString());
        Assert.Equal(1, linked.GetProperty("IsDefault").GetInt32());

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/supplieragegroups/{id}")).StatusCode);
        await using var check = app.Db();
        Assert.Equal(0, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM supplier_age_analysis_links WHERE crnumber = 'SUPA1'"));
    }
}
