using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;

namespace Talnomex.Dashboard.Backend.Tests.Messaging;

[Collection("app")]
public class TelegramWebhookTests(TestApp app)
{
    private const string Token = "700100200:AAmessagingTestBotTokenValue000001";
    private static readonly string Db = TestApp.DatabaseName;

    private async Task SetUpBotAsync(string secret = "")
    {
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM companyinfo; DELETE FROM workemail; DELETE FROM dieseltrans; DELETE FROM diesel_depots; DELETE FROM truckinfo;");
        await db.ExecuteAsync(@"INSERT INTO companyinfo (COMPANYNAME, telegram_enabled, telegram_bot_token, telegram_bot_username, telegram_webhook_secret)
            VALUES ('Haul Co', 'Y', @Token, 'HaulBot', @Secret)", new { Token, Secret = secret });
        await app.CreateClient().GetAsync("/api/telegram/loads/0/link"); // the bot creates its tables on first use
        await db.ExecuteAsync("DELETE FROM telegram_truck_sessions; DELETE FROM telegram_truck_mappings; DELETE FROM telegram_user_states; DELETE FROM telegram_phone_mappings;");
        await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, SLNNAME, cellnumber) VALUES ('C1', 'Ann Controller', '082 111 2233')");
    }

    private static object Message(long chatId, string text) => new
    {
        update_id = 1,
        message = new { message_id = 10, from = new { id = chatId, first_name = "Dan", username = "dan" }, chat = new { id = chatId }, text }
    };

    private async Task<List<JsonElement>> SentToAsync(string bucket, long chatId) =>
        JsonDocument.Parse(await new HttpClient().GetStringAsync($"{app.StubsUrl}/_store/{bucket}")).RootElement.EnumerateArray()
            .Where(m => m.GetProperty("chat_id").GetString() == chatId.ToString()).ToList();

    [Fact]
    public async Task A_start_link_pairs_the_staff_user_and_the_bot_answers_in_the_chat()
    {
        await SetUpBotAsync();
        var client = app.CreateClient();

        var response = await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", Message(5501, $"/start {Db}_USER_C1"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var reply = Assert.Single(await SentToAsync("Telegram/messages", 5501));
        Assert.Contains("Staff Account Paired Successfully", reply.GetProperty("text").GetString());
        await using var db = app.Db();
        Assert.Equal(5501L, await db.ExecuteScalarAsync<long>("SELECT telegram_chat_id FROM workemail WHERE SLNCODE = 'C1'"));
        Assert.Equal(5501L, await db.ExecuteScalarAsync<long>("SELECT telegram_chat_id FROM telegram_phone_mappings WHERE phone_normalized = '27821112233'"));
        var staff = JsonDocument.Parse(await client.GetStringAsync("/api/telegram/staff-users")).RootElement.EnumerateArray().Single();
        Assert.Equal($"https://t.me/HaulBot?start={Db}_USER_C1", staff.GetProperty("deepLinkUrl").GetString());
    }

    [Fact]
    public async Task Only_the_senders_own_contact_card_links_the_staff_profile()
    {
        await SetUpBotAsync();
        object Contact(long userId) => new
        {
            update_id = 6,
            message = new { message_id = 15, from = new { id = 5601 }, chat = new { id = 5601 }, contact = new { phone_number = "+27821112233", first_name = "Ann", user_id = userId } }
        };
        var client = app.CreateClient();
        await using var db = app.Db();

        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", Contact(5602));
        Assert.Null(await db.ExecuteScalarAsync<long?>("SELECT telegram_chat_id FROM workemail WHERE SLNCODE = 'C1'"));

        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", Contact(5601));
        Assert.Equal(5601L, await db.ExecuteScalarAsync<long?>("SELECT telegram_chat_id FROM workemail WHERE SLNCODE = 'C1'"));
    }

    [Fact]
    public async Task A_fuel_slip_document_is_stored_under_an_image_or_pdf_extension_only()
    {
        await SetUpBotAsync();
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM diesel_slips; INSERT INTO dieseltrans (ODERNO, HORSEREGNO, ORDERLITER) VALUES (7402, 'DS1GP', 200)");
        await new HttpClient().PostAsJsonAsync($"{app.StubsUrl}/_store/Telegram/files", new { file_id = "SLIP-5701", file_path = "documents/slip.html", content_base64 = "c2xpcA==" });

        await app.CreateClient().PostAsJsonAsync($"/api/telegram/webhook/{Db}", new { update_id = 7, message = new { message_id = 16, from = new { id = 5701 }, chat = new { id = 5701 }, caption = "fuel order #7402", document = new { file_id = "SLIP-5701", file_name = "slip.html" } } });

        Assert.EndsWith(".jpg", await db.ExecuteScalarAsync<string>("SELECT file_path FROM diesel_slips WHERE order_no = 7402"));
    }

