/*
 * Serves an HTTP API that keeps the list of legal compliance requirements and tracks each
 * subcontractor's submissions and documents against it. Requirements are stored in
 * subslelgalgroups, a subcontractor's submissions in subslegalinformation, and documents in
 * scancssubs, linked by SCANTYPE to the requirement and by LINKNO to the submission.
 * GetSubcontractorCompliances is the hub: it derives a status per requirement and sets the
 * subcontractor's SUSPENDED flag to 'Y' when a compulsory requirement is missing or expired. The
 * save, upload and delete actions return its result, and the unsuspend action checks it first.
 * Documents are stored as a database blob and also copied to an FTP server when company FTP
 * settings exist, and reads use the FTP copy first. Group changes, uploads, deletions, suspensions
 * and unsuspensions write an audit entry through IAuditService.
 */
using Dapper;
using FluentFTP;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Routes resolve under api/SupplierCompliances. [ApiController] makes a body that fails model
/// binding or validation return 400 before the action runs.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class SupplierCompliancesController : ControllerBase
{
    /// <summary>
    /// Each action opens its own connection from this factory and disposes it when the action
    /// returns, so no connection outlives a request.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Receives audit entries. Callers pass the current HttpContext and an explicit user code as
    /// overrideUserCode.
    /// </summary>
    private readonly IAuditService _auditService;
    /// <summary>
    /// Used only to log FTP upload and download failures, which are otherwise caught so that the
    /// request still completes.
    /// </summary>
    private readonly ILogger<SupplierCompliancesController> _logger;

    public SupplierCompliancesController(DbConnectionFactory dbConnectionFactory, IAuditService auditService, ILogger<SupplierCompliancesController> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _logger = logger;
    }

    // ==========================================
    // LEGAL GROUPS REQUIREMENTS (subslelgalgroups)
    // ==========================================

    [HttpGet("groups")]
    public async Task<IActionResult> GetGroups()
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // LinkedRecordsCount counts distinct subcontractors that have a submission for the group,
        // not submission rows, so two rows from the same SUBCODE count once. Sorting COMPULSARY
        // descending puts 'Y' groups ahead of 'N' groups. The raw column is sorted, so under MySQL
        // ordering a NULL flag sorts after both, even though it is returned as 'N'.
        var sql = @"
                SELECT 
                    g.SLGNUMBER AS SlgNumber,
                    COALESCE(g.SGLDESC, '') AS SglDesc,
                    COALESCE(g.COMPULSARY, 'N') AS Compulsary,
                    COALESCE(g.EXPREQUIRED, 'N') AS ExpRequired,
                    COALESCE(g.SUPERVISORACCESS, 'N') AS SupervisorAccess,
                    g.DEFAULTEXPIRY AS DefaultExpiry,
                    (SELECT COUNT(DISTINCT sli.SUBCODE) FROM subslegalinformation sli WHERE sli.SLGNUMBER = g.SLGNUMBER) AS LinkedRecordsCount
                FROM subslelgalgroups g
                ORDER BY g.COMPULSARY DESC, g.SGLDESC ASC;";
                
        var results = await connection.QueryAsync<ComplianceGroupDto>(sql);
        return Ok(results);
    }

    /// <summary>
    /// Inserts one requirement and returns its generated SLGNUMBER as id. Only the description is
    /// validated; the flags and the expiry are normalised below rather than rejected.
    /// </summary>
    [HttpPost("groups")]
    public async Task<IActionResult> CreateGroup([FromBody] SaveComplianceGroupRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.SglDesc))
            return BadRequest(new { value = "Compliance Description (SGLDESC) is required." });

        using var connection = _dbConnectionFactory.CreateConnection();
        // The acting user comes from the X-User-Code request header. When the header is absent or
        // blank, the change is attributed to ADMIN, and the other actions use the same fallback.
        var userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
        if (string.IsNullOrWhiteSpace(userCode)) userCode = "ADMIN";

        // Both statements run in one command. ExecuteScalarAsync returns the first column of the
        // first result, and the INSERT yields no rows, so newId is the value of the trailing
        // SELECT: the id generated on this connection.
        var sql = @"
                INSERT INTO subslelgalgroups (SGLDESC, COMPULSARY, EXPREQUIRED, SUPERVISORACCESS, DEFAULTEXPIRY)
                VALUES (@SglDesc, @Compulsary, @ExpRequired, @SupervisorAccess, @DefaultExpiry);
                SELECT LAST_INSERT_ID();";
                
        // Any flag other than exactly 'Y' is stored as 'N', so 'y' or null becomes 'N'. A
        // DefaultExpiry of zero, a negative number or null is stored as NULL, so 0 gives NULL and
        // 90 stays 90.
        var newId = await connection.ExecuteScalarAsync<int>(sql, new
        {
            SglDesc = req.SglDesc.Trim(),
            Compulsary = req.Compulsary == "Y" ? "Y" : "N",
            ExpRequired = req.ExpRequired == "Y" ? "Y" : "N",
            SupervisorAccess = req.SupervisorAccess == "Y" ? "Y" : "N",
            DefaultExpiry = req.DefaultExpiry > 0 ? req.DefaultExpiry : null
        });

        // The audit payload carries the request values as sent, not the normalised ones, so a 'y'
        // flag appears here while 'N' is stored.
        await _auditService.LogAsync(
            entityName: "subslelgalgroups",
            entityId: newId.ToString(),
            action: "CREATE",
            httpContext: HttpContext,
            preChangeValues: null,
            postChangeValues: new
            {
                SlgNumber = newId,
                req.SglDesc,
                req.Compulsary,
                req.ExpRequired,
                req.DefaultExpiry
            },
            overrideUserCode: userCode
        );

        return Ok(new { value = "Legal compliance requirement created successfully.", id = newId });
    }

    /// <summary>
    /// Overwrites every editable column of one requirement. Flags left out of the JSON body take
    /// the request model's 'N' default, and an omitted DefaultExpiry becomes NULL.
    /// </summary>
    [HttpPut("groups/{id}")]
    public async Task<IActionResult> UpdateGroup(int id, [FromBody] SaveComplianceGroupRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.SglDesc))
            return BadRequest(new { value = "Compliance Description (SGLDESC) is required." });

        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Fetch current values for audit logging
        var current = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM subslelgalgroups WHERE SLGNUMBER = @Id LIMIT 1", new { Id = id });
        // The existing row is read before the update for two reasons: an unknown id gets 404, and
        // the audit gets a before image. Because the query uses SELECT *, the shape of that image
        // follows the table's columns.
        if (current == null)
            return NotFound(new { value = $"Compliance group with ID {id} not found." });

        var userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
        if (string.IsNullOrWhiteSpace(userCode)) userCode = "ADMIN";

        var sql = @"
                UPDATE subslelgalgroups
                SET SGLDESC = @SglDesc,
                    COMPULSARY = @Compulsary,
                    EXPREQUIRED = @ExpRequired,
                    SUPERVISORACCESS = @SupervisorAccess,
                    DEFAULTEXPIRY = @DefaultExpiry
                WHERE SLGNUMBER = @Id;";
                
        await connection.ExecuteAsync(sql, new
        {
            Id = id,
            SglDesc = req.SglDesc.Trim(),
            Compulsary = req.Compulsary == "Y" ? "Y" : "N",
            ExpRequired = req.ExpRequired == "Y" ? "Y" : "N",
            SupervisorAccess = req.SupervisorAccess == "Y" ? "Y" : "N",
            DefaultExpiry = req.DefaultExpiry > 0 ? req.DefaultExpiry : null
        });

        // postChangeValues is the raw request, so it shows the flags as submitted rather than the
        // values the UPDATE stored after normalisation.
        await _auditService.LogAsync(
            entityName: "subslelgalgroups",
            entityId: id.ToString(),
            action: "UPDATE",
            httpContext: HttpContext,
            preChangeValues: current,
            postChangeValues: req,
            overrideUserCode: userCode
        );

        return Ok(new { value = "Compliance requirement updated successfully." });
    }

    /// <summary>
    /// Refuses to delete a requirement while any submission row references it. The overview query
    /// starts from subslelgalgroups, so submissions for a deleted group would no longer appear in
    /// any subcontractor's overview.
    /// </summary>
    [HttpDelete("groups/{id}")]
    public async Task<IActionResult> DeleteGroup(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Check if it is linked to subslegalinformation
        var linkedCount = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM subslegalinformation WHERE SLGNUMBER = @Id",
            new { Id = id }
        );

        // Unlike LinkedRecordsCount in GetGroups, this counts rows, so a subcontractor with two
        // submissions for the group adds 2 to the number in the message.
        if (linkedCount > 0)
        {
            return BadRequest(new { value = $"Cannot delete compliance group because {linkedCount} subcontractor compliance record(s) are currently linked to it." });
        }

        // The link check runs first, so an id with neither submissions nor a group row reaches
        // this lookup and gets 404.
        var current = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM subslelgalgroups WHERE SLGNUMBER = @Id LIMIT 1", new { Id = id });
        if (current == null)
            return NotFound(new { value = $"Compliance group with ID {id} not found." });

        // The row was read before this delete so that the audit keeps the full removed values.
        await connection.ExecuteAsync("DELETE FROM subslelgalgroups WHERE SLGNUMBER = @Id", new { Id = id });
        
        var userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
        if (string.IsNullOrWhiteSpace(userCode)) userCode = "ADMIN";
        
        await _auditService.LogAsync(
            entityName: "subslelgalgroups",
            entityId: id.ToString(),
            action: "DELETE",
            httpContext: HttpContext,
            preChangeValues: current,
            postChangeValues: null,
            overrideUserCode: userCode
        );

        return Ok(new { value = "Compliance requirement deleted successfully." });
    }

    // ==========================================
    // SUBCONTRACTOR COMPLIANCE TRACKING
    // ==========================================

    [HttpGet("subcontractor/{subCode}")]
    public async Task<IActionResult> GetSubcontractorCompliances(string subCode)
    {
        // Builds the compliance overview for one subcontractor. As a side effect, it sets the
        // SUSPENDED flag to 'Y' when the subcontractor is not compliant, so this GET writes to the
        // database. The code is trimmed before each comparison and the SQL trims stored codes too,
        // so ' ABC ' and 'ABC' reach the same record.
        if (string.IsNullOrWhiteSpace(subCode))
            return BadRequest(new { value = "Subcontractor code is required." });

        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Fetch subcontractor details (subgeneralinfo)
        var sql = @"
                SELECT 
                    CRNUMBER AS SubCode,
                    COALESCE(CRNAME, '') AS SubName,
                    COALESCE(SUSPENDED, 'N') AS Suspended,
                    COALESCE(SUBTYPES, 0) AS SubTypes
                FROM subgeneralinfo
                WHERE TRIM(CRNUMBER) = @Code LIMIT 1";
        var sub = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { Code = subCode.Trim() });
        // An unknown subcontractor ends the request with 404 before any status is computed or any
        // flag is changed.
        if (sub == null)
            return NotFound(new { value = $"Subcontractor '{subCode}' not found." });

        // 2. Retrieve required compliances and their current status
        // We LEFT JOIN subslegalinformation to get the latest status for this subcontractor
        // We LEFT JOIN scancssubs via JOINING on SCANTYPE = SLGNUMBER to find an attached document
        var complianceSql = @"
                SELECT 
                    g.SLGNUMBER AS SlgNumber,
                    COALESCE(g.SGLDESC, 'Legal Compliance') AS GroupDescription,
                    COALESCE(g.COMPULSARY, 'N') AS Compulsary,
                    COALESCE(g.EXPREQUIRED, 'N') AS ExpRequired,
                    COALESCE(g.SUPERVISORACCESS, 'N') AS SupervisorAccess,
                    g.DEFAULTEXPIRY AS DefaultExpiry,
                    sli.SLINUMBER AS SliNumber,
                    sli.CAPTUREDATE AS CaptureDate,
                    sli.STARTDATE AS StartDate,
                    sli.EXPIRYDATE AS ExpiryDate,
                    COALESCE(sli.USERCODE, '') AS UserCode,
                    sc.AUTONO AS ScanAutoNo,
                    sc.FILEDISPLAYNAME AS ScanFileName,
                    sc.SCANDATE AS ScanDate
                FROM subslelgalgroups g
                LEFT JOIN subslegalinformation sli ON sli.SLGNUMBER = g.SLGNUMBER AND TRIM(sli.SUBCODE) = @Code
                LEFT JOIN scancssubs sc ON sc.SCANTYPE = g.SLGNUMBER AND TRIM(sc.SUBCODE) = @Code AND sc.LINKNO = sli.SLINUMBER
                ORDER BY g.COMPULSARY DESC, g.SGLDESC ASC, sli.CAPTUREDATE DESC, sc.AUTONO DESC;";
                
        // The query returns one row per group even when the subcontractor has nothing for it; all
        // submission and scan columns are then NULL. It returns several rows when there are
        // several submissions, or several scans per submission. A scan joins only when its LINKNO
        // equals the submission's SLINUMBER, so a scan never attaches to a group that has no
        // submission.
        var rawResults = (await connection.QueryAsync<dynamic>(complianceSql, new { Code = subCode.Trim() })).ToList();

        // Group by SLGNUMBER to handle one subcontractor with multiple records for the same group (take latest capture date)
        var groupedResults = rawResults.GroupBy(r => (int)r.SlgNumber).ToList();

        var items = new List<SubcontractorComplianceItemDto>();
        // totalRequired and totalCompliant count compulsory groups only. expiredCount and
        // missingCount decide isCompliant and the overall status, and reasons collects one message
        // for each failing compulsory group.
        int totalRequired = 0;
        int totalCompliant = 0;
        int expiredCount = 0;
        int missingCount = 0;
        var reasons = new List<string>();

        // Dates are compared with the server's local date at midnight, and expiry values are cut
        // to their date part, so a document that expires today is still valid today.
        var today = DateTime.Today;

        // GroupBy keeps groups in the order of their first row and keeps rows within a group in
        // query order. The list therefore stays sorted with compulsory groups first, then by
        // description, and First() also picks the scan with the highest AUTONO for the chosen
        // submission.
        foreach (var group in groupedResults)
        {
            var row = group.First(); // max captured date due to query ORDER BY

            bool isCompulsary = (string)row.Compulsary == "Y";
            bool expRequired = (string)row.ExpRequired == "Y";
            DateTime? expiryDate = row.ExpiryDate;
            DateTime? startDate = row.StartDate;
            int? sliNumber = row.SliNumber;
            int? scanAutoNo = row.ScanAutoNo;
            string scanFileName = row.ScanFileName;
            string groupDesc = (string)row.GroupDescription;

            int? daysRemaining = null;
            if (expiryDate.HasValue)
            {
                // Both operands are midnight values, so TotalDays is a whole number: an expiry 10
                // days from today gives 10, and yesterday gives -1. The value is computed whenever
                // a date exists, including groups that do not require an expiry.
                daysRemaining = (int)(expiryDate.Value.Date - today).TotalDays;
            }

            // Determine status
            string status;
            // SliNumber is NULL when no submission joined. Only compulsory groups then count as
            // missing; the others are OPTIONAL.
            if (sliNumber == null)
            {
                // No submission recorded
                if (isCompulsary)
                {
                    status = "MISSING";
                    missingCount++;
                    reasons.Add($"Missing required compliance: {groupDesc}");
                }
                else
                {
                    status = "OPTIONAL";
                }
            }
            else
            {
                // Submitted. Verify expiry dates if required
                if (expRequired)
                {
                    // When an expiry is required, a submission with no expiry date counts as
                    // EXPIRED, and its reason reads 'No date'.
                    if (!expiryDate.HasValue || expiryDate.Value.Date < today)
                    {
                        status = "EXPIRED";
                        // An expired optional group is shown as EXPIRED but does not count against
                        // compliance and adds no reason.
                        if (isCompulsary)
                        {
                            expiredCount++;
                            reasons.Add($"Required compliance expired: {groupDesc} (Expired {(expiryDate.HasValue ? expiryDate.Value.ToString("yyyy-MM-dd") : "No date")})");
                        }
                    }
                    else if (daysRemaining <= 30)
                    {
                        // Reached when the expiry is today or at most 30 days ahead: daysRemaining
                        // of 0 or 30 gives EXPIRING_SOON, and 31 falls through to COMPLIANT.
                        status = "EXPIRING_SOON";
                        if (isCompulsary) totalCompliant++; // Still compliant, just a warning
                    }
                    else
                    {
                        status = "COMPLIANT";
                        if (isCompulsary) totalCompliant++;
                    }
                }
                else
                {
                    // When no expiry is required, any submission is COMPLIANT, even if its
                    // recorded expiry date has passed.
                    status = "COMPLIANT";
                    if (isCompulsary) totalCompliant++;
                }
            }

            // Every compulsory group adds to totalRequired whatever its status. For example, with
            // 3 compulsory groups of which 1 is missing, 1 is expiring soon and 1 is compliant,
            // totalRequired is 3 and totalCompliant is 2.
            if (isCompulsary)
            {
                totalRequired++;
            }

            // SubCode is the trimmed request value, not the stored code. HasDocument is true only
            // when a scan joined to the chosen submission.
            items.Add(new SubcontractorComplianceItemDto
            {
                SlgNumber = row.SlgNumber,
                GroupDescription = groupDesc,
                Compulsary = row.Compulsary ?? "N",
                ExpRequired = row.ExpRequired ?? "N",
                SupervisorAccess = row.SupervisorAccess ?? "N",
                DefaultExpiry = row.DefaultExpiry,
                SliNumber = sliNumber,
                SubCode = subCode.Trim(),
                CaptureDate = row.CaptureDate,
                StartDate = startDate,
                ExpiryDate = expiryDate,
                UserCode = row.UserCode,
                HasDocument = scanAutoNo != null,
                ScanAutoNo = scanAutoNo,
                ScanFileName = scanFileName,
                ScanDate = row.ScanDate,
                Status = status,
                DaysRemaining = daysRemaining
            });
        }

        // Determine global cumulative compliance status
        bool isCompliant = expiredCount == 0 && missingCount == 0;

        // Auto-sync Suspension flag: If record does not fulfill all compulsory requirements, suspend it automatically
        string isCurrentlySuspendedStr = (string)sub.Suspended ?? "N";
        bool isCurrentlySuspended = isCurrentlySuspendedStr == "Y";

        // Suspension here goes one way only. A non-compliant record that is not yet suspended is
        // set to 'Y', but a compliant record that is suspended stays suspended and is only
        // reported through CanUnsuspend. Clearing the flag is left to UnsuspendSubcontractor.
        if (!isCompliant && !isCurrentlySuspended)
        {
            var autoSuspendSql = "UPDATE subgeneralinfo SET SUSPENDED = 'Y' WHERE TRIM(CRNUMBER) = @Code";
            await connection.ExecuteAsync(autoSuspendSql, new { Code = subCode.Trim() });
            // The returned overview reflects the flag just written, so the caller sees IsSuspended
            // as true in the same response.
            isCurrentlySuspended = true;

            // Audit this automated suspension
            await _auditService.LogAsync(
                entityName: "subgeneralinfo",
                entityId: subCode.Trim(),
                action: "AUTO_SUSPEND",
                httpContext: HttpContext,
                preChangeValues: new { Suspended = "N" },
                postChangeValues: new
                {
                    Suspended = "Y",
                    Reason = "Automated Compliance Suspension: " + string.Join("; ", reasons)
                },
                overrideUserCode: "SYSTEM"
            );
        }

        // OverallStatus puts EXPIRED ahead of NON_COMPLIANT: 1 expired and 2 missing gives
        // EXPIRED, while 0 expired and 1 missing gives NON_COMPLIANT. CanUnsuspend is true only
        // for a compliant record that is currently suspended.
        return Ok(new SubcontractorComplianceOverviewDto
        {
            SubCode = subCode.Trim(),
            SubName = (string)sub.SubName ?? string.Empty,
            IsSuspended = isCurrentlySuspended,
            IsCompliant = isCompliant,
            OverallStatus = isCompliant ? "COMPLIANT" : (expiredCount > 0 ? "EXPIRED" : "NON_COMPLIANT"),
            CanUnsuspend = isCompliant && isCurrentlySuspended,
            TotalRequired = totalRequired,
            TotalCompliant = totalCompliant,
            ExpiredCompulsoryCount = expiredCount,
            MissingCompulsoryCount = missingCount,
            NonCompliantReasons = reasons,
            Compliances = items
        });
    }

    /// <summary>
    /// Records or refreshes the dates of a submission and returns the recomputed overview, which
    /// can suspend the subcontractor. Unlike the upload path, the request dates replace the stored
    /// ones outright, so a null ExpiryDate clears the stored expiry.
    /// </summary>
    [HttpPost("subcontractor/{subCode}/save")]
    public async Task<IActionResult> SaveComplianceRecord(string subCode, [FromBody] SaveComplianceRecordRequest req)
    {
        if (string.IsNullOrWhiteSpace(subCode))
            return BadRequest(new { value = "Subcontractor code is required." });

        using var connection = _dbConnectionFactory.CreateConnection();
        var userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
        if (string.IsNullOrWhiteSpace(userCode)) userCode = "ADMIN";

        // Check if there is an existing record for this SubCode + SLGNUMBER
        var checkSql = @"
                SELECT SLINUMBER 
                FROM subslegalinformation 
                WHERE TRIM(SUBCODE) = @Code AND SLGNUMBER = @SlgNumber 
                ORDER BY CAPTUREDATE DESC LIMIT 1";
        // Only the newest submission for the group, by CAPTUREDATE, is updated. Older rows for the
        // same group stay in place, and the overview ignores them because it takes the newest.
        var sliNumber = await connection.ExecuteScalarAsync<int?>(checkSql, new { Code = subCode.Trim(), SlgNumber = req.SlgNumber });

        if (sliNumber != null)
        {
            // CAPTUREDATE is reset to now, which keeps this row the newest one that the overview
            // picks.
            var updateSql = @"
                    UPDATE subslegalinformation
                    SET STARTDATE = @StartDate,
                        EXPIRYDATE = @ExpiryDate,
                        CAPTUREDATE = NOW(),
                        USERCODE = @UserCode
                    WHERE SLINUMBER = @SliNumber;";
            await connection.ExecuteAsync(updateSql, new
            {
                SliNumber = sliNumber,
                StartDate = req.StartDate,
                ExpiryDate = req.ExpiryDate,
                UserCode = userCode
            });
        }
        else
        {
            // The id from the trailing SELECT is not used here; the overview is reloaded instead.
            var insertSql = @"
                    INSERT INTO subslegalinformation (SUBCODE, SLGNUMBER, CAPTUREDATE, STARTDATE, EXPIRYDATE, USERCODE)
                    VALUES (@Code, @SlgNumber, NOW(), @StartDate, @ExpiryDate, @UserCode);
                    SELECT LAST_INSERT_ID();";
            await connection.ExecuteScalarAsync<int>(insertSql, new
            {
                Code = subCode.Trim(),
                SlgNumber = req.SlgNumber,
                StartDate = req.StartDate,
                ExpiryDate = req.ExpiryDate,
                UserCode = userCode
            });
        }

        // GetSubcontractorCompliances trims the code itself. The submission row is written before
        // that call checks whether the subcontractor exists, so an unknown code gets a row and
        // then a 404.
        return await GetSubcontractorCompliances(subCode);
    }

    /// <summary>
    /// Accepts a multipart form with the requirement number, an optional start date and expiry date
    /// as text, and one file. It makes sure a submission exists, stores the file as a scan linked
    /// to that submission, copies it to FTP when FTP is configured, audits the upload and returns
    /// the recomputed overview.
    /// </summary>
    [HttpPost("subcontractor/{subCode}/upload")]
    public async Task<IActionResult> UploadComplianceDocument(string subCode, [FromForm] int slgNumber, [FromForm] string startDate, [FromForm] string expiryDate, IFormFile file)
    {
        if (string.IsNullOrWhiteSpace(subCode))
            return BadRequest(new { value = "Subcontractor code is required." });

        // A missing or zero-byte file is rejected before any database change.
        if (file == null || file.Length == 0)
            return BadRequest(new { value = "Please select a document to upload." });

        using var connection = _dbConnectionFactory.CreateConnection();
        var userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
        if (string.IsNullOrWhiteSpace(userCode)) userCode = "ADMIN";

        // DateTime.TryParse uses the server's current culture. An empty or unparseable value
        // leaves the date null and does not fail the request.
        DateTime? parsedStart = null;
        if (DateTime.TryParse(startDate, out var s)) parsedStart = s;

        DateTime? parsedExpiry = null;
        if (DateTime.TryParse(expiryDate, out var e)) parsedExpiry = e;

        // 1. Ensure subslegalinformation record exists/update it
        var checkSql = @"
                SELECT SLINUMBER 
                FROM subslegalinformation 
                WHERE TRIM(SUBCODE) = @Code AND SLGNUMBER = @SlgNumber 
                ORDER BY CAPTUREDATE DESC LIMIT 1";
        var sliNumber = await connection.ExecuteScalarAsync<int?>(checkSql, new { Code = subCode.Trim(), SlgNumber = slgNumber });

        // A new submission takes the parsed dates as they are, nulls included, and its generated
        // id becomes the scan's LINKNO.
        if (sliNumber == null)
        {
            var insertSql = @"
                    INSERT INTO subslegalinformation (SUBCODE, SLGNUMBER, CAPTUREDATE, STARTDATE, EXPIRYDATE, USERCODE)
                    VALUES (@Code, @SlgNumber, NOW(), @StartDate, @ExpiryDate, @UserCode);
                    SELECT LAST_INSERT_ID();";
            var newSliId = await connection.ExecuteScalarAsync<int>(insertSql, new
            {
                Code = subCode.Trim(),
                SlgNumber = slgNumber,
                StartDate = parsedStart,
                ExpiryDate = parsedExpiry,
                UserCode = userCode
            });
            sliNumber = newSliId;
        }
        else
        {
            // Update dates on existing record
            var updateSql = @"
                    UPDATE subslegalinformation
                    SET STARTDATE = COALESCE(@StartDate, STARTDATE),
                        EXPIRYDATE = COALESCE(@ExpiryDate, EXPIRYDATE),
                        CAPTUREDATE = NOW(),
                        USERCODE = @UserCode
                    WHERE SLINUMBER = @SliNumber;";
            // COALESCE keeps the stored dates when a form field was blank or unparseable. A second
            // upload without dates therefore keeps the existing expiry, which SaveComplianceRecord
            // does not do.
            await connection.ExecuteAsync(updateSql, new
            {
                SliNumber = sliNumber.Value,
                StartDate = parsedStart,
                ExpiryDate = parsedExpiry,
                UserCode = userCode
            });
        }

        // 2. Read the file contents into memory for database storage and FTP upload
        using var memoryStream = new MemoryStream();
        await file.CopyToAsync(memoryStream);
        // The whole file is held in memory as one array. That array is written to the FILENAME
        // column and also sent to FTP.
        var fileBytes = memoryStream.ToArray();
        
        // Path.GetFileName drops any directory part the client sent. Names longer than 50
        // characters keep only their first 50, which can remove the extension that GetDocument
        // uses to pick a content type.
        var originalFileName = Path.GetFileName(file.FileName);
        if (originalFileName.Length > 50)
        {
            originalFileName = originalFileName.Substring(0, 50);
        }

        // Insert scan metadata into scancssubs using scanType = slgNumber
        var insertScanSql = @"
                INSERT INTO scancssubs (SCANTYPE, SUBCODE, LINKNO, FILENAME, SCANDATE, FILEDISPLAYNAME)
                VALUES (@ScanType, @SubCode, @LinkNo, @FileName, CURDATE(), @FileDisplayName);
                SELECT LAST_INSERT_ID();";
                
        // SCANTYPE takes the requirement number and LINKNO takes the submission id, which are the
        // two columns the overview joins on. CURDATE() sets SCANDATE to today's date.
        var autoNo = await connection.ExecuteScalarAsync<int>(insertScanSql, new 
        { 
            ScanType = slgNumber,
            SubCode = subCode.Trim(), 
            LinkNo = sliNumber.Value,
            FileName = fileBytes, // Store the real file contents
            FileDisplayName = originalFileName // Store original file name
        });

        // 3. Try uploading to company scans FTP folder (optional, fail safely)
        try
        {
            var ftpConfigSql = @"
                    SELECT ftpserver, ftpport, ftpuser, ftppassword 
                    FROM companyinfo LIMIT 1;";
            var ftpConfig = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(ftpConfigSql);
            
            // FTP copying is skipped when there is no server name or no user name. The blob
            // already holds the file, so the upload completes either way.
            if (ftpConfig != null && !string.IsNullOrWhiteSpace(ftpConfig.ftpserver) && !string.IsNullOrWhiteSpace(ftpConfig.ftpuser))
            {
                var ftpHost = ftpConfig.ftpserver;
                // A null or non-positive port falls back to 21, so 0 becomes 21.
                var ftpPort = ftpConfig.ftpport ?? 21;
                if (ftpPort <= 0) ftpPort = 21;
                var ftpUser = ftpConfig.ftpuser;
                var ftpPass = ftpConfig.ftppassword ?? string.Empty;

                using var ftpClient = new AsyncFtpClient(ftpHost, ftpUser, ftpPass, ftpPort);
                
                // Connection with 10s timeout
                ftpClient.Config.ConnectTimeout = 10000;
                // Both timeouts are in milliseconds, so each connection attempt to a server that
                // does not answer gives up after 10 seconds and control passes to the catch below.
                ftpClient.Config.DataConnectionConnectTimeout = 10000;

                // AutoConnect lets FluentFTP try connection settings until one works, so
                // encryption and mode are not fixed here.
                await ftpClient.AutoConnect();

                // The /subs folder is created on first use so that the upload below has a target.
                bool dirExists = await ftpClient.DirectoryExists("/subs");
                if (!dirExists)
                {
                    await ftpClient.CreateDirectory("/subs");
                }

                // The remote name is the scan's AUTONO with a .pdf suffix, whatever the real file
                // type. GetDocument and DeleteSubcontractorCompliance look for the same name, and
                // Overwrite replaces a leftover file of that name.
                var remotePath = $"/subs/{autoNo}.pdf";
                await ftpClient.UploadBytes(fileBytes, remotePath, FtpRemoteExists.Overwrite);
                await ftpClient.Disconnect();
            }
        }
        catch (Exception ftpEx)
        {
            // Any FTP failure, including a connection timeout, is logged and then ignored; the
            // database row and blob stay in place.
            _logger.LogWarning(ftpEx, "Could not upload compliance scan {AutoNo} to FTP server, preserved in MySQL database blob.", autoNo);
        }

        // 4. Log Audit Change
        await _auditService.LogAsync(
            entityName: "scancssubs",
            entityId: autoNo.ToString(),
            action: "UPLOAD_COMPLIANCE",
            httpContext: HttpContext,
            preChangeValues: null,
            postChangeValues: new 
            { 
                AutoNo = autoNo, 
                SubCode = subCode, 
                SlgNumber = slgNumber, 
                LinkNo = sliNumber, 
                FileDisplayName = originalFileName 
            },
            overrideUserCode: userCode
        );

        // The reply is the recomputed overview, so the caller sees the new status and days
        // remaining right away.
        return await GetSubcontractorCompliances(subCode);
    }

    /// <summary>
    /// Streams one scan by AUTONO, reading the FTP copy first and falling back to the blob. The
    /// FILENAME column holds the file bytes, not a name.
    /// </summary>
    [HttpGet("document/{autoNo}")]
    public async Task<IActionResult> GetDocument(int autoNo)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Retrieve scan metadata
        var scanSql = @"
                SELECT 
                    AUTONO AS AutoNo,
                    SUBCODE AS SubCode,
                    SCANTYPE AS ScanType,
                    FILEDISPLAYNAME AS DisplayName,
                    FILENAME AS BlobData
                FROM scancssubs
                WHERE AUTONO = @Id LIMIT 1";
        var scan = await connection.QueryFirstOrDefaultAsync<dynamic>(scanSql, new { Id = autoNo });

        if (scan == null)
            return NotFound(new { value = $"Compliance document #{autoNo} not found." });

        // A NULL display name falls back to a generated PDF name, which then drives both the
        // second FTP lookup and the content type.
        string displayName = (string)scan.DisplayName ?? $"Compliance_Doc_{autoNo}.pdf";
        byte[]? fileBytes = null;

        // 2. Fetch from FTP server with 8-second connection timeout
        try
        {
            var ftpConfigSql = @"
                    SELECT ftpserver, ftpport, ftpuser, ftppassword 
                    FROM companyinfo LIMIT 1;";
            var ftpConfig = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(ftpConfigSql);
            
            if (ftpConfig != null && !string.IsNullOrWhiteSpace(ftpConfig.ftpserver) && !string.IsNullOrWhiteSpace(ftpConfig.ftpuser))
            {
                var ftpHost = ftpConfig.ftpserver;
                var ftpPort = ftpConfig.ftpport ?? 21;
                if (ftpPort <= 0) ftpPort = 21;
                var ftpUser = ftpConfig.ftpuser;
                var ftpPass = ftpConfig.ftppassword ?? string.Empty;

                using var ftpClient = new AsyncFtpClient(ftpHost, ftpUser, ftpPass, ftpPort);
                
                // Timeout during connection
                ftpClient.Config.ConnectTimeout = 8000;
                // 8-second timeouts limit how long an unresponsive FTP server holds up the
                // fallback to the blob.
                ftpClient.Config.DataConnectionConnectTimeout = 8000;

                await ftpClient.AutoConnect();
                
                // Two names are tried in order: first the AUTONO-based name that
                // UploadComplianceDocument writes, then the display name. The first one that
                // exists is downloaded.
                var possiblePaths = new[]
                {
                    $"/subs/{autoNo}.pdf",
                    $"/subs/{displayName}"
                };

                foreach (var path in possiblePaths)
                {
                    bool fileExists = await ftpClient.FileExists(path);
                    if (fileExists)
                    {
                        fileBytes = await ftpClient.DownloadBytes(path, CancellationToken.None);
                        break;
                    }
                }

                await ftpClient.Disconnect();
            }
        }
        catch (Exception ftpEx)
        {
            _logger.LogWarning(ftpEx, "Could not stream compliance scan #{AutoNo} from FTP, attempting fallback from DB blob.", autoNo);
        }

        // 3. Fallback to MySQL BLOB column in scancssubs.FILENAME
        if (fileBytes == null || fileBytes.Length == 0)
        {
            // A file that exists on FTP but is empty also falls back to the blob, because both
            // null and zero length are checked.
            fileBytes = (byte[])scan.BlobData;
        }

        // If both sources are missing or empty, the result is 404 rather than an empty file.
        if (fileBytes == null || fileBytes.Length == 0)
        {
            return NotFound(new { value = $"Document contents for scan #{autoNo} were empty." });
        }

        // Determine content type
        string contentType = "application/pdf";
        // Only .jpg, .jpeg and .png change the type. Any other ending, including one cut short by
        // truncation, is served as application/pdf.
        if (displayName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || displayName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            contentType = "image/jpeg";
        else if (displayName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            contentType = "image/png";

        // inline asks the browser to display the file under its display name rather than download
        // it.
        Response.Headers["Content-Disposition"] = $"inline; filename=\"{displayName}\"";
        return File(fileBytes, contentType);
    }

    /// <summary>
    /// Removes one submission and at most one scan linked to it, then returns the recomputed
    /// overview.
    /// </summary>
    [HttpDelete("subcontractor/{subCode}/{sliNumber}")]
    public async Task<IActionResult> DeleteSubcontractorCompliance(string subCode, int sliNumber)
    {
        if (string.IsNullOrWhiteSpace(subCode))
            return BadRequest(new { value = "Subcontractor code is required." });

        using var connection = _dbConnectionFactory.CreateConnection();
        var userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
        if (string.IsNullOrWhiteSpace(userCode)) userCode = "ADMIN";

        // Retrieve scan info to delete it first
        var querySql = @"
                SELECT AUTONO, FILEDISPLAYNAME 
                FROM scancssubs 
                WHERE TRIM(SUBCODE) = @Code AND LINKNO = @SliNumber LIMIT 1";
        // The scan is matched by subcontractor and LINKNO only, not by SCANTYPE.
        var scan = await connection.QueryFirstOrDefaultAsync<dynamic>(querySql, new { Code = subCode.Trim(), SliNumber = sliNumber });

        if (scan != null)
        {
            int scanAutoNo = scan.AUTONO;
            
            // Delete from MySQL table
            await connection.ExecuteAsync("DELETE FROM scancssubs WHERE AUTONO = @Id", new { Id = scanAutoNo });

            // Try deleting from FTP (safe)
            try
            {
                var ftpConfigSql = @"
                        SELECT ftpserver, ftpport, ftpuser, ftppassword 
                        FROM companyinfo LIMIT 1;";
                var ftpConfig = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(ftpConfigSql);
                
                // Unlike the upload and download paths, only the server name is required here, no
                // timeouts are set, and a non-positive port is used as stored.
                if (ftpConfig != null && !string.IsNullOrWhiteSpace(ftpConfig.ftpserver))
                {
                    var ftpHost = ftpConfig.ftpserver;
                    var ftpUser = ftpConfig.ftpuser;
                    var ftpPass = ftpConfig.ftppassword ?? "";
                    var ftpPort = ftpConfig.ftpport ?? 21;

                    using var ftpClient = new AsyncFtpClient(ftpHost, ftpUser, ftpPass, ftpPort);
                    await ftpClient.AutoConnect();
                    
                    // Only the AUTONO-based name is removed; a copy stored under the display name
                    // stays on the server.
                    var remotePath = $"/subs/{scanAutoNo}.pdf";
                    bool fileExists = await ftpClient.FileExists(remotePath);
                    if (fileExists)
                    {
                        await ftpClient.DeleteFile(remotePath);
                    }
                    
                    await ftpClient.Disconnect();
                }
            }
            catch { /* safe fallback; local database records already cleared */ }
        }

        // Finally, clean up linking row in subslegalinformation
        await connection.ExecuteAsync(
            "DELETE FROM subslegalinformation WHERE SLINUMBER = @Id AND TRIM(SUBCODE) = @Code",
            new { Id = sliNumber, Code = subCode.Trim() });

        // The audit records only the id and the subcontractor code, because no other values of the
        // submission row were read before it was deleted.
        await _auditService.LogAsync(
            entityName: "subslegalinformation",
            entityId: sliNumber.ToString(),
            action: "DELETE",
            httpContext: HttpContext,
            preChangeValues: new { SliNumber = sliNumber, SubCode = subCode },
            postChangeValues: null,
            overrideUserCode: userCode
        );

        // The overview is recomputed after the deletion, so removing the last submission for a
        // compulsory group suspends the subcontractor in this same call.
        return await GetSubcontractorCompliances(subCode);
    }

    /// <summary>
    /// Clears the SUSPENDED flag only after GetSubcontractorCompliances reports the record as
    /// compliant. That call runs first and can itself set the flag to 'Y' for a non-compliant
    /// record before the 400 below is returned.
    /// </summary>
    [HttpPost("subcontractor/{subCode}/unsuspend")]
    public async Task<IActionResult> UnsuspendSubcontractor(string subCode)
    {
        if (string.IsNullOrWhiteSpace(subCode))
            return BadRequest(new { value = "Subcontractor code is required." });

        using var connection = _dbConnectionFactory.CreateConnection();
        var userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
        if (string.IsNullOrWhiteSpace(userCode)) userCode = "ADMIN";

        // Verify suspension compliance requirements
        var complianceResult = await GetSubcontractorCompliances(subCode);
        // The compliance check applies only when the overview comes back as an OkObjectResult
        // carrying the overview DTO.
        if (complianceResult is OkObjectResult okResult && okResult.Value is SubcontractorComplianceOverviewDto dto)
        {
            if (!dto.IsCompliant)
            {
                return BadRequest(new 
                { 
                    value = "Account cannot be unsuspended until all compulsory compliances are adhered to.",
                    reasons = dto.NonCompliantReasons 
                });
            }
        }

        var sql = "UPDATE subgeneralinfo SET SUSPENDED = 'N' WHERE TRIM(CRNUMBER) = @Code";
        await connection.ExecuteAsync(sql, new { Code = subCode.Trim() });

        await _auditService.LogAsync(
            entityName: "subgeneralinfo",
            entityId: subCode.Trim(),
            action: "UNSUSPEND_COMPLIANCE",
            httpContext: HttpContext,
            preChangeValues: new { Suspended = "Y" },
            postChangeValues: new { Suspended = "N", Reason = "All legal compliances verified and adhered to." },
            overrideUserCode: userCode
        );

        return Ok(new { value = "Subcontractor account unsuspended successfully." });
    }

    // ==========================================
    // DTOs AND REQUEST MODELS
    // ==========================================
    public class ComplianceGroupDto
    {
        public int SlgNumber { get; set; }
        public string SglDesc { get; set; } = string.Empty;
        public string Compulsary { get; set; } = "N";
        public string ExpRequired { get; set; } = "N";
        public string SupervisorAccess { get; set; } = "N";
        public int? DefaultExpiry { get; set; }
        /// <summary>
        /// Number of distinct subcontractors with a submission for this group. DeleteGroup counts
        /// submission rows instead and refuses while any exist.
        /// </summary>
        public int LinkedRecordsCount { get; set; }
    }

    /// <summary>
    /// Request body for creating and updating a group. Properties left out of the JSON keep these
    /// defaults, and any flag other than 'Y' is stored as 'N'.
    /// </summary>
    public class SaveComplianceGroupRequest
    {
        public string SglDesc { get; set; } = string.Empty;
        public string Compulsary { get; set; } = "N";
        public string ExpRequired { get; set; } = "N";
        public string SupervisorAccess { get; set; } = "N";
        /// <summary>
        /// Zero, negative or null values are stored as NULL by both CreateGroup and UpdateGroup.
        /// </summary>
        public int? DefaultExpiry { get; set; }
    }

    /// <summary>
    /// One overview row per requirement. The submission, scan and date fields are null when the
    /// subcontractor has nothing for that requirement.
    /// </summary>
    public class SubcontractorComplianceItemDto
    {
        public int SlgNumber { get; set; }
        public string GroupDescription { get; set; } = string.Empty;
        public string Compulsary { get; set; } = "N";
        public string ExpRequired { get; set; } = "N";
        public string SupervisorAccess { get; set; } = "N";
        public int? DefaultExpiry { get; set; }
        public int? SliNumber { get; set; }
        public DateTime? CaptureDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string? UserCode { get; set; }
        public string SubCode { get; set; } = string.Empty;
        public bool HasDocument { get; set; }
        public int? ScanAutoNo { get; set; }
        public string? ScanFileName { get; set; }
        public DateTime? ScanDate { get; set; }
        /// <summary>
        /// GetSubcontractorCompliances sets this to MISSING, OPTIONAL, EXPIRED, EXPIRING_SOON or
        /// COMPLIANT for every item it builds.
        /// </summary>
        public string Status { get; set; } = "MISSING"; 
        /// <summary>
        /// Whole days from today to ExpiryDate, negative once the date has passed, and null only
        /// when no expiry date is recorded.
        /// </summary>
        public int? DaysRemaining { get; set; }
    }

    /// <summary>
    /// IsCompliant, CanUnsuspend and OverallStatus are derived from the compulsory counts.
    /// UnsuspendSubcontractor reads IsCompliant and NonCompliantReasons from this object.
    /// </summary>
    public class SubcontractorComplianceOverviewDto
    {
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public bool IsSuspended { get; set; }
        public string OverallStatus { get; set; } = "COMPLIANT";
        public bool IsCompliant { get; set; } = true;
        public bool CanUnsuspend { get; set; }
        /// <summary>
        /// Counts compulsory groups only, and TotalCompliant includes groups that are
        /// EXPIRING_SOON.
        /// </summary>
        public int TotalRequired { get; set; }
        public int TotalCompliant { get; set; }
        public int ExpiredCompulsoryCount { get; set; }
        public int MissingCompulsoryCount { get; set; }
        public List<string> NonCompliantReasons { get; set; } = new();
        public List<SubcontractorComplianceItemDto> Compliances { get; set; } = new();
    }

    /// <summary>
    /// Body for SaveComplianceRecord. Both dates overwrite the stored ones, nulls included.
    /// </summary>
    public class SaveComplianceRecordRequest
    {
        public int SlgNumber { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }

    /// <summary>
    /// The lowercase property names match the companyinfo column names, so Dapper maps them without
    /// aliases. Each caller reads only the first companyinfo row.
    /// </summary>
    private class CompanyFtpConfig
    {
        public string? ftpserver { get; set; }
        public int? ftpport { get; set; }
        public string? ftpuser { get; set; }
        public string? ftppassword { get; set; }
    }
}
