using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Dapper;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Controllers;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Routes resolve under api/AssetSetup from the controller name, and [ApiController] makes body
    /// binding come from JSON for the DTO parameters marked [FromBody].
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class AssetSetupController : ControllerBase
    {
        /// <summary>
        /// Each action calls CreateConnection once and disposes the connection through a using
        /// declaration when the action returns, so no connection or transaction is shared between
        /// requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// GetTableSchema accepts only names in this set, because it splices the name into SQL text
        /// where a parameter can't be used. OrdinalIgnoreCase lets "Fleet" or "FLEET" pass, and the
        /// name is then used as the caller typed it, trimmed.
        /// </summary>
        private static readonly HashSet<string> AllowedAssetSchemaTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "fleet",
            "trailers",
            "asset_types",
            "asset_categories",
            "asset_groups",
            "asset_costing_groups",
            "asset_makes",
            "asset_models",
            "asset_axle_mass",
            "asset_combinations"
        };

        public AssetSetupController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        // --- Costing Groups & GL Account Maps ---
        [HttpGet("costing-groups/lookups")]
        public async Task<IActionResult> GetCostingGroupLookups()
        {
            // The four reads run one after another on this one connection. Dapper opens a closed
            // connection for each call and closes it again afterwards, so an explicit Open is only
            // needed where a transaction must be started.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Fleet types and value types have the same Code/Description shape, so one DTO holds
            // both, and each list is sorted by description.
            var fleetTypesQuery = "SELECT autono as Code, description as Description FROM fleettypes ORDER BY description ASC";
            var fleetTypes = await connection.QueryAsync<CostingGroupLookupItemDto>(fleetTypesQuery);

            var valueTypesQuery = "SELECT autono as Code, description as Description FROM valuetypes ORDER BY description ASC";
            var valueTypes = await connection.QueryAsync<CostingGroupLookupItemDto>(valueTypesQuery);

            // System types also fill Section and ProfitLoss on the same DTO. For the other lookups
            // Dapper finds no such columns and leaves those members at their default values.
            var systemTypesQuery = "SELECT SYSTEMNO as Code, DESCRIPTION as Description, SYSTEMSECTION as Section, PROFITLOSS as ProfitLoss FROM systemtypes ORDER BY DESCRIPTION ASC";
            var systemTypes = await connection.QueryAsync<CostingGroupLookupItemDto>(systemTypesQuery);

            // The COALESCE counts a NULL SUSPENDED as active, so only accounts that are active by
            // that rule are offered. Map rows that already point at a suspended account still show
            // in GetCostingGroupDetail, which LEFT JOINs glaccounts without this filter.
            var glAccountsQuery = "SELECT GLCODE as GlCode, GLDESCRIPTION as Description FROM glaccounts WHERE COALESCE(SUSPENDED, 'N') = 'N' ORDER BY GLDESCRIPTION ASC";
            var glAccounts = await connection.QueryAsync<CostingGroupGlAccountDto>(glAccountsQuery);

            // The anonymous object takes its member names from the locals, so these become the
            // JSON keys fleetTypes, valueTypes, systemTypes and glAccounts, and renaming a local
            // changes the response shape.
            return Ok(new
            {
                fleetTypes,
                valueTypes,
                systemTypes,
                glAccounts
            });
        }

        [HttpGet("costing-groups")]
        public async Task<IActionResult> GetCostingGroups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // COUNT on the joined detail column skips the NULLs that the LEFT JOIN produces. A
            // group with no map rows therefore reports DetailCount 0, where COUNT(*) would give 1.
            var query = @"
                SELECT 
                    cg.CODE as Code, 
                    cg.DESCRIPTION as Description, 
                    COALESCE(cg.SUSPENDED, 'N') as Suspended,
                    COUNT(cgd.costgroupmo) as DetailCount
                FROM costgroups cg
                LEFT JOIN costgroupsdetail cgd ON cg.CODE = cgd.costgroupmo
                GROUP BY cg.CODE, cg.DESCRIPTION, cg.SUSPENDED
                ORDER BY cg.DESCRIPTION ASC";
            // Reading as object gives Dapper's dynamic rows, and the column aliases become the
            // JSON field names.
            var groups = await connection.QueryAsync<object>(query);
            return Ok(groups);
        }

        [HttpGet("costing-groups/{code}")]
        public async Task<IActionResult> GetCostingGroupDetail(int code)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // The header and its lines come from two queries. A missing header answers 404 before
            // the lines are read.
            var groupQuery = "SELECT CODE as Code, DESCRIPTION as Description, COALESCE(SUSPENDED, 'N') as Suspended FROM costgroups WHERE CODE = @Code";
            var group = await connection.QueryFirstOrDefaultAsync<dynamic>(groupQuery, new { Code = code });
            
            if (group == null) return NotFound(new { message = "Cost group not found" });

            // Each lookup is LEFT JOINed, so a map row whose fleet, value or system type has no
            // lookup row still appears, labelled from its number: fleettype 7 with no fleettypes
            // row shows as "Fleet Type 7". A missing GL account gives an empty GlDescription
            // instead of dropping the row.
            var detailsQuery = @"
                SELECT 
                    cgd.costgroupmo as CostGroupNo,
                    cgd.fleettype as FleetType,
                    COALESCE(ft.description, CONCAT('Fleet Type ', cgd.fleettype)) as FleetTypeName,
                    cgd.valuetype as ValueType,
                    COALESCE(vt.description, CONCAT('Value Type ', cgd.valuetype)) as ValueTypeName,
                    cgd.systemtype as SystemType,
                    COALESCE(st.DESCRIPTION, CONCAT('System Type ', cgd.systemtype)) as SystemTypeName,
                    cgd.glcode as GlCode,
                    COALESCE(g.GLDESCRIPTION, '') as GlDescription
                FROM costgroupsdetail cgd
                LEFT JOIN fleettypes ft ON cgd.fleettype = ft.autono
                LEFT JOIN valuetypes vt ON cgd.valuetype = vt.autono
                LEFT JOIN systemtypes st ON cgd.systemtype = st.SYSTEMNO
                LEFT JOIN glaccounts g ON cgd.glcode = g.GLCODE
                WHERE cgd.costgroupmo = @Code
                ORDER BY cgd.systemtype ASC, cgd.fleettype ASC, cgd.valuetype ASC";
            
            // Dapper returns an empty sequence when the group has no map rows, so details
            // serialises as an empty array, not null.
            var details = await connection.QueryAsync<dynamic>(detailsQuery, new { Code = code });

            return Ok(new { group, details });
        }

        [HttpPost("costing-groups")]
        public async Task<IActionResult> SaveCostingGroup([FromBody] CostGroupSaveDto dto)
        {
            // A description that is empty or only whitespace is refused before any connection is
            // made. The value is stored trimmed.
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { message = "Description is required" });

            // BeginTransaction needs an open connection, and Dapper only opens the connection
            // inside its own calls, so it is opened here first. The cast through object to
            // DbConnection reaches OpenAsync, and it throws InvalidCastException if the factory's
            // connection is not a DbConnection.
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)(object)connection).OpenAsync();
            
            // The header write and the map replacement commit together or not at all. Each Dapper
            // call below passes tx so that it runs inside this transaction.
            using var tx = connection.BeginTransaction();
            try
            {
                // A code of 0 or below means a new group. The generated code replaces it so that
                // the map rows below attach to the new header.
                int code = dto.Code;
                if (code <= 0)
                {
                    // Both statements go in one command, so SELECT LAST_INSERT_ID() runs on the
                    // same MySQL session right after the INSERT and returns the key that INSERT
                    // generated.
                    var insertQuery = @"
                        INSERT INTO costgroups (DESCRIPTION, SUSPENDED)
                        VALUES (@Description, @Suspended);
                        SELECT LAST_INSERT_ID();";
                    // The bool becomes the text flag the reads coalesce, true giving 'Y' and false
                    // 'N'. The description is trimmed, so " Tippers " is saved as "Tippers".
                    code = await connection.ExecuteScalarAsync<int>(insertQuery, new
                    {
                        Description = dto.Description.Trim(),
                        Suspended = dto.Suspended ? "Y" : "N"
                    }, tx);
                }
                else
                {
                    var updateQuery = @"
                        UPDATE costgroups
                        SET DESCRIPTION = @Description,
                            SUSPENDED = @Suspended
                        WHERE CODE = @Code";
                    await connection.ExecuteAsync(updateQuery, new
                    {
                        Code = code,
                        Description = dto.Description.Trim(),
                        Suspended = dto.Suspended ? "Y" : "N"
                    }, tx);
                }

                // A null Details leaves the existing map untouched. An empty list clears every map
                // row, because the delete below runs and the loop then finds nothing to insert.
                if (dto.Details != null)
                {
                    // The map is replaced as a whole: all rows for the code are deleted first,
                    // then the posted lines are inserted. Posted lines therefore never have to
                    // match old rows.
                    await connection.ExecuteAsync("DELETE FROM costgroupsdetail WHERE costgroupmo = @Code", new { Code = code }, tx);

                    foreach (var detail in dto.Details)
                    {
                        // Lines with a blank GL code are skipped, so clearing the code in a posted
                        // line removes that mapping. For example, three posted lines with one
                        // blank leave two rows.
                        if (!string.IsNullOrWhiteSpace(detail.GlCode))
                        {
                            var detailQuery = @"
                                INSERT INTO costgroupsdetail (costgroupmo, fleettype, valuetype, systemtype, glcode)
                                VALUES (@CostGroupNo, @FleetType, @ValueType, @SystemType, @GlCode)";
                            // The three type numbers are passed as they arrive, and their member
                            // names serve as parameter names. Only the GL code is trimmed.
                            await connection.ExecuteAsync(detailQuery, new
                            {
                                CostGroupNo = code,
                                detail.FleetType,
                                detail.ValueType,
                                detail.SystemType,
                                GlCode = detail.GlCode.Trim()
                            }, tx);
                        }
                    }
                }

                // Commit comes last, so a failed statement anywhere above goes to the catch and no
                // part of the save is kept.
                tx.Commit();
                return Ok(new { success = true, code });
            }
            catch (Exception ex)
            {
                // The rollback undoes the header insert or update together with the detail delete
                // and inserts. The exception text goes back to the client as message with status
                // 500.
                tx.Rollback();
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [HttpPost("costing-groups/{code}/details")]
        public async Task<IActionResult> SaveCostingGroupDetailItem(int code, [FromBody] CostGroupDetailSaveDto dto)
        {
            // Adds or edits one map line and leaves the group's other lines alone, whereas
            // SaveCostingGroup replaces them all.
            if (string.IsNullOrWhiteSpace(dto.GlCode))
                return BadRequest(new { message = "GL Account Code is required." });

            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)(object)connection).OpenAsync();
            
            using var tx = connection.BeginTransaction();
            try
            {
                // Verify group exists
                var groupCheckQuery = "SELECT COUNT(*) FROM costgroups WHERE CODE = @Code";
                // The existence check runs inside the transaction. Returning NotFound leaves
                // before Commit, so nothing is written.
                int exists = await connection.ExecuteScalarAsync<int>(groupCheckQuery, new { Code = code }, tx);
                if (exists == 0)
                    return NotFound(new { message = "Cost group not found." });

                // If it's an update of a specific existing row
                if (dto.OldFleetType.HasValue && dto.OldValueType.HasValue && dto.OldSystemType.HasValue)
                {
                    // A line is found by group code plus the three type numbers, so changing any
                    // of them gives the line a new identity. The row under the old triple is
                    // deleted, and the new one is inserted below. All three Old values must be
                    // present; with any missing the request is handled as an add.
                    var deleteOldQuery = @"
                        DELETE FROM costgroupsdetail 
                        WHERE costgroupmo = @Code 
                          AND fleettype = @OldFleetType 
                          AND valuetype = @OldValueType 
                          AND systemtype = @OldSystemType";
                    await connection.ExecuteAsync(deleteOldQuery, new
                    {
                        Code = code,
                        OldFleetType = dto.OldFleetType.Value,
                        OldValueType = dto.OldValueType.Value,
                        OldSystemType = dto.OldSystemType.Value
                    }, tx);
                }

                // If the new row hits an existing unique key, MySQL's ON DUPLICATE KEY UPDATE
                // overwrites that row's glcode instead of failing. Posting a line that already
                // exists then works as a GL code edit.
                var upsertQuery = @"
                    INSERT INTO costgroupsdetail (costgroupmo, fleettype, valuetype, systemtype, glcode)
                    VALUES (@CostGroupNo, @FleetType, @ValueType, @SystemType, @GlCode)
                    ON DUPLICATE KEY UPDATE glcode = VALUES(glcode);";
                // The GL code is trimmed, while the type numbers are stored exactly as posted.
                await connection.ExecuteAsync(upsertQuery, new
                {
                    CostGroupNo = code,
                    FleetType = dto.FleetType,
                    ValueType = dto.ValueType,
                    SystemType = dto.SystemType,
                    GlCode = dto.GlCode.Trim()
                }, tx);

                tx.Commit();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                tx.Rollback();
                // Any failure in the delete or the upsert rolls back both, so an edit never loses
                // the old line without writing the new one.
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// The query-string triple names the line, together with the group code in the route. This
        /// is a single statement, so it runs without a transaction on the connection Dapper opens.
        /// </summary>
        [HttpDelete("costing-groups/{code}/details")]
        public async Task<IActionResult> DeleteCostingGroupDetailItem(
            int code, 
            [FromQuery] int fleetType, 
            [FromQuery] int valueType, 
            [FromQuery] int systemType)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var query = @"
                DELETE FROM costgroupsdetail 
                WHERE costgroupmo = @Code 
                  AND fleettype = @FleetType 
                  AND valuetype = @ValueType 
                  AND systemtype = @SystemType";
            // affectedRows is 0 when no line matched, and the response is still 200 with success
            // true.
            var affected = await connection.ExecuteAsync(query, new { Code = code, FleetType = fleetType, ValueType = valueType, SystemType = systemType });
            return Ok(new { success = true, affectedRows = affected });
        }

        /// <summary>
        /// Despite the DELETE verb, this only flips the suspension flag. COALESCE makes an existing
        /// row with a NULL flag read as 'N', so QueryFirstOrDefault returns null only when no row
        /// has that code, and that null is what the 404 checks.
        /// </summary>
        [HttpDelete("costing-groups/{code}")]
        public async Task<IActionResult> ToggleCostingGroupSuspension(int code)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var statusQuery = "SELECT COALESCE(SUSPENDED, 'N') FROM costgroups WHERE CODE = @Code";
            var currentStatus = await connection.QueryFirstOrDefaultAsync<string>(statusQuery, new { Code = code });
            if (currentStatus == null) return NotFound(new { message = "Cost group not found" });

            // 'Y' becomes 'N', and anything else, including 'N' or any other stored text, becomes
            // 'Y'. The response reports the new state, for example suspended: true after flipping
            // an 'N' row.
            var newStatus = currentStatus == "Y" ? "N" : "Y";
            var updateQuery = "UPDATE costgroups SET SUSPENDED = @Status WHERE CODE = @Code";
            await connection.ExecuteAsync(updateQuery, new { Status = newStatus, Code = code });
            return Ok(new { success = true, suspended = newStatus == "Y" });
        }

        [HttpDelete("costing-groups/{code}/hard-delete")]
        public async Task<IActionResult> HardDeleteCostingGroup(int code)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // The group cannot be removed while any truckinfo or trailerainfo row names it in
            // COSTGROUP. Both counts go into the message, for example "3 truck(s) and 0
            // trailer(s)". These checks run before the explicit open, using Dapper's own open and
            // close.
            int truckRefs = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM truckinfo WHERE COSTGROUP = @Code", new { Code = code });
            int trailerRefs = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM trailerainfo WHERE COSTGROUP = @Code", new { Code = code });

            if (truckRefs > 0 || trailerRefs > 0)
                return BadRequest(new { message = $"Cannot delete Cost Group #{code} because it is currently assigned to {truckRefs} truck(s) and {trailerRefs} trailer(s). Please suspend it instead." });

            // The connection is opened only now, because the transaction below needs it open.
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)(object)connection).OpenAsync();

            using var tx = connection.BeginTransaction();
            try
            {
                // Map rows are deleted before the header in the same transaction, so a failure in
                // either statement leaves both in place.
                await connection.ExecuteAsync("DELETE FROM costgroupsdetail WHERE costgroupmo = @Code", new { Code = code }, tx);
                var delQuery = "DELETE FROM costgroups WHERE CODE = @Code";
                await connection.ExecuteAsync(delQuery, new { Code = code }, tx);

                tx.Commit();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                tx.Rollback();
                return StatusCode(500, new { message = ex.Message });
            }
        }

        // --- Asset Groups ---
        [HttpGet("groups")]
        public async Task<IActionResult> GetAssetGroups()
        {
            // Every vehgroups row is returned, suspended ones included, and a NULL flag reads as
            // 'N'.
            using var connection = _dbConnectionFactory.CreateConnection();
            var query = @"
                SELECT 
                    CODE as Code, 
                    DESCRIPTION as Description, 
                    COALESCE(SUSPENDED, 'N') as Suspended
                FROM vehgroups
                ORDER BY DESCRIPTION ASC";
            var groups = await connection.QueryAsync<dynamic>(query);
            return Ok(groups);
        }

        [HttpPost("groups")]
        public async Task<IActionResult> SaveAssetGroup([FromBody] SimpleLookupDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { message = "Description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Each branch runs a single statement, so no transaction or explicit open is needed.
            // On insert, the INSERT and LAST_INSERT_ID() still share one command and one session.
            if (dto.Code <= 0)
            {
                var insertQuery = @"
                    INSERT INTO vehgroups (DESCRIPTION, SUSPENDED)
                    VALUES (@Description, @Suspended);
                    SELECT LAST_INSERT_ID();";
                int code = await connection.ExecuteScalarAsync<int>(insertQuery, new 
                { 
                    Description = dto.Description.Trim(),
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                // An insert answers with the generated code, and an update echoes back the posted
                // code.
                return Ok(new { success = true, code });
            }
            else
            {
                var updateQuery = @"
                    UPDATE vehgroups
                    SET DESCRIPTION = @Description,
                        SUSPENDED = @Suspended
                    WHERE CODE = @Code";
                await connection.ExecuteAsync(updateQuery, new 
                { 
                    Code = dto.Code,
                    Description = dto.Description.Trim(),
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, code = dto.Code });
            }
        }

        /// <summary>
        /// This is the same flag flip as ToggleCostingGroupSuspension, applied to vehgroups.
        /// </summary>
        [HttpDelete("groups/{code}")]
        public async Task<IActionResult> ToggleAssetGroup(int code)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var statusQuery = "SELECT COALESCE(SUSPENDED, 'N') FROM vehgroups WHERE CODE = @Code";
            var currentStatus = await connection.QueryFirstOrDefaultAsync<string>(statusQuery, new { Code = code });
            if (currentStatus == null) return NotFound(new { message = "Asset group not found" });

            var newStatus = currentStatus == "Y" ? "N" : "Y";
            var updateQuery = "UPDATE vehgroups SET SUSPENDED = @Status WHERE CODE = @Code";
            await connection.ExecuteAsync(updateQuery, new { Status = newStatus, Code = code });
            return Ok(new { success = true, suspended = newStatus == "Y" });
        }

        [HttpDelete("groups/{code}/hard-delete")]
        public async Task<IActionResult> HardDeleteAssetGroup(int code)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // The group is read first, both for the 404 and so that the refusal message can quote
            // its description.
            var group = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT CODE as Code, DESCRIPTION as Description FROM vehgroups WHERE CODE = @Code", 
                new { Code = code });
            
            if (group == null) return NotFound(new { message = "Asset group not found" });

            // Assets point at a group through VEHGROUP, and any reference blocks the delete. For
            // example, 0 trucks and 2 trailers still answers 400.
            int truckRefs = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM truckinfo WHERE VEHGROUP = @Code", 
                new { Code = code });
                
            int trailerRefs = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM trailerainfo WHERE VEHGROUP = @Code", 
                new { Code = code });

            if (truckRefs > 0 || trailerRefs > 0)
                return BadRequest(new { message = $"Cannot delete Vehicle Group '{group.Description}' (Code #{code}) because it is currently assigned to {truckRefs} truck(s) and {trailerRefs} trailer(s). Please suspend it instead." });

            // A single statement removes the row, with no child rows to clear first and no
            // transaction.
            await connection.ExecuteAsync("DELETE FROM vehgroups WHERE CODE = @Code", new { Code = code });
            return Ok(new { success = true });
        }

        // --- Asset Categories ---
        [HttpGet("categories")]
        public async Task<IActionResult> GetAssetCategories()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Category codes from this table also name model categories in GetAssetModels and unit
            // categories in GetUnits, where vehcategories is joined on CODE.
            var query = @"
                SELECT 
                    CODE as Code, 
                    DESCRIPTION as Description, 
                    COALESCE(SUSPENDED, 'N') as Suspended
                FROM vehcategories
                ORDER BY DESCRIPTION ASC";
            var categories = await connection.QueryAsync<dynamic>(query);
            return Ok(categories);
        }

        [HttpPost("categories")]
        public async Task<IActionResult> SaveAssetCategory([FromBody] SimpleLookupDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { message = "Description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Uses the same insert-or-update rule as SaveAssetGroup, applied to vehcategories.
            if (dto.Code <= 0)
            {
                var insertQuery = @"
                    INSERT INTO vehcategories (DESCRIPTION, SUSPENDED)
                    VALUES (@Description, @Suspended);
                    SELECT LAST_INSERT_ID();";
                int code = await connection.ExecuteScalarAsync<int>(insertQuery, new 
                { 
                    Description = dto.Description.Trim(),
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, code });
            }
            else
            {
                var updateQuery = @"
                    UPDATE vehcategories
                    SET DESCRIPTION = @Description,
                        SUSPENDED = @Suspended
                    WHERE CODE = @Code";
                await connection.ExecuteAsync(updateQuery, new 
                { 
                    Code = dto.Code,
                    Description = dto.Description.Trim(),
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, code = dto.Code });
            }
        }

        /// <summary>
        /// Flips the suspension flag on vehcategories the same way as the other toggles.
        /// </summary>
        [HttpDelete("categories/{code}")]
        public async Task<IActionResult> ToggleAssetCategory(int code)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var statusQuery = "SELECT COALESCE(SUSPENDED, 'N') FROM vehcategories WHERE CODE = @Code";
            var currentStatus = await connection.QueryFirstOrDefaultAsync<string>(statusQuery, new { Code = code });
            if (currentStatus == null) return NotFound(new { message = "Asset category not found" });

            var newStatus = currentStatus == "Y" ? "N" : "Y";
            var updateQuery = "UPDATE vehcategories SET SUSPENDED = @Status WHERE CODE = @Code";
            await connection.ExecuteAsync(updateQuery, new { Status = newStatus, Code = code });
            return Ok(new { success = true, suspended = newStatus == "Y" });
        }

        // --- Asset Makes ---
        [HttpGet("makes")]
        public async Task<IActionResult> GetAssetMakes()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // COUNT(mo.id) over the LEFT JOIN gives 0 for makes without models. DeleteAssetMake
            // checks the same count before it allows a delete. Every make column that is selected
            // is also listed in GROUP BY.
            var query = @"
                SELECT 
                    m.id as Id,
                    m.name as Name,
                    m.code as Code,
                    COALESCE(m.suspended, 'N') as Suspended,
                    m.created_at as CreatedAt,
                    COUNT(mo.id) as ModelCount
                FROM asset_makes m
                LEFT JOIN asset_models mo ON m.id = mo.make_id
                GROUP BY m.id, m.name, m.code, m.suspended, m.created_at
                ORDER BY m.name ASC";
            var makes = await connection.QueryAsync<dynamic>(query);
            return Ok(makes);
        }

        [HttpPost("makes")]
        public async Task<IActionResult> SaveAssetMake([FromBody] MakeSaveDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Name))
                return BadRequest(new { message = "Make name is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            if (dto.Id <= 0)
            {
                var insertQuery = @"
                    INSERT INTO asset_makes (name, code, suspended)
                    VALUES (@Name, @Code, @Suspended);
                    SELECT LAST_INSERT_ID();";
                // An empty or whitespace Code is stored as NULL rather than "", on insert and on
                // update. The name is trimmed.
                int id = await connection.ExecuteScalarAsync<int>(insertQuery, new 
                { 
                    Name = dto.Name.Trim(),
                    Code = string.IsNullOrWhiteSpace(dto.Code) ? null : dto.Code.Trim(),
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, id });
            }
            else
            {
                var updateQuery = @"
                    UPDATE asset_makes
                    SET name = @Name,
                        code = @Code,
                        suspended = @Suspended
                    WHERE id = @Id";
                await connection.ExecuteAsync(updateQuery, new 
                { 
                    Id = dto.Id,
                    Name = dto.Name.Trim(),
                    Code = string.IsNullOrWhiteSpace(dto.Code) ? null : dto.Code.Trim(),
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, id = dto.Id });
            }
        }

        /// <summary>
        /// Only the make's own flag changes, and its models keep their suspension flags.
        /// </summary>
        [HttpDelete("makes/{id}")]
        public async Task<IActionResult> ToggleAssetMake(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var statusQuery = "SELECT COALESCE(suspended, 'N') FROM asset_makes WHERE id = @Id";
            var currentStatus = await connection.QueryFirstOrDefaultAsync<string>(statusQuery, new { Id = id });
            if (currentStatus == null) return NotFound(new { message = "Make not found" });

            var newStatus = currentStatus == "Y" ? "N" : "Y";
            var updateQuery = "UPDATE asset_makes SET suspended = @Status WHERE id = @Id";
            await connection.ExecuteAsync(updateQuery, new { Status = newStatus, Id = id });
            return Ok(new { success = true, suspended = newStatus == "Y" });
        }

        [HttpDelete("makes/{id}/hard-delete")]
        public async Task<IActionResult> DeleteAssetMake(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var make = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT id, name FROM asset_makes WHERE id = @Id",
                new { Id = id });
            if (make == null) return NotFound(new { message = "Make not found" });

            // The name is kept for the messages and for the asset checks below, which match assets
            // by name.
            string makeName = (string)make.name;

            // Models are checked first, because asset_models refers to the make by make_id. A make
            // with 2 models is refused with that count before any asset lookup runs.
            int modelRefs = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM asset_models WHERE make_id = @Id",
                new { Id = id });

            if (modelRefs > 0)
                return BadRequest(new { message = $"Cannot delete make \"{makeName}\" because it has {modelRefs} linked model(s). Please delete or reassign the linked models first, or suspend this make." });

            // truckinfo and trailerainfo hold the make as text, so references are found by name
            // with UPPER on both sides: "Volvo" matches a MAKE of "VOLVO". Renaming a make changes
            // which assets this check finds.
            int truckCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM truckinfo WHERE UPPER(MAKE) = UPPER(@Name)",
                new { Name = makeName });
            int trailerCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM trailerainfo WHERE UPPER(MAKE) = UPPER(@Name)",
                new { Name = makeName });

            // Trucks and trailers are added into one asset count for the message, so 2 trucks and
            // 1 trailer report 3 asset(s).
            if (truckCount + trailerCount > 0)
                return BadRequest(new { message = $"Cannot delete make \"{makeName}\" because it is currently assigned to {truckCount + trailerCount} asset(s). You can suspend it instead." });

            await connection.ExecuteAsync("DELETE FROM asset_makes WHERE id = @Id", new { Id = id });
            return Ok(new { success = true, message = "Make \"" + makeName + "\" deleted successfully." });
        }

        // --- Asset Models ---
        [HttpGet("models")]
        public async Task<IActionResult> GetAssetModels([FromQuery] int? makeId)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // When makeId is absent from the query string it binds as null, @MakeId IS NULL is
            // true, and every model is listed. The inner JOIN leaves out models whose make_id
            // matches no make. The LEFT JOIN keeps models with no category or an unknown one, and
            // gives them a null CategoryName.
            var query = @"
                SELECT 
                    mo.id as Id,
                    mo.make_id as MakeId,
                    m.name as MakeName,
                    mo.name as Name,
                    mo.code as Code,
                    mo.category_code as CategoryCode,
                    vc.DESCRIPTION as CategoryName,
                    COALESCE(mo.suspended, 'N') as Suspended,
                    mo.created_at as CreatedAt
                FROM asset_models mo
                JOIN asset_makes m ON mo.make_id = m.id
                LEFT JOIN vehcategories vc ON mo.category_code = vc.CODE
                WHERE (@MakeId IS NULL OR mo.make_id = @MakeId)
                ORDER BY m.name ASC, mo.name ASC";
            var models = await connection.QueryAsync<dynamic>(query, new { MakeId = makeId });
            return Ok(models);
        }

        [HttpPost("models")]
        public async Task<IActionResult> SaveAssetModel([FromBody] ModelSaveDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Name))
                return BadRequest(new { message = "Model name is required" });

            // MakeId must be positive, and a zero or negative make is refused before any
            // connection is made.
            if (dto.MakeId <= 0)
                return BadRequest(new { message = "Valid Make is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            if (dto.Id <= 0)
            {
                var insertQuery = @"
                    INSERT INTO asset_models (make_id, name, code, category_code, suspended)
                    VALUES (@MakeId, @Name, @Code, @CategoryCode, @Suspended);
                    SELECT LAST_INSERT_ID();";
                // A CategoryCode of 0 or below is written as NULL, the same as no category. Code
                // follows the blank-to-NULL rule used for makes, and the name is trimmed.
                int id = await connection.ExecuteScalarAsync<int>(insertQuery, new 
                { 
                    MakeId = dto.MakeId,
                    Name = dto.Name.Trim(),
                    Code = string.IsNullOrWhiteSpace(dto.Code) ? null : dto.Code.Trim(),
                    CategoryCode = dto.CategoryCode > 0 ? (int?)dto.CategoryCode : null,
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, id });
            }
            else
            {
                var updateQuery = @"
                    UPDATE asset_models
                    SET make_id = @MakeId,
                        name = @Name,
                        code = @Code,
                        category_code = @CategoryCode,
                        suspended = @Suspended
                    WHERE id = @Id";
                await connection.ExecuteAsync(updateQuery, new 
                { 
                    Id = dto.Id,
                    MakeId = dto.MakeId,
                    Name = dto.Name.Trim(),
                    Code = string.IsNullOrWhiteSpace(dto.Code) ? null : dto.Code.Trim(),
                    CategoryCode = dto.CategoryCode > 0 ? (int?)dto.CategoryCode : null,
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, id = dto.Id });
            }
        }

        /// <summary>
        /// Flips the model's own flag, using the same rule as the other toggles.
        /// </summary>
        [HttpDelete("models/{id}")]
        public async Task<IActionResult> ToggleAssetModel(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var statusQuery = "SELECT COALESCE(suspended, 'N') FROM asset_models WHERE id = @Id";
            var currentStatus = await connection.QueryFirstOrDefaultAsync<string>(statusQuery, new { Id = id });
            if (currentStatus == null) return NotFound(new { message = "Model not found" });

            var newStatus = currentStatus == "Y" ? "N" : "Y";
            var updateQuery = "UPDATE asset_models SET suspended = @Status WHERE id = @Id";
            await connection.ExecuteAsync(updateQuery, new { Status = newStatus, Id = id });
            return Ok(new { success = true, suspended = newStatus == "Y" });
        }

        [HttpDelete("models/{id}/hard-delete")]
        public async Task<IActionResult> DeleteAssetModel(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var model = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT id, name FROM asset_models WHERE id = @Id",
                new { Id = id });
            if (model == null) return NotFound(new { message = "Model not found" });

            string modelName = (string)model.name;

            // As with makes, assets are matched on model text without regard to case. The counts
            // therefore cover every truck or trailer whose model column equals this name, whatever
            // their make.
            int truckCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM truckinfo WHERE UPPER(model) = UPPER(@Name)",
                new { Name = modelName });
            int trailerCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM trailerainfo WHERE UPPER(model) = UPPER(@Name)",
                new { Name = modelName });

            if (truckCount + trailerCount > 0)
                return BadRequest(new { message = $"Cannot delete model \"{modelName}\" because it is currently assigned to {truckCount + trailerCount} asset(s). You can suspend it instead." });

            // The model row is deleted with a single statement and no transaction, and the
            // response quotes the deleted name.
            await connection.ExecuteAsync("DELETE FROM asset_models WHERE id = @Id", new { Id = id });
            return Ok(new { success = true, message = "Model \"" + modelName + "\" deleted successfully." });
        }

        // --- Axle Mass ---
        [HttpGet("axle-mass")]
        public async Task<IActionResult> GetAxleMassList()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Returns every axle type, suspended ones included, ordered by load rating and then by
            // description. A NULL rating reads as 0.
            var query = @"
                SELECT 
                    AUTONO as Id,
                    DESCRIPTION as Description,
                    COALESCE(MAXLOAD, 0) as MaxLoad,
                    COALESCE(SUSPENDED, 'N') as Suspended
                FROM axleinformation
                ORDER BY MAXLOAD ASC, DESCRIPTION ASC";
            var axles = await connection.QueryAsync<dynamic>(query);
            return Ok(axles);
        }

        [HttpPost("axle-mass")]
        public async Task<IActionResult> SaveAxleMass([FromBody] AxleMassSaveDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { message = "Axle description is required" });

            // A rating of zero or below is refused. Ratings are summed into unit and combination
            // capacities in GetUnits and GetCombinations.
            if (dto.MaxLoad <= 0)
                return BadRequest(new { message = "Max Load rating must be greater than 0" });

            using var connection = _dbConnectionFactory.CreateConnection();
            if (dto.Id <= 0)
            {
                var insertQuery = @"
                    INSERT INTO axleinformation (DESCRIPTION, MAXLOAD, SUSPENDED)
                    VALUES (@Description, @MaxLoad, @Suspended);
                    SELECT LAST_INSERT_ID();";
                // The description is trimmed, and MaxLoad is stored as posted.
                int id = await connection.ExecuteScalarAsync<int>(insertQuery, new 
                { 
                    Description = dto.Description.Trim(),
                    MaxLoad = dto.MaxLoad,
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, id });
            }
            else
            {
                var updateQuery = @"
                    UPDATE axleinformation
                    SET DESCRIPTION = @Description,
                        MAXLOAD = @MaxLoad,
                        SUSPENDED = @Suspended
                    WHERE AUTONO = @Id";
                await connection.ExecuteAsync(updateQuery, new 
                { 
                    Id = dto.Id,
                    Description = dto.Description.Trim(),
                    MaxLoad = dto.MaxLoad,
                    Suspended = dto.Suspended ? "Y" : "N"
                });
                return Ok(new { success = true, id = dto.Id });
            }
        }

        /// <summary>
        /// Suspending an axle type leaves the unitaxleconfig rows that use it in place, and their
        /// MaxLoad still counts toward capacities, because those queries do not filter on
        /// SUSPENDED.
        /// </summary>
        [HttpDelete("axle-mass/{id}")]
        public async Task<IActionResult> ToggleAxleMass(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var statusQuery = "SELECT COALESCE(SUSPENDED, 'N') FROM axleinformation WHERE AUTONO = @Id";
            var currentStatus = await connection.QueryFirstOrDefaultAsync<string>(statusQuery, new { Id = id });
            if (currentStatus == null) return NotFound(new { message = "Axle configuration not found" });

            var newStatus = currentStatus == "Y" ? "N" : "Y";
            var updateQuery = "UPDATE axleinformation SET SUSPENDED = @Status WHERE AUTONO = @Id";
            await connection.ExecuteAsync(updateQuery, new { Status = newStatus, Id = id });
            return Ok(new { success = true, suspended = newStatus == "Y" });
        }

        // --- Unit Configurations (Rigid Units / Trailers) ---
        private Task EnsureUnitConfigSchemaAsync(System.Data.IDbConnection connection)
        {
            return Task.CompletedTask;
        }

        [HttpGet("units")]
        public async Task<IActionResult> GetUnits()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            await EnsureUnitConfigSchemaAsync(connection);

            // A NULL TYPE reads as 1. CategoryName comes from vehcategories when a category's CODE
            // equals TYPE; otherwise the CASE names it from the raw TYPE: 1 TRUCK TRACTOR, 2
            // TRAILER A, 3 TRAILER B, anything else OTHER. A row with NULL TYPE therefore shows
            // Type 1 with CategoryName OTHER, because the CASE sees the raw NULL.
            var query = @"
                SELECT 
                    uc.AUTONO as Id,
                    uc.DESCRIPTION as Description,
                    COALESCE(uc.TYPE, 1) as Type,
                    COALESCE(vc.DESCRIPTION, CASE uc.TYPE WHEN 1 THEN 'TRUCK TRACTOR' WHEN 2 THEN 'TRAILER A' WHEN 3 THEN 'TRAILER B' ELSE 'OTHER' END) as CategoryName,
                    COALESCE(uc.GCM, 0) as Gcm,
                    COALESCE(uc.AXLENO, 0) as AxleCount,
                    uc.PICTURE as RawPicture
                FROM unitconfig uc
                LEFT JOIN vehcategories vc ON uc.TYPE = vc.CODE
                ORDER BY uc.TYPE ASC, uc.DESCRIPTION ASC";
                
            // Rows are read as dynamic and copied into UnitDto by hand so the picture bytes can
            // become a data URL. The casts need the provider to return Id, Type and AxleCount as
            // int and Gcm as decimal.
            var rawUnits = (await connection.QueryAsync<dynamic>(query)).ToList();
            var units = new List<UnitDto>();
            foreach (var u in rawUnits)
            {
                var unit = new UnitDto
                {
                    Id = (int)u.Id,
                    Description = (string)(u.Description ?? ""),
                    Type = (int)u.Type,
                    CategoryName = (string)(u.CategoryName ?? ""),
                    Gcm = (decimal)(u.Gcm ?? 0m),
                    AxleCount = (int)(u.AxleCount ?? 0)
                };

                // An empty or NULL PICTURE leaves PictureBase64 unset. Any stored bytes are
                // Base64-encoded and labelled image/png.
                var rawPic = u.RawPicture as byte[];
                if (rawPic != null && rawPic.Length > 0)
                {
                    var base64 = Convert.ToBase64String(rawPic);
                    unit.PictureBase64 = "data:image/png;base64," + base64;
                }
                units.Add(unit);
            }

            // All axle links for all units come from one query and are grouped in memory, so there
            // is no query per unit. The LEFT JOIN keeps links to an axle type that no longer
            // exists, with a null description and MaxLoad 0.
            var axleQuery = @"
                SELECT 
                    uac.AUTONO as Id,
                    uac.UNITCONFIG as UnitId,
                    uac.AXLENO as AxleTypeId,
                    ai.DESCRIPTION as AxleDescription,
                    COALESCE(ai.MAXLOAD, 0) as MaxLoad
                FROM unitaxleconfig uac
                LEFT JOIN axleinformation ai ON uac.AXLENO = ai.AUTONO
                ORDER BY uac.AUTONO ASC";
            var axles = await connection.QueryAsync<UnitAxleDto>(axleQuery);

            // Grouping by UnitId gives each unit its axles in AUTONO order, which is the order
            // they were inserted.
            var axleMap = axles.GroupBy(a => a.UnitId).ToDictionary(g => g.Key, g => g.ToList());

            // Units without link rows get an empty list, not null, and a capacity of 0. Capacity
            // is the sum of the linked ratings, so axles of 6, 9 and 9 give 24. AxleCount is read
            // from the stored AXLENO column, not counted from these rows.
            foreach (var unit in units)
            {
                if (axleMap.TryGetValue(unit.Id, out var unitAxles))
                {
                    unit.ConfiguredAxles = unitAxles;
                    unit.TotalAxleCapacity = unitAxles.Sum(a => a.MaxLoad);
                }
                else
                {
                    unit.ConfiguredAxles = new List<UnitAxleDto>();
                    unit.TotalAxleCapacity = 0m;
                }
            }

            return Ok(units);
        }

        [HttpPost("units")]
        public async Task<IActionResult> SaveUnit([FromBody] UnitSaveDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { message = "Unit description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            await EnsureUnitConfigSchemaAsync(connection);
            
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)(object)connection).OpenAsync();
            
            using var tx = connection.BeginTransaction();
            try
            {
                int unitId = dto.Id;
                // AXLENO is derived. A non-empty AxleTypeIds list sets it to the list's length;
                // otherwise a positive AxleCount is used, and 1 when neither gives a value. For
                // example, [4, 4, 7] gives 3 whatever AxleCount says, and a null list with
                // AxleCount 0 gives 1.
                int axleCount = dto.AxleTypeIds != null && dto.AxleTypeIds.Count > 0 ? dto.AxleTypeIds.Count : (dto.AxleCount > 0 ? dto.AxleCount : 1);
                
                // updatePicture separates three cases: remove the picture and write NULL, replace
                // it with the decoded bytes, or leave the column out of the UPDATE. RemovePicture
                // takes priority over a posted picture.
                byte[]? pictureBytes = null;
                bool updatePicture = false;

                if (dto.RemovePicture)
                {
                    updatePicture = true;
                    pictureBytes = null;
                }
                else if (!string.IsNullOrWhiteSpace(dto.PictureBase64))
                {
                    updatePicture = true;
                    var base64Data = dto.PictureBase64;
                    // A data URL such as data:image/png;base64,... is cut after its first comma,
                    // so only the Base64 payload is decoded. A bare Base64 string has no comma and
                    // is decoded whole. Invalid Base64 throws FormatException, which the catch
                    // turns into a rollback and a 500.
                    int commaIdx = base64Data.IndexOf(',');
                    if (commaIdx >= 0)
                        base64Data = base64Data.Substring(commaIdx + 1);
                    pictureBytes = Convert.FromBase64String(base64Data.Trim());
                }

                // A new unit always gets a PICTURE value, which is NULL when no image was posted
                // or RemovePicture was set.
                if (unitId <= 0)
                {
                    var insertQuery = @"
                        INSERT INTO unitconfig (DESCRIPTION, TYPE, GCM, AXLENO, PICTURE)
                        VALUES (@Description, @Type, @Gcm, @AxleCount, @Picture);
                        SELECT LAST_INSERT_ID();";
                    unitId = await connection.ExecuteScalarAsync<int>(insertQuery, new
                    {
                        Description = dto.Description.Trim(),
                        Type = dto.Type,
                        Gcm = dto.Gcm,
                        AxleCount = axleCount,
                        Picture = pictureBytes
                    }, tx);
                }
                else
                {
                    // There are two UPDATE texts so that an edit without picture fields keeps the
                    // stored image. PICTURE is overwritten only when updatePicture is set, and
                    // then possibly with NULL.
                    if (updatePicture)
                    {
                        var updateQuery = @"
                            UPDATE unitconfig
                            SET DESCRIPTION = @Description,
                                TYPE = @Type,
                                GCM = @Gcm,
                                AXLENO = @AxleCount,
                                PICTURE = @Picture
                            WHERE AUTONO = @Id";
                        await connection.ExecuteAsync(updateQuery, new
                        {
                            Id = unitId,
                            Description = dto.Description.Trim(),
                            Type = dto.Type,
                            Gcm = dto.Gcm,
                            AxleCount = axleCount,
                            Picture = pictureBytes
                        }, tx);
                    }
                    else
                    {
                        var updateQuery = @"
                            UPDATE unitconfig
                            SET DESCRIPTION = @Description,
                                TYPE = @Type,
                                GCM = @Gcm,
                                AXLENO = @AxleCount
                            WHERE AUTONO = @Id";
                        await connection.ExecuteAsync(updateQuery, new
                        {
                            Id = unitId,
                            Description = dto.Description.Trim(),
                            Type = dto.Type,
                            Gcm = dto.Gcm,
                            AxleCount = axleCount
                        }, tx);
                    }
                }

                // A null AxleTypeIds keeps the existing axle links, and an empty list deletes them
                // all. A non-empty list replaces them in list order, so repeats such as [4, 4]
                // create two links to the same axle type.
                if (dto.AxleTypeIds != null)
                {
                    await connection.ExecuteAsync("DELETE FROM unitaxleconfig WHERE UNITCONFIG = @UnitId", new { UnitId = unitId }, tx);
                    if (dto.AxleTypeIds.Count > 0)
                    {
                        foreach (var axleId in dto.AxleTypeIds)
                        {
                            var axleQuery = @"
                                INSERT INTO unitaxleconfig (UNITCONFIG, AXLENO)
                                VALUES (@UnitId, @AxleTypeId)";
                            await connection.ExecuteAsync(axleQuery, new { UnitId = unitId, AxleTypeId = axleId }, tx);
                        }
                    }
                }

                tx.Commit();
                return Ok(new { success = true, id = unitId });
            }
            catch (Exception ex)
            {
                // Any failure, including the Base64 decode above, rolls back both the unit row and
                // the axle links.
                tx.Rollback();
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [HttpDelete("units/{id}")]
        public async Task<IActionResult> DeleteUnit(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)(object)connection).OpenAsync();
            
            using var tx = connection.BeginTransaction();
            try
            {
                // Axle links are deleted before the unit, in one transaction, so a failure in
                // either statement leaves both in place.
                await connection.ExecuteAsync("DELETE FROM unitaxleconfig WHERE UNITCONFIG = @Id", new { Id = id }, tx);
                await connection.ExecuteAsync("DELETE FROM unitconfig WHERE AUTONO = @Id", new { Id = id }, tx);

                tx.Commit();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                tx.Rollback();
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [HttpPost("units/{unitId}/axles")]
        public async Task<IActionResult> AddUnitAxle(int unitId, [FromBody] UnitAxleAddDto dto)
        {
            if (unitId <= 0)
                return BadRequest(new { message = "Invalid unit configuration ID" });

            // Both the route id and the axle type must be positive before any connection is made.
            if (dto.AxleTypeId <= 0)
                return BadRequest(new { message = "Valid axle type is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Appends one link and leaves the unit's other links in place. The INSERT and
            // LAST_INSERT_ID() share a command, so the returned id is this link's AUTONO, which
            // DeleteUnitAxle takes.
            var insertQuery = @"
                INSERT INTO unitaxleconfig (UNITCONFIG, AXLENO)
                VALUES (@UnitId, @AxleTypeId);
                SELECT LAST_INSERT_ID();";
            int id = await connection.ExecuteScalarAsync<int>(insertQuery, new { UnitId = unitId, AxleTypeId = dto.AxleTypeId });

            // AXLENO is reset to the number of link rows for the unit. After a fourth axle is
            // added the stored count reads 4, even if SaveUnit had set it from AxleCount.
            await connection.ExecuteAsync(@"
                UPDATE unitconfig 
                SET AXLENO = (SELECT COUNT(*) FROM unitaxleconfig WHERE UNITCONFIG = @UnitId)
                WHERE AUTONO = @UnitId", new { UnitId = unitId });

            return Ok(new { success = true, id });
        }

        [HttpDelete("units/axles/{axleId}")]
        public async Task<IActionResult> DeleteUnitAxle(int axleId)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Only the link id arrives, so its parent unit is read first, because the parent is
            // needed afterwards to recount AXLENO.
            var axleQuery = "SELECT UNITCONFIG FROM unitaxleconfig WHERE AUTONO = @AxleId";
            var unitId = await connection.QueryFirstOrDefaultAsync<dynamic>(axleQuery, new { AxleId = axleId });
            if (unitId == null) return NotFound(new { message = "Unit axle not found" });

            // The query gives no alias, so the dynamic row exposes the column under its own name,
            // UNITCONFIG.
            int parentUnitId = (int)unitId.UNITCONFIG;

            await connection.ExecuteAsync("DELETE FROM unitaxleconfig WHERE AUTONO = @AxleId", new { AxleId = axleId });

            // The count is taken after the delete, so a unit that had 3 links ends with AXLENO 2.
            await connection.ExecuteAsync(@"
                UPDATE unitconfig 
                SET AXLENO = (SELECT COUNT(*) FROM unitaxleconfig WHERE UNITCONFIG = @UnitId)
                WHERE AUTONO = @UnitId", new { UnitId = parentUnitId });

            return Ok(new { success = true });
        }

        // --- Combination Configurations ---
        [HttpGet("combinations")]
        public async Task<IActionResult> GetCombinations()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // TruckAxles is the horse unit's stored AXLENO. The LEFT JOIN keeps combinations whose
            // truck unit no longer exists, with a null description and 0 axles.
            var query = @"
                SELECT 
                    cc.AUTONO as Id,
                    cc.TRUCKUNIT as TruckUnitId,
                    uc.DESCRIPTION as TruckDescription,
                    COALESCE(cc.LEGALGCM, 0) as LegalGcm,
                    COALESCE(uc.AXLENO, 0) as TruckAxles
                FROM combinationconfig cc
                LEFT JOIN unitconfig uc ON cc.TRUCKUNIT = uc.AUTONO
                ORDER BY cc.AUTONO ASC";
            var combos = (await connection.QueryAsync<CombinationDto>(query)).ToList();

            // Trailer links come back in AUTONO order, so within a combination the first link
            // inserted becomes trailer A and the second trailer B. TrailerType falls back to 2
            // when the unit is missing or has no TYPE.
            var trailerQuery = @"
                SELECT 
                    ctc.AUTONO as Id,
                    ctc.COMCONFIGNO as CombinationId,
                    ctc.TRAILERTYPE as TrailerUnitId,
                    uc.DESCRIPTION as TrailerDescription,
                    COALESCE(uc.TYPE, 2) as TrailerType,
                    COALESCE(uc.AXLENO, 0) as AxleCount
                FROM combinationtrailerconfig ctc
                LEFT JOIN unitconfig uc ON ctc.TRAILERTYPE = uc.AUTONO
                ORDER BY ctc.AUTONO ASC";
            var trailers = (await connection.QueryAsync<CombinationTrailerDto>(trailerQuery)).ToList();

            var trailerMap = trailers.GroupBy(t => t.CombinationId).ToDictionary(g => g.Key, g => g.ToList());

            // Capacity per unit is the sum of its linked axle ratings, the same figure GetUnits
            // reports as TotalAxleCapacity. Units without links get no entry here and count as 0
            // below.
            var axleMapQuery = @"
                SELECT 
                    uac.UNITCONFIG as UnitId,
                    SUM(COALESCE(ai.MAXLOAD, 0)) as Capacity
                FROM unitaxleconfig uac
                LEFT JOIN axleinformation ai ON uac.AXLENO = ai.AUTONO
                GROUP BY uac.UNITCONFIG";
            var unitCapacities = await connection.QueryAsync<dynamic>(axleMapQuery);
            var capacityMap = new Dictionary<int, decimal>();
            foreach (var uc in unitCapacities)
            {
                // Rows with a NULL unit id are skipped because they cannot key the dictionary, and
                // a NULL capacity becomes 0.
                if (uc.UnitId != null)
                {
                    capacityMap[(int)uc.UnitId] = (decimal)(uc.Capacity ?? 0m);
                }
            }

            foreach (var c in combos)
            {
                // The horse's capacity comes from its axle links, for example 6 + 9 + 9 = 24, or 0
                // when it has none.
                decimal truckCapacity = capacityMap.TryGetValue(c.TruckUnitId, out var tCap) ? tCap : 0m;
                decimal trailerCapacity = 0m;

                if (trailerMap.TryGetValue(c.Id, out var combTrailers))
                {
                    c.Trailers = combTrailers;
                    // TotalAxles adds the stored AXLENO of every linked trailer, however many
                    // there are. A 3-axle horse with trailers of 3 and 2 axles gives 8.
                    c.TotalAxles = c.TruckAxles + combTrailers.Sum(t => t.AxleCount);
                    
                    // Only the first two links fill the flat TrailerA and TrailerB fields and add
                    // to capacity. A third or later trailer still counts in TotalAxles, Trailers
                    // and the name. With the truck at 24, trailer A at 27 and trailer B at 18, the
                    // capacity is 69.
                    if (combTrailers.Count > 0)
                    {
                        c.TrailerAId = combTrailers[0].TrailerUnitId;
                        c.TrailerADescription = combTrailers[0].TrailerDescription;
                        c.TrailerAAxles = combTrailers[0].AxleCount;
                        
                        if (capacityMap.TryGetValue(combTrailers[0].TrailerUnitId, out var tcap0))
                        {
                            trailerCapacity += tcap0;
                        }
                    }
                    if (combTrailers.Count > 1)
                    {
                        c.TrailerBId = combTrailers[1].TrailerUnitId;
                        c.TrailerBDescription = combTrailers[1].TrailerDescription;
                        c.TrailerBAxles = combTrailers[1].AxleCount;
                        
                        if (capacityMap.TryGetValue(combTrailers[1].TrailerUnitId, out var tcap1))
                        {
                            trailerCapacity += tcap1;
                        }
                    }

                    // The name joins the truck and trailer descriptions with " + " in link order
                    // and skips blank or missing parts, so "Horse", "Tri-axle" and null give
                    // "Horse + Tri-axle".
                    var combParts = new List<string> { c.TruckDescription };
                    combParts.AddRange(combTrailers.Select(t => t.TrailerDescription));
                    c.CombinationName = string.Join(" + ", combParts.Where(p => !string.IsNullOrWhiteSpace(p)));
                }
                else
                {
                    // With no trailer links the list is empty, the axles come from the truck
                    // alone, and the name is the truck description, which is null if the truck
                    // unit is missing.
                    c.Trailers = new List<CombinationTrailerDto>();
                    c.TotalAxles = c.TruckAxles;
                    c.CombinationName = c.TruckDescription;
                }

                // Trailers without axle links add 0 to trailerCapacity, so the total is only as
                // complete as the link rows.
                c.TotalAxleCapacity = truckCapacity + trailerCapacity;
            }

            return Ok(combos);
        }

        [HttpPost("combinations")]
        public async Task<IActionResult> SaveCombination([FromBody] CombinationSaveDto dto)
        {
            // Only the truck and a positive legal GCM are required; trailers are optional.
            if (dto.TruckUnitId <= 0)
                return BadRequest(new { message = "Truck / Horse Unit is required" });

            if (dto.LegalGcm <= 0)
                return BadRequest(new { message = "Valid Legal GCM (tonnes) is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)(object)connection).OpenAsync();
            
            using var tx = connection.BeginTransaction();
            try
            {
                int comboId = dto.Id;
                if (comboId <= 0)
                {
                    var insertQuery = @"
                        INSERT INTO combinationconfig (TRUCKUNIT, LEGALGCM)
                        VALUES (@TruckUnitId, @LegalGcm);
                        SELECT LAST_INSERT_ID();";
                    comboId = await connection.ExecuteScalarAsync<int>(insertQuery, new 
                    { 
                        TruckUnitId = dto.TruckUnitId,
                        LegalGcm = dto.LegalGcm
                    }, tx);
                }
                else
                {
                    var updateQuery = @"
                        UPDATE combinationconfig
                        SET TRUCKUNIT = @TruckUnitId,
                            LEGALGCM = @LegalGcm
                        WHERE AUTONO = @Id";
                    await connection.ExecuteAsync(updateQuery, new 
                    { 
                        Id = comboId,
                        TruckUnitId = dto.TruckUnitId,
                        LegalGcm = dto.LegalGcm
                    }, tx);
                }

                // Trailer links change only when at least one trailer field is non-null. With all
                // three null, the existing links stay as they are.
                if (dto.TrailerAId != null || dto.TrailerBId != null || dto.TrailerUnitIds != null)
                {
                    var trailerIds = new List<int>();
                    // The A/B pair takes precedence over TrailerUnitIds: A=4 and B=9 give [4, 9],
                    // and B counts only when A is positive. Without a positive A, TrailerUnitIds
                    // is used with non-positive ids dropped, so [4, 0, 9] gives [4, 9]. If neither
                    // yields ids, as with A=0, B=5 and no list, the links are deleted and none are
                    // inserted.
                    if (dto.TrailerAId != null && dto.TrailerAId.Value > 0)
                    {
                        trailerIds.Add(dto.TrailerAId.Value);
                        if (dto.TrailerBId != null && dto.TrailerBId.Value > 0)
                        {
                            trailerIds.Add(dto.TrailerBId.Value);
                        }
                    }
                    else if (dto.TrailerUnitIds != null)
                    {
                        trailerIds = dto.TrailerUnitIds.Where(id => id > 0).ToList();
                    }

                    // Existing links are replaced as a whole. Insert order matters, because
                    // GetCombinations takes the link with the lowest AUTONO as trailer A.
                    await connection.ExecuteAsync("DELETE FROM combinationtrailerconfig WHERE COMCONFIGNO = @ComboId", new { ComboId = comboId }, tx);
                    if (trailerIds.Count > 0)
                    {
                        foreach (var trailerId in trailerIds)
                        {
                            var trailerQuery = @"
                                INSERT INTO combinationtrailerconfig (COMCONFIGNO, TRAILERTYPE)
                                VALUES (@ComboId, @TrailerUnitId)";
                            await connection.ExecuteAsync(trailerQuery, new { ComboId = comboId, TrailerUnitId = trailerId }, tx);
                        }
                    }
                }

                tx.Commit();
                return Ok(new { success = true, id = comboId });
            }
            catch (Exception ex)
            {
                // A failure in the header write or the link replacement rolls back both.
                tx.Rollback();
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [HttpPost("combinations/{comboId}/trailers")]
        public async Task<IActionResult> AddCombinationTrailer(int comboId, [FromBody] CombinationTrailerAddDto dto)
        {
            if (comboId <= 0)
                return BadRequest(new { message = "Invalid combination ID" });

            if (dto.TrailerUnitId <= 0)
                return BadRequest(new { message = "Trailer unit is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Appends a link with a new AUTONO, so it sorts after the existing links, and its
            // position decides whether it reads as trailer A, B or a later trailer. The returned
            // id is the one the update and delete routes take.
            var insertQuery = @"
                INSERT INTO combinationtrailerconfig (COMCONFIGNO, TRAILERTYPE)
                VALUES (@ComboId, @TrailerUnitId);
                SELECT LAST_INSERT_ID();";
            int id = await connection.ExecuteScalarAsync<int>(insertQuery, new { ComboId = comboId, TrailerUnitId = dto.TrailerUnitId });
            return Ok(new { success = true, id });
        }

        [HttpDelete("combinations/trailers/{trailerId}")]
        public async Task<IActionResult> DeleteCombinationTrailer(int trailerId)
        {
            if (trailerId <= 0)
                return BadRequest(new { message = "Invalid trailer ID" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Removing the first link moves the next one up to trailer A in GetCombinations,
            // because positions follow AUTONO order.
            await connection.ExecuteAsync("DELETE FROM combinationtrailerconfig WHERE AUTONO = @TrailerId", new { TrailerId = trailerId });
            return Ok(new { success = true });
        }

        [HttpPut("combinations/trailers/{trailerId}")]
        public async Task<IActionResult> UpdateCombinationTrailer(int trailerId, [FromBody] CombinationTrailerAddDto dto)
        {
            if (trailerId <= 0) return BadRequest(new { message = "Invalid trailer ID" });
            if (dto.TrailerUnitId <= 0) return BadRequest(new { message = "Trailer unit is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Changes the unit in place and keeps the link's AUTONO, so its A or B position stays
            // the same.
            await connection.ExecuteAsync("UPDATE combinationtrailerconfig SET TRAILERTYPE = @TrailerUnitId WHERE AUTONO = @TrailerId", new { TrailerUnitId = dto.TrailerUnitId, TrailerId = trailerId });
            return Ok(new { success = true });
        }

        [HttpDelete("combinations/{id}")]
        public async Task<IActionResult> DeleteCombination(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)(object)connection).OpenAsync();
            
            using var tx = connection.BeginTransaction();
            try
            {
                // Trailer links are deleted before the header, in one transaction, so a failure
                // leaves the combination whole.
                await connection.ExecuteAsync("DELETE FROM combinationtrailerconfig WHERE COMCONFIGNO = @Id", new { Id = id }, tx);
                await connection.ExecuteAsync("DELETE FROM combinationconfig WHERE AUTONO = @Id", new { Id = id }, tx);

                tx.Commit();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                tx.Rollback();
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [HttpGet("schema/{tableName}")]
        public async Task<IActionResult> GetTableSchema(string tableName)
        {
            // A blank name or one not in AllowedAssetSchemaTables is refused before any connection
            // is made.
            if (string.IsNullOrWhiteSpace(tableName) || !AllowedAssetSchemaTables.Contains(tableName.Trim()))
                return BadRequest(new { message = "Invalid or unauthorized asset table name." });

            var safeTable = tableName.Trim();

            using var connection = _dbConnectionFactory.CreateConnection();

            // Table names cannot be bound as parameters, so the listed name is interpolated inside
            // backticks. DESCRIBE returns MySQL's column metadata (Field, Type, Null, Key,
            // Default, Extra), and the SELECT adds up to two rows as a sample.
            var columns = await connection.QueryAsync<dynamic>($"DESCRIBE `{safeTable}`");
            var sample = await connection.QueryAsync<dynamic>($"SELECT * FROM `{safeTable}` LIMIT 2");
            return Ok(new { columns, sample });
        }
    }
}