    [Fact]
    public async Task A_document_from_a_driver_without_a_truck_session_is_not_put_on_another_trucks_load()
    {
        await SetUpBotAsync();
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM loadcons WHERE LOADCONNO = 7303; INSERT INTO loadcons (LOADCONNO, REGNO, LOADED, FILESCANNED, LOADEDDATE) VALUES (7303, 'LD1GP', 'N', 'N', NOW() + INTERVAL 1 DAY)");
        await new HttpClient().PostAsJsonAsync($"{app.StubsUrl}/_store/Telegram/files", new { file_id = "POD-5703", file_path = "photos/pod.jpg", content_base64 = "/9j/4AAQ" });

        await app.CreateClient().PostAsJsonAsync($"/api/telegram/webhook/{Db}", new { update_id = 8, message = new { message_id = 17, from = new { id = 5703 }, chat = new { id = 5703 }, photo = new[] { new { file_id = "POD-5703", width = 640, height = 480 } } } });

        Assert.Contains("No active open load matched", (await SentToAsync("Telegram/messages", 5703)).Last().GetProperty("text").GetString());
        Assert.Equal("N", await db.ExecuteScalarAsync<string>("SELECT FILESCANNED FROM loadcons WHERE LOADCONNO = 7303"));
    }

    [Fact]
    public async Task A_fuel_slip_from_a_driver_without_a_truck_session_or_order_confirms_no_other_trucks_order()
    {
        await SetUpBotAsync();
        await using var db = app.Db();
        await db.ExecuteAsync("DELETE FROM diesel_slips; INSERT INTO dieseltrans (ODERNO, HORSEREGNO, ORDERLITER, ORDERDATE) VALUES (7404, 'FS1GP', 300, NOW())");
        await new HttpClient().PostAsJsonAsync($"{app.StubsUrl}/_store/Telegram/files", new { file_id = "SLIP-5704", file_path = "photos/slip.jpg", content_base64 = "/9j/4AAQ" });

        await app.CreateClient().PostAsJsonAsync($"/api/telegram/webhook/{Db}", new { update_id = 9, message = new { message_id = 18, from = new { id = 5704 }, chat = new { id = 5704 }, caption = "fuel slip", photo = new[] { new { file_id = "SLIP-5704", width = 640, height = 480 } } } });

        Assert.Null(await db.ExecuteScalarAsync<string>("SELECT CRCONFIRM FROM dieseltrans WHERE ODERNO = 7404"));
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM diesel_slips"));
    }

