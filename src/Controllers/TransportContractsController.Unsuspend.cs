/*
 * Reopens a transport contract on a POST request. It reads the contract row, returns 404 if it is
 * missing, sets COMPLETED to 'N' with a fresh updated_at, and then records an audit entry. The
 * read has to come before the update so the audit can hold the values from before the change.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Configuration;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.Extensions.Options;
namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        [HttpPost("{contractNo:int}/unsuspend")]
        public async Task<IActionResult> Unsuspend(int contractNo)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // The whole row is kept as the pre-change snapshot for the audit.
            var row = await Dapper.SqlMapper.QueryFirstOrDefaultAsync(conn, "SELECT * FROM contracts WHERE CONTRACTNO = @ContractNo", new { ContractNo = contractNo });
            if (row == null) return NotFound(new { message = $"Contract #{contractNo} not found." });
            var sql = "UPDATE contracts SET COMPLETED = 'N', updated_at = NOW() WHERE CONTRACTNO = @ContractNo;";
            await Dapper.SqlMapper.ExecuteAsync(conn, sql, new { ContractNo = contractNo });
            // Logging happens only after the update has finished.
            await _auditService.LogAsync(entityName: "TransportContract", entityId: contractNo.ToString(), action: "UPDATE", httpContext: HttpContext, preChangeValues: row, details: $"Unsuspend / re-opened transport contract #{contractNo}.");
            return Ok(new { success = true, message = $"Contract #{contractNo} status set to active." });
        }
    }
}
