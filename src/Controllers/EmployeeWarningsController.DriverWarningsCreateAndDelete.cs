/*
 * Serves a driver's warning list, issues new disciplinary warnings and refuses deletion. The list
 * route hands a trimmed driver number to GetWarnings. Creation validates the payload and defaults
 * the warning period. It then uses one connection to confirm the driver exists and to read the
 * highest warning type still active on the warning date. It rejects any request below that level,
 * computes the expiry, inserts the row and gets back the generated number. Finally it writes an
 * audit entry and answers 201 pointing at GetWarning. Deletion returns 403 without touching the
 * database.
 */
using System.Data;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class EmployeeWarningsController : ControllerBase
{
    /// <summary>
    /// Gets all disciplinary warnings for a specific employee.
    /// </summary>
    [HttpGet("driver/{driverNo}")]
    public async Task<IActionResult> GetWarningsForDriver(string driverNo)
    {
        if (string.IsNullOrWhiteSpace(driverNo))
        {
            return BadRequest(new { message = "Driver number is required." });
        }

        // Trimming means a number sent with surrounding spaces still matches the driver. The
        // remaining arguments are fixed literals, so callers of this route cannot change them.
        return await GetWarnings(null, driverNo.Trim(), null, null, null, null, 1, 100, "WARNINGDATE", "DESC");
    }

    /// <summary>
    /// Issues a new disciplinary warning (Verbal, Written, Final, or Serious) for an employee.
    /// Enforces progressive rule checks and automated expiry calculation based on warning scheme periods.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateWarning([FromBody] CreateEmployeeWarningRequest request)
    {
        if (request == null)
        {
            return BadRequest(new { message = "Invalid request payload." });
        }

        if (string.IsNullOrWhiteSpace(request.DriverNo))
        {
            return BadRequest(new { message = "Employee / Driver Number is required." });
        }

        if (string.IsNullOrWhiteSpace(request.ShortDesc))
        {
            return BadRequest(new { message = "Short Description of offence is required." });
        }

        if (string.IsNullOrWhiteSpace(request.DetailsOffence))
        {
            return BadRequest(new { message = "Details of offence are required." });
        }

        // Only 1 to 4 is accepted, and the numbers rise with severity. The progressive check below
        // depends on that order when it compares levels with plain integer comparisons.
        if (request.WarningType < 1 || request.WarningType > 4)
        {
            return BadRequest(new { message = "Valid Warning Type (1=Verbal, 2=Written, 3=Final, 4=Serious) is required." });
        }

        // Default warning period in months if not provided
        if (request.WarningPeriod <= 0)
        {
            // Zero and negative periods are both replaced. For example, a Written warning (type 2)
            // sent with period 0 gets 6 months, while types 3 and 4 both fall to the 12-month arm.
            request.WarningPeriod = request.WarningType switch
            {
                1 => 3,  // Verbal: 3 months
                2 => 6,  // Written: 6 months
                _ => 12  // Final & Serious: 12 months
            };
        }

        // The same connection serves the existence check, the active-warning lookup and the
        // insert, and it is disposed when the method returns. These are separate commands with no
        // transaction around them.
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Verify driver / employee exists
        const string driverValidationSql = "SELECT COUNT(*) FROM drivers WHERE DRIVERNO = @DriverNo";
        var driverExists = await connection.ExecuteScalarAsync<int>(driverValidationSql, new { DriverNo = request.DriverNo.Trim() });
        if (driverExists == 0)
        {
            return BadRequest(new { message = $"Employee / Driver code '{request.DriverNo}' does not exist in the system." });
        }

        // 2. Progressive Rule Validation
        var effectiveWarningDate = request.WarningDate == default ? DateTime.Today : request.WarningDate.Date;
        
        // A warning counts as active when it has no expiry or expires on or after the effective
        // warning date. The aggregate always yields one row. With no active rows, COALESCE turns
        // HighestType into 0 and MaxExp comes back null.
        const string activeWarningsSql = @"
                SELECT COALESCE(MAX(WARNINGTYPE), 0) AS HighestType, MAX(EXPDATE) AS MaxExp
                FROM driverswarnings
                WHERE DRIVERNO = @DriverNo
                  AND (EXPDATE IS NULL OR EXPDATE >= @WarningDate);";

        var activeWarnings = await connection.QueryFirstOrDefaultAsync<dynamic>(activeWarningsSql, new 
        { 
            DriverNo = request.DriverNo.Trim(), 
            WarningDate = effectiveWarningDate 
        });

        // The query returns dynamic columns, so they are cast explicitly. A 0 here means there is
        // nothing to block.
        int highestActiveType = activeWarnings != null ? (int)activeWarnings.HighestType : 0;
        DateTime? maxActiveExpiryDate = activeWarnings != null ? (DateTime?)activeWarnings.MaxExp : null;

        // Equal or higher levels pass, while a lower one is refused. For example, with an active
        // Final (3), a Written (2) request is rejected, but another Final or a Serious (4) is
        // allowed.
        if (highestActiveType > 0 && request.WarningType < highestActiveType)
        {
            string activeLabel = GetWarningTypeLabel(highestActiveType);
            // MaxExp is the latest expiry among all active warnings. That may belong to a
            // different warning than the highest-level one.
            string expiryLabel = maxActiveExpiryDate.HasValue ? maxActiveExpiryDate.Value.ToString("yyyy-MM-dd") : "active";
            
            return BadRequest(new 
            { 
                message = $"Disciplinary Progressive Rule Violation: This employee currently has an active {activeLabel} (Level {highestActiveType}) expiring on {expiryLabel}. Statutory progressive discipline does not permit issuing a lower warning ({GetWarningTypeLabel(request.WarningType)} - Level {request.WarningType}) while a higher warning is active.",
                activeHighestType = highestActiveType,
                requestedType = request.WarningType,
                expiryDate = maxActiveExpiryDate
            });
        }

        // 3. Compute Expiry Date
        DateTime expDate;
        // An explicit expiry wins over the period. Otherwise the period in months is added to the
        // warning date, and AddMonths clamps to the last day when the target month is shorter.
        if (request.ExpDate.HasValue && request.ExpDate.Value != default)
        {
            expDate = request.ExpDate.Value.Date;
        }
        else
        {
            // Auto-compute expiry: Warning Date + Warning Period months
            expDate = effectiveWarningDate.AddMonths(request.WarningPeriod);
        }

        // With no offence date, the warning date is used. A time part sent on either date is
        // dropped by .Date.
        var effectiveOffenceDate = request.OffenceDate == default ? effectiveWarningDate : request.OffenceDate.Date;
        // Requests without an authenticated name are recorded as created by "Admin".
        var issuer = HttpContext?.User?.Identity?.Name ?? "Admin";
        // The offence details are stored as UTF-8 bytes, not as text.
        byte[] detailsOffenceBytes = Encoding.UTF8.GetBytes(request.DetailsOffence.Trim());

        // The insert and LAST_INSERT_ID run in one command on one connection, so the scalar read
        // is the id generated by this insert. CREATEDAT comes from the database clock.
        const string insertSql = @"
                INSERT INTO driverswarnings (
                    DRIVERNO, OFFENCEDATE, DETAILSOFFENCE, WARNINGTYPE, WARNINGPERIOD,
                    EXPDATE, MANAGER, WARNINGDATE, WITNESS, SHORTDESC,
                    REPRESENTATIVE, EMPLOYEERESPONSE, EMPLOYEESIGNED, APPEALRIGHTS,
                    CREATEDAT, CREATEDBY
                ) VALUES (
                    @DriverNo, @OffenceDate, @DetailsOffence, @WarningType, @WarningPeriod,
                    @ExpDate, @Manager, @WarningDate, @Witness, @ShortDesc,
                    @Representative, @EmployeeResponse, @EmployeeSigned, @AppealRights,
                    NOW(), @CreatedBy
                );
                SELECT LAST_INSERT_ID();";

        // Optional text fields become empty strings rather than nulls. An unsigned response
        // defaults to "Signed" and appeal rights default to "Y". The short description is trimmed
        // and upper-cased before storage.
        var newWarningNo = await connection.ExecuteScalarAsync<int>(insertSql, new
        {
            DriverNo = request.DriverNo.Trim(),
            OffenceDate = effectiveOffenceDate,
            DetailsOffence = detailsOffenceBytes,
            WarningType = request.WarningType,
            WarningPeriod = request.WarningPeriod,
            ExpDate = expDate,
            Manager = string.IsNullOrWhiteSpace(request.Manager) ? string.Empty : request.Manager.Trim(),
            WarningDate = effectiveWarningDate,
            Witness = string.IsNullOrWhiteSpace(request.Witness) ? string.Empty : request.Witness.Trim(),
            ShortDesc = request.ShortDesc.Trim().ToUpper(),
            Representative = string.IsNullOrWhiteSpace(request.Representative) ? string.Empty : request.Representative.Trim(),
            EmployeeResponse = string.IsNullOrWhiteSpace(request.EmployeeResponse) ? string.Empty : request.EmployeeResponse.Trim(),
            EmployeeSigned = string.IsNullOrWhiteSpace(request.EmployeeSigned) ? "Signed" : request.EmployeeSigned.Trim(),
            AppealRights = string.IsNullOrWhiteSpace(request.AppealRights) ? "Y" : request.AppealRights.Trim(),
            CreatedBy = issuer
        });

        // Log audit action
        await _auditService.LogAsync(
            entityName: "driverswarnings",
            entityId: newWarningNo.ToString(),
            action: "CREATE",
            httpContext: HttpContext,
            preChangeValues: null,
            postChangeValues: request,
            details: $"Issued {GetWarningTypeLabel(request.WarningType)} #{newWarningNo} for Employee {request.DriverNo.Trim()} ({request.ShortDesc})"
        );

        // The audit entry above logs the request object, which already carries any defaulted
        // WarningPeriod. This 201 response builds its location from the GetWarning action and the
        // new number, and echoes the computed dates.
        return CreatedAtAction(nameof(GetWarning), new { warningNo = newWarningNo }, new 
        { 
            warningNo = newWarningNo,
            driverNo = request.DriverNo.Trim(),
            warningType = request.WarningType,
            warningTypeLabel = GetWarningTypeLabel(request.WarningType),
            warningDate = effectiveWarningDate,
            expDate = expDate,
            message = $"Successfully issued {GetWarningTypeLabel(request.WarningType)} #{newWarningNo} for {request.DriverNo.Trim()}."
        });
    }

    /// <summary>
    /// Deletes a disciplinary warning.
    /// Disabled for statutory compliance and permanent record auditing.
    /// </summary>
    [HttpDelete("{warningNo:int}")]
    public Task<IActionResult> DeleteWarning(int warningNo)
    {
        // Disciplinary warnings are never physically deleted, to preserve the progressive audit trail.
        return Task.FromResult<IActionResult>(StatusCode(403, new 
        {
            message = "Disciplinary warnings are permanent statutory employee records and cannot be deleted from the system."
        }));
    }
}
