/*
 * Handles an HTTP PUT that rewrites one driverswarnings row identified by the route number. The
 * request is validated first. The row's existence is checked next. Then the driver's other
 * still-active warnings are aggregated to block a lower warning type. Only after that are the
 * derived dates and normalised text written in a single UPDATE. The row read before the change is
 * passed to the audit service together with the request once the write completes.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeWarningsController : ControllerBase
    {
        /// <summary>
        /// Updates an existing disciplinary warning record.
        /// Enforces the Disciplinary Progressive Rule (No downgrading warning level).
        /// </summary>
        [HttpPut("{warningNo}")]
        public async Task<IActionResult> UpdateEmployeeWarning(int warningNo, [FromBody] UpdateEmployeeWarningRequest request)
        {
            // Each check below returns 400 with a message before any database work is done.
            if (request == null)
                return BadRequest(new { Message = "Invalid request payload." });

            if (string.IsNullOrWhiteSpace(request.DriverNo))
                return BadRequest(new { Message = "Employee / Driver Number is required." });

            if (string.IsNullOrWhiteSpace(request.ShortDesc))
                return BadRequest(new { Message = "Short Description of offence is required." });

            if (string.IsNullOrWhiteSpace(request.DetailsOffence))
                return BadRequest(new { Message = "Details of offence are required." });

            // Types outside 1 to 4 are rejected here, so the later level comparison only sees
            // values in that range.
            if (request.WarningType < 1 || request.WarningType > 4)
                return BadRequest(new { Message = "Valid Warning Type is required." });

            // The connection is disposed when the method returns, and every query below runs on it
            // in sequence.
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Check if the target warning record exists
            var existingRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT WARNINGNO, DRIVERNO, WARNINGTYPE, EXPDATE FROM driverswarnings WHERE WARNINGNO = @WarningNo",
                new { WarningNo = warningNo });

            // Returning here means no update and no audit entry is made for an unknown number.
            if (existingRecord == null)
                return NotFound(new { Message = $"Warning #{warningNo} was not found." });

            // 2. Disciplinary Progressive Rule
            var warningDate = request.WarningDate != default ? request.WarningDate.Date : DateTime.Today;

            // Aggregates this driver's other warnings whose expiry is null or on or after the
            // warning date, excluding this record so it cannot block itself. COALESCE makes
            // HighestType 0 when nothing matches. The driver number comes from the request, so
            // reassigning a warning to another driver is checked against that driver's warnings.
            var activeWarning = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT COALESCE(MAX(WARNINGTYPE), 0) AS HighestType, MAX(EXPDATE) AS MaxExp
                FROM driverswarnings
                WHERE DRIVERNO = @DriverNo
                  AND WARNINGNO != @WarningNo
                  AND (EXPDATE IS NULL OR EXPDATE >= @WarningDate);",
                new
                {
                    DriverNo = request.DriverNo.Trim(),
                    WarningNo = warningNo,
                    WarningDate = warningDate
                });

            int existingActiveType = 0;
            if (activeWarning != null)
                existingActiveType = (int)activeWarning.HighestType;

            // For example, an active type 3 rejects a request of 2 but accepts 3 or 4, and with no
            // active warnings any valid type passes.
            if (existingActiveType > 0 && request.WarningType < existingActiveType)
            {
                return BadRequest(new
                {
                    Message = $"Disciplinary Progressive Rule Violation: Cannot update to a warning level lower than active warning level ({GetWarningTypeLabel(existingActiveType)})."
                });
            }

            // An explicit expiry wins. Otherwise the expiry is the warning date plus WarningPeriod
            // months, using three months when the period is zero or negative, while WARNINGPERIOD
            // itself stores the raw request value.
            var expDateValue = request.ExpDate.HasValue && request.ExpDate.Value != default(DateTime)
                ? request.ExpDate.Value.Date
                : warningDate.AddMonths(request.WarningPeriod > 0 ? request.WarningPeriod : 3);

            // A missing offence date falls back to the warning date, which itself falls back to
            // today.
            var offenceDateValue = request.OffenceDate != default ? request.OffenceDate.Date : warningDate;

            // The offence details are sent as a UTF-8 byte array parameter rather than a string.
            byte[] detailsBytes = Encoding.UTF8.GetBytes(request.DetailsOffence.Trim());

            var updateSql = @"
                UPDATE driverswarnings SET
                    DRIVERNO = @DriverNo,
                    OFFENCEDATE = @OffenceDate,
                    DETAILSOFFENCE = @DetailsOffence,
                    WARNINGTYPE = @WarningType,
                    WARNINGPERIOD = @WarningPeriod,
                    EXPDATE = @ExpDate,
                    MANAGER = @Manager,
                    WARNINGDATE = @WarningDate,
                    WITNESS = @Witness,
                    SHORTDESC = @ShortDesc,
                    REPRESENTATIVE = @Representative,
                    EMPLOYEERESPONSE = @EmployeeResponse,
                    EMPLOYEESIGNED = @EmployeeSigned,
                    APPEALRIGHTS = @AppealRights,
                    UPDATEDAT = NOW()
                WHERE WARNINGNO = @WarningNo;";

            // Optional text fields are trimmed and stored as empty strings when null, ShortDesc is
            // upper-cased, and a blank EmployeeSigned or AppealRights becomes "Signed" or "Y".
            await conn.ExecuteAsync(updateSql, new
            {
                WarningNo = warningNo,
                DriverNo = request.DriverNo.Trim(),
                OffenceDate = offenceDateValue,
                DetailsOffence = detailsBytes,
                WarningType = request.WarningType,
                WarningPeriod = request.WarningPeriod,
                ExpDate = expDateValue,
                Manager = request.Manager?.Trim() ?? string.Empty,
                WarningDate = warningDate,
                Witness = request.Witness?.Trim() ?? string.Empty,
                ShortDesc = request.ShortDesc.Trim().ToUpper(),
                Representative = request.Representative?.Trim() ?? string.Empty,
                EmployeeResponse = request.EmployeeResponse?.Trim() ?? string.Empty,
                EmployeeSigned = string.IsNullOrWhiteSpace(request.EmployeeSigned) ? "Signed" : request.EmployeeSigned.Trim(),
                AppealRights = string.IsNullOrWhiteSpace(request.AppealRights) ? "Y" : request.AppealRights.Trim()
            });

            // Runs only after the UPDATE call returns, receiving the row as read before the change
            // alongside the raw request.
            await _auditService.LogAsync(
                "driverswarnings",
                warningNo.ToString(),
                "UPDATE",
                HttpContext,
                existingRecord,
                request,
                $"Updated Warning #{warningNo} for {request.DriverNo.Trim()}"
            );

            // Success is reported once the update and audit calls complete without throwing.
            return Ok(new { Message = $"Warning #{warningNo} updated successfully." });
        }
    }
}
