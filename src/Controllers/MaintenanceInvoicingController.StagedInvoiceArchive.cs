/*
 * Moves a staged supplier invoice scan into permanent storage. A staged token is reduced to
 * letters and digits and used to find the staged file, whose bytes are inserted as a row in
 * scancssuppliers. The new row id names mirror copies, which go to an optional FTP folder and a
 * local folder. The staging file is then deleted. A missing token or file, or a failed read or
 * insert, gives null rather than an exception; mirroring failures are only logged.
 */
using System.Data;
using Dapper;
using FluentFTP;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Constants;
using Talnomex.Dashboard.Backend.DbConnection;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// Returns the new scancssuppliers row id, or null when nothing was archived.
        /// </summary>
        private async Task<int?> ArchiveStagedSupplierInvoiceDocumentAsync(
            IDbConnection conn,
            string stagedToken,
            string? stagedFileName,
            string supplierCode,
            string tranNo,
            int? jobCardNo,
            string processMode)
        {
            if (string.IsNullOrWhiteSpace(stagedToken))
            {
                return null;
            }

            // Keeps only letters and digits, so " ab-12 " becomes "ab12". This leaves no path
            // separators or wildcards in the search pattern below. Fewer than 16 remaining
            // characters count as no token.
            var safeToken = new string(stagedToken.Trim().Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(safeToken) || safeToken.Length < 16)
            {
                return null;
            }

            try
            {
                var stagingProbeDir = GetSupplierScanStagingDirectory();
                // Matches the token with any extension, and the first file returned is used.
                var matchedFile = Directory.GetFiles(stagingProbeDir, $"{safeToken}.*").FirstOrDefault();
                // The Exists check covers a file removed between the listing and the read.
                if (string.IsNullOrWhiteSpace(matchedFile) || !System.IO.File.Exists(matchedFile))
                {
                    return null;
                }

                var fileBytes = await System.IO.File.ReadAllBytesAsync(matchedFile);
                // An empty staged file is treated as nothing to archive.
                if (fileBytes.Length == 0)
                {
                    return null;
                }

                var ext = Path.GetExtension(matchedFile);
                if (string.IsNullOrWhiteSpace(ext))
                {
                    // A file with no extension is treated as PDF for the content type and the
                    // mirror file names.
                    ext = ".pdf";
                }

                var contentType = GetMimeTypeFromExtension(ext);
                // Path.GetFileName drops any directory part of the supplied name. Without one,
                // tranNo "INV100" and ".pdf" give "INV100.pdf".
                var displayName = !string.IsNullOrWhiteSpace(stagedFileName)
                    ? Path.GetFileName(stagedFileName.Trim())
                    : $"{tranNo}{ext}";
                if (displayName.Length > 250)
                {
                    displayName = displayName[..250];
                }

                await EnsureScancsSuppliersTableAsync(conn, null);
                // The insert and LAST_INSERT_ID run in one command on the same connection, so the
                // id belongs to this row. The file bytes go into the FILENAME column, and SCANDATE
                // is today's date.
                var autoNo = await conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO scancssuppliers
                        (SCANTYPE, SUPPCODE, TRANNO, JOBCARDNO, PROCESSMODE, FILENAME, SCANDATE, FILEDISPLAYNAME, CONTENTTYPE)
                    VALUES
                        (1, @SuppCode, @TranNo, @JobCardNo, @ProcessMode, @FileBytes, CURDATE(), @DisplayName, @ContentType);
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        SuppCode = (supplierCode ?? string.Empty).Trim(),
                        TranNo = (tranNo ?? string.Empty).Trim(),
                        JobCardNo = jobCardNo,
                        ProcessMode = processMode,
                        FileBytes = fileBytes,
                        DisplayName = displayName,
                        ContentType = contentType
                    });

                // Optional FTP mirror for supplier invoice scans.
                try
                {
                    // Takes the first companyinfo row; with no row, ftpCfg is null and every
                    // setting below falls back.
                    var ftpCfg = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder FROM companyinfo LIMIT 1;");

                    string? ftpHost = ftpCfg?.ftpserver != null ? Convert.ToString(ftpCfg.ftpserver) : null;
                    string? ftpUser = ftpCfg?.ftpuser != null ? Convert.ToString(ftpCfg.ftpuser) : null;
                    // The password falls back to an empty string, while a missing host or user
                    // disables FTP.
                    string? ftpPass = ftpCfg?.ftppassword != null ? Convert.ToString(ftpCfg.ftppassword) : string.Empty;
                    // A port that is missing, zero or negative becomes 21.
                    int ftpPort = ftpCfg?.ftpport != null ? Convert.ToInt32(ftpCfg.ftpport) : 21;
                    if (ftpPort <= 0)
                    {
                        ftpPort = 21;
                    }

                    if (!string.IsNullOrWhiteSpace(ftpHost) && !string.IsNullOrWhiteSpace(ftpUser))
                    {
                        try
                        {
                            using var ftpClient = new AsyncFtpClient(ftpHost.Trim(), ftpUser.Trim(), ftpPass, ftpPort);
                            // Both timeouts are in milliseconds, giving 10 seconds each.
                            ftpClient.Config.ConnectTimeout = 10000;
                            ftpClient.Config.DataConnectionConnectTimeout = 10000;
                            await ftpClient.AutoConnect();

                            var remoteDir = "/suppliers";
                            var dirExists = await ftpClient.DirectoryExists(remoteDir);
                            if (!dirExists)
                            {
                                await ftpClient.CreateDirectory(remoteDir);
                            }

                            // Row 57 with ".PDF" gives "/suppliers/57.pdf"; an existing file of
                            // that name is overwritten.
                            var remoteFile = $"{remoteDir}/{autoNo}{ext.ToLowerInvariant()}";
                            await ftpClient.UploadBytes(fileBytes, remoteFile, FtpRemoteExists.Overwrite);
                            await ftpClient.Disconnect();
                        }
                        catch (Exception ftpEx)
                        {
                            // An FTP failure is only logged, and the local copy below is still
                            // written.
                            _logger.LogWarning(ftpEx,
                                "FTP upload failed for supplier invoice scan #{AutoNo} ({TranNo}). Saved in database & local disk.",
                                autoNo,
                                tranNo);
                        }
                    }

                    // basescanfolder sets the local root; when it is blank, uploads under the
                    // application directory is used.
                    string? localRoot = ftpCfg?.basescanfolder != null ? Convert.ToString(ftpCfg.basescanfolder) : null;
                    var uploadsRoot = !string.IsNullOrWhiteSpace(localRoot)
                        ? localRoot!.Trim()
                        : Path.Combine(AppContext.BaseDirectory, "uploads");
                    var localSuppliersDir = Path.Combine(uploadsRoot, "suppliers");
                    if (!Directory.Exists(localSuppliersDir))
                    {
                        Directory.CreateDirectory(localSuppliersDir);
                    }

                    var localFilePath = Path.Combine(localSuppliersDir, $"{autoNo}{ext.ToLowerInvariant()}");
                    await System.IO.File.WriteAllBytesAsync(localFilePath, fileBytes);
                }
                catch (Exception storageEx)
                {
                    // The database row already exists at this point, so storage errors are logged
                    // and autoNo is still returned.
                    _logger.LogWarning(storageEx,
                        "Secondary file storage warning for supplier invoice scan #{AutoNo}.",
                        autoNo);
                }

                // Remove staging file after archive.
                try
                {
                    // The staging file is deleted only after a successful insert. If deletion
                    // fails, the file stays in staging.
                    System.IO.File.Delete(matchedFile);
                }
                catch
                {
                    // ignore temp cleanup issues
                }

                return autoNo;
            }
            catch (Exception ex)
            {
                // This is reached when finding, reading or inserting fails; no row id is returned,
                // and the staging file is left in place.
                _logger.LogWarning(ex,
                    "Failed to archive staged supplier invoice document for {TranNo}.",
                    tranNo);
                return null;
            }
        }
    }
}