    [Fact]
    public async Task A_claimed_truck_gets_its_fuel_voucher_and_status_and_can_be_signed_out_from_dispatch()
    {
        await SetUpBotAsync();
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT INTO truckinfo (REGISTRATIONO, FLEETNO) VALUES ('AB12CD', 'F7')");
            await db.ExecuteAsync("INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, diesel_msg_template) VALUES (3, 'North Depot', 'COMPACT')");
            await db.ExecuteAsync(@"INSERT INTO dieseltrans (ODERNO, HORSEREGNO, ORDERLITER, ORDERDATE, DEPOTCODE, DEPOTNAME, PASTELREF)
                VALUES (7101, 'AB12CD', 300, '2026-03-05', 3, 'North Depot', '9911')");
        }
        var client = app.CreateClient();

        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", Message(7702, "/claim ab12cd"));
        Assert.Contains("Truck Cab Paired Successfully", (await SentToAsync("Telegram/messages", 7702)).Last().GetProperty("text").GetString());

        var dispatch = JsonDocument.Parse(await (await client.PostAsync("/api/telegram/diesel/7101/dispatch", null)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("TRUCK_CAB", dispatch.GetProperty("recipientType").GetString());
        var voucher = (await SentToAsync("Telegram/photos", 7702)).Last();
        Assert.Equal("Fuel Order #7101: 300.00L for AB12CD at North Depot. PIN: 9911. Date: 2026-03-05.", voucher.GetProperty("caption").GetString());

        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", new
        {
            update_id = 2,
            callback_query = new { id = "cb1", from = new { id = 7702, first_name = "Dan" }, message = new { message_id = 11, chat = new { id = 7702 } }, data = $"cab_status:{Db}:AB12CD" }
        });
        Assert.Contains("Fuel Order #7101: 300.00L at North Depot", (await SentToAsync("Telegram/messages", 7702)).Last().GetProperty("text").GetString());

        var session = JsonDocument.Parse(await client.GetStringAsync("/api/telegram/trucks/AB-12-CD/session")).RootElement;
        Assert.Equal(7702, session.GetProperty("telegramChatId").GetInt64());
        Assert.Equal("Dan", session.GetProperty("driverName").GetString());
        await client.PostAsJsonAsync("/api/telegram/trucks/AB12CD/signout", new { Reason = "Shift over" });
        Assert.Contains("*Reason:* Shift over", (await SentToAsync("Telegram/messages", 7702)).Last().GetProperty("text").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/telegram/trucks/AB12CD/session")).StatusCode);
    }

    [Fact]
    public async Task Fuel_confirm_asks_for_the_fill_details_and_records_the_reply_on_the_order()
    {
        await SetUpBotAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO dieseltrans (ODERNO, HORSEREGNO, ORDERLITER, ORDERAMOUNT, DEPOTPRICE) VALUES (7201, 'CC1', 420, 8400, 20)");
        var client = app.CreateClient();

        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", new
        {
            update_id = 3,
            callback_query = new { id = "cb2", from = new { id = 8803 }, message = new { message_id = 12, chat = new { id = 8803 } }, data = $"fuel_confirm:{Db}:7201" }
        });
        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", Message(8803, "400 125550 DOK1"));

        Assert.Contains("Fuel Details Recorded for Order #7201", (await SentToAsync("Telegram/messages", 8803)).Last().GetProperty("text").GetString());
        await using var check = app.Db();
        var row = await check.QuerySingleAsync("SELECT CRCONFIRM, INVOICELITERS, INVOICEAMOUNT, ODOREADING, KWSORDER FROM dieseltrans WHERE ODERNO = 7201");
        Assert.Equal("Y", (string)row.CRCONFIRM);
        Assert.Equal(400m, (decimal)row.INVOICELITERS);
        Assert.Equal(8000m, (decimal)row.INVOICEAMOUNT);
        Assert.Equal(125550, (int)row.ODOREADING);
        Assert.Equal("DOK1", (string)row.KWSORDER);
    }

    [Fact]
    public async Task Fill_details_with_the_odometer_first_keep_the_litres_and_docket_apart()
    {
        await SetUpBotAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO dieseltrans (ODERNO, HORSEREGNO, ORDERLITER, ORDERAMOUNT, DEPOTPRICE) VALUES (7202, 'CC2', 420, 8400, 20)");
        var client = app.CreateClient();

        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", new
        {
            update_id = 4,
            callback_query = new { id = "cb3", from = new { id = 8804 }, message = new { message_id = 14, chat = new { id = 8804 } }, data = $"fuel_confirm:{Db}:7202" }
        });
        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", Message(8804, "odo 125550 litres 400 docket no 5521"));

        await using var check = app.Db();
        var row = await check.QuerySingleAsync("SELECT INVOICELITERS, ODOREADING, KWSORDER FROM dieseltrans WHERE ODERNO = 7202");
        Assert.Equal(400m, (decimal)row.INVOICELITERS);
        Assert.Equal(125550, (int)row.ODOREADING);
        Assert.Equal("5521", (string)row.KWSORDER);
    }

