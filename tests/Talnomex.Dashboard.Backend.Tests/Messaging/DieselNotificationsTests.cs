using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Messaging;

[Collection("app")]
public class DieselNotificationsTests(TestApp app)
{
    private async Task SetUpCompanyAsync(string channel, string provider)
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM workemail; DELETE FROM dieseltrans; DELETE FROM diesel_depots;
            DELETE FROM smslog; DELETE FROM apiservers; DELETE FROM apiserverschild;
            DELETE FROM stdbserver.diesel_notification_log WHERE companydb = @Db OR @Db LIKE CONCAT('%', REPLACE(companydb, '_db', ''), '%');", new { Db = TestApp.DatabaseName });
        await db.ExecuteAsync(@"INSERT INTO companyinfo (COMPANYNAME, diesel_dispatch_channel, whatsapp_provider, whatsapp_api_url, whatsapp_api_token,
                whatsapp_phone_number_id, whatsapp_business_account_id, whatsapp_cost_per_msg, smsdieselurl)
            VALUES ('Haul Co', @Channel, @Provider, '', 'wa-token', @PhoneId, '+14155550000', 0.35, '')", new { Channel = channel, Provider = provider, PhoneId = provider == "TWILIO" ? "AC77" : "PN77" });
        await db.ExecuteAsync(@"INSERT INTO workemail (SLNCODE, SLNNAME, cellnumber) VALUES ('C1', 'Ann Controller', '082 111 2233'), ('C2', 'Bob Controller', '083-444-5566')");
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private async Task<List<JsonElement>> StoreAsync(string bucket) =>
        JsonDocument.Parse(await new HttpClient().GetStringAsync($"{app.StubsUrl}/_store/{bucket}")).RootElement.EnumerateArray().ToList();

    [Fact]
    public async Task Dispatching_an_order_sends_the_depot_template_to_both_controllers_by_WhatsApp_and_SMS_and_bills_each_message()
    {
        await SetUpCompanyAsync("BOTH", "META");
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, diesel_msg_template, include_qrcode) VALUES (5, 'North Depot', 'TUNGSTEN', 'Y')");
            await db.ExecuteAsync(@"INSERT INTO dieseltrans (ODERNO, HORSEREGNO, FLEETNO, ORDERLITER, ORDERDATE, DEPOTCODE, controllernotification, acontrollernotification, PASTELREF)
                VALUES (7001, 'AB 12 CD GP', 'F12', 350, '2026-03-05', 5, 'C1', 'C2', '4455')");
        }
        var client = app.CreateClient();

        var result = await JsonAsync(await client.PostAsync("/api/notifications/diesel/orders/7001/dispatch", null));

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(4, result.GetProperty("messagesSucceeded").GetInt32());
        Assert.Equal(1.30m, result.GetProperty("totalCost").GetDecimal());
        var sent = (await StoreAsync("WhatsApp/messages")).Where(m => m.GetProperty("text").GetString()!.Contains("Cardless Code : 4455")).ToList();
        Assert.Equal(new[] { "27821112233", "27834445566" }, sent.Select(m => m.GetProperty("to").GetString()).Order());
        Assert.All(sent, m => Assert.Equal("image", m.GetProperty("type").GetString()));
        Assert.Contains("Reg No : AB 12 CD GP\nLitres : 350.00\nDepot : North Depot\nOrder Date : 2026-03-05", sent[0].GetProperty("text").GetString());
        await using (var db = app.Db())
        {
            Assert.Equal(2, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM smslog WHERE DRIVERNO = 'C1' AND DRIVERCELL = '082 111 2233'"));
        }
        var logged = await JsonAsync(await client.GetAsync("/api/employees/C1/sms-messages"));
        Assert.Equal(2, logged.GetArrayLength());
        Assert.Matches(@"^\d\d:\d\d:\d\d$", logged[0].GetProperty("smsTime").GetString());

        var summary = await JsonAsync(await client.GetAsync("/api/notifications/diesel/summary"));
        Assert.Equal(4, summary.GetProperty("totalMessages").GetInt32());
        Assert.Equal(0.70m, summary.GetProperty("whatsAppCost").GetDecimal());
        Assert.Equal(0.60m, summary.GetProperty("smsCost").GetDecimal());
        var smsLogs = await JsonAsync(await client.GetAsync("/api/notifications/diesel/logs?channel=sms"));
        Assert.Equal(2, smsLogs.GetProperty("totalCount").GetInt32());
        Assert.All(smsLogs.GetProperty("data").EnumerateArray(), l => Assert.Equal(7001, l.GetProperty("OrderNo").GetInt32()));
    }

    [Fact]
    public async Task Order_dispatch_skips_a_quiet_depot_unless_forced_and_prefixes_FMS_orders()
    {
        await SetUpCompanyAsync("WHATSAPP", "META");
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, diesel_msg_template, no_send_message, FMSonlinelink) VALUES
                (6, 'Quiet Depot', 'COMPACT', 'Y', 'N'), (7, 'FMS Depot', 'STANDARD', 'N', 'Y')");
            await db.ExecuteAsync("INSERT INTO apiservers (apino, apiorderprefix) VALUES (2, 'FM')");
            await db.ExecuteAsync("INSERT INTO apiserverschild (apiserverno, subcontractorno, subsregno) VALUES (2, 'S9', 'X9')");
            await db.ExecuteAsync(@"INSERT INTO dieseltrans (ODERNO, HORSEREGNO, ORDERLITER, DEPOTCODE, SUBCODE, controllernotification, externalorderno) VALUES
                (7002, 'QQ1', 100, 6, '', 'C1', ''), (7003, 'FF1', 200, 7, 'S9', 'C2', 'EXT-1')");
        }
        var client = app.CreateClient();

