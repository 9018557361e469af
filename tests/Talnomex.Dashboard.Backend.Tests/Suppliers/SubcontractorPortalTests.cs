using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class SubcontractorPortalTests(TestApp app)
{
    private async Task<HttpClient> SignedInAsync(string code, string email, string password)
    {
        await SuppliersTests.ResetSupplierAsync(app, code);
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM subsaccess WHERE emailaddress = @Email; DELETE FROM subwebaccess_resets WHERE email = @Email;
                DELETE FROM loadcons WHERE SUBCODE = @Code; DELETE FROM audittrans WHERE ACCOUNT = @Code;
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES (@Code, 'Portal Haulage', 0);", new { Code = code, Email = email });
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/suppliers/{code}/portal-users", new { email, password })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/subcontractor/auth/login", new { email, password = "wrong" })).StatusCode);

        var login = await client.PostAsJsonAsync("/api/subcontractor/auth/login", new { email = " " + email.ToUpperInvariant(), password });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var body = JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(code, body.GetProperty("account").GetString());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }

    [Fact]
    public async Task A_signed_in_subcontractor_sees_its_own_balance_and_no_one_elses()
    {
        var client = await SignedInAsync("SUBP1", "p1@portal.test", "secret1");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, CREDITAMOUNT, SYSTEMTYPE, BALANCEDUE) VALUES ('CI', 'SP-1', 'SUBP1', '2026-12-02', 1150, 1, 1150);
                INSERT INTO loadcons (LOADCONNO, SUBCODE, REGNO, LOADEDDATE, SINVOICED, SINVSUBT, CANCEL) VALUES (77001, 'SUBP1', 'AB12CD', '2026-12-01', 'Y', 1000, 'N');");

        var overview = JsonDocument.Parse(await client.GetStringAsync("/api/subcontractor/portal/overview?subCode=SUBP1")).RootElement;
        Assert.Equal(1150m, overview.GetProperty("balances").GetProperty("currentBalance").GetDecimal());
        var report = JsonDocument.Parse(await client.GetStringAsync("/api/subcontractor/portal/summary-report?subCode=SUBP1&startDate=2026-12-01&endDate=2026-12-31")).RootElement;
        Assert.Equal(1000m, report.GetProperty("summary").GetProperty("totalTurnoverExcl").GetDecimal());

        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/subcontractor/portal/loads?subCode=OTHER1")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await app.CreateClient().GetAsync("/api/subcontractor/portal/loads?subCode=SUBP1")).StatusCode);
    }

    [Fact]
    public async Task Posted_diesel_invoices_are_deducted_on_the_remittance_and_owed_in_the_portal()
    {
        var portal = await SignedInAsync("SUBP4", "p4@portal.test", "secret4");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE ODERNO IN (77401, 77402); DELETE FROM dieseltranshist WHERE ODERNO IN (77401, 77402);
                INSERT INTO dieseltrans (ODERNO, SUBCODE, HORSEREGNO, ORDERLITER) VALUES (77401, 'SUBP4', 'DP41GP', 50), (77402, 'SUBP4', 'DP42GP', 25);");
        var staff = app.CreateClient();
        foreach (var (orderNo, amount) in new[] { (77401, 1000m), (77402, 500m) })
            Assert.Equal(HttpStatusCode.OK, (await staff.PostAsJsonAsync("/api/invoices/order-subcontractor-invoice", new { orderNo, invoiceAmount = amount, invoiceLiters = 50, invoiceDate = "2026-12-05" })).StatusCode);

        var allocations = JsonDocument.Parse(await staff.GetStringAsync("/api/subcontractor-remittance/allocations?subCode=SUBP4&dueDate=2026-12-31")).RootElement;
        Assert.Equal(2, allocations.GetProperty("dieselInvoices").GetArrayLength());
        var overview = JsonDocument.Parse(await portal.GetStringAsync("/api/subcontractor/portal/overview?subCode=SUBP4")).RootElement;
        Assert.Equal(1500m, overview.GetProperty("balances").GetProperty("fuelBalance").GetDecimal());
    }

    [Fact]
    public async Task A_reset_link_sets_a_new_password_once()
    {
        await SignedInAsync("SUBP2", "p2@portal.test", "secret1");
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/subcontractor/auth/request-password-reset", new { email = "p2@portal.test" })).StatusCode);
        string token;
        await using (var db = app.Db())
            token = await db.ExecuteScalarAsync<string>("SELECT token FROM subwebaccess_resets WHERE email = 'p2@portal.test' ORDER BY id DESC LIMIT 1");

        var confirm = new { email = "p2@portal.test", token, newPassword = "fresh99" };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/subcontractor/auth/confirm-reset-password", confirm)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/subcontractor/auth/confirm-reset-password", confirm)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/subcontractor/auth/login", new { email = "p2@portal.test", password = "fresh99" })).StatusCode);
    }

    [Fact]
    public async Task A_reset_mail_does_not_link_to_the_host_the_request_names()
    {
        var email = $"p5{Guid.NewGuid():N}@portal.test";
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME, MAILSERVER, MAILSERVERPORT, MAILSERVERSSL, emailaddress) VALUES ('Portal Haulage', '127.0.0.1', 2525, 'N', 'ops@portal.test');
                INSERT INTO subsaccess (emailaddress, password, resetpassword) VALUES (@Email, 'x', 'N');", new { Email = email });
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Host = "portal.example";

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/subcontractor/auth/request-password-reset", new { email })).StatusCode);

        var mail = Directory.GetFiles("/tmp/talnomex-smtp/new").Select(f => File.ReadAllText(f).ReplaceLineEndings("\n").Replace("=\n", "")).Single(m => m.Contains(email));
        Assert.Contains("Your Reset Token", mail);
        Assert.DoesNotContain("portal.example", mail);
    }

    [Fact]
    public async Task A_document_is_queued_only_for_the_subcontractors_own_load()
    {
        var client = await SignedInAsync("SUBP3", "p3@portal.test", "secret1");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM document_ingestion_queue WHERE subcode = 'SUBP3';
                INSERT INTO loadcons (LOADCONNO, SUBCODE, LOADEDDATE, OFFLOADEDDATE, LOADED, OFFLOADED, CANCEL) VALUES (77003, 'SUBP3', '2026-12-01', '2026-12-02', 'Y', 'Y', 'N'), (77004, 'OTHER3', '2026-12-01', '2026-12-02', 'Y', 'Y', 'N');");

        MultipartFormDataContent Form(int loadconNo) => new()
        {
            { new StringContent("SUBP3"), "subCode" }, { new StringContent(loadconNo.ToString()), "loadconNo" },
            { new StringContent("SI-77"), "subInvoiceNo" }, { new ByteArrayContent("%PDF-1.4 pod"u8.ToArray()), "file", "pod 1.pdf" }
        };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/subcontractor/submit-documents", Form(77004))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/subcontractor/submit-documents", Form(77003))).StatusCode);

        var loads = JsonDocument.Parse(await client.GetStringAsync("/api/subcontractor/loads-for-submission?subCode=SUBP3")).RootElement;
        var load = Assert.Single(loads.EnumerateArray());
        Assert.Equal("pod1.pdf", load.GetProperty("UploadedFileName").GetString());
        Assert.Equal("SI-77", load.GetProperty("ExtractedInvoiceNo").GetString());
    }
}
