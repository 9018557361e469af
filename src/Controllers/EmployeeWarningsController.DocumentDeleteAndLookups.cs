/*
 * Serves two endpoints of the warnings controller: one removes the signed document attached to a
 * warning, the other returns the reference lists a warning form needs. The delete path checks
 * delete permission, finds the newest scan row of type 10 linked to the warning, deletes the
 * stored file, then the row, then writes an audit entry. The lookups path runs two independent
 * queries on one connection and returns them together with two fixed in-memory lists.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class EmployeeWarningsController : ControllerBase
{
    [HttpDelete("{warningNo:int}/document")]
    public async Task<IActionResult> DeleteWarningDocument(int warningNo)
    {
        // The permission check runs before a connection is opened, so a refused caller costs no
        // query.
        if (!await UserPermissionHelper.CanDeleteDocumentsAsync(Request, _dbConnectionFactory))
        {
            return StatusCode(403, new { message = "You do not have permission to delete warning documents. Please contact an administrator." });
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        // Only the row with the highest AUTONO is taken when several scans link to the same
        // warning. For example, with rows 40 and 57 linked to warning 9, one call removes 57, and
        // a second call finds and removes 40.
        var scanDoc = await connection.QueryFirstOrDefaultAsync(@"
                SELECT AUTONO, EMPCODE, FILEDISPLAYNAME
                FROM scancsdrivers
                WHERE SCANTYPE = 10 AND LINKNO = @WarningNo
                ORDER BY AUTONO DESC LIMIT 1", new { WarningNo = warningNo });

        if (scanDoc == null)
        {
            return NotFound(new { message = $"No attached document found for Warning #{warningNo}." });
        }

        // The values are copied from the dynamic row into typed locals, which are the types the
        // storage and audit calls take.
        int autoNo = scanDoc.AUTONO;
        string driverCode = scanDoc.EMPCODE;
        string fileName = scanDoc.FILEDISPLAYNAME;

        // The file is removed before the row. If storage throws, the row survives, so a repeat
        // call finds it again and can retry.
        await _driverDocStorage.DeleteDriverDocumentAsync(autoNo, driverCode, fileName);
        await connection.ExecuteAsync("DELETE FROM scancsdrivers WHERE AUTONO = @AutoNo", new { AutoNo = autoNo });

        // The audit key is the AUTONO as text, so the entry identifies the deleted scan row. The
        // warning number appears only in the message.
        await _auditService.LogAsync("scancsdrivers", autoNo.ToString(), "DELETE", HttpContext, null, null,
            $"Removed signed document from Warning #{warningNo} (FTP /drivers/{autoNo}.pdf deleted)");

        return Ok(new { message = $"Signed document for Warning #{warningNo} removed successfully from FTP and database." });
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Fetch drivers
        var driversQuery = @"
                SELECT 
                    d.DRIVERNO AS DriverNo,
                    COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) AS FullName,
                    d.DRIVERSURENAME AS Surname,
                    d.DRIVERNAMES AS Names,
                    d.DRIVERID AS IdNo,
                    COALESCE(d.CRNAME, '') AS CompanyName,
                    COALESCE(d.regno, '') AS RegNo,
                    (CASE WHEN d.DRIVERSUSPENDED = 'Y' THEN 1 ELSE 0 END) AS IsSuspended
                FROM drivers d
                WHERE d.DRIVERNO IS NOT NULL AND d.DRIVERNO != ''
                ORDER BY d.DRIVERNO ASC;";
        // FullName falls back when FULLNAMES is blank. For example, '  ' trims to '' and NULLIF
        // turns it into null, so names 'A' and surname 'B' give 'A B'. If both of those are null
        // too, the result is a single space. Rows with a null or empty DRIVERNO are skipped.
        // IsSuspended is 1 only for an exact 'Y'.
        var drivers = await connection.QueryAsync<dynamic>(driversQuery);

        // 2. Fetch staff members from workemail
        var staffQuery = @"
                SELECT DISTINCT
                    TRIM(SLNCODE) AS SlnCode,
                    COALESCE(NULLIF(TRIM(SLNNAME), ''), TRIM(SLNCODE)) AS SlnName,
                    COALESCE(EMAIL, '') AS Email
                FROM workemail
                WHERE SLNCODE IS NOT NULL AND SLNCODE != ''
                ORDER BY SlnName ASC;";
        // DISTINCT covers the whole trimmed code, name and email triple, so one code stored with
        // two emails appears twice. A blank name falls back to the code.
        var staff = await connection.QueryAsync<dynamic>(staffQuery);

        // 3. Warning types and their validity periods
        var warningTypes = new[]
        {
            new { ID = 1, Name = "Verbal Warning", ValidMonths = 3, SeverityColorClass = "bg-amber-100 text-amber-800 border-amber-300", Description = "First informal / formal corrective discussion for minor infractions (e.g. minor lateness, brief absence)." },
            new { ID = 2, Name = "Written Warning", ValidMonths = 6, SeverityColorClass = "bg-orange-100 text-orange-800 border-orange-300", Description = "Formal written reprimand for repeat minor misconduct or moderate offences." },
            new { ID = 3, Name = "Final Written Warning", ValidMonths = 12, SeverityColorClass = "bg-rose-100 text-rose-800 border-rose-300", Description = "Critical final warning. Any further infraction during active validity leads directly to a disciplinary hearing / dismissal." },
            new { ID = 4, Name = "Serious Warning", ValidMonths = 12, SeverityColorClass = "bg-red-100 text-red-900 border-red-400", Description = "Major sanction warning for gross misconduct or serious breaches requiring immediate formal review." }
        };

        // 4. Common violation templates
        var commonViolations = new[]
        {
            "ABSENTEEISM / UNAUTHORIZED ABSENCE",
            "DERELICTION OF DUTY / POOR WORK PERFORMANCE",
            "FAILING TO FOLLOW INSTRUCTIONS / INSUBORDINATION",
            "SPEEDING / TRAFFIC VIOLATIONS",
            "FATIGUE CAMERA TEMPERING / SURVEILLANCE INTERFERENCE",
            "DRIVING WITHOUT VALID LICENSE / PRDP EXPIRY",
            "NEGLIGENT DRIVING / VEHICLE DAMAGE",
            "SAFETY / PPE / OPERATIONAL NON-COMPLIANCE",
            "ALCOHOL / SUBSTANCE ABUSE POLICY BREACH",
            "UNAUTHORIZED PASSENGERS / USE OF VEHICLE",
            "DISHONESTY / FRAUD / THEFT",
            "BREACH OF COMPANY CODE OF CONDUCT"
        };

        // The warning types and violations are built in code on every request rather than read
        // from the database. The property names here become the response's keys.
        return Ok(new { drivers, staff, warningTypes, commonViolations });
    }
}
