/*
 * Provides HTTP endpoints that delete permit types and vehicle permit records, compute a truck
 * combination's tare and remaining load against its legal gross combination mass, and list a
 * vehicle's daily checklists. Each action opens its own connection from _dbConnectionFactory and
 * runs Dapper queries on it. Registration lookups compare values case-insensitively and ignore
 * surrounding spaces through UPPER(TRIM()) on both sides.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
        // DELETES DESCRIPTIONS BY SPECIFIC CODE (STRICT PRIMARY KEY CONNECTOR)
        [HttpDelete("permit-types/{code:int}")]
        public async Task<IActionResult> DeletePermitType(int code)
        {
            // The route constraint already guarantees an integer, so this only rejects zero and
            // negative codes before any database work.
            if (code <= 0) return BadRequest(new { error = "Invalid permit code." });

            // The using declaration disposes the connection when the method returns, on every exit
            // path below.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Verify dependency tracking using strict 'CODE' integer matching
            var usageCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM permitexpdates WHERE CODE = @Code",
                new { Code = code }
            );

            // A permit type still referenced by any permitexpdates row is refused, so no vehicle
            // permit is left pointing at a missing description.
            if (usageCount > 0)
            {
                return BadRequest(new { error = $"Cannot delete permit description because it is assigned to {usageCount} vehicle permit record(s)." });
            }

            // Execute delete using strict CODE parameter link
            var affected = await connection.ExecuteAsync(
                "DELETE FROM permittypes WHERE CODE = @Code",
                new { Code = code }
            );

            // Zero rows affected means no permittypes row carried this code, which is reported as
            // 404 rather than success.
            if (affected == 0) return NotFound(new { error = "Permit type not found." });

            return Ok(new { success = true, code = code });
        }
        [HttpDelete("permits/{id}")]
        public async Task<IActionResult> DeletePermit(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The affected row count is not inspected, so an id with no matching AUTONO still
            // returns success.
            await connection.ExecuteAsync("DELETE FROM permitexpdates WHERE AUTONO = @Id", new { Id = id });
            return Ok(new { success = true });
        }

        // COMBINATION CALCULATOR ENDPOINT: COMPUTES COMBINATION TARE AND AVAILABLE LOAD
        [HttpGet("combination-calc")]
        public async Task<IActionResult> CalculateCombinationLoad(
            [FromQuery] string truckReg,
            [FromQuery] string? trailerAReg = null,
            [FromQuery] string? trailerBReg = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Truck properties
            var truckInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT TAREWEIGHT, GCM, GVM, CATEGORY FROM truckinfo WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@Reg))", 
                new { Reg = truckReg });

            // An unknown truck, or a null TAREWEIGHT, yields a tare of 0.
            decimal truckTare = (decimal)(truckInfo?.TAREWEIGHT ?? 0m);
            // GCM falls back to 56.00 when the truck is not found or GCM is null.
            decimal legalGcm = (decimal)(truckInfo?.GCM ?? 56.00m);
            // A stored GCM of zero or less is also replaced by 56.00, so the limit used below is
            // always positive.
            if (legalGcm <= 0) legalGcm = 56.00m;

            // 2. Fetch Trailer A properties
            decimal trailerATare = 0m;
            // The count depends only on which registrations were supplied, giving 3, 5 or 7 axles.
            int totalAxles = 3; // Tractor head (1 steer + 2 drive)
            if (!string.IsNullOrWhiteSpace(trailerAReg))
            {
                var trailerA = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT TAREWEIGHT, TRAILERTYPE FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@Reg))", 
                    new { Reg = trailerAReg });
                trailerATare = (decimal)(trailerA?.TAREWEIGHT ?? 0m);
                // Two axles are added whenever a registration is given, even if no trailer row
                // matches it.
                totalAxles += 2; // Assume standard 2-axle semi-trailer A
            }

            // 3. Fetch Trailer B properties
            decimal trailerBTare = 0m;
            if (!string.IsNullOrWhiteSpace(trailerBReg))
            {
                // Trailer B is looked up in the same trailerainfo table as trailer A.
                var trailerB = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT TAREWEIGHT, TRAILERTYPE FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@Reg))", 
                    new { Reg = trailerBReg });
                trailerBTare = (decimal)(trailerB?.TAREWEIGHT ?? 0m);
                totalAxles += 2;
            }

            // Combination values calculation
            decimal totalCombinationTare = truckTare + trailerATare + trailerBTare;
            // For example, tares of 9.5 + 7.2 + 6.3 = 23.0 against a GCM of 56.00 leave 33.0; a
            // total tare above the GCM gives 0 rather than a negative load.
            decimal availableLoad = Math.Max(0m, legalGcm - totalCombinationTare);

            return Ok(new
            {
                truckTare = truckTare,
                trailerATare = trailerATare,
                trailerBTare = trailerBTare,
                totalTare = totalCombinationTare,
                legalGcm = legalGcm,
                availableLoad = availableLoad,
                axles = totalAxles
            });
        }

        [HttpGet("daily-checklists/{regNo}")]
        public async Task<IActionResult> GetDailyChecklists(string regNo)
        {
            // Blank or whitespace-only registrations are rejected before any query runs.
            if (string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest(new { error = "Registration number is required." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // Dynamically check if dailychecklist has standard join metrics in REGNO and scancsvehicles LINKNO
            // We construct a highly compatible query that joins with scancsvehicles safely
            List<dynamic> checklists = new List<dynamic>();
            try
            {
                // The LEFT JOIN keeps checklists that have no scan. A scan matches when its LINKNO
                // equals the checklist number, or when it is SCANTYPE 3 with the same date as the
                // checklist. A checklist matching several scans appears once per matching scan.
                var sql = @"
                    SELECT 
                        d.CLNUMBER, 
                        d.REGNO, 
                        d.CLDATE, 
                        d.CAPTUREDATE, 
                        d.USERCODE, 
                        COALESCE(d.EmployeeCode, '') as EmployeeCode,
                        COALESCE(d.CLSCANED, 'N') as CLSCANED, 
                        d.SCANEDDATE,
                        COALESCE(d.NOTES, '') as Notes,
                        s.AUTONO as ScanAutoNo,
                        s.FILEDISPLAYNAME as ScanDisplayName
                    FROM dailychecklist d
                    LEFT JOIN scancsvehicles s ON UPPER(TRIM(s.REGNO)) = UPPER(TRIM(d.REGNO)) 
                        AND (s.LINKNO = d.CLNUMBER OR (s.SCANTYPE = 3 AND s.SCANDATE = d.CLDATE))
                    WHERE UPPER(TRIM(d.REGNO)) = UPPER(TRIM(@RegNo))
                    ORDER BY d.CLDATE DESC";
                
                // ToList materialises the rows here, so any query error is raised inside this try
                // block.
                var enumerable = await connection.QueryAsync<dynamic>(sql, new { RegNo = regNo });
                checklists = enumerable.ToList();
            }
            catch (Exception ex)
            {
                // Fallback cleanly to base query without joins if scancs structural keys drift
                Console.WriteLine($"[AssetRegister] dailychecklist joined query note: {ex.Message}");
                // The fallback drops the scan join and the NOTES column, so its rows have no
                // Notes, ScanAutoNo or ScanDisplayName fields.
                try
                {
                    var fallbackSql = @"
                        SELECT 
                            CLNUMBER, 
                            REGNO, 
                            CLDATE, 
                            CAPTUREDATE, 
                            USERCODE, 
                            COALESCE(EmployeeCode, '') as EmployeeCode,
                            COALESCE(CLSCANED, 'N') as CLSCANED, 
                            SCANEDDATE 
                        FROM dailychecklist
                        WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo))
                        ORDER BY CLDATE DESC";
                    
                    var enumerable = await connection.QueryAsync<dynamic>(fallbackSql, new { RegNo = regNo });
                    checklists = enumerable.ToList();
                }
                catch (Exception ex2)
                {
                    // If the fallback also fails, checklists is still the empty list created
                    // above.
                    Console.WriteLine($"[AssetRegister] direct dailychecklist query note: {ex2.Message}");
                }
            }

            // The response is 200 even when both queries failed; in that case it is an empty
            // array, so callers cannot tell a failure from a vehicle with no checklists.
            return Ok(checklists);
        }
    }
}
