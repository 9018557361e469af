using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.FuelDepots;

/// <summary>The depot screens: depots, their price lists and the provider depot lists.</summary>
[Collection("app")]
public class FuelDepotsTests(TestApp app)
{
    [Fact]
    public async Task Depot_is_created_suspended_and_deleted_with_its_prices()
    {
        var client = app.CreateClient();
        var created = await client.PostAsJsonAsync("/api/fueldepots", new { depotName = " FD Depot ", stockControl = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        int id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();

        await using var db = app.Db();
        var row = await db.QuerySingleAsync("SELECT DEPOTNAME, CONTROLSTOCK FROM diesel_depots WHERE DEPOTCODE = @id", new { id });
        Assert.Equal("FD Depot", (string)row.DEPOTNAME);
        Assert.Equal("Y", (string)row.CONTROLSTOCK);

        (await client.PutAsJsonAsync($"/api/fueldepots/{id}/suspend", new { suspend = true })).EnsureSuccessStatusCode();
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT suspended FROM diesel_depots WHERE DEPOTCODE = @id", new { id }));

        var price = await client.PostAsJsonAsync($"/api/fueldepots/{id}/prices", new { fuelTypeId = 1, price = 21.5m, startDate = "2031-05-01" });
        price.EnsureSuccessStatusCode();
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM depot_price_list WHERE DEPOTCODE = @id", new { id }));

        (await client.DeleteAsync($"/api/fueldepots/{id}")).EnsureSuccessStatusCode();
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM depot_price_list WHERE DEPOTCODE = @id", new { id }));
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/fueldepots/{id}")).StatusCode);
    }

    [Fact]
    public async Task Confirming_a_price_closes_the_open_one_the_day_before_and_locks_it_against_edits()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM depot_price_list WHERE DEPOTCODE = 9401; DELETE FROM diesel_depots WHERE DEPOTCODE = 9401;
            INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (9401, 'Price depot');
            INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9401, 2, '2031-01-01', '9999-12-31', 20, 'Y');
            INSERT INTO depot_price_list (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, PRICECONFIRMED) VALUES (9401, 2, '2031-02-10', '9999-12-31', 22, 'N');");
        var ids = (await db.QueryAsync<int>("SELECT AUTONO FROM depot_price_list WHERE DEPOTCODE = 9401 ORDER BY FROMDATE")).ToList();

        var url = $"/api/fueldepots/confirm-depot-price?priceId={ids[1]}&depotId=9401";
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync(url, null)).StatusCode);

        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("FDU", "fdu@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        (await client.PostAsync(url, null)).EnsureSuccessStatusCode();

        Assert.Equal(new DateTime(2031, 2, 9), await db.ExecuteScalarAsync<DateTime>("SELECT TODATE FROM depot_price_list WHERE AUTONO = @Id", new { Id = ids[0] }));
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT PRICECONFIRMED FROM depot_price_list WHERE AUTONO = @Id", new { Id = ids[1] }));

        var edit = await client.PutAsJsonAsync($"/api/fueldepots/9401/prices/{ids[1]}", new { fuelTypeId = 2, price = 25m, startDate = "2031-02-10" });
        Assert.Equal(HttpStatusCode.BadRequest, edit.StatusCode);
    }

    [Fact]
    public async Task Tffl_depot_list_is_synced_from_the_provider()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM apiservers WHERE apino = 6; DELETE FROM tffl_depots WHERE tffl_depot_id = 9402;
            INSERT INTO apiservers (apino, apikey) VALUES (6, 'fd-key');");
        app.Stubs.Services.GetRequiredService<ExternalApis.Store>().Add("Tffl/depots", new JsonObject { ["id"] = 9402, ["name"] = "Harbour", ["location"] = "Durban" });

        var json = await app.CreateClient().PostAsync("/api/fueldepots/sync/tffl-depots", null);
        json.EnsureSuccessStatusCode();

        var row = await db.QuerySingleAsync("SELECT tffl_depot_name, tffl_depot_location FROM tffl_depots WHERE tffl_depot_id = 9402");
        Assert.Equal("Harbour", (string)row.tffl_depot_name);
        Assert.Equal("Durban", (string)row.tffl_depot_location);
    }
}
