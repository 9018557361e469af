namespace Talnomex.Dashboard.Backend.Services;

public sealed record CustomerReportExportData(
    string? Title,
    string? Intro,
    DateTime? DateFrom,
    string? PeriodRange,
    string? MonthInteractionsFilter,
    string? YearInteractionsFilter,
    IReadOnlyList<CustomerReportExportRow> Rows);
