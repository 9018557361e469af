/*
 * Handles an HTTP PUT that overwrites one contract tonnage allocation row. It validates the body
 * and fills a default tons-per-load. It then reads the current row and writes every editable
 * column with trimmed text and the caller's user code. Last, it records an audit entry holding the
 * row as read before the write alongside the request body. The read must come before the update so
 * the audit keeps the old values.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractTonnageAllocationsController : ControllerBase
    {
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateAllocation(int id, [FromBody] CreateOrUpdateAllocationDto dto)
        {
            if (dto == null) return BadRequest(new { message = "Invalid request payload." });
            // Equal start and end dates pass, so a one-day allocation is valid; the check compares
            // full date-time values although only the date parts are stored.
            if (dto.StartDate > dto.EndDate) return BadRequest(new { message = "Start date must be before or equal to End date." });
            if (dto.TargetTonnage <= 0) return BadRequest(new { message = "Target tonnage must be greater than zero." });
            
            // The body object itself is changed, so the audit entry later shows 34.0 rather than
            // the zero or negative value sent.
            if (dto.AvgTonsPerLoad <= 0) dto.AvgTonsPerLoad = 34.0m;

            using var connection = _dbConnectionFactory.CreateConnection();
            
            var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM contract_tonnage_allocations WHERE allocation_id = @Id",
                new { Id = id });

            // Returning here means neither the update nor the audit runs for an unknown id.
            if (existing == null) return NotFound(new { message = $"Allocation #{id} not found." });
                
            var updatedBy = HttpContext.Request.Headers["X-User-Code"].ToString();
            // A missing or blank header falls back to the fixed user code ADMIN.
            if (string.IsNullOrWhiteSpace(updatedBy)) updatedBy = "ADMIN";

            var sqlUpdate = @"
                UPDATE contract_tonnage_allocations SET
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
                    updated_by = @UpdatedBy,
                    updated_at = NOW()
                WHERE allocation_id = @Id;";
                
            // A blank status is stored as Active, and start and end keep only their date part, so
            // a 14:30 time becomes midnight; updated_at comes from the database clock.
            await connection.ExecuteAsync(sqlUpdate, new { 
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
                UpdatedBy = updatedBy
            });
                
            // The audit receives the request body, not the trimmed values actually written.
            await _auditService.LogAsync(
                entityName: "ContractTonnageAllocation",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: existing,
                postChangeValues: dto,
                details: $"Updated allocation #{id} for contract #{dto.ContractNo}"
            );
                
            return Ok(new { message = "Allocation updated successfully." });
        }
    }
}
