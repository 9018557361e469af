namespace Talnomex.Dashboard.Backend.Services;

public sealed record CustomerReportExportRow(int Rank, string CustomerCode, string CustomerName, int TotalClaims, decimal ClaimRatePercent, decimal TotalCa);
