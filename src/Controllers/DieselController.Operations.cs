/*
 * Returns vehicle groups that are not suspended, as OperationDto items sorted by description.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class DieselController : ControllerBase
{
    [HttpGet("operations")]
    public async Task<IActionResult> GetOperations()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // COALESCE makes a null SUSPENDED count as 'N', so only rows marked 'Y' are excluded.
        var sql = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";

        // Dapper maps the column aliases Code and Description onto OperationDto by name.
        var response = await connection.QueryAsync<OperationDto>(sql);
        return Ok(response);
    }
}
