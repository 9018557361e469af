/*
 * Holds a database connection factory and logger and sets the QuestPDF licence on construction.
 * Static helpers decide whether a company code means all companies, format amounts as plain
 * numbers or rand currency in invariant culture, and step back or label YYYYMM period integers.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

public partial class AutoReportPdfService : IAutoReportPdfService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<AutoReportPdfService> _logger;

    /// <summary>
    /// The licence is a process-wide static setting, so each new instance assigns it again.
    /// </summary>
    public AutoReportPdfService(DbConnectionFactory dbConnectionFactory, ILogger<AutoReportPdfService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
        
        // Configure QuestPDF license (Community by default for open source/internal apps)
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// After trimming, "ALL" in any letter case or "*" counts as all companies, as do null and
    /// blank codes.
    /// </summary>
    private static bool IsAllCompaniesScope(string? companyCode)
    {
        if (string.IsNullOrWhiteSpace(companyCode)) return true;
        var trimmed = companyCode.Trim();
        return trimmed.Equals("ALL", StringComparison.OrdinalIgnoreCase) || trimmed == "*";
    }

    private static string FormatNumber(decimal val)
    {
        return val.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatCurrency(decimal val)
    {
        // Amounts between -0.001 and zero print with no minus sign, so -0.0004 gives "R 0.00".
        bool isNeg = val < -0.001m;
        string absVal = Math.Abs(val).ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
        return isNeg ? $"-R {absVal}" : $"R {absVal}";
    }

    private static int GetPriorPeriod(int currentPeriod, int monthsBack)
    {
        // Convert YYYYMM to DateTime, add negative months, convert back
        if (currentPeriod >= 190000 && currentPeriod <= 210000)
        {
            int year = currentPeriod / 100;
            int month = currentPeriod % 100;
            if (month >= 1 && month <= 12)
            {
                // For example, 202401 with monthsBack 2 becomes January 2024 minus two months,
                // which is November 2023, returned as 202311.
                var date = new DateTime(year, month, 1).AddMonths(-monthsBack);
                return date.Year * 100 + date.Month;
            }
        }
        return currentPeriod - monthsBack; // Naive fallback
    }

    private static string FormatPeriodLabel(int period)
    {
        if (period < 190000 || period > 210000) return period.ToString();
        int year = period / 100;
        int month = period % 100;
        if (month >= 1 && month <= 12)
        {
            var date = new DateTime(year, month, 1);
            // 202403 gives "2024/03 - March 2024 (202403)", with the month name in the current
            // culture.
            return $"{year}/{month:D2} - {date:MMMM yyyy} ({period})";
        }
        return period.ToString();
    }
}
