using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class GeneralLedgerTests(TestApp app)
{
    [Fact]
    public async Task Gl_accounts_are_unique_and_a_system_ledger_combination_keeps_its_latest_gl_code()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM glaccounts; DELETE FROM companygldetail; DELETE FROM fleettypes; DELETE FROM valuetypes; DELETE FROM systemtypes;
                INSERT INTO fleettypes (autono, description) VALUES (1, 'Own Fleet'); INSERT INTO valuetypes (autono, description) VALUES (2, 'Revenue');
                INSERT INTO systemtypes (SYSTEMNO, DESCRIPTION) VALUES (1, 'Loads');");
        }
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/glaccounts", new { glCode = "1000>100", glDescription = "Customers", bankcard = "Y" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/glaccounts", new { glCode = " 1000>100 " })).StatusCode);
        await client.PostAsJsonAsync("/api/glaccounts", new { glCode = "2000>100", glDescription = "Diesel" });
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/glaccounts/9999", new { glDescription = "x" })).StatusCode);

        await client.PostAsJsonAsync("/api/systemledgeraccounts", new { fleettype = 1, valuetype = 2, systemtype = 1, glcode = "2000>100" });
        await client.PostAsJsonAsync("/api/systemledgeraccounts", new { fleettype = 1, valuetype = 2, systemtype = 1, glcode = "1000>100" });
        using (var ledger = JsonDocument.Parse(await client.GetStringAsync("/api/systemledgeraccounts")))
        {
            var row = Assert.Single(ledger.RootElement.EnumerateArray());
            Assert.Equal("1000>100", row.GetProperty("glcode").GetString());
            Assert.Equal("Customers", row.GetProperty("glDescription").GetString());
            Assert.Equal("Own Fleet", row.GetProperty("fleetDescription").GetString());
        }
        using (var accounts = JsonDocument.Parse(await client.GetStringAsync("/api/glaccounts")))
        {
            Assert.Equal("Y", accounts.RootElement[0].GetProperty("bankcard").GetString());
        }

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/systemledgeraccounts?fleettype=1&valuetype=2&systemtype=1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/systemledgeraccounts?fleettype=1&valuetype=2&systemtype=1")).StatusCode);
    }
}
