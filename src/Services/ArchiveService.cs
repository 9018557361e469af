/*
 * Holds the data used around archiving: the company's FTP settings, scan rows with their load
 * number and loaded date, a preview of what an archive run covers, and the progress of a running
 * archive job. Several classes pair a settable property with a read-only alias that returns it, so
 * both names always report the same value.
 */
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Repositories;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace Talnomex.Dashboard.Backend.Services;

public class CompanyFtpConfig
{
    public string? ftpserver { get; set; }
    public int? ftpport { get; set; }
    public string? ftpuser { get; set; }
    public string? ftppassword { get; set; }
    public string? basescanfolder { get; set; }
}

public class ScanItemToArchive
{
    public int AUTONO { get; set; }
    public int LOADCONNO { get; set; }
    public DateTime? loadeddate { get; set; }
}

public class ArchivePreviewDto
{
    public int TotalScans { get; set; }
    public int ScansEligible => TotalScans;
    public int TotalLoads { get; set; }
    public int LoadsLinked => TotalLoads;
    public DateTime? MinLoadedDate { get; set; }
    public DateTime? EarliestLoadedDate => MinLoadedDate;
    public DateTime? MaxLoadedDate { get; set; }
    public DateTime? LatestLoadedDate => MaxLoadedDate;
    public bool FtpConnected { get; set; }
    public string? FtpServer { get; set; }
    public int FtpPort { get; set; }
    public string? FtpStatusMessage { get; set; }
    public bool ArchiveFolderExists { get; set; }
}

// Status details for Archive running tasks
public class ArchiveJobStatus
{
    /// <summary>
    /// Reads IDLE until a job sets another status.
    /// </summary>
    public string Status { get; set; } = "IDLE";
    public bool IsRunning { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public DateTime? CutoffDate { get; set; }
    public int TotalFiles { get; set; }
    public int TotalCount => TotalFiles;
    public int ProcessedFiles { get; set; }
    public int ProcessedCount => ProcessedFiles;
    public int MovedFiles { get; set; }
    public int MovedCount => MovedFiles;
    public int SkippedFiles { get; set; }
    public int SkippedCount => SkippedFiles;
    public int FailedFiles { get; set; }
    public int FailedCount => FailedFiles;
    /// <summary>
    /// Processed over total as a percentage to one decimal: 37 of 120 gives 30.8, and a total of
    /// zero gives 0 rather than dividing by zero.
    /// </summary>
    public double PercentComplete => TotalFiles > 0 ? Math.Round(((double)ProcessedFiles / TotalFiles) * 100.0, 1) : 0;
    public List<string> RecentLogs { get; set; } = new();
    public string? CurrentFile { get; set; }
    public string? Message { get; set; }
}
