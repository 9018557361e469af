/*
 * Opens a new fuel shift for the configured depot. It first settles who opened the shift, then
 * refuses to start while the depot already has an OPEN row in truckstop_shifts. Otherwise it
 * inserts the shift and takes its generated id. That id keys the legacy dieselcontrol tank rows
 * and dieselcontrolpumps pump rows, filled from caller readings or, when none are given, from
 * current depot telemetry. All statements run in sequence on one connection, and the shift insert
 * must come first because the legacy rows need its id.
 */
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        // ------------------------------------------------------------------
        // Shift Management (Washbay & Trucks)
        // ------------------------------------------------------------------
        public async Task<ShiftRecord> OpenShiftAsync(OpenShiftRequest request, bool requireUserAuth = true)
        {
            // A zero float is accepted; only negative amounts are rejected.
            if (request.OpeningCashFloat < 0)
            {
                throw new System.InvalidOperationException("Opening float cannot be negative.");
            }

            string openedBy;
            if (requireUserAuth)
            {
                // The authenticated user's display label becomes opened_by, and whatever this call
                // does on bad credentials happens before any connection is opened.
                var auth = await AuthenticateWorkEmailUserAsync(request.UserIdentifier, request.Password);
                openedBy = auth.DisplayLabel;
            }
            else
            {
                // Unauthenticated opens use the attendant name, or WASHBAY when it is blank,
                // trimmed and then capped at 60 characters, so a 75-character name keeps its first
                // 60.
                openedBy = string.IsNullOrWhiteSpace(request.AttendantName) ? "WASHBAY" : request.AttendantName.Trim();
                if (openedBy.Length > 60)
                {
                    openedBy = openedBy.Substring(0, 60);
                }
            }

            using var conn = CreateConnection();
            // This runs before the duplicate-shift check, so every query below meets whatever
            // schema state it leaves.
            await EnsureWashbayAuthorizedSchemaAsync(conn);

            var targetDepot = _settings.DepotCode;

            // Check if there is already an OPEN shift in truckstop_shifts
            var existing = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT shift_id, opening_float, opened_at, opened_by
            FROM truckstop_shifts
            WHERE depotcode = @DepotCode
              AND status = 'OPEN'
            ORDER BY shift_id DESC
            LIMIT 1;", new { DepotCode = targetDepot });

            // Any OPEN row for the depot blocks a new one, and the message names the newest open
            // shift id.
            if (existing != null)
            {
                throw new System.InvalidOperationException($"Shift #{existing.shift_id} is already OPEN for this depot. Please close the current shift first.");
            }

            // Insert new shift record into truckstop_shifts
            var newShiftId = await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO truckstop_shifts (
                depotcode, status, opened_at, opened_by, opening_float
            ) VALUES (
                @DepotCode, 'OPEN', NOW(), @OpenedBy, @OpeningFloat
            );
            SELECT LAST_INSERT_ID();", new
            {
                DepotCode = targetDepot,
                OpenedBy = openedBy,
                OpeningFloat = System.Math.Round(request.OpeningCashFloat, 2, System.MidpointRounding.AwayFromZero)
            });

            // Allocation into legacy tables: dieselcontrol & dieselcontrolpumps
            // ShiftNo = depotCode + "_" + shiftId
            var legacyShiftNo = $"{targetDepot}_{newShiftId}";

            // Legacy rows are dated by the SAST calendar day, not by the database clock that sets
            // opened_at.
            var shiftDate = Core.Engines.SecurityEngine.GetSastNow().Date;

            // Fetch current tank and pump meter telemetry readings
            var telemetry = await GetDepotTanksAndPumpsInternalAsync(conn, targetDepot, null);
            // A null list and an empty list are treated alike and replaced by telemetry. Tanks and
            // pumps are chosen independently, so supplied tank readings may be paired with
            // telemetry pumps.
            var tankReadings = request.TankReadings != null && request.TankReadings.Count > 0
                ? request.TankReadings
                : telemetry.Tanks;
            var pumpReadings = request.PumpReadings != null && request.PumpReadings.Count > 0
                ? request.PumpReadings
                : telemetry.Pumps;

            // Insert dieselcontrol rows for each tank
            foreach (var tank in tankReadings)
            {
                // Find associated pumps for this tank
                var tankPumps = pumpReadings.Where(p => p.TankNo == tank.TankNo).ToList();
                // PUMPOPENING is the sum of the opening meters of the pumps on this tank, so
                // meters of 1200.5 and 800 give 2000.5. A tank with no pumps gets 0.
                decimal totalPumpOpening = tankPumps.Count > 0 ? tankPumps.Sum(p => p.OpeningMeter) : 0;

                // If the insert hits an existing key, only the opening values are refreshed and
                // COMPLETED is reset to N, so repeating an open does not add duplicate rows.
                await conn.ExecuteAsync(@"
                INSERT INTO dieselcontrol (
                    DEPOTCODE, TANKNO, DCDATE, SHIFTNO, OPENINGREADING, PURCHASEL, PUMPOPENING, PUMPCLOSING, CLOSINGREADING, COMPLETED, ATTENDENDCODE, TOTALLITERS
                ) VALUES (
                    @DepotCode, @TankNo, @DcDate, @ShiftNo, @OpeningReading, 0.00, @PumpOpening, 0.00, 0.00, 'N', 0, 0.00
                ) ON DUPLICATE KEY UPDATE
                    OPENINGREADING = VALUES(OPENINGREADING),
                    PUMPOPENING = VALUES(PUMPOPENING),
                    COMPLETED = 'N';", new
                {
                    DepotCode = targetDepot,
                    TankNo = tank.TankNo,
                    DcDate = shiftDate,
                    ShiftNo = legacyShiftNo,
                    OpeningReading = tank.OpeningDip,
                    PumpOpening = totalPumpOpening
                });
            }

            // Insert dieselcontrolpumps rows for each pump
            foreach (var pump in pumpReadings)
            {
                // Pump meters are stored as whole numbers, and Math.Round on a decimal rounds
                // midpoints to even, so 1234.5 becomes 1234 and 1235.5 becomes 1236.
                await conn.ExecuteAsync(@"
                INSERT INTO dieselcontrolpumps (
                    DEPOTCODE, TANKNO, DCDATE, SHIFTNO, PUMPNO, OPENINGREADING, CLOSINGREADING, TOTALLITERS
                ) VALUES (
                    @DepotCode, @TankNo, @DcDate, @ShiftNo, @PumpNo, @OpeningReading, 0, 0
                ) ON DUPLICATE KEY UPDATE
                    OPENINGREADING = VALUES(OPENINGREADING);", new
                {
                    DepotCode = targetDepot,
                    TankNo = pump.TankNo,
                    DcDate = shiftDate,
                    ShiftNo = legacyShiftNo,
                    PumpNo = pump.PumpNo,
                    OpeningReading = System.Convert.ToInt32(System.Math.Round(pump.OpeningMeter, 0))
                });
            }

            // Update the companyinfo lastshiftno
            try
            {
                // With no WHERE clause, every companyinfo row gets the new id. Errors are
                // swallowed, so the shift and legacy rows already written still lead to a normal
                // return.
                await conn.ExecuteAsync("UPDATE companyinfo SET lastshiftno = @ShiftNo;", new { ShiftNo = newShiftId });
            }
            catch
            {
                // Ignore if companyinfo update fails
            }

            // OpenDateTime comes from the local machine clock, not the opened_at set by NOW(). The
            // float is rounded the same way as the stored value, so 10.125 becomes 10.13.
            return new ShiftRecord
            {
                ShiftNumber = newShiftId,
                DepotCode = targetDepot,
                AttendantName = openedBy,
                OpenDateTime = System.DateTime.Now,
                Status = "OPEN",
                OpeningCashFloat = System.Math.Round(request.OpeningCashFloat, 2, System.MidpointRounding.AwayFromZero),
                TankReadings = tankReadings,
                PumpReadings = pumpReadings
            };
        }
    }
}
