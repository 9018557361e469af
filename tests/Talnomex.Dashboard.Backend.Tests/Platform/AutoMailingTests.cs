using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

/// <summary>Mail goes to the SMTP sink that .ci/services-up starts on 127.0.0.1:2525 (Maildir /tmp/talnomex-smtp).</summary>
[Collection("app")]
public class AutoMailingTests(TestApp app)
{
    [Fact]
    public async Task A_scheduled_report_is_mailed_as_pdf_logged_and_put_in_the_inbox()
    {
        var recipient = $"am{Guid.NewGuid():N}@example.com";
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM automailing; DELETE FROM automailing_logs; DELETE FROM usernotification; DELETE FROM companyinfo;
                DELETE FROM reportingsystem; DELETE FROM subgeneralinfo; DELETE FROM workemail WHERE SLNCODE = 'AM1';");
            await db.ExecuteAsync(@"INSERT INTO workemail (SLNCODE, SLNNAME, EMAIL) VALUES ('AM1', 'Mail Reader', @Recipient);
                INSERT INTO companyinfo (companyname, emailaddress, AUTOMAILSYSTEM, MAILSERVER, MAILSERVERPORT, MAILSERVERSSL)
                    VALUES ('Mailing Haulage', 'ops@mailing.example', 'Y', '127.0.0.1', 2525, 'N');
                INSERT INTO reportingsystem (AUTONO, DESCRIPTION) VALUES (219, 'DIESEL STATEMENTS');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, DIESELALLOW, CURRENTBALANCE) VALUES ('S100', 'Swift Subbies', 'Y', 1234.5), ('S200', 'Idle Subbies', 'N', 0);",
                new { Recipient = recipient });
        }
        var client = app.CreateClient();

        await client.PostAsJsonAsync("/api/automailing", new { reportSystemId = 219, userCode = "AM1", company = "ALL", periodNo = 2, periodType = 2 });
        var schedule = JsonDocument.Parse(await client.GetStringAsync("/api/automailing?userCode=AM1")).RootElement.GetProperty("items")[0];
        Assert.Equal("Every 2 Weeks", schedule.GetProperty("scheduleLabel").GetString());
        Assert.Equal("DIESEL STATEMENTS", schedule.GetProperty("reportName").GetString());

        var sent = await client.PostAsJsonAsync("/api/automailing/send-test", new { reportSystemId = 219, userCode = "AM1", company = "ALL", deliverInAppNotice = true });
        Assert.True(JsonDocument.Parse(await sent.Content.ReadAsStringAsync()).RootElement.GetProperty("emailDelivered").GetBoolean());

        var mail = Directory.GetFiles("/tmp/talnomex-smtp/new").Select(f => File.ReadAllText(f).Replace("\r\n", "\n")).Single(m => m.Contains(recipient));
        Assert.Contains("Subject: Mailing Haulage - DIESEL STATEMENTS", mail);
        var pdfBase64 = mail[(mail.IndexOf("Content-Type: application/pdf", StringComparison.Ordinal))..].Split("\n\n", 2)[1].Split("\n--", 2)[0];
        var text = PdfText.Extract(Convert.FromBase64String(pdfBase64.Replace("\n", "")));
        Assert.Contains("Swift Subbies", text);
        Assert.Contains("Balance: R 1,234.50", text);
        Assert.DoesNotContain("Idle Subbies", text);

        var log = JsonDocument.Parse(await client.GetStringAsync("/api/automailing/logs?userCode=AM1")).RootElement.GetProperty("items")[0];
        Assert.Equal("SUCCESS", log.GetProperty("status").GetString());
        await using (var db = app.Db())
            Assert.Equal("DIESEL STATEMENTS (ALL)", await db.ExecuteScalarAsync<string>("SELECT UNDESCRIPTION FROM usernotification WHERE UNUSER = 'AM1'"));
    }

    [Fact]
    public async Task The_daemon_mails_a_due_schedule_and_moves_its_next_date_on_by_its_period()
    {
        var recipient = $"amd{Guid.NewGuid():N}@example.com";
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM automailing; DELETE FROM automailing_logs; DELETE FROM companyinfo; DELETE FROM workemail WHERE SLNCODE = 'AM2';
                INSERT INTO workemail (SLNCODE, SLNNAME, EMAIL) VALUES ('AM2', 'Daemon Reader', @Recipient);
                INSERT INTO companyinfo (companyname, emailaddress, AUTOMAILSYSTEM, MAILSERVER, MAILSERVERPORT, MAILSERVERSSL)
                    VALUES ('Mailing Haulage', 'ops@mailing.example', 'Y', '127.0.0.1', 2525, 'N');
                INSERT INTO automailing (SLNCODE, REPORTSYSTEM, COMPANY, PERIODNO, PERIODTYPE, NEXTDATE, RUNTIME, USEREMAIL)
                    VALUES ('AM2', 214, 'ALL', 3, 1, CURRENT_DATE() - INTERVAL 1 DAY, '00:00:00', 'Y');", new { Recipient = recipient });
        var daemon = app.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "AutoMailingBackgroundService");

        await (Task)daemon.GetType().GetMethod("ProcessDueSchedulesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(daemon, null)!;

        Assert.Contains(Directory.GetFiles("/tmp/talnomex-smtp/new").Select(File.ReadAllText), m => m.Contains(recipient));
        await using var check = app.Db();
        Assert.Equal("SUCCESS", await check.ExecuteScalarAsync<string>("SELECT status FROM automailing_logs WHERE slncode = 'AM2'"));
        Assert.Equal(DateTime.Today.AddDays(3), await check.ExecuteScalarAsync<DateTime>("SELECT NEXTDATE FROM automailing WHERE SLNCODE = 'AM2'"));
    }

    [Fact]
    public async Task The_daemon_moves_on_a_schedule_whose_company_is_null()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM automailing; DELETE FROM automailing_logs; DELETE FROM companyinfo; ALTER TABLE automailing MODIFY COMPANY VARCHAR(20) NULL;
            INSERT INTO companyinfo (companyname, AUTOMAILSYSTEM) VALUES ('Mailing Haulage', 'Y');
            INSERT INTO automailing (SLNCODE, REPORTSYSTEM, COMPANY, PERIODNO, PERIODTYPE, NEXTDATE, RUNTIME, USERNOTICE)
                VALUES ('AM4', 214, NULL, 2, 1, CURRENT_DATE() - INTERVAL 1 DAY, '00:00:00', 'Y');");
        try
        {
            var daemon = app.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "AutoMailingBackgroundService");
            await (Task)daemon.GetType().GetMethod("ProcessDueSchedulesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(daemon, null)!;

            Assert.Equal(DateTime.Today.AddDays(2), await db.ExecuteScalarAsync<DateTime>("SELECT NEXTDATE FROM automailing WHERE SLNCODE = 'AM4'"));
        }
        finally
        {
            await db.ExecuteAsync("DELETE FROM automailing; ALTER TABLE automailing MODIFY COMPANY VARCHAR(20) NOT NULL;");
        }
    }

    [Fact]
    public async Task The_daemon_mails_an_older_diesel_invoice_behind_five_newer_ones_that_are_never_mailed()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM automailing; DELETE FROM companyinfo; DELETE FROM autoemaildiesel; DELETE FROM dieseltrans WHERE ODERNO BETWEEN 9501 AND 9506;
            INSERT INTO companyinfo (companyname, AUTOMAILSYSTEM) VALUES ('Mailing Haulage', 'Y');
            INSERT INTO dieseltrans (ODERNO, ORDERDATE) VALUES (9501, '2026-08-01'), (9502, '2026-08-02'), (9503, '2026-08-02'), (9504, '2026-08-02'), (9505, '2026-08-02'), (9506, '2026-08-02');
            INSERT INTO autoemaildiesel (invoiceno, orderno, subcode, SentStatus) VALUES ('DI9501', 9501, 'S100', 'PENDING'),
                ('DI9502', 9502, '999999', 'PENDING'), ('DI9503', 9503, '0', 'PENDING'), ('DI9504', 9504, '', 'PENDING'), ('DI9505', 9505, '999999', 'PENDING'), ('DI9506', 9506, NULL, 'PENDING');");
        var daemon = app.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "AutoMailingBackgroundService");

        await (Task)daemon.GetType().GetMethod("ProcessDueSchedulesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(daemon, null)!;

        Assert.Equal("NO_EMAIL", await db.ExecuteScalarAsync<string>("SELECT SentStatus FROM autoemaildiesel WHERE invoiceno = 'DI9501'"));
    }

    [Fact]
    public async Task The_customer_age_analysis_ages_a_receipt_without_a_reference_in_its_own_period_only()
    {
        int period = DateTime.Today.Year * 100 + DateTime.Today.Month, twoBack = DateTime.Today.AddMonths(-2).Year * 100 + DateTime.Today.AddMonths(-2).Month;
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM usernotification; DELETE FROM clients_info; DELETE FROM audittrans WHERE ACCOUNT = 'AGE1';
                INSERT INTO companyinfo (companyname) VALUES ('Aging Haulage');
                INSERT INTO clients_info (DEB_CODE, DEB_NAME, DEB_TYPE) VALUES ('AGE1', 'Aged Client', 0);
                INSERT INTO audittrans (ACCOUNT, TRANTYPE, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES
                    ('AGE1', 'DI', @Period, 1000, 0, 1), ('AGE1', 'DI', @TwoBack, 400, 0, 1), ('AGE1', 'DR', @Period, 0, 173, 1);", new { Period = period, TwoBack = twoBack });
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("AM3", "am3@example.com", TestApp.DatabaseName));

        await client.PostAsJsonAsync("/api/automailing/send-test", new { reportSystemId = 214, userCode = "AM3", company = "ALL", deliverInAppNotice = true });

        var report = JsonDocument.Parse(await client.GetStringAsync("/api/notifications/reports")).RootElement.GetProperty("data")[0];
        var text = PdfText.Extract(await client.GetByteArrayAsync($"/api/notifications/reports/{report.GetProperty("Id").GetInt32()}/pdf"));
        Assert.Contains("Aged Client", text);
        Assert.Contains("827.00", text);
        Assert.DoesNotContain("-173.00", text);
    }
}
