/*
 * Finds a PDF for a key and entity type by trying three sources in turn and returning the first
 * hit: the newest BLOB row in a per-entity scan table, then a file under the configured local scan
 * folder, then an FTP download. Each success carries the raw bytes plus a Base64 copy of them.
 * Errors from the database or FTP steps are logged as warnings and the next source is tried. If
 * nothing yields a file, a failure response naming the expected file is returned.
 */
using System.Net;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Persistence;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FtpDocumentStoreService : IFtpDocumentStoreService
{
    public async Task<DocumentFileResponse> DownloadDocumentAsync(string fileNo, int entityType)
    {
        // One connection serves both the BLOB query and the FTP config read, and is disposed when
        // the method returns.
        using var connection = _dbConnectionFactory.CreateConnection();

        var folder = GetFolderNameForEntityType(entityType);
        var targetFileName = SanitizeFileName(fileNo, "document");
        // If sanitizing leaves "123", the expected name becomes "123.pdf", while "scan.PDF" is
        // kept as is because the check ignores case.
        var expectedFileName = targetFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? targetFileName
            : $"{targetFileName}.pdf";

        try
        {
            byte[]? dbBytes = null;
            // Starts as the expected file name and is replaced only when the matched row has a
            // non-null FILEDISPLAYNAME.
            var displayName = expectedFileName;

            // Only entity types 1, 3, 5 and 6 map to a scan table; any other type leaves dbBytes
            // null and goes straight to the file sources.
            switch (entityType)
            {
                case 1:
                {
                    // Loads are keyed by an integer, so a non-numeric fileNo skips the database
                    // for this type.
                    if (int.TryParse(fileNo, out var loadNo))
                    {
                        // Ordering by AUTONO descending with LIMIT 1 picks the most recently added
                        // scan row for the key.
                        var result = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT FILENAME, FILEDISPLAYNAME FROM SCANCSLOADS WHERE LOADCONNO = @LoadNo ORDER BY AUTONO DESC LIMIT 1",
                            new { LoadNo = loadNo });

                        if (result is not null)
                        {
                            // The as-cast gives null when the column does not hold a byte array,
                            // which makes the code fall through to the file sources.
                            dbBytes = result.FILENAME as byte[];
                            if (result.FILEDISPLAYNAME is not null)
                                displayName = Convert.ToString(result.FILEDISPLAYNAME);
                        }
                    }
                }
                break;

                case 3:
                {
                    var result = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT FILENAME, FILEDISPLAYNAME FROM SCANCSDRIVERS WHERE EMPCODE = @EmpCode ORDER BY AUTONO DESC LIMIT 1",
                        new { EmpCode = fileNo });

                    if (result is not null)
                    {
                        dbBytes = result.FILENAME as byte[];
                        if (result.FILEDISPLAYNAME is not null)
                            displayName = Convert.ToString(result.FILEDISPLAYNAME);
                    }
                }
                break;

                case 5:
                {
                    var result = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT FILENAME, FILEDISPLAYNAME FROM SCANCSSUBS WHERE SUBCODE = @SubCode ORDER BY AUTONO DESC LIMIT 1",
                        new { SubCode = fileNo });

                    if (result is not null)
                    {
                        dbBytes = result.FILENAME as byte[];
                        if (result.FILEDISPLAYNAME is not null)
                            displayName = Convert.ToString(result.FILEDISPLAYNAME);
                    }
                }
                break;

                case 6:
                {
                    var result = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT FILENAME, FILEDISPLAYNAME FROM SCANCSVEHICLES WHERE REGNO = @RegNo ORDER BY AUTONO DESC LIMIT 1",
                        new { RegNo = fileNo });

                    if (result is not null)
                    {
                        dbBytes = result.FILENAME as byte[];
                        if (result.FILEDISPLAYNAME is not null)
                            displayName = Convert.ToString(result.FILEDISPLAYNAME);
                    }
                }
                break;
            }

            // A null or zero-length BLOB counts as not found.
            if (dbBytes is { Length: > 0 })
            {
                return new DocumentFileResponse
                {
                    Success = true,
                    Message = "Document retrieved from database",
                    FileName = displayName,
                    ContentType = "application/pdf",
                    FileBytes = dbBytes,
                    Base64Data = Convert.ToBase64String(dbBytes)
                };
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed so that the local folder and FTP server are still tried.
            _logger.LogWarning(ex, "DB BLOB document lookup warning for fileNo {FileNo}", fileNo);
        }

        var (server, port, username, password, localFolderPath) = await GetFtpConfigAsync(connection);

        // The local folder is used only when it is configured, the combined path passes
        // TryGetSafeLocalPath, and the file exists there.
        if (!string.IsNullOrWhiteSpace(localFolderPath)
            && TryGetSafeLocalPath(localFolderPath, folder, expectedFileName, out var localFilePath)
            && File.Exists(localFilePath))
        {
            var fileBytes = await File.ReadAllBytesAsync(localFilePath);

            return new DocumentFileResponse
            {
                Success = true,
                Message = "Document retrieved from local scan folder",
                FileName = expectedFileName,
                ContentType = "application/pdf",
                FileBytes = fileBytes,
                Base64Data = Convert.ToBase64String(fileBytes)
            };
        }

        if (!string.IsNullOrWhiteSpace(server))
        {
            try
            {
                // Only the file name is escaped, so "a b.pdf" becomes "a%20b.pdf"; the folder and
                // server are inserted as they are.
                var ftpUri = $"ftp://{server}:{port}/{folder}/{Uri.EscapeDataString(expectedFileName)}";
                var request = (FtpWebRequest)WebRequest.Create(ftpUri);
                request.Method = WebRequestMethods.Ftp.DownloadFile;

                // Credentials are attached only when a user name is configured.
                if (!string.IsNullOrWhiteSpace(username))
                    request.Credentials = new NetworkCredential(username, password);

                request.UseBinary = true;
                // Not keeping the connection alive closes it once this single download finishes.
                request.KeepAlive = false;

                using var ftpResponse = (FtpWebResponse)await request.GetResponseAsync();
                await using var responseStream = ftpResponse.GetResponseStream();
                await using var memoryStream = new MemoryStream();

                // The whole file is buffered in memory before it is converted to an array and to
                // Base64.
                await responseStream.CopyToAsync(memoryStream);
                var fileBytes = memoryStream.ToArray();

                return new DocumentFileResponse
                {
                    Success = true,
                    Message = "Document downloaded successfully from FTP server",
                    FileName = expectedFileName,
                    ContentType = "application/pdf",
                    FileBytes = fileBytes,
                    Base64Data = Convert.ToBase64String(fileBytes)
                };
            }
            catch (Exception ex)
            {
                // Any failure here, including the server reporting the file as missing, ends in
                // the not-found result below.
                _logger.LogWarning(ex, "FTP document download failed for fileNo {FileNo} at server {Server}", fileNo, server);
            }
        }

        // Only Success and Message are set here, so the file name, content type and byte fields
        // keep their defaults.
        return new DocumentFileResponse
        {
            Success = false,
            Message = $"Document '{expectedFileName}' not found on FTP server, local scan directory, or database."
        };
    }
}
