using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.MaintenanceInvoicing;

[Collection("app")]
public class JobCardsTests(TestApp app)
{
    private static object Card(string completed = "N") => new
    {
        header = new { TRUCKREGNO = "ABC123GP", FLEETNO = "T01", JOBCARDTYPE = 1, JOBCARDDATE = "2026-03-10", TOTALMANCOST = 200m, COMPLETED = completed },
        trailers = new[] { new { trailerRegNo = "TRL1GP", trailerPos = 1 } },
        items = new[]
        {
            new { stockDescription = "Filter", stockQty = 2m, stockUnitPrice = 50m, vatPerc = 15m, totalExcl = 100m, totalVat = 15m },
            new { stockDescription = "Oil", stockQty = 1m, stockUnitPrice = 50m, vatPerc = 15m, totalExcl = 50m, totalVat = 7.5m },
        }
    };

    [Fact]
    public async Task Create_full_numbers_the_card_totals_it_from_its_lines_and_reads_back_in_full()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM jobcards; DELETE FROM jobcarddetail; DELETE FROM jobcardtrailers; INSERT INTO jobcards (JOBCARDNO, JOBCARDCANCEL) VALUES (41, 'N')");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/jobcards/create-full", Card());
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal(42, (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobcardNo").GetInt32());

        var full = await client.GetFromJsonAsync<JsonElement>("/api/jobcards/42/full");
        var header = full.GetProperty("header");
        Assert.Equal(350m, header.GetProperty("TOTALCOSTEXCL").GetDecimal());
        Assert.Equal(372.5m, header.GetProperty("TOTALCOSTINCL").GetDecimal());
        Assert.Equal("N", header.GetProperty("IsInvoiced").GetString());
        Assert.Equal("TRL1GP", full.GetProperty("trailers")[0].GetProperty("trailerRegNo").GetString());
        var lines = full.GetProperty("details").EnumerateArray().ToList();
        Assert.Equal(2, lines.Count);
        Assert.Equal("ABC123GP", lines[0].GetProperty("Regno").GetString());
        Assert.Equal(115m, lines[0].GetProperty("TotalIncl").GetDecimal());
    }

    [Fact]
    public async Task Create_full_stores_a_card_sent_with_a_null_items_list_at_its_labour_totals()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM jobcards; DELETE FROM jobcarddetail; DELETE FROM jobcardtrailers;");

        var created = await app.CreateClient().PostAsJsonAsync("/api/jobcards/create-full", new { header = new { TRUCKREGNO = "ABC123GP", JOBCARDDATE = "2026-03-10", TOTALMANCOST = 200m }, items = (object?)null });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        await using (var db = app.Db())
            Assert.Equal(200m, await db.ExecuteScalarAsync<decimal>("SELECT TOTALCOSTINCL FROM jobcards WHERE JOBCARDNO = 1"));
    }

    [Fact]
    public async Task A_completed_card_must_be_reopened_before_an_update_and_an_invoiced_card_stays_locked()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM jobcards; DELETE FROM jobcarddetail; DELETE FROM purchorder;
                INSERT INTO jobcards (JOBCARDNO, TRUCKREGNO, COMPLETED, JOBCARDCANCEL) VALUES (7, 'X1', 'Y', 'N'), (8, 'X2', 'Y', 'N');
                INSERT INTO purchorder (ORDERNO, INVOICENO, ORDCANCEL) VALUES (501, 'INV-9', 'N');
                INSERT INTO jobcarddetail (JOBCARDNO, detlorderno) VALUES (8, 501);");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/jobcards/7/update-full", Card())).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync("/api/jobcards/7/reopen", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/jobcards/7/update-full", Card("Y"))).StatusCode);
        await using (var db = app.Db())
            Assert.Equal(350m, await db.ExecuteScalarAsync<decimal>("SELECT TOTALCOSTEXCL FROM jobcards WHERE JOBCARDNO = 7 AND COMPLETED = 'Y'"));

        // Card 8's only order carries an invoice number, so the card counts as invoiced.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync("/api/jobcards/8/reopen", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsync("/api/jobcards/99/reopen", null)).StatusCode);
    }

    [Fact]
    public async Task A_purchase_order_from_a_card_needs_a_quote_above_the_threshold_and_is_approved_within_the_user_limit()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM workemail; DELETE FROM purchorder; DELETE FROM purchorderdetail;
                INSERT INTO companyinfo (orderapproval, maint_quotation_enabled, maint_quote_policy, maint_quote_threshold_amount) VALUES ('Y', 'Y', 'ABOVE_AMOUNT', 200);
                INSERT INTO workemail (SLNCODE, maxorderconfirmamount) VALUES ('U1', 500);");
        var client = app.CreateClient();
        object Order(decimal price) => new { accountCode = "S01", userCode = "U1", lines = new[] { new { stockDescription = "Brake pads", stockQty = 2m, stockUnitPrice = price, vatPerc = 15m } } };

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/jobcards/create-purchase-order", Order(100m))).StatusCode);

        var created = await client.PostAsJsonAsync("/api/jobcards/create-purchase-order", Order(50m));
        var body = await created.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal("Y", body.GetProperty("approvedStatus").GetString());
        Assert.Equal(115m, body.GetProperty("totalCostIncl").GetDecimal());
        await using (var db = app.Db())
            Assert.Equal(100m, await db.ExecuteScalarAsync<decimal>("SELECT TOTALEXCL FROM purchorderdetail WHERE ORDERNO = @No", new { No = body.GetProperty("purchaseOrderNo").GetInt32() }));
    }

    [Fact]
    public async Task History_sync_inserts_cards_below_the_lowest_negative_number_and_lists_them_by_date()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM jobcards; DELETE FROM jobcarddetail; DELETE FROM jobcostdesc; DELETE FROM truckinfo;
                INSERT INTO jobcards (JOBCARDNO, JOBCARDDATE, JOBCARDCANCEL) VALUES (-12, '2025-01-01', 'N');
                INSERT INTO truckinfo (FLEETNO, REGISTRATIONO) VALUES ('H07', 'REG07GP');");
        var client = app.CreateClient();

        var sync = await client.PostAsJsonAsync("/api/jobcards-history-comparison/apply-sync", new
        {
            inserts = new[] { new { transDate = "2025-02-03", fleetNo = "H07", amount = 1234.567m, costDescriptionName = "Tyre repair", comment = "Puncture" } }
        });
        var synced = await sync.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, synced.GetProperty("insertedCount").GetInt32());
        Assert.Equal(1, synced.GetProperty("createdCostDescriptions").GetInt32());

        var found = await client.PostAsJsonAsync("/api/jobcards-history-comparison/db-records", new { dates = new[] { "2025-02-03", "2025-02-04" } });
        var listed = await found.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(listed.GetProperty("success").GetBoolean());
        Assert.Equal(1, listed.GetProperty("uniqueJobCardsCount").GetInt32());
        var record = Assert.Single(listed.GetProperty("records").EnumerateArray());
        Assert.Equal(-13, record.GetProperty("JobCardNo").GetInt32());
        Assert.Equal("REG07GP", record.GetProperty("HeaderTruckRegNo").GetString());
        Assert.Equal("TYRE REPAIR", record.GetProperty("DetailCostDescriptionName").GetString());
        Assert.Equal(1234.57m, record.GetProperty("DetailTotalExcl").GetDecimal());
    }

    [Fact]
    public async Task A_card_takes_a_fleet_number_as_long_as_the_truck_register_holds()
    {
        var created = await app.CreateClient().PostAsJsonAsync("/api/jobcards/create-full", new { header = new { TRUCKREGNO = "FLT1GP", FLEETNO = "NORTH-HORSE-0042", JOBCARDDATE = "2026-03-10" } });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
    }
}
