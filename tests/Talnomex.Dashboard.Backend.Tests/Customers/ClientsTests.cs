using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class ClientsTests(TestApp app)
{
    private async Task<int> ResetAsync(params string[] codes)
    {
        await using var db = app.Db();
        foreach (var table in new[] { "clients", "clients_info", "clientlinkgroup" })
            await db.ExecuteAsync($"DELETE FROM {table} WHERE DEB_CODE IN @Codes", new { Codes = codes });
        await db.ExecuteAsync("DELETE FROM client_age_analysis_links WHERE deb_code IN @Codes; DELETE FROM client_email_contacts WHERE deb_code IN @Codes;", new { Codes = codes });
        await db.ExecuteAsync("DELETE FROM client_age_analysis_groups WHERE group_code = 'CLT-G'");
        return await db.ExecuteScalarAsync<int>("INSERT INTO client_age_analysis_groups (group_code, group_name) VALUES ('CLT-G', 'Grain'); SELECT LAST_INSERT_ID();");
    }

    [Fact]
    public async Task A_client_is_created_read_updated_and_suspended_with_an_audit_trail()
    {
        var groupId = await ResetAsync("CL100");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/clients", new
        {
            debCode = " cl100 ", debName = "Vaal Logistics", creditLimit = 25000, debType = 0,
            linkedAgeGroups = new[] { new { groupId, isDefault = true } },
            emailContacts = new[] { new { email = "ap@vaal.example", contactName = "Ann", roleLabel = "Invoices", isDefaultInvoice = "Y" }, new { email = "fin@vaal.example", contactName = "Fin", roleLabel = "Statements", isDefaultInvoice = "N" } }
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/clients", new { debCode = "CL100", debName = "Again" })).StatusCode);
        Assert.Contains("already exists", await (await client.PostAsJsonAsync("/api/clients/check-code", new { code = " CL100 " })).Content.ReadAsStringAsync());

        using (var detail = JsonDocument.Parse(await client.GetStringAsync("/api/clients/CL100")))
        {
            Assert.Equal("Vaal Logistics", detail.RootElement.GetProperty("debName").GetString());
            Assert.Equal("CLT-G", detail.RootElement.GetProperty("linkedAgeGroups")[0].GetProperty("groupCode").GetString());
            Assert.Equal("ap@vaal.example", detail.RootElement.GetProperty("invoiceEmail").GetString());
            Assert.Equal("fin@vaal.example", detail.RootElement.GetProperty("statementEmail").GetString());
            Assert.Equal("CREATE_CLIENT", detail.RootElement.GetProperty("recentAudits")[0].GetProperty("action").GetString());
        }

        var update = await client.PutAsJsonAsync("/api/clients/CL100", new { debName = "Vaal Freight", creditLimit = 30000, linkedAgeGroupIds = new[] { groupId } });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        using (var audits = JsonDocument.Parse(await client.GetStringAsync("/api/clients/CL100/audits")))
            Assert.Contains(audits.RootElement.EnumerateArray(), a => a.GetProperty("Details").GetString()!.Contains("Name changed from 'Vaal Logistics' to 'Vaal Freight'"));

        using (var toggled = JsonDocument.Parse(await (await client.PutAsync("/api/clients/CL100/toggle-suspend", null)).Content.ReadAsStringAsync()))
            Assert.Equal("Y", toggled.RootElement.GetProperty("suspended").GetString());
        await using var db = app.Db();
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT DEB_SUSPENDED FROM clients_info WHERE DEB_CODE = 'CL100'"));
        Assert.Equal(30000m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITLIMIT FROM clients WHERE DEB_CODE = 'CL100'"));
    }

    [Fact]
    public async Task A_create_or_update_whose_info_row_cannot_be_saved_leaves_the_client_as_it_was()
    {
        await ResetAsync("CL150", "CL151");
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/clients", new { debCode = "CL150", debName = "Karoo Five", creditLimit = 1000 });

        var longName = "The Trustees for the time being of the Karoo Five Family Trust trading as Karoo Five Grain and Livestock Transport";
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsJsonAsync("/api/clients/CL150", new { debName = longName, creditLimit = 5000 })).StatusCode);
        await using var db = app.Db();
        Assert.Equal(1000m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITLIMIT FROM clients WHERE DEB_CODE = 'CL150'"));

        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsJsonAsync("/api/clients", new { debCode = "CL151", debName = longName })).StatusCode);
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM clients WHERE DEB_CODE = 'CL151'"));
    }

    [Fact]
    public async Task A_create_or_update_whose_email_contacts_cannot_be_saved_leaves_the_client_as_it_was()
    {
        await ResetAsync("CL160", "CL161");
        var client = app.CreateClient();
        var ann = new { email = "ap@karoo6.example", contactName = "Ann" };
        await client.PostAsJsonAsync("/api/clients", new { debCode = "CL160", debName = "Karoo Six", creditLimit = 1000, emailContacts = new[] { ann } });

        var team = new { email = "fin@karoo6.example", contactName = "Annelie van der Merwe (Accounts Payable), Johannes Pretorius (Creditors Controller), Thandiwe Nkosi (Financial Manager, Head Office)" };
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsJsonAsync("/api/clients/CL160", new { debName = "Karoo Six", creditLimit = 5000, emailContacts = new object[] { team, ann } })).StatusCode);
        await using var db = app.Db();
        Assert.Equal(1000m, await db.ExecuteScalarAsync<decimal>("SELECT CREDITLIMIT FROM clients WHERE DEB_CODE = 'CL160'"));
        Assert.Equal("ap@karoo6.example", await db.ExecuteScalarAsync<string>("SELECT email FROM client_email_contacts WHERE deb_code = 'CL160'"));

        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsJsonAsync("/api/clients", new { debCode = "CL161", debName = "Karoo Seven", emailContacts = new[] { team } })).StatusCode);
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM clients WHERE DEB_CODE = 'CL161'"));
    }

    [Fact]
    public async Task Replacing_an_account_code_moves_the_client_and_its_links()
    {
        var groupId = await ResetAsync("CL200", "CL201", "CL202");
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/clients", new { debCode = "CL200", debName = "Orange Agri", linkedAgeGroupIds = new[] { groupId } });
        await client.PostAsJsonAsync("/api/clients", new { debCode = "CL202", debName = "Taken" });

        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/clients/CL200/replace-code", new { newCode = "cl202" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/clients/CL200/replace-code", new { newCode = "cl201" })).StatusCode);

        await using var db = app.Db();
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM clients WHERE DEB_CODE = 'CL200'"));
        Assert.Equal("Orange Agri", await db.ExecuteScalarAsync<string>("SELECT DEB_NAME FROM clients_info WHERE DEB_CODE = 'CL201'"));
        Assert.Equal(groupId, await db.ExecuteScalarAsync<int>("SELECT group_id FROM client_age_analysis_links WHERE deb_code = 'CL201'"));
    }

    [Fact]
    public async Task The_address_book_rebuilds_the_legacy_email_columns()
    {
        await ResetAsync("CL300");
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/clients", new { debCode = "CL300", debName = "Karoo Feeds" });

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/clients/upsert-email-contact?code=CL300", new { email = "not-an-address" })).StatusCode);
        await client.PostAsJsonAsync("/api/clients/upsert-email-contact?code=cl300", new { email = "a@karoo.example" });
        var saved = await client.PostAsJsonAsync("/api/clients/upsert-email-contact?code=CL300", new { email = "b@karoo.example", recipientType = "cc" });
        using var body = JsonDocument.Parse(await saved.Content.ReadAsStringAsync());
        var ccId = body.RootElement.GetProperty("contacts").EnumerateArray().Single(c => c.GetProperty("email").GetString() == "b@karoo.example").GetProperty("id").GetInt32();

        await using var db = app.Db();
        Assert.Equal("a@karoo.example", await db.ExecuteScalarAsync<string>("SELECT DEB_INVOICE_EMAIL FROM clients_info WHERE DEB_CODE = 'CL300'"));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/clients/CL300/email-contacts/{ccId}")).StatusCode);
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM client_email_contacts WHERE deb_code = 'CL300'"));
    }
}
