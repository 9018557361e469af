using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.AssetsFleet;

[Collection("app")]
public class AssetTransactionsTests(TestApp app)
{
    private const string Api = "/api/asset-transactions";

    private static object Journal(decimal debit, decimal credit, string? status = null) => new
    {
        journalDate = "2026-03-10", period = 3, financialYear = 2026, regNo = "jnl1gp", journalType = "Depreciation",
        totalDebit = debit, totalCredit = credit, status,
        lines = new[] { new { lineNo = 1, glAccount = "5000", debit, credit = 0m }, new { lineNo = 2, glAccount = "6000", debit = 0m, credit } }
    };

    [Fact]
    public async Task Journal_posts_only_in_balance_and_is_locked_once_posted()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM asset_financial_journal_lines; DELETE FROM asset_financial_journals;");
        var client = app.CreateClient();

        var created = await (await client.PostAsJsonAsync($"{Api}/financial-journals", Journal(100, 90))).Content.ReadFromJsonAsync<JsonElement>();
        int id = created.GetProperty("journalId").GetInt32();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Api}/financial-journals/{id}/post", null)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"{Api}/financial-journals/{id}", Journal(90, 90))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Api}/financial-journals/{id}/post", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Api}/financial-journals/{id}", Journal(50, 50))).StatusCode);

        var list = await client.GetFromJsonAsync<JsonElement>($"{Api}/financial-journals?startDate=2026-03-01&endDate=2026-03-31&regNo=JNL1GP");
        Assert.Equal(1, list.GetProperty("summary").GetProperty("postedCount").GetInt32());
        Assert.Equal(90m, list.GetProperty("summary").GetProperty("totalDebit").GetDecimal());
        var detail = await client.GetFromJsonAsync<JsonElement>($"{Api}/financial-journals/{id}");
        Assert.Equal(2, detail.GetProperty("lines").GetArrayLength());
    }

    [Fact]
    public async Task A_journal_created_as_posted_must_balance_and_names_who_posted_it()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM asset_financial_journal_lines; DELETE FROM asset_financial_journals;");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Code", "CLERK1");

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Api}/financial-journals", Journal(100, 90, "Posted"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/financial-journals", Journal(90, 90, "Posted"))).StatusCode);

        await using (var db = app.Db())
            Assert.Equal("Posted CLERK1 1", await db.ExecuteScalarAsync<string>("SELECT GROUP_CONCAT(CONCAT_WS(' ', Status, PostedBy, PostedDate IS NOT NULL)) FROM asset_financial_journals"));
    }

    [Fact]
    public async Task A_draft_updated_to_posted_must_balance_and_names_who_posted_it()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM asset_financial_journal_lines; DELETE FROM asset_financial_journals;");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Code", "CLERK2");
        var created = await (await client.PostAsJsonAsync($"{Api}/financial-journals", Journal(100, 90))).Content.ReadFromJsonAsync<JsonElement>();
        int id = created.GetProperty("journalId").GetInt32();

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Api}/financial-journals/{id}", Journal(100, 90, "Posted"))).StatusCode);
        await using (var db = app.Db())
            Assert.Equal("Draft", await db.ExecuteScalarAsync<string>("SELECT Status FROM asset_financial_journals"));
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"{Api}/financial-journals/{id}", Journal(90, 90, "Posted"))).StatusCode);

        await using (var db = app.Db())
            Assert.Equal("Posted CLERK2 1", await db.ExecuteScalarAsync<string>("SELECT CONCAT_WS(' ', Status, PostedBy, PostedDate IS NOT NULL) FROM asset_financial_journals"));
    }

    [Fact]
    public async Task Shift_handovers_are_listed_with_their_distance_and_defects()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM asset_shift_changes;");
        var client = app.CreateClient();

        await client.PostAsJsonAsync($"{Api}/shift-changes", new { shiftDate = "2026-03-01", shiftTime = "06:00:00", regNo = "SHF1GP", startKm = 1000, endKm = 1200, distanceKm = 200, incomingDriverName = "Sipho" });
        await client.PostAsJsonAsync($"{Api}/shift-changes", new { shiftDate = "2026-03-02", regNo = "SHF1GP", startKm = 1200, endKm = 1500, distanceKm = 300, defectsReported = "Cracked mirror" });

        var list = await client.GetFromJsonAsync<JsonElement>($"{Api}/shift-changes?startDate=2026-03-01&endDate=2026-03-31&regNo=shf1gp");
        var summary = list.GetProperty("summary");
        Assert.Equal(2, summary.GetProperty("totalCount").GetInt32());
        Assert.Equal(500, summary.GetProperty("totalDistanceKm").GetInt32());
        Assert.Equal(1, summary.GetProperty("withDefectsCount").GetInt32());
        Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>($"{Api}/shift-changes?startDate=2026-03-01&endDate=2026-03-31&driver=sip")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Checklist_batch_marks_and_clears_days_that_the_fleet_matrix_counts()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM dailychecklist; DELETE FROM truckinfo; DELETE FROM trailerainfo;
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO) VALUES ('CHK1GP', 'C1');");
        var client = app.CreateClient();

        await client.PostAsJsonAsync($"{Api}/daily-checklists/batch-save", new { regNo = "chk1gp", dates = new[] { "2026-02-02", "2026-02-03", "2026-02-04" }, action = "complete" });
        await client.PostAsJsonAsync($"{Api}/daily-checklists/batch-save", new { regNo = "CHK1GP", dates = new[] { "2026-02-04" }, action = "clear" });

        var matrix = await client.GetFromJsonAsync<JsonElement>($"{Api}/daily-checklists/fleet-compliance-matrix?year=2026&month=2");
        var row = Assert.Single(matrix.GetProperty("matrix").EnumerateArray());
        Assert.Equal(2, row.GetProperty("completedCount").GetInt32());
        Assert.Equal(26, row.GetProperty("missingCount").GetInt32());
        Assert.True(row.GetProperty("dailyStatus").GetProperty("3").GetBoolean());
        Assert.False(row.GetProperty("dailyStatus").GetProperty("4").GetBoolean());
    }

    [Fact]
    public async Task A_checklist_of_a_long_registration_is_numbered_from_it()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM dailychecklist WHERE REGNO = 'AF628727GP';");
        var saved = await app.CreateClient().PostAsJsonAsync($"{Api}/daily-checklists/batch-save", new { regNo = "af628727gp", dates = new[] { "2026-02-05" }, action = "complete" });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        await using (var db = app.Db())
            Assert.Equal("CL-AF628727GP-20260205", await db.ExecuteScalarAsync<string>("SELECT CLNUMBER FROM dailychecklist WHERE REGNO = 'AF628727GP'"));
    }

    [Fact]
    public async Task Every_shift_type_the_lookups_offer_can_be_saved()
    {
        var client = app.CreateClient();
        var lookups = await client.GetFromJsonAsync<JsonElement>($"{Api}/shift-changes/lookups");
        foreach (var type in lookups.GetProperty("shiftTypes").EnumerateArray())
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/shift-changes", new { shiftDate = "2026-04-01", regNo = "SHF2GP", shiftType = type.GetString() })).StatusCode);
    }

    [Fact]
    public async Task A_journal_of_a_long_registration_is_numbered_from_it()
    {
        var created = await (await app.CreateClient().PostAsJsonAsync($"{Api}/financial-journals", new { journalDate = "2026-03-11", regNo = "kcb123456zdgp" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.StartsWith("JNL-KCB123456ZDGP-", created.GetProperty("journalNo").GetString());
    }
}
