/*
 * Serves one page of employee warnings, filtered and sorted, together with summary counts.
 * GetWarnings turns optional query values into SQL conditions and a single shared parameter set.
 * It first runs a count query over every matching row, then a page query that joins driver details
 * and a scanned-document record. Each row is mapped into an EmployeeWarning with derived activity
 * and days-to-expiry. Both queries use the same WHERE text and parameters, so the counts describe
 * the whole filtered set while Items holds only the requested page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class EmployeeWarningsController : ControllerBase
{
    /// <summary>
    /// Every filter is optional; when none is given the WHERE clause is empty and all warnings are
    /// counted and paged.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetWarnings(
        [FromQuery] string? search = null,
        [FromQuery] string? driverNo = null,
        [FromQuery] int? warningType = null,
        [FromQuery] string? status = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        [FromQuery] string? sortBy = "WARNINGDATE",
        [FromQuery] string? sortDirection = "DESC")
    {
        // Out-of-range paging values are corrected rather than rejected.
        if (page < 1) page = 1;
        // A pageSize of 0 or 600 both fall back to 25, not to the nearest limit.
        if (pageSize < 1 || pageSize > 500) pageSize = 25;
        // For example, page 3 with pageSize 25 gives offset 50, so rows 51 to 75 are returned.
        int offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();

        // Build dynamic WHERE clause
        var conditions = new List<string>();
        // This one parameter set is passed to both queries, so it must hold every name either
        // query references.
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term is wrapped in wildcards and reused for all nine columns. Because
            // WARNINGNO is cast to text, a search of "12" also matches warnings 112 and 120.
            string term = $"%{search.Trim()}%";
            conditions.Add(@"
                    (dw.DRIVERNO LIKE @Search 
                     OR dw.SHORTDESC LIKE @Search 
                     OR dw.MANAGER LIKE @Search 
                     OR dw.WITNESS LIKE @Search
                     OR d.FULLNAMES LIKE @Search
                     OR d.DRIVERNAMES LIKE @Search
                     OR d.DRIVERSURENAME LIKE @Search
                     OR d.DRIVERID LIKE @Search
                     OR CAST(dw.WARNINGNO AS CHAR) LIKE @Search)");
            parameters.Add("Search", term);
        }

        if (!string.IsNullOrWhiteSpace(driverNo))
        {
            // This is an exact match on the trimmed driver number, unlike the wildcard search
            // above.
            conditions.Add("dw.DRIVERNO = @DriverNo");
            parameters.Add("DriverNo", driverNo.Trim());
        }

        // A type of 0 or less is treated as no type filter.
        if (warningType.HasValue && warningType.Value > 0)
        {
            conditions.Add("dw.WARNINGTYPE = @WarningType");
            parameters.Add("WarningType", warningType.Value);
        }

        if (startDate.HasValue)
        {
            conditions.Add("dw.WARNINGDATE >= @StartDate");
            // Only the date part is compared, so any time of day sent by the caller is dropped.
            parameters.Add("StartDate", startDate.Value.Date);
        }

        if (endDate.HasValue)
        {
            conditions.Add("dw.WARNINGDATE <= @EndDate");
            parameters.Add("EndDate", endDate.Value.Date);
        }

        // Today is always added because the summary query refers to @Today even when no status
        // filter is set. The same value also drives the per-row activity check below, so counts
        // and flags agree.
        DateTime today = DateTime.Today;
        parameters.Add("Today", today);

        // Status filter (active = warning valid today / expired = warning has expired)
        if (string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
        {
            // A warning with no expiry date counts as active indefinitely.
            conditions.Add("(dw.EXPDATE IS NULL OR dw.EXPDATE >= @Today)");
        }
        else if (string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase))
        {
            conditions.Add("(dw.EXPDATE IS NOT NULL AND dw.EXPDATE < @Today)");
        }

        // Conditions are joined with AND, so each filter narrows the result further.
        string whereClause = conditions.Count > 0 
            ? "WHERE " + string.Join(" AND ", conditions) 
            : "";

        // Sorting validation and mapping
        string cleanSortBy = sortBy?.ToUpper() switch
        {
            "WARNINGNO" => "dw.WARNINGNO",
            "DRIVERNO" => "dw.DRIVERNO",
            "EMPLOYEENAME" => "EmployeeName",
            "WARNINGTYPE" => "dw.WARNINGTYPE",
            "OFFENCEDATE" => "dw.OFFENCEDATE",
            "EXPDATE" => "dw.EXPDATE",
            "MANAGER" => "dw.MANAGER",
            _ => "dw.WARNINGDATE"
        };
        // Anything other than "ASC" in any case, including null, sorts descending. Only fixed
        // column names and directions from these mappings are inserted into the SQL text; caller
        // text reaches the query only through parameters.
        string cleanSortDir = string.Equals(sortDirection, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

        // 1. Get Metrics and Summary Counts
        // Metrics are computed over the full filtered dataset (ignoring pagination but respecting filters)
        string summarySql = $@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COUNT(CASE WHEN dw.EXPDATE IS NULL OR dw.EXPDATE >= @Today THEN 1 END) AS ActiveCount,
                    COUNT(CASE WHEN dw.EXPDATE IS NOT NULL AND dw.EXPDATE < @Today THEN 1 END) AS ExpiredCount,
                    COUNT(CASE WHEN dw.WARNINGTYPE IN (3, 4) AND (dw.EXPDATE IS NULL OR dw.EXPDATE >= @Today) THEN 1 END) AS SeriousFinalCount
                FROM driverswarnings dw
                LEFT JOIN drivers d ON d.DRIVERNO = dw.DRIVERNO
                {whereClause};";

        // If the summary query returns no row, zero counts are used so the casts below still work.
        var summary = await connection.QueryFirstOrDefaultAsync(summarySql, parameters) ?? new { TotalCount = 0, ActiveCount = 0, ExpiredCount = 0, SeriousFinalCount = 0 };

        // 2. Get Paginated Data
        string dataSql = $@"
                SELECT 
                    dw.WARNINGNO AS WarningNo,
                    dw.DRIVERNO AS DriverNo,
                    dw.OFFENCEDATE AS OffenceDate,
                    dw.DETAILSOFFENCE AS RawDetails,
                    COALESCE(dw.WARNINGTYPE, 1) AS WarningType,
                    COALESCE(dw.WARNINGPERIOD, 3) AS WarningPeriod,
                    dw.EXPDATE AS ExpDate,
                    dw.MANAGER AS Manager,
                    dw.WARNINGDATE AS WarningDate,
                    dw.WITNESS AS Witness,
                    dw.SHORTDESC AS ShortDesc,
                    COALESCE(dw.REPRESENTATIVE, '') AS Representative,
                    COALESCE(dw.EMPLOYEERESPONSE, '') AS EmployeeResponse,
                    COALESCE(dw.EMPLOYEESIGNED, 'Signed') AS EmployeeSigned,
                    COALESCE(dw.APPEALRIGHTS, 'Y') AS AppealRights,
                    dw.CREATEDAT AS CreatedAt,
                    dw.UPDATEDAT AS UpdatedAt,
                    COALESCE(dw.CREATEDBY, '') AS CreatedBy,
                    COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) AS EmployeeName,
                    d.DRIVERSURENAME AS DriverSurname,
                    d.DRIVERNAMES AS DriverNames,
                    d.DRIVERID AS IdNo,
                    d.DRIVERCELL AS CellNumber,
                    COALESCE(d.CRNAME, '') AS CompanyName,
                    d.regno AS RegNo,
                    sd.AUTONO AS ScannedDocAutoNo,
                    sd.FILEDISPLAYNAME AS ScannedDocFileName,
                    sd.SCANDATE AS ScannedDocDate,
                    (CASE WHEN sd.AUTONO IS NOT NULL THEN 1 ELSE 0 END) AS HasScannedDoc
                FROM driverswarnings dw
                LEFT JOIN drivers d ON d.DRIVERNO = dw.DRIVERNO
                LEFT JOIN (
                    SELECT AUTONO, EMPCODE, LINKNO, FILEDISPLAYNAME, SCANDATE
                    FROM scancsdrivers
                    WHERE SCANTYPE = 10
                ) sd ON sd.EMPCODE = dw.DRIVERNO AND sd.LINKNO = dw.WARNINGNO
                {whereClause}
                ORDER BY {cleanSortBy} {cleanSortDir}, dw.WARNINGNO DESC
                LIMIT @PageSize OFFSET @Offset;";

        // The paging parameters are added after the summary query has run, so only the data query
        // receives them.
        parameters.Add("PageSize", pageSize);
        parameters.Add("Offset", offset);

        // Sorting adds WARNINGNO DESC as a tie-breaker, so rows with equal sort values keep a
        // fixed order from one page to the next.
        var data = await connection.QueryAsync(dataSql, parameters);

        var warnings = new List<EmployeeWarning>();

        foreach (dynamic row in data)
        {
            // Calculated fields
            int wType = (int)row.WarningType;
            // WarningType arrives already defaulted to 1 by COALESCE, so the cast to int is not
            // applied to a null.
            DateTime? exp = (DateTime?)row.ExpDate;
            // The activity rule here matches the SQL status filter: no expiry date, or an expiry
            // of today or later.
            bool isActive = !exp.HasValue || exp.Value.Date >= today;
            // For example, an expiry 10 days ahead gives 10, yesterday gives -1 and marks the
            // warning inactive, and no expiry gives 9999.
            int daysUntilExp = exp.HasValue ? (int)(exp.Value.Date - today).TotalDays : 9999;

            warnings.Add(new EmployeeWarning
            {
                WarningNo = (int)row.WarningNo,
                DriverNo = (string)row.DriverNo,
                OffenceDate = (DateTime)row.OffenceDate,
                DetailsOffence = ReadBlobString(row.RawDetails),
                WarningType = wType,
                WarningTypeLabel = GetWarningTypeLabel(wType),
                WarningPeriod = (int)row.WarningPeriod,
                ExpDate = exp,
                Manager = (string)row.Manager,
                WarningDate = (DateTime?)row.WarningDate,
                Witness = (string)row.Witness,
                ShortDesc = (string)row.ShortDesc,
                Representative = (string)row.Representative,
                EmployeeResponse = (string)row.EmployeeResponse,
                EmployeeSigned = (string)row.EmployeeSigned,
                AppealRights = (string)row.AppealRights,
                CreatedAt = (DateTime?)row.CreatedAt,
                UpdatedAt = (DateTime?)row.UpdatedAt,
                CreatedBy = (string)row.CreatedBy,
                EmployeeName = (string?)row.EmployeeName ?? (string?)row.DriverNo,
                DriverSurname = (string)row.DriverSurname,
                DriverNames = (string)row.DriverNames,
                IdNo = (string)row.IdNo,
                CellNumber = (string)row.CellNumber,
                CompanyName = (string)row.CompanyName,
                RegNo = (string)row.RegNo,
                IsActive = isActive,
                DaysUntilExpiry = daysUntilExp,
                ScannedDocAutoNo = (int?)row.ScannedDocAutoNo,
                ScannedDocFileName = (string?)row.ScannedDocFileName,
                ScannedDocDate = (DateTime?)row.ScannedDocDate,
                HasScannedDoc = (int)row.HasScannedDoc == 1
            });
        }

        // The counts come from the full filtered set, so TotalCount can exceed the number of
        // Items; a client can work out the page count from TotalCount and PageSize.
        var response = new EmployeeWarningsResponse
        {
            Items = warnings,
            TotalCount = (int)summary.TotalCount,
            ActiveCount = (int)summary.ActiveCount,
            ExpiredCount = (int)summary.ExpiredCount,
            SeriousFinalCount = (int)summary.SeriousFinalCount,
            Page = page,
            PageSize = pageSize
        };

        return Ok(response);
    }
}
