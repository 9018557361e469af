using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ContractsInvoicing;

[Collection("app")]
public class TransportContractsTests(TestApp app)
{
    private const string Base = "/api/transportcontracts";

    [Fact]
    public async Task A_contract_keeps_its_routes_and_price_windows_through_its_life()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM contracts WHERE CONTRACTNO IN ('7301'); DELETE FROM contract_price_list WHERE CONTRACTNO = 7301;
                DELETE FROM transport_contract_lines WHERE contractno = 7301; DELETE FROM clients WHERE DEB_CODE = 'TCX01';
                DELETE FROM commodities WHERE NO = 73;
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('TCX01', 'Highveld Collieries');
                INSERT INTO commodities (NO, NAME) VALUES (73, 'Anthracite');");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync(Base, new
        {
            contractNo = 7301, contractName = "Coal Haul", debCode = "TCX01", commodity = "anthracite",
            costPrice = 480, subPrice = 400, effectiveDate = "2026-01-01", invoiceOnLoadingQty = true
        });
        created.EnsureSuccessStatusCode();

        var listed = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{Base}?debCode=TCX01")).EnumerateArray());
        Assert.Equal("Highveld Collieries", listed.GetProperty("debName").GetString());
        Assert.Equal("Anthracite", listed.GetProperty("commodity").GetString());
        Assert.Equal("Y", listed.GetProperty("invLoading").GetString());
        Assert.Equal(480m, listed.GetProperty("costPrice").GetDecimal());
        int firstWindow = listed.GetProperty("priceHistory")[0].GetProperty("autoNo").GetInt32();

        // A second price window closes the first the day before it starts; two lines make it MULTI.
        var updated = await client.PutAsJsonAsync($"{Base}/7301", new
        {
            contractName = "Coal Haul", debCode = "TCX01", contractType = "MULTI", commoditiesNo = 73,
            lines = new[] { new { lineName = "Mine A", costPrice = 450m }, new { lineName = "Mine B", costPrice = 520m } },
            priceHistory = new object[]
            {
                new { autoNo = firstWindow, startDate = "2026-01-01", costPrice = 480m, confirmed = true },
                new { autoNo = 0, startDate = "2026-06-01", costPrice = 510m, confirmed = true }
            }
        });
        updated.EnsureSuccessStatusCode();

        var contract = await client.GetFromJsonAsync<JsonElement>($"{Base}/7301");
        Assert.Equal("MULTI", contract.GetProperty("contractType").GetString());
        Assert.Equal(new[] { "Mine A", "Mine B" }, contract.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("lineName").GetString()));
        var windows = contract.GetProperty("priceHistory").EnumerateArray().ToDictionary(p => p.GetProperty("costPrice").GetDecimal(), p => p.GetProperty("endDate").GetDateTime());
        Assert.Equal(new DateTime(2026, 5, 31), windows[480m]);
        Assert.Equal(new DateTime(9999, 12, 31), windows[510m]);
        Assert.Equal(510m, contract.GetProperty("costPrice").GetDecimal());

        (await client.DeleteAsync($"{Base}/suspend/7301")).EnsureSuccessStatusCode();
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"{Base}?debCode=TCX01")).EnumerateArray());
        (await client.PostAsync($"{Base}/7301/unsuspend", null)).EnsureSuccessStatusCode();
        Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{Base}?debCode=TCX01")).EnumerateArray());

        (await client.DeleteAsync($"{Base}/7301")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Base}/7301")).StatusCode);
    }

    [Fact]
    public async Task Import_columns_are_stored_by_number_and_shown_as_spreadsheet_letters()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM contracts_importsetup WHERE CONTRACTNO IN (7311, 7312)");
        var client = app.CreateClient();

        (await client.PostAsJsonAsync($"{Base}/7311/import-setup", new
        {
            mappings = new[]
            {
                new { loadconsField = "DOCKETNO", fieldType = "VARCHAR", excelColumn = "c", excelHeader = "Docket" },
                new { loadconsField = "CINVTONS", fieldType = "DECIMAL", excelColumn = "AB", excelHeader = "Nett" },
                new { loadconsField = "", fieldType = "", excelColumn = "D", excelHeader = "skipped" }
            }
        })).EnsureSuccessStatusCode();
        await using (var db = app.Db())
            Assert.Equal(new[] { 3, 28 }, await db.QueryAsync<int>("SELECT COLNO FROM contracts_importsetup WHERE CONTRACTNO = 7311 ORDER BY SORTORDER"));

        var copied = await client.PostAsJsonAsync($"{Base}/7312/import-setup/copy", new { sourceContractNo = 7311 });
        Assert.Equal(2, (await copied.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("copiedCount").GetInt32());
        var setup = await client.GetFromJsonAsync<JsonElement>($"{Base}/7312/import-setup");
        Assert.Equal(new[] { "C", "AB" }, setup.EnumerateArray().Select(s => s.GetProperty("excelColumn").GetString()));
    }

    [Fact]
    public async Task A_new_commodity_keeps_its_unit_number()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM commodities WHERE NAME = 'Chrome Ore'");
        var response = await app.CreateClient().PostAsJsonAsync($"{Base}/lookup/commodity", new { name = "Chrome Ore", itemCode = "CHR1", store = "2", unitNumber = "UN1759", density = 1.5 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await using var check = app.Db();
        Assert.Equal("UN1759", await check.ExecuteScalarAsync<string>("SELECT UNITNUMBER FROM commodities WHERE NAME = 'Chrome Ore'"));
    }

    [Fact]
    public async Task A_deleted_contract_leaves_no_route_lines_or_prices_under_its_number()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM contracts WHERE CONTRACTNO = 7302; DELETE FROM contract_price_list WHERE CONTRACTNO = 7302; DELETE FROM transport_contract_lines WHERE contractno = 7302;");
        var client = app.CreateClient();
        (await client.PostAsJsonAsync(Base, new
        {
            contractNo = 7302, contractName = "Chrome Haul", debCode = "TCX01", contractType = "MULTI", costPrice = 300, effectiveDate = "2026-01-01",
            lines = new[] { new { lineName = "Pit 1", costPrice = 300m }, new { lineName = "Pit 2", costPrice = 320m } }
        })).EnsureSuccessStatusCode();
        (await client.DeleteAsync($"{Base}/7302")).EnsureSuccessStatusCode();
        await using var check = app.Db();
        Assert.Equal(0, await check.ExecuteScalarAsync<int>("SELECT (SELECT COUNT(*) FROM transport_contract_lines WHERE contractno = 7302) + (SELECT COUNT(*) FROM contract_price_list WHERE CONTRACTNO = 7302)"));
    }
}
