using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.NonConformance;

[Collection("app")]
public class NonConformanceTests(TestApp app)
{
    private const string Api = "/api/nonconformance";

    private async Task ResetAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"
            DELETE FROM ainumber; DELETE FROM airegister; DELETE FROM airegisterfrom; DELETE FROM ainoncom;
            DELETE FROM aicause; DELETE FROM airisk; DELETE FROM aiactions; DELETE FROM aicorrect; DELETE FROM aireview;
            DELETE FROM aivehicles; DELETE FROM aiemployees; DELETE FROM aicompanies; DELETE FROM aicosts;
            DELETE FROM aicostfiles; DELETE FROM aiassessor; DELETE FROM aitypes; DELETE FROM aicosttypes;
            DELETE FROM sites; DELETE FROM subgeneralinfo;
            INSERT INTO sites (CODE, DESCRIPTION) VALUES (1, 'DEPOT NORTH');
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('999999', 'OWN FLEET CO');
            INSERT INTO aitypes (`NO`, `NAME`) VALUES (1, 'SPEEDING'), (2, 'FATIGUE');
            INSERT INTO aicosttypes (AUTONO, DESCRIPTION) VALUES (1, 'REPAIRS');");
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static async Task<int> CreateAsync(HttpClient client, object request) =>
        (await JsonAsync(await client.PostAsJsonAsync(Api, request))).GetProperty("id").GetInt32();

    [Fact]
    public async Task Capture_numbers_each_month_from_one_and_the_detail_reads_back_sections_and_children()
    {
        await ResetAsync();
        var client = app.CreateClient();

        var first = await JsonAsync(await client.PostAsJsonAsync(Api, new { title = "Truck rolled", aiDate = "2024-03-05", aiTime = "14:30", ncrAccident = "Y", siteNo = 1, aiCauseType = 1, nonConformanceText = "Rolled into a wall" }));
        var second = await JsonAsync(await client.PostAsJsonAsync(Api, new { title = "Near miss", aiDate = "2024-03-20" }));
        var april = await JsonAsync(await client.PostAsJsonAsync(Api, new { title = "Spill", aiDate = "2024-04-02" }));
        Assert.Equal("001/03/2024", first.GetProperty("ncrNo").GetString());
        Assert.Equal("002/03/2024", second.GetProperty("ncrNo").GetString());
        Assert.Equal("001/04/2024", april.GetProperty("ncrNo").GetString());

        int id = first.GetProperty("id").GetInt32();
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/vehicles", new { truckReg = "ABC123GP", subCode = "999999" }));

        var detail = await JsonAsync(await client.GetAsync($"{Api}/{id}"));
        Assert.Equal("14:30:00", detail.GetProperty("aiTime").GetString());
        Assert.Equal("DEPOT NORTH", detail.GetProperty("siteName").GetString());
        Assert.Equal("SPEEDING", detail.GetProperty("causeName").GetString());
        Assert.Equal("Rolled into a wall", detail.GetProperty("nonConformance").GetProperty("description").GetString());
        Assert.Equal("OWN FLEET CO", detail.GetProperty("vehicles")[0].GetProperty("subName").GetString());
    }

    [Fact]
    public async Task Close_out_moves_the_record_between_the_status_tabs_and_reopen_brings_it_back()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Tyre burst", aiDate = "2024-05-01", ncrIncident = "Y" });

        async Task<int[]> Tab(string tab) => (await JsonAsync(await client.GetAsync($"{Api}?statusTab={tab}")))
            .GetProperty("data").EnumerateArray().Select(r => r.GetProperty("autoNo").GetInt32()).ToArray();

        Assert.Equal([id], await Tab("active"));

        await JsonAsync(await client.PutAsJsonAsync($"{Api}/{id}", new { title = "Tyre burst", aiDate = "2024-05-01", ncrIncident = "Y", closedOff = "Y" }));
        Assert.Equal([id], await Tab("closed"));
        Assert.Empty(await Tab("active"));
        await using (var db = app.Db())
            Assert.Equal(DateTime.Today, await db.ExecuteScalarAsync<DateTime>("SELECT CODATE FROM airegister WHERE AUTONO = @id", new { id }));

