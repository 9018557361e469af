/*
 * Builds the tank and pump list for one depot's shift screen. If the depot has no active numbered
 * tank, it first seeds a default tank with two pumps. It then loads tanks and pumps with zeroed
 * readings and fills them in one of two ways. With a shift number, readings come from that shift's
 * saved control rows. Without one, each opening is carried forward from the latest earlier
 * positive closing.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// The caller supplies and owns the open connection. A null or empty currentShiftNo selects
        /// the carry-forward path.
        /// </summary>
        private async Task<DepotTanksAndPumpsResponse> GetDepotTanksAndPumpsInternalAsync(IDbConnection conn, int targetDepot, string? currentShiftNo = null)
        {
            // Auto-initialize a default tank and pumps if the depot has none
            int count = await conn.ExecuteScalarAsync<int>(
                @"
            SELECT COUNT(1) FROM dieselstock 
            WHERE DEPOTCODE = @DepotCode AND TANKNO > 0 AND COALESCE(SUSPENDED, 'N') != 'Y';", new { DepotCode = targetDepot });

            // Only tanks numbered above zero and not suspended are counted. A depot whose tanks
            // are all suspended is seeded too. INSERT IGNORE turns a clash with an existing unique
            // key into a skipped row instead of an error.
            if (count == 0)
            {
                // Both statements run in a single call, giving tank 1 one pump per nozzle.
                await conn.ExecuteAsync(
                    @"
                INSERT IGNORE INTO dieselstock (DEPOTCODE, TANKNO, TANKNAME, TANKSIZE, SUSPENDED, OPENINGstock, DELIVEREDstock, ORDEREDstock, PURCHASEstock, SALEstock, OWNstock)
                VALUES (@DepotCode, 1, 'Tank 1 (50PPM)', 23000, 'N', 0, 0, 0, 0, 0, 0);

                INSERT IGNORE INTO dieselstockpumps (depotcode, tankno, pumpno, pumpname, fueltype, nossel, nosselname)
                VALUES 
                (@DepotCode, 1, 1, 'Pump 1', 0, 1, 'Nozzle 1'),
                (@DepotCode, 1, 2, 'Pump 2', 0, 2, 'Nozzle 2');", new { DepotCode = targetDepot });
            }

            // 1. Fetch tanks assigned to this depot from dieselstock
            var tanksData = await conn.QueryAsync<TankDipReadingDto>(
                @"
            SELECT 
                s.TANKNO AS TankNo,
                COALESCE(NULLIF(s.TANKNAME, ''), CONCAT('Tank ', s.TANKNO)) AS TankName,
                COALESCE(s.TANKSIZE, 0) AS TankSize,
                COALESCE(f.fueltypename, 'DIESEL 50PPM') AS FuelType,
                0.00 AS OpeningDip,
                0.00 AS Purchases,
                0.00 AS ClosingDip,
                0.00 AS TotalDispensed
            FROM dieselstock s
            LEFT JOIN dieselstockpumps p ON p.depotcode = s.DEPOTCODE AND p.tankno = s.TANKNO
            LEFT JOIN fueltypes f ON f.fueltype = p.fueltype
            WHERE s.DEPOTCODE = @DepotCode AND s.TANKNO > 0 AND COALESCE(s.SUSPENDED, 'N') != 'Y'
            GROUP BY s.TANKNO, s.TANKNAME, s.TANKSIZE, f.fueltypename
            ORDER BY s.TANKNO;", new { DepotCode = targetDepot });

            // The list is materialised so the readings set below stay on the same objects that are
            // returned. Because the grouping includes the pump fuel type name, a tank whose pumps
            // have different fuel types appears once per type. A tank with no pumps gets the
            // default fuel name.
            var tanks = tanksData.ToList();

            // 2. Fetch pumps assigned to this depot
            var pumpsData = await conn.QueryAsync<PumpMeterReadingDto>(
                @"
            SELECT 
                p.tankno AS TankNo,
                p.pumpno AS PumpNo,
                COALESCE(NULLIF(p.pumpname, ''), CONCAT('Pump ', p.pumpno)) AS PumpName,
                COALESCE(f.fueltypename, 'DIESEL 50PPM') AS FuelType,
                0.00 AS OpeningMeter,
                0.00 AS ClosingMeter
            FROM dieselstockpumps p
            LEFT JOIN fueltypes f ON f.fueltype = p.fueltype
            WHERE p.depotcode = @DepotCode
            ORDER BY p.tankno, p.pumpno;", new { DepotCode = targetDepot });

            // Every pump row for the depot is listed, whatever state its tank is in.
            var pumps = pumpsData.ToList();

            // IsNullOrEmpty sends both null and "" to the carry-forward branch.
            if (!string.IsNullOrEmpty(currentShiftNo))
            {
                // If a shift is active, retrieve its existing tank opening and closing readings from dieselcontrol
                var tankReadings = await conn.QueryAsync(
                    @"
                SELECT TANKNO, OPENINGREADING, PURCHASEL, CLOSINGREADING, TOTALLITERS
                FROM dieselcontrol
                WHERE DEPOTCODE = @DepotCode AND SHIFTNO = @ShiftNo;", new { DepotCode = targetDepot, ShiftNo = currentShiftNo });
                // The rows are dynamic, so column values keep whatever type the driver returns.
                var tReadingsList = tankReadings.ToList();

                foreach (var tank in tanks)
                {
                    // Convert.ToInt32 compares the tank number whatever numeric type it arrives
                    // as. If several rows match, the first one wins. A tank with no row keeps its
                    // zero placeholders.
                    var matchedT = tReadingsList.FirstOrDefault(r => Convert.ToInt32(r.TANKNO) == tank.TankNo);
                    if (matchedT != null)
                    {
                        // A null column becomes 0, so the decimal conversion never sees null.
                        tank.OpeningDip = Convert.ToDecimal(matchedT.OPENINGREADING ?? 0m);
                        tank.Purchases = Convert.ToDecimal(matchedT.PURCHASEL ?? 0m);
                        tank.ClosingDip = Convert.ToDecimal(matchedT.CLOSINGREADING ?? 0m);
                        tank.TotalDispensed = Convert.ToDecimal(matchedT.TOTALLITERS ?? 0m);
                    }
                }

                // If a shift is active, retrieve its existing pump opening and closing readings from dieselcontrolpumps
                var pumpReadings = await conn.QueryAsync(
                    @"
                SELECT TANKNO, PUMPNO, OPENINGREADING, CLOSINGREADING, TOTALLITERS
                FROM dieselcontrolpumps
                WHERE DEPOTCODE = @DepotCode AND SHIFTNO = @ShiftNo;", new { DepotCode = targetDepot, ShiftNo = currentShiftNo });
                var pReadingsList = pumpReadings.ToList();

                foreach (var p in pumps)
                {
                    // A pump is matched on both tank number and pump number.
                    var matchedP = pReadingsList.FirstOrDefault(r => Convert.ToInt32(r.TANKNO) == p.TankNo && Convert.ToInt32(r.PUMPNO) == p.PumpNo);
                    if (matchedP != null)
                    {
                        // Only the meter readings are copied. The closing stays 0 when the shift
                        // has no row for this pump.
                        p.OpeningMeter = Convert.ToDecimal(matchedP.OPENINGREADING ?? 0m);
                        p.ClosingMeter = Convert.ToDecimal(matchedP.CLOSINGREADING ?? 0m);
                    }
                }
            }
            else
            {
                // No shift active. Query the previous completed (shift-closed) dieselcontrol handover for carry-forward openings!
                foreach (var tank in tanks)
                {
                    // One query runs per tank. Only completed rows with a positive closing count,
                    // so a later shift closed at 0 does not reset the opening. Ties on DCDATE fall
                    // back to the highest SHIFTNO.
                    var prevClosingDip = await conn.QueryFirstOrDefaultAsync<decimal?>(
                        @"
                    SELECT CLOSINGREADING 
                    FROM dieselcontrol 
                    WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo AND COMPLETED = 'Y' AND CLOSINGREADING > 0
                    ORDER BY DCDATE DESC, SHIFTNO DESC 
                    LIMIT 1;", new { DepotCode = targetDepot, TankNo = tank.TankNo });

                    // With no earlier completed closing, the tank opens at 0.
                    tank.OpeningDip = prevClosingDip ?? 0m;
                }

                // No shift active. Query the latest recorded pump closing readings for carry-forward openings!
                foreach (var p in pumps)
                {
                    // Unlike the tank lookup, this one does not check COMPLETED. The latest
                    // positive pump closing is used whether or not its shift was completed.
                    var prevClosing = await conn.QueryFirstOrDefaultAsync<decimal?>(
                        @"
                    SELECT CLOSINGREADING 
                    FROM dieselcontrolpumps 
                    WHERE DEPOTCODE = @DepotCode AND TANKNO = @TankNo AND PUMPNO = @PumpNo AND CLOSINGREADING IS NOT NULL AND CLOSINGREADING > 0
                    ORDER BY DCDATE DESC, SHIFTNO DESC 
                    LIMIT 1;", new { DepotCode = targetDepot, TankNo = p.TankNo, PumpNo = p.PumpNo });

                    // ClosingMeter stays 0 here. Only the opening is carried forward.
                    p.OpeningMeter = prevClosing ?? 0m;
                }
            }

            // Tanks and pumps are returned in the order of the queries' ORDER BY clauses.
            return new DepotTanksAndPumpsResponse
            {
                DepotCode = targetDepot,
                Tanks = tanks,
                Pumps = pumps
            };
        }
    }
}
