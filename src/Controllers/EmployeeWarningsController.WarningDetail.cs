/*
 * Serves one employee warning by its number. A single query joins the warning row, the matching
 * driver row, and any scanned document of scan type 10 that is linked by employee code and warning
 * number. When no row comes back, the action returns 404. Otherwise it works out whether the
 * warning is still active and how many days are left, relative to today, and maps the row into an
 * EmployeeWarning.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeWarningsController : ControllerBase
    {
        /// <summary>
        /// The int route constraint means a non-numeric segment never reaches this action.
        /// </summary>
        [HttpGet("{warningNo:int}")]
        public async Task<IActionResult> GetWarning(int warningNo)
        {
            // The connection is disposed when the method returns, including on the early 404.
            using var connection = _dbConnectionFactory.CreateConnection();

            // The COALESCE defaults (type 1, period 3, 'Signed', 'Y', empty strings) keep those
            // columns non-null, so the non-nullable casts below do not fail on missing data. If
            // several scanned documents match, only the first returned row is used.
            var raw = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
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
                WHERE dw.WARNINGNO = @WarningNo;",
                new { WarningNo = warningNo }
            );

            // The message includes the requested number, so the caller can tell which lookup
            // failed.
            if (raw == null) return NotFound(new { message = $"Warning #{warningNo} was not found." });

            // This cast relies on the SQL default of 1, so a warning with no type still gets a
            // label.
            int warningType = (int)raw.WarningType;
            DateTime? expDate = (DateTime?)raw.ExpDate;
            var today = DateTime.Today;
            // A warning with no expiry date counts as active. One that expires today is still
            // active, because only the date parts are compared.
            bool isActive = expDate == null || expDate.Value.Date >= today;
            // The value is 9999 when there is no expiry date. For example, an expiry ten days from
            // today gives 10, and one that was yesterday gives -1 (inactive).
            int daysUntilExpiry = expDate == null ? 9999 : (int)(expDate.Value.Date - today).TotalDays;

            // EmployeeName falls back to the driver number when the name column comes back null.
            // HasScannedDoc mirrors the SQL CASE, which is 1 only when a scan row was joined.
            var warning = new EmployeeWarning
            {
                WarningNo = (int)raw.WarningNo,
                DriverNo = (string)raw.DriverNo,
                OffenceDate = (DateTime)raw.OffenceDate,
                DetailsOffence = ReadBlobString(raw.RawDetails),
                WarningType = warningType,
                WarningTypeLabel = GetWarningTypeLabel(warningType),
                WarningPeriod = (int)raw.WarningPeriod,
                ExpDate = expDate,
                Manager = (string)raw.Manager,
                WarningDate = (DateTime?)raw.WarningDate,
                Witness = (string)raw.Witness,
                ShortDesc = (string)raw.ShortDesc,
                Representative = (string)raw.Representative,
                EmployeeResponse = (string)raw.EmployeeResponse,
                EmployeeSigned = (string)raw.EmployeeSigned,
                AppealRights = (string)raw.AppealRights,
                CreatedAt = (DateTime?)raw.CreatedAt,
                UpdatedAt = (DateTime?)raw.UpdatedAt,
                CreatedBy = (string)raw.CreatedBy,
                EmployeeName = (string)raw.EmployeeName ?? (string)raw.DriverNo,
                DriverSurname = (string)raw.DriverSurname,
                DriverNames = (string)raw.DriverNames,
                IdNo = (string)raw.IdNo,
                CellNumber = (string)raw.CellNumber,
                CompanyName = (string)raw.CompanyName,
                RegNo = (string)raw.RegNo,
                IsActive = isActive,
                DaysUntilExpiry = daysUntilExpiry,
                ScannedDocAutoNo = (int?)raw.ScannedDocAutoNo,
                ScannedDocFileName = (string)raw.ScannedDocFileName,
                ScannedDocDate = (DateTime?)raw.ScannedDocDate,
                HasScannedDoc = (int)raw.HasScannedDoc == 1,
            };

            // The computed IsActive and DaysUntilExpiry are returned alongside the stored fields.
            return Ok(warning);
        }
    }
}
