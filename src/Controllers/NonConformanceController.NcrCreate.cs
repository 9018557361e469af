/*
 * Creates a non-conformance record from a posted request. It opens a connection and a transaction
 * and gets the next NCR number. It then inserts the main airegister row and one row into each of
 * six detail tables, all keyed by the new row's id. Every statement runs in the same transaction,
 * so the number lookup and all seven rows are committed together or rolled back together.
 * GenerateNextNcrNoAsync and ToBlobBytes are helpers called from here, and _dbConnectionFactory
 * supplies the connection.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class NonConformanceController : ControllerBase
{
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateAiRegisterRequest request)
    {
        // A missing or unreadable body arrives as null; the method returns 400 before any
        // connection is opened.
        if (request == null)
        {
            return BadRequest(new { message = "Invalid request payload." });
        }

        // The connection and transaction are disposed when the method exits, after the commit or
        // rollback below. The transaction can only begin once the connection is open.
        using var connection = _dbConnectionFactory.CreateConnection();
        connection.Open();
        using var tran = connection.BeginTransaction();
        try
        {
            // The same date is passed to number generation and stored as AIDATE, with its time
            // part cut off by .Date below.
            DateTime aiDate = request.AiDate ?? DateTime.Today;

            // The number is taken inside the transaction, before the insert that uses it.
            var ncrNo = await GenerateNextNcrNoAsync(connection, tran, aiDate);

            const string sql = @"
                    INSERT INTO airegister (
                        NCRNO, TITLE, AIDATE, AITIME, CLOSEDOFF, PLACE,
                        CASENO, OBARNO, POLICESTATION, POLICECONTRACT, POLICEOFFICER,
                        INSURANCENO, INSURANCEDATE, DEBCODE, DEBCONTACT, DEBTEL, DEBNCR, DEBDATE,
                        AITYPE, AICAUSETYPE, SITENO, PROVINCENO, CITYNO,
                        NCRINCIDENT, NCRACCIDENT, NCRNCR,
                        INVOFFICER, INVOFFICERCAP, INVOFFICERDATE,
                        AUTHCONTACT, AUTHCONTACTCAP, AUTHCONTACTDATE,
                        COMMENTS
                    ) VALUES (
                        @NcrNo, @Title, @AiDate, @AiTime, 'N', @Place,
                        @CaseNo, @ObarNo, @PoliceStation, @PoliceContract, @PoliceOfficer,
                        @InsuranceNo, @InsuranceDate, @DebCode, @DebContact, @DebTel, @DebNcr, @DebDate,
                        @AiType, @AiCauseType, @SiteNo, @ProvinceNo, @CityNo,
                        @NcrIncident, @NcrAccident, @NcrNcr,
                        @InvOfficer, @InvOfficerCap, @InvOfficerDate,
                        @AuthContact, @AuthContactCap, @AuthContactDate,
                        @Comments
                    );
                    SELECT LAST_INSERT_ID();";

            // Missing values get defaults here: zero for numeric codes, "N" for the three yes/no
            // flags, and an empty string for title and comments. AiTime "14:30" parses to 14 h 30
            // min. An empty time uses the server's current time of day. An unparsable time throws
            // FormatException, which reaches the catch, rolls back and returns 500.
            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                NcrNo = ncrNo,
                Title = request.Title ?? string.Empty,
                AiDate = aiDate.Date,
                AiTime = !string.IsNullOrWhiteSpace(request.AiTime)
                    ? TimeSpan.Parse(request.AiTime)
                    : DateTime.Now.TimeOfDay,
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
                InvOfficer = request.InvOfficer,
                InvOfficerCap = request.InvOfficerCap,
                InvOfficerDate = request.InvOfficerDate,
                AuthContact = request.AuthContact,
                AuthContactCap = request.AuthContactCap,
                AuthContactDate = request.AuthContactDate,
                Comments = request.Comments ?? string.Empty
            }, tran);

            // Each of the six detail inserts stores newId as AINO, so a failure on the register
            // insert leaves no orphan rows. Their text goes through ToBlobBytes, their dates pass
            // through unchanged and may be null, and their completed flag defaults to "N".
            await connection.ExecuteAsync(@"
                    INSERT INTO ainoncom (AINO, DESCRIPTION, NONCOMDATE, COMPLETED) 
                    VALUES (@Id, @Desc, @Date, @Comp)", new
            {
                Id = newId,
                Desc = ToBlobBytes(request.NonConformanceText),
                Date = request.NonConformanceDate,
                Comp = request.NonConformanceCompleted ?? "N"
            }, tran);
            await connection.ExecuteAsync(@"
                    INSERT INTO aicause (AINO, DESCRIPTION, CAUSEDATE, COMPLETED) 
                    VALUES (@Id, @Desc, @Date, @Comp)", new
            {
                Id = newId,
                Desc = ToBlobBytes(request.RootCauseText),
                Date = request.RootCauseDate,
                Comp = request.RootCauseCompleted ?? "N"
            }, tran);
            await connection.ExecuteAsync(@"
                    INSERT INTO airisk (AINO, DESCRIPTION, RISKDATE, COMPLETED) 
                    VALUES (@Id, @Desc, @Date, @Comp)", new
            {
                Id = newId,
                Desc = ToBlobBytes(request.RiskText),
                Date = request.RiskDate,
                Comp = request.RiskCompleted ?? "N"
            }, tran);
            await connection.ExecuteAsync(@"
                    INSERT INTO aiactions (AINO, DESCRIPTION, ACTDATE, COMPLETED) 
                    VALUES (@Id, @Desc, @Date, @Comp)", new
            {
                Id = newId,
                Desc = ToBlobBytes(request.ImmediateActionsText),
                Date = request.ImmediateActionsDate,
                Comp = request.ImmediateActionsCompleted ?? "N"
            }, tran);
            await connection.ExecuteAsync(@"
                    INSERT INTO aicorrect (AINO, DESCRIPTION, CORDATE, COMPLETED) 
                    VALUES (@Id, @Desc, @Date, @Comp)", new
            {
                Id = newId,
                Desc = ToBlobBytes(request.CorrectiveActionsText),
                Date = request.CorrectiveActionsDate,
                Comp = request.CorrectiveActionsCompleted ?? "N"
            }, tran);
            // Unlike the other five detail rows, the review also records a user code, stored as an
            // empty string when absent.
            await connection.ExecuteAsync(@"
                    INSERT INTO aireview (AINO, DESCRIPTION, REVIEWDATE, COMPLETED, USERCODE) 
                    VALUES (@Id, @Desc, @Date, @Comp, @UserCode)", new
            {
                Id = newId,
                Desc = ToBlobBytes(request.ReviewText),
                Date = request.ReviewDate,
                Comp = request.ReviewCompleted ?? "N",
                UserCode = request.ReviewUserCode ?? string.Empty
            }, tran);

            // The commit runs only after all seven inserts have succeeded. The response returns
            // both the database id and the generated NCR number.
            tran.Commit();
            return Ok(new { id = newId, ncrNo, message = "Non-conformance record created successfully." });
        }
        catch (Exception ex)
        {
            // The rollback undoes the register row and any detail rows already written, and the
            // exception's message is sent back in the 500 body.
            tran.Rollback();
            return StatusCode(500, new
            {
                message = "Failed to create non-conformance record.",
                error = ex.Message
            });
        }
    }
}
