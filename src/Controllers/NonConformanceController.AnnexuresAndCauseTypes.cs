/*
 * Handles HTTP writes for the annexures of a non-conformance report, for the files attached to
 * each annexure, and for the cause-type list. It uses Dapper over connections from the shared
 * _dbConnectionFactory. Each action opens its own connection, runs one or two SQL statements and
 * turns any exception into a 500 response carrying the exception message. Annexure rows are
 * matched by their own number plus the report number, and file rows by their own number plus the
 * annexure number. Nullable request fields get fixed defaults before binding, and cause-type
 * writes take their name from Name, or from Description when Name is blank.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class NonConformanceController : ControllerBase
{
    /// <summary>
    /// Overwrites all four editable columns in one statement, so a field missing from the body is
    /// reset rather than kept. A missing SortOrder becomes 1, a missing TypeSelect becomes 0, and
    /// missing titles become empty strings.
    /// </summary>
    [HttpPut("{id:int}/annexures/{annexId:int}")]
    public async Task<IActionResult> UpdateAnnexure(int id, int annexId, [FromBody] AiAnnexureDto dto)
    {
        // Any exception, including a failed connection, ends in the catch below as a 500. No path
        // returns 404.
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var updateQuery = @"
                    UPDATE aiannexures
                    SET TITLESHORT = @TitleShort,
                        TITLENAME = @TitleName,
                        SORTORDER = @SortOrder,
                        TYPESELECT = @TypeSelect
                    WHERE AUTONO = @AnnexId AND AINO = @AiNo";

            // The affected-row count is discarded, so an annexure number that is not under report
            // id still gets 200 with no row changed.
            await connection.ExecuteAsync(updateQuery, new
            {
                AnnexId = annexId,
                AiNo = id,
                TitleShort = dto.TitleShort ?? string.Empty,
                TitleName = dto.TitleName ?? string.Empty,
                SortOrder = dto.SortOrder ?? 1,
                TypeSelect = dto.TypeSelect ?? 0
            });

            return Ok(new { message = "Annexure updated." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to update annexure", details = ex.Message });
        }
    }

    [HttpDelete("{id:int}/annexures/{annexId:int}")]
    public async Task<IActionResult> DeleteAnnexure(int id, int annexId)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Files go first so that no aiannexuresadd row is left pointing at a removed annexure.
            // This delete only matches when the annexure belongs to the report, and the two
            // statements run without a transaction, so a failure between them leaves the files
            // gone and the annexure in place.
            await connection.ExecuteAsync("DELETE FROM aiannexuresadd WHERE AIANNEXURESNO = @AnnexId AND EXISTS (SELECT 1 FROM aiannexures WHERE AUTONO = @AnnexId AND AINO = @AiNo)", new { AnnexId = annexId, AiNo = id });
            // Uses the same annexure and report pair as the file delete above, so a mismatched
            // report id removes nothing in either statement.
            await connection.ExecuteAsync("DELETE FROM aiannexures WHERE AUTONO = @AnnexId AND AINO = @AiNo", new { AnnexId = annexId, AiNo = id });

            return Ok(new { message = "Annexure deleted." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to delete annexure", details = ex.Message });
        }
    }

    /// <summary>
    /// The parent annexure comes only from the route. id is not part of the insert, so the new row
    /// is linked through AIANNEXURESNO alone.
    /// </summary>
    [HttpPost("{id:int}/annexures/{annexId:int}/files")]
    public async Task<IActionResult> AddAnnexureFile(int id, int annexId, [FromBody] AiAnnexureFileDto dto)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same connection.
            // The only result set is therefore the AUTONO generated by this insert, which
            // ExecuteScalarAsync<int> reads back as fileId.
            var insertQuery = @"
                    INSERT INTO aiannexuresadd (AIANNEXURESNO, TITLE, FILEEXT, FILENAME, DRIVERNO, DRIVERSECTION, REGNO, VEHICLESECTION, FILESECTION)
                    VALUES (@AiAnnexuresNo, @Title, @FileExt, @FileName, @DriverNo, @DriverSection, @RegNo, @VehicleSection, @FileSection);
                    SELECT LAST_INSERT_ID();";

            var fileId = await connection.ExecuteScalarAsync<int>(insertQuery, new
            {
                AiAnnexuresNo = annexId,
                Title = dto.Title ?? string.Empty,
                FileExt = dto.FileExt ?? string.Empty,
                FileName = dto.FileName ?? string.Empty,
                DriverNo = dto.DriverNo,
                DriverSection = dto.DriverSection ?? 0,
                RegNo = dto.RegNo,
                VehicleSection = dto.VehicleSection ?? 0,
                FileSection = dto.FileSection ?? 0
            });

            return Ok(new { fileId, message = "Annexure file added." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to add annexure file", details = ex.Message });
        }
    }

    /// <summary>
    /// Like the annexure update, this rewrites every column, so omitted strings become empty and
    /// omitted sections 0. The row is picked by file and annexure number, and id does not enter the
    /// WHERE clause.
    /// </summary>
    [HttpPut("{id:int}/annexures/{annexId:int}/files/{fileId:int}")]
    public async Task<IActionResult> UpdateAnnexureFile(int id, int annexId, int fileId, [FromBody] AiAnnexureFileDto dto)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var updateQuery = @"
                    UPDATE aiannexuresadd
                    SET TITLE = @Title,
                        FILEEXT = @FileExt,
                        FILENAME = @FileName,
                        DRIVERNO = @DriverNo,
                        DRIVERSECTION = @DriverSection,
                        REGNO = @RegNo,
                        VEHICLESECTION = @VehicleSection,
                        FILESECTION = @FileSection
                    WHERE AUTONO = @FileId AND AIANNEXURESNO = @AnnexId";

            await connection.ExecuteAsync(updateQuery, new
            {
                FileId = fileId,
                AnnexId = annexId,
                Title = dto.Title ?? string.Empty,
                FileExt = dto.FileExt ?? string.Empty,
                FileName = dto.FileName ?? string.Empty,
                DriverNo = dto.DriverNo,
                DriverSection = dto.DriverSection ?? 0,
                RegNo = dto.RegNo,
                VehicleSection = dto.VehicleSection ?? 0,
                FileSection = dto.FileSection ?? 0
            });

            return Ok(new { message = "Annexure file updated." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to update annexure file", details = ex.Message });
        }
    }

    [HttpDelete("{id:int}/annexures/{annexId:int}/files/{fileId:int}")]
    public async Task<IActionResult> DeleteAnnexureFile(int id, int annexId, int fileId)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Removes the row only when the file sits under the given annexure. When nothing
            // matches, the response is still 200.
            await connection.ExecuteAsync("DELETE FROM aiannexuresadd WHERE AUTONO = @FileId AND AIANNEXURESNO = @AnnexId", new
            {
                FileId = fileId,
                AnnexId = annexId
            });

            return Ok(new { message = "Annexure file deleted." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to delete annexure file", details = ex.Message });
        }
    }

    [HttpPost("cause-types")]
    public async Task<IActionResult> CreateCauseType([FromBody] AiCauseTypeRequest? request)
    {
        try
        {
            // Name wins unless it is null or whitespace; otherwise Description is used. For
            // example, Name "  " with Description " Wear " gives "Wear" after the trim below. With
            // a null request body both are null and the name becomes empty.
            var name = !string.IsNullOrWhiteSpace(request?.Name) ? request.Name : request?.Description;
            name = name?.Trim() ?? string.Empty;

            // Rejects the request before any connection is opened, so a blank Name and blank
            // Description never reach the table.
            if (string.IsNullOrWhiteSpace(name))
            {
                return BadRequest(new { error = "Cause type name is required." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // NAME is backtick-quoted for MySQL, which also supplies LAST_INSERT_ID() for the
            // generated key returned as id.
            const string insert = "INSERT INTO aitypes (`NAME`) VALUES (@Name); SELECT LAST_INSERT_ID();";
            var id = await connection.ExecuteScalarAsync<int>(insert, new { Name = name });

            // The response echoes the trimmed name as both code and name, with the new numeric key
            // as id.
            return Ok(new { id, code = name, name, message = "Cause type created successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to create cause type", details = ex.Message });
        }
    }

    /// <summary>
    /// The code route segment is the numeric NO key. The response puts it back under id and carries
    /// the name under code, matching the create response.
    /// </summary>
    [HttpPut("cause-types/{code:int}")]
    public async Task<IActionResult> UpdateCauseType(int code, [FromBody] AiCauseTypeRequest? request)
    {
        try
        {
            var name = !string.IsNullOrWhiteSpace(request?.Name) ? request.Name : request?.Description;
            name = name?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(name))
            {
                return BadRequest(new { error = "Cause type name is required." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            const string update = "UPDATE aitypes SET `NAME` = @Name WHERE `NO` = @Code";
            // The update's row count is not checked, so an unknown code still returns the success
            // body.
            await connection.ExecuteAsync(update, new { Name = name, Code = code });

            return Ok(new { id = code, code = name, name, message = "Cause type updated successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to update cause type", details = ex.Message });
        }
    }
}
