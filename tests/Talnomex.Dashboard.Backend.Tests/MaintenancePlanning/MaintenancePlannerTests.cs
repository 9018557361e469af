using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.MaintenancePlanning;

[Collection("app")]
public class MaintenancePlannerTests(TestApp app)
{
    [Fact]
    public async Task A_schedule_is_planned_listed_in_its_months_with_its_job_cards_edited_and_kept_while_a_card_is_live()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM maintenance_schedules; DELETE FROM jobcards; DELETE FROM trailerainfo; DELETE FROM jobcardtypes;
                INSERT INTO trailerainfo (REGISTRATIONNO, FLEETNO) VALUES ('TRL1GP', 'TA1');
                INSERT INTO jobcardtypes (autono, description) VALUES (3, 'Service');");
        var client = app.CreateClient();

        var created = await client.PostAsJsonAsync("/api/maintenance-planner/schedule", new
        {
            fleetNo = " T01 ", regNo = "ABC123GP", vehicleType = "truck", serviceTypeName = "B-Service", status = "planned",
            estStartAt = "2026-04-29T08:00:00", estEndAt = "2026-05-02T17:00:00", trailerAFleetNo = "TA1", createdBy = "admin"
        });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        int id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO jobcards (JOBCARDNO, maintenancescheduleid, JOBCARDTYPE, TOTALCOSTINCL, JOBCARDCANCEL) VALUES (71, @Id, 3, 250, 'N'), (72, @Id, 3, 99, 'Y')", new { Id = id });

        // The estimated window crosses into May, so the schedule shows in both months, not in June.
        var april = await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/schedules?month=2026-04");
        var item = Assert.Single(april.EnumerateArray());
        Assert.Equal("T01", item.GetProperty("fleetNo").GetString());
        Assert.Equal("TRUCK", item.GetProperty("vehicleType").GetString());
        Assert.Equal("TRL1GP", item.GetProperty("trailerARegNo").GetString());
        Assert.Equal("2026-04-29T00:00:00", item.GetProperty("scheduleDate").GetString());
        Assert.Equal(71, Assert.Single(item.GetProperty("linkedJobCards").EnumerateArray()).GetProperty("jobCardNo").GetInt32());
        Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/schedules?month=2026-05")).EnumerateArray());
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/schedules?month=2026-06")).EnumerateArray());

