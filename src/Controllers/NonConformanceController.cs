/*
 * Serves an HTTP API for non-conformance records and the reference lists the client needs to fill
 * them in. Each action opens its own connection from the injected factory and disposes it when the
 * action ends. GetLookups runs its queries one after another on one connection and returns them
 * together, while GetSites repeats only the sites query. Helpers turn stored blob values into text
 * and text back into bytes, and hand out sequential per-month record numbers inside a caller's
 * transaction.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// Set once by the constructor and only used to open a new connection per request, so no
        /// connection is shared between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public NonConformanceController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Turns a blob column into display text: null or DBNull gives "", byte arrays are decoded,
        /// and other values use ToString. Whatever the source, RTF markup is then stripped and the
        /// result trimmed.
        /// </summary>
        private static string ReadBlobString(object? val)
        {
            if (val == null || val == DBNull.Value) return string.Empty;
            
            string result = string.Empty;
            if (val is byte[] bytes)
            {
                // Check for binary form stream magic bytes: "TPF0" which is 0x54 0x50 0x46 0x30
                if (bytes.Length >= 4 && bytes[0] == 0x54 && bytes[1] == 0x50 && bytes[2] == 0x46 && bytes[3] == 0x30)
                {
                    // Binary content encountered: keep only printable characters
                    var sb = new System.Text.StringBuilder();
                    // Keeps bytes 32–126 plus newline, carriage return and tab, casting each byte
                    // directly to a char, so multi-byte UTF-8 text is not rebuilt here. The kept
                    // text still begins with the four header characters.
                    foreach (var b in bytes)
                    {
                        if (b >= 32 && b <= 126 || b == '\n' || b == '\r' || b == '\t')
                        {
                            sb.Append((char)b);
                        }
                    }
                    result = sb.ToString();
                }
                else
                {
                    // Byte arrays without the header are taken as UTF-8 text.
                    result = System.Text.Encoding.UTF8.GetString(bytes);
                }
            }
            else
            {
                result = val.ToString() ?? string.Empty;
            }

            // This check also runs on text recovered from the header branch and on ToString
            // output.
            if (result.StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase))
            {
                // Alternatives are tried left to right at each position: whole brace groups
                // starting with a control word and holding no nested braces, then stray braces,
                // then control words with an optional trailing space. For "{\rtf1{\fonttbl x}\b
                // Hi}" the outer "{" and "\rtf1" go, "{\fonttbl x}" goes whole, "\b " goes, then
                // the final "}", leaving "Hi".
                var cleaned = System.Text.RegularExpressions.Regex.Replace(result, @"\{\*?\\[^{}]+}|[{}]|\\\n?[A-Za-z0-9]+ ?", "");
                return cleaned.Trim();
            }

            return result.Trim();
        }

        private static byte[] ToBlobBytes(string? text)
        {
            // Null and empty both give an empty array rather than null.
            if (string.IsNullOrEmpty(text)) return Array.Empty<byte>();
            return System.Text.Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Returns the next number as NNN/MM/YYYY from a counter row keyed by month and year, so
        /// numbering restarts each month. The caller must supply an open transaction and commit it,
        /// because the row lock and counter update only take effect through that transaction.
        /// </summary>
        private static async Task<string> GenerateNextNcrNoAsync(IDbConnection conn, IDbTransaction tran, DateTime date)
        {
            int month = date.Month;
            int year = date.Year;

            // Check if ainumber record exists for current month/year
            var trackerRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM ainumber WHERE MONTHNO = @m AND YEARNO = @y FOR UPDATE",
                new { m = month, y = year }, transaction: tran
            );

            // No counter row yet means this is the month's first number; the row is created with 1
            // already used.
            if (trackerRecord == null)
            {
                // First NCR record of this month/year
                await conn.ExecuteAsync(
                    "INSERT INTO ainumber (MONTHNO, YEARNO, NUMBER) VALUES (@m, @y, 1)",
                    new { m = month, y = year }, transaction: tran
                );
                return $"001/{month:D2}/{year}";
            }

            // For month 3 with a stored NUMBER of 41, this gives 42 and the result "042/03/"
            // followed by the year. D3 only pads, so 1000 prints as "1000".
            int currentNumber = Convert.ToInt32(trackerRecord.NUMBER) + 1;
            await conn.ExecuteAsync(
                "UPDATE ainumber SET NUMBER = @num WHERE MONTHNO = @m AND YEARNO = @y",
                new { num = currentNumber, m = month, y = year }, transaction: tran
            );

            return $"{currentNumber:D3}/{month:D2}/{year}";
        }

        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // Any failing query aborts the whole response with a 500 and the exception message; no
            // partial lookups are returned.
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var causes = await connection.QueryAsync(
                    "SELECT `NO` AS Code, `NAME` AS Description FROM aitypes ORDER BY `NAME`"
                );

                var costTypes = await connection.QueryAsync(
                    "SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM aicosttypes ORDER BY DESCRIPTION"
                );

                // Only injury types map to a typed DTO; the other lists come back as dynamic rows
                // whose column aliases become the JSON property names.
                var injTypes = await connection.QueryAsync<AiInjTypeLookupDto>(
                    "SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM aiinjtypes ORDER BY DESCRIPTION"
                );

                var provinces = await connection.QueryAsync(
                    "SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM aiprovince ORDER BY DESCRIPTION"
                );

                var cities = await connection.QueryAsync(
                    "SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM aicity ORDER BY DESCRIPTION"
                );

                // Selecting * plus aliases returns both the raw columns and the Code and
                // Description names. This query must stay identical to the one in GetSites.
                var sites = await connection.QueryAsync(
                    "SELECT *, CODE AS Code, DESCRIPTION AS Description FROM sites WHERE Suspended = 'N' OR Suspended IS NULL ORDER BY DESCRIPTION"
                );

                // The left join keeps clients without an info row, giving them empty contact and
                // telephone. A client with several info rows appears once per row.
                var clients = await connection.QueryAsync(
                    @"
                    SELECT 
                        c.DEB_CODE AS Code,
                        c.DEB_NAME AS Description,
                        c.DEB_NAME AS DebName,
                        COALESCE(ci.DEB_CONTACT_PERSON1, '') AS ContactPerson,
                        COALESCE(ci.DEB_TEL_NO1, '') AS Telephone
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    WHERE c.SUSPENDED = 'N' OR c.SUSPENDED IS NULL
                    ORDER BY c.DEB_NAME"
                );

                var trucks = await connection.QueryAsync(
                    "SELECT Registrationo AS RegNo, FleetNo, CofDate, CRNumber AS SubCode FROM truckinfo WHERE Suspended = 'N' OR Suspended IS NULL ORDER BY Registrationo"
                );

                var trailers = await connection.QueryAsync(
                    "SELECT REGISTRATIONNO AS RegNo, FLEETNO AS FleetNo, COFDATE AS CofDate FROM trailerainfo WHERE SUSPENDED = 'N' OR SUSPENDED IS NULL ORDER BY REGISTRATIONNO"
                );

                // FullNames is surname, a space, then names, with nulls treated as empty, so a
                // missing surname leaves a leading space.
                var drivers = await connection.QueryAsync(
                    "SELECT DriverNo, CONCAT(IFNULL(DriverSureName,''), ' ', IFNULL(DriverNames,'')) AS FullNames, DriverLicense, DriverLicenseExpDate, DriverPdpExpDate, DriverPassport, DriverPassportExpDate, DriverWorksPermit, DriverWorksPermitExpDate, LicenseCode, DateOfBirth, DriverID, CRNumber AS SubCode FROM drivers WHERE DriverSuspended = 'N' OR DriverSuspended IS NULL ORDER BY DriverSureName, DriverNames"
                );

                var subcontractors = await connection.QueryAsync(
                    "SELECT *, CRNUMBER AS Code, CRNAME AS Description, CRE_TEL_NO1 AS Telephone, CRE_CONTACT AS ContactPerson FROM subgeneralinfo ORDER BY CRNAME"
                );

                var assessors = await connection.QueryAsync(
                    "SELECT AUTONO AS Code, COMPANYNAME AS Description, TELNO AS Telephone, CONTACTPERSONE AS ContactPerson FROM assessor WHERE SUSPENDED = 'N' OR SUSPENDED IS NULL ORDER BY COMPANYNAME"
                );

                var users = await connection.QueryAsync(
                    "SELECT SLNCODE AS UserCode, SLNNAME AS UserName, EMAIL AS Email FROM workemail ORDER BY SLNNAME"
                );

                // The property names here become the keys the client reads, so renaming a variable
                // changes the response.
                return Ok(new { causes, costTypes, injTypes, provinces, cities, sites, clients, trucks, trailers, drivers, subcontractors, assessors, users });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error loading lookups", details = ex.Message });
            }
        }

        [HttpGet("sites")]
        public async Task<IActionResult> GetSites()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Same filter and ordering as the sites list in GetLookups, for callers needing
                // only sites.
                var sites = await connection.QueryAsync(
                    "SELECT *, CODE AS Code, DESCRIPTION AS Description FROM sites WHERE Suspended = 'N' OR Suspended IS NULL ORDER BY DESCRIPTION"
                );
                
                return Ok(sites);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error loading sites", details = ex.Message });
            }
        }
    }
}
