/*
 * Moves transport scan PDFs on an FTP server from /loads into /loads/archive for loads loaded on
 * or before a cutoff date, and marks each matching scancsloads row as archived. GetPreviewAsync
 * only counts candidate rows and tests the FTP connection, changing nothing. StartArchiveJobAsync
 * resets the shared status and log buffer under _lock, then runs ExecuteArchiveJobInternalAsync on
 * a background task. GetJobStatus returns a copy of that shared state, and CancelJob trips the
 * token the file loop checks. Only one job runs per instance at a time, guarded by
 * _status.IsRunning.
 */
using System.Collections.Concurrent;
using Dapper;
using FluentFTP;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public class ArchiveTransportDocsService : IArchiveTransportDocsService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;
    private readonly ILogger<ArchiveTransportDocsService> _logger;

    /// <summary>
    /// AddLog drops the oldest entries once the queue grows past this many, so GetJobStatus returns
    /// at most the latest 300 lines.
    /// </summary>
    private const int MaxLogEntries = 300;
    /// <summary>
    /// Replaced on every job start; the previous source is disposed at that point, not when its job
    /// ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Guards _status and _cts; every read or write of job progress goes through it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// One mutable record shared between the background job and callers; callers only ever receive
    /// copies from GetJobStatus.
    /// </summary>
    private readonly ArchiveJobStatus _status = new();
    /// <summary>
    /// A concurrent queue so AddLog can be called both inside and outside _lock.
    /// </summary>
    private readonly ConcurrentQueue<string> _logs = new();

    public ArchiveTransportDocsService(
        DbConnectionFactory dbConnectionFactory,
        IAuditService auditService,
        ILogger<ArchiveTransportDocsService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _logger = logger;
    }

    /// <summary>
    /// Read-only check: counts unarchived scans and distinct loads up to the cutoff, then tries an
    /// FTP login. A failure in the FTP step is reported in the message rather than thrown, so the
    /// counts still come back.
    /// </summary>
    public async Task<ArchivePreviewDto> GetPreviewAsync(DateTime cutoffDate)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Preview count query
        var countSql = @"
                SELECT 
                    COUNT(DISTINCT sl.AUTONO) AS TotalScans,
                    COUNT(DISTINCT lc.loadconno) AS TotalLoads,
                    MIN(lc.loadeddate) AS MinLoadedDate,
                    MAX(lc.loadeddate) AS MaxLoadedDate
                FROM scancsloads sl
                INNER JOIN loadcons lc ON sl.LOADCONNO = lc.loadconno
                WHERE lc.loadeddate > '1950-01-01'
                  AND lc.loadeddate <= @CutoffDate
                  AND (sl.archived IS NULL OR sl.archived != 'Y');";

        // The cutoff is sent as a yyyy-MM-dd string, so any time part of cutoffDate is dropped;
        // rows with a loaded date on or before 1950-01-01 are excluded.
        var statsResult = await connection.QueryFirstOrDefaultAsync<dynamic>(countSql, new { CutoffDate = cutoffDate.ToString("yyyy-MM-dd") });
        
        // A missing row gives zero, and ?? 0 covers a null column value.
        int totalScans = statsResult != null ? (int)(statsResult.TotalScans ?? 0) : 0;
        int totalLoads = statsResult != null ? (int)(statsResult.TotalLoads ?? 0) : 0;
        // MIN and MAX come back null when no rows match, so both dates stay null.
        DateTime? minDate = statsResult?.MinLoadedDate;
        DateTime? maxDate = statsResult?.MaxLoadedDate;

        // 2. FTP Connection Test
        string host = string.Empty;
        int port = 21;
        string username = string.Empty;
        string password = string.Empty;
        bool ftpConnected = false;
        string statusMsg = string.Empty;
        bool archiveFolderExists = false;

        // Only the first companyinfo row is read; the background job runs the same query again
        // rather than reusing this result.
        const string ftpConfigSql = "SELECT ftpserver, ftpport, ftpuser, ftppassword FROM companyinfo LIMIT 1";
        var ftpConfig = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(ftpConfigSql);

        host = ftpConfig?.ftpserver ?? string.Empty;
        port = ftpConfig?.ftpport ?? 21;
        // A missing, zero or negative port falls back to 21, e.g. ftpport 0 becomes 21.
        if (port <= 0) port = 21;
        username = ftpConfig?.ftpuser ?? string.Empty;
        password = ftpConfig?.ftppassword ?? string.Empty;

        // Without a host or user no connection is attempted and ftpConnected stays false.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username))
        {
            statusMsg = "FTP server or user not configured in Company Information.";
        }
        else
        {
            try
            {
                using var ftpClient = new AsyncFtpClient(host, username, password, port);
                // Short 8-second timeouts keep the preview responsive; the job itself uses 15
                // seconds and retries.
                ftpClient.Config.ConnectTimeout = 8000;
                ftpClient.Config.DataConnectionConnectTimeout = 8000;
                await ftpClient.AutoConnect();
                ftpConnected = true;
                
                // Check if /loads/archive exists
                archiveFolderExists = await ftpClient.DirectoryExists("/loads/archive");
                statusMsg = archiveFolderExists 
                    ? "Connected to FTP successfully. Folder /loads/archive ready." 
                    : "Connected to FTP successfully. Folder /loads/archive will be auto-created on start.";
                
                await ftpClient.Disconnect();
            }
            catch (Exception ex)
            {
                // Any connection or listing error lands here, leaving ftpConnected false or, if
                // login succeeded, true with an error message.
                _logger.LogError(ex, "FTP test connection failed");
                statusMsg = "FTP connection error: " + ex.Message;
            }
        }

        return new ArchivePreviewDto
        {
            TotalScans = totalScans,
            TotalLoads = totalLoads,
            MinLoadedDate = minDate,
            MaxLoadedDate = maxDate,
            FtpConnected = ftpConnected,
            FtpServer = host,
            FtpPort = port,
            FtpStatusMessage = statusMsg,
            ArchiveFolderExists = archiveFolderExists
        };
    }

    /// <summary>
    /// Returns false without changing anything when a job is already running; otherwise resets
    /// state and returns true as soon as the background task is queued, before any work is done.
    /// </summary>
    public async Task<bool> StartArchiveJobAsync(DateTime cutoffDate, string userCode, string userName)
    {
        lock (_lock)
        {
            if (_status.IsRunning)
            {
                return false;
            }

            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            _status.IsRunning = true;
            _status.Status = "RUNNING";
            _status.StartTime = DateTime.UtcNow;
            _status.EndTime = null;
            _status.CutoffDate = cutoffDate;
            _status.TotalFiles = 0;
            _status.ProcessedFiles = 0;
            _status.MovedFiles = 0;
            _status.SkippedFiles = 0;
            _status.FailedFiles = 0;
            _status.CurrentFile = "Initializing archive task...";
            _status.Message = "Starting archive operation...";

            // Empties the log buffer so the new job's log starts clean.
            while (_logs.TryDequeue(out _)) { }
            AddLog($"[INFO] Archive transport scan documents requested up to {cutoffDate:yyyy-MM-dd}.");
        }

        // The database name is read on the caller's side and handed to the job, which opens its
        // own connection by that name.
        string activeDb = _dbConnectionFactory.DatabaseName;

        // Fire-and-forget: exceptions are handled inside the job method, and callers follow
        // progress through GetJobStatus.
        _ = Task.Run(async () =>
        {
            await ExecuteArchiveJobInternalAsync(activeDb, cutoffDate, _cts!.Token, userCode, userName);
        });

        return true;
    }

    /// <summary>
    /// Runs the whole archive pass. Configuration, connection, folder and query failures reach the
    /// outer catch and set status ERROR; per-file failures are counted and the loop goes on. The
    /// finally block always releases the FTP client.
    /// </summary>
    private async Task ExecuteArchiveJobInternalAsync(string activeDb, DateTime cutoffDate, CancellationToken ct, string userCode, string userName)
    {
        AsyncFtpClient? ftpClient = null;

        try
        {
            using var connection = _dbConnectionFactory.CreateConnectionForDatabase(activeDb);

            // 1. Fetch FTP Credentials
            const string ftpConfigSql = "SELECT ftpserver, ftpport, ftpuser, ftppassword FROM companyinfo LIMIT 1";
            var ftpConfig = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(ftpConfigSql);

            string host = ftpConfig?.ftpserver ?? string.Empty;
            int port = ftpConfig?.ftpport ?? 21;
            if (port <= 0) port = 21;
            string username = ftpConfig?.ftpuser ?? string.Empty;
            string password = ftpConfig?.ftppassword ?? string.Empty;

            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username))
            {
                // Unlike the preview, missing credentials are fatal here and end the job with
                // status ERROR.
                throw new InvalidOperationException("FTP server credentials are not configured in Company Information.");
            }

            AddLog($"[INFO] Connecting to FTP server {host}:{port} as {username}...");

            // Create & Configure FTP Client
            ftpClient = new AsyncFtpClient(host, username, password, port);
            ftpClient.Config.ConnectTimeout = 15000;
            ftpClient.Config.DataConnectionConnectTimeout = 15000;
            // Longer timeouts and three retry attempts, since this client stays connected for the
            // whole pass.
            ftpClient.Config.RetryAttempts = 3;

            await ftpClient.AutoConnect(ct);
            AddLog("[INFO] Connected to FTP successfully.");

            // Verify /loads exists
            bool loadsExists = await ftpClient.DirectoryExists("/loads", ct);
            // The source folder must exist; the archive folder below is created on demand instead.
            if (!loadsExists)
            {
                throw new InvalidOperationException("The '/loads' folder does not exist on the FTP server.");
            }

            // Ensure /loads/archive exists
            bool archiveExists = await ftpClient.DirectoryExists("/loads/archive", ct);
            if (!archiveExists)
            {
                AddLog("[INFO] Creating '/loads/archive' folder...");
                await ftpClient.CreateDirectory("/loads/archive", ct);
                AddLog("[INFO] Created '/loads/archive' folder successfully.");
            }

            // 2. Fetch list of transport scan documents to archive
            AddLog("[INFO] Querying unarchived transport scan documents from database...");
            // Oldest loads are processed first, so a cancelled run leaves the most recent scans
            // still unarchived.
            var fetchSql = @"
                    SELECT sl.AUTONO, sl.LOADCONNO, lc.loadeddate
                    FROM scancsloads sl
                    INNER JOIN loadcons lc ON sl.LOADCONNO = lc.loadconno
                    WHERE lc.loadeddate > '1950-01-01'
                      AND lc.loadeddate <= @CutoffDate
                      AND (sl.archived IS NULL OR sl.archived != 'Y')
                    ORDER BY lc.loadeddate ASC, sl.AUTONO ASC;";

            var totalItems = await connection.QueryAsync<ScanItemToArchive>(fetchSql, new { CutoffDate = cutoffDate.ToString("yyyy-MM-dd") });
            // Materialised so the total is known up front for progress reporting.
            var itemsList = totalItems.ToList();

            lock (_lock)
            {
                _status.TotalFiles = itemsList.Count;
                _status.Message = $"Found {itemsList.Count} unarchived scan files to process.";
            }
            AddLog($"[INFO] Found {itemsList.Count} unarchived document records to process.");

            // Nothing to do: the job ends as COMPLETED and returns, skipping the audit entry; the
            // finally block still disconnects.
            if (itemsList.Count == 0)
            {
                lock (_lock)
                {
                    _status.Status = "COMPLETED";
                    _status.IsRunning = false;
                    _status.EndTime = DateTime.UtcNow;
                    _status.CurrentFile = null;
                    _status.Message = "No unarchived documents found for selected date range.";
                }
                AddLog("[SUCCESS] Process completed: 0 files to archive.");
                return;
            }

            // 3. Process each file
            string updateSql = "UPDATE scancsloads SET archived = 'Y', archiveddate = NOW() WHERE AUTONO = @AutoNo;";

            foreach (var item in itemsList)
            {
                // Cancellation is checked only between files, so a file already being moved
                // finishes first. After break the status stays CANCELLED, but the summary log and
                // the audit entry below still run.
                if (ct.IsCancellationRequested)
                {
                    AddLog("[WARN] Archive operation cancelled by user.");
                    lock (_lock)
                    {
                        _status.Status = "CANCELLED";
                        _status.IsRunning = false;
                        _status.EndTime = DateTime.UtcNow;
                        _status.Message = "Archive operation cancelled by user.";
                    }
                    break;
                }

                // The PDF name comes from AUTONO, e.g. 1234 gives /loads/1234.pdf moved to
                // /loads/archive/1234.pdf.
                string fileName = $"{item.AUTONO}.pdf";
                string sourcePath = $"/loads/{fileName}";
                string targetPath = $"/loads/archive/{fileName}";

                lock (_lock)
                {
                    _status.CurrentFile = fileName;
                }

                try
                {
                    // Check if file exists in /loads root
                    bool fileExistsInLoads = await ftpClient.FileExists(sourcePath, ct);

                    // The move happens before the database update; if the update then throws, the
                    // file counts as failed, and the next run finds it in the archive folder and
                    // syncs the row.
                    if (fileExistsInLoads)
                    {
                        // Move file from /loads/ to /loads/archive/
                        await ftpClient.MoveFile(sourcePath, targetPath, FtpRemoteExists.Overwrite, ct);

                        // Update db
                        await connection.ExecuteAsync(updateSql, new { AutoNo = item.AUTONO });

                        lock (_lock)
                        {
                            _status.MovedFiles++;
                            _status.ProcessedFiles++;
                        }
                        AddLog($"[MOVED] {fileName} (Load {item.LOADCONNO}) -> /loads/archive/{fileName}");
                    }
                    else
                    {
                        // Does file exist in target archive folder?
                        bool fileExistsInArchive = await ftpClient.FileExists(targetPath, ct);
                        
                        // A file already in the archive counts as moved, and only the database
                        // flag is set.
                        if (fileExistsInArchive)
                        {
                            // File is already moved, just sync database
                            await connection.ExecuteAsync(updateSql, new { AutoNo = item.AUTONO });
                            lock (_lock)
                            {
                                _status.MovedFiles++;
                                _status.ProcessedFiles++;
                            }
                            AddLog($"[ALREADY IN ARCHIVE] {fileName} marked as archived in database.");
                        }
                        else
                        {
                            // File missing on FTP server entirely -> Skip
                            lock (_lock)
                            {
                                // The row stays unarchived, so it is selected again on every later
                                // run until the file appears.
                                _status.SkippedFiles++;
                                _status.ProcessedFiles++;
                            }
                            AddLog($"[SKIPPED] {fileName} not found on FTP server in /loads.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Also catches a cancellation raised inside an FTP call; that file counts as
                    // failed and the next loop pass stops the job.
                    _logger.LogError(ex, "Error moving file {FileName}", fileName);
                    lock (_lock)
                    {
                        _status.FailedFiles++;
                        _status.ProcessedFiles++;
                    }
                    AddLog($"[ERROR] Failed to move {fileName}: {ex.Message}");
                }
            }

            lock (_lock)
            {
                // Only a still-running job becomes COMPLETED, so a CANCELLED status set in the
                // loop is preserved.
                if (_status.Status == "RUNNING")
                {
                    _status.Status = "COMPLETED";
                    _status.IsRunning = false;
                    _status.EndTime = DateTime.UtcNow;
                    _status.CurrentFile = null;
                    _status.Message = $"Archived {_status.MovedFiles} scan documents successfully.";
                }
            }
            // Counters are read without the lock; by now only this job writes them.
            AddLog($"[COMPLETED] Archive job finished. Moved: {_status.MovedFiles}, Skipped: {_status.SkippedFiles}, Failed: {_status.FailedFiles}.");

            // 4. Audit entry
            try
            {
                // Audit failures are logged as warnings only and do not change the job's final
                // status.
                await _auditService.LogAsync(
                    "ArchiveTransportDocs",
                    cutoffDate.ToString("yyyyMMdd"),
                    "ARCHIVE",
                    null,
                    null,
                    new
                    {
                        CutoffDate = cutoffDate.ToString("yyyy-MM-dd"),
                        TotalProcessed = _status.ProcessedFiles,
                        MovedCount = _status.MovedFiles,
                        SkippedCount = _status.SkippedFiles,
                        FailedCount = _status.FailedFiles
                    },
                    $"Archived {_status.MovedFiles} transport scan documents up to loaded date {cutoffDate:yyyy-MM-dd}",
                    userCode ?? "SYSTEM",
                    userName ?? "System Admin"
                );
            }
            catch (Exception auditEx)
            {
                _logger.LogWarning(auditEx, "Failed to write audit log for archive operation");
            }
        }
        catch (Exception ex)
        {
            // Any fatal error ends the job with status ERROR; counters keep whatever was reached
            // before it.
            _logger.LogError(ex, "Archive transport docs background task failed");
            lock (_lock)
            {
                _status.Status = "ERROR";
                _status.IsRunning = false;
                _status.EndTime = DateTime.UtcNow;
                _status.Message = "Archive task failed: " + ex.Message;
            }
            AddLog($"[FATAL ERROR] {ex.Message}");
        }
        finally
        {
            if (ftpClient != null)
            {
                try
                {
                    // Disconnect errors are swallowed so that Dispose is always reached.
                    if (ftpClient.IsConnected)
                    {
                        await ftpClient.Disconnect();
                    }
                }
                catch
                {
                    // Dispose with safety
                }
                ftpClient.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns a copy built under the lock, so callers never hold a reference to the shared record;
    /// RecentLogs is a snapshot list of the queue.
    /// </summary>
    public ArchiveJobStatus GetJobStatus()
    {
        lock (_lock)
        {
            return new ArchiveJobStatus
            {
                IsRunning = _status.IsRunning,
                Status = _status.Status,
                StartTime = _status.StartTime,
                EndTime = _status.EndTime,
                CutoffDate = _status.CutoffDate,
                TotalFiles = _status.TotalFiles,
                ProcessedFiles = _status.ProcessedFiles,
                MovedFiles = _status.MovedFiles,
                SkippedFiles = _status.SkippedFiles,
                FailedFiles = _status.FailedFiles,
                CurrentFile = _status.CurrentFile,
                Message = _status.Message,
                RecentLogs = _logs.ToList()
            };
        }
    }

    /// <summary>
    /// Returns true only for the first request on a running job; the status stays RUNNING until the
    /// loop sees the token.
    /// </summary>
    public bool CancelJob()
    {
        lock (_lock)
        {
            if (_status.IsRunning && _cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                _status.Message = "Cancelling archive operation...";
                AddLog("[WARN] User requested cancellation. Stopping after current file...");
                return true;
            }
        }
        return false;
    }

    private void AddLog(string message)
    {
        // Stamped with local time, while the status fields use UTC.
        string timestampedMessage = $"[{DateTime.Now:HH:mm:ss}] {message}";
        _logs.Enqueue(timestampedMessage);
        // Trims from the front, e.g. a 301st entry removes the oldest line to keep 300.
        while (_logs.Count > MaxLogEntries)
        {
            _logs.TryDequeue(out _);
        }
    }
}
