using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.AssetsFleet;

[Collection("app")]
public class AssetRegisterTests(TestApp app)
{
    private const string Api = "/api/assetregister";

    private async Task ResetAsync(string extraSql = "")
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM truckinfo; DELETE FROM trailerainfo; DELETE FROM trucktrailers; DELETE FROM traileracomp;
            DELETE FROM traileraproducts; DELETE FROM finhouse; DELETE FROM audit_logs; DELETE FROM subgeneralinfo;
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('999999', 'Own Fleet');" + extraSql);
    }

    private static object Vehicle(string reg, string fleet, string type = "TRUCK", string company = "999999", string trailerA = "", object? compartments = null, string? customFinHouse = null) => new
    {
        registrationNo = reg, fleetNo = fleet, assetType = type, companyCode = company, trailerA, blowerMakeModel = "",
        tareWeight = 8.5m, cofDate = "2030-01-31", compartments, customFinHouse
    };

    [Fact]
    public async Task A_truck_saved_with_its_trailer_is_listed_and_read_back_with_the_trailer_and_an_audit_entry()
    {
        await ResetAsync();
        var client = app.CreateClient();

        var trailer = await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("trl1gp", "A1", "TRAILER", compartments: new[] { new { compartment = 0, compVol = 10000 }, new { compartment = 0, compVol = 12000 } }));
        Assert.Equal(HttpStatusCode.OK, trailer.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("trk1gp", "T1", trailerA: "TRL1GP"))).StatusCode);

        var list = await client.GetFromJsonAsync<JsonElement>($"{Api}/vehicles?search=1gp");
        Assert.Equal(1, list.GetProperty("totalTrucks").GetInt32());
        Assert.Equal(1, list.GetProperty("totalTrailers").GetInt32());
        Assert.Equal("Own Fleet", list.GetProperty("data")[0].GetProperty("companyName").GetString());

        var truck = await client.GetFromJsonAsync<JsonElement>($"{Api}/vehicle/trk1gp");
        Assert.Equal("TRL1GP", truck.GetProperty("combinationTrailers")[0].GetProperty("RegistrationNo").GetString());
        var compartments = await client.GetFromJsonAsync<JsonElement>($"{Api}/trailers/TRL1GP/compartments");
        Assert.Equal(2, compartments.GetProperty("compQty").GetInt32());
        Assert.Equal(2, compartments.GetProperty("compartments")[1].GetProperty("Compartment").GetInt32());

        await using var db = app.Db();
        Assert.Equal(new[] { "Trailer|CREATE", "Truck|CREATE" }, await db.QueryAsync<string>("SELECT CONCAT(entity_name, '|', action) FROM audit_logs ORDER BY id"));
    }

    [Fact]
    public async Task Registrations_are_unique_per_company_and_a_trailer_moves_to_the_last_truck_that_takes_it()
    {
        await ResetAsync();
        var client = app.CreateClient();
        await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("trl2gp", "A2", "TRAILER"));
        await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("trk2gp", "T2", trailerA: "TRL2GP"));

        var duplicate = await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("TRK2GP", "T2B"));
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);

        await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("trk3gp", "T3", trailerA: "TRL2GP"));
        await using var db = app.Db();
        Assert.Equal("", await db.ExecuteScalarAsync<string>("SELECT TRAILERA FROM truckinfo WHERE REGISTRATIONO = 'TRK2GP'"));
        Assert.Equal(new[] { "TRK3GP" }, await db.QueryAsync<string>("SELECT TruckRegNo FROM trucktrailers WHERE TrailerRegNo = 'TRL2GP'"));

        await client.PostAsJsonAsync($"{Api}/replace-registration", new { oldRegNo = "trl2gp", newRegNo = "trl9gp" });
        Assert.Equal("TRL9GP", await db.ExecuteScalarAsync<string>("SELECT TRAILERA FROM truckinfo WHERE REGISTRATIONO = 'TRK3GP'"));
    }

    [Fact]
    public async Task A_finance_house_named_on_a_vehicle_is_created_once_and_cannot_be_deleted_while_linked()
    {
        await ResetAsync();
        var client = app.CreateClient();
        await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("fin1gp", "F1", customFinHouse: "Acme Finance"));
        await client.PostAsJsonAsync($"{Api}/vehicle", Vehicle("fin2gp", "F2", customFinHouse: " ACME FINANCE"));

        var houses = await client.GetFromJsonAsync<JsonElement>($"{Api}/finance-houses");
        int id = Assert.Single(houses.EnumerateArray()).GetProperty("code").GetInt32();
        var refused = await client.DeleteAsync($"{Api}/finance-house/{id}");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("2 vehicle(s)", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_logged_service_moves_the_next_service_on_by_the_interval_and_keeps_the_odometer_rising()
    {
        await ResetAsync(@"DELETE FROM vehservicehistory;
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, SERVICEINTERVAL, SERVICEINTERVALTIME, SERVICEINTERVALPERIOD, CURRENTKILOS)
            VALUES ('SRV1GP', 'S1', 15000, 6, 'Month', 125000);");
        var client = app.CreateClient();

        var logged = await client.PostAsJsonAsync($"{Api}/vehicles/srv1gp/service-history", new { dateService = "2024-01-31", kilosService = 120000, serviceTypeCode = 1, jobCardNo = "JC-0042" });
        Assert.Equal(HttpStatusCode.OK, logged.StatusCode);

        await using var db = app.Db();
        var truck = await db.QuerySingleAsync("SELECT NEXTSERVICEKM, NEXTSERVICEDATE, CURRENTKILOS, LASTSERVICEKM FROM truckinfo WHERE REGISTRATIONO = 'SRV1GP'");
        Assert.Equal(135000, (int)truck.NEXTSERVICEKM);
        Assert.Equal(new DateTime(2024, 7, 31), (DateTime)truck.NEXTSERVICEDATE);
        Assert.Equal(125000, (int)truck.CURRENTKILOS);
        var history = await client.GetFromJsonAsync<JsonElement>($"{Api}/vehicles/SRV1GP/service-history");
        Assert.Equal(42, history[0].GetProperty("JobCardNo").GetInt32());
    }

    [Fact]
    public async Task A_service_logged_without_a_date_or_reading_dates_the_truck_today_and_keeps_its_last_distance()
    {
        await ResetAsync(@"DELETE FROM vehservicehistory;
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, SERVICEINTERVAL, SERVICEINTERVALTIME, SERVICEINTERVALPERIOD, CURRENTKILOS, LASTSERVICEKM, LASTSERVICEDATE)
            VALUES ('ND1GP', 'N1', 15000, 6, 'Month', 125000, 110000, '2025-06-01');");
        var logged = await app.CreateClient().PostAsJsonAsync($"{Api}/vehicles/nd1gp/service-history", new { dateService = (string?)null, kilosService = (int?)null, serviceTypeCode = 1, updateAssetNextService = true });
        Assert.Equal(HttpStatusCode.OK, logged.StatusCode);

        await using var db = app.Db();
        var truck = await db.QuerySingleAsync("SELECT LASTSERVICEDATE, LASTSERVICEKM, NEXTSERVICEDATE FROM truckinfo WHERE REGISTRATIONO = 'ND1GP'");
        Assert.Equal(DateTime.Today, (DateTime)truck.LASTSERVICEDATE);
        Assert.Equal(110000, (int)truck.LASTSERVICEKM);
        Assert.Equal(DateTime.Today.AddMonths(6), (DateTime)truck.NEXTSERVICEDATE);
    }

    [Fact]
    public async Task A_yearly_interval_set_through_service_info_moves_the_next_service_date_by_years()
    {
        await ResetAsync("DELETE FROM vehservicehistory; INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER) VALUES ('YR1GP', 'Y1', '999999');");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/UpdateServiceInfo/yr1gp", new { serviceInterval = 20000, serviceIntervalTime = 1, serviceIntervalPeriod = "Year" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/vehicles/yr1gp/service-history", new { dateService = "2024-03-15", kilosService = 100000, serviceTypeCode = 1, updateAssetNextService = true })).StatusCode);

        await using var db = app.Db();
        Assert.Equal(new DateTime(2025, 3, 15), await db.ExecuteScalarAsync<DateTime>("SELECT NEXTSERVICEDATE FROM truckinfo WHERE REGISTRATIONO = 'YR1GP'"));
    }

    [Fact]
    public async Task Service_info_updates_the_master_and_closes_the_latest_scheduled_history_of_the_fleet_number()
    {
        await ResetAsync(@"DELETE FROM vehservicehistory; DELETE FROM vehmaster;
            INSERT INTO vehmaster (REGNO, FLEETNUMBER) VALUES ('VM1GP', 'F77');
            INSERT INTO vehservicehistory (REGNO, SERVICEDATE, SERVICEKILOS, COMPLETED) VALUES ('F77', '2024-04-01', 130000, 'N'), ('F77', '2023-04-01', 110000, 'Y');");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{Api}/vehicles/NONE1GP/service-info", new { serviceKilos = 1 })).StatusCode);
        var updated = await client.PutAsJsonAsync($"{Api}/vehicles/vm1gp/service-info", new { serviceType = "2", serviceKilos = 150000, serviceDate = "2024-10-01", jobCardNo = "77" });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);

        await using var db = app.Db();
        Assert.Equal(150000, await db.ExecuteScalarAsync<int>("SELECT SERVICEKILOS FROM vehmaster WHERE REGNO = 'VM1GP'"));
        var closed = await db.QuerySingleAsync("SELECT DATESERVICE, KILOSSERVICE, SERVICEKILOS, COMPLETED FROM vehservicehistory WHERE SERVICEKILOS != 110000");
        Assert.Equal(new DateTime(2024, 4, 1), (DateTime)closed.DATESERVICE);
        Assert.Equal(130000, (int)closed.KILOSSERVICE);
        Assert.Equal(150000, (int)closed.SERVICEKILOS);
        Assert.Equal("Y", (string)closed.COMPLETED);
    }

    [Fact]
    public async Task Service_info_in_progress_keeps_the_scheduled_history_open_until_the_service_is_finished()
    {
        await ResetAsync(@"DELETE FROM vehservicehistory; DELETE FROM vehmaster;
            INSERT INTO vehmaster (REGNO, FLEETNUMBER) VALUES ('VM2GP', 'F78');
            INSERT INTO vehservicehistory (REGNO, SERVICEDATE, SERVICEKILOS, COMPLETED) VALUES ('VM2GP', '2024-04-01', 130000, 'N');");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"{Api}/vehicles/vm2gp/service-info", new { serviceKilos = 150000, serviceDate = "2024-10-01", jobCardNo = "78", inProgress = "Y" })).StatusCode);
        await using var db = app.Db();
        Assert.Equal("Y|N", await db.ExecuteScalarAsync<string>("SELECT CONCAT(INPROGRESS, '|', COMPLETED) FROM vehservicehistory"));

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"{Api}/vehicles/vm2gp/service-info", new { serviceKilos = 150000, serviceDate = "2024-10-01", jobCardNo = "78", inProgress = "N" })).StatusCode);
        var closed = await db.QuerySingleAsync("SELECT DATESERVICE, KILOSSERVICE, SERVICEKILOS, COMPLETED FROM vehservicehistory");
        Assert.Equal(new DateTime(2024, 4, 1), (DateTime)closed.DATESERVICE);
        Assert.Equal(130000, (int)closed.KILOSSERVICE);
        Assert.Equal(150000, (int)closed.SERVICEKILOS);
        Assert.Equal("Y", (string)closed.COMPLETED);
    }

    [Fact]
    public async Task Recalculated_installments_keep_closed_periods_and_continue_the_month_after_them()
    {
        await ResetAsync(@"DELETE FROM truckinfoinstallments;
            INSERT INTO truckinfoinstallments (RegNo, InstallmentDate, Installmentamount, finperiodclosed) VALUES
                ('INS1GP', '2024-01-31', 9000, 'Y'), ('INS1GP', '2024-02-29', 9000, 'N');");
        var client = app.CreateClient();

        var wrongTotal = await client.PostAsJsonAsync($"{Api}/vehicles/ins1gp/installments/recalculate", new { firstInstallmentDate = "2024-01-31", totalInstallmentCount = 5, paymentStructure = new[] { new { installment = 10000, installmentCount = 2 } } });
        Assert.Equal(HttpStatusCode.BadRequest, wrongTotal.StatusCode);
        var recalculated = await client.PostAsJsonAsync($"{Api}/vehicles/ins1gp/installments/recalculate", new { firstInstallmentDate = "2024-01-31", totalInstallmentCount = 4, paymentStructure = new[] { new { installment = 10000, installmentCount = 2 }, new { installment = 5000, installmentCount = 1 } } });
        Assert.Equal(HttpStatusCode.OK, recalculated.StatusCode);

        var rows = (await client.GetFromJsonAsync<JsonElement>($"{Api}/vehicles/INS1GP/installments")).EnumerateArray()
            .Select(r => $"{r.GetProperty("InstallmentDate").GetDateTime():yyyy-MM-dd} {r.GetProperty("InstallmentAmount").GetDecimal():0}").ToList();
        Assert.Equal(new[] { "2024-01-31 9000", "2024-02-29 10000", "2024-03-29 10000", "2024-04-29 5000" }, rows);
    }

    [Fact]
    public async Task An_uploaded_checklist_scan_is_served_back_and_marks_that_day_scanned()
    {
        await ResetAsync("DELETE FROM scancsvehicles; DELETE FROM dailychecklist;");
        var client = app.CreateClient();
        var pdf = "%PDF-1.4 checklist"u8.ToArray();
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(pdf), "file", "day.pdf" },
            { new StringContent("scn1gp"), "regNo" },
            { new StringContent("3"), "scanType" },
            { new StringContent("2024-03-05"), "scanDate" }
        };

        var uploaded = await (await client.PostAsync($"{Api}/scanned-documents/upload", form)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(pdf, await client.GetByteArrayAsync($"{Api}/scanned-documents/file/{uploaded.GetProperty("autoNo").GetInt32()}"));
        var month = await client.GetFromJsonAsync<JsonElement>($"{Api}/daily-checklist/month?regNo=SCN1GP&year=2024&month=3");
        Assert.Equal(1, month.GetProperty("stats").GetProperty("completedScanned").GetInt32());
    }

    [Fact]
    public async Task A_checklist_scan_uploaded_with_a_display_name_keeps_the_days_checklist_number()
    {
        await ResetAsync("DELETE FROM scancsvehicles; DELETE FROM dailychecklist; INSERT INTO dailychecklist (REGNO, CLDATE, CLNUMBER, CLSCANED) VALUES ('SCN2GP', '2024-03-06', '41', 'N');");
        var client = app.CreateClient();
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent("%PDF-1.4 checklist"u8.ToArray()), "file", "day.pdf" },
            { new StringContent("scn2gp"), "regNo" },
            { new StringContent("3"), "scanType" },
            { new StringContent("Checklist 6 March.pdf"), "fileDisplayName" },
            { new StringContent("2024-03-06"), "scanDate" }
        };

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Api}/scanned-documents/upload", form)).StatusCode);

        await using var db = app.Db();
        Assert.Equal("41|Y", await db.ExecuteScalarAsync<string>("SELECT CONCAT(CLNUMBER, '|', CLSCANED) FROM dailychecklist WHERE REGNO = 'SCN2GP'"));
    }
}