        var quiet = await JsonAsync(await client.PostAsync("/api/notifications/diesel/orders/7002/dispatch?force=false", null));
        Assert.True(quiet.GetProperty("success").GetBoolean());
        Assert.Equal(0, quiet.GetProperty("messagesAttempted").GetInt32());
        var forced = await JsonAsync(await client.PostAsync("/api/notifications/diesel/orders/7002/dispatch", null));
        Assert.Equal(1, forced.GetProperty("messagesSucceeded").GetInt32());

        await client.PostAsync("/api/notifications/diesel/orders/7003/dispatch", null);
        var fms = (await StoreAsync("WhatsApp/messages")).Last(m => m.GetProperty("to").GetString() == "27834445566");
        Assert.Contains("Diesel Order : FM7003\nReg No : FF1X9", fms.GetProperty("text").GetString());

        var missing = await JsonAsync(await client.PostAsync("/api/notifications/diesel/orders/9999/dispatch", null));
        Assert.False(missing.GetProperty("success").GetBoolean());
        Assert.Equal("Diesel order #9999 not found.", missing.GetProperty("summary").GetString());
    }

    [Fact]
    public async Task An_FMS_order_of_a_subcontractor_without_a_suffix_row_keeps_its_plain_registration()
    {
        await SetUpCompanyAsync("WHATSAPP", "META");
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, diesel_msg_template, FMSonlinelink) VALUES (7, 'FMS Depot', 'STANDARD', 'Y')");
            await db.ExecuteAsync("INSERT INTO apiservers (apino, apiorderprefix) VALUES (2, 'FM')");
            await db.ExecuteAsync("INSERT INTO apiserverschild (apiserverno, subcontractorno, subsregno) VALUES (2, 'S9', 'X9')");
            await db.ExecuteAsync("INSERT INTO dieseltrans (ODERNO, HORSEREGNO, ORDERLITER, DEPOTCODE, SUBCODE, controllernotification) VALUES (7004, 'FF2', 200, 7, 'S8', 'C2')");
        }

        await app.CreateClient().PostAsync("/api/notifications/diesel/orders/7004/dispatch", null);
        var text = (await StoreAsync("WhatsApp/messages")).Last(m => m.GetProperty("to").GetString() == "27834445566").GetProperty("text").GetString();
        Assert.Contains("Diesel Order : FM7004\nReg No : FF2\n", text);
    }

    [Fact]
    public async Task The_logs_and_summary_leave_out_another_company_whose_base_name_is_part_of_ours()
    {
        await SetUpCompanyAsync("SMS", "META");
        var other = TestApp.DatabaseName.Split('_')[0] + "_db";
        await using (var db = app.Db("stdbserver"))
            await db.ExecuteAsync(@"INSERT INTO diesel_notification_log (companydb, channel, recipient_cell, message_body, cost_amount, status, sent_datetime, billing_period)
                VALUES (@other, 'SMS', '0820000002', 'Other company', 0.30, 'SENT', NOW(), @period)", new { other, period = DateTime.UtcNow.ToString("yyyy-MM") });
        var client = app.CreateClient();

        Assert.Equal(0, (await JsonAsync(await client.GetAsync("/api/notifications/diesel/logs"))).GetProperty("totalCount").GetInt32());
        Assert.Equal(0, (await JsonAsync(await client.GetAsync("/api/notifications/diesel/summary"))).GetProperty("totalMessages").GetInt32());
    }

    [Fact]
    public async Task Config_lists_the_channels_companyinfo_enables()
    {
        await SetUpCompanyAsync("SMS", "META");
        await using (var db = app.Db()) await db.ExecuteAsync("UPDATE companyinfo SET whatsapp_enabled = 'Y', telegram_enabled = 'N'");
        var client = app.CreateClient();

        var config = await JsonAsync(await client.GetAsync("/api/notifications/diesel/config"));
        Assert.Equal("WhatsApp / SMS", config.GetProperty("description").GetString());
        Assert.Equal("MULTI", config.GetProperty("defaultProvider").GetString());

        await using (var db = app.Db()) await db.ExecuteAsync("UPDATE companyinfo SET diesel_dispatch_channel = 'NONE', whatsapp_enabled = 'N', smsdiesel = 'Y'");
        config = await JsonAsync(await client.GetAsync("/api/notifications/diesel/config"));
        Assert.Equal("SMS", config.GetProperty("defaultProvider").GetString());
    }

    [Fact]
    public async Task Test_messages_go_through_the_configured_gateway_and_refuse_a_missing_or_invalid_phone()
    {
        await SetUpCompanyAsync("WHATSAPP", "TWILIO");
        var client = app.CreateClient();

        var wa = await client.PostAsJsonAsync("/api/notifications/diesel/test-whatsapp", new { TestPhone = "0821112299", TestMessage = "Gateway check 42" });
        Assert.Equal(HttpStatusCode.OK, wa.StatusCode);
        var twilio = (await StoreAsync("Twilio/messages")).Last(m => m.GetProperty("body").GetString() == "Gateway check 42");
        Assert.Equal("whatsapp:+27821112299", twilio.GetProperty("to").GetString());
        Assert.Equal("AC77", twilio.GetProperty("account_sid").GetString());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/notifications/diesel/test-sms", new { TestPhone = "", TestMessage = "x" })).StatusCode);
        var invalid = await client.PostAsJsonAsync("/api/notifications/diesel/test-sms", new { TestPhone = "n/a", TestMessage = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Contains("Recipient phone number is invalid or empty", (await JsonAsync(invalid)).GetProperty("message").GetString());
    }
}