        var updated = await client.PutAsJsonAsync($"/api/maintenance-planner/schedule/{id}", new { fleetNo = "T02", regNo = "XYZ9GP", startAt = "2026-06-03T07:30:00", status = "in_progress" });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var read = await client.GetFromJsonAsync<JsonElement>($"/api/maintenance-planner/schedule/item/{id}");
        Assert.Equal("T02", read.GetProperty("fleetNo").GetString());
        Assert.Equal("IN_PROGRESS", read.GetProperty("status").GetString());
        Assert.Equal("2026-06-03T00:00:00", read.GetProperty("scheduleDate").GetString());
        Assert.Equal("Service", read.GetProperty("linkedJobCards")[0].GetProperty("jobTypeName").GetString());
        Assert.Single((await client.GetFromJsonAsync<JsonElement>($"/api/maintenance-planner/schedule/{id}/jobcards")).EnumerateArray());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/maintenance-planner/schedule/{id}")).StatusCode);
        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE jobcards SET JOBCARDCANCEL = 'Y'");
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/maintenance-planner/schedule/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/maintenance-planner/schedule/item/{id}")).StatusCode);
    }

    [Fact]
    public async Task The_item_update_resets_what_it_is_not_sent_looks_up_trailers_and_the_item_delete_is_audited()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM maintenance_schedules; DELETE FROM trailerainfo; DELETE FROM audit_logs;
                INSERT INTO trailerainfo (REGISTRATIONNO, FLEETNO) VALUES ('TRLB1GP', 'TB1');
                INSERT INTO maintenance_schedules (autono, fleetno, scheduledate, servicetypename, status, notes, trailera_fleetno, trailera_regno)
                VALUES (5, 'T01', '2026-03-02', 'A-Service', 'PLANNED', 'old', 'TA1', 'TRL1GP');");
        var client = app.CreateClient();

        var put = await client.PutAsJsonAsync("/api/maintenance-planner/5", new { status = "completed", trailerBFleetNo = "TB1", endAt = "2026-03-03T12:00:00" });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        await using (var db = app.Db())
        {
            var row = await db.QuerySingleAsync("SELECT scheduledate, status, notes, trailera_fleetno, trailerb_regno FROM maintenance_schedules WHERE autono = 5");
            Assert.Equal(new DateTime(2026, 3, 2), (DateTime)row.scheduledate);
            Assert.Equal("COMPLETED", (string)row.status);
            Assert.Equal("", (string)row.notes);
            Assert.Null(row.trailera_fleetno);
            Assert.Equal("TRLB1GP", (string)row.trailerb_regno);
        }
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/maintenance-planner/77", new { status = "x" })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/maintenance-planner/5")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/maintenance-planner/5")).StatusCode);
        await using (var db = app.Db())
            Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM audit_logs WHERE entity_name = 'MaintenanceSchedule' AND entity_id = '5' AND action = 'DELETE'"));
    }

    [Fact]
    public async Task The_reports_split_running_finished_and_missed_services_and_the_summary_counts_them()
    {
        var past = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss");
        var future = DateTime.Now.AddDays(3).ToString("yyyy-MM-dd HH:mm:ss");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM maintenance_schedules; DELETE FROM jobcards;
                INSERT INTO maintenance_schedules (autono, fleetno, regno, vehicletype, scheduledate, status, startat, est_startat, est_endat, supplierid) VALUES
                    (1, 'T01', 'R1', 'TRUCK', '2026-01-05', 'IN_PROGRESS', NULL, @Past, @Past, 'S1'),
                    (2, 'T02', 'R2', 'TRUCK', '2026-01-05', 'PLANNED', @Past, @Past, @Future, 'S2'),
                    (3, 'T03', 'R3', 'TRAILER', '2026-01-05', 'COMPLETED', @Past, NULL, NULL, NULL),
                    (4, 'T04', 'R4', 'TRUCK', '2026-01-05', 'COMPLETED', @Past, NULL, NULL, NULL),
                    (5, 'T05', 'R5', 'TRUCK', '2026-01-05', 'COMPLETED', @Past, NULL, NULL, NULL),
                    (6, 'T06', 'R6', 'TRUCK', '2026-01-05', 'SKIPPED', NULL, NULL, NULL, NULL),
                    (7, 'T07', 'R7', 'TRUCK', '2020-01-05', 'PLANNED', NULL, NULL, NULL, NULL);
                INSERT INTO jobcards (JOBCARDNO, maintenancescheduleid, TOTALCOSTINCL, COMPLETED, JOBCARDCANCEL) VALUES
                    (11, 1, 100, 'N', 'N'), (12, 1, 50, 'Y', 'N'), (13, 4, 80, 'N', 'N'), (14, 4, 20, 'Y', 'N'), (15, 5, 70, 'Y', 'N');",
                new { Past = past, Future = future });
        var client = app.CreateClient();

        var running = (await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/reports/in-progress")).EnumerateArray().ToList();
        Assert.Equal(new[] { 1, 2 }, running.Select(r => r.GetProperty("id").GetInt32()));
        Assert.True(running[0].GetProperty("isOverdue").GetBoolean());
        Assert.Equal(150m, running[0].GetProperty("totalIncurredCost").GetDecimal());
        Assert.False(running[1].GetProperty("isOverdue").GetBoolean());
        Assert.Equal(50, running[1].GetProperty("progressPercent").GetDouble(), 0);
        Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/reports/in-progress?supplierId=S2")).EnumerateArray());

        var incomplete = (await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/reports/jobcards-incomplete")).EnumerateArray()
            .ToDictionary(r => r.GetProperty("id").GetInt32());
        Assert.Equal(new[] { 3, 4 }, incomplete.Keys.Order());
        Assert.Equal("NO_JOBCARDS", incomplete[3].GetProperty("issueType").GetString());
        Assert.True(incomplete[3].GetProperty("canCreateJobCard").GetBoolean());
        Assert.Equal("Job Card #13 is still open / incomplete", incomplete[4].GetProperty("issueDescription").GetString());
        Assert.Equal(100m, incomplete[4].GetProperty("totalCostIncl").GetDecimal());
        Assert.Equal(3, Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/reports/jobcards-incomplete?issueFilter=no_jobcards")).EnumerateArray()).GetProperty("id").GetInt32());

        var summary = await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/reports/summary");
        Assert.Equal(2, summary.GetProperty("inProgressCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("inProgressOverdueCount").GetInt32());
        Assert.Equal(2, summary.GetProperty("jobcardsIncompleteCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("noJobcardsCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("skippedCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("missedDueDateCount").GetInt32());
    }

    [Fact]
    public async Task Service_types_keep_one_row_per_name_and_a_rename_onto_another_name_is_refused()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM maintenance_service_types");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/maintenance-planner/service-types", new { name = "Oil Change ", intervalDays = 90 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/maintenance-planner/service-types", new { name = "oil change", intervalDays = 60, color = "red" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/maintenance-planner/service-types", new { name = "Brakes" })).StatusCode);

        var types = (await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/service-types")).EnumerateArray().ToList();
        Assert.Equal(new[] { "Brakes", "Oil Change" }, types.Select(t => t.GetProperty("name").GetString()));
        Assert.Equal(60, types[1].GetProperty("intervalDays").GetInt32());
        Assert.Equal("red", types[1].GetProperty("color").GetString());
        Assert.Equal("indigo", types[0].GetProperty("color").GetString());

        int brakesId = types[0].GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/maintenance-planner/service-types", new { id = brakesId, name = "OIL CHANGE" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/maintenance-planner/service-types/{brakesId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/maintenance-planner/service-types/{brakesId}")).StatusCode);
    }

    [Fact]
    public async Task The_vehicle_list_merges_fleet_numbers_and_carries_each_vehicles_latest_permits()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM truckinfo; DELETE FROM trailerainfo; DELETE FROM permitexpdates; DELETE FROM permittypes; DELETE FROM subgeneralinfo;
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, SUSPENDED) VALUES ('ABC1GP', 'T01', NULL, 'N'), ('OLD1GP', 'T09', '999999', 'Y');
                INSERT INTO trailerainfo (REGISTRATIONNO, FLEETNO, COMPANY) VALUES ('TRL1GP', 't01 ', 'ACME');
                INSERT INTO permittypes (CODE, DESCRIPTION) VALUES (1, 'Licence'), (2, 'Cross-border');
                INSERT INTO permitexpdates (regno, code, expdate) VALUES ('ABC1GP', 1, '2026-01-31'), ('ABC1GP', 1, '2027-01-31'), ('T01', 1, '2028-01-31'), ('T01', 2, '2026-06-30');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('S2', 'Zed Repairs', 2), ('S1', 'Acme Diesel', 2), ('S3', 'Haulier', 0);");
        var client = app.CreateClient();

        var vehicles = (await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/vehicles")).EnumerateArray().ToList();
        Assert.Equal(2, vehicles.Count);
        var truck = vehicles.Single(v => v.GetProperty("vehicleType").GetString() == "TRUCK");
        Assert.Equal("999999", truck.GetProperty("crNumber").GetString());
        var permits = truck.GetProperty("permits").EnumerateArray().ToList();
        Assert.Equal(new[] { 1, 2 }, permits.Select(p => p.GetProperty("permitCode").GetInt32()));
        Assert.StartsWith("2027-01-31", permits[0].GetProperty("permitExpDate").GetString());
        Assert.Equal("ACME", vehicles.Single(v => v.GetProperty("vehicleType").GetString() == "TRAILER").GetProperty("crNumber").GetString());

        Assert.Equal("TRL1GP", Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/trailers")).EnumerateArray()).GetProperty("registrationNo").GetString());
        Assert.Equal(new[] { "Acme Diesel", "Zed Repairs" }, (await client.GetFromJsonAsync<JsonElement>("/api/maintenance-planner/suppliers")).EnumerateArray().Select(s => s.GetProperty("Name").GetString()));
    }
}
