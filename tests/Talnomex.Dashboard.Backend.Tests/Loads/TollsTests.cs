using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

[Collection("app")]
public class TollsTests(TestApp app)
{
    [Fact]
    public async Task Creating_a_toll_fills_the_truck_details_and_splits_vat_out_of_the_inclusive_total()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM tolltrans; DELETE FROM truckinfo WHERE REGISTRATIONO = 'TL01GP';");
            await db.ExecuteAsync(@"INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, CARDNUMBER, SITECODE, VEHGROUP)
                VALUES ('TL01GP', 'F101', '999999', 'CARD-7', 3, 2)");
        }
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/tolls", new { regNo = "TL01GP", tranDate = "2026-05-04", tranTime = "08:30", merchantName = "Vaal Plaza", totalIncl = 10.00m });
        created.EnsureSuccessStatusCode();
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();

        using var toll = JsonDocument.Parse(await client.GetStringAsync($"/api/tolls/{id}"));
        var t = toll.RootElement;
        Assert.Equal("F101", t.GetProperty("fleetNo").GetString());
        Assert.Equal("999999", t.GetProperty("subCode").GetString());
        Assert.Equal("CARD-7", t.GetProperty("cardNumber").GetString());
        Assert.Equal(3, t.GetProperty("siteCode").GetInt32());
        Assert.Equal(8.70m, t.GetProperty("totalExcl").GetDecimal());
        Assert.Equal(1.30m, t.GetProperty("totalVat").GetDecimal());
        Assert.Equal("08:30", t.GetProperty("tranTimeString").GetString());
    }

    [Fact]
    public async Task Invoicing_both_sides_and_cancelling_show_in_the_list_summary()
    {
        int first, second;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM tolltrans;");
            first = await db.ExecuteScalarAsync<int>(@"INSERT INTO tolltrans (REGNO, TRANDATE, TOTALINCL, TOTALEXCL, TOTALVAT, SUBCODE)
                VALUES ('AB12', '2026-05-01', 115, 100, 15, 'SUB1'); SELECT LAST_INSERT_ID();");
            second = await db.ExecuteScalarAsync<int>(@"INSERT INTO tolltrans (REGNO, TRANDATE, TOTALINCL, TOTALEXCL, TOTALVAT)
                VALUES ('AB12', '2026-05-02', 23, 20, 3); SELECT LAST_INSERT_ID();");
        }
        var client = app.CreateClient();

        (await client.PostAsJsonAsync($"/api/tolls/{first}/invoice-client", new { period = 202605, user = "ANN" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync($"/api/tolls/{first}/invoice-supplier", new { period = 202605 })).EnsureSuccessStatusCode();
        (await client.DeleteAsync($"/api/tolls/{second}")).EnsureSuccessStatusCode();

        using var page = JsonDocument.Parse(await client.GetStringAsync("/api/tolls?showCancelled=true&regNo=AB12"));
        var summary = page.RootElement.GetProperty("summary");
        Assert.Equal(2, summary.GetProperty("totalCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("invoicedCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("cancelledCount").GetInt32());
        Assert.Equal(115m, summary.GetProperty("totalIncl").GetDecimal());

        await using (var db = app.Db())
        {
            var row = await db.QuerySingleAsync("SELECT CINVOICEDBY, CAMOUNTDUE, CRE_CODE, SINVNO FROM tolltrans WHERE ORDERNO = @first", new { first });
            Assert.Equal("ANN", (string)row.CINVOICEDBY);
            Assert.Equal(115m, (decimal)row.CAMOUNTDUE);
            Assert.Equal("SUB1", (string)row.CRE_CODE);
            Assert.Equal($"SINV{first:D6}", (string)row.SINVNO);
        }
        using var open = JsonDocument.Parse(await client.GetStringAsync("/api/tolls?invoicedStatus=UNINVOICED&regNo=AB12"));
        Assert.Equal(0, open.RootElement.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Updating_recomputes_vat_from_the_exclusive_amount_and_refuses_an_unknown_order()
    {
        int id;
        await using (var db = app.Db())
        {
            id = await db.ExecuteScalarAsync<int>("INSERT INTO tolltrans (REGNO, TOTALINCL) VALUES ('XY99', 1); SELECT LAST_INSERT_ID();");
        }
        var client = app.CreateClient();

        (await client.PutAsJsonAsync($"/api/tolls/{id}", new { regNo = "XY99", subCode = "S2", tranDate = "2026-05-03", totalExcl = 10.00m })).EnsureSuccessStatusCode();
        var missing = await client.PutAsJsonAsync("/api/tolls/987654", new { regNo = "XY99", subCode = "S2" });

        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        await using var check = app.Db();
        var row = await check.QuerySingleAsync("SELECT TOTALVAT, TOTALINCL, TRANSINCL, CRNUMBER FROM tolltrans WHERE ORDERNO = @id", new { id });
        Assert.Equal(1.50m, (decimal)row.TOTALVAT);
        Assert.Equal(11.50m, (decimal)row.TOTALINCL);
        Assert.Equal(11.50m, (decimal)row.TRANSINCL);
        Assert.Equal("S2", (string)row.CRNUMBER);
    }

    [Fact]
    public async Task Lookups_list_the_open_invoice_periods_across_a_year_end()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM system_monthend; INSERT INTO system_monthend (SYSTEMTYPE, ClosePeriod, OpenPeriod) VALUES ('T', 202411, 202501);");
        }

        using var lookups = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/tolls/all-lookups"));

        Assert.Equal(new[] { 202412, 202501, 202502 }, lookups.RootElement.GetProperty("periods").EnumerateArray().Select(p => p.GetInt32()));
    }

    [Fact]
    public async Task Cancelling_a_toll_records_who_cancelled_it()
    {
        int id;
        await using (var db = app.Db())
            id = await db.ExecuteScalarAsync<int>("INSERT INTO tolltrans (REGNO, TOTALINCL) VALUES ('CN01', 5); SELECT LAST_INSERT_ID();");

        (await app.CreateClient().PostAsJsonAsync($"/api/tolls/{id}/cancel", new { user = "U1" })).EnsureSuccessStatusCode();

        await using var check = app.Db();
        Assert.Equal("Y|U1", await check.ExecuteScalarAsync<string>("SELECT CONCAT(CANCELORDER, '|', CANCELBY) FROM tolltrans WHERE ORDERNO = @id", new { id }));
    }
}
