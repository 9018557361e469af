using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ContractsInvoicing;

[Collection("app")]
public class InvoiceNumberTests(TestApp app)
{
    [Fact]
    public async Task Next_numbers_follow_the_format_and_skip_numbers_already_used()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM invoicenumber WHERE TRANTYPE = 'TIV'; DELETE FROM audittrans WHERE TRANNO LIKE 'TIV%';
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT) VALUES ('TIV', 'TIV00042', 'X1');");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/invoicenumber", new { tranType = "tiv", prefix = "TIV", suffix = 40, description = "transport invoices" });
        created.EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/invoicenumber", new { tranType = "TIV" })).StatusCode);

        async Task<string> Next() => (await (await client.PostAsync("/api/invoicenumber/next/TIV", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("documentNumber").GetString()!;
        Assert.Equal("TIV00041", await Next());
        Assert.Equal("TIV00043", await Next()); // 42 is already in the ledger

        var preview = await client.GetFromJsonAsync<JsonElement>("/api/invoicenumber/preview/TIV");
        Assert.Equal("TIV00044", preview.GetProperty("documentNumber").GetString());
        var used = await client.GetFromJsonAsync<JsonElement>("/api/invoicenumber/validate/TIV00042");
        Assert.True(used.GetProperty("isInUse").GetBoolean());
        var format = await client.GetFromJsonAsync<JsonElement>("/api/invoicenumber/TIV");
        Assert.Equal(43, format.GetProperty("suffix").GetInt32());
    }

    [Fact]
    public async Task Changing_only_the_description_keeps_the_prefix_and_the_counter()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM invoicenumber WHERE TRANTYPE = 'TCR'; DELETE FROM audittrans WHERE TRANNO LIKE 'TCR%';");
        var client = app.CreateClient();

        (await client.PostAsJsonAsync("/api/invoicenumber", new { tranType = "TCR", prefix = "TCR", suffix = 120, description = "credit notes" })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync("/api/invoicenumber/TCR", new { description = "transport credit notes" })).EnsureSuccessStatusCode();

        var format = await client.GetFromJsonAsync<JsonElement>("/api/invoicenumber/TCR");
        Assert.Equal("transport credit notes", format.GetProperty("description").GetString());
        Assert.Equal(120, format.GetProperty("suffix").GetInt32());
        var next = await (await client.PostAsync("/api/invoicenumber/next/TCR", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("TCR00121", next.GetProperty("documentNumber").GetString());
    }
}