        await JsonAsync(await client.PutAsJsonAsync($"{Api}/{id}", new { title = "Tyre burst", aiDate = "2024-05-01", ncrIncident = "Y", closedOff = "Y", toBeReviewed = "Y" }));
        Assert.Equal([id], await Tab("review"));
        Assert.Empty(await Tab("closed"));

        await JsonAsync(await client.PostAsync($"{Api}/{id}/reopen", null));
        Assert.Equal([id], await Tab("active"));
    }

    [Fact]
    public async Task Review_report_flags_overdue_reviews_and_a_review_ncr_is_linked_to_its_original()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Load shift", aiDate = "2024-06-10", aiTime = "08:15", ncrNcr = "Y", aiCauseType = 2 });
        await JsonAsync(await client.PutAsJsonAsync($"{Api}/{id}", new
        {
            title = "Load shift", aiDate = "2024-06-10", aiTime = "08:15", ncrNcr = "Y", aiCauseType = 2, closedOff = "Y",
            toBeReviewed = "Y", toBeReviewedDate = DateTime.Today.AddDays(-3), correctiveActionsText = "Straps replaced"
        }));

        var report = await JsonAsync(await client.GetAsync($"{Api}/review-report"));
        var item = Assert.Single(report.GetProperty("items").EnumerateArray());
        Assert.Equal("08:15:00", item.GetProperty("aiTime").GetString());
        Assert.Equal("overdue", item.GetProperty("urgencyStatus").GetString());
        Assert.Equal("Overdue (3d)", item.GetProperty("statusText").GetString());
        Assert.Equal("Straps replaced", item.GetProperty("correctiveActionText").GetString());
        Assert.Equal(1, report.GetProperty("totals").GetProperty("overdueCount").GetInt32());

        var review = await JsonAsync(await client.PostAsync($"{Api}/{id}/create-review-ncr", null));
        int newId = review.GetProperty("newAutoNo").GetInt32();
        var detail = await JsonAsync(await client.GetAsync($"{Api}/{newId}"));
        Assert.Equal("REV : Load shift", detail.GetProperty("title").GetString());
        Assert.Equal("Y", detail.GetProperty("ncrNcr").GetString());
        Assert.Equal(2, detail.GetProperty("aiCauseType").GetInt32());
        Assert.Equal(id, Assert.Single(detail.GetProperty("linkedNcrs").EnumerateArray()).GetProperty("fromNcr").GetInt32());
        Assert.Equal(newId.ToString(), (await JsonAsync(await client.GetAsync($"{Api}/{id}"))).GetProperty("toNcr").GetString());
    }

    [Fact]
    public async Task Types_cost_report_classifies_the_flags_and_sums_the_cost_lines_per_type()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int accident = await CreateAsync(client, new { title = "Collision", aiDate = "2024-07-01", ncrAccident = "Y" });
        int incidentNcr = await CreateAsync(client, new { title = "Gate damage", aiDate = "2024-07-02", ncrIncident = "Y", ncrNcr = "Y" });
        await CreateAsync(client, new { title = "Outside range", aiDate = "2024-09-01", ncrAccident = "Y" });
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{accident}/costs", new { costType = 1, description = "Panel", amountExcl = 1000 }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{accident}/costs", new { costType = 1, description = "Tow", amountExcl = 500 }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{incidentNcr}/costs", new { costType = 1, description = "Gate", amountExcl = 200 }));

        var totals = (await JsonAsync(await client.GetAsync($"{Api}/types-cost-report?dateFrom=2024-07-01&dateTo=2024-07-31"))).GetProperty("totals");
        Assert.Equal(2, totals.GetProperty("totalRecords").GetInt32());
        Assert.Equal(1, totals.GetProperty("totalAccidents").GetInt32());
        Assert.Equal(1500m, totals.GetProperty("totalAccidentCost").GetDecimal());
        Assert.Equal(1, totals.GetProperty("totalIncidentNcrs").GetInt32());
        Assert.Equal(200m, totals.GetProperty("totalIncidentNcrCost").GetDecimal());
        Assert.Equal(850m, totals.GetProperty("avgCostPerRecord").GetDecimal());
    }

    [Fact]
    public async Task Types_cost_report_counts_a_cost_line_once_when_the_record_has_two_companies()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Jack-knife", aiDate = "2024-07-08", ncrAccident = "Y" });
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/costs", new { costType = 1, description = "Recovery", amountExcl = 700 }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/companies", new { subCode = "999999" }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/companies", new { subCode = "123456" }));

        var report = await JsonAsync(await client.GetAsync($"{Api}/types-cost-report?dateFrom=2024-07-01&dateTo=2024-07-31"));
        Assert.Equal(700m, report.GetProperty("totals").GetProperty("totalCost").GetDecimal());
        Assert.Equal(700m, report.GetProperty("totals").GetProperty("totalAccidentCost").GetDecimal());
        Assert.Equal(700m, Assert.Single(report.GetProperty("summaries").EnumerateArray()).GetProperty("cost").GetDecimal());
    }

    [Fact]
    public async Task Severity_cost_report_counts_each_cost_line_once_when_the_record_has_two_vehicles()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Rollover", aiDate = "2024-07-03", aiType = 1, ncrAccident = "Y" });
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/costs", new { costType = 1, description = "Panel", amountExcl = 1000 }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/costs", new { costType = 1, description = "Tow", amountExcl = 200 }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/vehicles", new { truckReg = "ABC1GP", subCode = "999999" }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/vehicles", new { truckReg = "ABC2GP", subCode = "999999" }));

        var report = await JsonAsync(await client.GetAsync($"{Api}/severity-cost-report?dateFrom=2024-07-01&dateTo=2024-07-31"));
        Assert.Equal(1200m, report.GetProperty("totals").GetProperty("totalCost").GetDecimal());
        Assert.Equal(1200m, report.GetProperty("summaries")[0].GetProperty("cost").GetDecimal());
    }

    [Fact]
    public async Task Severity_cost_report_counts_a_cost_line_once_when_the_record_has_two_companies()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Jack-knife", aiDate = "2024-07-08", aiType = 1, ncrAccident = "Y" });
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/costs", new { costType = 1, description = "Recovery", amountExcl = 700 }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/companies", new { subCode = "999999" }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/companies", new { subCode = "123456" }));

        var report = await JsonAsync(await client.GetAsync($"{Api}/severity-cost-report?dateFrom=2024-07-01&dateTo=2024-07-31"));
        Assert.Equal(700m, report.GetProperty("totals").GetProperty("totalCost").GetDecimal());
        Assert.Equal(700m, report.GetProperty("totals").GetProperty("majorCost").GetDecimal());
        Assert.Equal(700m, Assert.Single(report.GetProperty("summaries").EnumerateArray()).GetProperty("avgCostPerAi").GetDecimal());
    }

    [Fact]
    public async Task Register_report_groups_by_cause_with_open_and_closed_counts()
    {
        await ResetAsync();
        var client = app.CreateClient();
        await CreateAsync(client, new { title = "A", aiDate = "2024-08-01", aiCauseType = 1 });
        int closed = await CreateAsync(client, new { title = "B", aiDate = "2024-08-02", aiCauseType = 1 });
        await CreateAsync(client, new { title = "C", aiDate = "2024-08-03", aiCauseType = 2 });
        await JsonAsync(await client.PutAsJsonAsync($"{Api}/{closed}", new { title = "B", aiDate = "2024-08-02", aiCauseType = 1, closedOff = "Y" }));

        var report = await JsonAsync(await client.GetAsync($"{Api}/register-report?reportType=2&dimension=1"));
        var groups = report.GetProperty("groups").EnumerateArray().ToDictionary(g => g.GetProperty("groupTitle").GetString()!);
        Assert.Equal(2, groups["1 - SPEEDING"].GetProperty("totalCount").GetInt32());
        Assert.Equal(1, groups["1 - SPEEDING"].GetProperty("closedCount").GetInt32());
        Assert.Equal(1, groups["2 - FATIGUE"].GetProperty("openCount").GetInt32());
        Assert.Equal(33.3m, report.GetProperty("totals").GetProperty("resolutionRatePct").GetDecimal());
    }

    [Fact]
    public async Task Register_report_counts_a_record_and_its_costs_once_when_it_has_two_vehicles()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Reversed into gate", aiDate = "2024-08-04", aiCauseType = 1 });
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/costs", new { costType = 1, description = "Gate", amountExcl = 300 }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/vehicles", new { truckReg = "REG1GP", subCode = "999999" }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/vehicles", new { truckReg = "REG2GP", subCode = "999999" }));

        var report = await JsonAsync(await client.GetAsync($"{Api}/register-report?reportType=2&dimension=1"));
        var totals = report.GetProperty("totals");
        Assert.Equal(1, totals.GetProperty("totalRecords").GetInt32());
        Assert.Equal(300m, totals.GetProperty("totalCostExcl").GetDecimal());
        var group = Assert.Single(report.GetProperty("groups").EnumerateArray());
        Assert.Equal(1, group.GetProperty("totalCount").GetInt32());
        Assert.Equal(300m, group.GetProperty("totalCostExcl").GetDecimal());
    }

    [Fact]
    public async Task Cost_report_titles_by_the_flags_and_takes_only_billed_assessors()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Fuel spill", aiDate = "2024-07-05", ncrIncident = "Y", ncrNcr = "Y" });
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/costs", new { costType = 1, description = "Clean-up", amountExcl = 400, quoteNo = "Q1" }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/assessors", new { reason = "Billed", billed = "Y", amountExcl = 150, invoiceNo = "A1" }));
        await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/assessors", new { reason = "Not billed", billed = "N", amountExcl = 999, invoiceNo = "A2" }));

        var report = await JsonAsync(await client.GetAsync($"{Api}/{id}/cost-report"));
        Assert.Equal("INCIDENT / NCR REPORT", report.GetProperty("reportTitle").GetString());
        Assert.Equal("IR # : ", report.GetProperty("reportNumberLabel").GetString());
        Assert.Equal(2, report.GetProperty("costItems").GetArrayLength());
        Assert.Equal(400m, report.GetProperty("totals").GetProperty("quotationAmount").GetDecimal());
        Assert.Equal(150m, report.GetProperty("totals").GetProperty("invoiceAmount").GetDecimal());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/{id + 100}/cost-report")).StatusCode);
    }

    [Fact]
    public async Task An_invoice_scan_flags_its_cost_until_the_last_scan_is_deleted()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Scan", aiDate = "2024-07-06" });
        int costId = (await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/costs", new { costType = 1, amountExcl = 10 }))).GetProperty("costId").GetInt32();

        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent("%PDF-1.4 invoice"u8.ToArray()), "file", "Invoice_2231.pdf" },
            { new StringContent("2"), "fileType" }
        };
        var upload = await JsonAsync(await client.PostAsync($"{Api}/costs/{costId}/files", form));
        Assert.Equal("Invoice_2231", upload.GetProperty("fileDisplayName").GetString());

        await using var db = app.Db();
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT INVOICEDSCANNED FROM aicosts WHERE AUTOINC = @costId", new { costId }));
        var download = await client.GetAsync($"{Api}/costs/files/{upload.GetProperty("autoNo").GetInt32()}/download");
        Assert.Equal("%PDF-1.4 invoice", await download.Content.ReadAsStringAsync());

        await JsonAsync(await client.DeleteAsync($"{Api}/costs/files/{upload.GetProperty("autoNo").GetInt32()}"));
        Assert.Equal("N", await db.ExecuteScalarAsync<string>("SELECT INVOICEDSCANNED FROM aicosts WHERE AUTOINC = @costId", new { costId }));
    }

    [Fact]
    public async Task Sub_principle_patch_stores_the_posted_flag_and_a_used_cause_type_cannot_be_deleted()
    {
        await ResetAsync();
        var client = app.CreateClient();
        int id = await CreateAsync(client, new { title = "Sub", aiDate = "2024-07-07", aiCauseType = 1 });
        int compId = (await JsonAsync(await client.PostAsJsonAsync($"{Api}/{id}/companies", new { subCode = "999999" }))).GetProperty("id").GetInt32();

        await JsonAsync(await client.PatchAsJsonAsync($"{Api}/{id}/companies/{compId}/subprinciple", new { subPrinciple = "Y" }));
        await using (var db = app.Db())
            Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT SUBPRINCIPLE FROM aicompanies WHERE AUTONO = @compId", new { compId }));

        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"{Api}/cause-types/1")).StatusCode);
        await JsonAsync(await client.DeleteAsync($"{Api}/cause-types/2"));
        var causes = await JsonAsync(await client.GetAsync($"{Api}/cause-types"));
        Assert.Equal("SPEEDING", Assert.Single(causes.EnumerateArray()).GetProperty("name").GetString());
    }
}
