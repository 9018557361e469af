/*
 * Exposes HTTP endpoints that create, update, query and flag rows of the ContractPriceAdjustments
 * table in a local SQLite file, using Dapper for every statement. Adding or fully updating a row
 * first derives a quadrant label from DateAdded. It then looks up the linked ExcelUploads row by
 * the account holder's identifying fields and month, and refuses the write when none matches. The
 * status, cancellation and FreshServe endpoints each overwrite only their own group of columns by
 * Id, and the read endpoints select rows by those same flags. Each method that touches the
 * database opens its own connection and disposes it on return, so no state is shared between
 * calls.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using System.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractPriceAdjustmentsController : ControllerBase
    {
        /// <summary>
        /// Inserts one adjustment row linked to a matching upload and stamped with a quadrant;
        /// nothing is written unless that upload lookup succeeds.
        /// </summary>
        [HttpPost("add")]
        public async Task<IActionResult> AddAdjustment([FromBody] AdjustmentRequest request)
        {
            var quadrant = GetQuadrant(request.DateAdded);

            // The lookup opens and closes its own connection before this method opens one, so the
            // two never share a transaction.
            var uploadId = await GetUploadIdByAccountHolderAsync(
                request.DateAdded,
                request.RSA_ID,
                request.Surname,
                request.SchemeMemberNumber);

            // A missing upload is reported as HTTP 200 with success false, not as an error status,
            // after the four lookup inputs are logged to the console.
            if (uploadId == null)
            {
                Console.WriteLine("[WARN] DateAdded: " + request.DateAdded);
                Console.WriteLine("[WARN] RSA_ID: " + request.RSA_ID);
                Console.WriteLine("[WARN] Surname: " + request.Surname);
                Console.WriteLine("[WARN] SchemeMemberNumber: " + request.SchemeMemberNumber);
                return Ok(new { success = false, message = "ðŸ›‘ No matching record found for the provided account holder." });
            }

            // The data source is a relative file name, so SQLite resolves it against the process
            // working directory.
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            // Each property name here doubles as the column name and the parameter name below, so
            // adding a property adds it to the insert, and a name with no matching column makes
            // the statement fail.
            var values = new
            {
                DateAdded = request.DateAdded,
                RSA_ID = request.RSA_ID,
                Surname = request.Surname,
                SchemeMemberNumber = request.SchemeMemberNumber,
                AccountHolderName = request.AccountHolderName,
                JD = request.JD,
                NewRetirementAge = request.NewRetirementAge,
                OriginalRetirementValue = request.OriginalRetirementValue,
                NewFundValueLESS_R122Charge = request.NewFundValueLESS_R122Charge,
                PreviousFundValue = request.PreviousFundValue,
                PreviousMemberContribution = request.PreviousMemberContribution,
                PreviousEmployerContribution = request.PreviousEmployerContribution,
                NewMemberContribution = request.NewMemberContribution,
                NewEmployerContribution = request.NewEmployerContribution,
                NewFundValueBeforeMemberAge = request.NewFundValueBeforeMemberAge,
                NewFundValueAfterMemberAge = request.NewFundValueAfterMemberAge,
                NewFundValueAfterMemberAge_GteOriginalRetirementValue = request.NewFundValueAfterMemberAge_GteOriginalRetirementValue,
                AdjustmentAmount = request.AdjustmentAmount,
                AmountToBeSplit_30Percent = request.AmountToBeSplit_30Percent,
                FundValueCreditedOnEffectiveDate = request.FundValueCreditedOnEffectiveDate,
                FundCashCreditedOnDateOfVariation_WithInSixMonths = request.FundCashCreditedOnDateOfVariation_WithInSixMonths,
                AmountCreditedToClient_IncludesVATWhereApplicable = request.AmountCreditedToClient_IncludesVATWhereApplicable,
                PAW_AdjustmentsIndexation = request.PAW_AdjustmentsIndexation,
                PAW_AdjustmentsOnTransfers = request.PAW_AdjustmentsOnTransfers,
                Rundate = request.Rundate,
                UploadID = uploadId,
                Quadrant = quadrant
            };

            // For example, the first entries come out as "DateAdded, RSA_ID, Surname, ...", and
            // the next line turns the same names into "@DateAdded, @RSA_ID, @Surname, ...", which
            // Dapper binds by name from the values object.
            var columns = string.Join(", ", values.GetType().GetProperties().Select(p => p.Name));
            var paramValues = string.Join(", ", values.GetType().GetProperties().Select(p => "@" + p.Name));

            var sql = $"INSERT INTO ContractPriceAdjustments ({columns}) VALUES ({paramValues})";

            await connection.ExecuteAsync(sql, values);

            return Ok(new { success = true, message = "âœ… Adjustment record added." });
        }


        /// <summary>
        /// Replaces every adjustment column of the row with the given Id, recomputing the quadrant
        /// and upload link exactly as the add does.
        /// </summary>
        [HttpPut("update/{id}")]
        public async Task<IActionResult> UpdateAdjustment(int id, [FromBody] AdjustmentRequest request)
        {
            var quadrant = GetQuadrant(request.DateAdded);

            var uploadId = await GetUploadIdByAccountHolderAsync(
                request.DateAdded,
                request.RSA_ID,
                request.Surname,
                request.SchemeMemberNumber);

            // Unlike the add, a missing upload here returns HTTP 400.
            if (uploadId == null)
                return BadRequest(new { success = false, message = "âŒ No matching record found for the given account holder." });

            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            // Id is included so the WHERE clause can bind it, which also puts "Id = @Id" into the
            // SET list and writes the same value back.
            var values = new
            {
                Id = id,
                DateAdded = request.DateAdded,
                RSA_ID = request.RSA_ID,
                Surname = request.Surname,
                SchemeMemberNumber = request.SchemeMemberNumber,
                AccountHolderName = request.AccountHolderName,
                JD = request.JD,
                NewRetirementAge = request.NewRetirementAge,
                OriginalRetirementValue = request.OriginalRetirementValue,
                NewFundValueLESS_R122Charge = request.NewFundValueLESS_R122Charge,
                PreviousFundValue = request.PreviousFundValue,
                PreviousMemberContribution = request.PreviousMemberContribution,
                PreviousEmployerContribution = request.PreviousEmployerContribution,
                NewMemberContribution = request.NewMemberContribution,
                NewEmployerContribution = request.NewEmployerContribution,
                NewFundValueBeforeMemberAge = request.NewFundValueBeforeMemberAge,
                NewFundValueAfterMemberAge = request.NewFundValueAfterMemberAge,
                NewFundValueAfterMemberAge_GteOriginalRetirementValue = request.NewFundValueAfterMemberAge_GteOriginalRetirementValue,
                AdjustmentAmount = request.AdjustmentAmount,
                AmountToBeSplit_30Percent = request.AmountToBeSplit_30Percent,
                FundValueCreditedOnEffectiveDate = request.FundValueCreditedOnEffectiveDate,
                FundCashCreditedOnDateOfVariation_WithInSixMonths = request.FundCashCreditedOnDateOfVariation_WithInSixMonths,
                AmountCreditedToClient_IncludesVATWhereApplicable = request.AmountCreditedToClient_IncludesVATWhereApplicable,
                PAW_AdjustmentsIndexation = request.PAW_AdjustmentsIndexation,
                PAW_AdjustmentsOnTransfers = request.PAW_AdjustmentsOnTransfers,
                Rundate = request.Rundate,
                UploadID = uploadId,
                Quadrant = quadrant
            };

            // Produces, for example, "Id = @Id, DateAdded = @DateAdded, ..." with one assignment
            // per property of the values object.
            var updateClause = string.Join(", ", values.GetType().GetProperties().Select(p => $"{p.Name} = @{p.Name}"));
            var sql = $"UPDATE ContractPriceAdjustments SET {updateClause} WHERE Id = @Id";

            var affected = await connection.ExecuteAsync(sql, values);
            // Zero affected rows means no row has this Id, since the WHERE clause is the only
            // filter.
            if (affected == 0)
                return NotFound(new { success = false, message = "âš ï¸ No adjustment record found to update." });

            return Ok(new { success = true, message = "âœ… Adjustment record updated." });
        }


        /// <summary>
        /// Only writes three request fields to the console; the quadrant it returns is the one the
        /// caller sent, not one computed by GetQuadrant.
        /// </summary>
        [HttpPost("debug")]
        public IActionResult LogAdjustment([FromBody] AdjustmentRequest request)
        {
            Console.WriteLine("===  Adjustment Debug ===");
            Console.WriteLine("DateAdded: " + request.DateAdded);
            Console.WriteLine("Quadrant: " + request.Quadrant);
            Console.WriteLine("AdjustmentAmount: " + request.AdjustmentAmount);

            return Ok(new
            {
                success = true,
                message = "âœ… Debug logged",
                quadrant = request.Quadrant
            });
        }


        /// <summary>
        /// Counts and totals the adjustments whose DateAdded text starts with the given prefix, so
        /// "2025-03" matches any value beginning "2025-03".
        /// </summary>
        [HttpGet("monthly-summary/{startDate}")]
        public async Task<IActionResult> GetMonthlySummary(string startDate)
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            var sql = @"
        SELECT COUNT(*) AS total_count, SUM(AdjustmentAmount) AS total_amount
        FROM ContractPriceAdjustments
        WHERE DateAdded LIKE @startDate || '%'";

            // The aggregate always returns exactly one row, even when nothing matches, so
            // QuerySingleAsync does not fail on an empty month.
            var result = await connection.QuerySingleAsync<dynamic>(sql, new { startDate });

            // With no matching rows the count is 0 and SUM would be null, so that case is answered
            // before the total is read.
            if (result == null || result.total_count == 0)
                return Ok(new { success = false, message = "No records found for that month." });

            // DateTime.Parse throws if startDate cannot be parsed, even though the query itself
            // accepted it as a plain text prefix.
            return Ok(new
            {
                success = true,
                monthYear = DateTime.Parse(startDate).ToString("MMMM yyyy"),
                totalAdjustments = result.total_amount
            });
        }


        /// <summary>
        /// Overwrites all sixteen workflow columns at once, so a client changing one flag must send
        /// the current values of the others.
        /// </summary>
        [HttpPut("update-status/{id}")]
        public async Task<IActionResult> UpdateStatus(int id, [FromBody] AdjustmentStatusUpdateRequest request)
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            var sql = @"
        UPDATE ContractPriceAdjustments
        SET IsSignedOff = @IsSignedOff,
            IsUploadedToClientFiles = @IsUploadedToClientFiles,
            SignedOffBy = @SignedOffBy,
            SignedOffOn = @SignedOffOn,
            EmailSent = @EmailSent,
            EmailSentTo = @EmailSentTo,
            EmailSentOn = @EmailSentOn,
            IsUploadedArchive = @IsUploadedArchive,
            UploadArchiveDate = @UploadArchiveDate,
            IsLoggedOnFreshServe = @IsLoggedOnFreshServe,
            FreshServeID = @FreshServeID,
            FreshServeStatus = @FreshServeStatus,
            IsCancelled = @IsCancelled,
            CancelledBy = @CancelledBy,
            CancelledOn = @CancelledOn,
            CancellationReason = @CancellationReason
        WHERE Id = @Id";

            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = id,
                request.IsSignedOff,
                request.IsUploadedToClientFiles,
                request.SignedOffBy,
                request.SignedOffOn,
                request.EmailSent,
                request.EmailSentTo,
                request.EmailSentOn,
                request.IsUploadedArchive,
                request.UploadArchiveDate,
                request.IsLoggedOnFreshServe,
                request.FreshServeID,
                request.FreshServeStatus,
                request.IsCancelled,
                request.CancelledBy,
                request.CancelledOn,
                request.CancellationReason
            });

            if (rowsAffected == 0)
                return NotFound(new { success = false, message = "Adjustment not found." });

            return Ok(new { success = true, message = "Adjustment status updated successfully." });
        }



        /// <summary>
        /// Maps a parseable date to a label by fixed calendar ranges. For example, "2025-02-14"
        /// falls between 1 January and 31 March 2025 and gives "Q4", while an unparseable string or
        /// any date outside October 2024 to September 2025 gives "Unknown Quadrant".
        /// </summary>
        private string? GetQuadrant(string dateAdded)
        {
            if (!DateTime.TryParse(dateAdded, out var date))
                return "Unknown Quadrant";

            // Each upper bound is midnight at the start of the last day, so a value on that day
            // with a later time of day fails the range test.
            if (date >= new DateTime(2024, 10, 1) && date <= new DateTime(2024, 12, 31))
                return "Q3";
            if (date >= new DateTime(2025, 1, 1) && date <= new DateTime(2025, 3, 31))
                return "Q4";
            if (date >= new DateTime(2025, 4, 1) && date <= new DateTime(2025, 6, 30))
                return "Q1";
            if (date >= new DateTime(2025, 7, 1) && date <= new DateTime(2025, 9, 30))
                return "Q2";

            return "Unknown Quadrant";
        }

        /// <summary>
        /// Returns rows whose Ids are given in the body, or, when the body is null or empty, every
        /// row not yet logged on FreshServe and not cancelled.
        /// </summary>
        [HttpPost("get-fresh-adjustments")]
        public async Task<IActionResult> GetFreshAdjustments([FromBody] List<int>? ids)
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            // The Ids are integers joined straight into the IN list, for example [3, 7] gives
            // "WHERE Id IN (3,7)"; NULL flags are treated the same as 0 in the default filter.
            var whereClause = ids != null && ids.Any()
                ? $"WHERE Id IN ({string.Join(",", ids)})"
                : @"
            WHERE (IsLoggedOnFreshServe IS NULL OR IsLoggedOnFreshServe = 0)
              AND (IsCancelled IS NULL OR IsCancelled = 0)";

            var sql = $@"
        SELECT *
        FROM ContractPriceAdjustments
        {whereClause}";

            var result = await connection.QueryAsync<dynamic>(sql);

            return Ok(new { success = true, data = result });
        }

        /// <summary>
        /// Applies each FreshServe flag and Id pair to its own row, one statement per item.
        /// </summary>
        [HttpPut("freshserve-status")]
        public async Task<IActionResult> UpdateFreshServeStatus([FromBody] List<AdjustmentFSStatusUpdateRequest> updates)
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            var sql = @"
        UPDATE ContractPriceAdjustments
        SET IsLoggedOnFreshServe = @IsLoggedOnFreshServe,
            FreshServeID = @FreshServeID
        WHERE Id = @Id";

            var totalRowsAffected = 0;

            // Each update runs as a separate statement with no transaction, so earlier items stay
            // written if a later one throws; an Id with no row adds 0 to the total.
            foreach (var update in updates)
            {
                totalRowsAffected += await connection.ExecuteAsync(sql, new
                {
                    update.Id,
                    update.IsLoggedOnFreshServe,
                    update.FreshServeID
                });
            }

            // The reply reports success for any run that does not throw, including an empty list
            // or Ids that matched nothing.
            return Ok(new { success = true, message = "âœ… Status updated." });
        }

        /// <summary>
        /// Lists adjustments that are logged on FreshServe but not resolved, together with every
        /// cancelled adjustment, whatever its FreshServe state.
        /// </summary>
        [HttpPost("get-opened-adjustments")]
        public async Task<IActionResult> GetOpenedAdjustments()
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            // The explicit IS NULL test is needed because in SQL a comparison of NULL with
            // 'RESOLVED' yields NULL, which would drop rows with no status.
            var sql = @"
        SELECT *
        FROM ContractPriceAdjustments
        WHERE (IsLoggedOnFreshServe = 1 AND (FreshServeStatus IS NULL OR FreshServeStatus != 'RESOLVED'))
           OR (IsCancelled = 1)";

            var result = await connection.QueryAsync<dynamic>(sql);

            return Ok(new { success = true, data = result });
        }

        /// <summary>
        /// Writes only the four cancellation columns; IsCancelled takes whatever the request
        /// carries, so the same call can also clear a cancellation.
        /// </summary>
        [HttpPut("cancel/{id}")]
        public async Task<IActionResult> CancelAdjustment(int id, [FromBody] AdjustmentCancellationRequest request)
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            var sql = @"
        UPDATE ContractPriceAdjustments
        SET IsCancelled = @IsCancelled,
            CancelledBy = @CancelledBy,
            CancelledOn = @CancelledOn,
            CancellationReason = @CancellationReason
        WHERE Id = @Id";

            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = id,
                request.IsCancelled,
                request.CancelledBy,
                request.CancelledOn,
                request.CancellationReason,
            });

            if (rowsAffected == 0)
                return NotFound(new { success = false, message = "Adjustment not found." });

            return Ok(new { success = true, message = "Adjustment cancellation updated successfully." });
        }

        /// <summary>
        /// Reports whether an adjustment already exists for the exact same DateAdded text and
        /// account holder, which callers can check before calling add.
        /// </summary>
        [HttpPost("adjustment-exists")]
        public async Task<IActionResult> AdjustmentExists([FromBody] AdjustmentRequest request)
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            // DateAdded is compared for exact equality here, unlike the month-prefix match used
            // against ExcelUploads, so the same day written in another format counts as different.
            var sql = @"
        SELECT COUNT(*) 
        FROM ContractPriceAdjustments
        WHERE DateAdded = @DateAdded
          AND RSA_ID = @RSA_ID
          AND Surname = @Surname
          AND SchemeMemberNumber = @SchemeMemberNumber";

            var count = await connection.ExecuteScalarAsync<int>(sql, new
            {
                request.DateAdded,
                request.RSA_ID,
                request.Surname,
                request.SchemeMemberNumber
            });

            return Ok(new { exists = count > 0 });
        }


        /// <summary>
        /// Finds the Id of the first ExcelUploads row for this account holder uploaded in the same
        /// year and month as dateAdded, or null when there is none.
        /// </summary>
        private async Task<int?> GetUploadIdByAccountHolderAsync(string dateAdded, string rsaId, string surname, string schemeMemberNumber)
        {
            using var connection = new SqliteConnection("Data Source=uploadsdb.db");
            await connection.OpenAsync();

            var sql = @"
        SELECT Id 
        FROM ExcelUploads
        WHERE UploadDateTime LIKE @DateAddedPattern
          AND RSA_ID = @RSA_ID
          AND Surname = @Surname
          AND SchemeMemberNumber = @SchemeMemberNumber
        LIMIT 1";

            // For example, "2025-03-14" becomes the pattern "2025-03%", which assumes
            // UploadDateTime is stored as text starting with year and month; an unparseable date
            // yields "%", which matches any upload time, so only the other three fields filter.
            var dateAddedPattern = DateTime.TryParse(dateAdded, out var parsedDate)
                ? parsedDate.ToString("yyyy-MM") + "%"
                : "%"; // fallback if input is malformed

            // QueryFirstOrDefaultAsync with int? returns null when no row matches, which is the
            // signal the add and update endpoints test for.
            return await connection.QueryFirstOrDefaultAsync<int?>(sql, new
            {
                DateAddedPattern = dateAddedPattern,
                RSA_ID = rsaId,
                Surname = surname,
                SchemeMemberNumber = schemeMemberNumber
            });
        }

    }
}
