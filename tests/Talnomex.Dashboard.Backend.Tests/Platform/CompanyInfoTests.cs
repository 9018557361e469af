using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class CompanyInfoTests(TestApp app)
{
    [Fact]
    public async Task Company_info_masks_its_secrets_and_a_masked_secret_sent_back_keeps_the_stored_one()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYCODE, COMPANYNAME, ftppassword) VALUES (1, 'Old Name', 'ftp-secret');");
        var client = app.CreateClient();

        var info = await client.GetFromJsonAsync<JsonElement>("/api/companyinfo");
        Assert.Equal("********", info.GetProperty("ftppassword").GetString());

        var update = await client.PutAsJsonAsync("/api/companyinfo", new { COMPANYCODE = 1, COMPANYNAME = "Kestrel Haulage", ftppassword = "********" });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        await using (var db = app.Db())
        {
            var row = await db.QuerySingleAsync("SELECT COMPANYNAME, ftppassword FROM companyinfo WHERE COMPANYCODE = 1");
            Assert.Equal("Kestrel Haulage", (string)row.COMPANYNAME);
            Assert.Equal("ftp-secret", (string)row.ftppassword);
        }
    }
}
