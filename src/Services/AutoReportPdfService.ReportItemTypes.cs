/*
 * Holds helpers for the PDF report service: a report-id-to-threshold lookup, row types for
 * age-analysis and expiry items, a shared en-ZA culture, and a builder that adds one styled KPI
 * cell to a QuestPDF table.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using MySqlConnector;
using Dapper;
using Talnomex.Dashboard.Backend.DTOs.Reports;

namespace Talnomex.Dashboard.Backend.Services;

public partial class AutoReportPdfService : IAutoReportPdfService
{
    private static int GetReportThreshold(int reportId)
    {
        // Ids 0 to 5 map directly, so id 3 gives 0 and id 0 falls through to -1.
        if (reportId >= 0 && reportId <= 5)
        {
            return reportId switch
            {
                1 => 15,
                2 => 30,
                3 => 0,
                4 => 45,
                5 => 60,
                _ => -1
            };
        }
        // Larger ids use the remainder by 6 with a shifted order. For example, 9 % 6 = 3 gives 45,
        // unlike id 3. Multiples of 6 give -1, and so do negative ids, because C# yields a
        // negative remainder.
        int suffix = reportId % 6;
        return suffix switch
        {
            1 => 15,
            2 => 30,
            3 => 45,
            4 => 60,
            5 => 0,
            _ => -1
        };
    }
    /// <summary>
    /// Created once and shared by all instances of the service.
    /// </summary>
    private static readonly System.Globalization.CultureInfo ZaCulture = new System.Globalization.CultureInfo("en-ZA");

    private class AgeAnalysisLineItem
    {
        public int CategoryId { get; set; }
        public string? GroupDesc { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
        public int OverdueDays { get; set; }
        public decimal CurrentAmount { get; set; }
        public decimal ThirtyDays { get; set; }
        public decimal SixtyDays { get; set; }
        public decimal NinetyDays { get; set; }
        public decimal OneTwentyDays { get; set; }
        public decimal OneFiftyPlusDays { get; set; }
        public decimal TotalAuditedBalance { get; set; }
        public decimal UnallocatedAmount { get; set; }
        public decimal NetBalanceDue { get; set; }
    }

    private class AutoReportItem
    {
        public string Code { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public DateTime? ExpiryDate { get; set; }
        public int DaysRemaining { get; set; }
        public string DocumentRef { get; set; } = string.Empty;
    }

    /// <summary>
    /// Appends a single cell to the given table, with the label stacked over the value and both
    /// right-aligned. The highlight flag switches border, background and label colour from slate to
    /// indigo.
    /// </summary>
    private static void AddKpiCell(string label, string val, bool highlight, TableDescriptor kpi)
    {
        var bg = highlight ? "#eef2ff" : "#f8fafc";
        var border = highlight ? "#6366f1" : "#cbd5e1";
        kpi.Cell().Border(0.75f).BorderColor(border).Background(bg).Padding(4).Column(c =>
        {
            c.Item().AlignRight().Text(label).FontSize(6).Bold().FontColor(highlight ? "#4338ca" : "#475569");
            c.Item().AlignRight().Text(val).FontSize(7.5f).Bold().FontColor("#0f172a");
        });
    }
}
