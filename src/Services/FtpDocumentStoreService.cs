/*
 * Provides shared helpers for a document store service. It maps numeric entity types to folder
 * names and reads FTP settings from the first companyinfo row, defaulting any missing values. It
 * also reduces caller-supplied names to a bare file name and builds a local path that must stay
 * inside a base folder. The constructor only stores its dependencies, and the error logger may be
 * null.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using FluentFTP;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FtpDocumentStoreService : IFtpDocumentStoreService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<FtpDocumentStoreService> _logger;
    private readonly IApiErrorLogger? _apiErrorLogger;

    public FtpDocumentStoreService(
        DbConnectionFactory dbConnectionFactory, 
        ILogger<FtpDocumentStoreService> logger,
        IApiErrorLogger? apiErrorLogger = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
        _apiErrorLogger = apiErrorLogger;
    }

    /// <summary>
    /// Maps EntityType numeric enum to the corresponding FTP/Local folder name.
    /// Folder per entity type: Loads, JobCards, Vehicles, Subs, Drivers, CheckLists
    /// </summary>
    private static string GetFolderNameForEntityType(int entityType)
    {
        // Any unmapped code, including 0 or a negative number, falls back to "uploads", so every
        // entity still gets a folder.
        return entityType switch
        {
            1 => "loads",       // EntityType.Load
            2 => "checklists",   // EntityType.CheckList
            3 => "drivers",      // EntityType.Driver
            4 => "jobcards",     // EntityType.JobCard
            5 => "subs",         // EntityType.Sub
            6 => "vehicles",     // EntityType.Vehicle
            _ => "uploads"
        };
    }

    private async Task<(string ftpServer, int ftpPort, string ftpUser, string ftpPassword, string baseFolder)> GetFtpConfigAsync(System.Data.IDbConnection connection)
    {
        // Query the companyinfo table
        var row = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT ftpserver, ftpport, ftpuser, ftppassword, basescanfolder FROM companyinfo LIMIT 1");

        string ftpServer = Convert.ToString(row?.ftpserver ?? "");
        // A null port column or a missing row yields the standard FTP port 21.
        int ftpPort = row?.ftpport != null ? Convert.ToInt32(row.ftpport) : 21;
        string ftpUser = Convert.ToString(row?.ftpuser ?? "");
        string ftpPassword = Convert.ToString(row?.ftppassword ?? "");
        string baseFolder = Convert.ToString(row?.basescanfolder ?? "");

        return (ftpServer, ftpPort, ftpUser, ftpPassword, baseFolder);
    }

    private static string SanitizeFileName(string rawName, string fallbackBase)
    {
        var candidate = string.IsNullOrWhiteSpace(rawName) ? fallbackBase : rawName.Trim();
        // Backslashes are turned into forward slashes first, so "a\b\x.pdf" reduces to "x.pdf" on
        // any operating system.
        var fileName = Path.GetFileName(candidate.Replace('\\', '/'));

        // Any name containing "..", even "report..pdf", is replaced by the fallback's file name.
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains(".."))
        {
            fileName = Path.GetFileName(fallbackBase.Replace('\\', '/'));
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = "document.pdf";
        }

        return fileName;
    }

    private static bool TryGetSafeLocalPath(string baseFolder, string subFolder, string fileName, out string fullTargetPath)
    {
        fullTargetPath = string.Empty;
        try
        {
            var safeFileName = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeFileName) || safeFileName.Contains(".."))
            {
                return false;
            }

            var rootPath = Path.GetFullPath(Path.Combine(baseFolder, subFolder));
            // The trailing separator keeps the StartsWith check exact, so root "/docs/loads"
            // cannot match "/docs/loadsX/file".
            if (!rootPath.EndsWith(Path.DirectorySeparatorChar))
            {
                rootPath += Path.DirectorySeparatorChar;
            }

            var combinedPath = Path.GetFullPath(Path.Combine(rootPath, safeFileName));
            if (!combinedPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            fullTargetPath = combinedPath;
            return true;
        }
        catch
        {
            // Any exception from resolving the path is reported as a failure instead of being
            // thrown.
            return false;
        }
    }
}
