using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Customer complaint figures per month, kept as snapshots in customer_complaint_metrics, which
/// the stored procedure sp_sync_customer_complaint_metrics rebuilds from customer_complaints (the
/// claims) and the DI invoices in audittrans (the invoice count and turnover).
/// </summary>
public class CustomerComplaintReportService
{
    private const string SyncProcedure = "sp_sync_customer_complaint_metrics";
    private static readonly string[] SyncTables = { "customer_complaints", "customer_complaint_metrics", "audittrans" };

    private readonly DbConnectionFactory _dbConnectionFactory;

    public CustomerComplaintReportService(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public Task<IReadOnlyList<CustomerInteractionTrendPointDto>> GetCustomerInteractionTrendAsync(CustomerInteractionTrendRequest request, CancellationToken cancellationToken)
    {
        int? from = request.DateFrom.HasValue ? request.DateFrom.Value.Year * 100 + request.DateFrom.Value.Month : null;
        int? to = request.DateTo.HasValue ? request.DateTo.Value.Year * 100 + request.DateTo.Value.Month : null;
        return RankAsync(from, to, request.StatusFilter, request.CustomerCode, cancellationToken);
    }

    /// <summary>Null when neither a month nor a year is given.</summary>
    public async Task<CustomerComplaintsComparisonResultDto?> CompareComplaintMetricsByCustomerAsync(CustomerComplaintsComparisonRequest request, CancellationToken cancellationToken)
    {
        if (!request.MonthKey.HasValue && !request.YearKey.HasValue) return null;

        var result = new CustomerComplaintsComparisonResultDto { MonthKey = request.MonthKey, YearKey = request.YearKey };
        if (request.MonthKey.HasValue)
            result.Month = await RankAsync(request.MonthKey, request.MonthKey, request.StatusFilter, request.CustomerCode, cancellationToken);
        if (request.YearKey.HasValue)
            result.Year = await RankAsync(request.YearKey * 100 + 1, request.YearKey * 100 + 12, request.StatusFilter, request.CustomerCode, cancellationToken);
        return result;
    }

    public async Task<CustomerComplaintSyncResultDto> SynchronizeCustomerComplaintMetricsAsync(CustomerComplaintSyncRequest request, CancellationToken cancellationToken)
    {
        if (!request.StartDate.HasValue || !request.EndDate.HasValue)
            throw new StoredProcedureValidationException("Start date and end date are required.");
        if (request.StartDate.Value.Date > request.EndDate.Value.Date)
            throw new StoredProcedureValidationException("Start date must not be after end date.");

        using var conn = _dbConnectionFactory.CreateConnection();
        var procedures = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_TYPE = 'PROCEDURE' AND ROUTINE_NAME = @Name;",
            new { Name = SyncProcedure }, cancellationToken: cancellationToken))).ToList();
        var tables = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT LOWER(TABLE_NAME) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) IN @Tables;",
            new { Tables = SyncTables }, cancellationToken: cancellationToken))).ToList();
        var missingProcedures = procedures.Count == 0 ? new List<string> { SyncProcedure } : new List<string>();
        var missingTables = SyncTables.Where(t => !tables.Contains(t)).ToList();
        if (missingProcedures.Count > 0 || missingTables.Count > 0)
            throw new StoredProcedureDependencyException("The complaint snapshot procedure or its tables are missing on this database.", missingProcedures, missingTables);

        var customerCode = string.IsNullOrWhiteSpace(request.CustomerCode) ? null : request.CustomerCode.Trim();
        await conn.ExecuteAsync(new CommandDefinition(
            $"CALL {SyncProcedure}(@StartDate, @EndDate, @CustomerCode);",
            new { StartDate = request.StartDate.Value.Date, EndDate = request.EndDate.Value.Date, CustomerCode = customerCode },
            cancellationToken: cancellationToken));

        int from = request.StartDate.Value.Year * 100 + request.StartDate.Value.Month;
        int to = request.EndDate.Value.Year * 100 + request.EndDate.Value.Month;
        var rows = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM customer_complaint_metrics WHERE month_key BETWEEN @From AND @To AND (@CustomerCode IS NULL OR customer_code = @CustomerCode);",
            new { From = from, To = to, CustomerCode = customerCode }, cancellationToken: cancellationToken));

        return new CustomerComplaintSyncResultDto
        {
            StartDate = request.StartDate.Value.Date,
            EndDate = request.EndDate.Value.Date,
            CustomerCode = customerCode,
            SnapshotRows = rows
        };
    }

    /// <summary>
    /// Sums the snapshots of the months from..to per customer, most claims first. The claim rate is
    /// claims per 100 invoices of the same months; the status filter holds ACTIVE and/or SUSPENDED.
    /// </summary>
    private async Task<IReadOnlyList<CustomerInteractionTrendPointDto>> RankAsync(int? from, int? to, IReadOnlyCollection<string>? statusFilter, string? customerCode, CancellationToken cancellationToken)
    {
        var statusClause = statusFilter is { Count: > 0 }
            ? "AND (CASE WHEN COALESCE(c.SUSPENDED, 'N') = 'Y' THEN 'SUSPENDED' ELSE 'ACTIVE' END) IN @Statuses"
            : "";
        using var conn = _dbConnectionFactory.CreateConnection();
        var rows = await conn.QueryAsync(new CommandDefinition($@"
                SELECT m.customer_code AS CustomerCode,
                       COALESCE(MAX(c.DEB_NAME), m.customer_code) AS CustomerName,
                       SUM(m.total_claims) AS TotalClaims,
                       SUM(m.invoice_count) AS InvoiceCount,
                       SUM(m.total_ca) AS TotalCa
                FROM customer_complaint_metrics m
                LEFT JOIN clients c ON TRIM(c.DEB_CODE) = m.customer_code
                WHERE (@From IS NULL OR m.month_key >= @From)
                  AND (@To IS NULL OR m.month_key <= @To)
                  AND (@CustomerCode IS NULL OR m.customer_code = @CustomerCode)
                  {statusClause}
                GROUP BY m.customer_code
                ORDER BY TotalClaims DESC, m.customer_code ASC;",
            new { From = from, To = to, CustomerCode = string.IsNullOrWhiteSpace(customerCode) ? null : customerCode.Trim(), Statuses = statusFilter },
            cancellationToken: cancellationToken));

        var result = new List<CustomerInteractionTrendPointDto>();
        foreach (var row in rows)
        {
            int claims = Convert.ToInt32(row.TotalClaims ?? 0);
            int invoices = Convert.ToInt32(row.InvoiceCount ?? 0);
            result.Add(new CustomerInteractionTrendPointDto
            {
                Rank = result.Count + 1,
                CustomerCode = Convert.ToString(row.CustomerCode) ?? "",
                CustomerName = Convert.ToString(row.CustomerName) ?? "",
                TotalClaims = claims,
                ClaimRatePercent = invoices > 0 ? Math.Round(claims * 100m / invoices, 2) : 0m,
                TotalCa = Math.Round(Convert.ToDecimal(row.TotalCa ?? 0m), 2)
            });
        }
        return result;
    }
}
