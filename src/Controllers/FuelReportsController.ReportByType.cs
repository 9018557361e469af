using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelReportsController(IConfiguration config) : ControllerBase
{
    /// <summary>
    /// Provides a list of available report types for the dropdown.
    /// </summary>
    [HttpGet("report-types")]
    public IActionResult GetReportTypes()
    {
        var reportTypes = new[]
        {
            new { value = "employee_gallons", text = "Employee with Most Gallons Issued" }
        };

        return Ok(reportTypes);
    }

    /// <summary>
    /// Provides a list of available department types for the filter dropdown.
    /// </summary>
    [HttpGet("departments")]
    public async Task<IActionResult> GetDepartments()
    {
        const string sql = "SELECT Code as Value, Description as Text FROM admindef WHERE code1 = 'EMPTYPE' ORDER By Code";
        using var conn = new MySqlConnection(GetConn());
        var departments = await conn.QueryAsync(sql);

        return Ok(departments);
    }

    /// <summary>
    /// Gets the report data based on the selected report type and department.
    /// </summary>
    [HttpGet("report")]
    public async Task<IActionResult> GetReport(
        [FromQuery] int? employeeType,
        [FromQuery] string reportType,
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate)
    {
        // Both bounds are truncated to midnight, and a missing bound defaults to today, so
        // omitting both gives a single-day range.
        var start = (startDate ?? DateTime.Today).Date;
        var end = (endDate ?? DateTime.Today).Date;

        if (start > end) return BadRequest("Start date cannot be after end date.");
        // An empty report type returns an empty list rather than an error, after the date check
        // has already run.
        if (string.IsNullOrEmpty(reportType)) return Ok(new List<object>());

        // Dates and the employee type are passed as parameters rather than concatenated into the
        // SQL.
        var (sql, parameters) = BuildReportQuery(reportType, start, end, employeeType);
        using IDbConnection conn = new MySqlConnection(GetConn());
        var results = (await conn.QueryAsync(sql, parameters)).ToList();

        return Ok(results);
    }

    /// <summary>
    /// The SQL and parameters of one report type of GetReportTypes. employee_gallons ranks the
    /// employees by the fuel issued to them in the range, optionally of one employee type.
    /// </summary>
    private static (string Sql, object Parameters) BuildReportQuery(string reportType, DateTime start, DateTime end, int? employeeType)
    {
        switch (reportType)
        {
            case "employee_gallons":
                var sql = @"
                    SELECT dr.DRIVERNO AS EmployeeNo,
                           COALESCE(NULLIF(TRIM(dr.FULLNAMES), ''), CONCAT(dr.DRIVERNAMES, ' ', dr.DRIVERSURENAME)) AS EmployeeName,
                           COUNT(d.ODERNO) AS Issues,
                           SUM(d.ORDERLITER) AS Gallons
                    FROM dieseltrans d
                    INNER JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    WHERE d.CANCELORDER != 'Y' AND d.ORDERDATE >= @Start AND d.ORDERDATE <= @End";
                if (employeeType.HasValue) sql += " AND dr.EMPLOYEETYPE = @EmployeeType";
                sql += " GROUP BY dr.DRIVERNO, EmployeeName ORDER BY Gallons DESC";
                return (sql, new { Start = start, End = end, EmployeeType = employeeType });
            default:
                throw new ArgumentOutOfRangeException(nameof(reportType), reportType, "Unknown report type.");
        }
    }

    /// <summary>
    /// Determines the appropriate connection string by checking database availability.
    /// Falls back to local container if Talnomex is unreachable.
    /// </summary>
    private string GetConn()
    {
        var talnomexConn = config.GetConnectionString("Talnomex")!;
        var localConn = config.GetConnectionString("LocalFallback")!;

        try
        {
            // A one-second connect timeout bounds the probe, so an unreachable main database
            // delays each request by about a second before falling back, instead of waiting for
            // the default timeout.
            using var conn = new MySqlConnection(talnomexConn + ";ConnectionTimeout=1");
            conn.Open();
            return talnomexConn;
        }
        catch
        {
            // Any failure to open, not only a timeout, selects the fallback; the probe connection
            // is disposed either way.
            return localConn;
        }
    }
}
