using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class SuppliersTests(TestApp app)
{
    internal static async Task ResetSupplierAsync(TestApp app, string code)
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM subgeneralinfo WHERE CRNUMBER = @Code; DELETE FROM supplier_bank_approvals WHERE crnumber = @Code;
            DELETE FROM subsemail WHERE SUBCODE = @Code; DELETE FROM subscompany WHERE subscode = @Code;
            DELETE FROM supplier_age_analysis_links WHERE crnumber = @Code; DELETE FROM sublinkgroup WHERE crnumber = @Code;", new { Code = code });
    }

    private HttpClient Staff(string userCode)
    {
        var client = app.CreateClient();
        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken(userCode, userCode + "@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private static async Task<JsonElement> GetJsonAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task New_bank_details_wait_for_an_approver_before_they_are_applied()
    {
        await ResetSupplierAsync(app, "SUPT1");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM workemail WHERE SLNCODE IN ('BANKMGR', 'CLERK1');
                INSERT INTO workemail (SLNCODE, SLNNAME, access_approve_banking_details) VALUES ('BANKMGR', 'Manager', 1), ('CLERK1', 'Clerk', 0);");
        var clerk = Staff("CLERK1");

        var created = await clerk.PostAsJsonAsync("/api/suppliers", new
        {
            subTypes = 0, crNumber = "supt1", crName = "Test Haulage", paymentTerms = 30,
            bankName = "FNB", branchCode = "250655", accountNo = "111",
            emails = new[] { new { mailType = 1, mailName = "Ops", mailAddress = "ops@haulage.test" } }
        });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await clerk.PostAsJsonAsync("/api/suppliers", new { subTypes = 0, crNumber = "SUPT1", crName = "Again" })).StatusCode);

        var supplier = await GetJsonAsync(clerk, "/api/suppliers/SUPT1");
        Assert.Equal("TEST HAULAGE", supplier.GetProperty("crName").GetString());
        Assert.Equal("", supplier.GetProperty("accountNo").GetString());
        var pending = supplier.GetProperty("pendingBankApproval");
        Assert.Equal("111", pending.GetProperty("newAccountNo").GetString());
        var id = pending.GetProperty("id").GetInt32();
        Assert.Single((await GetJsonAsync(clerk, "/api/suppliers/SUPT1/emails")).EnumerateArray());

        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.PostAsJsonAsync($"/api/suppliers/banking-approvals/{id}/approve", new { notes = "ok" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Staff("BANKMGR").PostAsJsonAsync($"/api/suppliers/banking-approvals/{id}/approve", new { notes = "ok" })).StatusCode);
        supplier = await GetJsonAsync(clerk, "/api/suppliers/SUPT1");
        Assert.Equal("111", supplier.GetProperty("accountNo").GetString());
        Assert.Equal(JsonValueKind.Null, supplier.GetProperty("pendingBankApproval").ValueKind);

        // A later change by the clerk keeps the approved account and queues the new one.
        var updated = await clerk.PutAsJsonAsync("/api/suppliers/SUPT1", new { subTypes = 0, crName = "Test Haulage", bankName = "ABSA", branchCode = "632005", accountNo = "222" });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        supplier = await GetJsonAsync(clerk, "/api/suppliers/SUPT1");
        Assert.Equal("111", supplier.GetProperty("accountNo").GetString());
        Assert.Equal("222", supplier.GetProperty("pendingBankApproval").GetProperty("newAccountNo").GetString());
    }

    [Fact]
    public async Task Two_reviewers_deciding_one_banking_request_at_once_decide_it_once()
    {
        await ResetSupplierAsync(app, "SUPT4");
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM workemail WHERE SLNCODE IN ('BANKMGR', 'BANKMGR2');
            INSERT INTO workemail (SLNCODE, SLNNAME, access_approve_banking_details) VALUES ('BANKMGR', 'Manager', 1), ('BANKMGR2', 'Second Manager', 1);
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('SUPT4', 'Review Haulage', 0);");

        for (var i = 0; i < 10; i++)
        {
            var id = await db.ExecuteScalarAsync<int>(@"UPDATE subgeneralinfo SET ACCOUNTNO = 'OLD' WHERE CRNUMBER = 'SUPT4';
                INSERT INTO supplier_bank_approvals (crnumber, new_bankname, new_accountno, status, requested_at) VALUES ('SUPT4', 'FNB', 'NEW', 'PENDING', NOW());
                SELECT LAST_INSERT_ID();");
            var answers = await Task.WhenAll(
                Staff("BANKMGR").PostAsJsonAsync($"/api/suppliers/banking-approvals/{id}/approve", new { notes = "ok" }),
                Staff("BANKMGR2").PostAsJsonAsync($"/api/suppliers/banking-approvals/{id}/reject", new { notes = "no" }));
            var decided = Assert.Single(answers, a => a.StatusCode == HttpStatusCode.OK);
            Assert.True(JsonDocument.Parse(await decided.Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
            var status = await db.ExecuteScalarAsync<string>("SELECT status FROM supplier_bank_approvals WHERE id = @Id", new { Id = id });
            Assert.Equal(status == "APPROVED" ? "NEW" : "OLD", await db.ExecuteScalarAsync<string>("SELECT ACCOUNTNO FROM subgeneralinfo WHERE CRNUMBER = 'SUPT4'"));
        }
    }

    [Fact]
    public async Task A_depot_price_arrangement_is_replaced_not_repeated_and_charges_cost_plus_the_custom_price()
    {
        await SuppliersTests.ResetSupplierAsync(app, "SUPT3");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM subsdepotprice WHERE crnumber = 'SUPT3'; DELETE FROM depot_price_list WHERE DEPOTCODE = 9071; DELETE FROM diesel_depots WHERE DEPOTCODE = 9071;
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (9071, 'Test Depot');
                INSERT INTO depot_price_list (DEPOTCODE, FROMDATE, COSTPRICE) VALUES (9071, '2026-01-01', 20.50), (9071, '2026-06-01', 21.75);
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('SUPT3', 'Depot Haulage', 0);");
        var client = app.CreateClient();

        await client.PostAsJsonAsync("/api/suppliers/SUPT3/depot-arrangements", new { depotCode = 9071, priceType = 2, customPrice = 0.25m });
        var response = await client.PostAsJsonAsync("/api/suppliers/SUPT3/depot-arrangements", new { depotCode = 9071, priceType = 2, customPrice = 0.50m });
        var arrangement = Assert.Single(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.EnumerateArray());
        Assert.Equal(21.75m, arrangement.GetProperty("costPrice").GetDecimal());
        Assert.Equal(22.25m, arrangement.GetProperty("effectiveChargePrice").GetDecimal());
    }

    [Fact]
    public async Task A_portal_user_is_linked_to_the_supplier_and_switches_portal_access_on()
    {
        await ResetSupplierAsync(app, "SUPT2");
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM subsaccess WHERE emailaddress = 'pat@haulage.test'; INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES, subwebaccess) VALUES ('SUPT2', 'Portal Haulage', 0, 'N');");
        var client = app.CreateClient();

        var response = await client.PostAsJsonAsync("/api/suppliers/SUPT2/portal-users", new { email = "Pat@Haulage.test", contactName = "Pat", password = "secret1" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Y", body.GetProperty("portalAccessStatus").GetString());
        var user = Assert.Single(body.GetProperty("users").EnumerateArray());
        Assert.Equal("pat@haulage.test", user.GetProperty("email").GetString());

        await using var check = app.Db();
        var hash = await check.ExecuteScalarAsync<string>("SELECT password FROM subsaccess WHERE emailaddress = 'pat@haulage.test'");
        Assert.True(PasswordHasherService.VerifyPassword("secret1", hash, out _));
    }
}
