/*
 * Stores, fetches and removes scanned load documents across an FTP server, local disk folders and,
 * for reads only, a database table. Each public method first reads connection settings from the
 * first companyinfo row. When a server and user are set, it works against the /loads tree over
 * FTP, then against a base folder taken from basescanfolder or from an uploads folder under the
 * application directory. Uploads write the same bytes under several names: a number-based
 * canonical name, a base-folder copy and a display-name alias. Downloads probe an ordered list of
 * those names and stop at the first non-empty file, so the naming rules in upload, download and
 * delete must change together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using FluentFTP;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public class LoadDocumentStorageService : ILoadDocumentStorageService
{
    /// <summary>
    /// Used to open a fresh connection in every public method except
    /// UploadLoadDocumentWithConnectionAsync, which works on the caller's connection and does not
    /// dispose it.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<LoadDocumentStorageService> _logger;

    public LoadDocumentStorageService(DbConnectionFactory dbConnectionFactory, ILogger<LoadDocumentStorageService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Opens and disposes its own connection and delegates all the work to the overload below; use
    /// that overload when the caller already has an open connection to reuse.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadLoadDocumentAsync(int autoNo, int loadConNo, string displayName, byte[] fileBytes)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        return await UploadLoadDocumentWithConnectionAsync(connection, autoNo, loadConNo, displayName, fileBytes);
    }

    /// <summary>
    /// Returns true when at least one store, FTP or local disk, received the file. Returns false on
    /// null or empty bytes, when both stores failed, or on an unexpected error such as the settings
    /// query throwing.
    /// </summary>
    public async Task<bool> UploadLoadDocumentWithConnectionAsync(IDbConnection connection, int autoNo, int loadConNo, string displayName, byte[] fileBytes)
    {
        // Rejected before any query or I/O, so no zero-length file is ever written to either
        // store.
        if (fileBytes == null || fileBytes.Length == 0)
        {
            _logger.LogWarning("UploadLoadDocumentWithConnectionAsync: fileBytes is null or empty for AutoNo {AutoNo}, LoadCon #{LoadConNo}", autoNo, loadConNo);
            return false;
        }

        try
        {
            // Null when companyinfo has no rows; FTP is then skipped and only the local uploads
            // folder is written.
            var config = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(
                @"SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder, usenewscan FROM companyinfo LIMIT 1;");

            // The extension comes from the display name, so "scan.jpg" gives ".jpg", and a name
            // without one falls back to ".pdf". Only local file names use it; FTP names always end
            // in ".pdf".
            string ext = Path.GetExtension(displayName);
            bool ftpOk = false;
            if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";

            // 1. FTP Upload Path Setup
            if (config != null && !string.IsNullOrWhiteSpace(config.ftpserver) && !string.IsNullOrWhiteSpace(config.ftpuser))
            {
                try
                {
                    string host = config.ftpserver.Trim();
                    // A missing or non-positive port becomes 21, so a stored 0 connects on 21.
                    int port = config.ftpport ?? 21;
                    if (port <= 0) port = 21;
                    string user = config.ftpuser.Trim();
                    string pass = config.ftppassword ?? string.Empty;

                    using var ftpClient = new AsyncFtpClient(host, user, pass, port);
                    // Both connect timeouts are 10 seconds here, while download and delete use 8
                    // seconds.
                    ftpClient.Config.ConnectTimeout = 10000;
                    ftpClient.Config.DataConnectionConnectTimeout = 10000;
                    await ftpClient.AutoConnect();

                    // Ensure /loads/ directory exists on the FTP server
                    if (!await ftpClient.DirectoryExists("/loads"))
                    {
                        await ftpClient.CreateDirectory("/loads");
                    }

                    // Canonical file path: "/loads/{AUTONO}.pdf"
                    string remoteCanonicalPath = $"/loads/{autoNo}.pdf";
                    // Overwrite lets a re-upload for the same AutoNo replace the earlier file. For
                    // AutoNo 57 and "scan.jpg", the FTP name is still /loads/57.pdf.
                    await ftpClient.UploadBytes(fileBytes, remoteCanonicalPath, FtpRemoteExists.Overwrite);

                    // Also save under its exact display filename if provided & different
                    string cleanDisplay = Path.GetFileName(displayName).Trim();
                    // The alias is skipped when it matches the canonical name regardless of case,
                    // e.g. "57.PDF" for AutoNo 57, to avoid a second identical upload.
                    if (!string.IsNullOrWhiteSpace(cleanDisplay) && !string.Equals(cleanDisplay, $"{autoNo}.pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string remoteAliasPath = "/loads/" + cleanDisplay;
                            await ftpClient.UploadBytes(fileBytes, remoteAliasPath, FtpRemoteExists.Overwrite);
                        }
                        catch (Exception ex)
                        {
                            // An alias failure is only logged at debug level and leaves ftpOk
                            // unaffected, because the canonical copy is already on the server.
                            _logger.LogDebug(ex, "Could not upload secondary alias {DisplayPath} to FTP", cleanDisplay);
                        }
                    }

                    await ftpClient.Disconnect();
                    _logger.LogInformation("Successfully uploaded load scan #{AutoNo} (Load #{LoadConNo}) to FTP {RemotePath}", autoNo, loadConNo, remoteCanonicalPath);
                    // Reached only after the canonical upload and disconnect succeed; any
                    // exception in this block leaves ftpOk false and falls through to the disk
                    // write.
                    ftpOk = true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "FTP upload failed for load document #{AutoNo}. File saved to local disk cache.", autoNo);
                }
            }

            // 2. Local Disk Mirror / Fallback
            string? baseFolder = config?.basescanfolder;
            // The trimmed basescanfolder is used when set, otherwise <app base>/uploads. The disk
            // write runs even after a successful FTP upload, so the disk mirrors the server.
            string effectiveBaseFolder = !string.IsNullOrWhiteSpace(baseFolder)
                ? baseFolder.Trim()
                : Path.Combine(AppContext.BaseDirectory, "uploads");

            try
            {
                // A. Canonical local path: effectiveBaseFolder/loads/{AUTONO}.pdf
                string loadsDir = Path.Combine(effectiveBaseFolder, "loads");
                if (!Directory.Exists(loadsDir))
                {
                    Directory.CreateDirectory(loadsDir);
                }
                // The local canonical name keeps the display extension: AutoNo 57 with "scan.jpg"
                // gives loads/57.jpg, while FTP holds 57.pdf.
                string localCanonicalPath = Path.Combine(loadsDir, $"{autoNo}{ext}");
                await File.WriteAllBytesAsync(localCanonicalPath, fileBytes);

                // B. Configured base folder local path parity: basescanfolder/{AUTONO}.pdf
                if (!string.IsNullOrWhiteSpace(baseFolder))
                {
                    // This copy is written only when basescanfolder is configured, never in the
                    // fallback uploads folder.
                    string localParityPath = Path.Combine(effectiveBaseFolder, $"{autoNo}{ext}");
                    await File.WriteAllBytesAsync(localParityPath, fileBytes);
                }

                // C. Display alias path parity: effectiveBaseFolder/loads/{DisplayName}
                if (!string.IsNullOrWhiteSpace(displayName) && !string.Equals(displayName, $"{autoNo}{ext}", StringComparison.OrdinalIgnoreCase))
                {
                    // The comparison above uses the raw display name, but the file is written
                    // under its file-name part only.
                    string localAliasPath = Path.Combine(loadsDir, Path.GetFileName(displayName));
                    await File.WriteAllBytesAsync(localAliasPath, fileBytes);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Local disk write failed for load document #{AutoNo}", autoNo);
                // All three disk writes share one try, so a failure stops the remaining writes but
                // keeps those already done. The method then returns false only if FTP also failed.
                if (!ftpOk) return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Reached mainly when the settings query or path handling throws. Store-level failures
            // are caught inside and never arrive here.
            _logger.LogError(ex, "Unexpected error in UploadLoadDocumentAsync for AutoNo {AutoNo}, Load #{LoadConNo}", autoNo, loadConNo);
            return false;
        }
    }

    /// <summary>
    /// Tries FTP, then local disk, then the database, and runs each stage only while no non-empty
    /// bytes have been found. Failures in those three stages are logged and swallowed so the next
    /// stage still runs. The result is null when every stage comes up empty.
    /// </summary>
    public async Task<byte[]?> DownloadLoadDocumentAsync(int autoNo, int loadConNo, string displayName, string archived)
    {
        byte[]? fileBytes = null;
        using var connection = _dbConnectionFactory.CreateConnection();
        // This query sits outside any try, so a database error propagates to the caller, unlike in
        // upload and delete.
        var config = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(
            @"SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder, usenewscan FROM companyinfo LIMIT 1;");

        // 1. Download from FTP
        if (config != null && !string.IsNullOrWhiteSpace(config.ftpserver) && !string.IsNullOrWhiteSpace(config.ftpuser))
        {
            try
            {
                string host = config.ftpserver.Trim();
                int port = config.ftpport ?? 21;
                if (port <= 0) port = 21;
                string user = config.ftpuser.Trim();
                string pass = config.ftppassword ?? string.Empty;

                using var ftpClient = new AsyncFtpClient(host, user, pass, port);
                ftpClient.Config.ConnectTimeout = 8000;
                ftpClient.Config.DataConnectionConnectTimeout = 8000;
                await ftpClient.AutoConnect();

                // Order decides which copy wins. For AutoNo 57, load 12, archived "Y" and
                // "scan.pdf", the probes are /loads/archive/57.pdf, /loads/57.pdf,
                // /loads/archive/57.pdf, /loads/scan.pdf, /loads/12.pdf, /loads/archive/12.pdf.
                // Only "Y", in any case, puts the archive path first.
                var pathsToCheck = new List<string>();
                // 1. Actual active archived status path
                if (string.Equals(archived, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    pathsToCheck.Add($"/loads/archive/{autoNo}.pdf");
                }
                // 2. Canonical active path
                pathsToCheck.Add($"/loads/{autoNo}.pdf");
                // 3. Fallback opposite directories for recovery
                pathsToCheck.Add($"/loads/archive/{autoNo}.pdf");

                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    string cleanDisplay = Path.GetFileName(displayName).Trim();
                    pathsToCheck.Add("/loads/" + cleanDisplay);
                }
                // Names built from loadConNo are probed only for positive load numbers.
                if (loadConNo > 0)
                {
                    pathsToCheck.Add($"/loads/{loadConNo}.pdf");
                    pathsToCheck.Add($"/loads/archive/{loadConNo}.pdf");
                }

                foreach (var path in pathsToCheck)
                {
                    if (await ftpClient.FileExists(path))
                    {
                        // An existing but empty file does not stop the loop. fileBytes may keep
                        // that empty array, which the disk stage treats as missing by checking
                        // Length.
                        fileBytes = await ftpClient.DownloadBytes(path, CancellationToken.None);
                        if (fileBytes != null && fileBytes.Length > 0)
                        {
                            _logger.LogInformation(
                                "Downloaded load scan #{AutoNo} (Load #{LoadConNo}) from FTP path {Path} ({Bytes} bytes)",
                                autoNo, loadConNo, path, fileBytes.Length);
                            break;
                        }
                    }
                }

                // Skipped when an exception is thrown; the using declaration still disposes the
                // client.
                await ftpClient.Disconnect();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not stream load document #{AutoNo} from FTP server", autoNo);
            }
        }

        // 2. Try Local Disk fallback
        if (fileBytes == null || fileBytes.Length == 0)
        {
            try
            {
                // Mirrors upload's local naming, so a file uploaded as "scan.jpg" for AutoNo 57 is
                // found at loads/57.jpg. An empty display name gives ".pdf".
                string ext = !string.IsNullOrWhiteSpace(displayName) ? Path.GetExtension(displayName) : ".pdf";
                if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";

                var diskPathsToCheck = new List<string>();
                // Configured base-folder paths are probed first. The application uploads folder is
                // always probed afterwards, which covers uploads made while no base folder was
                // configured.
                if (!string.IsNullOrWhiteSpace(config?.basescanfolder))
                {
                    string b = config.basescanfolder.Trim();
                    diskPathsToCheck.Add(Path.Combine(b, "loads", $"{autoNo}.pdf"));
                    diskPathsToCheck.Add(Path.Combine(b, $"{autoNo}.pdf"));
                    diskPathsToCheck.Add(Path.Combine(b, "loads", "archive", $"{autoNo}.pdf"));
                    diskPathsToCheck.Add(Path.Combine(b, "loads", $"{autoNo}{ext}"));
                    diskPathsToCheck.Add(Path.Combine(b, $"{autoNo}{ext}"));
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        diskPathsToCheck.Add(Path.Combine(b, "loads", Path.GetFileName(displayName)));
                        diskPathsToCheck.Add(Path.Combine(b, Path.GetFileName(displayName)));
                    }
                    if (loadConNo > 0)
                    {
                        diskPathsToCheck.Add(Path.Combine(b, "loads", $"{loadConNo}.pdf"));
                        diskPathsToCheck.Add(Path.Combine(b, $"{loadConNo}.pdf"));
                    }
                }

                string businessUploadFolder = Path.Combine(AppContext.BaseDirectory, "uploads", "loads");
                diskPathsToCheck.Add(Path.Combine(businessUploadFolder, $"{autoNo}.pdf"));
                diskPathsToCheck.Add(Path.Combine(businessUploadFolder, $"{autoNo}{ext}"));
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    diskPathsToCheck.Add(Path.Combine(businessUploadFolder, Path.GetFileName(displayName)));
                }

                // The first existing non-empty file wins; an empty file is skipped and the search
                // continues.
                foreach (var path in diskPathsToCheck)
                {
                    if (System.IO.File.Exists(path))
                    {
                        fileBytes = await System.IO.File.ReadAllBytesAsync(path);
                        if (fileBytes != null && fileBytes.Length > 0)
                        {
                            _logger.LogInformation("Read load scan #{AutoNo} from local disk {DiskPath}", autoNo, path);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading load document #{AutoNo} from disk", autoNo);
            }
        }

        // 3. Last resort: MySQL legacy BLOB
        if (fileBytes == null || fileBytes.Length == 0)
        {
            try
            {
                // Reads the FILENAME column of the matching scancsloads row as raw bytes. The
                // result is null when there is no row, and any query error keeps fileBytes
                // unchanged.
                var dbFile = await connection.QueryFirstOrDefaultAsync<byte[]?>(
                    "SELECT FILENAME FROM scancsloads WHERE AUTONO = @AutoNo LIMIT 1;",
                    new { AutoNo = autoNo });

                if (dbFile != null && dbFile.Length > 0)
                {
                    fileBytes = dbFile;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not read FILENAME BLOB fallback from scancsloads for #{AutoNo}", autoNo);
            }
        }

        return fileBytes;
    }

    /// <summary>
    /// Removes the document from FTP, then from local disk. Failures in either step are only logged
    /// as warnings, so the method returns true even when they happen, and false only on an
    /// unexpected error such as the settings query failing. The scancsloads row itself is not
    /// touched.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> DeleteLoadDocumentAsync(int autoNo, int loadConNo, string displayName)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var config = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(
                @"SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder FROM companyinfo LIMIT 1;");

            // 1. FTP Deletion
            if (config != null && !string.IsNullOrWhiteSpace(config.ftpserver) && !string.IsNullOrWhiteSpace(config.ftpuser))
            {
                try
                {
                    string host = config.ftpserver.Trim();
                    int port = config.ftpport ?? 21;
                    if (port <= 0) port = 21;
                    string user = config.ftpuser.Trim();
                    string pass = config.ftppassword ?? string.Empty;

                    // Built from the same settings and port defaulting as upload, with 8-second
                    // timeouts.
                    using var ftpClient = new AsyncFtpClient(host, user, pass, port);
                    ftpClient.Config.ConnectTimeout = 8000;
                    ftpClient.Config.DataConnectionConnectTimeout = 8000;
                    await ftpClient.AutoConnect();

                    // Delete canonical path on FTP
                    string canonicalPath = $"/loads/{autoNo}.pdf";
                    if (await ftpClient.FileExists(canonicalPath))
                    {
                        await ftpClient.DeleteFile(canonicalPath);
                    }

                    // Delete archived path on FTP
                    string archivePath = $"/loads/archive/{autoNo}.pdf";
                    if (await ftpClient.FileExists(archivePath))
                    {
                        await ftpClient.DeleteFile(archivePath);
                    }

                    // Also delete alias path on FTP if display name is provided
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        string cleanDisplay = Path.GetFileName(displayName).Trim();
                        string displayPath = "/loads/" + cleanDisplay;
                        if (await ftpClient.FileExists(displayPath))
                        {
                            await ftpClient.DeleteFile(displayPath);
                        }
                    }

                    await ftpClient.Disconnect();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "FTP delete warning for load document #{AutoNo}", autoNo);
                }
            }

            // 2. Local Disk Deletion
            string b = !string.IsNullOrWhiteSpace(config?.basescanfolder)
                ? config.basescanfolder.Trim()
                : Path.Combine(AppContext.BaseDirectory, "uploads");
            {
                try
                {
                    // An empty display name yields an empty extension, which falls back to ".pdf".
                    string ext = Path.GetExtension(displayName);
                    if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";
                    // When ext is ".pdf", entries repeat: loads/57.pdf and 57.pdf appear twice.
                    // The File.Exists check turns the second attempt into a no-op.
                    var localPaths = new List<string>
                    {
                        Path.Combine(b, "loads", $"{autoNo}.pdf"),
                        Path.Combine(b, $"{autoNo}.pdf"),
                        Path.Combine(b, "loads", "archive", $"{autoNo}.pdf"),
                        Path.Combine(b, "loads", $"{autoNo}{ext}"),
                        Path.Combine(b, $"{autoNo}{ext}")
                    };
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        localPaths.Add(Path.Combine(b, "loads", Path.GetFileName(displayName)));
                    }

                    // One failing delete aborts the rest of the list, because the catch is outside
                    // the loop.
                    foreach (var path in localPaths)
                    {
                        if (System.IO.File.Exists(path))
                        {
                            System.IO.File.Delete(path);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Local disk delete warning for load document #{AutoNo}", autoNo);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete load document #{AutoNo} from storage", autoNo);
            return false;
        }
    }

    /// <summary>
    /// Synchronous. It finds every scancsloads row for the load and blocks on the async delete for
    /// each document, ignoring the bool results. A null FILEDISPLAYNAME becomes "", which skips
    /// alias deletion.
    /// </summary>
    public void Delete(int loadConNo)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var docs = connection.Query(
            "SELECT AUTONO, FILEDISPLAYNAME FROM scancsloads WHERE LOADCONNO = @LoadConNo",
            new { LoadConNo = loadConNo });
        foreach (var doc in docs)
        {
            DeleteLoadDocumentAsync(Convert.ToInt32(doc.AUTONO), loadConNo, (string?)doc.FILEDISPLAYNAME ?? "").GetAwaiter().GetResult();
        }
    }
}
