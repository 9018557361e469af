/*
 * Serves a desktop scanning client over HTTP. It offers a handshake with tenant record counts, a
 * lookup feed of drivers, vehicles, loads, subcontractors and compliance groups, a tracker for
 * batch-file progress, and an upload endpoint that links one scanned document to an existing
 * record. Every action first calls TryAuthorizeAgent, then opens a connection to the requested
 * company database, or to the default one when none is given. Ingest reads the whole upload into
 * memory and chooses a category handler. The handler resolves the loose entity key to a stored
 * code, saves the bytes as a blob row, copies them to document storage or to FTP and local disk,
 * and writes an audit entry. The progress table is created on demand before any action that
 * touches it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using FluentFTP;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Framework authentication is switched off for this controller. Each action calls
/// TryAuthorizeAgent itself and returns 401 when it fails, so any new action added here needs the
/// same check.
/// </summary>
[AllowAnonymous]
[ApiController]
[Route("api/scan-agent")]
public class ScanAgentController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ISessionTokenService _sessionTokenService;
    private readonly IDriverDocumentStorageService _driverDocStorage;
    private readonly ILoadDocumentStorageService _loadDocStorage;
    private readonly IAuditService _auditService;
    private readonly IGeminiDocumentExtractionService _geminiService;
    /// <summary>
    /// Configuration is read only to find the shared agent key.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<ScanAgentController> _logger;

    public ScanAgentController(
        DbConnectionFactory dbConnectionFactory,
        ISessionTokenService sessionTokenService,
        IDriverDocumentStorageService driverDocStorage,
        ILoadDocumentStorageService loadDocStorage,
        IAuditService auditService,
        IGeminiDocumentExtractionService geminiService,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<ScanAgentController> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _sessionTokenService = sessionTokenService;
        _driverDocStorage = driverDocStorage;
        _loadDocStorage = loadDocStorage;
        _auditService = auditService;
        _geminiService = geminiService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Accepts either a verified session or a matching shared key. A session that is read-only, or
    /// whose user code is GOOGLE, is refused at once and never falls back to the key header.
    /// userCode starts as SCANAGENT and is replaced by the session user or by the X-User-Code
    /// header. It is then written to audit entries and to owner columns.
    /// </summary>
    private bool TryAuthorizeAgent(out string userCode)
    {
        userCode = "SCANAGENT";
        var session = _sessionTokenService.GetVerifiedSession(HttpContext);
        if (session != null)
        {
            if (session.IsReadOnly || string.Equals(session.UserCode, "GOOGLE", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            userCode = !string.IsNullOrWhiteSpace(session.UserCode) ? session.UserCode : "SCANAGENT";
            return true;
        }

        // The key header is checked only when there is no verified session.
        if (Request.Headers.TryGetValue("X-Scan-Agent-Key", out var keyHeader) && !string.IsNullOrWhiteSpace(keyHeader))
        {
            // The configuration value comes first and the environment variable is the fallback.
            // When neither is set, key authentication is off and every call without a session gets
            // false.
            var configured = _configuration["ScanAgent:ApiKey"] ?? Environment.GetEnvironmentVariable("TALNOMEX_SCAN_AGENT_KEY");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                var providedBytes = Encoding.UTF8.GetBytes(keyHeader.ToString().Trim());
                var expectedBytes = Encoding.UTF8.GetBytes(configured.Trim());
                // Both sides are trimmed and encoded as UTF-8 before comparing. FixedTimeEquals
                // takes the same time no matter where the bytes differ, and the length check
                // handles keys of unequal size first.
                if (providedBytes.Length == expectedBytes.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes))
                {
                    // Only key callers can name their user this way. Without the header, audit
                    // rows record SCANAGENT.
                    if (Request.Headers.TryGetValue("X-User-Code", out var customUser) && !string.IsNullOrWhiteSpace(customUser))
                    {
                        userCode = customUser.ToString().Trim();
                    }
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A non-blank companyDb picks that tenant's database; a blank one uses the factory default.
    /// The caller owns the returned connection and disposes it through a using declaration.
    /// </summary>
    private IDbConnection OpenTargetConnection(string? companyDb)
    {
        var conn = !string.IsNullOrWhiteSpace(companyDb)
            ? _dbConnectionFactory.CreateConnectionForDatabase(companyDb.Trim())
            : _dbConnectionFactory.CreateConnection();

        // Opening the connection here keeps one connection open for the whole request. Without it,
        // Dapper would open and close a closed connection around every query, and conn.Database is
        // reported from the open connection.
        if (conn.State != ConnectionState.Open)
        {
            conn.Open();
        }
        return conn;
    }

    /// <summary>
    /// Returns an empty string for null or whitespace. Otherwise it trims the value and keeps at
    /// most maxLen characters. For example, "  abcdef " with maxLen 4 becomes "abcd".
    /// </summary>
    private static string TruncateSafe(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var trimmed = value.Trim();
        return trimmed.Length <= maxLen ? trimmed : trimmed.Substring(0, maxLen);
    }

    // -----------------------------------------------------------------------
    // Ping / Handshake
    // -----------------------------------------------------------------------

    [HttpGet("ping")]
    public async Task<IActionResult> Ping([FromQuery] string? companyDb = null)
    {
        // An unauthorized call gets a 401 before any database work is done.
        if (!TryAuthorizeAgent(out var userCode))
        {
            return Unauthorized(new { message = "Authentication required. Sign in with valid TalnoMex credentials or X-Scan-Agent-Key." });
        }

        // The connection is disposed when Ping returns, after the statistics have been gathered.
        using var conn = OpenTargetConnection(companyDb);
        
        // Auto-ensure scan progress table exists
        await EnsureScanTablesExistAsync(conn);

        // Fetch company name
        var companyName = "TalnoMex";
        try
        {
            // COALESCE covers only a null column. An empty companyinfo table returns no row, which
            // the ?? on the next line handles. Any query error keeps the default name.
            var fetchedName = await conn.QueryFirstOrDefaultAsync<string>("SELECT COALESCE(COMPANYNAME, 'TalnoMex') FROM companyinfo LIMIT 1;");
            companyName = fetchedName ?? "TalnoMex";
        }
        catch { }

        // Database statistics counts
        var driversCount = await SafeCountAsync(conn, "SELECT COUNT(1) FROM drivers;");
        var trucksCount = await SafeCountAsync(conn, "SELECT COUNT(1) FROM truckinfo;");
        var trailersCount = await SafeCountAsync(conn, "SELECT COUNT(1) FROM trailerainfo;");
        var loadsCount = await SafeCountAsync(conn, "SELECT COUNT(1) FROM loadcons;");
        var subsCount = await SafeCountAsync(conn, "SELECT COUNT(1) FROM subgeneralinfo;");

        // authMethod carries the resolved user code, for example SCANAGENT for a key caller who
        // sent no X-User-Code. databaseName confirms which tenant the connection opened.
        return Ok(new
        {
            success = true,
            authMethod = userCode,
            databaseName = conn.Database,
            companyName = companyName,
            timestamp = DateTime.UtcNow,
            stats = new
            {
                drivers = driversCount,
                trucks = trucksCount,
                trailers = trailersCount,
                loads = loadsCount,
                subcontractors = subsCount
            }
        });
    }

    // -----------------------------------------------------------------------
    // Lookup directory metadata (Drivers, Vehicles, Loads, Subs)
    // -----------------------------------------------------------------------

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups([FromQuery] string? companyDb = null)
    {
        // The user code is not needed here because nothing is written.
        if (!TryAuthorizeAgent(out _))
        {
            return Unauthorized(new { message = "Authentication required." });
        }

        using var conn = OpenTargetConnection(companyDb);

        // 1. Drivers
        var drivers = new List<dynamic>();
        // Each section has its own try with an empty catch. If one table is missing or a query
        // fails, only that list comes back empty and the others are still returned.
        try
        {
            // Name uses FULLNAMES when it is present. When it is null or empty, Name is the given
            // names and surname joined by a space and trimmed. At most 2500 drivers are returned,
            // in code order.
            var driverRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        TRIM(DRIVERNO) AS Code,
                        TRIM(COALESCE(NULLIF(FULLNAMES, ''), CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, '')))) AS Name
                    FROM drivers
                    WHERE DRIVERNO IS NOT NULL AND TRIM(DRIVERNO) != ''
                    ORDER BY DRIVERNO ASC
                    LIMIT 2500;");
            drivers = driverRows.ToList();
        }
        catch { }

        // 2. Vehicles & Trailers (Union of truckinfo and trailerainfo)
        var vehicles = new List<dynamic>();
        try
        {
            // Registrations are trimmed and upper-cased, the same form IngestVehicleScanAsync
            // returns as the resolved registration.
            var trucks = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        UPPER(TRIM(REGISTRATIONO)) AS RegNo,
                        COALESCE(TRIM(FLEETNO), '') AS FleetNo,
                        'TRUCK' AS AssetType
                    FROM truckinfo
                    WHERE REGISTRATIONO IS NOT NULL AND TRIM(REGISTRATIONO) != ''
                    ORDER BY FLEETNO ASC, REGISTRATIONO ASC;");

            var trailers = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        UPPER(TRIM(REGISTRATIONNO)) AS RegNo,
                        COALESCE(TRIM(FLEETNO), '') AS FleetNo,
                        'TRAILER' AS AssetType
                    FROM trailerainfo
                    WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != ''
                    ORDER BY FLEETNO ASC, REGISTRATIONNO ASC;");

            // Trucks are listed before trailers. Both queries share one try, so a trailer failure
            // also drops the trucks.
            vehicles = trucks.Concat(trailers).ToList();
        }
        catch { }

        // 3. Recent Loads (Last 500)
        var recentLoads = new List<dynamic>();
        try
        {
            // These are the 500 highest load numbers. Empty registration and driver values come
            // back as empty strings, not nulls.
            var loadRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        LOADCONNO AS LoadConNo,
                        COALESCE(REGNO, '') AS RegNo,
                        COALESCE(DRIVER, '') AS Driver,
                        LOADEDDATE AS LoadedDate
                    FROM loadcons
                    ORDER BY LOADCONNO DESC
                    LIMIT 500;");
            recentLoads = loadRows.ToList();
        }
        catch { }

        // 4. Subcontractors
        var subcontractors = new List<dynamic>();
        try
        {
            // Subcontractors are ordered by name and capped at 1500 rows.
            var subRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        TRIM(CRNUMBER) AS SubCode,
                        COALESCE(TRIM(CRNAME), '') AS SubName
                    FROM subgeneralinfo
                    WHERE CRNUMBER IS NOT NULL AND TRIM(CRNUMBER) != ''
                    ORDER BY CRNAME ASC
                    LIMIT 1500;");
            subcontractors = subRows.ToList();
        }
        catch { }

        // 5. Subcontractor Compliance Groups (Optional lookup for subcontractor scanning)
        var complianceGroups = new List<dynamic>();
        try
        {
            // SlgNumber is the value a client passes as scanType when it ingests a subcontractor
            // document.
            var groupsRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        SLGNUMBER AS SlgNumber,
                        COALESCE(SGLDESC, 'Compliance Group') AS Description
                    FROM subslelgalgroups
                    ORDER BY SLGNUMBER ASC;");
            complianceGroups = groupsRows.ToList();
        }
        catch { }

        // conn.Database is read here, before the connection is disposed.
        return Ok(new
        {
            databaseName = conn.Database,
            drivers,
            vehicles,
            recentLoads,
            subcontractors,
            complianceGroups
        });
    }

    // -----------------------------------------------------------------------
    // Scan Progress Tracker
    // -----------------------------------------------------------------------

    public class ScanProgressRequest
    {
        /// <summary>
        /// A null or non-positive ProgressId asks ReportProgress to create a row. A positive one
        /// updates that row.
        /// </summary>
        public int? ProgressId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        /// <summary>
        /// LastFileSize is written only when it is positive. On create, a value of zero or less
        /// falls back to FileSize.
        /// </summary>
        public long LastFileSize { get; set; }
        public string? ProcessFolder { get; set; }
        public string? ErrorFolder { get; set; }
        /// <summary>
        /// Only "Y", in any case, counts as completed. Every other value is stored as "N".
        /// </summary>
        public string Completed { get; set; } = "N";
        /// <summary>
        /// This picks the tenant database the same way the companyDb query parameter does on the
        /// other actions.
        /// </summary>
        public string? CompanyDb { get; set; }
    }

    [HttpPost("progress")]
    public async Task<IActionResult> ReportProgress([FromBody] ScanProgressRequest request)
    {
        if (!TryAuthorizeAgent(out _))
        {
            return Unauthorized(new { message = "Authentication required." });
        }

        // A null body or a blank FileName is rejected before any connection is opened.
        if (request == null || string.IsNullOrWhiteSpace(request.FileName))
        {
            return BadRequest(new { message = "FileName is required." });
        }

        // The table is ensured on every call, so the first report against a new tenant creates it.
        using var conn = OpenTargetConnection(request.CompanyDb);
        await EnsureScanTablesExistAsync(conn);

        // For example, "y" becomes "Y", while "yes" or "true" become "N".
        var completedFlag = string.Equals(request.Completed, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
        // GetFileName drops any directory part, so "in/batch1.pdf" is stored as "batch1.pdf". The
        // result is capped at 250 characters to fit the VARCHAR(255) column.
        var cleanName = TruncateSafe(System.IO.Path.GetFileName(request.FileName), 250);
        // A blank folder becomes null. On update, the COALESCE then keeps the stored folder
        // unchanged.
        var procFolder = string.IsNullOrWhiteSpace(request.ProcessFolder) ? null : TruncateSafe(request.ProcessFolder, 250);
        var errFolder = string.IsNullOrWhiteSpace(request.ErrorFolder) ? null : TruncateSafe(request.ErrorFolder, 250);

        // The create path inserts the row and reads LAST_INSERT_ID in the same batch on the same
        // open connection, which returns the new AUTONO. COMPLETEDDATETIME is set only when the
        // flag is "Y".
        if (request.ProgressId == null || request.ProgressId <= 0)
        {
            // Create new progress entry
            var autoNo = await conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO SCANNEDFILEPROGRESS (
                        FILENAME, INDATETIME, FILESIZE, LASTFILESIZE, PROCESSFOLDER, ERRORFOLDER, COMPLETED, COMPLETEDDATETIME
                    ) VALUES (
                        @FileName, NOW(), @FileSize, @LastFileSize, @ProcessFolder, @ErrorFolder, @Completed,
                        CASE WHEN @Completed = 'Y' THEN NOW() ELSE NULL END
                    );
                    SELECT LAST_INSERT_ID();",
                new
                {
                    FileName = cleanName,
                    FileSize = request.FileSize,
                    LastFileSize = request.LastFileSize > 0 ? request.LastFileSize : request.FileSize,
                    ProcessFolder = procFolder,
                    ErrorFolder = errFolder,
                    Completed = completedFlag
                });

            // The client keeps this progressId and sends it with later reports for the same file.
            return Ok(new { progressId = autoNo, completed = completedFlag });
        }
        else
        {
            // Update existing progress entry
            await conn.ExecuteAsync(@"
                    UPDATE SCANNEDFILEPROGRESS
                    SET LASTFILESIZE = CASE WHEN @LastFileSize > 0 THEN @LastFileSize ELSE LASTFILESIZE END,
                        PROCESSFOLDER = COALESCE(@ProcessFolder, PROCESSFOLDER),
                        ERRORFOLDER = COALESCE(@ErrorFolder, ERRORFOLDER),
                        COMPLETED = @Completed,
                        COMPLETEDDATETIME = CASE WHEN @Completed = 'Y' THEN NOW() ELSE COMPLETEDDATETIME END
                    WHERE AUTONO = @ProgressId;",
                new
                {
                    ProgressId = request.ProgressId.Value,
                    LastFileSize = request.LastFileSize,
                    ProcessFolder = procFolder,
                    ErrorFolder = errFolder,
                    Completed = completedFlag
                });

            // The update sets LASTFILESIZE only when the new value is positive and keeps the
            // stored folders when the new ones are null. It writes the completed flag on every
            // call and stamps COMPLETEDDATETIME again on each "Y" report. The id is returned
            // exactly as it was sent.
            return Ok(new { progressId = request.ProgressId.Value, completed = completedFlag });
        }
    }

    // -----------------------------------------------------------------------
    // Multipart PDF Ingestion - THE CORE ENGINE
    // -----------------------------------------------------------------------

    [HttpPost("ingest")]
    [RequestSizeLimit(100_000_000)] // 100MB max scan file limit
    public async Task<IActionResult> IngestSplitDocument(
        [FromForm] IFormFile file,
        [FromForm] string category,
        [FromForm] string entityKey,
        [FromForm] int scanType = 0,
        [FromForm] string? scanTypeCode = null,
        [FromForm] int linkNo = 0,
        [FromForm] string? displayName = null,
        [FromForm] string? sourceBatchFileName = null,
        [FromForm] string? pageRange = null,
        [FromForm] int? progressId = null,
        [FromForm] string? companyDb = null)
    {
        // userCode is passed on to the handler for audit entries and owner columns.
        if (!TryAuthorizeAgent(out var userCode))
        {
            return Unauthorized(new { message = "Authentication required." });
        }

        // A zero-length upload is rejected before any connection is opened.
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { message = "Uploaded PDF file is missing or empty." });
        }

        // category chooses the handler. entityKey is the loose identifier the handler resolves,
        // such as a driver code, registration, load number or subcontractor code.
        if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(entityKey))
        {
            return BadRequest(new { message = "Both category and entityKey are required to link a scanned document." });
        }

        // Read bytes
        byte[] fileBytes;
        // The whole file, up to the 100 MB request limit, is held in memory. The same byte array
        // goes to the blob column and to every storage copy.
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            fileBytes = ms.ToArray();
        }

        // The extension comes from the uploaded name. A missing one defaults to ".pdf".
        var ext = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";
        // A leading dot is required because the canonical name is built as AUTONO plus extension,
        // for example "981.pdf".
        if (!ext.StartsWith(".")) ext = "." + ext;

        // Open target tenant connection
        using var conn = OpenTargetConnection(companyDb);
        // The progress table is ensured here too, although the handlers write only to their own
        // scan tables.
        await EnsureScanTablesExistAsync(conn);

        // Matching is case-insensitive, so "drivers" and "ScanCsDrivers" reach the same handler.
        var normalizedCategory = category.Trim().ToUpperInvariant();

        // The load handler takes no linkNo; its link is always the resolved load number. The
        // progressId form field is not passed to any handler.
        switch (normalizedCategory)
        {
            case "DRIVER":
            case "DRIVERS":
            case "SCANCSDRIVERS":
            case "EMPLOYEE":
                return await IngestDriverScanAsync(conn, fileBytes, ext, entityKey, scanType, scanTypeCode, linkNo, displayName, sourceBatchFileName, pageRange, userCode);

            case "VEHICLE":
            case "TRAILER":
            case "VEHICLES":
            case "TRAILERS":
            case "SCANCSVEHICLES":
                return await IngestVehicleScanAsync(conn, fileBytes, ext, entityKey, scanType, scanTypeCode, linkNo, displayName, sourceBatchFileName, pageRange, userCode);

            case "LOADCON":
            case "LOAD":
            case "LOADS":
            case "SCANCSLOADS":
                return await IngestLoadScanAsync(conn, fileBytes, ext, entityKey, scanType, scanTypeCode, displayName, sourceBatchFileName, pageRange, userCode);

            case "SUBCONTRACTOR":
            case "SUBCONTRACTORS":
            case "SUBS":
            case "SUB":
            case "SCANCSSUBS":
                return await IngestSubcontractorScanAsync(conn, fileBytes, ext, entityKey, scanType, scanTypeCode, linkNo, displayName, sourceBatchFileName, pageRange, userCode);

            default:
                return BadRequest(new { message = $"Unsupported scan category '{category}'. Expected DRIVER, VEHICLE, LOAD, or SUBCONTRACTOR." });
        }
    }

    // -----------------------------------------------------------------------
    // Driver Scan Logic
    // -----------------------------------------------------------------------
    private async Task<IActionResult> IngestDriverScanAsync(
        IDbConnection conn,
        byte[] fileBytes,
        string ext,
        string rawEmpCode,
        int scanType,
        string? scanTypeCode,
        int linkNo,
        string? displayName,
        string? sourceBatchFileName,
        string? pageRange,
        string userCode)
    {
        // rawEmpCode is kept unchanged for the error message, while empCode is the form used for
        // lookups.
        var empCode = rawEmpCode.Trim();

        // Handle DRV- / EMP- prefixes if passed
        if (empCode.StartsWith("DRV-", StringComparison.OrdinalIgnoreCase) || empCode.StartsWith("EMP-", StringComparison.OrdinalIgnoreCase))
        {
            // A DRV- or EMP- prefix is kept when a driver is stored with that exact code.
            // Otherwise the first four characters are dropped, so "DRV-0042" is looked up as
            // "0042" when no "DRV-0042" driver exists.
            var checkWithPrefix = await conn.QueryFirstOrDefaultAsync<string>(
                "SELECT DRIVERNO FROM drivers WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) LIMIT 1;",
                new { Code = empCode });
            if (string.IsNullOrWhiteSpace(checkWithPrefix))
            {
                empCode = empCode.Substring(4).Trim();
            }
        }

        // The match ignores case and surrounding spaces. It returns the stored code trimmed, so
        // the inserted EMPCODE uses the stored spelling, not the client's.
        string? resolvedDriverNo = await conn.QueryFirstOrDefaultAsync<string>(
            "SELECT TRIM(DRIVERNO) FROM drivers WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) LIMIT 1;",
            new { Code = empCode });

        // Resolve historical employee code migrations (old code → current code) when direct lookup fails
        if (string.IsNullOrWhiteSpace(resolvedDriverNo))
        {
            try
            {
                // empcodetracking maps an old employee code to the current one. The latest change
                // wins, and AUTONO breaks ties on the same date. A missing table or a failed query
                // leaves the code unresolved.
                var migrated = await conn.QueryFirstOrDefaultAsync<string>(@"
                        SELECT TRIM(CURREMPNO)
                        FROM empcodetracking
                        WHERE UPPER(TRIM(OLDEMPNO)) = UPPER(@Code)
                        ORDER BY DATECHANGED DESC, AUTONO DESC
                        LIMIT 1;",
                    new { Code = empCode });
                if (!string.IsNullOrWhiteSpace(migrated))
                {
                    resolvedDriverNo = migrated;
                }
            }
            catch { }
        }

        // A key that matches neither a current nor an old code ends the request with 404 before
        // anything is written.
        if (string.IsNullOrWhiteSpace(resolvedDriverNo))
        {
            return NotFound(new { message = $"Driver code '{rawEmpCode}' was not found in drivers table." });
        }

        // An explicit positive scanType is used as given. Otherwise the text code is mapped
        // through ResolveDriverScanType.
        var effectiveScanType = ResolveDriverScanType(scanType, scanTypeCode);

        // A positive linkNo from the client wins. Otherwise the newest related record for this
        // scan type is linked, or 0 when there is none.
        var effectiveLinkNo = linkNo > 0
            ? linkNo
            : await ResolveLatestDriverLinkNoAsync(conn, resolvedDriverNo, effectiveScanType);
        // Local time is used, and only the date part goes into SCANDATE.
        var scanDate = DateTime.Now;
        // Without a client display name, the row is first inserted with a name such as
        // "Driver_D001_yyyyMMdd.pdf", capped at 140 characters.
        var initialDisplay = TruncateSafe(
            !string.IsNullOrWhiteSpace(displayName) ? displayName : $"Driver_{resolvedDriverNo}_{scanDate:yyyyMMdd}{ext}",
            140);

        // Insert scan record first to get AUTONO
        var autoNo = await conn.ExecuteScalarAsync<int>(@"
                INSERT INTO scancsdrivers (
                    SCANTYPE, EMPCODE, LINKNO, SCANDATE, FILEDISPLAYNAME, FILENAME
                ) VALUES (
                    @ScanType, @EmpCode, @LinkNo, @ScanDate, @DisplayName, @FileBytes
                );
                SELECT LAST_INSERT_ID();",
            new
            {
                ScanType = effectiveScanType,
                EmpCode = resolvedDriverNo,
                LinkNo = effectiveLinkNo,
                ScanDate = scanDate.Date,
                DisplayName = initialDisplay,
                FileBytes = fileBytes
            });

        // The canonical name depends on AUTONO, which exists only after the insert, so naming
        // takes two steps. For example, AUTONO 981 with ".pdf" gives "981.pdf".
        var canonicalFileName = $"{autoNo}{ext}";
        // When the client gave no display name, the temporary Driver_ name is replaced by the
        // canonical name. A given name is kept, trimmed and capped at 140 characters.
        var finalDisplayName = !string.IsNullOrWhiteSpace(displayName) ? TruncateSafe(displayName, 140) : canonicalFileName;

        await conn.ExecuteAsync(@"
                UPDATE scancsdrivers
                SET FILEDISPLAYNAME = @FinalName
                WHERE AUTONO = @AutoNo;",
            new { FinalName = finalDisplayName, AutoNo = autoNo });

        // The storage copy is keyed by AUTONO and driver code and named with the canonical name,
        // not the display name.
        await _driverDocStorage.UploadDriverDocumentAsync(autoNo, resolvedDriverNo!, canonicalFileName, fileBytes);

        // The source batch file and page range are recorded only in this audit entry; the scan row
        // has no columns for them.
        await _auditService.LogAsync(
            "scancsdrivers",
            autoNo.ToString(),
            "SCAN_AGENT_UPLOAD",
            HttpContext,
            null,
            new
            {
                AutoNo = autoNo,
                EmpCode = resolvedDriverNo,
                ScanType = effectiveScanType,
                LinkNo = effectiveLinkNo,
                SourceBatchFileName = sourceBatchFileName,
                PageRange = pageRange
            },
            overrideUserCode: userCode);

        // entityKey returns the resolved driver code, which may differ from what the client sent
        // after a prefix was stripped or an old code was mapped.
        return Ok(new
        {
            success = true,
            table = "scancsdrivers",
            autoNo,
            entityKey = resolvedDriverNo,
            scanType = effectiveScanType,
            linkNo = effectiveLinkNo,
            canonicalFileName,
            displayName = finalDisplayName,
            message = $"Linked Driver scan #{autoNo} to scancsdrivers (Driver {resolvedDriverNo}, ScanType {effectiveScanType})."
        });
    }

    // -----------------------------------------------------------------------
    // Vehicle / Trailer Scan Logic
    // -----------------------------------------------------------------------
    private async Task<IActionResult> IngestVehicleScanAsync(
        IDbConnection conn,
        byte[] fileBytes,
        string ext,
        string rawVehicleKey,
        int scanType,
        string? scanTypeCode,
        int linkNo,
        string? displayName,
        string? sourceBatchFileName,
        string? pageRange,
        string userCode)
    {
        // The key is upper-cased first, so the prefix check below matches "veh-" as well.
        var cleanKey = rawVehicleKey.Trim().ToUpperInvariant();

        // Handle VEH- prefixes
        if (cleanKey.StartsWith("VEH-"))
        {
            // Unlike the driver handler, the VEH- prefix is dropped without first checking whether
            // a stored registration starts with it.
            cleanKey = cleanKey.Substring(4).Trim();
        }

        // Check truckinfo first, then trailerainfo
        string? resolvedRegNo = await conn.QueryFirstOrDefaultAsync<string>(@"
                SELECT UPPER(TRIM(REGISTRATIONO))
                FROM truckinfo
                WHERE UPPER(TRIM(REGISTRATIONO)) = @Key
                   OR UPPER(REPLACE(TRIM(REGISTRATIONO), ' ', '')) = REPLACE(@Key, ' ', '')
                   OR UPPER(TRIM(FLEETNO)) = @Key
                LIMIT 1;",
            new { Key = cleanKey });

        // The truck query accepts an exact registration, the registration with spaces removed on
        // both sides, or a fleet number. For example, the key "ABC123GP" finds a truck stored as
        // "abc 123 gp". The first matching row wins.
        if (string.IsNullOrWhiteSpace(resolvedRegNo))
        {
            // Trailers are tried only when no truck matched. The column there is spelled
            // REGISTRATIONNO, and the same three matches apply.
            resolvedRegNo = await conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT UPPER(TRIM(REGISTRATIONNO))
                    FROM trailerainfo
                    WHERE UPPER(TRIM(REGISTRATIONNO)) = @Key
                       OR UPPER(REPLACE(TRIM(REGISTRATIONNO), ' ', '')) = REPLACE(@Key, ' ', '')
                       OR UPPER(TRIM(FLEETNO)) = @Key
                    LIMIT 1;",
                new { Key = cleanKey });
        }

        // An unmatched key ends the request with 404 before any row is written.
        if (string.IsNullOrWhiteSpace(resolvedRegNo))
        {
            return NotFound(new { message = $"Vehicle or Trailer '{rawVehicleKey}' was not found in truckinfo or trailerainfo." });
        }

        // Resolve Scan Type: 1 = COF (License), 2 = Permit, 3 = Daily Checklist
        var effectiveScanType = ResolveVehicleScanType(scanType, scanTypeCode);
        // A positive linkNo from the client is kept as given.
        var effectiveLinkNo = linkNo;

        // If LinkNo is not provided, try to auto-link to latest record (for Permit/License)
        if (effectiveLinkNo <= 0)
        {
            try
            {
                // A licence scan links to the vehcoflic row with the latest expiry date, with
                // AUTONO breaking ties. Permits use permitexpdates in the same way. Checklist
                // scans get no lookup and keep 0. A failed query also leaves 0.
                if (effectiveScanType == 1) // License
                {
                    effectiveLinkNo = await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM vehcoflic WHERE UPPER(TRIM(regno)) = @RegNo ORDER BY ExpDate DESC, AUTONO DESC LIMIT 1;",
                        new { RegNo = resolvedRegNo }) ?? 0;
                }
                else if (effectiveScanType == 2) // Permits
                {
                    effectiveLinkNo = await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM permitexpdates WHERE UPPER(TRIM(regno)) = @RegNo ORDER BY expdate DESC, AUTONO DESC LIMIT 1;",
                        new { RegNo = resolvedRegNo }) ?? 0;
                }
            }
            catch { }
        }

        // DateTime.Today is local time without a time part. It is used for the scan date, the
        // checklist date and the default name.
        var today = DateTime.Today;
        // The default name looks like "Vehicle_ABC123_COF_yyyyMMdd.pdf". This handler keeps it as
        // the final display name and does not rename the row after the insert.
        var initialDisplay = TruncateSafe(
            !string.IsNullOrWhiteSpace(displayName) ? displayName : $"Vehicle_{resolvedRegNo}_{GetVehicleScanTypeName(effectiveScanType)}_{today:yyyyMMdd}{ext}",
            140);

        var autoNo = await conn.ExecuteScalarAsync<int>(@"
                INSERT INTO scancsvehicles (
                    SCANTYPE, REGNO, LINKNO, FILENAME, SCANDATE, FILEDISPLAYNAME
                ) VALUES (
                    @ScanType, @RegNo, @LinkNo, @FileBytes, @ScanDate, @DisplayName
                );
                SELECT LAST_INSERT_ID();",
            new
            {
                ScanType = effectiveScanType,
                RegNo = resolvedRegNo,
                LinkNo = effectiveLinkNo,
                FileBytes = fileBytes,
                ScanDate = today,
                DisplayName = initialDisplay
            });

        // The canonical name is reported to the client. UploadToSubfolderStorageAsync builds its
        // own file names from AUTONO.
        var canonicalFileName = $"{autoNo}{ext}";
        // The copy goes under a "vehicles" subfolder on FTP and on local disk. Its failures are
        // logged inside the helper and never reach this method.
        await UploadToSubfolderStorageAsync(conn, "vehicles", autoNo, ext, fileBytes);

        // Insert into dailychecklist if Type 3
        if (effectiveScanType == 3)
        {
            // Checklist scans are also recorded in dailychecklist. A failure there is logged at
            // debug level only, and the upload still reports success.
            try
            {
                // The checklist number is the link number when one exists. Otherwise it is derived
                // from the scan, for example "SCAN-981".
                var clNo = effectiveLinkNo > 0 ? effectiveLinkNo.ToString() : $"SCAN-{autoNo}";
                // ON DUPLICATE KEY marks an existing row as scanned instead of inserting a new
                // one. Which rows count as duplicates depends on the unique keys defined on
                // dailychecklist. The user code is capped at 20 characters.
                await conn.ExecuteAsync(@"
                        INSERT INTO dailychecklist (
                            REGNO, CLDATE, CAPTUREDATE, USERCODE, CLNUMBER, EmployeeCode, CLSCANED, SCANEDDATE, NOTES
                        ) VALUES (
                            @RegNo, @ClDate, CURRENT_TIMESTAMP(), @UserCode, @ClNumber, '', 'Y', CURRENT_DATE(), 'Uploaded via Desktop Scanner Agent'
                        )
                        ON DUPLICATE KEY UPDATE
                            CLSCANED = 'Y',
                            SCANEDDATE = CURRENT_DATE(),
                            CLNUMBER = COALESCE(NULLIF(@ClNumber, ''), CLNUMBER);",
                    new
                    {
                        RegNo = resolvedRegNo,
                        ClDate = today,
                        UserCode = TruncateSafe(userCode, 20),
                        ClNumber = clNo
                    });
            }
            catch (Exception ex) { _logger.LogDebug(ex, "dailychecklist sync note for vehicle {RegNo}", resolvedRegNo); }
        }

        // The audit entry is written after storage, so it is skipped if an earlier step throws.
        await _auditService.LogAsync(
            "scancsvehicles",
            autoNo.ToString(),
            "SCAN_AGENT_UPLOAD",
            HttpContext,
            null,
            new
            {
                AutoNo = autoNo,
                RegNo = resolvedRegNo,
                ScanType = effectiveScanType,
                LinkNo = effectiveLinkNo,
                SourceBatchFileName = sourceBatchFileName,
                PageRange = pageRange
            },
            overrideUserCode: userCode);

        // displayName returns the name stored at insert time, either the client's name or the
        // generated Vehicle_ name.
        return Ok(new
        {
            success = true,
            table = "scancsvehicles",
            autoNo,
            entityKey = resolvedRegNo,
            scanType = effectiveScanType,
            linkNo = effectiveLinkNo,
            canonicalFileName,
            displayName = initialDisplay,
            message = $"Linked Vehicle scan #{autoNo} to scancsvehicles ({resolvedRegNo}, ScanType {effectiveScanType})."
        });
    }

    // -----------------------------------------------------------------------
    // Load (LoadCon) Scan Logic
    // -----------------------------------------------------------------------
    private async Task<IActionResult> IngestLoadScanAsync(
        IDbConnection conn,
        byte[] fileBytes,
        string ext,
        string rawLoadKey,
        int scanType,
        string? scanTypeCode,
        string? displayName,
        string? sourceBatchFileName,
        string? pageRange,
        string userCode)
    {
        // ResolveLoadConNoAsync tries several key formats. Null means nothing matched.
        var loadConNo = await ResolveLoadConNoAsync(conn, rawLoadKey);
        if (loadConNo == null || loadConNo <= 0)
        {
            return NotFound(new { message = $"Load Confirmation '{rawLoadKey}' could not be matched to an existing record in loadcons." });
        }

        // type 1 = LoadCon, type 2 = Support Document (Waybill/Invoice)
        var effectiveScanType = scanType > 0 ? scanType : ResolveLoadScanType(scanTypeCode);
        var scanDate = DateTime.Today;
        // Without a client name, the row starts as "Load_51.pdf" for load 51. It is renamed to the
        // canonical name after the insert, as in the driver handler.
        var initialDisplay = TruncateSafe(
            !string.IsNullOrWhiteSpace(displayName) ? displayName : $"Load_{loadConNo}{ext}",
            140);

        // New load scans are inserted with archived set to 'N'.
        var autoNo = await conn.ExecuteScalarAsync<int>(@"
                INSERT INTO scancsloads (
                    SCANTYPE, LOADCONNO, FILENAME, SCANDATE, FILEDISPLAYNAME, archived
                ) VALUES (
                    @ScanType, @LoadConNo, @FileBytes, @ScanDate, @DisplayName, 'N'
                );
                SELECT LAST_INSERT_ID();",
            new
            {
                ScanType = effectiveScanType,
                LoadConNo = loadConNo,
                FileBytes = fileBytes,
                ScanDate = scanDate,
                DisplayName = initialDisplay
            });

        // For example, AUTONO 981 gives "981.pdf".
        var canonicalFileName = $"{autoNo}{ext}";
        var finalDisplayName = !string.IsNullOrWhiteSpace(displayName) ? TruncateSafe(displayName, 140) : canonicalFileName;

        // This rename is needed because the canonical name exists only once AUTONO is known.
        await conn.ExecuteAsync(@"
                UPDATE scancsloads
                SET FILEDISPLAYNAME = @FinalName
                WHERE AUTONO = @AutoNo;",
            new { FinalName = finalDisplayName, AutoNo = autoNo });

        // Path A: Primary load document storage
        _ = await _loadDocStorage.UploadLoadDocumentWithConnectionAsync(conn, autoNo, loadConNo.Value, finalDisplayName, fileBytes);

        // Path B: Update loadcons file scanned dashboard flag
        try
        {
            // The FILESCANNED flag is set on a best-effort basis. A failure is logged at debug
            // level and does not affect the response.
            await conn.ExecuteAsync("UPDATE loadcons SET FILESCANNED = 'Y' WHERE LOADCONNO = @LoadConNo;", new { LoadConNo = loadConNo });
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not update FILESCANNED flag on loadcons #{LoadConNo}", loadConNo); }

        // The audit is written before the optional queueing step, so it is recorded whether or not
        // queueing succeeds.
        await _auditService.LogAsync(
            "scancsloads",
            autoNo.ToString(),
            "SCAN_AGENT_UPLOAD",
            HttpContext,
            null,
            new
            {
                AutoNo = autoNo,
                LoadConNo = loadConNo,
                ScanType = effectiveScanType,
                SourceBatchFileName = sourceBatchFileName,
                PageRange = pageRange
            },
            overrideUserCode: userCode);

        // Queue load document for AI processing when enabled (Gemini PDF extraction)
        var aiQueued = false;
        try
        {
            // The feature flag is looked up by the factory's DatabaseName, not by the companyDb
            // this request connected to.
            var aiLoadsEnabled = await _geminiService.IsAiFeatureEnabledAsync(_dbConnectionFactory.DatabaseName, AiIngestionFeature.LoadsFromScanOrUpload);
            if (aiLoadsEnabled)
            {
                    // A copy is written to a shared temp folder, and its path is stored in the
                    // queue row for later processing. The GUID prefix keeps files with the same
                    // AUTONO from different tenants from overwriting each other.
                    var tempFolder = Path.Combine(Path.GetTempPath(), "talnomex_scans");
                if (!Directory.Exists(tempFolder))
                {
                    Directory.CreateDirectory(tempFolder);
                }
                var tempPath = Path.Combine(tempFolder, $"{Guid.NewGuid():N}_{canonicalFileName}");
                await System.IO.File.WriteAllBytesAsync(tempPath, fileBytes);

                // The subcontractor code is copied from the load so the queue entry carries it; a
                // blank value is stored as null.
                var subCode = await conn.QueryFirstOrDefaultAsync<string>("SELECT TRIM(SUBCODE) FROM loadcons WHERE LOADCONNO = @LoadConNo LIMIT 1;", new { LoadConNo = loadConNo });

                // Entries are queued with status PENDING_SCAN and document type POD, whichever
                // scan type was resolved.
                await conn.ExecuteAsync(@"
                        INSERT INTO document_ingestion_queue
                            (source, subcode, loadconno, document_type, original_filename, raw_file_path, status)
                        VALUES
                            ('SCAN_AGENT', @SubCode, @LoadConNo, 'POD', @FileName, @RawPath, 'PENDING_SCAN');",
                    new
                    {
                        SubCode = string.IsNullOrWhiteSpace(subCode) ? null : subCode.Trim(),
                        LoadConNo = loadConNo,
                        FileName = finalDisplayName,
                        RawPath = tempPath
                    });
                // aiQueued is set only after the temp file and the queue row have both been
                // written.
                aiQueued = true;
            }
        }
        catch (Exception ex)
        {
            // Any failure in this step is logged as a warning only. The upload itself still
            // returns success, with aiQueued false.
            _logger.LogWarning(ex, "Failed to enqueue ScanAgent load #{LoadConNo} document #{AutoNo} for AI extraction.", loadConNo, autoNo);
        }

        // linkNo returns the load number, because this handler takes no separate link argument.
        return Ok(new
        {
            success = true,
            table = "scancsloads",
            autoNo,
            loadConNo = loadConNo.ToString(),
            scanType = effectiveScanType,
            linkNo = loadConNo,
            canonicalFileName,
            displayName = finalDisplayName,
            aiQueued,
            message = aiQueued
                ? $"Linked Load scan #{autoNo} to scancsloads (Load #{loadConNo}, ScanType {effectiveScanType}) and queued for AI extraction."
                : $"Linked Load scan #{autoNo} to scancsloads (Load #{loadConNo}, ScanType {effectiveScanType})."
        });
    }

    // -----------------------------------------------------------------------
    // Subcontractor Scan Logic
    // -----------------------------------------------------------------------
    private async Task<IActionResult> IngestSubcontractorScanAsync(
        IDbConnection conn,
        byte[] fileBytes,
        string ext,
        string rawSubCode,
        int scanType,
        string? scanTypeCode,
        int linkNo,
        string? displayName,
        string? sourceBatchFileName,
        string? pageRange,
        string userCode)
    {
        // A SUB- prefix is stripped in any case, without first checking for a stored code that
        // starts with it.
        var cleanSubCode = rawSubCode.Trim();
        if (cleanSubCode.StartsWith("SUB-", StringComparison.OrdinalIgnoreCase))
        {
            cleanSubCode = cleanSubCode.Substring(4).Trim();
        }

        // The lookup ignores case and returns the stored CRNUMBER trimmed, and later inserts use
        // that form.
        var resolvedSubCode = await conn.QueryFirstOrDefaultAsync<string>(
            "SELECT TRIM(CRNUMBER) FROM subgeneralinfo WHERE UPPER(TRIM(CRNUMBER)) = UPPER(@Code) LIMIT 1;",
            new { Code = cleanSubCode });

        if (string.IsNullOrWhiteSpace(resolvedSubCode))
        {
            return NotFound(new { message = $"Subcontractor code '{rawSubCode}' was not found in subgeneralinfo." });
        }

        // Scan Type is compliance group (slgNumber)
        var slgNumber = scanType;
        // When scanType is not positive, the first run of digits in the text code is used. For
        // example, "SLG-7" gives group 7.
        if (slgNumber <= 0 && !string.IsNullOrWhiteSpace(scanTypeCode))
        {
            var match = Regex.Match(scanTypeCode, @"(\d+)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var p)) slgNumber = p;
        }
        // Group 1 is the fallback when neither input gives a positive number.
        if (slgNumber <= 0) slgNumber = 1;

        // Requirement is in subslegalinformation (SLINUMBER)
        var effectiveSliNumber = linkNo;
        // With no positive linkNo, the newest requirement for this subcontractor and group is
        // reused. A given linkNo is used as is, and the requirement tables are left untouched.
        if (effectiveSliNumber <= 0)
        {
            // Try to find the latest matching requirement for this subcontractor & group type
            effectiveSliNumber = await conn.ExecuteScalarAsync<int?>(@"
                    SELECT SLINUMBER
                    FROM subslegalinformation
                    WHERE UPPER(TRIM(SUBCODE)) = UPPER(@SubCode)
                      AND SLGNUMBER = @SlgNumber
                    ORDER BY CAPTUREDATE DESC, SLINUMBER DESC
                    LIMIT 1;",
                new { SubCode = resolvedSubCode, SlgNumber = slgNumber }) ?? 0;

            // When no requirement exists, one is created: it starts today, and its expiry comes
            // from the group's default. When one exists, its CAPTUREDATE and USERCODE are
            // refreshed, which also makes it the newest match for the next scan.
            if (effectiveSliNumber <= 0)
            {
                // Auto-create requirement in subslegalinformation if it doesn't exist yet
                int? defaultExpDays = null;
                try
                {
                    // DEFAULTEXPIRY is a number of days. If the column or row is missing, the
                    // value stays null.
                    defaultExpDays = await conn.ExecuteScalarAsync<int?>(
                        "SELECT DEFAULTEXPIRY FROM subslelgalgroups WHERE SLGNUMBER = @SlgNumber LIMIT 1;",
                        new { SlgNumber = slgNumber });
                }
                catch { /* Ignore if column missing */ }

                // For example, a default of 365 sets the expiry 365 days from today. A null or
                // non-positive default leaves the expiry null.
                var expiryDate = (defaultExpDays.HasValue && defaultExpDays.Value > 0)
                    ? DateTime.Today.AddDays(defaultExpDays.Value)
                    : (DateTime?)null;

                // The new SLINUMBER becomes the link number of the scan row.
                effectiveSliNumber = await conn.ExecuteScalarAsync<int>(@"
                        INSERT INTO subslegalinformation (SUBCODE, SLGNUMBER, CAPTUREDATE, STARTDATE, EXPIRYDATE, USERCODE)
                        VALUES (@SubCode, @SlgNumber, NOW(), CURDATE(), @ExpiryDate, @UserCode);
                        SELECT LAST_INSERT_ID();",
                    new
                    {
                        SubCode = resolvedSubCode,
                        SlgNumber = slgNumber,
                        ExpiryDate = expiryDate,
                        UserCode = TruncateSafe(userCode, 20)
                    });
            }
            else
            {
                // Update requirement captured timestamp
                await conn.ExecuteAsync(@"
                        UPDATE subslegalinformation
                        SET CAPTUREDATE = NOW(),
                            USERCODE = @UserCode
                        WHERE SLINUMBER = @SliNumber;",
                    new { SliNumber = effectiveSliNumber, UserCode = TruncateSafe(userCode, 20) });
            }
        }

        // The display name is capped at 50 characters here, not 140. The default looks like
        // "Sub_C100_SLG3.pdf".
        var finalDisplayName = TruncateSafe(
            !string.IsNullOrWhiteSpace(displayName) ? displayName : $"Sub_{resolvedSubCode}_SLG{slgNumber}{ext}",
            50);

        // Insert into scancssubs with FILEDISPLAYNAME
        var autoNo = await conn.ExecuteScalarAsync<int>(@"
                INSERT INTO scancssubs (SCANTYPE, SUBCODE, LINKNO, FILENAME, SCANDATE, FILEDISPLAYNAME)
                VALUES (@ScanType, @SubCode, @LinkNo, @FileBytes, CURDATE(), @DisplayName);
                SELECT LAST_INSERT_ID();",
            new
            {
                ScanType = slgNumber,
                SubCode = resolvedSubCode,
                LinkNo = effectiveSliNumber,
                FileBytes = fileBytes,
                DisplayName = finalDisplayName
            });

        // The copy goes under a "subs" subfolder, with the same best-effort handling as vehicle
        // scans.
        await UploadToSubfolderStorageAsync(conn, "subs", autoNo, ext, fileBytes);

        // The audit records both the group number and the requirement number, because the scan row
        // stores them as SCANTYPE and LINKNO.
        await _auditService.LogAsync(
            "scancssubs",
            autoNo.ToString(),
            "SCAN_AGENT_UPLOAD",
            HttpContext,
            null,
            new
            {
                AutoNo = autoNo,
                SubCode = resolvedSubCode,
                SlgNumber = slgNumber,
                SliNumber = effectiveSliNumber,
                SourceBatchFileName = sourceBatchFileName,
                PageRange = pageRange
            },
            overrideUserCode: userCode);

        // scanType and linkNo echo the group and requirement numbers that were actually used,
        // including any requirement created above.
        return Ok(new
        {
            success = true,
            table = "scancssubs",
            autoNo,
            entityKey = resolvedSubCode,
            scanType = slgNumber,
            linkNo = effectiveSliNumber,
            canonicalFileName = $"{autoNo}{ext}",
            displayName = finalDisplayName,
            message = $"Linked Subcontractor scan #{autoNo} to scancssubs (Sub {resolvedSubCode}, Group SLG-{slgNumber}, Ref SLI-{effectiveSliNumber})."
        });
    }

    // -----------------------------------------------------------------------
    // Helper: Dual-write document to FTP + local disk
    // -----------------------------------------------------------------------
    private async Task UploadToSubfolderStorageAsync(IDbConnection conn, string subFolderName, int autoNo, string ext, byte[] fileBytes)
    {
        // Settings come from the first companyinfo row. If the query fails, cfg stays null, which
        // skips FTP and sends the local copy to the default folder.
        CompanyStorageConfig? cfg = null;
        try
        {
            cfg = await conn.QueryFirstOrDefaultAsync<CompanyStorageConfig>(
                "SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder FROM companyinfo LIMIT 1;");
        }
        catch { }

        // Attempt FTP upload when an FTP server is configured
        if (cfg != null && !string.IsNullOrWhiteSpace(cfg.ftpserver) && !string.IsNullOrWhiteSpace(cfg.ftpuser))
        {
            try
            {
                // A null, zero or negative port falls back to 21.
                var ftpPort = cfg.ftpport ?? 21;
                if (ftpPort <= 0) ftpPort = 21;

                // The using declaration disposes the client even if the upload throws. A null
                // password is sent as an empty string.
                using var ftpClient = new AsyncFtpClient(cfg.ftpserver.Trim(), cfg.ftpuser.Trim(), cfg.ftppassword ?? string.Empty, ftpPort);
                // Connection and data-channel timeouts are 10 seconds each, so an unreachable
                // server stalls the request for a bounded time.
                ftpClient.Config.ConnectTimeout = 10_000;
                ftpClient.Config.DataConnectionConnectTimeout = 10_000;

                // AutoConnect works out the connection settings itself before connecting.
                await ftpClient.AutoConnect();

                // The subfolder sits at the FTP root and is created on first use.
                var remoteDir = "/" + subFolderName;
                var dirExists = await ftpClient.DirectoryExists(remoteDir);
                if (!dirExists)
                {
                    await ftpClient.CreateDirectory(remoteDir);
                }

                // Overwrite replaces any file already stored under this AUTONO.
                await ftpClient.UploadBytes(fileBytes, $"{remoteDir}/{autoNo}.pdf", FtpRemoteExists.Overwrite);
                await ftpClient.Disconnect();
            }
            catch (Exception ex)
            {
                // A failed FTP upload is logged as a warning, and the local-disk write below still
                // runs.
                _logger.LogWarning(ex, "FTP upload skipped/failed for /{SubFolder}/{AutoNo}.pdf; preserved in MySQL BLOB and local disk.", subFolderName, autoNo);
            }
        }

        // Save to local disk
        try
        {
            // The base folder is the configured scan folder when one is set. Otherwise it is an
            // "uploads" folder under the application's base directory.
            var baseScanFolder = !string.IsNullOrWhiteSpace(cfg?.basescanfolder)
                ? cfg.basescanfolder.Trim()
                : Path.Combine(AppContext.BaseDirectory, "uploads");

            var targetDir = Path.Combine(baseScanFolder, subFolderName);
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            // Locally, the file is named AUTONO plus the original extension, for example
            // "uploads/subs/981.pdf".
            var localPath = Path.Combine(targetDir, $"{autoNo}{ext}");
            await System.IO.File.WriteAllBytesAsync(localPath, fileBytes);
        }
        catch (Exception ex)
        {
            // Disk failures are logged at debug level only, and callers are never told that the
            // copy is missing.
            _logger.LogDebug(ex, "Local disk write note for {SubFolder}/{AutoNo}", subFolderName, autoNo);
        }
    }

    // -----------------------------------------------------------------------
    // Number Scheme Resolvers
    // -----------------------------------------------------------------------

    private static int ResolveDriverScanType(int scanType, string? code)
    {
        // A positive scanType is returned without a range check. Codes are matched after trimming
        // and upper-casing, and any unknown or blank code gives 1, for example "pdp" gives 2 and
        // "xray" gives 1.
        if (scanType > 0) return scanType;
        var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            "ID" or "IDENTIFICATION" => 1,
            "LICENSE" or "LICENCE" or "PDP" => 2,
            "PASS" or "PASSPORT" => 3,
            "PERMIT" or "WORKPERMIT" => 4,
            "MEDICAL" or "MEDICALS" => 5,
            "CHRONIC" => 6,
            "INDUCTIONS" or "INDUCTION" => 7,
            "TRAINING" or "TRAININGS" => 8,
            "COUNSELING" or "COUNSELLING" => 9,
            "WARNING" or "WARNINGS" => 10,
            "PPE" => 11,
            "PRETRIP" or "BRIEFING" or "BRIEFINGS" => 12,
            "POSTTRIP" or "DEBRIEFING" or "DEBRIEFINGS" => 13,
            _ => 1
        };
    }

    /// <summary>
    /// Each driver scan type points to its own record table, and the newest row's key is returned.
    /// Types 9, 12 and 13 all use the counselling table. Types 1, 3 and 4, and any unlisted type,
    /// return 0. A query failure, such as a missing table, also returns 0.
    /// </summary>
    private static async Task<int> ResolveLatestDriverLinkNoAsync(IDbConnection conn, string empCode, int scanType)
    {
        try
        {
            return scanType switch
            {
                2 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM driverslicpdp WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) ORDER BY EXPDATE DESC, AUTONO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                5 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM drivermedicals WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) ORDER BY AUTONO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                6 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM drivermedicalcondition WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) ORDER BY AUTONO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                7 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM driversinduction WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) ORDER BY AUTONO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                8 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM drivertrainingmatrix WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) ORDER BY AUTONO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                9 or 12 or 13 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT COUNSELNO FROM driverscounelling WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) ORDER BY COUNSELNO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                10 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT WARNINGNO FROM driverswarnings WHERE UPPER(TRIM(DRIVERNO)) = UPPER(@Code) ORDER BY WARNINGNO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                11 => await conn.ExecuteScalarAsync<int?>(
                        "SELECT AUTONO FROM employeeppelist WHERE UPPER(TRIM(EMPCODE)) = UPPER(@Code) ORDER BY AUTONO DESC LIMIT 1;",
                        new { Code = empCode }) ?? 0,
                _ => 0
            };
        }
        catch
        {
            // A return of 0 means the scan row is inserted without a link.
            return 0;
        }
    }

    /// <summary>
    /// Only 1 to 3 are accepted as numbers; anything else falls back to the code, which may itself
    /// be "1" to "3". For example, scanType 5 with code "permit" gives 2. Unknown codes give 1.
    /// </summary>
    private static int ResolveVehicleScanType(int scanType, string? code)
    {
        if (scanType >= 1 && scanType <= 3) return scanType;
        var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            "COF" or "LICENSE" or "LICENCE" or "COF_LICENSE" or "1" => 1,
            "PERMITS" or "PERMIT" or "2" => 2,
            "PRETRIP" or "CHECKLIST" or "DAILY" or "DAILY_CHECKLIST" or "3" => 3,
            _ => 1
        };
    }

    /// <summary>
    /// The short name appears only inside generated vehicle display names.
    /// </summary>
    private static string GetVehicleScanTypeName(int scanType)
    {
        return scanType switch
        {
            1 => "COF",
            2 => "Permit",
            3 => "Checklist",
            _ => "Scan"
        };
    }

    /// <summary>
    /// Only support-document codes map to 2, and every other code, including blank, maps to 1. It
    /// runs only when the client sent no positive scanType.
    /// </summary>
    private static int ResolveLoadScanType(string? code)
    {
        var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            "2" or "SUPPORT" or "WAYBILL" or "INVOICE" => 2,
            _ => 1
        };
    }

    /// <summary>
    /// Tries key formats in a fixed order and returns the first load number that exists in
    /// loadcons. Earlier stages win even when a later one would also match.
    /// </summary>
    private static async Task<int?> ResolveLoadConNoAsync(IDbConnection conn, string rawLoadKey)
    {
        var cleaned = rawLoadKey.Trim();

        // 1. Direct numeric LOADCONNO lookup
        if (int.TryParse(cleaned, out var parsedInt) && parsedInt > 0)
        {
            // A plain positive integer such as "51" is tried as the load number itself.
            var match = await conn.ExecuteScalarAsync<int?>("SELECT LOADCONNO FROM loadcons WHERE LOADCONNO = @Id LIMIT 1;", new { Id = parsedInt });
            if (match.HasValue) return match.Value;
        }

        // 2. Strip LOADCON: or LC- prefixes and check core numbers
        var loadMatch = Regex.Match(cleaned, @"(?:LOADCON:|LC[-_ ]?)0*(\d+)", RegexOptions.IgnoreCase);
        // Prefixed forms such as "LC-00051", "lc_51" or "LOADCON:051" lose the prefix and leading
        // zeros and are tried as 51.
        if (loadMatch.Success && int.TryParse(loadMatch.Groups[1].Value, out var coreNumber) && coreNumber > 0)
        {
            var match = await conn.ExecuteScalarAsync<int?>("SELECT LOADCONNO FROM loadcons WHERE LOADCONNO = @Id LIMIT 1;", new { Id = coreNumber });
            if (match.HasValue) return match.Value;
        }

        // 3. Matches CLIENTLC column
        try
        {
            // Next, the key is matched against the client's own reference, ignoring case and
            // surrounding spaces. The newest load wins. A query failure falls through to the next
            // stage.
            var match = await conn.ExecuteScalarAsync<int?>("SELECT LOADCONNO FROM loadcons WHERE UPPER(TRIM(CLIENTLC)) = UPPER(@Key) ORDER BY LOADCONNO DESC LIMIT 1;", new { Key = cleaned });
            if (match.HasValue) return match.Value;
        }
        catch { }

        // 4. Numeric core extraction (e.g. if XYZ-000051 passed, look for 51 as LOADCONNO)
        var core = Regex.Match(cleaned, @"0*(\d{2,})");
        // Last, the first run of at least two digits, after leading zeros, is tried. "XYZ-000051"
        // is tried as 51, while "A7" has too few digits and matches nothing.
        if (core.Success && int.TryParse(core.Groups[1].Value, out var numCore) && numCore > 0)
        {
            var match = await conn.ExecuteScalarAsync<int?>("SELECT LOADCONNO FROM loadcons WHERE LOADCONNO = @Id LIMIT 1;", new { Id = numCore });
            if (match.HasValue) return match.Value;
        }

        // Null makes the load handler return 404.
        return null;
    }

    /// <summary>
    /// Any error gives 0, so a missing table cannot fail the handshake.
    /// </summary>
    private static async Task<int> SafeCountAsync(IDbConnection conn, string sql)
    {
        try
        {
            return await conn.ExecuteScalarAsync<int>(sql);
        }
        catch { return 0; }
    }

    // -----------------------------------------------------------------------
    // Db Setup
    // -----------------------------------------------------------------------

    private static async Task EnsureScanTablesExistAsync(IDbConnection conn)
    {
        // CREATE TABLE IF NOT EXISTS makes repeat calls harmless. It runs on ping, on progress and
        // on ingest.
        await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS SCANNEDFILEPROGRESS (
                    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
                    FILENAME VARCHAR(255) NOT NULL,
                    INDATETIME DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
                    FILESIZE BIGINT NULL DEFAULT 0,
                    LASTFILESIZE BIGINT NULL DEFAULT 0,
                    PROCESSFOLDER VARCHAR(255) NULL,
                    ERRORFOLDER VARCHAR(255) NULL,
                    COMPLETED CHAR(1) NULL DEFAULT 'N',
                    COMPLETEDDATETIME DATETIME NULL
                );");
    }

    /// <summary>
    /// Receives the storage query's columns by name. Its property names match the selected
    /// companyinfo column names.
    /// </summary>
    private class CompanyStorageConfig
    {
        public string? ftpserver { get; set; }
        public int? ftpport { get; set; }
        public string? ftpuser { get; set; }
        public string? ftppassword { get; set; }
        public string? basescanfolder { get; set; }
        /// <summary>
        /// companyname is not part of the storage query, so it stays null whenever this class is
        /// loaded by UploadToSubfolderStorageAsync.
        /// </summary>
        public string? companyname { get; set; }
    }
}
