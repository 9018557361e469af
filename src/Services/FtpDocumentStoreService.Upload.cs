/*
 * Stores an uploaded PDF for one entity in up to three places, in a fixed order: a row in the scan
 * table chosen by entityType, a file under a local base folder, and a file on an FTP server. The
 * database insert runs first and is the only step whose failure ends the upload. The FTP settings
 * and local base folder are read through the same connection afterwards, so that connection stays
 * open until the end of the method. The target folder and the file name are worked out once and
 * shared by the local and FTP copies.
 */
using System.Data;
using System.Net;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Interfaces;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// FTP Document Store Service
/// Copies already-rendered PDF bytes to remote FTP server under structured folders.
/// </summary>
public partial class FtpDocumentStoreService : IFtpDocumentStoreService
{
    /// <summary>
    /// Saves the PDF to the scan table for entityType, then writes it to the local scan folder and
    /// sends it over FTP. A failed database insert returns Success = false; a failed local or FTP
    /// copy is only logged.
    /// </summary>
    public async Task<DocumentFileResponse> UploadDocumentAsync(
        string entityKey,
        int entityType,
        string fileName,
        byte[] fileBytes,
        string displayName)
    {
        // Null or empty input returns Success = false; nothing is written anywhere.
        if (fileBytes == null || fileBytes.Length == 0)
        {
            return new DocumentFileResponse { Success = false, Message = "Cannot upload empty file." };
        }

        // The connection is created before the try so the finally block can dispose it on every
        // path, including the early database-failure return.
        var connection = _dbConnectionFactory.CreateConnection();
        try
        {
            var folder = GetFolderNameForEntityType(entityType);
            var entityLabel = SanitizeFileName(entityKey, "entity");
            // The sanitized entity key goes into the second argument, so the default name is built
            // from the key, not from fileName.
            var targetFileName = SanitizeFileName(fileName, $"{entityLabel}.pdf");
            // The check ignores case, so a sanitized name of scan.PDF is kept as is, while invoice
            // becomes invoice.pdf.
            if (!targetFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                targetFileName += ".pdf";
            }

            // A blank display name falls back to the target file name; otherwise any directory
            // part is dropped, so " reports/a.pdf " is stored as a.pdf.
            var fileDisplayName = string.IsNullOrWhiteSpace(displayName) ? targetFileName : Path.GetFileName(displayName.Trim());

            // ---- 1. Persist to SCANCSxxx tables ----
            try
            {
                // DateTime.Today is the local date at midnight, so uploads from the same day share
                // one SCANDATE.
                DateTime scanDate = DateTime.Today;
                // An entityType other than 1, 3, 5 or 6 matches no case, so nothing is inserted
                // but the local and FTP steps still run.
                switch (entityType)
                {
                    case 1: // SCANCSLOADS
                        // A key that is not an integer skips the insert without any error, and the
                        // method goes on to report success.
                        if (int.TryParse(entityKey, out int loadKey))
                        {
                            await connection.ExecuteAsync(@"
                            INSERT INTO SCANCSLOADS (SCANTYPE, LOADCONNO, FILENAME, SCANDATE, FILEDISPLAYNAME)
                            VALUES (@ScanType, @LoadConNo, @FileNameBytes, @ScanDate, @DisplayName)",
                                new { ScanType = entityType, LoadConNo = loadKey, FileNameBytes = fileBytes, ScanDate = scanDate, DisplayName = fileDisplayName });
                        }
                        break;

                    case 3: // SCANCSDRIVERS
                        // Unlike the load case, the raw entityKey string is stored as EMPCODE and
                        // LINKNO is fixed at 0; the subcontractor and vehicle cases below work the
                        // same way.
                        await connection.ExecuteAsync(@"
                            INSERT INTO SCANCSDRIVERS (SCANTYPE, EMPCODE, LINKNO, FILENAME, SCANDATE, FILEDISPLAYNAME)
                            VALUES (@ScanType, @EmpCode, 0, @FileNameBytes, @ScanDate, @DisplayName)",
                            new { ScanType = entityType, EmpCode = entityKey, FileNameBytes = fileBytes, ScanDate = scanDate, DisplayName = fileDisplayName });
                        break;

                    case 5: // SCANCSSUBS
                        await connection.ExecuteAsync(@"
                            INSERT INTO SCANCSSUBS (SCANTYPE, SUBCODE, LINKNO, FILENAME, SCANDATE, FILEDISPLAYNAME)
                            VALUES (@ScanType, @SubCode, 0, @FileNameBytes, @ScanDate, @DisplayName)",
                            new { ScanType = entityType, SubCode = entityKey, FileNameBytes = fileBytes, ScanDate = scanDate, DisplayName = fileDisplayName });
                        break;

                    case 6: // SCANCSVEHICLES
                        await connection.ExecuteAsync(@"
                            INSERT INTO SCANCSVEHICLES (SCANTYPE, REGNO, LINKNO, FILENAME, SCANDATE, FILEDISPLAYNAME)
                            VALUES (@ScanType, @RegNo, 0, @FileNameBytes, @ScanDate, @DisplayName)",
                            new { ScanType = entityType, RegNo = entityKey, FileNameBytes = fileBytes, ScanDate = scanDate, DisplayName = fileDisplayName });
                        break;
                }
            }
            catch (Exception dbEx)
            {
                // A database failure ends the upload with Success = false; no local or FTP copy is
                // written.
                _logger.LogError(dbEx, "Error saving document attachment to DB for entityKey {EntityKey}", entityKey);
                return new DocumentFileResponse { Success = false, Message = "Document could not be saved to the database." };
            }

            // ---- 2. Write to local scan folder + FTP transfers ----
            var (server, port, user, password, baseFolder) = await GetFtpConfigAsync(connection);

            // 2a. Write to local scan folder if BaseFolder is configured
            if (!string.IsNullOrWhiteSpace(baseFolder))
            {
                // When TryGetSafeLocalPath returns false, the local copy is skipped without any
                // log entry.
                if (TryGetSafeLocalPath(baseFolder, folder, targetFileName, out string localPath))
                {
                    try
                    {
                        // The parent folder is created first because WriteAllBytesAsync will not
                        // create missing directories.
                        string? parentDir = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                        {
                            Directory.CreateDirectory(parentDir);
                        }
                        await File.WriteAllBytesAsync(localPath, fileBytes);
                    }
                    catch (Exception localEx)
                    {
                        _logger.LogWarning(localEx, "Failed writing local scan folder file at baseFolder {BaseFolder}", baseFolder);
                    }
                }
            }

            // 2b. Sync to remote FTP server
            if (!string.IsNullOrWhiteSpace(server))
            {
                try
                {
                    var uri = $"ftp://{server}:{port}/{folder}/{targetFileName}";
                    var request = (FtpWebRequest)WebRequest.Create(uri);
                    request.Method = WebRequestMethods.Ftp.UploadFile;
                    // Without a configured user, no credentials are set on the request.
                    if (!string.IsNullOrWhiteSpace(user))
                    {
                        request.Credentials = new NetworkCredential(user, password);
                    }
                    request.UseBinary = true;
                    // KeepAlive false closes the FTP control connection once this single transfer
                    // is done.
                    request.KeepAlive = false;

                    // All the bytes are written in one call, the stream is disposed when the block
                    // ends, and no FTP response is read here.
                    using (Stream requestStream = await request.GetRequestStreamAsync())
                    {
                        await requestStream.WriteAsync(fileBytes, 0, fileBytes.Length);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "FTP document upload warning to server {Server}", server);
                }
            }

            // Success is true whenever the database step did not throw, even if no row was
            // inserted or the local or FTP copy failed.
            return new DocumentFileResponse
            {
                Success = true,
                Message = "Document uploaded and persisted successfully",
                FileName = targetFileName,
                ContentType = "application/pdf",
                FileBytes = fileBytes,
                Base64Data = Convert.ToBase64String(fileBytes)
            };
        }
        finally
        {
            // The null-conditional call handles a factory that returned null.
            connection?.Dispose();
        }
    }
}
