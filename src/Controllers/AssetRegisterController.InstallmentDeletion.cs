/*
 * Deletes one vehicle installment row by its key, but refuses if the row is missing or already
 * marked as financially processed. The two status flags are read first, and only then is the
 * delete issued on the same connection.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
        [HttpDelete("vehicles/installments/{autoNo}")]
        public async Task<IActionResult> DeleteVehicleInstallment(int autoNo)
        {
            // Zero and negative IDs are rejected before any database work.
            if (autoNo <= 0)
            {
                return BadRequest(new { Message = "Invalid installment ID." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // Awaited before the lookup, so the query runs only after this call finishes on the
            // same connection.
            await EnsureTruckInfoInstallmentsSchema(connection);

            var currentRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT AUTONO, finperiodclosed, finjournaldone FROM truckinfoinstallments WHERE AUTONO = @AutoNo",
                new { AutoNo = autoNo });

            if (currentRecord == null)
            {
                return NotFound(new { Message = "Installment record not found." });
            }

            // A null flag counts as "N", and whitespace and case are dropped, so " y " becomes "Y"
            // and blocks deletion.
            string periodClosed = Convert.ToString(currentRecord.finperiodclosed ?? "N").Trim().ToUpperInvariant();
            string journalDone = Convert.ToString(currentRecord.finjournaldone ?? "N").Trim().ToUpperInvariant();

            if (periodClosed == "Y" || journalDone == "Y")
            {
                return BadRequest(new { Message = "Cannot delete installment: this record has already been financially processed (period closed or journal posted)." });
            }

            // Reached only when neither flag equals "Y", so both flags are "N", blank or some
            // other value.
            var affected = await connection.ExecuteAsync(
                "DELETE FROM truckinfoinstallments WHERE AUTONO = @AutoNo",
                new { AutoNo = autoNo });

            return Ok(new { Success = true, Message = "Installment record deleted successfully." });
        }
    }
}
