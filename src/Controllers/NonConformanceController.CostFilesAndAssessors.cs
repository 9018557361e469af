/*
 * Serves HTTP endpoints that preview and delete stored cost files, add, update and delete assessor
 * records on an issue, and list one assessor's files, all through Dapper SQL on MySQL. Each action
 * opens its own connection from the shared _dbConnectionFactory and disposes it when the action
 * ends. Any exception becomes a 500 response that carries the exception message. Deleting a cost
 * file follows a fixed order: read its metadata, delete the row, count the files of that type
 * still left, and clear the matching scanned flag on aicosts when none remain.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using MySqlConnector;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class NonConformanceController : ControllerBase
{
    /// <summary>
    /// Returns the binary content of a cost file for inline preview.
    /// </summary>
    [HttpGet("costs/files/{fileId:int}/preview")]
    public async Task<IActionResult> PreviewCostFile(int fileId)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            const string sql = @"
                    SELECT AUTONO, AICOSTNO, FILETYPE, FILENAME, FILEDISPLAYNAME, SCANDATE
                    FROM aicostfiles
                    WHERE AUTONO = @FileId";

            // The FILENAME column is read as the file's bytes rather than a name, so a row whose
            // FILENAME is null is reported as not found, just like a missing row.
            var row = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { FileId = fileId });
            if (row == null || row.FILENAME == null)
            {
                return NotFound(new { Message = "Cost file not found." });
            }

            byte[] content = (byte[])row.FILENAME;

            // Naive content-type detection by magic bytes
            string contentType = "application/pdf";
            // The content type comes from the leading signature bytes, with PDF as the fallback. A
            // blob shorter than three bytes, or one matching neither signature, is served as
            // application/pdf.
            if (content.Length >= 4 &&
                content[0] == 0x89 && content[1] == 0x50 && content[2] == 0x4E && content[3] == 0x47)
            {
                contentType = "image/png"; // PNG
            }
            else if (content.Length >= 3 &&
                     content[0] == 0xFF && content[1] == 0xD8 && content[2] == 0xFF)
            {
                contentType = "image/jpeg"; // JPEG
            }

            // No download file name is passed, so the response carries no attachment disposition
            // and the client may render the content inline.
            return File(content, contentType);
        }
        catch (Exception ex)
        {
            // The exception message is returned to the caller in the Error field.
            return StatusCode(500, new { Message = "Failed to preview cost file", Error = ex.Message });
        }
    }
    /// <summary>
    /// Deletes a cost file. If it was the last file of its type for the cost, clears the scanned flag on aicosts.
    /// </summary>
    [HttpDelete("costs/files/{fileId:int}")]
    public async Task<IActionResult> DeleteCostFile(int fileId)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Fetch metadata first
            const string metaSql = @"SELECT AUTONO, AICOSTNO, FILETYPE FROM aicostfiles WHERE AUTONO = @FileId";
            // The metadata is read before the delete because AICOSTNO and FILETYPE are needed
            // afterwards, when the row no longer exists.
            var meta = await connection.QueryFirstOrDefaultAsync<dynamic>(metaSql, new { FileId = fileId });
            if (meta == null)
            {
                return NotFound(new { Message = "Cost file not found." });
            }

            int costNo = (int)meta.AICOSTNO;
            // A null FILETYPE becomes 0, which matches neither branch below, so such a deletion
            // leaves the aicosts flags untouched.
            int fType = meta.FILETYPE != null ? (int)meta.FILETYPE : 0;

            // Delete the file row
            const string deleteSql = @"DELETE FROM aicostfiles WHERE AUTONO = @FileId";
            // The delete must run before the count. If the order were reversed, the count would
            // include this row, would be at least 1, and the flag would never be cleared.
            await connection.ExecuteAsync(deleteSql, new { FileId = fileId });

            // Update parent flags if no other files remain of that type
            if (fType == 1)
            {
                const string cntOrd = @"SELECT COUNT(1) FROM aicostfiles WHERE AICOSTNO = @CostNo AND FILETYPE = 1";
                var remainOrd = await connection.ExecuteScalarAsync<int>(cntOrd, new { CostNo = costNo });
                // For example, if cost 10 has two order files, deleting one leaves a count of 1
                // and ORDERSCANNED stays as it is. Deleting the second leaves 0, and the aicosts
                // row whose AUTOINC is 10 gets ORDERSCANNED = 'N'.
                if (remainOrd == 0)
                {
                    const string upd = @"UPDATE aicosts SET ORDERSCANNED = 'N' WHERE AUTOINC = @CostNo";
                    await connection.ExecuteAsync(upd, new { CostNo = costNo });
                }
            }
            else if (fType == 2)
            {
                const string cntInv = @"SELECT COUNT(1) FROM aicostfiles WHERE AICOSTNO = @CostNo AND FILETYPE = 2";
                var remainInv = await connection.ExecuteScalarAsync<int>(cntInv, new { CostNo = costNo });
                // This mirrors the order-file branch for FILETYPE 2 but clears INVOICEDSCANNED
                // instead.
                if (remainInv == 0)
                {
                    const string upd = @"UPDATE aicosts SET INVOICEDSCANNED = 'N' WHERE AUTOINC = @CostNo";
                    await connection.ExecuteAsync(upd, new { CostNo = costNo });
                }
            }

            return Ok(new { Message = "Cost file deleted successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Message = "Failed to delete cost file", Error = ex.Message });
        }
    }
  /// <summary>
  /// Adds an assessor record to an NC issue (aiassessor).
  /// </summary>
  [HttpPost("{id:int}/assessors")]
  public async Task<IActionResult> AddAssessor(int id, [FromBody] AiAssessorDto dto)
  {
    try
    {
      using var connection = _dbConnectionFactory.CreateConnection();
      // The insert and SELECT LAST_INSERT_ID() run as one command on the same connection.
      // ExecuteScalarAsync therefore yields the AUTONO generated by this insert, which is returned
      // as AutoNo.
      const string ins = @"
                    INSERT INTO aiassessor (
                        AINUMBER, REASON, BILLED, INVOICENO, INVOICEDATE,
                        AMOUNTEXCL, AMOUNTVAT, AMOUNTINCL, ORDERNO, QUOTENO,
                        QUOTEAMOUNT, ORDERAMOUNT, ASSESSORCODE
                    ) VALUES (
                        @AiNumber, @Reason, @Billed, @InvoiceNo, @InvoiceDate,
                        @AmountExcl, @AmountVat, @AmountIncl, @OrderNo, @QuoteNo,
                        @QuoteAmount, @OrderAmount, @AssessorCode
                    );
                    SELECT LAST_INSERT_ID();";

      // The route id becomes AINUMBER. Null strings are stored as empty strings, a null Billed as
      // "N", and null amounts as 0. InvoiceDate is passed through unchanged, so a missing date is
      // stored as NULL.
      var newId = await connection.ExecuteScalarAsync<int>(ins, new
      {
        AiNumber = id,
        Reason = dto.Reason ?? string.Empty,
        Billed = dto.Billed ?? "N",
        InvoiceNo = dto.InvoiceNo ?? string.Empty,
        InvoiceDate = dto.InvoiceDate,
        AmountExcl = dto.AmountExcl ?? 0,
        AmountVat = dto.AmountVat ?? 0,
        AmountIncl = dto.AmountIncl ?? 0,
        OrderNo = dto.OrderNo ?? string.Empty,
        QuoteNo = dto.QuoteNo ?? string.Empty,
        QuoteAmount = dto.QuoteAmount ?? 0,
        OrderAmount = dto.OrderAmount ?? 0,
        AssessorCode = dto.AssessorCode ?? string.Empty
      });

      return Ok(new { AutoNo = newId, Message = "Assessor record added." });
    }
    catch (Exception ex)
    {
      return StatusCode(500, new { Message = "Failed to add assessor", Error = ex.Message });
    }
  }

  /// <summary>
  /// Updates an assessor record on an NC issue (aiassessor).
  /// </summary>
  [HttpPut("{id:int}/assessors/{assessorId:int}")]
  public async Task<IActionResult> UpdateAssessor(int id, int assessorId, [FromBody] AiAssessorDto dto)
  {
    try
    {
      using var connection = _dbConnectionFactory.CreateConnection();
      // Matching on both AUTONO and AINUMBER means an assessor id that belongs to a different
      // issue updates nothing. Every column is overwritten, so fields left out of the body are
      // reset to their defaults rather than kept.
      const string upd = @"
                    UPDATE aiassessor SET
                        REASON = @Reason,
                        BILLED = @Billed,
                        INVOICENO = @InvoiceNo,
                        INVOICEDATE = @InvoiceDate,
                        AMOUNTEXCL = @AmountExcl,
                        AMOUNTVAT = @AmountVat,
                        AMOUNTINCL = @AmountIncl,
                        ORDERNO = @OrderNo,
                        QUOTENO = @QuoteNo,
                        QUOTEAMOUNT = @QuoteAmount,
                        ORDERAMOUNT = @OrderAmount,
                        ASSESSORCODE = @AssessorCode
                    WHERE AUTONO = @AssessorId AND AINUMBER = @AiNumber";

      // The affected-row count is not examined, so an update that matches no row still receives
      // the success response below.
      await connection.ExecuteAsync(upd, new
      {
        AssessorId = assessorId,
        AiNumber = id,
        Reason = dto.Reason ?? string.Empty,
        Billed = dto.Billed ?? "N",
        InvoiceNo = dto.InvoiceNo ?? string.Empty,
        InvoiceDate = dto.InvoiceDate,
        AmountExcl = dto.AmountExcl ?? 0,
        AmountVat = dto.AmountVat ?? 0,
        AmountIncl = dto.AmountIncl ?? 0,
        OrderNo = dto.OrderNo ?? string.Empty,
        QuoteNo = dto.QuoteNo ?? string.Empty,
        QuoteAmount = dto.QuoteAmount ?? 0,
        OrderAmount = dto.OrderAmount ?? 0,
        AssessorCode = dto.AssessorCode ?? string.Empty
      });

      return Ok(new { Message = "Assessor record updated." });
    }
    catch (Exception ex)
    {
      return StatusCode(500, new { Message = "Failed to update assessor", Error = ex.Message });
    }
  }

  /// <summary>
  /// Deletes an assessor record from an NC issue (aiassessor).
  /// </summary>
  [HttpDelete("{id:int}/assessors/{assessorId:int}")]
  public async Task<IActionResult> DeleteAssessor(int id, int assessorId)
  {
    try
    {
      using var connection = _dbConnectionFactory.CreateConnection();
      const string del = @"DELETE FROM aiassessor WHERE AUTONO = @AssessorId AND AINUMBER = @AiNumber";
      // As with the update, both keys must match, and the deleted-row count is ignored, so a
      // missing record also returns OK.
      await connection.ExecuteAsync(del, new { AssessorId = assessorId, AiNumber = id });
      return Ok(new { Message = "Assessor record deleted." });
    }
    catch (Exception ex)
    {
      return StatusCode(500, new { Message = "Failed to delete assessor", Error = ex.Message });
    }
  }

    /// <summary>
    /// Gets SOE files for a specific assessor (FILETYPE = 2)
    /// </summary>
    [HttpGet("assessors/{assessorId:int}/files")]
    public async Task<IActionResult> GetAssessorFiles(int assessorId)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // OCTET_LENGTH reports the blob size without sending the blob itself. Only FILETYPE 2
            // rows are listed, newest SCANDATE first, with ties ordered by the higher AUTONO
            // first.
            const string sql = @"
                    SELECT 
                        AUTONO AS AutoNo,
                        AIASSESSORNO AS AiAssessorNo,
                        FILETYPE AS FileType,
                        FILEDISPLAYNAME AS FileDisplayName,
                        SCANDATE AS ScanDate,
                        OCTET_LENGTH(FILENAME) AS FileSize
                    FROM aiassessorfiles
                    WHERE AIASSESSORNO = @AssessorId AND FILETYPE = 2
                    ORDER BY SCANDATE DESC, AUTONO DESC";

            // The column aliases supply the names Dapper maps onto AiAssessorFileDto. An assessor
            // with no files yields a 200 response with an empty array.
            var files = await connection.QueryAsync<AiAssessorFileDto>(sql, new { AssessorId = assessorId });
            return Ok(files);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Message = "Failed to load assessor files", Error = ex.Message });
        }
    }

}
