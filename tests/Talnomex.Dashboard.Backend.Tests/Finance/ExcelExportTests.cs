using System.Net.Http.Json;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class ExcelExportTests(TestApp app)
{
    [Fact]
    public async Task Saved_export_fields_replace_the_users_earlier_ones_and_come_back_renumbered()
    {
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/excelexport/fields", new { userCode = "XL1", systemCode = 3, fields = new[] { new { fieldName = "OLD" } } });
        var save = await client.PostAsJsonAsync("/api/excelexport/fields", new
        {
            userCode = "XL1", systemCode = 3,
            fields = new[] { new { fieldName = "REGNO", sortOrder = 9 }, new { fieldName = "LITRES", sortOrder = 4 } }
        });
        save.EnsureSuccessStatusCode();

        using var fields = JsonDocument.Parse(await client.GetStringAsync("/api/excelexport/fields?userCode=XL1&systemCode=3"));
        Assert.Equal(new[] { "REGNO:1", "LITRES:2" }, fields.RootElement.EnumerateArray()
            .Select(f => $"{f.GetProperty("fieldName").GetString()}:{f.GetProperty("sortOrder").GetInt32()}"));
    }

    [Fact]
    public async Task A_semicolon_fuel_file_with_decimal_commas_imports_its_litres_price_and_amount()
    {
        var file = new MultipartFormDataContent { { new ByteArrayContent("reg;fleet;litres;price;amount;depot\nAB12CD;F1;45,20;21,50;971,80;North\n"u8.ToArray()), "file", "fuel.csv" } };
        using var rows = JsonDocument.Parse(await (await app.CreateClient().PostAsync("/api/excelexport/import-fuel", file)).Content.ReadAsStringAsync());
        var row = rows.RootElement.EnumerateArray().Single();
        Assert.Equal((45.20m, 21.50m, 971.80m, "North"), (row.GetProperty("liters").GetDecimal(), row.GetProperty("price").GetDecimal(), row.GetProperty("amount").GetDecimal(), row.GetProperty("depotName").GetString()));
    }
}
