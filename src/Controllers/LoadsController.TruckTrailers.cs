/*
 * Sets a truck's default pair of trailers in truckinfo and mirrors them as position rows in
 * trucktrailers, so that each trailer sits on only one truck. The action first fills in whichever
 * of registration or fleet number is missing by looking it up in truckinfo. It then snapshots the
 * truck's current row for the audit entry and strips each requested trailer from every other truck
 * in both tables. Finally it writes the new trailers and position rows, and logs the change once
 * all the data statements have run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// At least one identifier is required. An empty or missing trailer clears that slot rather
        /// than leaving it unchanged.
        /// </summary>
        [HttpPost("update-trailers")]
        public async Task<IActionResult> UpdateTruckTrailers([FromBody] UpdateTruckTrailersRequest request)
        {
            // Whitespace-only identifiers are rejected here, so after trimming at least one of
            // regNo and fleetNo is non-empty.
            if (request == null || (string.IsNullOrWhiteSpace(request.RegNo) && string.IsNullOrWhiteSpace(request.FleetNo)))
                return BadRequest(new { message = "Truck registration number or fleet number is required." });

            using var db = _dbConnectionFactory.CreateConnection();

            var regNo = request.RegNo?.Trim() ?? "";
            var fleetNo = request.FleetNo?.Trim() ?? "";

            // Resolve RegNo from FleetNo if RegNo is empty
            if (string.IsNullOrEmpty(regNo) && !string.IsNullOrEmpty(fleetNo))
            {
                // If no truck has this fleet number, regNo stays "" and every trucktrailers step
                // below is skipped.
                regNo = await db.QueryFirstOrDefaultAsync<string>(
                    "SELECT REGISTRATIONO FROM truckinfo WHERE FLEETNO = @FleetNo LIMIT 1",
                    new { FleetNo = fleetNo }) ?? "";
            }
            // Resolve FleetNo from RegNo if FleetNo is empty
            if (string.IsNullOrEmpty(fleetNo) && !string.IsNullOrEmpty(regNo))
            {
                // Same fallback as above: an unknown registration leaves fleetNo as "".
                fleetNo = await db.QueryFirstOrDefaultAsync<string>(
                    "SELECT FLEETNO FROM truckinfo WHERE REGISTRATIONO = @RegNo LIMIT 1",
                    new { RegNo = regNo }) ?? "";
            }

            // Null becomes "", which the final update writes as an empty slot.
            var trailerA = request.TrailerA?.Trim() ?? "";
            var trailerB = request.TrailerB?.Trim() ?? "";

            // Fetch current values for audit logging before modifying them
            var currentTruck = await db.QueryFirstOrDefaultAsync(
                @"SELECT FLEETNO, REGISTRATIONO, TRAILERA, TRAILERB FROM truckinfo WHERE (REGISTRATIONO = @RegNo AND @RegNo != '') OR (FLEETNO = @FleetNo AND @FleetNo != '') LIMIT 1",
                new { RegNo = regNo, FleetNo = fleetNo });

            // Enforce 1-to-1 constraint: if TrailerA is being set, clear it from ANY other truck
            if (!string.IsNullOrEmpty(trailerA))
            {
                // The "@RegNo = ''" branches stop an unknown identifier from excluding every row.
                // Matching ignores case and surrounding spaces, so "t1 " matches "T1". Only the
                // column holding the trailer is blanked, and the other truck keeps its second
                // trailer.
                await db.ExecuteAsync(
                    @"
                    UPDATE truckinfo 
                    SET TRAILERA = CASE WHEN UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrailerA)) THEN '' ELSE TRAILERA END,
                        TRAILERB = CASE WHEN UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrailerA)) THEN '' ELSE TRAILERB END
                    WHERE (REGISTRATIONO != @RegNo OR @RegNo = '') 
                      AND (FLEETNO != @FleetNo OR @FleetNo = '')
                      AND (UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrailerA)) OR UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrailerA)))",
                    new { TrailerA = trailerA, RegNo = regNo, FleetNo = fleetNo });

                // Also remove the trailer from other trucks' rental history (trucktrailers table)
                if (!string.IsNullOrEmpty(regNo))
                {
                    // This runs only with a known registration, because trucktrailers rows are
                    // keyed by truck registration. It removes this trailer from other trucks at
                    // any position.
                    await db.ExecuteAsync(
                        @"
                        DELETE FROM trucktrailers 
                        WHERE UPPER(TRIM(TRUCKREGNO)) != UPPER(TRIM(@RegNo)) 
                          AND UPPER(TRIM(TRAILERREGNO)) = UPPER(TRIM(@TrailerA))",
                        new { TrailerA = trailerA, RegNo = regNo });
                }
            }

            // Enforce 1-to-1 constraint: if TrailerB is being set, clear it from ANY other truck
            if (!string.IsNullOrEmpty(trailerB))
            {
                // Same clearing as for TrailerA: trailer B is removed from whichever slot holds it
                // on other trucks.
                await db.ExecuteAsync(
                    @"
                    UPDATE truckinfo 
                    SET TRAILERA = CASE WHEN UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrailerB)) THEN '' ELSE TRAILERA END,
                        TRAILERB = CASE WHEN UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrailerB)) THEN '' ELSE TRAILERB END
                    WHERE (REGISTRATIONO != @RegNo OR @RegNo = '') 
                      AND (FLEETNO != @FleetNo OR @FleetNo = '')
                      AND (UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrailerB)) OR UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrailerB)))",
                    new { TrailerB = trailerB, RegNo = regNo, FleetNo = fleetNo });

                // Also remove the trailer from other trucks' rental history (trucktrailers table)
                if (!string.IsNullOrEmpty(regNo))
                {
                    await db.ExecuteAsync(
                        @"
                        DELETE FROM trucktrailers 
                        WHERE UPPER(TRIM(TRUCKREGNO)) != UPPER(TRIM(@RegNo)) 
                          AND UPPER(TRIM(TRAILERREGNO)) = UPPER(TRIM(@TrailerB))",
                        new { TrailerB = trailerB, RegNo = regNo });
                }
            }

            // Update current default truck trailers
            var query = @"
                UPDATE truckinfo 
                SET TRAILERA = @TrailerA, 
                    TRAILERB = @TrailerB 
                WHERE (REGISTRATIONO = @RegNo AND @RegNo != '') OR (FLEETNO = @FleetNo AND @FleetNo != '')";
            
            // Both columns are overwritten. For example, TrailerA "T1" with TrailerB null sets
            // TRAILERB to ''. When both identifiers are present, rows matching either one are
            // updated.
            await db.ExecuteAsync(query, new
            {
                TrailerA = trailerA,
                TrailerB = trailerB,
                RegNo = regNo,
                FleetNo = fleetNo
            });

            // Also insert/update rental records in trucktrailers table
            // For Position 1 (TrailerA)
            if (!string.IsNullOrEmpty(regNo))
            {
                // Position 0 rows go together with position 1, so the truck is left with at most
                // the single position 1 row inserted next. This delete matches TRUCKREGNO exactly,
                // unlike the case-insensitive cross-truck deletes.
                await db.ExecuteAsync(
                    "DELETE FROM trucktrailers WHERE TRUCKREGNO = @RegNo AND (TRAILERPOS = 1 OR TRAILERPOS = 0)",
                    new { RegNo = regNo });

                // An empty trailer leaves position 1 with no row at all.
                if (!string.IsNullOrEmpty(trailerA))
                {
                    await db.ExecuteAsync(
                        "INSERT INTO trucktrailers (TRUCKREGNO, TRAILERREGNO, TRAILERPOS) VALUES (@RegNo, @TrailerRegNo, 1)",
                        new { RegNo = regNo, TrailerRegNo = trailerA });
                }

                // For Position 2 (TrailerB)
                await db.ExecuteAsync(
                    "DELETE FROM trucktrailers WHERE TRUCKREGNO = @RegNo AND TRAILERPOS = 2",
                    new { RegNo = regNo });

                // Likewise, an empty trailer B leaves position 2 with no row.
                if (!string.IsNullOrEmpty(trailerB))
                {
                    await db.ExecuteAsync(
                        "INSERT INTO trucktrailers (TRUCKREGNO, TRAILERREGNO, TRAILERPOS) VALUES (@RegNo, @TrailerRegNo, 2)",
                        new { RegNo = regNo, TrailerRegNo = trailerB });
                }
            }

            // The entity id prefers the fleet number. The pre-change values come from before any
            // clearing, and are null if no truck row matched. The post-change values are the raw,
            // untrimmed request.
            await _auditService.LogAsync(entityName: "TruckTrailers", entityId: !string.IsNullOrEmpty(fleetNo) ? fleetNo : regNo, action: "UPDATE", httpContext: HttpContext, preChangeValues: currentTruck, postChangeValues: request, details: $"Updated default trailers for vehicle '{( !string.IsNullOrEmpty(fleetNo) ? fleetNo : regNo)}' (Trailer A: '{trailerA}', Trailer B: '{trailerB}')");

            // The trimmed trailer values are echoed back, matching what was stored.
            return Ok(new { success = true, message = "Truck default trailers updated successfully", trailerA = trailerA, trailerB = trailerB });
        }

    }
}
