/*
 * Creates a review NCR from an existing airegister row, inside one database transaction. It reads
 * the original row and gets a new number from GenerateNextNcrNoAsync. It inserts a copy that keeps
 * the cause and location fields and marks the title as a review. It then links the original to the
 * copy and passes the original's own source links on to the copy. Last, it adds six child rows,
 * each marked not completed, and either commits everything or rolls back and returns 500.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Pd;
using System.ComponentModel.DataAnnotations;
namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        [HttpPost("{id:int}/create-review-ncr")]
        public async Task<IActionResult> CreateReviewNcr(int id)
        {
            // Disposal at method exit ends the transaction and closes the connection. The
            // connection must be open before BeginTransaction is called.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var tran = connection.BeginTransaction();

            try
            {
                // Every later command passes tran so it sees and joins the same uncommitted work.
                // This returns a dynamic row, or null when no AUTONO matches.
                var old = await connection.QueryFirstOrDefaultAsync(
                    "SELECT * FROM airegister WHERE AUTONO = @Id",
                    new { Id = id },
                    transaction: tran);

                if (old == null)
                    return NotFound(new { message = "Original NCR record not found." });

                // Takes the date only, with time zeroed, and uses it for both the number
                // generation and AIDATE.
                var newDate = DateTime.Today; 
                // Runs on the same connection and transaction, so the number is taken alongside
                // the insert that uses it.
                var newNcrNo = await GenerateNextNcrNoAsync(connection, tran, newDate);

                // Copy title with REV marker
                string newTitle = "REV : " + (old.TITLE?.ToString() ?? string.Empty);
                // For example, a 98-character title becomes 104 characters with the prefix and is
                // cut to 100, which drops its last four characters.
                if (newTitle.Length > 100) newTitle = newTitle[..100];
                var insertMainSql = @"
                    INSERT INTO airegister (
                        NCRNO, TITLE, AIDATE, NCRNCR, AICAUSETYPE, PLACE, SITENO, PROVINCENO, CITYNO, CLOSEDOFF
                    ) VALUES (
                        @NcrNo, @Title, @AiDate, 'Y', @CauseType, @Place, @SiteNo, @ProvinceNo, @CityNo, 'N'
                    );
                    SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID returns the key of the row this connection just inserted, read
                // back as an int. NCRNCR starts as 'Y' and CLOSEDOFF as 'N'.
                var newAutoNo = await connection.ExecuteScalarAsync<int>(insertMainSql, new
                {
                    NcrNo = newNcrNo,
                    Title = newTitle,
                    AiDate = newDate,
                    CauseType = old.AICAUSETYPE,
                    Place = old.PLACE,
                    SiteNo = old.SITENO,
                    ProvinceNo = old.PROVINCENO,
                    CityNo = old.CITYNO
                }, tran);

                // Link old record to new record
                await connection.ExecuteAsync(
                    "UPDATE airegister SET TONCR = @NewAutoNo WHERE AUTONO = @OldAutoNo",
                    new { NewAutoNo = newAutoNo.ToString(), OldAutoNo = id }, tran);

                // Records the original-to-review pair in the link table.
                await connection.ExecuteAsync(
                    "INSERT INTO airegisterfrom (FROMNCR, TONCR) VALUES (@OldAutoNo, @NewAutoNo)",
                    new { OldAutoNo = id, NewAutoNo = newAutoNo }, tran);

                // Finds the records the original was itself created from. The filter on TONCR
                // equal to the original's id leaves out the row just added.
                var fromIds = await connection.QueryAsync<dynamic>(
                    "SELECT FROMNCR FROM airegisterfrom WHERE TONCR = @OldAutoNo",
                    new { OldAutoNo = id }, tran);

                // For example, if 3 led to 5 and 5 is now reviewed into 9, this adds (3,9). An
                // empty result adds nothing.
                foreach (var fromId in fromIds)
                {
                    await connection.ExecuteAsync(
                        "INSERT INTO airegisterfrom (FROMNCR, TONCR) VALUES (@From, @To)",
                        new { From = fromId.FROMNCR, To = newAutoNo }, tran);
                }

                // Create child records
                await connection.ExecuteAsync("INSERT INTO ainoncom (AINO, COMPLETED) VALUES (@Id, 'N')", new { Id = newAutoNo }, tran);
                // Together with the ainoncom insert, each of the six child tables gets one row for
                // the new record, starting with COMPLETED as 'N'.
                await connection.ExecuteAsync("INSERT INTO aicause (AINO, COMPLETED) VALUES (@Id, 'N')", new { Id = newAutoNo }, tran);
                await connection.ExecuteAsync("INSERT INTO airisk (AINO, COMPLETED) VALUES (@Id, 'N')", new { Id = newAutoNo }, tran);
                await connection.ExecuteAsync("INSERT INTO aiactions (AINO, COMPLETED) VALUES (@Id, 'N')", new { Id = newAutoNo }, tran);
                await connection.ExecuteAsync("INSERT INTO aicorrect (AINO, COMPLETED) VALUES (@Id, 'N')", new { Id = newAutoNo }, tran);
                await connection.ExecuteAsync("INSERT INTO aireview (AINO, COMPLETED) VALUES (@Id, 'N')", new { Id = newAutoNo }, tran);

                // Commits only after all inserts succeed, so the caller never sees a partly built
                // review.
                tran.Commit();
                return Ok(new { newAutoNo, newNcrNo, message = $"Review NCR {newNcrNo} generated successfully for original NCR {old.NCRNO}." });
            }
            catch (Exception ex)
            {
                // Discards the new row, its links and its child rows. The response exposes the
                // exception message.
                tran.Rollback();
                return StatusCode(500, new { error = "Failed to generate review NCR", details = ex.Message });
            }
        }
    }
}
