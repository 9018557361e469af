/*
 * Serves an HTTP API for per-user scheduled report emails kept in the automailing table. A
 * metadata call fills the form pickers. List, create, update and delete calls manage schedule
 * rows, a send-test call renders and dispatches one report at once, and a logs call reads dispatch
 * history. Each action opens its own connection from the injected factory and runs Dapper queries
 * on it directly. A schedule row is addressed only by its five-part key of user code, report id,
 * company, period number and period type, so an update deletes by the old key and inserts the new
 * one. Optional columns and tables are probed through INFORMATION_SCHEMA, so listing, inserting
 * and logging still work when automailing lacks some columns or the notification and log tables
 * are absent.
 */
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Data;
using System.Net;
using System.Net.Mail;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Every action shares the api/automailing prefix. ApiController makes a body that cannot be bound
/// fail with an automatic 400 before the action runs.
/// </summary>
[ApiController]
[Route("api/automailing")]
public class AutoMailingController : ControllerBase
{
    /// <summary>
    /// Yields a new connection per call. Every action wraps its connection in using, so no
    /// connection outlives its request.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Turns a report id and company scope into PDF bytes, a title and an attachment file name.
    /// Only SendTest calls it.
    /// </summary>
    private readonly IAutoReportPdfService _reportPdfService;
    /// <summary>
    /// Records the SMTP, notification and log-insert failures that SendTest catches and does not
    /// rethrow.
    /// </summary>
    private readonly ILogger<AutoMailingController> _logger;

    public AutoMailingController(
        DbConnectionFactory dbConnectionFactory,
        IAutoReportPdfService reportPdfService,
        ILogger<AutoMailingController> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _reportPdfService = reportPdfService;
        _logger = logger;
    }

    /// <summary>
    /// Returns everything a scheduling form needs in one response. It runs four read-only queries
    /// one after another on the same connection.
    /// </summary>
    [HttpGet("meta")]
    public async Task<IActionResult> GetMeta()
    {
        using var conn = _dbConnectionFactory.CreateConnection();

        // 1. Get available work employees (which form the valid users list)
        var users = (await conn.QueryAsync(
            @"
                SELECT 
                    SLNCODE AS Code,
                    COALESCE(NULLIF(TRIM(SLNNAME), ''), SLNCODE) AS Name,
                    COALESCE(TRIM(EMAIL), '') AS Email
                FROM workemail
                ORDER BY SLNNAME ASC"
        )).ToList();

        // 2. Get reports mapping from reportingsystem table
        var reportsRaw = (await conn.QueryAsync(
            @"
                SELECT AUTONO AS Id, DESCRIPTION AS Name 
                FROM reportingsystem 
                ORDER BY AUTONO ASC"
        )).ToList();

        // The category comes only from the numeric id. For example, 205 lies in 200–213 and
        // becomes Vehicles Compliance, 214 becomes Financial Age Analysis, and an id outside every
        // listed range, such as 150 or 220, falls back to Employees.
        var reports = reportsRaw.Select(r => {
            // The cast on the dynamic value unboxes, so AUTONO must be read back as a 32-bit
            // integer.
            int id = (int)r.Id;
            string name = "Employees";
            if (id >= 200 && id <= 213) name = "Vehicles Compliance";
            else if (id >= 216 && id <= 218) name = "Service Schedules";
            else if (id == 214 || id == 215) name = "Financial Age Analysis";
            else if (id == 219) name = "Diesel Statements";
            // Every field is written under both a capitalised and a lower-case key, so a reader
            // expecting either spelling finds it.
            return new Dictionary<string, object>
            {
                ["Id"] = id,
                ["id"] = id,
                ["Name"] = (string)r.Name,
                ["name"] = (string)r.Name,
                ["Category"] = name,
                ["category"] = name
            };
        }).ToList();

        // 3. Company & SMTP Information
        var comp = await conn.QueryFirstOrDefaultAsync(
            @"
                SELECT 
                    COALESCE(AUTOMAILSYSTEM, 'N') AS AutoMailSystem,
                    COALESCE(MAILSERVER, '') AS MailServer,
                    COALESCE(MAILSERVERPORT, 587) AS MailServerPort,
                    COALESCE(MAILSERVERAUTH, 'N') AS MailServerAuth,
                    COALESCE(MAILSERVERUSER, '') AS MailServerUser,
                    COALESCE(MAILSERVERSSL, 'N') AS MailServerSsl,
                    COALESCE(NULLIF(TRIM(emailaddress), ''), NULLIF(TRIM(compemail), ''), '') AS EmailAddress,
                    COALESCE(NULLIF(TRIM(companyname), ''), 'Own Company') AS CompanyName
                FROM companyinfo LIMIT 1"
        );

        // comp is null when companyinfo has no rows. The trimmed name falls back to Own Company,
        // so the own-fleet label is never just " (Own Fleet)".
        string compName = Convert.ToString(comp?.CompanyName)?.Trim() ?? "Own Company";
        if (string.IsNullOrWhiteSpace(compName)) compName = "Own Company";
        // A company name X gives the label "X (Own Fleet)". The same label is built again in
        // GetSchedules.
        var ownFleetName = $"{compName} (Own Fleet)";

        // 4. Subsidiary companies list
        var companiesRaw = await conn.QueryAsync(
            @"
                SELECT 'ALL' AS Code, 'All Companies (Consolidated)' AS Name, 0 AS SortOrder
                UNION ALL
                SELECT '999999' AS Code, @OwnFleetLabel AS Name, 1 AS SortOrder
                UNION ALL
                SELECT CRNUMBER AS Code, CONCAT(CRNAME, ' (', CRNUMBER, ')') AS Name, 2 AS SortOrder
                FROM subgeneralinfo
                WHERE COALESCE(CRNAME, '') != '' AND CRNUMBER != '999999'
                ORDER BY SortOrder ASC, Name ASC",
            new { OwnFleetLabel = ownFleetName }
        );
        // The list always starts with the ALL row, then the 999999 own-fleet row, then
        // subsidiaries sorted by name. Subsidiaries with a blank name or the code 999999 are
        // filtered out, so the own fleet appears once.
        var companies = companiesRaw.ToList();

        // Manual and test sending are offered only when a companyinfo row exists and its mail
        // server text is not blank. A null comp short-circuits before the cast runs.
        bool enableManual = comp != null && !string.IsNullOrWhiteSpace((string)comp.MailServer);

        // The smtp block carries only the send flag, server, port, sender address and company
        // name. The SMTP user and auth flag that the query selects are not returned.
        return Ok(new
        {
            users,
            reports,
            companies,
            smtp = new
            {
                autoMailSystem = comp?.AutoMailSystem ?? "N",
                enableTestAndManual = enableManual,
                mailServer = comp?.MailServer ?? "",
                mailServerPort = comp?.MailServerPort ?? 587,
                emailAddress = comp?.EmailAddress ?? "",
                compName = comp?.CompanyName ?? ""
            }
        });
    }

