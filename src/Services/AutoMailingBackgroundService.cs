/*
 * Runs a hosted polling loop that repeatedly reads mail settings and a master switch from
 * companyinfo, then sends scheduled PDF reports from automailing by email and/or as in-app
 * notices, purges old notices, and passes pending diesel and washbay invoice rows to their
 * invoicing services. Each cycle opens a fresh DI scope and one database connection. Before
 * querying, the steps check INFORMATION_SCHEMA, so an absent table skips a step and an absent
 * column becomes a literal default rather than a SQL error. The master switch gates report sending
 * and both invoice queues, while notice cleanup runs whenever its table exists. Report outcomes
 * are written to automailing_logs, and those rows feed back into later cycles through the retry
 * throttle and the NEXTDATE reset.
 */
using System.Net.Mail;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Holds only the root provider and the logger. All database and report services are resolved from
/// a scope created inside ProcessDueSchedulesAsync, so none of them outlive one cycle.
/// </summary>
public class AutoMailingBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AutoMailingBackgroundService> _logger;

    public AutoMailingBackgroundService(IServiceProvider serviceProvider, ILogger<AutoMailingBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Waits 15 seconds, then runs one ProcessDueSchedulesAsync pass followed by a 60-second pause,
    /// so the real period is the pass duration plus 60 seconds. Cancellation is checked only
    /// between passes; a pass in progress is not given the token.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("AutoMailingBackgroundService has started.");

        // Wait initial 15 seconds on startup to allow database readiness
        await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any exception escaping a pass is logged here and the loop continues, so one failed
            // cycle does not end the service.
            try
            {
                await ProcessDueSchedulesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error occurred during AutoMailing scheduled processing.");
            }

            // Sleep for 60 seconds between execution cycles
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        }

        _logger.LogInformation("AutoMailingBackgroundService has stopped.");
    }

    /// <summary>
    /// Looks the table up in the connection's current schema via DATABASE() and compares names
    /// case-insensitively, so 'companyinfo' and 'CompanyInfo' both match. Any exception is reported
    /// as false, and callers treat that exactly like an absent table.
    /// </summary>
    private static async Task<bool> TableExistsAsync(System.Data.IDbConnection conn, string tableName)
    {
        try
        {
            var count = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = LOWER(@TableName)", new { TableName = tableName });
            return count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the column names in a case-insensitive set, so Contains("emailaddress") and
    /// Contains("EMAILADDRESS") agree. An absent table or any failure yields an empty set, which
    /// makes every column check below fall back to its default expression.
    /// </summary>
    private static async Task<HashSet<string>> GetTableColumnsAsync(System.Data.IDbConnection conn, string tableName)
    {
        try
        {
            var cols = await conn.QueryAsync<string>(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = LOWER(@TableName)", new { TableName = tableName });
            return new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs one polling pass. The companyinfo settings are read first because later steps use the
    /// master switch and the SMTP values. Report schedules, notice cleanup, diesel invoices and
    /// washbay invoices then run in turn on the same connection. The scope and the connection are
    /// disposed when the method returns, including on an early return or an exception.
    /// </summary>
    private async Task ProcessDueSchedulesAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var dbFactory = scope.ServiceProvider.GetRequiredService<Database.DbConnectionFactory>();
        var pdfService = scope.ServiceProvider.GetRequiredService<IAutoReportPdfService>();

        // This single connection serves every statement in the pass, and the statements run one at
        // a time.
        using var conn = dbFactory.CreateConnection();

        // Verify companyinfo table exists
        var hasCompanyInfo = await TableExistsAsync(conn, "companyinfo");
        // Without companyinfo nothing else runs in this pass, not even the notice cleanup.
        if (!hasCompanyInfo)
        {
            return;
        }

        var compInfoCols = await GetTableColumnsAsync(conn, "companyinfo");

        // Each settings column is replaced by a literal when it is absent, so the SELECT below
        // always has the same ten aliases. For example, without MAILSERVERPORT the query selects
        // 587 AS MailServerPort, and without AUTOMAILSYSTEM it selects 'N', which leaves the
        // master switch off.
        var autoMailSystemCol = compInfoCols.Contains("AUTOMAILSYSTEM") ? "COALESCE(AUTOMAILSYSTEM, 'N')" : "'N'";
        var mailServerCol = compInfoCols.Contains("MAILSERVER") ? "COALESCE(MAILSERVER, '')" : "''";
        var mailPortCol = compInfoCols.Contains("MAILSERVERPORT") ? "COALESCE(MAILSERVERPORT, 587)" : "587";
        var mailAuthCol = compInfoCols.Contains("MAILSERVERAUTH") ? "COALESCE(MAILSERVERAUTH, 'N')" : "'N'";
        var mailUserCol = compInfoCols.Contains("MAILSERVERUSER") ? "COALESCE(MAILSERVERUSER, '')" : "''";
        var mailPassCol = compInfoCols.Contains("MAILSERVERPASS") ? "COALESCE(MAILSERVERPASS, '')" : "''";
        var mailSslCol = compInfoCols.Contains("MAILSERVERSSL") ? "COALESCE(MAILSERVERSSL, 'N')" : "'N'";
        // Sender addresses come back trimmed, and blank ones become ''. The company name falls
        // back to the default label both when the column is absent and when its value is blank.
        var emailAddressCol = compInfoCols.Contains("emailaddress") ? "COALESCE(NULLIF(TRIM(emailaddress), ''), '')" : "''";
        var compEmailCol = compInfoCols.Contains("compemail") ? "COALESCE(NULLIF(TRIM(compemail), ''), '')" : "''";
        var companyNameCol = compInfoCols.Contains("COMPANYNAME") ? "COALESCE(NULLIF(TRIM(COMPANYNAME), ''), 'Transport Operations')" : "'Transport Operations'";

        // Query company SMTP parameters once per service loop to reduce database query load
        var comp = await conn.QueryFirstOrDefaultAsync<dynamic>($@"
                SELECT 
                    {autoMailSystemCol} AS AutoMailSystem,
                    {mailServerCol} AS MailServer,
                    {mailPortCol} AS MailServerPort,
                    {mailAuthCol} AS MailServerAuth,
                    {mailUserCol} AS MailServerUser,
                    {mailPassCol} AS MailServerPass,
                    {mailSslCol} AS MailServerSsl,
                    {emailAddressCol} AS EmailAddress,
                    {compEmailCol} AS CompEmail,
                    {companyNameCol} AS CompanyName
                FROM companyinfo LIMIT 1");

        // A null comp, meaning companyinfo has no rows, counts as disabled. Only 'Y', in any case,
        // enables sending. 'N', blank or any other value leaves report sending and both invoice
        // queues off for this pass.
        bool isMasterEnabled = comp != null && (comp.AutoMailSystem ?? "").ToString().Equals("Y", StringComparison.OrdinalIgnoreCase);

        // Both probes are made once per pass. The logs table drives the retry throttle, the reset
        // below and outcome logging. usernotification decides both notice inserts and cleanup.
        var hasUserNotification = await TableExistsAsync(conn, "usernotification");
        var hasAutoMailingLogs = await TableExistsAsync(conn, "automailing_logs");

        // --- 2a. PROCESS AUTOMAILING PROGRAM REPORTS ---
        if (isMasterEnabled && await TableExistsAsync(conn, "automailing"))
        {
            var autoMailingCols = await GetTableColumnsAsync(conn, "automailing");

            // Both the due filter and the reschedule depend on NEXTDATE, so without that column
            // the whole report block is skipped.
            if (autoMailingCols.Contains("NEXTDATE"))
            {
                // The reset below touches only rows whose LASTDATE is today or null, so it needs
                // both the logs table and the LASTDATE column.
                if (hasAutoMailingLogs && autoMailingCols.Contains("LASTDATE"))
                {
                    try
                    {
                        // Pulls back to today any schedule already advanced past today when
                        // today's logs for that user and report hold a FAILED row mentioning
                        // Parameter 'address' and no SUCCESS row. Such a schedule then becomes due
                        // again once its RUNTIME has passed.
                        await conn.ExecuteAsync(@"
                                UPDATE automailing a
                                SET a.NEXTDATE = CURRENT_DATE()
                                WHERE (a.LASTDATE = CURRENT_DATE() OR a.LASTDATE IS NULL)
                                  AND a.NEXTDATE > CURRENT_DATE()
                                  AND EXISTS (
                                      SELECT 1 FROM automailing_logs l
                                      WHERE l.slncode = a.SLNCODE
                                        AND l.reportsystem = a.REPORTSYSTEM
                                        AND DATE(l.dispatched_at) = CURRENT_DATE()
                                        AND l.status = 'FAILED'
                                        AND l.error_message LIKE '%Parameter ''address''%'
                                  )
                                  AND NOT EXISTS (
                                      SELECT 1 FROM automailing_logs l2
                                      WHERE l2.slncode = a.SLNCODE
                                        AND l2.reportsystem = a.REPORTSYSTEM
                                        AND DATE(l2.dispatched_at) = CURRENT_DATE()
                                        AND l2.status = 'SUCCESS'
                                  );");
                    }
                    catch
                    {
                        // Safe ignore if parser or schema differences occur
                    }
                }

                // Absent schedule columns become literals, as with companyinfo. These same
                // expressions are reused in the reschedule UPDATE, so the due query and that
                // UPDATE read a row the same way.
                var userCodeExpr = autoMailingCols.Contains("SLNCODE") ? "a.SLNCODE" : "''";
                var reportSysExpr = autoMailingCols.Contains("REPORTSYSTEM") ? "a.REPORTSYSTEM" : "1";
                var companyExpr = autoMailingCols.Contains("COMPANY") ? "COALESCE(a.COMPANY, '')" : "''";
                var periodNoExpr = autoMailingCols.Contains("PERIODNO") ? "COALESCE(a.PERIODNO, 1)" : "1";
                var periodTypeExpr = autoMailingCols.Contains("PERIODTYPE") ? "COALESCE(a.PERIODTYPE, 1)" : "1";
                // RUNTIME falls back to 08:00:00, so a schedule with no stored time becomes due at
                // eight in the morning on its NEXTDATE.
                var runtimeExpr = autoMailingCols.Contains("RUNTIME") ? "COALESCE(a.RUNTIME, '08:00:00')" : "'08:00:00'";
                var userNoticeExpr = autoMailingCols.Contains("USERNOTICE") ? "COALESCE(a.USERNOTICE, 'N')" : "'N'";
                var userEmailExpr = autoMailingCols.Contains("USEREMAIL") ? "COALESCE(a.USEREMAIL, 'N')" : "'N'";

                // When the flag columns exist, only rows asking for email or a notice are picked.
                // If neither column exists there is no flag filter and only the date condition
                // applies.
                var whereConditions = new List<string>();
                if (autoMailingCols.Contains("USEREMAIL") && autoMailingCols.Contains("USERNOTICE"))
                {
                    whereConditions.Add("(a.USEREMAIL = 'Y' OR a.USERNOTICE = 'Y')");
                }
                else if (autoMailingCols.Contains("USEREMAIL"))
                {
                    whereConditions.Add("a.USEREMAIL = 'Y'");
                }
                else if (autoMailingCols.Contains("USERNOTICE"))
                {
                    whereConditions.Add("a.USERNOTICE = 'Y'");
                }

                // A row is due when NEXTDATE is null, already past, or today with RUNTIME reached.
                // Example: with NEXTDATE today and RUNTIME 08:00:00, the row is skipped at 07:59
                // and picked on the first pass at or after 08:00. A NEXTDATE three days back is
                // picked at once.
                whereConditions.Add("(a.NEXTDATE IS NULL OR a.NEXTDATE < CURRENT_DATE() OR (a.NEXTDATE = CURRENT_DATE() AND " + runtimeExpr + " <= CURRENT_TIME()))");

                var whereClause = string.Join(" AND ", whereConditions);

                // workemail supplies the recipient address and the display name. Because of the
                // LEFT JOIN, a schedule with no workemail row still comes back, with an empty
                // address and its SLNCODE as the name. Each matching workemail row yields its own
                // result row.
                var hasWorkEmail = await TableExistsAsync(conn, "workemail");
                var joinExpr = hasWorkEmail ? "LEFT JOIN workemail w ON a.SLNCODE = w.SLNCODE" : "";
                var recipientExpr = hasWorkEmail ? "COALESCE(w.EMAIL, '') AS RecipientEmail" : "'' AS RecipientEmail";
                var userNameExpr = hasWorkEmail ? "COALESCE(w.SLNNAME, a.SLNCODE) AS UserName" : "a.SLNCODE AS UserName";

                var sql = $@"
                        SELECT 
                            {userCodeExpr} AS UserCode,
                            {reportSysExpr} AS ReportSystemId,
                            {companyExpr} AS Company,
                            {periodNoExpr} AS PeriodNo,
                            {periodTypeExpr} AS PeriodType,
                            a.NEXTDATE AS NextDate,
                            {runtimeExpr} AS RunTime,
                            {userNoticeExpr} AS UserNotice,
                            {userEmailExpr} AS UserEmail,
                            {recipientExpr},
                            {userNameExpr}
                        FROM automailing a
                        {joinExpr}
                        WHERE {whereClause}";

                // Materialized into a list so that the count and the loop run over the same rows.
                var due = await conn.QueryAsync<dynamic>(sql);
                var dueList = due.ToList();

                if (dueList.Count > 0)
                {
                    _logger.LogInformation("AutoMailing Daemon: Found {Count} due schedules for processing.", dueList.Count);

                    // Each schedule goes through the throttle check, PDF generation, optional
                    // email, optional notice, one log row and then a possible reschedule. A skip
                    // for the throttle or a PDF failure writes no log row and leaves NEXTDATE
                    // alone, so the schedule is seen again on the next pass.
                    foreach (var item in dueList)
                    {
                        // Dynamic values are turned into plain types once here, with null becoming
                        // '' or 0. The email and notice flags count only for an exact uppercase
                        // 'Y', and userName falls back to userCode.
                        string userCode = item.UserCode?.ToString() ?? "";
                        int reportId = Convert.ToInt32(item.ReportSystemId ?? 0);
                        string company = item.Company?.ToString() ?? "";
                        int periodNo = Convert.ToInt32(item.PeriodNo ?? 0);
                        int periodType = Convert.ToInt32(item.PeriodType ?? 0);
                        bool sendEmail = (item.UserEmail?.ToString() ?? "") == "Y";
                        bool deliverNotice = (item.UserNotice?.ToString() ?? "") == "Y";
                        string recipientEmail = item.RecipientEmail?.ToString() ?? "";
                        var userName = item.UserName?.ToString() ?? userCode;

                        // --- SMART RETRY LOGIC (15-Minute Throttling Window) ---
                        int failuresToday = 0;
                        // Counts today's FAILED log rows for this user, report and company,
                        // leaving out failures whose message mentions Parameter 'address'. After
                        // one or two such failures, the next attempt waits until 15 minutes have
                        // passed since the latest one. Example: a failure logged at 10:00 makes
                        // the 10:10 pass skip, and the first pass from 10:15 on retries. At three
                        // or more failures no wait is applied. Only email schedules are throttled.
                        if (hasAutoMailingLogs && sendEmail)
                        {
                            try
                            {
                                var logInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                        SELECT COUNT(*) AS FailCount, MAX(dispatched_at) AS LastAttempt
                                        FROM automailing_logs
                                        WHERE slncode = @UserCode AND reportsystem = @ReportId AND company = @Company
                                          AND DATE(dispatched_at) = CURRENT_DATE()
                                          AND status = 'FAILED'
                                          AND (error_message IS NULL OR error_message NOT LIKE '%Parameter ''address''%')",
                                    new { UserCode = userCode, ReportId = reportId, Company = company });

                                failuresToday = Convert.ToInt32(logInfo?.FailCount ?? 0);
                                // MAX over no matching rows gives NULL, so LastAttempt stays null
                                // and no wait is applied.
                                DateTime? lastAttempt = logInfo?.LastAttempt != null ? Convert.ToDateTime(logInfo.LastAttempt) : null;

                                if (failuresToday > 0 && failuresToday < 3 && lastAttempt.HasValue)
                                {
                                    var elapsed = DateTime.Now - lastAttempt.Value;
                                    if (elapsed.TotalMinutes < 15)
                                    {
                                        // Skip processing this schedule in this polling cycle (under 15m)
                                        continue;
                                    }
                                }
                            }
                            catch { /* Ignore parser errors on logs */ }
                        }
                        // --- END SMART RETRY LOGIC ---

                        string reportTitle = $"Report #{reportId}";
                        // The title and file name start as values built from the report id, and
                        // the generator's values replace them on success.
                        string fileName = $"Report_{reportId}.pdf";
                        byte[] pdfBytes;
                        try
                        {
                            // If generation throws, the error is logged and the schedule is
                            // skipped with no log row and no NEXTDATE change. It is then tried
                            // again on every following pass, and the 15-minute throttle does not
                            // slow it, because the throttle counts only log rows.
                            var (genPdf, genTitle, genFile) = await pdfService.GenerateReportPdfAsync(reportId, company);
                            pdfBytes = genPdf;
                            reportTitle = genTitle;
                            fileName = genFile;
                        }
                        catch (Exception pdfEx)
                        {
                            _logger.LogError(pdfEx, "Failed to generate PDF for schedule: User {User}, Report {Report}, Company {Company}",
                                userCode, reportId, company);
                            continue;
                        }

                        // emailSent becomes true only after SendEmailAsync returns. Every other
                        // path leaves it false, and most of them set emailError for the log.
                        bool emailSent = false;
                        string? emailError = null;
                        // The size of the parsed To list decides both whether sending is tried and
                        // whether the schedule counts as having no recipient when rescheduling.
                        var toAddresses = SmtpEmailHelper.ParseRecipientEmails(recipientEmail);

                        if (sendEmail && toAddresses.Count > 0)
                        {
                            // Sending needs a non-blank mail server. Otherwise nothing is
                            // attempted here, and the error text is set further down.
                            if (!string.IsNullOrWhiteSpace(comp?.MailServer))
                            {
                                try
                                {
                                    var smtpServer = comp.MailServer.ToString();
                                    // The port falls back to 587 when the value is null. SSL is on
                                    // only for 'Y', in any case.
                                    var smtpPort = comp.MailServerPort != null ? Convert.ToInt32(comp.MailServerPort) : 587;
                                    var isSslEnabled = comp.MailServerSsl?.ToString()?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true;
                                    var authUser = comp.MailServerUser?.ToString() ?? "";
                                    var authPass = comp.MailServerPass?.ToString() ?? "";
                                    // The helper chooses the sender from emailaddress, compemail
                                    // and the SMTP user name.
                                    var fromEmail = SmtpEmailHelper.ResolveFromAddress(
                                        comp.EmailAddress?.ToString(),
                                        comp.CompEmail?.ToString(),
                                        authUser);

                                    string displayName = !string.IsNullOrWhiteSpace(comp.CompanyName?.ToString())
                                        ? comp.CompanyName.ToString().Trim()
                                        : "Transport Operations";

                                    // A blank company, '*' or 'ALL' in any case is shown as the
                                    // consolidated scope in the body. Any other value is shown as
                                    // stored.
                                    string scopeName = string.IsNullOrWhiteSpace(company) || company == "*" || company.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                                        ? "All Companies (Consolidated)"
                                        : company;

                                    // Disposing the message also disposes its attachments, which
                                    // releases the MemoryStream wrapping pdfBytes.
                                    using var msg = new MailMessage();
                                    msg.From = new MailAddress(fromEmail, displayName);
                                    foreach (var addr in toAddresses) msg.To.Add(addr);
                                    msg.Subject = $"{displayName} - {reportTitle}";
                                    msg.Attachments.Add(new Attachment(new MemoryStream(pdfBytes), fileName, "application/pdf"));
                                    // The dispatch time in the body comes from the server's local
                                    // clock in yyyy-MM-dd HH:mm form.
                                    msg.Body = $@"
                                            <div style='font-family: Arial, sans-serif; color: #1e293b; max-width: 650px; margin: auto; padding: 20px; border: 1px solid #e2e8f0; border-radius: 12px;'>
                                                <div style='background: linear-gradient(135deg, #15314e, #00aeef); padding: 15px 20px; border-radius: 8px; color: white;'>
                                                    <h2 style='margin: 0; font-size: 18px;'>{displayName}</h2>
                                                    <p style='margin: 4px 0 0 0; font-size: 12px; opacity: 0.9;'>Automated Scheduled Report Delivery</p>
                                                </div>
                                                <div style='padding: 20px 0;'>
                                                    <p style='font-size: 14px;'>Dear {userName},</p>
                                                    <p style='font-size: 13px; color: #475569;'>
                                                        Attached is your automated operational report: <strong>{reportTitle}</strong>.
                                                    </p>
                                                    <div style='background: #f8fafc; border: 1px solid #e2e8f0; border-radius: 8px; padding: 12px; margin: 15px 0; font-size: 12px;'>
                                                        <div><strong>Report:</strong> {reportTitle}</div>
                                                        <div><strong>Company Scope:</strong> {scopeName}</div>
                                                        <div><strong>Date Dispatched:</strong> {DateTime.Now:yyyy-MM-dd HH:mm}</div>
                                                    </div>
                                                </div>
                                            </div>";
                                    msg.IsBodyHtml = true;

                                    await SmtpEmailHelper.SendEmailAsync(
                                        smtpServer,
                                        smtpPort,
                                        isSslEnabled,
                                        authUser,
                                        authPass,
                                        msg,
                                        30000);
                                    emailSent = true;
                                }
                                catch (Exception smtpEx)
                                {
                                    // The exception text becomes the log's error message. The
                                    // reset UPDATE and the throttle query match on part of that
                                    // text, so the wording of these exceptions affects how a
                                    // failure is retried.
                                    emailError = smtpEx.Message;
                                    _logger.LogError(smtpEx, "Automated email dispatch failed for {Email}", recipientEmail);
                                }
                            }
                        }

                        // These messages explain why no send was attempted. An empty recipient
                        // list wins over an unset mail server. Neither is set when email was not
                        // requested, and an SMTP exception message is never overwritten, because
                        // that path had a mail server.
                        if (sendEmail && toAddresses.Count == 0)
                        {
                            emailError = "No valid email address configured for user in workemail.";
                        }
                        else if (sendEmail && string.IsNullOrWhiteSpace(comp?.MailServer))
                        {
                            emailError = "SMTP Mail Server is not configured in System Parameters.";
                        }

                        // Save notice into usernotification table
                        if (deliverNotice && pdfBytes != null && hasUserNotification)
                        {
                            try
                            {
                                await conn.ExecuteAsync(@"
                                        INSERT INTO usernotification 
                                            (UNDATE, UNTIME, UNUSER, UNREPORT, UNVIEWED, UNDESCRIPTION)
                                        VALUES 
                                            (CURRENT_DATE(), CURRENT_TIME(), @UserCode, @ReportBlob, 'N', @Description)",
                                    new
                                    {
                                        UserCode = userCode,
                                        ReportBlob = pdfBytes,
                                        Description = $"{reportTitle} ({company})"
                                    });
                            }
                            catch (Exception notifEx)
                            {
                                _logger.LogError(notifEx, "Failed to insert into usernotification for {User}", userCode);
                            }
                        }

                        // Log to automailing_logs
                        if (hasAutoMailingLogs)
                        {
                            try
                            {
                                await conn.ExecuteAsync(@"
                                        INSERT INTO automailing_logs (slncode, reportsystem, company, recipient_email, status, error_message, dispatched_at)
                                        VALUES (@UserCode, @ReportId, @Company, @Email, @Status, @ErrorMsg, NOW())",
                                    new
                                    {
                                        UserCode = userCode,
                                        ReportId = reportId,
                                        Company = company,
                                        Email = recipientEmail,
                                        Status = emailSent ? "SUCCESS" : (deliverNotice && !sendEmail ? "NOTICE_ONLY" : "FAILED"),
                                        ErrorMsg = emailSent ? null : emailError
                                    });
                            }
                            catch { }
                        }

                        // Advance NEXTDATE to the next period only if email was actually SUCCESSFUL,
                        // or if email was NOT requested and we successfully delivered the Notice.
                        // If email failed (e.g. SMTP 535 security failure), leave NEXTDATE as today so it retries on next cycle!
                        // FAIL-SAFE: If email fails on all 3 attempts, NEXTDATE is advanced anyway!
                        bool isNoticeOnlySuccess = (!sendEmail && deliverNotice);
                        bool isEmailSuccess = emailSent;
                        // Whenever the parsed recipient list is empty, the schedule also advances,
                        // even if email was requested, so a schedule with no address moves on
                        // instead of being picked every pass.
                        bool isNoRecipientSkip = (toAddresses.Count == 0);
                        // This attempt counts toward the fallback. With two earlier counted
                        // failures today, failuresToday + 1 = 3, so the third attempt advances
                        // NEXTDATE whatever its outcome. failuresToday stays 0 when email was not
                        // requested or the logs table is absent, so the fallback then never
                        // applies.
                        bool meetsFallback = (failuresToday + 1) >= 3;

                        // When none of the four conditions holds, NEXTDATE stays as it is. The row
                        // remains due and is picked up on a later pass, subject to the throttle.
                        if (isEmailSuccess || isNoticeOnlySuccess || isNoRecipientSkip || meetsFallback)
                        {
                            // The next date counts from today, not from the old NEXTDATE, so a
                            // schedule overdue by weeks is not replayed once for each missed
                            // period. A PeriodNo below 1 is treated as 1. Examples: type 1 with 3
                            // gives today plus 3 days, and type 2 with 2 gives plus 14 days. Type
                            // 3 with 1 on the 31st gives the last day of the next month when that
                            // month is shorter. Any other type gives tomorrow.
                            DateTime nextDate = DateTime.Today;
                            if (periodType == 1) // Days
                            {
                                nextDate = DateTime.Today.AddDays(Math.Max(1, periodNo));
                            }
                            else if (periodType == 2) // Weeks
                            {
                                nextDate = DateTime.Today.AddDays(Math.Max(1, periodNo) * 7);
                            }
                            else if (periodType == 3) // Months
                            {
                                nextDate = DateTime.Today.AddMonths(Math.Max(1, periodNo));
                            }
                            else
                            {
                                nextDate = DateTime.Today.AddDays(1);
                            }

                            try
                            {
                                var lastDateCol = autoMailingCols.Contains("LASTDATE") ? "LASTDATE = CURRENT_DATE()," : "";
                                var changeDateCol = autoMailingCols.Contains("CHANGEDATE") ? "CHANGEDATE = CURRENT_DATE()," : "";

                                // Matches on all five key columns, read as the due query read them
                                // (nulls coalesced), so that only this schedule row moves. Missing
                                // LASTDATE or CHANGEDATE columns are simply left out of the SET list.
                                string nextDateSql = $@"
                                        UPDATE automailing a
                                        SET {lastDateCol} {changeDateCol} NEXTDATE = @NextDate
                                        WHERE {userCodeExpr} = @UserCode AND {reportSysExpr} = @ReportId AND {companyExpr} = @Company 
                                          AND {periodNoExpr} = @PeriodNo AND {periodTypeExpr} = @PeriodType";

                                // The date is formatted with a fixed pattern, so the text sent
                                // does not depend on the server culture.
                                await conn.ExecuteAsync(nextDateSql, new
                                {
                                    NextDate = nextDate.ToString("yyyy-MM-dd"),
                                    UserCode = userCode,
                                    ReportId = reportId,
                                    Company = company,
                                    PeriodNo = periodNo,
                                    PeriodType = periodType
                                });
                            }
                            catch (Exception updEx)
                            {
                                // A failed UPDATE leaves the row due, so it is processed again on
                                // a later pass. If this pass logged FAILED, that row already
                                // counts toward the throttle.
                                _logger.LogError(updEx, "Failed to update NEXTDATE for schedule: User {User}, Report {Report}", userCode, reportId);
                            }
                        }
                    }
                }
            }
        }

        // --- 2b. CLEANUP OLD NOTIFICATIONS (USERNOTIFICATION) ---
        if (hasUserNotification)
        {
            try
            {
                // Deletes notices dated more than seven days before today: one from eight days ago
                // is removed, one from exactly seven days ago stays. This runs even when the
                // master switch is off.
                var cleanupSql = @"
                        DELETE FROM usernotification 
                        WHERE UNDATE < DATE_SUB(CURRENT_DATE(), INTERVAL 7 DAY)";

                var rowOp = await conn.ExecuteAsync(cleanupSql);
                if (rowOp > 0)
                {
                    _logger.LogInformation("AutoMailing Daemon: Purged {Count} expired usernotification records older than 7 days.", rowOp);
                }
            }
            catch (Exception cleanEx)
            {
                _logger.LogError(cleanEx, "Failed to purge expired usernotification records.");
            }
        }

        // --- 2c. PROCESS AUTO DIESEL INVOICE EMAIL NOTIFICATIONS ---
        if (isMasterEnabled && await TableExistsAsync(conn, "autoemaildiesel"))
        {
            // The whole diesel step shares this try, so an exception from any statement or send
            // ends the step for this pass with a warning. The rest of the batch waits for the next
            // pass.
            try
            {
                var autoDieselCols = await GetTableColumnsAsync(conn, "autoemaildiesel");
                // Without a SentStatus column the diesel step does nothing.
                if (autoDieselCols.Contains("SentStatus"))
                {
                    try
                    {
                        // Removes pending rows whose order is absent from dieseltrans, or whose
                        // order date falls before the fixed cutoff literal, or whose invoice date
                        // lies above the lower literal and before that cutoff. These rows are
                        // never passed to the invoicing service.
                        await conn.ExecuteAsync(@"
                                DELETE a
                                FROM autoemaildiesel a
                                LEFT JOIN dieseltrans d ON a.OrderNo = d.ODERNO
                                WHERE a.SentStatus = 'PENDING'
                                  AND (
                                      d.ODERNO IS NULL
                                      OR (d.ORDERDATE IS NOT NULL AND d.ORDERDATE < '2026-07-01')
                                      OR (d.INVOICEDATE IS NOT NULL AND d.INVOICEDATE > '1900-01-01' AND d.INVOICEDATE < '2026-07-01')
                                  );");
                    }
                    catch
                    {
                        // Ignore SQL mode restrictions on everyday dates
                    }

                    // At most five invoice groups per cycle, newest first by highest AUTONO. A
                    // backlog therefore drains five a minute. Rows with a subcode that is never
                    // emailed are not taken, so they cannot fill the batch.
                    var pending = await conn.QueryAsync<dynamic>(@"
                            SELECT InvoiceNo, OrderNo, Subcode 
                            FROM autoemaildiesel 
                            WHERE SentStatus = 'PENDING' 
                              AND Subcode NOT IN ('999999', '0') AND TRIM(Subcode) <> ''
                            GROUP BY InvoiceNo, OrderNo, Subcode
                            ORDER BY MAX(AUTONO) DESC 
                            LIMIT 5;");
                    var pendingList = pending.ToList();
                    if (pendingList.Count > 0)
                    {
                        // GetService rather than GetRequiredService: when no invoicing service is
                        // registered, the pending rows are left untouched and nothing is logged.
                        var dieselInvoicingService = scope.ServiceProvider.GetService<IDieselInvoicingService>();
                        if (dieselInvoicingService != null)
                        {
                            foreach (var item in pendingList)
                            {
                                // A non-numeric OrderNo throws here, and the outer catch turns
                                // that into a warning and ends this batch.
                                int orderNo = Convert.ToInt32(item.OrderNo);
                                string invoiceNo = Convert.ToString(item.InvoiceNo);
                                string subcode = Convert.ToString(item.Subcode);
                                // Subcodes 999999 and 0, and blank ones, are never emailed. Their
                                // rows stay pending, and the query above leaves them out.
                                if (!string.Equals(subcode, "999999", StringComparison.OrdinalIgnoreCase) && subcode != "0" && !string.IsNullOrWhiteSpace(subcode))
                                {
                                    // Sends run one after another. The fourth argument is null,
                                    // and nothing in this loop changes SentStatus, so whether a
                                    // row stops being pending rests on this call.
                                    await dieselInvoicingService.SendDieselSubcontractorInvoiceEmailAsync(orderNo, invoiceNo, subcode, null);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process pending diesel subcontractor invoice emails: {Message}", ex.Message);
            }
        }

        // --- 2d. PROCESS AUTOMATED WASHBAY INVOICE EMAIL NOTIFICATIONS ---
        if (isMasterEnabled && await TableExistsAsync(conn, "autoemailwashbay"))
        {
            // The washbay step has its own try, so a failure here leaves the diesel sends of this
            // pass unaffected.
            try
            {
                var autoWashbayCols = await GetTableColumnsAsync(conn, "autoemailwashbay");
                if (autoWashbayCols.Contains("SentStatus"))
                {
                    try
                    {
                        // Removes pending rows whose order is absent from washbaytrans or dated
                        // before the fixed cutoff literal. Unlike the diesel step, there is no
                        // invoice date test.
                        await conn.ExecuteAsync(@"
                                DELETE a
                                FROM autoemailwashbay a
                                LEFT JOIN washbaytrans w ON a.OrderNo = w.ODERNO
                                WHERE a.SentStatus = 'PENDING'
                                  AND (
                                      w.ODERNO IS NULL
                                      OR (w.ORDERDATE IS NOT NULL AND w.ORDERDATE < '2026-07-01')
                                  );");
                    }
                    catch
                    {
                        // Ignore SQL mode restrictions on everyday dates
                    }

                    // Up to five distinct pending rows with no ordering, so which five are taken
                    // is not fixed. As for diesel, never-emailed subcodes are not taken.
                    var pending = await conn.QueryAsync<dynamic>(@"
                            SELECT DISTINCT InvoiceNo, OrderNo, Subcode 
                            FROM autoemailwashbay 
                            WHERE SentStatus = 'PENDING' 
                              AND Subcode NOT IN ('999999', '0') AND TRIM(Subcode) <> ''
                            LIMIT 5;");
                    var pendingList = pending.ToList();
                    if (pendingList.Count > 0)
                    {
                        // Resolved optionally, as for diesel: with no registration the rows stay
                        // pending and nothing is logged.
                        var washbayInvoicingService = scope.ServiceProvider.GetService<IWashbayInvoicingService>();
                        if (washbayInvoicingService != null)
                        {
                            foreach (var item in pendingList)
                            {
                                int orderNo = Convert.ToInt32(item.OrderNo);
                                string invoiceNo = Convert.ToString(item.InvoiceNo);
                                string subcode = Convert.ToString(item.Subcode);
                                // Repeats the subcode filter from the query, so those subcodes are
                                // skipped even if a row reaches this loop.
                                if (!string.Equals(subcode, "999999", StringComparison.OrdinalIgnoreCase) && subcode != "0" && !string.IsNullOrWhiteSpace(subcode))
                                {
                                    // Each send is awaited in turn. An exception ends the
                                    // remaining sends of this batch through the outer catch.
                                    await washbayInvoicingService.SendWashbaySubcontractorInvoiceEmailAsync(orderNo, invoiceNo, subcode, null);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process pending washbay subcontractor invoice emails: {Message}", ex.Message);
            }
        }
    }
}
