using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.MaintenancePlanning;

[Collection("app")]
public class MaintenanceBudgetTests(TestApp app)
{
    private HttpClient SignedIn(string user)
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken(user, "", TestApp.DatabaseName));
        return client;
    }

    [Fact]
    public async Task A_months_budget_is_saved_then_changed_and_measured_against_approved_order_spend()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM maintbudget; DELETE FROM purchorder; DELETE FROM jobcards; INSERT IGNORE INTO workemail (SLNCODE) VALUES ('U1');
                INSERT INTO purchorder (ORDERNO, approved, approveddate, TOTALCOSTEXCL) VALUES (1, 'Y', '2025-01-15', 900), (2, 'Y', '2025-01-20', 400), (3, 'N', '2025-01-20', 5000), (4, 'Y', '2025-02-01', 50);
                INSERT INTO jobcards (JOBCARDNO, ORDERNO, JOBCARDDATE, JOBCARDCANCEL) VALUES (10, 4, '2025-02-28', 'N');");
        var client = SignedIn("U1");

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/maintenance-budget", new { period = 202501, budget = 1000m, addedBy = "U1" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/maintenance-budget", new { period = 202501, budget = 1200m, addedBy = "U1" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/maintenance-budget", new { period = 202502, budget = 100m })).StatusCode);

        var budgets = (await client.GetFromJsonAsync<JsonElement>("/api/maintenance-budget")).EnumerateArray().ToList();
        Assert.Equal(new[] { 202502, 202501 }, budgets.Select(b => b.GetProperty("period").GetInt32()));
        var january = budgets[1];
        Assert.Equal(1200m, january.GetProperty("budget").GetDecimal());
        Assert.Equal(1300m, january.GetProperty("totalSpent").GetDecimal());
        Assert.Equal(-100m, january.GetProperty("remaining").GetDecimal());
        Assert.Equal("OVER BUDGET", january.GetProperty("status").GetString());
        Assert.Equal("U1", january.GetProperty("addedBy").GetString());
        Assert.Equal(50m, budgets[0].GetProperty("totalSpent").GetDecimal());
        Assert.Equal("UNDER BUDGET", budgets[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task Saving_and_deleting_need_a_valid_period_and_the_users_budget_rights()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM maintbudget; DELETE FROM workemail;
                INSERT INTO maintbudget (period, budget) VALUES (202503, 500);
                INSERT INTO workemail (SLNCODE, access_setup_maint_budget, access_delete_maint_budget) VALUES ('NOSET', 0, NULL), ('NODEL', 1, 0), ('MBDEL', 1, 1);");
        var client = SignedIn("MBDEL");
        var noSet = SignedIn("NOSET");

        Assert.Equal(HttpStatusCode.BadRequest, (await noSet.PostAsJsonAsync("/api/maintenance-budget", new { period = 202513, budget = 1m })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await noSet.PostAsJsonAsync("/api/maintenance-budget", new { period = 202503, budget = -1m })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await noSet.PostAsJsonAsync("/api/maintenance-budget", new { period = 202503, budget = 1m, addedBy = "NOSET" })).StatusCode);
        // Deleting falls back to the right to set budgets.
        Assert.Equal(HttpStatusCode.Forbidden, (await noSet.DeleteAsync("/api/maintenance-budget/202503")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SignedIn("NODEL").DeleteAsync("/api/maintenance-budget/202503")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/maintenance-budget/202503")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/maintenance-budget/202503")).StatusCode);
    }

    [Fact]
    public async Task Saving_or_deleting_a_budget_needs_a_signed_in_user()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM maintbudget; INSERT INTO maintbudget (period, budget) VALUES (202504, 10);");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/maintenance-budget", new { period = 202504, budget = 20m })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.DeleteAsync("/api/maintenance-budget/202504")).StatusCode);
    }
}
