/*
 * Stores, fetches and removes driver document scans in up to two places: an FTP server and a local
 * base folder, both configured in the first `companyinfo` row. Each public method reads that row
 * on its own through Dapper before touching either store. Each method tries FTP first and local
 * disk second, logs per-store failures and moves on. Download can also fall back to a database
 * BLOB the caller passes in. Path segments from callers go through `SanitizeSafeSegment`, and disk
 * paths are checked with `IsPathUnderRoot` before any read, write or delete.
 */
using System.Data;
using Dapper;
using FluentFTP;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Receives the storage settings read from `companyinfo`. The lowercase property names match the
/// selected column names, so Dapper can map each column onto its property.
/// </summary>
public class DriverFtpConfig
{
    public string? ftpserver { get; set; }
    public int? ftpport { get; set; }
    public string? ftpuser { get; set; }
    public string? ftppassword { get; set; }
    public string? basescanfolder { get; set; }
    public string? usenewscan { get; set; }
}

public class DriverDocumentStorageService : IDriverDocumentStorageService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<DriverDocumentStorageService> _logger;

    public DriverDocumentStorageService(
        DbConnectionFactory dbConnectionFactory,
        ILogger<DriverDocumentStorageService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Reduces a caller-supplied name to its last path component, so it cannot add directories. For
    /// example, "../x/report.pdf" becomes "report.pdf". Null-coalesced empty input, whitespace, "."
    /// and ".." all give an empty string, which callers treat as "no segment".
    /// </summary>
    private static string SanitizeSafeSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
        {
            return string.Empty;
        }
        var clean = Path.GetFileName(segment.Trim());
        if (clean == "." || clean == "..")
        {
            return string.Empty;
        }
        return clean;
    }

    /// <summary>
    /// A name counts as canonical-style when its stem parses as an int, the same shape used for
    /// record files. For example, "123.jpg" is true and "scan.pdf" is false. Callers use this so an
    /// alias can never overwrite, or be read or deleted as, a record's numbered file.
    /// </summary>
    private static bool IsCanonicalStyleName(string fileName)
    {
        return int.TryParse(Path.GetFileNameWithoutExtension(fileName), out _);
    }

    /// <summary>
    /// Resolves both paths to absolute form and compares them with a separator appended to the
    /// root. This way root "/data/scans" matches "/data/scans/42.pdf" but not
    /// "/data/scans2/42.pdf". The root itself never passes, because it lacks the trailing
    /// separator. The comparison ignores case, and empty input on either side gives false.
    /// </summary>
    private static bool IsPathUnderRoot(string fullPath, string baseRoot)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || string.IsNullOrWhiteSpace(baseRoot))
        {
            return false;
        }
        var rootFull = Path.GetFullPath(baseRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var targetPath = Path.GetFullPath(fullPath);
        return targetPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the same bytes to FTP and then to local disk; a failure in either store is logged and
    /// does not stop the other. After the config query succeeds it returns true, even if both
    /// stores failed. It returns false only for empty input or an exception outside the two
    /// per-store blocks, such as the config query itself failing.
    /// </summary>
    public async Task<bool> UploadDriverDocumentAsync(int autoNo, string? empCode, string? displayName, byte[] fileBytes)
    {
        if (fileBytes is null || fileBytes.Length == 0)
        {
            _logger.LogWarning("UploadDriverDocumentAsync: fileBytes is null or empty for AutoNo {AutoNo}", autoNo);
            return false;
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // `LIMIT 1` takes the first settings row; a null result leaves both stores skipped.
            var config = await connection.QueryFirstOrDefaultAsync<DriverFtpConfig>(
                "SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder, usenewscan FROM companyinfo LIMIT 1;");

            // The extension comes from the display name and drives only the disk file names. For
            // example, "license.jpg" with `autoNo` 42 gives disk file "42.jpg". No extension gives
            // ".pdf".
            string ext = Path.GetExtension(Path.GetFileName(displayName ?? string.Empty));
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".pdf";
            }

            string? safeEmpCode = SanitizeSafeSegment(empCode ?? string.Empty);

            // The FTP canonical name always ends in ".pdf", whatever the display name's extension.
            // So record 42 is "/drivers/42.pdf" on FTP even when disk stores "42.jpg".
            var remoteCanonicalPath = $"/drivers/{autoNo}.pdf";

            // --- 1. FTP Upload ---
            if (config is not null && !string.IsNullOrWhiteSpace(config.ftpserver) && !string.IsNullOrWhiteSpace(config.ftpuser))
            {
                try
                {
                    var host = config.ftpserver.Trim();
                    // A null or non-positive configured port falls back to the standard FTP port
                    // 21.
                    var port = config.ftpport ?? 21;
                    if (port <= 0) port = 21;
                    var username = config.ftpuser.Trim();
                    var password = config.ftppassword ?? string.Empty;

                    using var ftpClient = new AsyncFtpClient(host, username, password, port);
                    ftpClient.Config.ConnectTimeout = 10000; // 10s connection timeout
                    ftpClient.Config.DataConnectionConnectTimeout = 10000;

                    // `AutoConnect` must succeed before any directory or upload call; if it
                    // throws, the catch below skips the rest of the FTP work.
                    await ftpClient.AutoConnect();

                    // Ensure remote directories exist
                    bool dirExists = await ftpClient.DirectoryExists("/drivers");
                    if (!dirExists)
                    {
                        await ftpClient.CreateDirectory("/drivers");
                    }

                    // Write archive file to remote FTP
                    await ftpClient.UploadBytes(
                        fileBytes,
                        remoteCanonicalPath,
                        FtpRemoteExists.Overwrite,
                        false
                    );

                    // If custom filename is provided, write the secondary filename alias as well
                    var cleanDisplay = SanitizeSafeSegment(displayName ?? string.Empty);
                    // No alias is written under a canonical-style name (a record number), so it
                    // cannot overwrite this or another record's canonical file.
                    if (!string.IsNullOrWhiteSpace(cleanDisplay))
                    {
                        // Both checks are needed: the first catches the exact canonical name, the
                        // second any numbered name. For example, "57.pdf" for record 42 is skipped
                        // so record 57's file stays intact.
                        if (!string.Equals(cleanDisplay, $"{autoNo}.pdf", StringComparison.OrdinalIgnoreCase) && !IsCanonicalStyleName(cleanDisplay))
                        {
                            try
                            {
                                var remoteDisplayPath = $"/drivers/{cleanDisplay}";
                                // The alias upload has its own try, so a bad alias name or failed
                                // transfer is logged at debug level and the canonical upload still
                                // counts as done.
                                await ftpClient.UploadBytes(
                                    fileBytes,
                                    remoteDisplayPath,
                                    FtpRemoteExists.Overwrite,
                                    false
                                );
                            }
                            catch (Exception dispEx)
                            {
                                _logger.LogDebug(dispEx, "Could not upload secondary alias {DisplayPath} to FTP", cleanDisplay);
                            }
                        }
                    }

                    // Disconnect is reached only when every earlier FTP step succeeded; otherwise
                    // the using block disposes the client.
                    await ftpClient.Disconnect();
                    _logger.LogInformation("Successfully uploaded driver scan #{AutoNo} to FTP {RemotePath}", autoNo, remoteCanonicalPath);
                }
                catch (Exception ftpEx)
                {
                    _logger.LogWarning(ftpEx, "FTP upload failed for driver document #{AutoNo}. Preserved in DB and local disk.", autoNo);
                    // Proceed to local disk write
                }
            }

            // --- 2. Local Disk Storage ---
            var baseFolder = config?.basescanfolder;
            if (!string.IsNullOrWhiteSpace(baseFolder))
            {
                try
                {
                    if (!Directory.Exists(baseFolder))
                    {
                        // The base folder is created if missing, so the first write to a new
                        // location does not fail.
                        Directory.CreateDirectory(baseFolder);
                    }

                    var diskFilePath = Path.Combine(baseFolder, $"{autoNo}{ext}");
                    // A write that would land outside the base folder is skipped silently, not
                    // logged.
                    if (IsPathUnderRoot(diskFilePath, baseFolder))
                    {
                        await File.WriteAllBytesAsync(diskFilePath, fileBytes);
                    }

                    // Secondary disk alias
                    var cleanDisplay = SanitizeSafeSegment(displayName ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(cleanDisplay))
                    {
                        var expectedCanonicalName = $"{autoNo}{ext}";
                        // This mirrors the FTP alias rule, but the canonical name compared here
                        // uses the display extension. For example, "42.jpg" for record 42 is not
                        // written twice.
                        if (!string.Equals(cleanDisplay, expectedCanonicalName, StringComparison.OrdinalIgnoreCase) && !IsCanonicalStyleName(cleanDisplay))
                        {
                            var diskDisplayPath = Path.Combine(baseFolder, cleanDisplay);
                            if (IsPathUnderRoot(diskDisplayPath, baseFolder))
                            {
                                await File.WriteAllBytesAsync(diskDisplayPath, fileBytes);
                            }
                        }
                    }

                    // Also save in driver-specific subfolder if it exists (backward compatibility with legacy structure)
                    if (!string.IsNullOrWhiteSpace(safeEmpCode))
                    {
                        var driverFolder = Path.Combine(baseFolder, safeEmpCode);
                        if (IsPathUnderRoot(driverFolder, baseFolder) && Directory.Exists(driverFolder))
                        {
                            var driverDiskFile = Path.Combine(driverFolder, $"{autoNo}{ext}");
                            if (IsPathUnderRoot(driverDiskFile, baseFolder))
                            {
                                await File.WriteAllBytesAsync(driverDiskFile, fileBytes);
                            }
                        }
                    }
                }
                catch (Exception diskEx)
                {
                    _logger.LogWarning(diskEx, "Local disk write failed for driver document #{AutoNo}", autoNo);
                    // Proceed gracefully
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in UploadDriverDocumentAsync for AutoNo {AutoNo}", autoNo);
            return false;
        }
    }

    /// <summary>
    /// Returns the first non-empty content found, in this order: FTP candidates, then disk
    /// candidates, then the BLOB the caller passed in. It returns null when none yield bytes. The
    /// config query and connection are outside any try, so their exceptions reach the caller.
    /// </summary>
    public async Task<byte[]?> DownloadDriverDocumentAsync(int autoNo, string? empCode, string? displayName, byte[]? dbBlobFallback)
    {
        byte[]? fileBytes = null;
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Fetch FTP & local storage config
        var config = await connection.QueryFirstOrDefaultAsync<DriverFtpConfig>(
            "SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder, usenewscan FROM companyinfo LIMIT 1;");

        var safeEmpCode = SanitizeSafeSegment(empCode ?? string.Empty);
        var cleanDisplay = SanitizeSafeSegment(displayName ?? string.Empty);

        // --- 1. Try FTP Download ---
        if (config is not null && !string.IsNullOrWhiteSpace(config.ftpserver) && !string.IsNullOrWhiteSpace(config.ftpuser))
        {
            try
            {
                var host = config.ftpserver.Trim();
                var port = config.ftpport ?? 21;
                if (port <= 0) port = 21;
                var username = config.ftpuser.Trim();
                var password = config.ftppassword ?? string.Empty;

                using var ftpClient = new AsyncFtpClient(host, username, password, port);
                // Download uses 8-second connect timeouts, shorter than the 10 seconds used for
                // upload.
                ftpClient.Config.ConnectTimeout = 8000; // 8s for stream download
                ftpClient.Config.DataConnectionConnectTimeout = 8000;

                await ftpClient.AutoConnect();

                // Candidate paths to search for on FTP:
                // 1. Canonical: /drivers/{autoNo}.pdf
                // 2. Virtual filename alias: /drivers/{displayName}
                // 3. Legacy: /drivers/{empCode}/{autoNo}.pdf or /drivers/{empCode}/{displayName}
                var candidatePaths = new List<string>
                {
                    $"/drivers/{autoNo}.pdf"
                };

                // The display-name alias is searched only when the caller has no BLOB to fall back
                // on. It is also skipped when the name is canonical-style, so another record's
                // numbered file is never served under this record.
                if (!string.IsNullOrWhiteSpace(cleanDisplay) && !IsCanonicalStyleName(cleanDisplay) && (dbBlobFallback == null || dbBlobFallback.Length == 0))
                {
                    candidatePaths.Add($"/drivers/{cleanDisplay}");
                }

                if (!string.IsNullOrWhiteSpace(safeEmpCode))
                {
                    candidatePaths.Add($"/drivers/{safeEmpCode}/{autoNo}.pdf");
                    if (!string.IsNullOrWhiteSpace(cleanDisplay))
                    {
                        candidatePaths.Add($"/drivers/{safeEmpCode}/{cleanDisplay}");
                    }
                }

                // An existing but empty remote file does not stop the search; the loop goes on to
                // the next candidate. After the loop, `fileBytes` may hold an empty array, which
                // the later checks treat as not found.
                foreach (var remotePath in candidatePaths)
                {
                    bool exists = await ftpClient.FileExists(remotePath);
                    if (exists)
                    {
                        fileBytes = await ftpClient.DownloadBytes(remotePath, CancellationToken.None);
                        if (fileBytes != null && fileBytes.Length > 0)
                        {
                            _logger.LogInformation("Downloaded driver scan #{AutoNo} from FTP path {Path} ({Bytes} bytes)", autoNo, remotePath, fileBytes.Length);
                            break;
                        }
                    }
                }

                await ftpClient.Disconnect();
            }
            catch (Exception ftpEx)
            {
                _logger.LogWarning(ftpEx, "Could not stream driver document #{AutoNo} from FTP server", autoNo);
                // Proceed to local disk fallback
            }
        }

        // --- 2. Try Local Disk Fallback ---
        if (fileBytes == null || fileBytes.Length == 0)
        {
            var baseFolder = config?.basescanfolder;
            if (!string.IsNullOrWhiteSpace(baseFolder))
            {
                try
                {
                    baseFolder = baseFolder.Trim();
                    
                    // Dynamic extension from display name if present
                    string ext = !string.IsNullOrWhiteSpace(cleanDisplay) ? Path.GetExtension(cleanDisplay) : ".pdf";
                    if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";

                    var diskCandidates = new List<string>
                    {
                        Path.Combine(baseFolder, $"{autoNo}.pdf"),
                        Path.Combine(baseFolder, $"{autoNo}{ext}")
                    };

                    // The same alias rule as the FTP search applies: no BLOB must be present and
                    // the name must not be canonical-style.
                    if (!string.IsNullOrWhiteSpace(cleanDisplay) && !IsCanonicalStyleName(cleanDisplay) && (dbBlobFallback == null || dbBlobFallback.Length == 0))
                    {
                        diskCandidates.Add(Path.Combine(baseFolder, cleanDisplay));
                    }

                    // These subfolder candidates cover files written by upload into an existing
                    // per-driver folder.
                    if (!string.IsNullOrWhiteSpace(safeEmpCode))
                    {
                        diskCandidates.Add(Path.Combine(baseFolder, safeEmpCode, $"{autoNo}.pdf"));
                        diskCandidates.Add(Path.Combine(baseFolder, safeEmpCode, $"{autoNo}{ext}"));
                        if (!string.IsNullOrWhiteSpace(cleanDisplay))
                        {
                            diskCandidates.Add(Path.Combine(baseFolder, safeEmpCode, cleanDisplay));
                        }
                    }

                    foreach (var diskPath in diskCandidates)
                    {
                        // Each candidate must resolve inside the base folder before `File.Exists`
                        // is checked. Any read exception ends the whole disk search through the
                        // catch below.
                        if (IsPathUnderRoot(diskPath, baseFolder) && File.Exists(diskPath))
                        {
                            fileBytes = await File.ReadAllBytesAsync(diskPath);
                            if (fileBytes != null && fileBytes.Length > 0)
                            {
                                _logger.LogInformation("Read driver scan #{AutoNo} from local disk {DiskPath}", autoNo, diskPath);
                                break;
                            }
                        }
                    }
                }
                catch (Exception diskEx)
                {
                    _logger.LogWarning(diskEx, "Error reading driver document #{AutoNo} from disk", autoNo);
                }
            }
        }

        // --- 3. Final Fallback: Legacy BLOB (with automatic base64 string conversion if dynamic) ---
        if ((fileBytes == null || fileBytes.Length == 0) && dbBlobFallback != null && dbBlobFallback.Length > 0)
        {
            try
            {
                // Check if it is base64 text (dynamic documents stored as ASCII base64)
                var firstChars = System.Text.Encoding.ASCII.GetString(dbBlobFallback.Take(Math.Min(100, dbBlobFallback.Length)).ToArray());
                if (firstChars.StartsWith("JVBERi") || firstChars.Contains("data:application/pdf;base64,"))
                {
                    var base64String = System.Text.Encoding.UTF8.GetString(dbBlobFallback);
                    // For a data URL everything up to and including the first comma is the header
                    // and is dropped. For example, "data:application/pdf;base64,AAAA" becomes
                    // "AAAA" before decoding.
                    if (base64String.Contains(","))
                    {
                        base64String = base64String.Substring(base64String.IndexOf(",") + 1);
                    }
                    fileBytes = Convert.FromBase64String(base64String.Trim());
                }
                else
                {
                    fileBytes = dbBlobFallback;
                }
            }
            catch (Exception decEx)
            {
                _logger.LogWarning(decEx, "Error decoding BLOB for driver document #{AutoNo}", autoNo);
                // If the text is not valid base64, the undecoded BLOB bytes are returned instead
                // of null.
                fileBytes = dbBlobFallback; // Serve raw bytes
            }
        }

        return fileBytes;
    }

    /// <summary>
    /// Deletes the record's canonical file and, where permitted, its alias from FTP and then from
    /// disk. A missing file is simply skipped. Like upload, it returns true once the config query
    /// succeeds, regardless of how many deletes worked.
    /// </summary>
    public async Task<bool> DeleteDriverDocumentAsync(int autoNo, string empCode, string displayName)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var config = await connection.QueryFirstOrDefaultAsync<DriverFtpConfig>(
                "SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder FROM companyinfo LIMIT 1;");

            var safeEmpCode = SanitizeSafeSegment(empCode ?? string.Empty);
            var cleanDisplay = SanitizeSafeSegment(displayName ?? string.Empty);
            // A canonical-style display name of another record is not deleted as an alias.
            bool deleteAlias = !string.IsNullOrWhiteSpace(cleanDisplay) && (!IsCanonicalStyleName(cleanDisplay) || Path.GetFileNameWithoutExtension(cleanDisplay) == autoNo.ToString());

            // 1. Delete from FTP
            if (config is not null && !string.IsNullOrWhiteSpace(config.ftpserver) && !string.IsNullOrWhiteSpace(config.ftpuser))
            {
                try
                {
                    var host = config.ftpserver.Trim();
                    var port = config.ftpport ?? 21;
                    if (port <= 0) port = 21;
                    var username = config.ftpuser.Trim();
                    var password = config.ftppassword ?? string.Empty;

                    using var ftpClient = new AsyncFtpClient(host, username, password, port);
                    // Only the connect timeout is set here; the data connection keeps the client's
                    // default.
                    ftpClient.Config.ConnectTimeout = 8000;
                    await ftpClient.AutoConnect();

                    var candidatePaths = new List<string>
                    {
                        $"/drivers/{autoNo}.pdf"
                    };
                    if (deleteAlias) candidatePaths.Add($"/drivers/{cleanDisplay}");
                    // On FTP only the subfolder's "{autoNo}.pdf" is removed; a display-named file
                    // inside the subfolder is not in the list.
                    if (!string.IsNullOrWhiteSpace(safeEmpCode))
                    {
                        candidatePaths.Add($"/drivers/{safeEmpCode}/{autoNo}.pdf");
                    }

                    foreach (var remotePath in candidatePaths)
                    {
                        // Each remote path has its own try, so one failed existence check or
                        // delete does not stop the remaining paths.
                        try
                        {
                            bool exists = await ftpClient.FileExists(remotePath);
                            if (exists)
                            {
                                await ftpClient.DeleteFile(remotePath);
                                _logger.LogInformation("Deleted driver document from FTP {Path}", remotePath);
                            }
                        }
                        catch (Exception innerEx)
                        {
                            _logger.LogDebug(innerEx, "Error deleting FTP path {Path}", remotePath);
                        }
                    }

                    await ftpClient.Disconnect();
                }
                catch (Exception ftpEx)
                {
                    _logger.LogWarning(ftpEx, "Error connecting to FTP to delete document #{AutoNo}", autoNo);
                }
            }

            // 2. Delete from Local Disk
            var baseFolder = config?.basescanfolder;
            if (!string.IsNullOrWhiteSpace(baseFolder))
            {
                try
                {
                    baseFolder = baseFolder.Trim();
                    string ext = !string.IsNullOrWhiteSpace(cleanDisplay) ? Path.GetExtension(cleanDisplay) : ".pdf";
                    if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";

                    // The disk list has no per-driver subfolder entries; only files directly in
                    // the base folder are removed here.
                    var diskCandidates = new List<string>
                    {
                        Path.Combine(baseFolder, $"{autoNo}.pdf"),
                        Path.Combine(baseFolder, $"{autoNo}{ext}")
                    };
                    if (deleteAlias) diskCandidates.Add(Path.Combine(baseFolder, cleanDisplay));

                    // Unlike the FTP loop, disk deletes share one try, so the first failing delete
                    // skips the remaining candidates.
                    foreach (var diskPath in diskCandidates)
                    {
                        if (IsPathUnderRoot(diskPath, baseFolder) && File.Exists(diskPath))
                        {
                            File.Delete(diskPath);
                            _logger.LogInformation("Deleted driver document from disk {Path}", diskPath);
                        }
                    }
                }
                catch (Exception diskEx)
                {
                    _logger.LogWarning(diskEx, "Error deleting local disk file for document #{AutoNo}", autoNo);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in DeleteDriverDocumentAsync for AutoNo {AutoNo}", autoNo);
            return false;
        }
    }
}
