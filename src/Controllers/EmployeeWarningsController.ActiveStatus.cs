/*
 * Serves a read-only endpoint that reports a driver's current warning standing. It validates the
 * driver number, looks up a display name, and loads every warning whose expiry is absent or not
 * yet past. It then turns the rows into summaries while tracking the highest warning type and that
 * warning's expiry. The lowest allowed type for a next warning is derived from that highest type,
 * and everything is returned in one status object.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeWarningsController : ControllerBase
    {
        [HttpGet("active-status/{driverNo}")]
        public async Task<IActionResult> GetEmployeeActiveStatus(string driverNo)
        {
            // Null, empty or whitespace-only input is rejected before a connection is opened;
            // every later use of the value is trimmed.
            if (string.IsNullOrWhiteSpace(driverNo))
            {
                return BadRequest(new { message = "Driver number is required." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // The date has no time part, so a warning whose expiry equals today still counts as
            // active under the >= test below.
            var today = DateTime.Today;

            // Fetch the full employee name
            const string empQuery = @"
                SELECT COALESCE(NULLIF(TRIM(FULLNAMES), ''), CONCAT(TRIM(COALESCE(DRIVERNAMES, '')), ' ', TRIM(COALESCE(DRIVERSURENAME, ''))))
                FROM drivers WHERE DRIVERNO = @DriverNo LIMIT 1";
            // A null result (no matching drivers row) makes the response fall back to the trimmed
            // driver number as the name.
            var empName = await connection.ExecuteScalarAsync<string>(empQuery, new { DriverNo = driverNo.Trim() });

            // Fetch all warnings that have no expiry date or whose expiry date hasn't passed
            const string warningsQuery = @"
                SELECT 
                    WARNINGNO AS WarningNo,
                    WARNINGDATE AS WarningDate,
                    OFFENCEDATE AS OffenceDate,
                    COALESCE(WARNINGTYPE, 1) AS WarningType,
                    COALESCE(SHORTDESC, '') AS ShortDesc,
                    EXPDATE AS ExpDate,
                    COALESCE(WARNINGPERIOD, 3) AS WarningPeriod,
                    MANAGER AS Manager
                FROM driverswarnings
                WHERE DRIVERNO = @DriverNo
                  AND (EXPDATE IS NULL OR EXPDATE >= @Today)
                ORDER BY WARNINGTYPE DESC, WARNINGDATE DESC";

            var rows = (await connection.QueryAsync(warningsQuery, new { DriverNo = driverNo.Trim(), Today = today })).ToList();

            var activeWarnings = new List<EmployeeWarningSummaryDto>();
            var highestType = 0;
            DateTime? highestExpiryDate = null;

            foreach (var row in rows)
            {
                // The query turns a missing type into 1, so this cast always sees a value.
                var typeValue = (int)row.WarningType;
                // Rows arrive sorted by type, then newest date first, and only a strictly greater
                // type replaces the tracked one. With types 3, 3 and 2, the first row's expiry is
                // kept.
                if (typeValue > highestType)
                {
                    highestType = typeValue;
                    highestExpiryDate = (DateTime?)row.ExpDate;
                }

                activeWarnings.Add(new EmployeeWarningSummaryDto
                {
                    WarningNo = (int)row.WarningNo,
                    WarningDate = (DateTime)row.WarningDate,
                    OffenceDate = (DateTime)row.OffenceDate,
                    WarningType = typeValue,
                    WarningTypeLabel = GetWarningTypeLabel(typeValue),
                    ShortDesc = (string)row.ShortDesc,
                    ExpDate = (DateTime?)row.ExpDate,
                    WarningPeriod = (int)row.WarningPeriod,
                    Manager = (string)row.Manager
                });
            }

            // With no active warnings, highestType stays 0 and the minimum becomes 1; a highest
            // type of 2 gives a minimum of 2.
            var minAllowed = highestType > 0 ? highestType : 1;

            return Ok(new EmployeeWarningActiveStatusDto
            {
                DriverNo = driverNo.Trim(),
                EmployeeName = empName ?? driverNo.Trim(),
                ActiveWarningsCount = activeWarnings.Count,
                HighestActiveWarningType = highestType,
                HighestActiveWarningLabel = highestType > 0 ? GetWarningTypeLabel(highestType) : "None (Clear Record)",
                HighestActiveWarningExpiry = highestExpiryDate,
                MinAllowedWarningType = minAllowed,
                ActiveWarnings = activeWarnings
            });
        }
    }
}