    [Fact]
    public async Task Settings_mask_the_token_register_the_webhook_and_updates_without_the_secret_are_refused()
    {
        await SetUpBotAsync(secret: "s3cret");
        var client = app.CreateClient();

        Assert.True(JsonDocument.Parse(await (await client.PostAsJsonAsync("/api/telegram/register-webhook", new { WebhookBaseUrl = "https://fleet.example/" })).Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
        var hook = JsonDocument.Parse(await new HttpClient().GetStringAsync($"{app.StubsUrl}/_store/Telegram/webhooks")).RootElement.EnumerateArray().Last();
        Assert.Equal($"https://fleet.example/api/telegram/webhook/{Db}", hook.GetProperty("url").GetString());
        Assert.Equal("s3cret", hook.GetProperty("secret_token").GetString());
        var settings = JsonDocument.Parse(await client.GetStringAsync("/api/telegram/settings")).RootElement;
        Assert.Equal("********", settings.GetProperty("botToken").GetString());
        Assert.True(settings.GetProperty("webhookConfigured").GetBoolean());

        await client.PostAsJsonAsync($"/api/telegram/webhook/{Db}", Message(9904, "/myid"));
        Assert.Empty(await SentToAsync("Telegram/messages", 9904));
        var signed = new HttpRequestMessage(HttpMethod.Post, $"/api/telegram/webhook/{Db}") { Content = JsonContent.Create(Message(9904, "/myid")) };
        signed.Headers.Add("X-Telegram-Bot-Api-Secret-Token", "s3cret");
        await client.SendAsync(signed);
        Assert.Contains("`9904`", Assert.Single(await SentToAsync("Telegram/messages", 9904)).GetProperty("text").GetString());
    }

    [Fact]
    public async Task A_driver_in_the_middle_of_a_pre_trip_or_fuel_reply_can_still_sign_out()
    {
        await SetUpBotAsync();
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM pretrip_inspections WHERE id = 9402; INSERT INTO pretrip_inspections (id, regno, status) VALUES (9402, 'SO1GP', 'IN_PROGRESS');
            INSERT INTO telegram_truck_sessions (regno, telegram_chat_id, driver_name) VALUES ('SO1GP', 9906, 'Dan'), ('SO2GP', 9907, 'Sam');
            INSERT INTO telegram_user_states (chat_id, company_db, state_action, entity_id, created_at, expires_at) VALUES
                (9906, @Db, 'PRETRIP_TRAILER_A', '9402', NOW(), NOW() + INTERVAL 1 HOUR), (9907, @Db, 'FUEL_CONFIRM_AWAITING_ODO_DOCKET', '7203', NOW(), NOW() + INTERVAL 1 HOUR)", new { Db });

        await app.CreateClient().PostAsJsonAsync($"/api/telegram/webhook/{Db}", Message(9906, "/signout"));
        await app.CreateClient().PostAsJsonAsync($"/api/telegram/webhook/{Db}", Message(9907, "/signout"));

        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM telegram_truck_sessions WHERE telegram_chat_id IN (9906, 9907)"));
        Assert.Null(await db.ExecuteScalarAsync<string>("SELECT trailer_reg_1 FROM pretrip_inspections WHERE id = 9402"));
    }

    [Fact]
    public async Task A_subcontractor_load_is_dispatched_to_the_subcontractor_desk_chat()
    {
        await SetUpBotAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM subgeneralinfo WHERE CRNUMBER = 'SUBT1'; DELETE FROM loadcons WHERE LOADCONNO = 7301;
                INSERT INTO subgeneralinfo (CRNUMBER, telegram_chat_id, telegram_group_title) VALUES ('SUBT1', 9904, 'Sub desk');
                INSERT INTO loadcons (LOADCONNO, REGNO, SUBCODE) VALUES (7301, 'SUB1GP', 'SUBT1')");
        var result = await (await app.CreateClient().PostAsync("/api/telegram/loads/7301/dispatch", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("SUB_GROUP", result.GetProperty("recipientType").GetString());
        Assert.Contains("SUBCONTRACTOR LOAD ALLOCATED", (await SentToAsync("Telegram/messages", 9904)).Last().GetProperty("text").GetString());
    }

    [Fact]
    public async Task A_pre_trip_licence_photo_is_logged_on_the_inspection()
    {
        await SetUpBotAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM pretrip_inspections WHERE id = 9401; INSERT INTO pretrip_inspections (id, regno, status) VALUES (9401, 'PT1GP', 'IN_PROGRESS');
                INSERT INTO telegram_user_states (chat_id, company_db, state_action, entity_id, created_at, expires_at) VALUES (9905, @Db, 'PRETRIP_DRIVER_AUTH', '9401', NOW(), NOW() + INTERVAL 1 HOUR)", new { Db });
        await new HttpClient().PostAsJsonAsync($"{app.StubsUrl}/_store/Telegram/files", new { file_id = "LIC-9905", file_path = "photos/lic.jpg", content_base64 = "/9j/4AAQ" });

        await app.CreateClient().PostAsJsonAsync($"/api/telegram/webhook/{Db}", new { update_id = 5, message = new { message_id = 13, from = new { id = 9905 }, chat = new { id = 9905 }, photo = new[] { new { file_id = "LIC-9905", width = 640, height = 480 } } } });

        Assert.Contains("License photo received", (await SentToAsync("Telegram/messages", 9905)).Last().GetProperty("text").GetString());
        await using var check = app.Db();
        Assert.Equal("LIC-9905", await check.ExecuteScalarAsync<string>("SELECT driver_license_scanned_barcode FROM pretrip_inspections WHERE id = 9401"));
    }
}
