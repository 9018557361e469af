/*
 * Builds the lookup payload for the variable cost per tonnage report: the company name and code
 * from a companyinfo row, the vehicle groups that are not suspended and have a non-blank
 * description, and load statistics for each group from loadcons rows that are not cancelled.
 * Groups and statistics come from two separate queries and are joined in memory by group code, so
 * a group with no matching loads gets a zero count and null dates. Any exception becomes a 500
 * response that carries its message.
 */
using System.Collections.Concurrent;
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using QuestPDF.Helpers;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class VariableCostPerTonnageReportController : ControllerBase
{
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            using var connection = _dbFactory.CreateConnection();

            // With no companyinfo row, company is null and the fallbacks on the next two lines
            // apply.
            dynamic company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"SELECT COMPANYNAME, COALESCE(LOADCONPREFIX, '') AS CompanyCode FROM companyinfo LIMIT 1");
            string companyName = Convert.ToString(company?.COMPANYNAME)?.Trim() ?? "Transport Operations";
            string transporterCode = Convert.ToString(company?.CompanyCode)?.Trim() ?? "";

            var rawGroups = (await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        vg.CODE AS Code,
                        TRIM(COALESCE(vg.DESCRIPTION, CONCAT('Group ', vg.CODE))) AS Description
                    FROM vehgroups vg
                    WHERE COALESCE(vg.SUSPENDED, 'N') != 'Y'
                      AND vg.DESCRIPTION IS NOT NULL
                      AND TRIM(vg.DESCRIPTION) <> ''
                    ORDER BY vg.DESCRIPTION ASC")).ToList();
            // The effective date is LOADEDDATE when it is on or after 2000-01-01, otherwise
            // ALLOCATEDDATE; only loads with either date from 2020 onward are counted, and group
            // codes of 0 or below are skipped.
            var stats = (await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        l.VEHGROUP AS GroupCode,
                        COUNT(*) AS LoadCount,
                        MIN(CASE WHEN l.LOADEDDATE >= '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END) AS MinLoadDate,
                        MAX(CASE WHEN l.LOADEDDATE >= '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END) AS MaxLoadDate
                    FROM loadcons l
                    WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                      AND l.VEHGROUP > 0
                      AND (l.LOADEDDATE >= '2020-01-01' OR l.ALLOCATEDDATE >= '2020-01-01')
                    GROUP BY l.VEHGROUP")).ToList();
            // Keyed by integer group code so each vehgroups row can find its statistics; GROUP BY
            // yields one row per code.
            var statsByGroup = stats.ToDictionary(s => Convert.ToInt32(s.GroupCode), s => (object)s);

            var groups = rawGroups.Select(g =>
            {
                int code = Convert.ToInt32(g.Code);
                string description = Convert.ToString(g.Description)?.Trim() ?? $"Group {code}";
                statsByGroup.TryGetValue(code, out var sObj);
                dynamic? s = sObj;
                // The as-casts give null when the column is not a DateTime, and the date strings
                // then stay null.
                DateTime? minD = s?.MinLoadDate as DateTime?;
                DateTime? maxD = s?.MaxLoadDate as DateTime?;
                int loadCount = s is null ? 0 : Convert.ToInt32(s.LoadCount ?? 0);

                var (reportTitle, reportVersion) = ResolveReportHeaderForGroup(code, description);
                return new OperationalGroupLookupDto
                {
                    Code = code,
                    Description = description,
                    LoadCount = loadCount,
                    MinLoadDate = minD?.ToString("yyyy-MM-dd"),
                    MaxLoadDate = maxD?.ToString("yyyy-MM-dd"),
                    ReportTitle = reportTitle,
                    ReportVersion = reportVersion
                };
            }).ToList();

            // Picks the first group in description order that has loads, otherwise the first
            // group; for example A with 0 loads and B with 12 gives B, and an empty list gives a
            // default code of 0.
            var defaultGroup = groups.FirstOrDefault(g => g.LoadCount > 0) ?? groups.FirstOrDefault();

            return Ok(new
            {
                CompanyName = companyName,
                TransporterCode = transporterCode,
                Currency = "South African Rands",
                DefaultGroupCode = defaultGroup?.Code ?? 0,
                OperationalGroups = groups
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new
            {
                Message = "Failed to load Variable Cost per Tonnage lookups.",
                Details = ex.Message
            });
        }
    }
}
