/*
 * Handles an HTTP DELETE on partner/{id} by deleting the matching row from intercompany_partners
 * and answering with a JSON success flag and message.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanySetupController : ControllerBase
    {
        [HttpDelete("partner/{id}")]
        public async Task<IActionResult> DeletePartner(int id)
        {
            try
            {
                using IDbConnection conn = _dbConnectionFactory.CreateConnection();
                // Runs on the same connection before the delete.
                await EnsurePartnerTableExistsAsync(conn);
                // The affected-row count is discarded, so an id with no matching row still gets
                // the success reply.
                await conn.ExecuteAsync("DELETE FROM intercompany_partners WHERE id = @Id;", new { Id = id });
                return Ok(new { success = true, message = "Intercompany partner unlinked successfully." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete partner");
                // Any failure becomes a 500 carrying the exception's own message.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }
    }
}
