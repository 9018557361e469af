/*
 * Rebuilds a vehicle's monthly installment schedule in the truckinfoinstallments table inside one
 * transaction. It reads the existing rows and deletes either all of them or only those not marked
 * closed or journaled. It then counts the kept rows and checks them against an optional expected
 * total. Finally it inserts the new rows month by month from the tiers in the payment structure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
public partial class AssetRegisterController : ControllerBase
{
    /// <summary>
    /// Static, so this flag is shared by every controller instance for the life of the process
    /// rather than reset per request.
    /// </summary>
    private static bool _installmentsSchemaEnsured = false;
    /// <summary>
    /// A semaphore with an initial and maximum count of 1, shared process-wide, so at most one
    /// caller holds it at a time.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim _installmentsSchemaLock = new System.Threading.SemaphoreSlim(1, 1);

    [HttpPost("vehicles/{regNo}/installments/recalculate")]
    public async Task<IActionResult> RecalculateVehicleInstallments(string regNo, [FromBody] RecalculateInstallmentsDto dto)
    {
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest(new { message = "Registration number is required." });
        }

        // The registration is trimmed and uppercased, and every query compares it against
        // UPPER(TRIM(RegNo)), so stored values with other casing or padding still match.
        string cleanReg = regNo.Trim().ToUpper();

        // No valid date is below DateTime.MinValue, so this catches a missing date or an unset
        // default value.
        if (dto.FirstInstallmentDate == null || dto.FirstInstallmentDate.Value <= DateTime.MinValue)
        {
            return BadRequest(new { message = "Please Enter A First Installment Date" });
        }

        // At least one tier must have a positive count; a structure made only of zero or negative
        // tiers would generate nothing.
        if (dto.PaymentStructure == null || dto.PaymentStructure.Count == 0 || !dto.PaymentStructure.Any(p => p.InstallmentCount > 0))
        {
            return BadRequest(new { message = "No Payment Structure Was Entered" });
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        await EnsureTruckInfoInstallmentsSchema(connection);

        // The connection is opened only after the schema step and just before the transaction
        // starts, because BeginTransaction needs an open connection.
        connection.Open();
        using var tx = connection.BeginTransaction();

        try
        {
            // 1. Fetch existing installments for this RegNo
            string querySql = @"
                    SELECT 
                        AUTONO, InstallmentDate, Installmentamount, 
                        COALESCE(finperiodclosed, 'N') as finperiodclosed, 
                        COALESCE(finjournaldone, 'N') as finjournaldone
                    FROM truckinfoinstallments
                    WHERE UPPER(TRIM(RegNo)) = @RegNo
                    ORDER BY InstallmentDate ASC, AUTONO ASC";

            // The snapshot is taken before any delete so that the flags of the kept rows are still
            // known afterwards.
            var existing = (await connection.QueryAsync<dynamic>(querySql, new { RegNo = cleanReg }, transaction: tx)).ToList();

            int iPayments = 0;
            DateTime? lastPreservedDate = null;

            if (dto.ForceOverwriteAll)
            {
                // Overwrite mode: Delete ALL records
                string deleteAllSql = "DELETE FROM truckinfoinstallments WHERE UPPER(TRIM(RegNo)) = @RegNo";
                await connection.ExecuteAsync(deleteAllSql, new { RegNo = cleanReg }, transaction: tx);
            }
            else
            {
                // Standard protected overwrite mode
                string deleteSql = @"
                        DELETE FROM truckinfoinstallments 
                        WHERE UPPER(TRIM(RegNo)) = @RegNo 
                          AND (finperiodclosed = 'N' OR finperiodclosed IS NULL)
                          AND (finjournaldone = 'N' OR finjournaldone IS NULL)";

                await connection.ExecuteAsync(deleteSql, new { RegNo = cleanReg }, transaction: tx);

                // 2. Identify preserved installments
                var preservedInstallments = existing
                    .Where(e => 
                        string.Equals(Convert.ToString(e.finperiodclosed), "Y", StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(Convert.ToString(e.finjournaldone), "Y", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                iPayments = preservedInstallments.Count;
                if (preservedInstallments.Count > 0)
                {
                    // The latest kept date sets where the new schedule resumes.
                    var lastPreserved = preservedInstallments.OrderBy(p => (DateTime)p.InstallmentDate).Last();
                    lastPreservedDate = (DateTime)lastPreserved.InstallmentDate;
                }
            }

            // 4. Calculate total tier count
            int cNew = dto.PaymentStructure.Sum(p => Math.Max(0, p.InstallmentCount));

            // Strict Total Installment Count Check
            if (dto.TotalInstallmentCount.HasValue && dto.TotalInstallmentCount.Value > 0)
            {
                // Example: 10 new tiers plus 2 kept rows pass only when TotalInstallmentCount is
                // 12. Returning here leaves the transaction uncommitted, so the deletes above are
                // not saved.
                if (cNew + iPayments != dto.TotalInstallmentCount.Value)
                {
                    return BadRequest(new { 
                        message = $"Installments Breakdown ({cNew} new + {iPayments} preserved = {cNew + iPayments}) Does Not Add Up To Total Installment Count ({dto.TotalInstallmentCount.Value})" 
                    });
                }
            }

            // 5. Generate the new installments sequence
            DateTime currentDate = dto.FirstInstallmentDate.Value;
            
            // If we have preserved payments and we are NOT forcing full reset, start from the month after the last preserved date
            if (lastPreservedDate.HasValue && !dto.ForceOverwriteAll)
            {
                // This overrides the entered first date, so in protected mode the new rows follow
                // on from the kept ones.
                currentDate = lastPreservedDate.Value.AddMonths(1);
            }

            int generatedCount = 0;
            foreach (var tier in dto.PaymentStructure)
            {
                // A tier with a zero or negative count runs no iterations, which matches how the
                // total count ignores such tiers.
                for (int i = 0; i < tier.InstallmentCount; i++)
                {
                    string insertSql = @"
                            INSERT INTO truckinfoinstallments 
                                (RegNo, InstallmentDate, Installmentamount, finperiodclosed, finjournaldone, finjournalno, remarks)
                            VALUES 
                                (@RegNo, @InstallmentDate, @InstallmentAmount, 'N', 'N', '', '')";

                    // New rows are written unflagged, with an empty journal number and remarks, so
                    // a later protected recalculation deletes them again.
                    await connection.ExecuteAsync(insertSql, new
                    {
                        RegNo = cleanReg,
                        InstallmentDate = currentDate,
                        InstallmentAmount = tier.Installment
                    }, transaction: tx);

                    // AddMonths is applied to the running date, so a clamped day carries forward;
                    // for example, day 31 becomes day 30 after a 30-day month and stays at 30
                    // afterwards.
                    currentDate = currentDate.AddMonths(1);
                    generatedCount++;
                }
            }

            // Nothing is saved until this commit, so the deletes and inserts take effect together.
            tx.Commit();

            return Ok(new
            {
                success = true,
                message = $"Successfully generated {generatedCount} monthly installment{(generatedCount == 1 ? "" : "s")}. (Preserved: {iPayments})",
                generatedCount = generatedCount,
                preservedCount = iPayments,
                totalCount = generatedCount + iPayments
            });
        }
        catch (Exception ex)
        {
            // Any failure undoes the deletes and inserts, and the exception message is returned to
            // the caller.
            tx.Rollback();
            return StatusCode(500, new { message = "Failed to recalculate installments: " + ex.Message });
        }
    }
}
}
