using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class SupplierCompliancesTests(TestApp app)
{
    [Fact]
    public async Task A_missing_or_expired_compulsory_document_suspends_the_subcontractor_until_a_valid_one_is_uploaded()
    {
        await SuppliersTests.ResetSupplierAsync(app, "SUPC1");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM subslelgalgroups; DELETE FROM subslegalinformation WHERE SUBCODE = 'SUPC1'; DELETE FROM scancssubs WHERE SUBCODE = 'SUPC1';
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES, SUSPENDED) VALUES ('SUPC1', 'Compliance Haulage', 0, 'N');");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/suppliercompliances/groups", new { sglDesc = "Tax Clearance", compulsary = "Y", expRequired = "Y", defaultExpiry = 12 })).StatusCode);
        var groups = JsonDocument.Parse(await client.GetStringAsync("/api/suppliercompliances/groups")).RootElement;
        var slg = Assert.Single(groups.EnumerateArray()).GetProperty("slgNumber").GetInt32();

        var overview = JsonDocument.Parse(await client.GetStringAsync("/api/suppliercompliances/subcontractor/SUPC1")).RootElement;
        Assert.Equal("NON_COMPLIANT", overview.GetProperty("overallStatus").GetString());
        Assert.True(overview.GetProperty("isSuspended").GetBoolean());

        var saved = await client.PostAsJsonAsync("/api/suppliercompliances/subcontractor/SUPC1/save", new { slgNumber = slg, startDate = DateTime.Today.AddYears(-2), expiryDate = DateTime.Today.AddDays(-1) });
        overview = JsonDocument.Parse(await saved.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("EXPIRED", overview.GetProperty("overallStatus").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/suppliercompliances/subcontractor/SUPC1/unsuspend", null)).StatusCode);

        var bytes = "%PDF-1.4 tax clearance"u8.ToArray();
        using var form = new MultipartFormDataContent
        {
            { new StringContent(slg.ToString()), "slgNumber" },
            { new StringContent(DateTime.Today.ToString("yyyy-MM-dd")), "startDate" },
            { new StringContent(DateTime.Today.AddYears(1).ToString("yyyy-MM-dd")), "expiryDate" },
            { new ByteArrayContent(bytes), "file", "tax.pdf" }
        };
        var uploaded = await client.PostAsync("/api/suppliercompliances/subcontractor/SUPC1/upload", form);
        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        overview = JsonDocument.Parse(await uploaded.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("COMPLIANT", overview.GetProperty("overallStatus").GetString());
        var record = Assert.Single(overview.GetProperty("compliances").EnumerateArray());
        Assert.True(record.GetProperty("hasDocument").GetBoolean());
        Assert.Equal(bytes, await client.GetByteArrayAsync($"/api/suppliercompliances/document/{record.GetProperty("scanAutoNo").GetInt32()}"));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/suppliercompliances/subcontractor/SUPC1/unsuspend", null)).StatusCode);
        await using var check = app.Db();
        Assert.Equal("N", await check.ExecuteScalarAsync<string>("SELECT SUSPENDED FROM subgeneralinfo WHERE CRNUMBER = 'SUPC1'"));
    }
}