    /// <summary>
    /// Returns the column names of a table in the current schema, matching the table name without
    /// regard to case. The set also compares without regard to case, so Contains("NEXTDATE")
    /// matches nextdate. Any query failure gives an empty set, which callers treat as every
    /// optional column being absent.
    /// </summary>
    private static async Task<HashSet<string>> GetTableColumnsAsync(IDbConnection conn, string tableName)
    {
        try
        {
            var cols = await conn.QueryAsync<string>(
                @"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = LOWER(@TableName)",
                new { TableName = tableName }
            );
            return new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reports whether a table of that name exists in the current database, ignoring case. An error
    /// counts as absent, so callers return empty lists or skip their optional writes.
    /// </summary>
    private static async Task<bool> TableExistsAsync(IDbConnection conn, string tableName)
    {
        try
        {
            var count = await conn.ExecuteScalarAsync<int>(
                @"
                    SELECT COUNT(1) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = LOWER(@TableName)",
                new { TableName = tableName });
            return count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Inserts one schedule row. The five key columns are always written, and each optional column
    /// is added only when the live table has it. User code and company are trimmed here, so callers
    /// may pass untrimmed values. Column names come from fixed literals, and every value goes
    /// through Dapper parameters.
    /// </summary>
    private static async Task InsertScheduleAsync(IDbConnection conn, string userCode, int reportId, string company, int periodNo, int periodType, DateTime nextDate, string runTime, string userNotice, string userEmail)
    {
        var autoCols = await GetTableColumnsAsync(conn, "automailing");
        var cols = new List<string> { "SLNCODE", "REPORTSYSTEM", "COMPANY", "PERIODNO", "PERIODTYPE" };
        var vals = new List<string> { "@UserCode", "@ReportId", "@Company", "@PeriodNo", "@PeriodType" };
        var p = new DynamicParameters();
        p.Add("UserCode", userCode.Trim());
        p.Add("ReportId", reportId);
        p.Add("Company", company.Trim());
        p.Add("PeriodNo", periodNo);
        p.Add("PeriodType", periodType);

        // The date is sent as a yyyy-MM-dd string, so a value with a time of day keeps only its
        // calendar date.
        if (autoCols.Contains("NEXTDATE"))
        {
            cols.Add("NEXTDATE");
            vals.Add("@NextDate");
            p.Add("NextDate", nextDate.ToString("yyyy-MM-dd"));
        }
        if (autoCols.Contains("RUNTIME"))
        {
            cols.Add("RUNTIME");
            vals.Add("@RunTime");
            p.Add("RunTime", runTime);
        }

        // CHANGEDATE takes the server's current date from a SQL function, so no parameter is added
        // for it.
        if (autoCols.Contains("CHANGEDATE"))
        {
            cols.Add("CHANGEDATE");
            vals.Add("CURRENT_DATE()");
        }

        // Anything other than exactly "Y", including "y", null or an empty string, is stored as N.
        // The email flag below follows the same rule.
        if (autoCols.Contains("USERNOTICE"))
        {
            cols.Add("USERNOTICE");
            vals.Add("@UserNotice");
            p.Add("UserNotice", userNotice == "Y" ? "Y" : "N");
        }

        if (autoCols.Contains("USEREMAIL"))
        {
            cols.Add("USEREMAIL");
            vals.Add("@UserEmail");
            p.Add("UserEmail", userEmail == "Y" ? "Y" : "N");
        }

        // If only NEXTDATE and RUNTIME exist, the statement lists seven columns and seven values.
        // With none of the optional columns it lists five.
        var sql = $"INSERT INTO automailing ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)})";
        await conn.ExecuteAsync(sql, p);
    }

    // GET: /api/automailing?userCode={userCode}&company={company}&reportId={reportId}
    [HttpGet]
    public async Task<IActionResult> GetSchedules([FromQuery] string? userCode = null, [FromQuery] string? company = null, [FromQuery] int? reportId = null)
    {
        // Lists schedules joined with user, report and subsidiary names. The user, company and
        // report filters are optional.
        using var conn = _dbConnectionFactory.CreateConnection();

        // A missing automailing table yields an empty items list instead of an error.
        if (!await TableExistsAsync(conn, "automailing"))
        {
            return Ok(new { items = new List<object>() });
        }

        var autoCols = await GetTableColumnsAsync(conn, "automailing");

        // Each projection falls back to a constant when its column is absent, so the SELECT always
        // yields the same fields. For example, without RUNTIME every row reports 08:00:00, and
        // without REPORTSYSTEM every row reports report 1.
        string userCodeSelect = autoCols.Contains("SLNCODE") ? "a.SLNCODE" : "''";
        string reportSysSelect = autoCols.Contains("REPORTSYSTEM") ? "a.REPORTSYSTEM" : "1";
        string compSelect = autoCols.Contains("COMPANY") ? "COALESCE(a.COMPANY, '')" : "''";
        string periodNoSelect = autoCols.Contains("PERIODNO") ? "COALESCE(a.PERIODNO, 1)" : "1";
        string periodTypeSelect = autoCols.Contains("PERIODTYPE") ? "COALESCE(a.PERIODTYPE, 1)" : "1";
        string lastDateSelect = autoCols.Contains("LASTDATE") ? "a.LASTDATE" : "NULL";
        string nextDateSelect = autoCols.Contains("NEXTDATE") ? "a.NEXTDATE" : "NULL";
        string runtimeSelect = autoCols.Contains("RUNTIME") ? "COALESCE(a.RUNTIME, '08:00:00')" : "'08:00:00'";
        string changeDateSelect = autoCols.Contains("CHANGEDATE") ? "a.CHANGEDATE" : "NULL";
        string userNoticeSelect = autoCols.Contains("USERNOTICE") ? "COALESCE(a.USERNOTICE, 'N')" : "'N'";
        string userEmailSelect = autoCols.Contains("USEREMAIL") ? "COALESCE(a.USEREMAIL, 'N')" : "'N'";

        // The company name is read again here to build the own-fleet label, with the same Own
        // Company fallback as GetMeta.
        string? compName = await conn.QueryFirstOrDefaultAsync<string>("SELECT COALESCE(NULLIF(TRIM(companyname), ''), 'Own Company') FROM companyinfo LIMIT 1");
        string compNameStr = compName ?? "Own Company";
        string ownFleetName = compNameStr.Trim() + " (Own Fleet)";

        // CompanyName maps ALL or * to All Companies, 999999 to the own-fleet label, and any other
        // code to the subsidiary name or else the raw code. A join whose key column is missing
        // uses 1=0: it still runs but matches nothing, so the COALESCE fallbacks apply. WHERE 1=1
        // lets each filter be appended with AND.
        var sql = $@"
                SELECT 
                    {userCodeSelect} AS UserCode,
                    COALESCE(w.SLNNAME, {userCodeSelect}) AS UserName,
                    COALESCE(w.EMAIL, '') AS UserEmail,
                    {reportSysSelect} AS ReportSystemId,
                    COALESCE(r.DESCRIPTION, CONCAT('Report #', {reportSysSelect})) AS ReportName,
                    {compSelect} AS Company,
                    CASE 
                        WHEN {compSelect} IN ('ALL', '*') THEN 'All Companies'
                        WHEN {compSelect} = '999999' THEN @OwnFleetLabel
                        ELSE COALESCE(NULLIF(TRIM(sg.CRNAME), ''), {compSelect})
                    END AS CompanyName,
                    {periodNoSelect} AS PeriodNo,
                    {periodTypeSelect} AS PeriodType,
                    {lastDateSelect} AS LastDate,
                    {nextDateSelect} AS NextDate,
                    {runtimeSelect} AS RunTime,
                    {changeDateSelect} AS ChangeDate,
                    {userNoticeSelect} AS UserNotice,
                    {userEmailSelect} AS UserEmailFlag
                FROM automailing a
                LEFT JOIN workemail w ON {(autoCols.Contains("SLNCODE") ? "a.SLNCODE = w.SLNCODE" : "1=0")}
                LEFT JOIN reportingsystem r ON {(autoCols.Contains("REPORTSYSTEM") ? "a.REPORTSYSTEM = r.AUTONO" : "1=0")}
                LEFT JOIN subgeneralinfo sg ON {(autoCols.Contains("COMPANY") ? "a.COMPANY = sg.CRNUMBER" : "1=0")}
                WHERE 1=1";

        // The label is always bound because the CASE expression refers to it, even when no filter
        // is added.
        var p = new DynamicParameters();
        p.Add("OwnFleetLabel", ownFleetName);

        // A blank value means no filter. A filter whose column is absent is skipped instead of
        // causing an error.
        if (!string.IsNullOrWhiteSpace(userCode) && autoCols.Contains("SLNCODE"))
        {
            sql += " AND a.SLNCODE = @UserCode";
            p.Add("UserCode", userCode);
        }

        if (!string.IsNullOrWhiteSpace(company) && autoCols.Contains("COMPANY"))
        {
            // ALL and * both count as the consolidated scope, so filtering by either returns rows
            // stored with either spelling.
            if (company == "ALL" || company == "*")
            {
                sql += " AND a.COMPANY IN ('ALL', '*')";
            }
            else
            {
                sql += " AND a.COMPANY = @Company";
                p.Add("Company", company);
            }
        }

        if (reportId.HasValue && autoCols.Contains("REPORTSYSTEM"))
        {
            sql += " AND a.REPORTSYSTEM = @ReportId";
            p.Add("ReportId", reportId.Value);
        }

        // Rows sort by next run date and then run time when both columns exist.
        if (autoCols.Contains("NEXTDATE") && autoCols.Contains("RUNTIME"))
        {
            sql += " ORDER BY a.NEXTDATE ASC, a.RUNTIME ASC";
        }
        else if (autoCols.Contains("NEXTDATE"))
        {
            sql += " ORDER BY a.NEXTDATE ASC";
        }
        else
        {
            // ORDER BY 1 sorts by the first selected expression, the user code, or the constant ''
            // when SLNCODE is absent.
            sql += " ORDER BY 1 ASC";
        }

        var items = await conn.QueryAsync(sql, p);
        var itemsList = items.ToList();
        // Period type 1, 2 and 3 mean days, weeks and months. A periodNo of 1 gives the single
        // word, and any other value gives "Every N …": type 2 with periodNo 3 gives "Every 3
        // Weeks". Any other type keeps the label Daily, whatever periodNo is.
        var mappedItems = itemsList.Select(x => {
            // Null values become 1 before conversion, matching the SQL fallbacks.
            int periodType = Convert.ToInt32(x.PeriodType ?? 1);
            int periodNo = Convert.ToInt32(x.PeriodNo ?? 1);
            string scheduleStr = "Daily";
            if (periodType == 1)
            {
                scheduleStr = periodNo == 1 ? "Daily" : $"Every {periodNo} Days";
            }
            else if (periodType == 2)
            {
                scheduleStr = periodNo == 1 ? "Weekly" : $"Every {periodNo} Weeks";
            }
            else if (periodType == 3)
            {
                scheduleStr = periodNo == 1 ? "Monthly" : $"Every {periodNo} Months";
            }

            // Dates are formatted as yyyy-MM-dd and left null when absent. The DateTime casts need
            // the driver to return those columns as DateTime. hasDelivery is true when either the
            // email flag or the in-app flag is Y.
            return new
            {
                userCode = (string)x.UserCode ?? "",
                userName = (string)x.UserName ?? "",
                userEmail = (string)x.UserEmail ?? "",
                reportSystemId = Convert.ToInt32(x.ReportSystemId ?? 0),
                reportName = (string)x.ReportName ?? "",
                company = (string)x.Company ?? "",
                companyName = (string)x.CompanyName ?? "",
                periodNo = periodNo,
                periodType = periodType,
                scheduleLabel = scheduleStr,
                lastDate = x.LastDate != null ? ((DateTime)x.LastDate).ToString("yyyy-MM-dd") : null,
                nextDate = x.NextDate != null ? ((DateTime)x.NextDate).ToString("yyyy-MM-dd") : null,
                runTime = x.RunTime != null ? x.RunTime.ToString() : "08:00:00",
                changeDate = x.ChangeDate != null ? ((DateTime)x.ChangeDate).ToString("yyyy-MM-dd") : null,
                userNotice = (string)x.UserNotice ?? "N",
                userEmailFlag = (string)x.UserEmailFlag ?? "N",
                hasDelivery = ((string)x.UserEmailFlag ?? "N") == "Y" || ((string)x.UserNotice ?? "N") == "Y"
            };
        }).ToList();

        // The same items wrapper as the missing-table case, so clients always see one shape.
        return Ok(new { items = mappedItems });
    }

    // POST: /api/automailing
    [HttpPost]
    public async Task<IActionResult> CreateSchedule([FromBody] CreateScheduleDto dto)
    {
        // Only the user code is checked. Omitted fields take the DTO defaults: company 999999,
        // daily, 08:00:00, and both deliveries on.
        if (string.IsNullOrWhiteSpace(dto.UserCode))
            return BadRequest(new { error = "User selection is required." });

        using var conn = _dbConnectionFactory.CreateConnection();

        // The duplicate check compares all five key columns with plain equality. It queries
        // automailing directly, so it relies on the table and those five columns existing.
        var exists = await conn.ExecuteScalarAsync<int>(
            @"
                SELECT COUNT(*) FROM automailing 
                WHERE SLNCODE = @UserCode AND REPORTSYSTEM = @ReportId AND COMPANY = @Company 
                  AND PERIODNO = @PeriodNo AND PERIODTYPE = @PeriodType",
            new { UserCode = dto.UserCode.Trim(), ReportId = dto.ReportSystemId, Company = dto.Company.Trim(), dto.PeriodNo, dto.PeriodType });

        // An identical key is rejected with 400 instead of being overwritten.
        if (exists > 0)
            return BadRequest(new { error = "An identical schedule configuration already exists for this user, report and company." });

        // A missing next date means the schedule starts today. The run time falls back to 08:00:00
        // only if the body sends an explicit null.
        DateTime nextDate = dto.NextDate ?? DateTime.Today;
        string runTime = dto.RunTime ?? "08:00:00";

        await InsertScheduleAsync(conn, dto.UserCode, dto.ReportSystemId, dto.Company, dto.PeriodNo, dto.PeriodType, nextDate, runTime, dto.UserNotice, dto.UserEmailFlag);

        return Ok(new { success = true, message = "Automated email schedule created successfully!" });
    }

    // PUT: /api/automailing
    [HttpPut]
    public async Task<IActionResult> UpdateSchedule([FromBody] UpdateScheduleDto dto)
    {
        // Replaces a schedule by deleting the row with the original key and inserting the new
        // values in one transaction, so a failed insert keeps the old row.
        using var conn = _dbConnectionFactory.CreateConnection();
        // The connection is opened here and held open because Dapper opens and closes a closed
        // connection around each call. Without this, START TRANSACTION, the delete, the insert and
        // COMMIT could run in separate sessions.
        if (conn.State != ConnectionState.Open) conn.Open();
        await conn.ExecuteAsync("START TRANSACTION");
        try
        {
            // COALESCE lets rows with a null company or null periods match the original values ''
            // and 1, which are the defaults GetSchedules reports. If no row matches, the insert
            // below still runs.
            await conn.ExecuteAsync(
                @"
                    DELETE FROM automailing 
                    WHERE SLNCODE = @OldUser AND REPORTSYSTEM = @OldReport AND COALESCE(COMPANY, '') = @OldCompany 
                      AND COALESCE(PERIODNO, 1) = @OldPeriodNo AND COALESCE(PERIODTYPE, 1) = @OldPeriodType",
                new { OldUser = dto.OriginalUserCode, OldReport = dto.OriginalReportSystemId, OldCompany = dto.OriginalCompany, OldPeriodNo = dto.OriginalPeriodNo, OldPeriodType = dto.OriginalPeriodType });

            DateTime nextDate = dto.NextDate ?? DateTime.Today;
            string runTime = dto.RunTime ?? "08:00:00";

            await InsertScheduleAsync(conn, dto.UserCode, dto.ReportSystemId, dto.Company, dto.PeriodNo, dto.PeriodType, nextDate, runTime, dto.UserNotice, dto.UserEmailFlag);
            await conn.ExecuteAsync("COMMIT");
        }
        catch
        {
            // Rolls back and then rethrows, so the client gets the error and not a success
            // message.
            await conn.ExecuteAsync("ROLLBACK");
            throw;
        }

        return Ok(new { success = true, message = "Schedule updated successfully!" });
    }

    // DELETE: /api/automailing?userCode=X&reportSystemId=Y&company=Z&periodNo=P&periodType=T
    [HttpDelete]
    public async Task<IActionResult> DeleteSchedule([FromQuery] string userCode, [FromQuery] int reportSystemId, [FromQuery] string company, [FromQuery] int periodNo, [FromQuery] int periodType)
    {
        // Matches rows the same way the update delete does, using the COALESCE defaults for null
        // columns.
        using var conn = _dbConnectionFactory.CreateConnection();

        var rows = await conn.ExecuteAsync(
            @"
                DELETE FROM automailing 
                WHERE SLNCODE = @UserCode AND REPORTSYSTEM = @ReportId AND COALESCE(COMPANY, '') = @Company 
                  AND COALESCE(PERIODNO, 1) = @PeriodNo AND COALESCE(PERIODTYPE, 1) = @PeriodType",
            new { UserCode = userCode, ReportId = reportSystemId, Company = company, PeriodNo = periodNo, PeriodType = periodType });

        // The response is always 200 with the same message. success is false when no row matched.
        return Ok(new { success = rows > 0, message = "Schedule removed successfully." });
    }

    // POST: /api/automailing/send-test
    [HttpPost("send-test")]
    public async Task<IActionResult> SendTest([FromBody] SendTestDto dto)
    {
        // Runs one dispatch now: pick the recipient, render the PDF, try SMTP, optionally store an
        // in-app notice, write a log row, then summarise. Email, notice and log failures are
        // caught so the action still answers 200. Errors from PDF generation or the first queries
        // propagate.
        using var conn = _dbConnectionFactory.CreateConnection();

        // 1. Get the user details (email address)
        var user = await conn.QueryFirstOrDefaultAsync(
            @"
                SELECT SLNCODE, SLNNAME, EMAIL FROM workemail 
                WHERE SLNCODE = @Code",
            new { Code = dto.UserCode });

        // A non-blank override address wins. Otherwise the user's stored email is used, or an
        // empty string when the user code is not found.
        string targetEmail = string.IsNullOrWhiteSpace(dto.OverrideEmail)
            ? (user?.EMAIL ?? "")
            : dto.OverrideEmail.Trim();

        // 2. Generate the actual PDF report based on ReportSystemId and Company slicing
        var (pdfBytes, reportTitle, fileName) = await _reportPdfService.GenerateReportPdfAsync(dto.ReportSystemId, dto.Company);

        // 3. Attempt SMTP relay
        bool emailSent = false;
        string emailMsg = "";
        // The helper's list decides the path: an empty list skips SMTP entirely and sets the
        // no-address message.
        var toAddresses = SmtpEmailHelper.ParseRecipientEmails(targetEmail);
        if (toAddresses.Count > 0)
        {
            // Mail settings are read here together with the password, separately from GetMeta.
            var comp = await conn.QueryFirstOrDefaultAsync(
                @"
                    SELECT MAILSERVER, MAILSERVERPORT, MAILSERVERAUTH, MAILSERVERUSER, MAILSERVERPASS, MAILSERVERSSL,
                           emailaddress AS EmailAddress, compemail AS CompEmail, COMPANYNAME AS CompanyName
                    FROM companyinfo LIMIT 1");

            if (comp != null && !string.IsNullOrWhiteSpace((string)comp.MAILSERVER))
            {
                try
                {
                    string host = (string)comp.MAILSERVER;
                    // The port defaults to 587. SSL is used only when the flag reads Y, in any
                    // case.
                    int port = comp.MAILSERVERPORT != null ? Convert.ToInt32(comp.MAILSERVERPORT) : 587;
                    bool useSsl = comp.MAILSERVERSSL != null && comp.MAILSERVERSSL.ToString().Equals("Y", StringComparison.OrdinalIgnoreCase);
                    string user_ = comp.MAILSERVERUSER != null ? comp.MAILSERVERUSER.ToString()! : "";
                    string pass = comp.MAILSERVERPASS != null ? comp.MAILSERVERPASS.ToString()! : "";
                    // The helper picks the sender address from the two company email columns and
                    // the SMTP user name.
                    string fromAddress = SmtpEmailHelper.ResolveFromAddress(comp.EmailAddress?.ToString(), comp.CompEmail?.ToString(), user_);
                    string compName = comp.CompanyName != null ? comp.CompanyName.ToString()!.Trim() : "Transport Operations";
                    if (string.IsNullOrWhiteSpace(compName)) compName = "Transport Operations";

                    // A blank, * or ALL scope in any case shows as consolidated. Any other code is
                    // HTML-encoded because it goes into the HTML body.
                    string compScope = string.IsNullOrWhiteSpace(dto.Company) || dto.Company == "*" || dto.Company.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                        ? "All Companies (Consolidated)"
                        : WebUtility.HtmlEncode(dto.Company);

                    // Disposing the message at the end of the try also disposes its attachment and
                    // the memory stream behind it.
                    using var msg = new MailMessage();
                    msg.From = new MailAddress(fromAddress, compName);
                    msg.Subject = $"{compName} - {reportTitle}";
                    // The greeting uses the stored user name, or the user code when the user was
                    // not found. The timestamp is the server's local time.
                    msg.Body = $@"
                                <div style='font-family: Arial, sans-serif; color: #1e293b; max-width: 650px; margin: auto; padding: 20px; border: 1px solid #e2e8f0; border-radius: 12px;'>
                                    <div style='background: linear-gradient(135deg, #15314e, #00aeef); padding: 15px 20px; border-radius: 8px; color: white;'>
                                        <h2 style='margin: 0; font-size: 18px;'>{compName}</h2>
                                        <p style='margin: 4px 0 0 0; font-size: 12px; opacity: 0.9;'>Automated Scheduled Report Delivery</p>
                                    </div>
                                    <div style='padding: 20px 0;'>
                                        <p style='font-size: 14px;'>Dear {WebUtility.HtmlEncode(Convert.ToString(user?.SLNNAME ?? dto.UserCode))},</p>
                                        <p style='font-size: 13px; color: #475569;'>
                                            Please find attached your scheduled fleet intelligence report: <strong>{reportTitle}</strong>.
                                        </p>
                                        <div style='background: #f8fafc; border: 1px solid #e2e8f0; border-radius: 8px; padding: 12px; margin: 15px 0; font-size: 12px;'>
                                            <div><strong>Report Name:</strong> {reportTitle}</div>
                                            <div><strong>Company Scope:</strong> {compScope}</div>
                                            <div><strong>Generated At:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</div>
                                        </div>
                                        <p style='font-size: 11px; color: #94a3b8;'>
                                            This is an automated system dispatch generated by Talnomex.
                                        </p>
                                    </div>
                                </div>";
                    msg.IsBodyHtml = true;
                    foreach (string addr in toAddresses)
                        msg.To.Add(addr);

                    // The same PDF bytes are reused below for the in-app notification blob.
                    msg.Attachments.Add(new Attachment(new MemoryStream(pdfBytes), fileName, "application/pdf"));

                    // emailSent is set only if this call returns without throwing.
                    await SmtpEmailHelper.SendEmailAsync(host, port, useSsl, user_, pass, msg, 30000);
                    emailSent = true;
                    emailMsg = "Report emailed successfully to " + string.Join(", ", toAddresses) + "!";
                }
                catch (Exception ex)
                {
                    // The exception text goes into the response message and the log row, and the
                    // full exception is logged.
                    emailMsg = $"SMTP send failed: {ex.Message}";
                    _logger.LogError(ex, "Failed to send auto-mailing test email to {Email}", targetEmail);
                }
            }
            else
            {
                // Covers a missing companyinfo row as well as a blank server.
                emailMsg = "SMTP Mail Server is not yet configured in System Parameters.";
            }
        }
        else
        {
            emailMsg = "No email address found for this user. Report saved to in-app Notification Center.";
        }

        // 4. Insert into usernotification in-app inbox if enabled
        if (dto.DeliverInAppNotice && await TableExistsAsync(conn, "usernotification"))
        {
            // Stores the whole PDF as a blob with the viewed flag N. This runs whether or not the
            // email went out, and a failure is only logged.
            try
            {
                await conn.ExecuteAsync(
                    @"
                        INSERT INTO usernotification 
                            (UNDATE, UNTIME, UNUSER, UNREPORT, UNVIEWED, UNDESCRIPTION)
                        VALUES 
                            (CURRENT_DATE(), CURRENT_TIME(), @UserCode, @ReportBlob, 'N', @Description)",
                    new { dto.UserCode, ReportBlob = pdfBytes, Description = reportTitle + " (" + dto.Company + ")" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to insert into usernotification during test dispatch.");
            }
        }

        // 5. Insert into automailing_logs history if it exists
        if (await TableExistsAsync(conn, "automailing_logs"))
        {
            // Status is SUCCESS when the email was sent. Otherwise it is NOTICE_ONLY if in-app
            // delivery was requested, or FAILED if not. An error message is stored only for unsent
            // email.
            try
            {
                await conn.ExecuteAsync(
                    @"
                        INSERT INTO automailing_logs (slncode, reportsystem, company, recipient_email, status, error_message, dispatched_at)
                        VALUES (@UserCode, @ReportId, @Company, @Email, @Status, @ErrorMsg, NOW())",
                    new
                    {
                        dto.UserCode,
                        ReportId = dto.ReportSystemId,
                        dto.Company,
                        Email = targetEmail,
                        Status = emailSent ? "SUCCESS" : (dto.DeliverInAppNotice ? "NOTICE_ONLY" : "FAILED"),
                        ErrorMsg = emailSent ? null : emailMsg
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to insert into automailing_logs during test dispatch.");
            }
        }

        // noticeDelivered is true if the email was sent, or if there was no address and in-app
        // delivery was requested. For example, no address with DeliverInAppNotice true gives
        // noticeDelivered true and emailDelivered false. inAppNotificationDelivered echoes the
        // request flag and does not show whether the insert succeeded.
        return Ok(new
        {
            noticeDelivered = emailSent || (toAddresses.Count == 0 && dto.DeliverInAppNotice),
            emailDelivered = emailSent,
            inAppNotificationDelivered = dto.DeliverInAppNotice,
            message = emailSent
                ? $"Report #{dto.ReportSystemId} ({reportTitle}) generated and emailed to {string.Join(", ", toAddresses)}!" + (dto.DeliverInAppNotice ? " Also delivered to the Top-Right Notification Center." : "")
                : $"Report #{dto.ReportSystemId} generated{(dto.DeliverInAppNotice ? " and delivered to the user's In-App Notification Center" : "")}, but email failed: {emailMsg}"
        });
    }

    // GET: /api/automailing/logs?userCode={userCode}
    [HttpGet("logs")]
    public async Task<IActionResult> GetLogs([FromQuery] string? userCode = null)
    {
        // Returns the newest dispatch log entries, optionally for one user. When the log table is
        // missing it returns an empty list.
        using var conn = _dbConnectionFactory.CreateConnection();

        if (!await TableExistsAsync(conn, "automailing_logs"))
        {
            return Ok(new { items = new List<object>() });
        }

        // Rows are returned as dynamic objects with the raw column names and aliases. User and
        // report names fall back to their codes.
        var sql = @"
                SELECT 
                    l.id,
                    l.slncode,
                    COALESCE(w.SLNNAME, l.slncode) AS user_name,
                    l.reportsystem,
                    COALESCE(r.DESCRIPTION, CONCAT('Report #', l.reportsystem)) AS report_name,
                    l.company,
                    l.recipient_email,
                    l.status,
                    l.error_message,
                    l.dispatched_at
                FROM automailing_logs l
                LEFT JOIN workemail w ON l.slncode = w.SLNCODE
                LEFT JOIN reportingsystem r ON l.reportsystem = r.AUTONO
                WHERE 1=1";

        var p = new DynamicParameters();
        if (!string.IsNullOrWhiteSpace(userCode))
        {
            sql += " AND l.slncode = @Code";
            p.Add("Code", userCode);
        }

        // The limit applies after the user filter, so a filtered call returns up to 100 entries
        // for that user.
        sql += " ORDER BY l.dispatched_at DESC LIMIT 100";

        var items = await conn.QueryAsync(sql, p);
        return Ok(new { items = items.ToList() });
    }

    /// <summary>
    /// Create body. Fields left out of the JSON keep these defaults: the 999999 own-fleet company,
    /// period 1 of type 1 (daily), 08:00:00, and both deliveries set to Y.
    /// </summary>
    public class CreateScheduleDto
    {
        public int ReportSystemId { get; set; }
        public DateTime? NextDate { get; set; }
        public string UserCode { get; set; } = string.Empty;
        public string Company { get; set; } = "999999";
        public int PeriodNo { get; set; } = 1;
        public int PeriodType { get; set; } = 1;
        public string RunTime { get; set; } = "08:00:00";
        public string UserNotice { get; set; } = "Y";
        public string UserEmailFlag { get; set; } = "Y";
    }

    /// <summary>
    /// The Original fields give the key of the row being replaced. OriginalCompany defaults to
    /// empty, which matches rows with a null company through COALESCE. The new Company also
    /// defaults to empty, unlike the create body.
    /// </summary>
    public class UpdateScheduleDto
    {
        public int OriginalReportSystemId { get; set; }
        public int OriginalPeriodNo { get; set; }
        public int OriginalPeriodType { get; set; }
        public int ReportSystemId { get; set; }
        public DateTime? NextDate { get; set; }
        public string OriginalUserCode { get; set; } = string.Empty;
        public string OriginalCompany { get; set; } = string.Empty;
        public string UserCode { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public int PeriodNo { get; set; } = 1;
        public int PeriodType { get; set; } = 1;
        public string RunTime { get; set; } = "08:00:00";
        public string UserNotice { get; set; } = "Y";
        public string UserEmailFlag { get; set; } = "Y";
    }

    /// <summary>
    /// Send-test body. In-app delivery is on by default, and OverrideEmail replaces the user's
    /// stored address when not blank.
    /// </summary>
    public class SendTestDto
    {
        public int ReportSystemId { get; set; }
        public string? OverrideEmail { get; set; }
        public string UserCode { get; set; } = string.Empty;
        public string Company { get; set; } = "999999";
        public bool DeliverInAppNotice { get; set; } = true;
    }
}
