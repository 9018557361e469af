using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.MaintenanceInvoicing;

[Collection("app")]
public class JobCardQuotationsTests(TestApp app)
{
    [Fact]
    public async Task Quotes_are_requested_uploaded_approved_within_the_user_limit_and_turned_into_purchase_orders()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM jobcard_quotations; DELETE FROM jobcard_quotation_lines; DELETE FROM companyinfo; DELETE FROM workemail; DELETE FROM subgeneralinfo; DELETE FROM purchorderdetail;
                INSERT INTO companyinfo (orderapproval, maint_quote_approval_enabled) VALUES ('N', 'Y');
                INSERT INTO workemail (SLNCODE, max_quote_approval_amount) VALUES ('Q1', 300);
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, is_preferred) VALUES ('S1', 'Fast Tyres', 1), ('S2', 'Slow Tyres', 0);");
        var client = app.CreateClient();

        var requested = await client.PostAsJsonAsync("/api/jobcardquotations/request", new
        {
            jobCardNo = 900, supplierCodes = new[] { "S1", "S2" }, userCode = "Q1",
            lines = new[] { new { description = "Tyre", qty = 2m, unitPrice = 100m, vatPerc = 15m } }
        });
        var ids = (await requested.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("quotationIds").EnumerateArray().Select(i => i.GetInt32()).ToArray();
        Assert.Equal(2, ids.Length);

        using var form = new MultipartFormDataContent
        {
            { new StringContent("900"), "jobCardNo" }, { new StringContent(ids[0].ToString()), "quotationId" },
            { new StringContent("S1"), "supplierCode" }, { new StringContent("Q-77"), "quoteNumber" },
            { new StringContent("0"), "totalExcl" }, { new StringContent("0"), "totalVat" }, { new StringContent("0"), "totalIncl" },
            { new StringContent("[{\"description\":\"Tyre\",\"qty\":2,\"unitPrice\":150,\"vatPerc\":15}]"), "linesJson" },
            { new ByteArrayContent("%PDF-1.4 quote"u8.ToArray()), "file", "quote.pdf" }
        };
        var uploaded = await client.PostAsync("/api/jobcardquotations/upload", form);
        Assert.Equal("PENDING_APPROVAL", (await uploaded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
        Assert.Equal("%PDF-1.4 quote", await client.GetStringAsync($"/api/jobcardquotations/{ids[0]}/document"));

        // 345.00 incl is above the user's 300 limit; the second quote carries no total yet.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/jobcardquotations/{ids[0]}/approve", new { userCode = "Q1" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/jobcardquotations/{ids[1]}/approve", new { userCode = "Q1" })).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/jobcardquotations/generate-orders", new { jobCardNo = 900, quotationIds = new[] { ids[0] } })).StatusCode);
        var generated = await client.PostAsJsonAsync("/api/jobcardquotations/generate-orders", new { jobCardNo = 900, quotationIds = new[] { ids[1] } });
        int orderNo = (await generated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("createdOrders")[0].GetProperty("orderNo").GetInt32();
        await using (var db = app.Db())
            Assert.Equal(200m, await db.ExecuteScalarAsync<decimal>("SELECT TOTALEXCL FROM purchorderdetail WHERE ORDERNO = @orderNo", new { orderNo }));

        var quotes = await client.GetFromJsonAsync<JsonElement>("/api/jobcardquotations/jobcard/900");
        Assert.Equal("Fast Tyres", quotes[0].GetProperty("supplierName").GetString());
        Assert.Equal(345m, quotes[0].GetProperty("totalIncl").GetDecimal());
        Assert.Equal("ORDERED", quotes[1].GetProperty("status").GetString());
        Assert.Equal(orderNo, quotes[1].GetProperty("linkedOrderNo").GetInt32());
    }

    [Fact]
    public async Task A_requested_line_without_a_vat_flag_is_stored_with_its_vat()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM jobcard_quotations; DELETE FROM jobcard_quotation_lines; DELETE FROM subgeneralinfo; INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('S1', 'Fast Tyres');");
        var client = app.CreateClient();

        var requested = await client.PostAsJsonAsync("/api/jobcardquotations/request", new
        {
            jobCardNo = 901, supplierCodes = new[] { "S1" }, userCode = "Q1",
            lines = new[] { new { description = "Tyre", qty = 2m, unitPrice = 100m, vatItem = (string?)null, vatPerc = 15m } }
        });
        requested.EnsureSuccessStatusCode();

        await using (var db = app.Db())
        {
            var line = await db.QuerySingleAsync<(string VatItem, decimal LineVat, decimal LineIncl)>("SELECT vat_item, line_vat, line_incl FROM jobcard_quotation_lines");
            Assert.Equal(("Y", 30m, 230m), line);
        }
    }
}
