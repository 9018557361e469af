using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Talnomex.Dashboard.Backend.Tests.MaintenancePlanning;

[Collection("app")]
public class PreTripTests(TestApp app)
{
    private async Task SeedFleetAsync(string extraSql = "")
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM truckinfo; DELETE FROM trailerainfo; DELETE FROM drivers; DELETE FROM telegram_truck_sessions;
            DELETE FROM pretrip_templates; DELETE FROM pretrip_template_questions; DELETE FROM pretrip_template_trucks; DELETE FROM pretrip_inspections; DELETE FROM pretrip_inspection_answers;
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, MAKE, model, TRUCKTYPE, SUSPENDED) VALUES ('R1', 'T01', 'Volvo', 'FH', 'Horse', 'N'), ('R2', 'T02', 'MAN', 'TGS', NULL, 'Y');
            INSERT INTO trailerainfo (REGISTRATIONNO, FLEETNO, MAKE) VALUES ('TR1', 'TL1', 'Henred');
            INSERT INTO drivers (DRIVERNO, DRIVERNAMES, DRIVERSURENAME, DRIVERLICENSE) VALUES ('D1', 'Sam', 'Moyo', 'L123');
            INSERT INTO telegram_truck_sessions (regno, telegram_chat_id, driver_name) VALUES ('R1', 555, 'Sam Moyo');" + extraSql);
    }

    [Fact]
    public async Task A_template_is_built_with_questions_and_trucks_edited_dispatched_and_its_inspections_read_back()
    {
        await SeedFleetAsync(@" UPDATE telegram_truck_sessions SET telegram_chat_id = 556; DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYCODE, telegram_bot_token) VALUES (1, '123:BOT');");
        var client = app.CreateClient();

        var lookups = await client.GetFromJsonAsync<JsonElement>("/api/pretrip/lookups");
        var truck = Assert.Single(lookups.GetProperty("trucks").EnumerateArray());
        Assert.True(truck.GetProperty("isPairedWithTelegram").GetBoolean());
        Assert.Equal("Volvo FH", truck.GetProperty("makeModel").GetString());
        Assert.Equal("Sam Moyo", Assert.Single(lookups.GetProperty("drivers").EnumerateArray()).GetProperty("fullNames").GetString());

        var created = await client.PostAsJsonAsync("/api/pretrip/templates", new
        {
            templateName = "Daily walkaround",
            questions = new object[] { new { questionText = "Tyres ok?", category = "Tyres & Wheels" }, new { questionText = " " }, new { questionText = "Brakes ok?", isCriticalDefect = true } },
            assignedTruckRegs = new[] { "T01" }
        });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        int id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("templateId").GetInt32();

        var detail = await client.GetFromJsonAsync<JsonElement>($"/api/pretrip/templates/{id}");
        Assert.Equal(new[] { "Tyres ok?", "Brakes ok?" }, detail.GetProperty("questions").EnumerateArray().Select(q => q.GetProperty("questionText").GetString()));
        Assert.Equal("R1", Assert.Single(detail.GetProperty("assignedTrucks").EnumerateArray()).GetProperty("regNo").GetString());

        // An older client's payload: the name under "name", trucks under "truckRegs", a string flag.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/pretrip/templates/{id}", new { name = "Renamed", isActive = "Y", questions = new[] { new { questionText = "Lights ok?" } }, truckRegs = new[] { "R1", "NEW1" } })).StatusCode);
        var listed = Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/pretrip/templates")).EnumerateArray());
        Assert.Equal("Renamed", listed.GetProperty("templateName").GetString());
        Assert.Equal(1, listed.GetProperty("questionsCount").GetInt32());
        Assert.Equal(2, listed.GetProperty("assignedTrucksCount").GetInt32());

        var dispatched = await (await client.PostAsync($"/api/pretrip/templates/{id}/dispatch-now", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, dispatched.GetProperty("dispatchedSuccess").GetInt32());
        Assert.Equal(1, dispatched.GetProperty("pairedCabsNotified").GetInt32());
        await client.PostAsync($"/api/pretrip/templates/{id}/dispatch-now", null);
        var inspections = (await client.GetFromJsonAsync<JsonElement>("/api/pretrip/inspections?regno=R1&status=PENDING")).EnumerateArray().ToList();
        int inspectionId = Assert.Single(inspections).GetProperty("id").GetInt32();
        var sent = JsonDocument.Parse(await new HttpClient().GetStringAsync($"{app.StubsUrl}/_store/Telegram/messages")).RootElement.EnumerateArray().Last(m => m.GetProperty("chat_id").GetString() == "556");
        Assert.Contains("`T01` (R1)", sent.GetProperty("text").GetString());
        Assert.Equal("123:BOT", sent.GetProperty("token").GetString());
        Assert.Equal($"pretrip_start:{TestApp.DatabaseName}:{inspectionId}", sent.GetProperty("reply_markup").GetProperty("inline_keyboard")[0][0].GetProperty("callback_data").GetString());
        Assert.Equal("Renamed", inspections[0].GetProperty("templateName").GetString());

        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO pretrip_inspection_answers (id, inspection_id, question_text, answer, is_problem, photo_blob) VALUES (901, @Id, 'Lights ok?', 'NO', 1, x'FFD8FF'), (902, @Id, 'Horn ok?', 'YES', 0, NULL)", new { Id = inspectionId });
        var inspection = await client.GetFromJsonAsync<JsonElement>($"/api/pretrip/inspections/{inspectionId}");
        Assert.Equal(2, inspection.GetProperty("answers").GetArrayLength());
        Assert.True(Assert.Single(inspection.GetProperty("defects").EnumerateArray()).GetProperty("hasPhoto").GetBoolean());
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, await client.GetByteArrayAsync($"/api/pretrip/inspections/{inspectionId}/photos/901"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/pretrip/inspections/{inspectionId}/photos/902")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/pretrip/templates/{id}")).StatusCode);
        Assert.Equal("N", (await client.GetFromJsonAsync<JsonElement>($"/api/pretrip/templates/{id}")).GetProperty("isActive").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/pretrip/templates/999/dispatch-now", null)).StatusCode);
    }

    [Fact]
    public async Task The_daily_dispatch_opens_todays_inspections_and_sends_paired_cabs_the_start_button()
    {
        await SeedFleetAsync(@" DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYCODE, telegram_enabled, telegram_bot_token) VALUES (1, 'N', '123:BOT');
            INSERT INTO pretrip_templates (id, template_name, is_active) VALUES (7, 'Morning check', 'Y'), (8, 'Retired', 'N');
            INSERT INTO pretrip_template_trucks (template_id, fleetno, regno, is_active) VALUES (7, 'T01', 'R1', 1), (7, 'T02', 'R2', 1), (8, 'T01', 'R1', 1);");
        var job = app.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "PreTripDailyDispatchBackgroundService");
        var run = job.GetType().GetMethod("RunDailyDispatchesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // Telegram switched off for the company: nothing is opened.
        await (Task)run.Invoke(job, null)!;
        await using (var db = app.Db())
        {
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM pretrip_inspections"));
            await db.ExecuteAsync("UPDATE companyinfo SET telegram_enabled = 'Y'");
        }

        await (Task)run.Invoke(job, null)!;
        await (Task)run.Invoke(job, null)!;
        await using (var db = app.Db())
        {
            var opened = (await db.QueryAsync("SELECT id, regno, template_id, status, inspection_date FROM pretrip_inspections ORDER BY regno")).ToList();
            Assert.Equal(new[] { "R1", "R2" }, opened.Select(i => (string)i.regno));
            Assert.All(opened, i => Assert.Equal(7, (int)i.template_id));
            Assert.All(opened, i => Assert.Equal(DateTime.Today, (DateTime)i.inspection_date));
            var messages = JsonDocument.Parse(await new HttpClient().GetStringAsync($"{app.StubsUrl}/_store/Telegram/messages")).RootElement.EnumerateArray()
                .Where(m => m.GetProperty("chat_id").GetString() == "555").ToList();
            Assert.Equal(2, messages.Count);
            Assert.Contains("`T01` (R1)", messages[0].GetProperty("text").GetString());
            Assert.Equal("123:BOT", messages[0].GetProperty("token").GetString());
            Assert.Equal($"pretrip_start:{TestApp.DatabaseName}:{(int)opened[0].id}",
                messages[0].GetProperty("reply_markup").GetProperty("inline_keyboard")[0][0].GetProperty("callback_data").GetString());
        }
    }

    [Fact]
    public async Task An_uploaded_sheet_is_matched_to_its_truck_confirmed_and_its_defects_scheduled()
    {
        await SeedFleetAsync(@" DELETE FROM pretrip_uploaded_documents; DELETE FROM maintenance_schedules;
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO) VALUES ('ND123GP', 'T05');
            INSERT INTO pretrip_templates (id, template_name, is_active) VALUES (4, 'Retired', 'N'), (5, 'Paper sheet', 'Y');
            INSERT INTO pretrip_template_questions (template_id, sequence_order, category, question_text, pass_answer) VALUES (5, 2, 'Cab & Safety', 'Horn ok?', 'YES'), (5, 1, 'Tyres & Wheels', 'Tyres ok?', 'YES');");
        var client = app.CreateClient();
        var pdf = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D };

        var form = new MultipartFormDataContent { { new ByteArrayContent(pdf) { Headers = { ContentType = new("application/pdf") } }, "file", "pretrip ND 123 GP.pdf" } };
        var uploaded = await (await client.PostAsync("/api/pretrip/upload", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("ND123GP", uploaded.GetProperty("detected").GetProperty("regNo").GetString());
        Assert.Equal("T05", uploaded.GetProperty("detected").GetProperty("fleetNo").GetString());
        Assert.Equal(5, uploaded.GetProperty("templateId").GetInt32());
        var questions = uploaded.GetProperty("questions").EnumerateArray().ToList();
        Assert.Equal(new[] { "Tyres ok?", "Horn ok?" }, questions.Select(q => q.GetProperty("questionText").GetString()));
        int docId = uploaded.GetProperty("documentId").GetInt32();

        var confirmed = await (await client.PostAsJsonAsync($"/api/pretrip/upload/{docId}/confirm", new
        {
            regNo = "nd123gp", driverId = "D1", odometerReading = 88000, inspectionDate = "2026-05-04", templateId = 5,
            answers = new[] { new { questionId = questions[0].GetProperty("questionId").GetInt32(), questionText = "Tyres ok?", answer = "NO", isProblem = true, driverComment = "Cut in sidewall" }, new { questionId = 0, questionText = "Horn ok?", answer = "YES", isProblem = false, driverComment = (string?)null } }
        })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, confirmed.GetProperty("problemCount").GetInt32());
        int scheduleId = confirmed.GetProperty("maintenanceScheduleId").GetInt32();
        await using (var db = app.Db())
        {
            var inspection = await db.QuerySingleAsync("SELECT fleetno, driver_name, status, source_channel, maintenance_schedule_id FROM pretrip_inspections WHERE id = @Id", new { Id = confirmed.GetProperty("inspectionId").GetInt32() });
            Assert.Equal("T05", (string)inspection.fleetno);
            Assert.Equal("Sam Moyo", (string)inspection.driver_name);
            Assert.Equal("MANUAL_UPLOAD", (string)inspection.source_channel);
            Assert.Equal(scheduleId, (int)inspection.maintenance_schedule_id);
            Assert.Contains("Cut in sidewall", await db.ExecuteScalarAsync<string>("SELECT notes FROM maintenance_schedules WHERE autono = @Id", new { Id = scheduleId }));
        }

        var doc = Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/pretrip/upload/documents?status=APPROVED")).EnumerateArray());
        Assert.Equal(scheduleId, doc.GetProperty("maintenanceScheduleId").GetInt32());
        var file = await client.GetAsync($"/api/pretrip/upload/documents/{docId}/file");
        Assert.Equal("application/pdf", file.Content.Headers.ContentType!.MediaType);
        Assert.Equal(pdf, await file.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/pretrip/upload/999/confirm", new { regNo = "X" })).StatusCode);
    }
}
