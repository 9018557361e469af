using System;
using System.Threading.Tasks;
using System.Data;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Provisions subcontractor trucks and trailers. Every step runs on the caller's connection and
    /// optional transaction, and no exception reaches the caller.
    /// </summary>
    public static class VehicleProvisioningHelper
    {
        /// <summary>
        /// Ensures a subcontractor truck exists in the truckinfo fleet register.
        /// If it exists but has a blank CRNUMBER or no vehicle group, it updates the truck 
        /// to explicitly bind it to the requesting subcontractor.
        /// </summary>
        public static async Task EnsureSubcontractorVehicleExistsAsync(
            IDbConnection conn, 
            string regNo, 
            string fleetNo, 
            string subCode, 
            IDbTransaction? trans = null,
            int? vehGroup = null)
        {
            // Inputs are trimmed and upper-cased once so lookups, inserts and audit text all use
            // the same form; null counts as empty.
            string cleanReg = (regNo ?? "").Trim().ToUpperInvariant();
            string cleanFleet = (fleetNo ?? "").Trim().ToUpperInvariant();
            string cleanSub = (subCode ?? "").Trim().ToUpperInvariant();

            // Nothing identifies the vehicle, so nothing is looked up or written.
            if (string.IsNullOrWhiteSpace(cleanReg) && string.IsNullOrWhiteSpace(cleanFleet))
                return;

            // A missing sub code falls back to the default code, which is treated differently
            // below.
            if (string.IsNullOrWhiteSpace(cleanSub))
                cleanSub = "999999"; // Fallback default Talnomex code

            try
            {
                // FIRST: Check if there is a record in truckinfo with this RegNo OR FleetNo
                // AND matching our specific CRNUMBER
                dynamic existing = null;
                if (!string.IsNullOrWhiteSpace(cleanReg))
                {
                    // Prioritize exact match where CRNUMBER is already our sub code
                    existing = await conn.QueryFirstOrDefaultAsync<object>(@"
                        SELECT REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP 
                        FROM truckinfo 
                        WHERE REGISTRATIONO = @Reg
                          AND (CRNUMBER = @SubCode OR TRIM(COALESCE(CRNUMBER, '')) = '')
                        ORDER BY (CRNUMBER = @SubCode) DESC
                        LIMIT 1;",
                        new { Reg = cleanReg, SubCode = cleanSub }, trans);

                    // If no exact match was found, retry ignoring case and surrounding spaces
                    if (existing == null)
                    {
                        // Second pass compares trimmed, upper-cased columns, so stored values with
                        // other casing or padding still match the already cleaned inputs.
                        existing = await conn.QueryFirstOrDefaultAsync<object>(@"
                            SELECT REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP 
                            FROM truckinfo 
                            WHERE UPPER(TRIM(REGISTRATIONO)) = @Reg
                              AND (UPPER(TRIM(CRNUMBER)) = @SubCode OR TRIM(COALESCE(CRNUMBER, '')) = '')
                            ORDER BY (UPPER(TRIM(CRNUMBER)) = @SubCode) DESC
                            LIMIT 1;",
                            new { Reg = cleanReg, SubCode = cleanSub }, trans);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(cleanFleet))
                {
                    // Fleet lookup runs only when no registration was given and has no
                    // case-insensitive retry.
                    existing = await conn.QueryFirstOrDefaultAsync<object>(@"
                        SELECT REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP 
                        FROM truckinfo 
                        WHERE FLEETNO = @Fleet
                          AND (CRNUMBER = @SubCode OR TRIM(COALESCE(CRNUMBER, '')) = '')
                        ORDER BY (CRNUMBER = @SubCode) DESC
                        LIMIT 1;",
                        new { Fleet = cleanFleet, SubCode = cleanSub }, trans);
                }

                if (existing != null)
                {
                    // Re-read by name from the dynamic row; a null column becomes "", so a blank
                    // company code and a missing one are treated alike.
                    string currentCr = Convert.ToString(existing.CRNUMBER ?? "").Trim();
                    int dbVehGroup = existing.VEHGROUP != null ? Convert.ToInt32(existing.VEHGROUP) : 0;

                    // If truck is already correctly bound to our sub-category code, we are done!
                    if (!string.IsNullOrWhiteSpace(currentCr) || cleanSub == "999999")
                    {
                        if (dbVehGroup > 0) return;
                    }
                }
                
                // Resolve a valid, numeric Vehicle Group code from the database if caller didn't provide one.
                // This prevents MySQL foreign key constraint violations (Error #1452) when a fake numeric code (e.g. 1) 
                // is hardcoded by callers but doesn't actually exist in the vehgroups table.
                int effectiveVehGroup = vehGroup.HasValue && vehGroup.Value > 0 ? vehGroup.Value : 0;
                // Zero or a negative caller value counts as "not given". If no active group
                // exists, or the query fails, the value stays 0 and is still written.
                if (effectiveVehGroup <= 0)
                {
                    try
                    {
                        // Query the first active vehicle group from the database to use as a safe default
                        int? defaultVg = await conn.QueryFirstOrDefaultAsync<int?>(
                            "SELECT CODE FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY CODE ASC LIMIT 1;",
                            null, trans);
                        
                        if (defaultVg.HasValue && defaultVg.Value > 0)
                        {
                            effectiveVehGroup = defaultVg.Value;
                        }
                    }
                    catch { }
                }

                // If the truck already exists but needs subcontractor binding or a vehicle group
                if (existing != null)
                {
                    string currentCr = Convert.ToString(existing.CRNUMBER ?? "").Trim();
                    // The update keys on the stored REGISTRATIONO rather than cleanReg, so a row
                    // found by the trimmed, case-insensitive retry is still hit by the exact-match
                    // WHERE.
                    string currentReg = Convert.ToString(existing.REGISTRATIONO ?? cleanReg).Trim();
                    int dbVehGroup = existing.VEHGROUP != null ? Convert.ToInt32(existing.VEHGROUP) : 0;
                    
                    // The default code never overwrites a blank CRNUMBER, so a truck found under
                    // "999999" keeps its blank company.
                    bool needsCrUpdate = string.IsNullOrWhiteSpace(currentCr) && cleanSub != "999999";
                    bool needsVehGroupUpdate = dbVehGroup <= 0 && effectiveVehGroup > 0;

                    // Execute combined update in a single statement if both are needed
                    if (needsCrUpdate && needsVehGroupUpdate)
                    {
                        // Company code is capped at 25 characters, matching the insert path.
                        string subToBind = cleanSub.Length > 25 ? cleanSub.Substring(0, 25) : cleanSub;
                        await conn.ExecuteAsync(@"
                            UPDATE truckinfo 
                            SET CRNUMBER = @SubCode, VEHGROUP = @VehGroup 
                            WHERE REGISTRATIONO = @Reg;", 
                            new { SubCode = subToBind, VehGroup = effectiveVehGroup, Reg = currentReg }, trans);
                    }
                    else if (needsCrUpdate)
                    {
                        string subToBind = cleanSub.Length > 25 ? cleanSub.Substring(0, 25) : cleanSub;
                        await conn.ExecuteAsync(@"
                            UPDATE truckinfo 
                            SET CRNUMBER = @SubCode 
                            WHERE REGISTRATIONO = @Reg;", 
                            new { SubCode = subToBind, Reg = currentReg }, trans);
                    }
                    else if (needsVehGroupUpdate)
                    {
                        // dbVehGroup is corrupt/unset (e.g. 0 or non-existent code). 
                        // We must update it to effectiveVehGroup to prevent any foreign key exceptions on login.
                        await conn.ExecuteAsync(@"
                            UPDATE truckinfo 
                            SET VEHGROUP = @VehGroup 
                            WHERE REGISTRATIONO = @Reg;", 
                            new { VehGroup = effectiveVehGroup, Reg = currentReg }, trans);
                    }
                    // An existing row is never reinserted, whether or not an update ran.
                    return;
                }

                // Not registered at all in truckinfo — create a fresh, complete truck record now!
                if (existing == null)
                {
                    // Also protect against trailer table duplicate if reg exists there
                    if (!string.IsNullOrWhiteSpace(cleanReg))
                    {
                        // A registration already held as a trailer is never also created as a
                        // truck; the trailer method makes the same check the other way round.
                        int trailerCount = await conn.ExecuteScalarAsync<int>(
                            "SELECT COUNT(*) FROM trailerainfo WHERE REGISTRATIONNO = @Reg;",
                            new { Reg = cleanReg }, trans);
                        if (trailerCount > 0)
                        {
                            return;
                        }
                    }

                    // Falls back to the fleet number when no registration was given; both are
                    // capped at 20 characters, e.g. a 23-character value keeps its first 20.
                    string regToInsert = !string.IsNullOrWhiteSpace(cleanReg) ? 
                        (cleanReg.Length > 20 ? cleanReg.Substring(0, 20) : cleanReg) : 
                        (cleanFleet.Length > 20 ? cleanFleet.Substring(0, 20) : cleanFleet);

                    // The fleet number is capped at 10 characters; without one, the first 10
                    // characters of regToInsert are used, so "ABC123456789" gives "ABC1234567".
                    string fleetToInsert = !string.IsNullOrWhiteSpace(cleanFleet) ? 
                        (cleanFleet.Length > 10 ? cleanFleet.Substring(0, 10) : cleanFleet) : 
                        (regToInsert.Length > 10 ? regToInsert.Substring(0, 10) : regToInsert);

                    string subToInsert = cleanSub.Length > 25 ? cleanSub.Substring(0, 25) : cleanSub;

                    // Values are truncated to the column lengths above to avoid MySQL "Data too long" exceptions
                    string sql = @"
                        INSERT INTO truckinfo (
                            REGISTRATIONO, FLEETNO, CRNUMBER, SUSPENDED, COSTGROUP, VEHGROUP
                        ) VALUES (
                            @Reg, @Fleet, @SubCode, 'N', 0, @VehGroup
                        );";

                    await conn.ExecuteAsync(sql, new 
                    { 
                        Reg = regToInsert, 
                        Fleet = fleetToInsert, 
                        SubCode = subToInsert,
                        VehGroup = effectiveVehGroup 
                    }, trans);

                    // Log system audit entry
                    try
                    {
                        await conn.ExecuteAsync(@"
                            INSERT INTO audit_logs (
                                entity_name, entity_id, action, changed_by_user_code, changed_by_user_name,
                                post_change_values, details, created_at
                            ) VALUES (
                                'Truck', @Reg, 'CREATE', 'SYSTEM', 'Auto-Provisioning',
                                @PostJson, @Details, @Now
                            );",
                            new
                            {
                                Reg = regToInsert,
                                PostJson = $"{{\"RegistrationNo\":\"{regToInsert}\",\"FleetNo\":\"{fleetToInsert}\",\"CompanyCode\":\"{subToInsert}\",\"VehGroup\":{effectiveVehGroup}}}",
                                Details = $"Auto-provisioned truck {fleetToInsert} ({regToInsert}) under company {subToInsert}",
                                Now = DateTime.UtcNow
                            }, trans);
                    }
                    catch { }
                }
            }
            catch
            {
                // Fail silently to ensure core functional status (like assigning duties) isn't blocked by local provisioning exceptions.
            }
        }

        /// <summary>
        /// Creates a trailer record if the registration is in neither trailerainfo nor truckinfo;
        /// unlike the truck method it never rebinds or updates an existing row. Errors are
        /// swallowed.
        /// </summary>
        public static async Task EnsureSubcontractorTrailerExistsAsync(
            IDbConnection conn, 
            string regNo, 
            string fleetNo, 
            string subCode, 
            IDbTransaction? trans = null,
            int? vehGroup = null,
            int trailerPos = 1)
        {
            string cleanReg = (regNo ?? "").Trim().ToUpperInvariant();
            string cleanFleet = (fleetNo ?? "").Trim().ToUpperInvariant();
            string cleanSub = (subCode ?? "").Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(cleanReg) && string.IsNullOrWhiteSpace(cleanFleet))
                return;

            if (string.IsNullOrWhiteSpace(cleanSub))
                cleanSub = "999999"; // Fallback default Talnomex code

            try
            {
                // FIRST: Check if there is a record in trailerainfo by RegNo
                dynamic existing = null;
                // With no registration, both existence checks are skipped and a trailer is
                // inserted keyed by the fleet number, with no duplicate check.
                if (!string.IsNullOrWhiteSpace(cleanReg))
                {
                    // The match is exact on the cleaned registration with no company filter, so a
                    // trailer owned by any company counts as present.
                    existing = await conn.QueryFirstOrDefaultAsync<object>(@"
                        SELECT REGISTRATIONNO, FLEETNO, COMPANY, VEHGROUP 
                        FROM trailerainfo 
                        WHERE REGISTRATIONNO = @Reg
                        LIMIT 1;",
                        new { Reg = cleanReg }, trans);

                    if (existing != null)
                    {
                        // Already exists
                        return;
                    }
                }

                // Check if this entity is already registered as a prime mover (truck) in the truckinfo table!
                if (!string.IsNullOrWhiteSpace(cleanReg))
                {
                    // A registration already held as a truck is not duplicated as a trailer.
                    int truckCount = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM truckinfo WHERE REGISTRATIONO = @Reg;",
                        new { Reg = cleanReg }, trans);
                    if (truckCount > 0)
                    {
                        // It's already registered as a prime mover truck!
                        return;
                    }
                }

                // Resolve a valid Vehicle Group code from the database if caller didn't provide one.
                int effectiveVehGroup = vehGroup.HasValue && vehGroup.Value > 0 ? vehGroup.Value : 0;
                if (effectiveVehGroup <= 0)
                {
                    try
                    {
                        int? defaultVg = await conn.QueryFirstOrDefaultAsync<int?>(
                            "SELECT CODE FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY CODE ASC LIMIT 1;",
                            null, trans);

                        if (defaultVg.HasValue && defaultVg.Value > 0)
                        {
                            effectiveVehGroup = defaultVg.Value;
                        }
                    }
                    catch { }
                }

                // Not registered at all in trailerainfo — create the trailer record now
                if (existing == null)
                {
                    // Same truncation as the truck method: 20 characters for the registration, 10
                    // for the fleet number, 25 for the company.
                    string regToInsert = !string.IsNullOrWhiteSpace(cleanReg) ? 
                        (cleanReg.Length > 20 ? cleanReg.Substring(0, 20) : cleanReg) : 
                        (cleanFleet.Length > 20 ? cleanFleet.Substring(0, 20) : cleanFleet);

                    string fleetToInsert = !string.IsNullOrWhiteSpace(cleanFleet) ? 
                        (cleanFleet.Length > 10 ? cleanFleet.Substring(0, 10) : cleanFleet) : 
                        (regToInsert.Length > 10 ? regToInsert.Substring(0, 10) : regToInsert);

                    string subToInsert = cleanSub.Length > 25 ? cleanSub.Substring(0, 25) : cleanSub;

                    // Any position other than 2, including 0 or negatives, is stored as 1.
                    int posToInsert = trailerPos == 2 ? 2 : 1;

                    string sql = @"
                        INSERT INTO trailerainfo (
                            REGISTRATIONNO, FLEETNO, COMPANY, SUSPENDED, COSTGROUP, VEHGROUP, TRAILERPOS
                        ) VALUES (
                            @Reg, @Fleet, @SubCode, 'N', 0, @VehGroup, @TrailerPos
                        );";

                    await conn.ExecuteAsync(sql, new 
                    { 
                        Reg = regToInsert, 
                        Fleet = fleetToInsert, 
                        SubCode = subToInsert,
                        VehGroup = effectiveVehGroup,
                        TrailerPos = posToInsert
                    }, trans);

                    // Log system audit entry
                    try
                    {
                        await conn.ExecuteAsync(@"
                            INSERT INTO audit_logs (
                                entity_name, entity_id, action, changed_by_user_code, changed_by_user_name,
                                post_change_values, details, created_at
                            ) VALUES (
                                'Trailer', @Reg, 'CREATE', 'SYSTEM', 'Auto-Provisioning',
                                @PostJson, @Details, @Now
                            );",
                            new
                            {
                                Reg = regToInsert,
                                PostJson = $"{{\"RegistrationNo\":\"{regToInsert}\",\"FleetNo\":\"{fleetToInsert}\",\"CompanyCode\":\"{subToInsert}\",\"VehGroup\":{effectiveVehGroup},\"TrailerPos\":{posToInsert}}}",
                                Details = $"Auto-provisioned trailer {fleetToInsert} ({regToInsert}) under company {subToInsert}",
                                Now = DateTime.UtcNow
                            }, trans);
                    }
                    catch { }
                }
            }
            catch
            {
                // Fail silently
            }
        }
    }
}
