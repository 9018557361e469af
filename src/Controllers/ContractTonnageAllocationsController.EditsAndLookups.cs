/*
 * Writes and cancels contract tonnage allocation rows, and serves the lookup lists and
 * availability check that go with them. Create and Update check the payload, then refuse a second
 * Active allocation for the same contract whose dates overlap, unless AllowOverlap is set. They
 * store dates cut to the day and record an audit entry after the write. Delete is a soft cancel
 * that only changes the status, and Clone copies existing rows into a new date window one id at a
 * time. Each action opens its own connection from _dbConnectionFactory, and each write action
 * takes the acting user from the X-User-Code header.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractTonnageAllocationsController : ControllerBase
    {
        /// <summary>
        /// Returns 400 for a missing or invalid field and 409 with needsConfirmation when an
        /// overlap is found. Sending the same payload again with AllowOverlap true skips the
        /// overlap check and inserts the row.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] CreateOrUpdateAllocationDto dto)
        {
            if (dto == null)
                return BadRequest(new { message = "Invalid request payload." });

            if (string.IsNullOrWhiteSpace(dto.DebCode))
                return BadRequest(new { message = "Client (Debtor) is required." });

            // Zero or a negative number counts as no contract chosen, so the model binder's
            // default of 0 is also rejected.
            if (dto.ContractNo <= 0)
                return BadRequest(new { message = "Contract is required." });

            // This compares the full DateTime values, time of day included, while the row stores
            // only .Date. So a start at 10:00 and an end at 09:00 on the same day is rejected,
            // even though both would be stored as that day.
            if (dto.StartDate > dto.EndDate)
                return BadRequest(new { message = "Start date must be before or equal to End date." });

            if (dto.TargetTonnage <= 0)
                return BadRequest(new { message = "Target tonnage must be greater than zero." });

            // A zero or negative average falls back to 34.0 tons per load, the same default
            // GetLookups gives contracts with no AVGTONS value.
            if (dto.AvgTonsPerLoad <= 0)
                dto.AvgTonsPerLoad = 34.0m;

            using var connection = _dbConnectionFactory.CreateConnection();

            // VALIDATION: Check for overlapping active allocations for the same contractNo (unless DTO.AllowOverlap is true)
            if (!dto.AllowOverlap)
            {
                // Two ranges overlap when each starts on or before the day the other ends, and
                // both ends count. An existing Active range from day 1 to day 10 and a new range
                // from day 10 to day 20 give 1 <= 20 and 10 >= 10, so they conflict. Rows whose
                // status is anything other than Active are ignored.
                var overlapSql = @"
                    SELECT allocation_id, start_date, end_date, target_tonnage
                    FROM contract_tonnage_allocations
                    WHERE contract_no = @ContractNo
                      AND status = 'Active'
                      AND (start_date <= @EndDate AND end_date >= @StartDate)
                    LIMIT 1";

                // The untyped Dapper query returns a dynamic row, or null when nothing matches.
                var overlap = await connection.QueryFirstOrDefaultAsync(overlapSql, new
                {
                    ContractNo = dto.ContractNo,
                    StartDate = dto.StartDate.Date,
                    EndDate = dto.EndDate.Date
                });

                if (overlap != null)
                {
                    DateTime overlapStart = overlap.start_date;
                    DateTime overlapEnd = overlap.end_date;

                    // The conflicting id is cast to int so the response carries a plain number
                    // rather than a dynamic value.
                    return Conflict(new
                    {
                        message = $"An active allocation (#{overlap.allocation_id}) already exists for this contract covering {overlapStart:yyyy-MM-dd} to {overlapEnd:yyyy-MM-dd}.",
                        conflictingAllocationId = (int)overlap.allocation_id,
                        needsConfirmation = true
                    });
                }
            }

            // A missing or blank header falls back to "ADMIN", and that value is stored in
            // created_by.
            string userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
            if (string.IsNullOrWhiteSpace(userCode))
                userCode = "ADMIN";

            // Both statements run in one command because MySQL's LAST_INSERT_ID returns the id
            // generated on the same connection. ExecuteScalarAsync then reads that id from the
            // second result.
            var sql = @"
                INSERT INTO contract_tonnage_allocations (
                    deb_code, contract_no, start_date, end_date, target_tonnage,
                    own_fleet_tons, subs_fleet_tons, subs_target_loads, avg_tons_per_load,
                    status, notes, created_by, created_at
                ) VALUES (
                    @DebCode, @ContractNo, @StartDate, @EndDate, @TargetTonnage,
                    @OwnFleetTons, @SubsFleetTons, @SubsTargetLoads, @AvgTonsPerLoad,
                    @Status, @Notes, @CreatedBy, NOW()
                );
                SELECT LAST_INSERT_ID();";

            // DebCode is trimmed, a blank Status becomes "Active", and null Notes stay null.
            int newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                DebCode = dto.DebCode.Trim(),
                ContractNo = dto.ContractNo,
                StartDate = dto.StartDate.Date,
                EndDate = dto.EndDate.Date,
                TargetTonnage = dto.TargetTonnage,
                OwnFleetTons = dto.OwnFleetTons,
                SubsFleetTons = dto.SubsFleetTons,
                SubsTargetLoads = dto.SubsTargetLoads,
                AvgTonsPerLoad = dto.AvgTonsPerLoad,
                Status = string.IsNullOrWhiteSpace(dto.Status) ? "Active" : dto.Status.Trim(),
                Notes = dto.Notes?.Trim(),
                CreatedBy = userCode
            });

            // The audit entry is written after the insert, outside any transaction, and records
            // the DTO as it was posted, including any AvgTonsPerLoad default applied above.
            await _auditService.LogAsync(
                entityName: "ContractTonnageAllocation",
                entityId: newId.ToString(),
                action: "CREATE",
                httpContext: HttpContext,
                postChangeValues: dto,
                details: $"Allocated {dto.TargetTonnage} tons for contract #{dto.ContractNo} ({dto.StartDate:yyyy-MM-dd} to {dto.EndDate:yyyy-MM-dd})"
            );

            // Returns 201 with a Location header built from GetById and the new id.
            return CreatedAtAction(nameof(GetById), new { id = newId }, new
            {
                allocationId = newId,
                message = "Allocation created successfully."
            });
        }

        /// <summary>
        /// Every editable column is overwritten from the DTO, so a field left out of the payload is
        /// written as its default value. It does not keep the stored value.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] CreateOrUpdateAllocationDto dto)
        {
            if (dto == null)
                return BadRequest(new { success = false, message = "Invalid request payload." });

            using var connection = _dbConnectionFactory.CreateConnection();

            // Check existence
            var existing = await connection.QueryFirstOrDefaultAsync<ContractTonnageAllocationDto>(
                "SELECT * FROM contract_tonnage_allocations WHERE allocation_id = @Id",
                new { Id = id });

            // A missing id returns 404 before the overlap check runs.
            if (existing == null)
                return NotFound(new { success = false, message = "Allocation not found." });

            // VALIDATION: Check for overlapping active allocations (excluding current row)
            if (!dto.AllowOverlap && (string.IsNullOrWhiteSpace(dto.Status) || string.Equals(dto.Status.Trim(), "Active", StringComparison.OrdinalIgnoreCase)))
            {
                var overlapSql = @"
                    SELECT allocation_id, start_date, end_date, target_tonnage
                    FROM contract_tonnage_allocations
                    WHERE contract_no = @ContractNo
                      AND status = 'Active'
                      AND allocation_id != @ExcludeId
                      AND (start_date <= @EndDate AND end_date >= @StartDate)
                    LIMIT 1";

                var overlap = await connection.QueryFirstOrDefaultAsync(overlapSql, new
                {
                    ContractNo = dto.ContractNo,
                    StartDate = dto.StartDate.Date,
                    EndDate = dto.EndDate.Date,
                    ExcludeId = id
                });

                if (overlap != null)
                {
                    return Conflict(new
                    {
                        success = false,
                        message = $"An active allocation (#{overlap.allocation_id}) already exists for this contract covering {overlap.start_date:yyyy-MM-dd} to {overlap.end_date:yyyy-MM-dd}.",
                        conflictingAllocationId = (int)overlap.allocation_id,
                        needsConfirmation = true
                    });
                }
            }

            // A blank header again falls back to "ADMIN", and that value is stored in modified_by.
            string userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
            if (string.IsNullOrWhiteSpace(userCode))
                userCode = "ADMIN";

            var sql = @"
                UPDATE contract_tonnage_allocations
                SET
                    deb_code = @DebCode,
                    contract_no = @ContractNo,
                    start_date = @StartDate,
                    end_date = @EndDate,
                    target_tonnage = @TargetTonnage,
                    own_fleet_tons = @OwnFleetTons,
                    subs_fleet_tons = @SubsFleetTons,
                    subs_target_loads = @SubsTargetLoads,
                    avg_tons_per_load = @AvgTonsPerLoad,
                    status = @Status,
                    notes = @Notes,
                    modified_by = @ModifiedBy,
                    modified_at = NOW()
                WHERE allocation_id = @Id;";

            // The affected-row count is not read, because the row was confirmed to exist above.
            await connection.ExecuteAsync(sql, new
            {
                Id = id,
                DebCode = dto.DebCode.Trim(),
                ContractNo = dto.ContractNo,
                StartDate = dto.StartDate.Date,
                EndDate = dto.EndDate.Date,
                TargetTonnage = dto.TargetTonnage,
                OwnFleetTons = dto.OwnFleetTons,
                SubsFleetTons = dto.SubsFleetTons,
                SubsTargetLoads = dto.SubsTargetLoads,
                AvgTonsPerLoad = dto.AvgTonsPerLoad,
                Status = string.IsNullOrWhiteSpace(dto.Status) ? "Active" : dto.Status.Trim(),
                Notes = dto.Notes?.Trim(),
                ModifiedBy = userCode
            });

            // The stored row read before the update goes in as the pre-change values, and the
            // incoming DTO as the post-change values.
            await _auditService.LogAsync(
                entityName: "ContractTonnageAllocation",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: existing,
                postChangeValues: dto,
                details: $"Updated allocation (#{id}) for contract #{dto.ContractNo}"
            );

            return Ok(new
            {
                success = true,
                message = "Allocation updated successfully."
            });
        }

        /// <summary>
        /// The row is never removed. Setting its status to Cancelled drops it from the overlap
        /// checks, which match only Active rows. Calling this again on an already cancelled id
        /// finds the row and updates it again.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Check existence
            var existing = await connection.QueryFirstOrDefaultAsync<ContractTonnageAllocationDto>(
                "SELECT * FROM contract_tonnage_allocations WHERE allocation_id = @Id",
                new { Id = id });

            if (existing == null)
                return NotFound(new { success = false, message = "Allocation not found." });

            string userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
            if (string.IsNullOrWhiteSpace(userCode))
                userCode = "ADMIN";

            var sql = @"
                UPDATE contract_tonnage_allocations
                SET
                    status = 'Cancelled',
                    modified_by = @ModifiedBy,
                    modified_at = NOW()
                WHERE allocation_id = @Id;";

            await connection.ExecuteAsync(sql, new
            {
                Id = id,
                ModifiedBy = userCode
            });

            // There is no request body, so the contract number in the audit detail comes from the
            // stored row.
            await _auditService.LogAsync(
                entityName: "ContractTonnageAllocation",
                entityId: id.ToString(),
                action: "CANCEL",
                httpContext: HttpContext,
                preChangeValues: existing,
                details: $"Cancelled allocation (#{id}) for contract #{existing.ContractNo}"
            );

            return Ok(new
            {
                success = true,
                message = "Allocation cancelled successfully."
            });
        }

        /// <summary>
        /// Each clone is a new Active row with the source row's client, contract and tonnage
        /// figures, but the new dates. No overlap check is done. An id that does not exist inserts
        /// nothing and is not counted, and an id listed twice is cloned twice.
        /// </summary>
        [HttpPost("clone")]
        public async Task<IActionResult> CloneAllocations([FromBody] CloneAllocationsDto dto)
        {
            // A null body, a null list or an empty list are all rejected with the same message.
            if (dto == null || dto.AllocationIds == null || dto.AllocationIds.Count == 0)
                return BadRequest(new { message = "At least one allocation ID must be selected to clone." });

            if (dto.NewStartDate > dto.NewEndDate)
                return BadRequest(new { message = "New Start Date must be before or equal to New End Date." });

            using var connection = _dbConnectionFactory.CreateConnection();

            string userCode = HttpContext.Request.Headers["X-User-Code"].ToString();
            if (string.IsNullOrWhiteSpace(userCode))
                userCode = "ADMIN";

            int clonedCount = 0;
            foreach (var id in dto.AllocationIds)
            {
                // CONCAT returns NULL when notes is NULL, and IFNULL turns that into an empty
                // suffix. Row 12 with notes "Q1" becomes "Cloned from #12 - Q1", and with no notes
                // it becomes "Cloned from #12".
                var insertSql = @"
                    INSERT INTO contract_tonnage_allocations (
                        deb_code, contract_no, start_date, end_date, target_tonnage,
                        own_fleet_tons, subs_fleet_tons, subs_target_loads, avg_tons_per_load,
                        status, notes, created_by, created_at
                    )
                    SELECT 
                        deb_code, contract_no, @NewStartDate, @NewEndDate, target_tonnage,
                        own_fleet_tons, subs_fleet_tons, subs_target_loads, avg_tons_per_load,
                        'Active', CONCAT('Cloned from #', allocation_id, IFNULL(CONCAT(' - ', notes), '')),
                        @CreatedBy, NOW()
                    FROM contract_tonnage_allocations
                    WHERE allocation_id = @Id;";

                // The INSERT ... SELECT affects one row when the source id exists and zero rows
                // otherwise.
                int affected = await connection.ExecuteAsync(insertSql, new
                {
                    Id = id,
                    NewStartDate = dto.NewStartDate.Date,
                    NewEndDate = dto.NewEndDate.Date,
                    CreatedBy = userCode
                });

                if (affected > 0)
                    clonedCount++;
            }

            // clonedCount may be lower than the number of ids sent, when some of them matched no
            // row.
            return Ok(new
            {
                success = true,
                clonedCount,
                message = $"Successfully cloned {clonedCount} allocation(s) to {dto.NewStartDate:yyyy-MM-dd} - {dto.NewEndDate:yyyy-MM-dd}."
            });
        }

        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // The explicit IS NULL is needed because SUSPENDED != 'Y' is unknown for NULL and
            // would drop those clients. Clients with a blank or missing name are left out, and the
            // list is sorted by trimmed name.
            var clientsSql = @"
                SELECT 
                    TRIM(DEB_CODE) AS DebCode, 
                    TRIM(DEB_NAME) AS DebName 
                FROM clients 
                WHERE (SUSPENDED != 'Y' OR SUSPENDED IS NULL)
                  AND DEB_NAME IS NOT NULL 
                  AND TRIM(DEB_NAME) != ''
                ORDER BY TRIM(DEB_NAME) ASC";

            var clients = await connection.QueryAsync<ClientLookupDto>(clientsSql);

            // LEFT JOINs keep contracts that have no matching client or commodity. Their DebName
            // falls back to the contract's debtor code, Commodity to an empty string, AvgTons to
            // 34.0 and Completed to 'N'. Only contracts not marked 'Y' are returned.
            var contractsSql = @"
                SELECT 
                    c.CONTRACTNO AS ContractNo,
                    c.CONTRACTNAME AS ContractName,
                    c.DEBCODE AS DebCode,
                    COALESCE(cl.DEB_NAME, c.DEBCODE) AS DebName,
                    COALESCE(cm.NAME, '') AS Commodity,
                    COALESCE(c.AVGTONS, 34.0) AS AvgTons,
                    COALESCE(c.COMPLETED, 'N') AS Completed
                FROM contracts c
                LEFT JOIN clients cl ON c.DEBCODE = cl.DEB_CODE
                LEFT JOIN commodities cm ON c.COMMODITIESNO = cm.NO
                WHERE c.COMPLETED != 'Y' OR c.COMPLETED IS NULL
                ORDER BY c.CONTRACTNAME ASC";

            var contracts = await connection.QueryAsync<ContractLookupDto>(contractsSql);

            // Both lists return in one response object so a form can fill its client and contract
            // pickers from a single call.
            return Ok(new
            {
                clients,
                contracts
            });
        }

        /// <summary>
        /// A missing contractNo binds as 0, and the other filters stay null. Whatever
        /// ValidateAllocationInternalAsync returns is sent back with 200.
        /// </summary>
        [HttpGet("check-availability")]
        public async Task<IActionResult> CheckAvailability([FromQuery] int contractNo, [FromQuery] DateTime? date, [FromQuery] string? regNo = null, [FromQuery] decimal? tons = null, [FromQuery] int? excludeLoadConNo = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var result = await ValidateAllocationInternalAsync(connection, contractNo, date, regNo, tons, excludeLoadConNo);
            return Ok(result);
        }
    }
}
