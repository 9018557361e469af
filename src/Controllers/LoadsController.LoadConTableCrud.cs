/*
 * Exposes reading, updating and deleting of LoadCon rows over HTTP; each action takes a connection
 * from GetConnection, runs one Dapper statement and returns an anonymous JSON object.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class LoadsController : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        using var connection = GetConnection();
        var sql = @"SELECT LoadID, ProjBlkName, DrawingNo, CDN 
                   FROM LoadCon";
                   
        // The query is untyped, so each row serializes with its four column names as keys.
        var items = await connection.QueryAsync(sql);
        return Ok(new { data = items.ToList() });
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(int id, LoadCons item)
    {
        // The WHERE clause binds LoadID from the body, so the route id must match it.
        if (id != item.LoadID)
            return BadRequest("ID mismatch");
        
        using var connection = GetConnection();
        var sql = @"UPDATE loadcon 
                   SET ProjBlkName = @ProjBlkName, 
                       DrawingNo = @DrawingNo, CDN = @CDN 
                   WHERE LoadID = @LoadID";
                   
        // Dapper binds each @-parameter to the LoadCons property of the same name.
        var rowsAffected = await connection.ExecuteAsync(sql, item);
        // A missing row still returns 200, with success false.
        return Ok(new { success = rowsAffected > 0 });
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        using var connection = GetConnection();
        var sql = "DELETE FROM loadcon WHERE LoadID = @LoadID";
        
        // As in Update, an unknown id gives success false rather than an error status.
        var rowsAffected = await connection.ExecuteAsync(sql, new { LoadID = id });
        return Ok(new { success = rowsAffected > 0 });
    }
}
