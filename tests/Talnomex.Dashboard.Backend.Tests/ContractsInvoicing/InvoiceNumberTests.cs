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
}
