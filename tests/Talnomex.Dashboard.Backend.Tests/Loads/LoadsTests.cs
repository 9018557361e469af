using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

/// <summary>api/loads: planner capture and views, status, edits, date moves, cancels and load documents.</summary>
[Collection("app")]
public class LoadsTests(TestApp app)
{
    private const string Seed = @"
        DELETE FROM companyinfo; DELETE FROM loadcons WHERE CONTRACTNO IN (1701, 1702) OR REGNO LIKE 'LT%';
        DELETE FROM contracts WHERE CONTRACTNO IN (1701, 1702); DELETE FROM contract_price_list WHERE CONTRACTNO IN (1701, 1702);
        DELETE FROM truckinfo WHERE REGISTRATIONO LIKE 'LT%'; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'LTSUB';
        DELETE FROM trucktrailers WHERE TRUCKREGNO LIKE 'LT%';
        INSERT INTO companyinfo (COMPANYNAME, COMPANYVAT) VALUES ('Karoo Haulage', '4001234567');
        INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, COMPLETED, INVVAT, INVLOADING, STRATERATE, AVGTONS, slots, DISTANCE)
            VALUES (1701, 'Maize to Mill', 'AGR17', 'N', 'N', 'Y', 'N', 30, 0, 120), (1702, 'Coal to Port', 'AGR17', 'N', 'N', 'N', 'N', 28, 0, 0);
        INSERT INTO contract_price_list (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, SUBPRICE, KMSPRICE, CONFIREMED) VALUES
            (1701, '2026-01-01', '2026-05-31', 450, 400, 0, 'Y'), (1701, '2026-06-01', '2026-12-31', 500, 420, 0, 'Y');
        INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP) VALUES ('LT01GP', 'LT1', '999999', 1), ('LT02GP', 'LT2', 'LTSUB', 1);
        INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, LOADPRICETYPE, CRE_VAT_NO) VALUES ('LTSUB', 'Sub Trans', 1, 'VAT9');";

    private async Task SeedAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(Seed);
    }

    private static async Task<int> CaptureAsync(HttpClient client, object load)
    {
        var response = await client.PostAsJsonAsync("/api/loads/planner/capture", load);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("newLoadConNo").GetInt32();
    }

    [Fact]
    public async Task A_captured_load_is_priced_from_its_contract_and_shows_in_the_planner()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var id = await CaptureAsync(client, new { contractNo = 1701, debCode = "AGR17", loadedDate = "2026-05-04T08:00:00", offloadedDate = "2026-05-05T10:00:00",
            regNo = "LT02GP", fleetNo = "LT2", loadTare = 12, loadGross = 46 });

        await using (var db = app.Db())
        {
            var load = await db.QuerySingleAsync("SELECT CINVTONS, CINVRATE, CINVSUBT, CINVVATPERC, CINVTOTAL, SUBCODE, SINVRATE, SINVVAT, SINVTOTAL FROM loadcons WHERE LOADCONNO = @id", new { id });
            Assert.Equal(34m, (decimal)load.CINVTONS); // weighbridge tons, the contract invoices on loading
            Assert.Equal(15300m, (decimal)load.CINVSUBT);
            Assert.Equal(15m, (decimal)load.CINVVATPERC);
            Assert.Equal(17595m, (decimal)load.CINVTOTAL); // 15300 plus 15% VAT
            Assert.Equal("LTSUB", (string)load.SUBCODE);
            Assert.Equal(400m, (decimal)load.SINVRATE); // price type 1: the sub price
            Assert.Equal(15640m, (decimal)load.SINVTOTAL);
            Assert.Equal(2, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM loadconslots WHERE loadconno = @id", new { id }));
        }
        using var schedule = JsonDocument.Parse(await client.GetStringAsync("/api/loads/planner/truck/LT2/schedule?month=2026-05"));
        var row = schedule.RootElement.EnumerateArray().Single(l => l.GetProperty("id").GetInt32() == id);
        Assert.Equal("Planned", row.GetProperty("status").GetString());
        Assert.Equal("Maize to Mill", row.GetProperty("contractName").GetString());
        Assert.Equal(2, row.GetProperty("slots").GetArrayLength());
        using var price = JsonDocument.Parse(await client.GetStringAsync("/api/loads/planner/contract-price?contractNo=1701&loadedDate=2026-07-01&regNo=LT02GP"));
        Assert.Equal(500m, price.RootElement.GetProperty("clientRate").GetDecimal());
        Assert.Equal(420m, price.RootElement.GetProperty("subRate").GetDecimal());

        await using (var db = app.Db()) await db.ExecuteAsync("UPDATE clients SET INVVAT = 'Y' WHERE DEB_CODE = 'AGR17'");
        var adHoc = await CaptureAsync(client, new { contractNo = -1, debCode = "AGR17", loadedDate = "2026-05-06", regNo = "LT02GP", cinvTons = 10, cinvRate = 100 });
        await using (var db = app.Db())
            Assert.Equal(1150m, await db.ExecuteScalarAsync<decimal>("SELECT CINVTOTAL FROM loadcons WHERE LOADCONNO = @adHoc", new { adHoc })); // the client's VAT flag
    }

    [Fact]
    public async Task Capture_and_status_changes_are_gated_on_the_loads_details()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var noDriver = await client.PostAsJsonAsync("/api/loads/planner/capture", new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", status = "Dispatch" });
        Assert.Equal(HttpStatusCode.BadRequest, noDriver.StatusCode);
        Assert.Contains("Primary Driver", await noDriver.Content.ReadAsStringAsync());
        var noClient = await client.PostAsJsonAsync("/api/loads/planner/capture", new { contractNo = -1, loadedDate = "2026-05-04", regNo = "LT01GP" });
        Assert.Equal(HttpStatusCode.BadRequest, noClient.StatusCode);

        var first = await CaptureAsync(client, new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", driver = "D9",
            cinvTons = 30, cinvRate = 300, docketNo = "DK-17", loadWaybill = "WB1", kiloReading = 1000, kiloOffload = 1400, status = "Completed" });
        var second = await CaptureAsync(client, new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", driver = "D9", cinvTons = 30, cinvRate = 300 });

        var blocked = await client.PutAsJsonAsync($"/api/loads/{second}/status", new { status = "completed" });
        Assert.Contains("Docket Number, Waybill / Slip Number, Start Kilometers, Closing Kilometers", await blocked.Content.ReadAsStringAsync());
        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE loadcons SET DOCKETNO = 'DK-17', OFFLOADWAYBILL = 'OW2', KILOREADING = 5, KILOOFFLOAD = 9 WHERE LOADCONNO = @second", new { second });
        var duplicate = await client.PutAsJsonAsync($"/api/loads/{second}/status", new { status = "completed" });
        Assert.Contains($"already been used on Load Consignment #{first}", await duplicate.Content.ReadAsStringAsync());
        using var docket = JsonDocument.Parse(await client.GetStringAsync($"/api/loads/check-docket?docketNo=DK-17&excludeLoadConNo={first}"));
        Assert.Equal(second, docket.RootElement.GetProperty("loadConNo").GetInt32());

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/loads/{second}/status", new { status = "dispatch" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/loads/{second}/status", new { status = "parked" })).StatusCode);
        await using (var db = app.Db())
        {
            Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT LOADED FROM loadcons WHERE LOADCONNO = @second", new { second }));
            var done = await db.QuerySingleAsync("SELECT LOADED, OFFLOADED, RECEIVED FROM loadcons WHERE LOADCONNO = @first", new { first });
            Assert.Equal(("Y", "Y", "Y"), ((string)done.LOADED, (string)done.OFFLOADED, (string)done.RECEIVED));
        }
    }

    [Fact]
    public async Task Edits_and_cancels_refuse_invoiced_linked_or_moving_loads()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var id = await CaptureAsync(client, new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", cinvTons = 28 });
        object Edit(int contract, string loaded = "N") => new { contractNo = contract, loaded, offloaded = "N", received = "N", allocated = "Y", regNo = "LT01GP", fleetNo = "LT1", controller = "OPS", cinvTons = 28, completed = "N" };

        var moving = await client.PutAsJsonAsync($"/api/loads/{id}", Edit(1701, loaded: "Y"));
        Assert.Contains("loaded or offloaded mode", await moving.Content.ReadAsStringAsync());
        await using (var db = app.Db()) await db.ExecuteAsync("UPDATE loadcons SET LINKEDLOADCON = 88 WHERE LOADCONNO = @id", new { id });
        Assert.Contains("intercompany linked load", await (await client.PutAsJsonAsync($"/api/loads/{id}", Edit(1701))).Content.ReadAsStringAsync());
        await using (var db = app.Db()) await db.ExecuteAsync("UPDATE loadcons SET LINKEDLOADCON = 0 WHERE LOADCONNO = @id", new { id });
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/loads/{id}", Edit(1701))).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/loads/{id}/cancel?reason=Client%20cancelled", null)).StatusCode);
        Assert.Contains("already cancelled", await (await client.PostAsync($"/api/loads/{id}/cancel", null)).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/loads/{id}")).StatusCode);

        var invoiced = await CaptureAsync(client, new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", cinvTons = 28 });
        await using (var db = app.Db()) await db.ExecuteAsync("UPDATE loadcons SET CINVOICED = 'Y' WHERE LOADCONNO = @invoiced", new { invoiced });
        Assert.Contains("Invoiced state", await (await client.PutAsJsonAsync($"/api/loads/{invoiced}", Edit(1702))).Content.ReadAsStringAsync());
        Assert.Contains("Customer Invoiced", await (await client.PostAsync($"/api/loads/{invoiced}/cancel", null)).Content.ReadAsStringAsync());
        Assert.Contains("Invoiced state", await (await client.PatchAsJsonAsync($"/api/loads/{invoiced}/date", new { newDate = "2026-06-10" })).Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/loads/{invoiced}?reason=Duplicate")).StatusCode);
        await using (var db = app.Db())
            Assert.Equal("Duplicate", await db.ExecuteScalarAsync<string>("SELECT CANCELREASON FROM loadcons WHERE LOADCONNO = @invoiced AND CANCEL = 'Y'", new { invoiced }));
    }

    [Fact]
    public async Task Loads_created_at_the_same_time_without_an_id_each_get_their_own_key()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var responses = await Task.WhenAll(Enumerable.Range(1, 6).Select(i =>
            client.PostAsJsonAsync("/api/loads", new { regNo = $"LT7{i}GP", fleetNo = $"LT7{i}", loadedDate = "2026-05-04", completed = "N" })));

        Assert.All(responses, r => Assert.Equal(HttpStatusCode.Created, r.StatusCode));
        await using var db = app.Db();
        Assert.Equal(6, await db.ExecuteScalarAsync<int>("SELECT COUNT(DISTINCT LOADCONNO) FROM loadcons WHERE REGNO LIKE 'LT7_GP'"));
    }

    [Fact]
    public async Task Moving_a_load_reprices_it_for_the_new_date_and_shifts_its_slots()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var id = await CaptureAsync(client, new { contractNo = 1701, debCode = "AGR17", loadedDate = "2026-05-30T07:30:00", offloadedDate = "2026-05-31T09:00:00",
            regNo = "LT02GP", loadTare = 12, loadGross = 46 });

        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsJsonAsync($"/api/loads/{id}/date", new { newDate = "2026-06-02" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/loads/{id}/date", new { newDate = "2026-05-29", reason = "Mill closed" })).StatusCode);

        await using var db = app.Db();
        var load = await db.QuerySingleAsync("SELECT LOADEDDATE, OFFLOADEDDATE, CINVRATE, CINVSUBT, SINVRATE, consdate FROM loadcons WHERE LOADCONNO = @id", new { id });
        Assert.Equal(new DateTime(2026, 6, 2, 7, 30, 0), (DateTime)load.LOADEDDATE);
        Assert.Equal(new DateTime(2026, 6, 3, 9, 0, 0), (DateTime)load.OFFLOADEDDATE);
        Assert.Equal(500m, (decimal)load.CINVRATE);
        Assert.Equal(17000m, (decimal)load.CINVSUBT);
        Assert.Equal(420m, (decimal)load.SINVRATE);
        Assert.Equal(new DateTime(2026, 5, 29), (DateTime)load.consdate);
        var slots = await db.QueryAsync<DateTime>("SELECT Date FROM loadconslots WHERE loadconno = @id ORDER BY Date", new { id });
        Assert.Equal(new[] { new DateTime(2026, 6, 2), new DateTime(2026, 6, 3) }, slots);
    }

    [Fact]
    public async Task Moving_a_load_into_a_new_price_period_restates_its_vat_and_invoice_total()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var id = await CaptureAsync(client, new { contractNo = 1701, debCode = "AGR17", loadedDate = "2026-05-30T07:30:00", regNo = "LT01GP", loadTare = 12, loadGross = 46 });

        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsJsonAsync($"/api/loads/{id}/date", new { newDate = "2026-06-02" })).StatusCode);

        await using var db = app.Db();
        var load = await db.QuerySingleAsync("SELECT CINVSUBT, CINVVAT, CINVTOTAL FROM loadcons WHERE LOADCONNO = @id", new { id });
        Assert.Equal(17000m, (decimal)load.CINVSUBT); // 34 tons at June's 500
        Assert.Equal(2550m, (decimal)load.CINVVAT);
        Assert.Equal(19550m, (decimal)load.CINVTOTAL); // not May's 15300 plus VAT
    }

    [Fact]
    public async Task Planner_movements_update_their_slots_and_an_emptied_leg_drops_its_costs_but_keeps_the_slot()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var id = await CaptureAsync(client, new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", cinvTons = 28, slotDates = new[] { "2026-05-04" } });

        var legs = new { loadType = "OUT", mawb = "MAWB-7", p1Code = "JNB", d1Code = "DBN", km1 = 560, p2Code = "DBN", d2Code = "PE", km2 = 900 };
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/loads/planner/update/{id}", legs)).StatusCode);
        int leg2;
        await using (var db = app.Db())
        {
            Assert.Equal("MAWB-7", await db.ExecuteScalarAsync<string>("SELECT mawb FROM loadcons WHERE LOADCONNO = @id", new { id }));
            leg2 = await db.ExecuteScalarAsync<int>("SELECT autono FROM loadconslots WHERE loadconno = @id AND No = 2", new { id });
            Assert.Equal(900m, await db.ExecuteScalarAsync<decimal>("SELECT Km FROM loadconslots WHERE autono = @leg2", new { leg2 }));
            await db.ExecuteAsync("INSERT INTO tran (slotref) VALUES (@leg2); INSERT INTO logisticsinvoice (LOADCONNO, slotno) VALUES (@id, @leg2);", new { id, leg2 });
        }

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/loads/planner/update/{id}", new { loadType = "OUT", p1Code = "CPT", d1Code = "DBN", km1 = 1 })).StatusCode);

        await using (var db = app.Db())
        {
            var first = await db.QuerySingleAsync("SELECT PCode, Km FROM loadconslots WHERE loadconno = @id AND No = 1 LIMIT 1", new { id });
            Assert.Equal("CPT", (string)first.PCode);
            Assert.Equal(0m, (decimal)first.Km); // a new collection point resets the leg's km
            Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM loadconslots WHERE autono = @leg2", new { leg2 }));
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM tran WHERE slotref = @leg2", new { leg2 }));
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM logisticsinvoice WHERE slotno = @leg2", new { leg2 }));
        }
    }

    [Fact]
    public async Task Planner_legs_added_to_a_captured_load_number_only_their_own_slots()
    {
        await SeedAsync();
        var client = app.CreateClient();
        var id = await CaptureAsync(client, new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", slotDates = new[] { "2026-05-04", "2026-05-05" } });

        await client.PutAsJsonAsync($"/api/loads/planner/update/{id}", new { loadType = "OUT", p1Code = "JNB", d1Code = "DBN", p2Code = "DBN", d2Code = "PE" });

        await using var db = app.Db();
        Assert.Equal(new int?[] { null, null, 1, 2 }, await db.QueryAsync<int?>("SELECT No FROM loadconslots WHERE loadconno = @id ORDER BY autono", new { id }));
    }

    [Fact]
    public async Task A_trailer_set_on_one_truck_leaves_any_other()
    {
        await SeedAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE truckinfo SET TRAILERA = 'LTR1' WHERE REGISTRATIONO = 'LT02GP'; INSERT INTO trucktrailers (TRUCKREGNO, TRAILERREGNO, TRAILERPOS) VALUES ('LT02GP', 'LTR1', 1);");

        var response = await app.CreateClient().PostAsJsonAsync("/api/loads/update-trailers", new { fleetNo = "LT1", trailerA = "ltr1", trailerB = "LTR2" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await using var check = app.Db();
        Assert.Equal("", await check.ExecuteScalarAsync<string>("SELECT TRAILERA FROM truckinfo WHERE REGISTRATIONO = 'LT02GP'"));
        Assert.Equal(new[] { "LT01GP:ltr1:1", "LT01GP:LTR2:2" },
            await check.QueryAsync<string>("SELECT CONCAT(TRUCKREGNO, ':', TRAILERREGNO, ':', TRAILERPOS) FROM trucktrailers WHERE TRUCKREGNO LIKE 'LT%' ORDER BY TRAILERPOS"));
    }

    [Fact]
    public async Task Load_documents_go_to_the_ftp_server_and_only_a_permitted_user_deletes_them()
    {
        await SeedAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"UPDATE companyinfo SET ftpserver = '127.0.0.1', ftpport = 2121, ftpuser = 'talnomex', ftppassword = 'talnomex';
                DELETE FROM workemail WHERE SLNCODE = 'LTDOC'; INSERT INTO workemail (SLNCODE, SLNNAME, PASSWORD, access_delete_load_documents) VALUES ('LTDOC', 'Doc Clerk', 'pw', 1);");
        var client = app.CreateClient();
        var id = await CaptureAsync(client, new { contractNo = 1702, debCode = "AGR17", loadedDate = "2026-05-04", regNo = "LT01GP", cinvTons = 28 });
        var pdf = "%PDF-1.4 proof of delivery"u8.ToArray();

        var upload = await client.PostAsync($"/api/loads/{id}/documents/upload", new MultipartFormDataContent { { new ByteArrayContent(pdf), "file", "pod.pdf" }, { new StringContent("1"), "scanType" } });
        using var uploaded = JsonDocument.Parse(await upload.Content.ReadAsStringAsync());
        var autoNo = uploaded.RootElement.GetProperty("autoNo").GetInt32();

        Assert.Equal(pdf, await File.ReadAllBytesAsync($"/tmp/talnomex-ftp/loads/{autoNo}.pdf"));
        Assert.Equal(pdf, await client.GetByteArrayAsync($"/api/loads/documents/{autoNo}/file"));
        using (var summary = JsonDocument.Parse(await client.GetStringAsync($"/api/loads/{id}/documents/summary")))
            Assert.True(summary.RootElement.GetProperty("hasPod").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"/api/loads/documents/{autoNo}")).StatusCode);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Platform.AuthTests.LoginAsync(client, "LTDOC", "pw"));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/loads/documents/{autoNo}")).StatusCode);
        Assert.False(File.Exists($"/tmp/talnomex-ftp/loads/{autoNo}.pdf"));
        Assert.Equal("[]", await client.GetStringAsync($"/api/loads/{id}/documents"));
    }
}
