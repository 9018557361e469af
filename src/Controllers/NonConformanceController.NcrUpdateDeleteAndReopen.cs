/*
 * Edits, deletes and reopens non-conformance records, each stored as one airegister row plus rows
 * in several side tables keyed by the record number. Update works inside one transaction. It first
 * refuses to close a record that still has unconfirmed aicosts rows, then rewrites every
 * airegister column, then upserts one row for each text tab the request touches. Delete empties
 * every side table before removing the airegister row, also in one transaction, so a failure
 * leaves the record whole. Reopen only resets the CLOSEDOFF flag with a single statement, and
 * every handler turns an exception inside its try block into a 500 carrying the exception message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// PUT handler that overwrites the record with AUTONO equal to id. Every airegister column
        /// is set from the request, so a field the client leaves out is not kept: it is stored as
        /// null or as the default chosen below. Callers therefore have to send the full record, not
        /// only the fields that changed.
        /// </summary>
        [HttpPut("{id:int}")]
        public async Task<IActionResult> Update(int id, [FromBody] UpdateAiRegisterRequest request)
        {
            // A missing body gives a 400 before any connection is opened, so nothing is written.
            if (request == null)
            {
                return BadRequest(new { error = "Invalid update payload." });
            }

            // The connection is opened explicitly because BeginTransaction needs an open
            // connection. Every statement below passes tran, so the main row and all tab rows are
            // committed or rolled back together.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var tran = connection.BeginTransaction();

            try
            {
                // The cost check only runs when the request asks for closure. A request with
                // ClosedOff "N" or null skips it and may save freely.
                if (request.ClosedOff == "Y")
                {
                    // Counts this record's cost rows whose ORDERCONFIRM is 'N' or null. Any other
                    // ORDERCONFIRM value counts as confirmed and does not block closing.
                    var activeCosts = await connection.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1) FROM aicosts 
                        WHERE AINO = @Id AND (ORDERCONFIRM = 'N' OR ORDERCONFIRM IS NULL)", new { Id = id }, tran);
                    // Only a record being closed now is refused; saving one that is already
                    // closed keeps working.
                    if (activeCosts > 0 && await connection.ExecuteScalarAsync<string>("SELECT CLOSEDOFF FROM airegister WHERE AUTONO = @Id", new { Id = id }, tran) != "Y")
                    {
                        // Nothing has been written yet; the rollback ends the transaction before
                        // the 400. Example: two unconfirmed cost rows and a stored CLOSEDOFF of
                        // 'N' are refused here, while the same costs with a stored 'Y' go on to
                        // the update. If no airegister row matches id, the stored value is null,
                        // which is not "Y", so any unconfirmed costs refuse the request.
                        tran.Rollback();
                        return BadRequest(new { error = "Cannot close a record that has unconfirmed cost entries." });
                    }
                }

                // CODATE is only touched when closing. With ClosedOff 'Y', a sent CoDate always
                // wins, and a missing CoDate fills the date with today only when none is stored
                // yet. Example: a record already closed with a stored date, saved again without
                // CoDate, keeps that date. A first close without CoDate gets CURRENT_DATE. With
                // ClosedOff 'N', the stored CODATE is left as it is rather than cleared.
                const string updateTextSql = @"
                    UPDATE airegister SET
                        TITLE = @Title,
                        AIDATE = @AiDate,
                        AITIME = @AiTime,
                        PLACE = @Place,
                        CASENO = @CaseNo,
                        OBARNO = @ObarNo,
                        POLICESTATION = @PoliceStation,
                        POLICECONTRACT = @PoliceContract,
                        POLICEOFFICER = @PoliceOfficer,
                        INSURANCENO = @InsuranceNo,
                        INSURANCEDATE = @InsuranceDate,
                        DEBCODE = @DebCode,
                        DEBCONTACT = @DebContact,
                        DEBTEL = @DebTel,
                        DEBNCR = @DebNcr,
                        DEBDATE = @DebDate,
                        AITYPE = @AiType,
                        AICAUSETYPE = @AiCauseType,
                        SITENO = @SiteNo,
                        PROVINCENO = @ProvinceNo,
                        CITYNO = @CityNo,
                        NCRINCIDENT = @NcrIncident,
                        NCRACCIDENT = @NcrAccident,
                        NCRNCR = @NcrNcr,
                        CLOSEDOFF = @ClosedOff,
                        CODATE = CASE WHEN @ClosedOff = 'Y' AND (CODATE IS NULL OR @CoDate IS NOT NULL) THEN IFNULL(@CoDate, CURRENT_DATE) ELSE CODATE END,
                        INVOFFICER = @InvOfficer,
                        INVOFFICERCAP = @InvOfficerCap,
                        INVOFFICERDATE = @InvOfficerDate,
                        AUTHCONTACT = @AuthContact,
                        AUTHCONTACTCAP = @AuthContactCap,
                        AUTHCONTACTDATE = @AuthContactDate,
                        INVOFFICERSIGN = @InvOfficerSign,
                        AUTHCONTACTSIGN = @AuthContactSign,
                        TOBEREVIEWED = @ToBeReviewed,
                        TOBEREVIEDEDDATE = @ToBeReviewedDate,
                        REVEIWED = @Reviewed,
                        REVIEWEDDATE = @ReviewedDate,
                        REVEIWEDUSER = @ReviewedUser,
                        REVEIWENONCOM = @ReveiweNonCom,
                        NONCOMCOMPLETED = @NonComCompleted,
                        CAUSECOMPLETED = @CauseCompleted,
                        RISKCOMPLETED = @RiskCompleted,
                        ACTIONSCOMPLETED = @ActionsCompleted,
                        CORRECTCOMPLETED = @CorrectCompleted,
                        INSURANCECOMPLETED = @InsuranceCompleted,
                        NCRCOMPLETED = @NcrCompleted,
                        INSURANCECOMDATE = @InsuranceComDate,
                        NCRCOMDATE = @NcrComDate,
                        INSURANCE = @Insurance,
                        COMMENTS = @Comments
                    WHERE AUTONO = @Id";

                // Turns the free-text time into a TimeSpan, for example "14:30" into 14:30:00. An
                // empty or unparseable string gives null instead of an error, and null then clears
                // the AITIME column.
                TimeSpan? aiTimeParsed = null;
                if (!string.IsNullOrWhiteSpace(request.AiTime) && TimeSpan.TryParse(request.AiTime, out var ts))
                {
                    aiTimeParsed = ts;
                }

                // Null defaults keep stored values in a known shape: Y/N flags become "N", the
                // type and location numbers become 0, and Title and Comments become empty strings.
                // Every other nullable field is written as null. AiDate keeps only its date part,
                // dropping any time of day.
                await connection.ExecuteAsync(updateTextSql, new
                {
                    Id = id,
                    Title = request.Title ?? string.Empty,
                    AiDate = request.AiDate?.Date,
                    AiTime = aiTimeParsed,
                    Place = request.Place,
                    CaseNo = request.CaseNo,
                    ObarNo = request.ObarNo,
                    PoliceStation = request.PoliceStation,
                    PoliceContract = request.PoliceContract,
                    PoliceOfficer = request.PoliceOfficer,
                    InsuranceNo = request.InsuranceNo,
                    InsuranceDate = request.InsuranceDate,
                    DebCode = request.DebCode,
                    DebContact = request.DebContact,
                    DebTel = request.DebTel,
                    DebNcr = request.DebNcr,
                    DebDate = request.DebDate,
                    AiType = request.AiType ?? 0,
                    AiCauseType = request.AiCauseType,
                    SiteNo = request.SiteNo ?? 0,
                    ProvinceNo = request.ProvinceNo ?? 0,
                    CityNo = request.CityNo ?? 0,
                    NcrIncident = request.NcrIncident ?? "N",
                    NcrAccident = request.NcrAccident ?? "N",
                    NcrNcr = request.NcrNcr ?? "N",
                    ClosedOff = request.ClosedOff ?? "N",
                    CoDate = request.CoDate,
                    InvOfficer = request.InvOfficer,
                    InvOfficerCap = request.InvOfficerCap,
                    InvOfficerDate = request.InvOfficerDate,
                    AuthContact = request.AuthContact,
                    AuthContactCap = request.AuthContactCap,
                    AuthContactDate = request.AuthContactDate,
                    InvOfficerSign = request.InvOfficerSign ?? "N",
                    AuthContactSign = request.AuthContactSign ?? "N",
                    ToBeReviewed = request.ToBeReviewed ?? "N",
                    ToBeReviewedDate = request.ToBeReviewedDate,
                    Reviewed = request.Reviewed ?? "N",
                    ReviewedDate = request.ReviewedDate,
                    ReviewedUser = request.ReviewedUser,
                    ReveiweNonCom = request.ReveiweNonCom ?? "N",
                    NonComCompleted = request.NonComCompleted ?? "N",
                    CauseCompleted = request.CauseCompleted ?? "N",
                    RiskCompleted = request.RiskCompleted ?? "N",
                    ActionsCompleted = request.ActionsCompleted ?? "N",
                    CorrectCompleted = request.CorrectCompleted ?? "N",
                    InsuranceCompleted = request.InsuranceCompleted ?? "N",
                    NcrCompleted = request.NcrCompleted ?? "N",
                    InsuranceComDate = request.InsuranceComDate,
                    NcrComDate = request.NcrComDate,
                    Insurance = request.Insurance ?? "N",
                    Comments = request.Comments ?? string.Empty
                }, tran);

                // --- UPSERT Tabbed Text Fields ---
                if (request.NonConformanceText != null || request.NonConformanceCompleted != null) {
                    // Each tab is upserted only when its text or its Completed flag is present, so
                    // omitting both leaves that tab's stored row untouched. The count picks update
                    // or insert: an insert happens only when no row for this AINO exists yet, and
                    // an update rewrites every row that has this AINO.
                    var count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM ainoncom WHERE AINO = @Id", new { Id = id }, tran);
                    if (count > 0) {
                        // The update writes all three columns. When only the Completed flag is
                        // sent, the null text still goes through ToBlobBytes into DESCRIPTION, and
                        // when only text is sent, COMPLETED falls back to "N".
                        await connection.ExecuteAsync(@"
                            UPDATE ainoncom SET 
                                DESCRIPTION = @Desc, 
                                NONCOMDATE = @Date, 
                                COMPLETED = @Comp 
                            WHERE AINO = @Id", new { Id = id, Desc = ToBlobBytes(request.NonConformanceText), Date = request.NonConformanceDate, Comp = request.NonConformanceCompleted ?? "N" }, tran);
                    } else {
                        // The first save of this tab creates its row with the same values the
                        // update would have written.
                        await connection.ExecuteAsync(@"
                            INSERT INTO ainoncom (AINO, DESCRIPTION, NONCOMDATE, COMPLETED)
                            VALUES (@Id, @Desc, @Date, @Comp)", new { Id = id, Desc = ToBlobBytes(request.NonConformanceText), Date = request.NonConformanceDate, Comp = request.NonConformanceCompleted ?? "N" }, tran);
                    }
                }

                // Root cause tab follows the same count-then-update-or-insert pattern, with its
                // date in CAUSEDATE.
                if (request.RootCauseText != null || request.RootCauseCompleted != null) {
                    var count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM aicause WHERE AINO = @Id", new { Id = id }, tran);
                    if (count > 0) {
                        await connection.ExecuteAsync(@"
                            UPDATE aicause SET 
                                DESCRIPTION = @Desc, 
                                CAUSEDATE = @Date, 
                                COMPLETED = @Comp 
                            WHERE AINO = @Id", new { Id = id, Desc = ToBlobBytes(request.RootCauseText), Date = request.RootCauseDate, Comp = request.RootCauseCompleted ?? "N" }, tran);
                    } else {
                        await connection.ExecuteAsync(@"
                            INSERT INTO aicause (AINO, DESCRIPTION, CAUSEDATE, COMPLETED)
                            VALUES (@Id, @Desc, @Date, @Comp)", new { Id = id, Desc = ToBlobBytes(request.RootCauseText), Date = request.RootCauseDate, Comp = request.RootCauseCompleted ?? "N" }, tran);
                    }
                }

                // Risk tab follows the same pattern, with its date in RISKDATE.
                if (request.RiskText != null || request.RiskCompleted != null) {
                    var count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM airisk WHERE AINO = @Id", new { Id = id }, tran);
                    if (count > 0) {
                        await connection.ExecuteAsync(@"
                            UPDATE airisk SET 
                                DESCRIPTION = @Desc, 
                                RISKDATE = @Date, 
                                COMPLETED = @Comp 
                            WHERE AINO = @Id", new { Id = id, Desc = ToBlobBytes(request.RiskText), Date = request.RiskDate, Comp = request.RiskCompleted ?? "N" }, tran);
                    } else {
                        await connection.ExecuteAsync(@"
                            INSERT INTO airisk (AINO, DESCRIPTION, RISKDATE, COMPLETED)
                            VALUES (@Id, @Desc, @Date, @Comp)", new { Id = id, Desc = ToBlobBytes(request.RiskText), Date = request.RiskDate, Comp = request.RiskCompleted ?? "N" }, tran);
                    }
                }

                // Immediate actions tab follows the same pattern, with its date in ACTDATE.
                if (request.ImmediateActionsText != null || request.ImmediateActionsCompleted != null) {
                    var count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM aiactions WHERE AINO = @Id", new { Id = id }, tran);
                    if (count > 0) {
                        await connection.ExecuteAsync(@"
                            UPDATE aiactions SET 
                                DESCRIPTION = @Desc, 
                                ACTDATE = @Date, 
                                COMPLETED = @Comp 
                            WHERE AINO = @Id", new { Id = id, Desc = ToBlobBytes(request.ImmediateActionsText), Date = request.ImmediateActionsDate, Comp = request.ImmediateActionsCompleted ?? "N" }, tran);
                    } else {
                        await connection.ExecuteAsync(@"
                            INSERT INTO aiactions (AINO, DESCRIPTION, ACTDATE, COMPLETED)
                            VALUES (@Id, @Desc, @Date, @Comp)", new { Id = id, Desc = ToBlobBytes(request.ImmediateActionsText), Date = request.ImmediateActionsDate, Comp = request.ImmediateActionsCompleted ?? "N" }, tran);
                    }
                }

                // Corrective actions tab follows the same pattern, with its date in CORDATE.
                if (request.CorrectiveActionsText != null || request.CorrectiveActionsCompleted != null) {
                    var count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM aicorrect WHERE AINO = @Id", new { Id = id }, tran);
                    if (count > 0) {
                        await connection.ExecuteAsync(@"
                            UPDATE aicorrect SET 
                                DESCRIPTION = @Desc, 
                                CORDATE = @Date, 
                                COMPLETED = @Comp 
                            WHERE AINO = @Id", new { Id = id, Desc = ToBlobBytes(request.CorrectiveActionsText), Date = request.CorrectiveActionsDate, Comp = request.CorrectiveActionsCompleted ?? "N" }, tran);
                    } else {
                        await connection.ExecuteAsync(@"
                            INSERT INTO aicorrect (AINO, DESCRIPTION, CORDATE, COMPLETED)
                            VALUES (@Id, @Desc, @Date, @Comp)", new { Id = id, Desc = ToBlobBytes(request.CorrectiveActionsText), Date = request.CorrectiveActionsDate, Comp = request.CorrectiveActionsCompleted ?? "N" }, tran);
                    }
                }

                // The review tab also stores USERCODE. It takes ReviewUserCode and falls back to
                // ReviewedUser from the main form when that is null.
                if (request.ReviewText != null || request.ReviewCompleted != null) {
                    var count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM aireview WHERE AINO = @Id", new { Id = id }, tran);
                    if (count > 0) {
                        await connection.ExecuteAsync(@"
                            UPDATE aireview SET 
                                DESCRIPTION = @Desc, 
                                REVIEWDATE = @Date, 
                                COMPLETED = @Comp,
                                USERCODE = @UserCode 
                            WHERE AINO = @Id", new { Id = id, Desc = ToBlobBytes(request.ReviewText), Date = request.ReviewDate, Comp = request.ReviewCompleted ?? "N", UserCode = request.ReviewUserCode ?? request.ReviewedUser }, tran);
                    } else {
                        await connection.ExecuteAsync(@"
                            INSERT INTO aireview (AINO, DESCRIPTION, REVIEWDATE, COMPLETED, USERCODE)
                            VALUES (@Id, @Desc, @Date, @Comp, @UserCode)", new { Id = id, Desc = ToBlobBytes(request.ReviewText), Date = request.ReviewDate, Comp = request.ReviewCompleted ?? "N", UserCode = request.ReviewUserCode ?? request.ReviewedUser }, tran);
                    }
                }

                // The commit is reached only after the main update and every requested tab upsert
                // have succeeded.
                tran.Commit();
                return Ok(new { message = "Non-conformance record updated successfully." });
            }
            catch (Exception ex)
            {
                // The rollback undoes the main-row update together with any tab upserts already
                // run. The response then exposes the exception message in details.
                tran.Rollback();
                return StatusCode(500, new { error = "Failed to update non-conformance record.", details = ex.Message });
            }
        }

        /// <summary>
        /// DELETE handler that removes the record and everything stored against it. Side tables go
        /// first and the airegister row goes last, all in one transaction, so no side row outlives
        /// the main row once the commit succeeds.
        /// </summary>
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var tran = connection.BeginTransaction();

            try
            {
                // Delete from all subordinate tables
                await connection.ExecuteAsync("DELETE FROM ainoncom WHERE AINO = @Id", new { Id = id }, tran);
                // Each of these statements simply affects zero rows when the record has nothing in
                // that table, so a sparse record deletes without error.
                await connection.ExecuteAsync("DELETE FROM aicause WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM airisk WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aiactions WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aicorrect WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aireview WHERE AINO = @Id", new { Id = id }, tran);
                // Vehicles, trailers, employees, companies, third parties, injuries, costs, the
                // team and annexures are not written by Update but are removed here as well.
                await connection.ExecuteAsync("DELETE FROM aivehicles WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aitrailers WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aiemployees WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aicompanies WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM ai3party WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aiinjuries WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aicosts WHERE AINO = @Id", new { Id = id }, tran);
                // aiassessor links to the record through AINUMBER, unlike the other side tables,
                // which use AINO.
                await connection.ExecuteAsync("DELETE FROM aiassessor WHERE AINUMBER = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aiteam WHERE AINO = @Id", new { Id = id }, tran);
                await connection.ExecuteAsync("DELETE FROM aiannexures WHERE AINO = @Id", new { Id = id }, tran);

                // Finally delete the main record
                await connection.ExecuteAsync("DELETE FROM airegister WHERE AUTONO = @Id", new { Id = id }, tran);

                // Reaching the commit means every delete, including the main row's, ran without an
                // exception.
                tran.Commit();
                return Ok(new { message = $"Record #{id} deleted successfully." });
            }
            catch (Exception ex)
            {
                // Undoes every delete already run, so the record and all its side rows stay as
                // they were.
                tran.Rollback();
                return StatusCode(500, new { error = "Failed to delete record.", details = ex.Message });
            }
        }

        /// <summary>
        /// POST handler that only sets CLOSEDOFF back to 'N'. It runs no cost check and uses no
        /// transaction, and it leaves CODATE as stored. Because of that, a later Update that closes
        /// the record without a CoDate keeps the old closing date, since CODATE is no longer null.
        /// </summary>
        [HttpPost("{id:int}/reopen")]
        public async Task<IActionResult> ReopenNcr(int id)
        {
            try
            {
                // The connection is not opened here; Dapper opens a closed connection for the
                // single call and closes it again afterwards.
                using var connection = _dbConnectionFactory.CreateConnection();
                await connection.ExecuteAsync("UPDATE airegister SET CLOSEDOFF = 'N' WHERE AUTONO = @Id", new { Id = id });
                return Ok(new { message = $"NCR #{id} has been reopened." });
            }
            catch (Exception ex)
            {
                // Any database error becomes a 500 with the exception message; a successful call
                // has changed at most the CLOSEDOFF column.
                return StatusCode(500, new { error = "Failed to reopen NCR", details = ex.Message });
            }
        }
    }
}
