/*
 * Answers an HTTP GET for one non-conformance record by reading its airegister row and every table
 * that hangs off it, and returns them as one AiRegisterDetail object. A single connection serves
 * the whole request, and every query is awaited one after another on it. The main row comes first,
 * with names looked up from the cause, site, province, city and client tables, and a missing row
 * ends the request with 404. Six narrative sections are then read as untyped rows and mapped by
 * hand, and the list-valued children are mapped straight onto their DTOs. Annexures are read in
 * two levels, and the links to other records come last.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// The int constraint means a non-numeric segment never reaches this action, so id is
        /// always a parsed integer here. The path is relative to the controller's route prefix.
        /// Every query below is parameterised with this same id through an anonymous object, never
        /// built by string concatenation.
        /// </summary>
        [HttpGet("{id:int}")]
        public async Task<IActionResult> GetById(int id)
        {
            // Any exception thrown by a query, a cast or the mapping in this block lands in the
            // catch at the end. The caller then gets 500 rather than a partly filled detail
            // object.
            try
            {
                // The using block disposes the connection on every way out: the 404 return, the
                // 200 return, or an exception on its way to the catch.
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // ── Main non-conformance record ──────────────────────────
                    string mainSql = @"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        ar.NCRNO AS NcrNo,
                        ar.TITLE AS Title,
                        ar.AIDATE AS AiDate,
                        ar.AITIME AS AiTime,
                        ar.CLOSEDOFF AS ClosedOff,
                        ar.CODATE AS CoDate,
                        ar.PLACE AS Place,
                        ar.CASENO AS CaseNo,
                        ar.OBARNO AS ObarNo,
                        ar.POLICESTATION AS PoliceStation,
                        ar.POLICECONTRACT AS PoliceContract,
                        ar.POLICEOFFICER AS PoliceOfficer,
                        ar.INSURANCENO AS InsuranceNo,
                        ar.INSURANCEDATE AS InsuranceDate,
                        ar.DEBCODE AS DebCode,
                        cl.DEB_NAME AS DebName,
                        ar.DEBCONTACT AS DebContact,
                        ar.DEBTEL AS DebTel,
                        ar.DEBNCR AS DebNcr,
                        ar.DEBDATE AS DebDate,
                        ar.AITYPE AS AiType,
                        ar.AICAUSETYPE AS AiCauseType,
                        ac.NAME AS CauseName,
                        ar.INVOFFICER AS InvOfficer,
                        ar.INVOFFICERCAP AS InvOfficerCap,
                        ar.INVOFFICERDATE AS InvOfficerDate,
                        ar.AUTHCONTACT AS AuthContact,
                        ar.AUTHCONTACTCAP AS AuthContactCap,
                        ar.AUTHCONTACTDATE AS AuthContactDate,
                        ar.SITENO AS SiteNo,
                        s.DESCRIPTION AS SiteName,
                        ar.PROVINCENO AS ProvinceNo,
                        p.DESCRIPTION AS ProvinceName,
                        ar.CITYNO AS CityNo,
                        c.DESCRIPTION AS CityName,
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
                        ar.INVOFFICERSIGN AS InvOfficerSign,
                        ar.AUTHCONTACTSIGN AS AuthContactSign,
                        ar.TOBEREVIEWED AS ToBeReviewed,
                        ar.TOBEREVIEDEDDATE AS ToBeReviewedDate,
                        ar.REVEIWED AS Reviewed,
                        ar.REVIEWEDDATE AS ReviewedDate,
                        ar.REVEIWEDUSER AS ReviewedUser,
                        ar.REVEIWENONCOM AS ReveiweNonCom,
                        ar.TONCR AS ToNcr,
                        ar.NONCOMCOMPLETED AS NonComCompleted,
                        ar.ACTIONSCOMPLETED AS ActionsCompleted,
                        ar.CORRECTCOMPLETED AS CorrectCompleted,
                        ar.CAUSECOMPLETED AS CauseCompleted,
                        ar.RISKCOMPLETED AS RiskCompleted,
                        ar.INSURANCECOMPLETED AS InsuranceCompleted,
                        ar.NCRCOMPLETED AS NcrCompleted,
                        ar.INSURANCECOMDATE AS InsuranceComDate,
                        ar.NCRCOMDATE AS NcrComDate,
                        ar.INSURANCE AS Insurance,
                        ar.COMMENTS AS Comments
                    FROM airegister ar
                    LEFT JOIN aitypes ac ON ac.`NO` = ar.AICAUSETYPE
                    LEFT JOIN sites s ON s.CODE = ar.SITENO
                    LEFT JOIN aiprovince p ON p.AUTONO = ar.PROVINCENO
                    LEFT JOIN aicity c ON c.AUTONO = ar.CITYNO
                    LEFT JOIN clients cl ON cl.DEB_CODE = ar.DEBCODE
                    WHERE ar.AUTONO = @Id";

                    // QueryFirstOrDefaultAsync yields null when no airegister row has this AUTONO.
                    // If several rows matched it would take the first, and the extra rows would be
                    // ignored. All LEFT JOINs keep the row when a lookup such as the cause or
                    // client has no match, and leave only that name column null.
                    var detail = await connection.QueryFirstOrDefaultAsync<AiRegisterDetail>(mainSql, new { Id = id });

                    // This check must come before any child query. The child tables are keyed only
                    // by the same id, so without the main row they would simply return empty sets.
                    if (detail == null)
                    {
                        // The 404 body repeats the requested id. For example, a request for 42
                        // reports that record 42 was not found.
                        return NotFound(new { Message = $"Non-conformance record with ID {id} not found." });
                    }

                    // ── Text / narrative sections (single row each) ───────────

                    // 1. Non-Conformance – child of airegister (foreign key column: AINO)
                    var nonConformance = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT AUTONO, AINO, DESCRIPTION, NONCOMDATE, COMPLETED FROM ainoncom WHERE AINO = @Id ORDER BY AUTONO DESC LIMIT 1",
                        new { Id = id }
                    );
                    // Each narrative table can hold several rows per record. ORDER BY AUTONO DESC
                    // LIMIT 1 keeps only the one with the highest AUTONO. When there are none the
                    // section property stays unset, and the response simply lacks that section.
                    if (nonConformance != null)
                    {
                        // The columns come back through dynamic, so each cast happens at run time.
                        // AUTONO and AINO must hold values castable to int, or the cast throws and
                        // the request ends with 500. A database NULL date casts to a null
                        // DateTime?.
                        detail.NonConformance = new AiTextSectionDto
                        {
                            AutoNo = (int)nonConformance.AUTONO,
                            AiNo = (int)nonConformance.AINO,
                            Description = ReadBlobString(nonConformance.DESCRIPTION),
                            Date = (DateTime?)nonConformance.NONCOMDATE,
                            Completed = nonConformance.COMPLETED ?? "N"
                        };
                    }

                    // 2. Root Cause
                    var rootCause = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT AUTONO, AINO, DESCRIPTION, CAUSEDATE, COMPLETED FROM aicause WHERE AINO = @Id ORDER BY AUTONO DESC LIMIT 1",
                        new { Id = id }
                    );
                    // As with the non-conformance section, a missing root-cause row leaves
                    // RootCause unset rather than filled with empty values.
                    if (rootCause != null)
                    {
                        // The same AiTextSectionDto shape holds every narrative section. Only the
                        // date column differs from table to table, here CAUSEDATE.
                        detail.RootCause = new AiTextSectionDto
                        {
                            AutoNo = (int)rootCause.AUTONO,
                            AiNo = (int)rootCause.AINO,
                            Description = ReadBlobString(rootCause.DESCRIPTION),
                            Date = (DateTime?)rootCause.CAUSEDATE,
                            Completed = rootCause.COMPLETED ?? "N"
                        };
                    }

                    // 3. Risk
                    var risk = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT AUTONO, AINO, DESCRIPTION, RISKDATE, COMPLETED FROM airisk WHERE AINO = @Id ORDER BY AUTONO DESC LIMIT 1",
                        new { Id = id }
                    );
                    // A missing risk row leaves Risk unset. Several rows reduce to the newest by
                    // AUTONO.
                    if (risk != null)
                    {
                        // RISKDATE fills the shared Date property. DESCRIPTION goes through
                        // ReadBlobString exactly as in the other sections.
                        detail.Risk = new AiTextSectionDto
                        {
                            AutoNo = (int)risk.AUTONO,
                            AiNo = (int)risk.AINO,
                            Description = ReadBlobString(risk.DESCRIPTION),
                            Date = (DateTime?)risk.RISKDATE,
                            Completed = risk.COMPLETED ?? "N"
                        };
                    }

                    // 4. Immediate Actions
                    var immediateActions = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT AUTONO, AINO, DESCRIPTION, ACTDATE, COMPLETED FROM aiactions WHERE AINO = @Id ORDER BY AUTONO DESC LIMIT 1",
                        new { Id = id }
                    );
                    // A missing immediate-actions row leaves ImmediateActions unset. Only the
                    // newest row by AUTONO is read.
                    if (immediateActions != null)
                    {
                        // ACTDATE becomes Date for this section.
                        detail.ImmediateActions = new AiTextSectionDto
                        {
                            AutoNo = (int)immediateActions.AUTONO,
                            AiNo = (int)immediateActions.AINO,
                            Description = ReadBlobString(immediateActions.DESCRIPTION),
                            Date = (DateTime?)immediateActions.ACTDATE,
                            Completed = immediateActions.COMPLETED ?? "N"
                        };
                    }

                    // 5. Corrective Actions
                    var correctiveActions = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT AUTONO, AINO, DESCRIPTION, CORDATE, COMPLETED FROM aicorrect WHERE AINO = @Id ORDER BY AUTONO DESC LIMIT 1",
                        new { Id = id }
                    );
                    // A missing corrective-actions row leaves CorrectiveActions unset. Only the
                    // newest row by AUTONO is read.
                    if (correctiveActions != null)
                    {
                        // CORDATE becomes Date for this section.
                        detail.CorrectiveActions = new AiTextSectionDto
                        {
                            AutoNo = (int)correctiveActions.AUTONO,
                            AiNo = (int)correctiveActions.AINO,
                            Description = ReadBlobString(correctiveActions.DESCRIPTION),
                            Date = (DateTime?)correctiveActions.CORDATE,
                            Completed = correctiveActions.COMPLETED ?? "N"
                        };
                    }

                    // 6. Review
                    var review = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT AUTONO, AINO, DESCRIPTION, REVIEWDATE, COMPLETED, USERCODE FROM aireview WHERE AINO = @Id ORDER BY AUTONO DESC LIMIT 1",
                        new { Id = id }
                    );
                    // Review is the only narrative query that also selects USERCODE.
                    if (review != null)
                    {
                        // UserCode is set only in this section. The other five sections leave that
                        // property unset.
                        detail.Review = new AiTextSectionDto
                        {
                            AutoNo = (int)review.AUTONO,
                            AiNo = (int)review.AINO,
                            Description = ReadBlobString(review.DESCRIPTION),
                            Date = (DateTime?)review.REVIEWDATE,
                            Completed = review.COMPLETED ?? "N",
                            UserCode = review.USERCODE
                        };
                    }

                    // ── Vehicles (child of airegister via AINO) ───────────────
                    var vehicles = await connection.QueryAsync<AiVehicleDto>(@"
                    SELECT 
                        v.AUTONO AS AutoNo,
                        v.AINO AS AiNo,
                        v.TRUCKREG AS TruckReg,
                        v.TRUCKCOFDATE AS TruckCofDate,
                        v.TRUCKFLEETNO AS TruckFleetNo,
                        v.SUBCODE AS SubCode,
                        c.CRNAME AS SubName
                    FROM aivehicles v
                    LEFT JOIN subgeneralinfo c ON c.CRNUMBER = v.SUBCODE
                    WHERE v.AINO = @Id
                    ORDER BY v.TRUCKREG",
                        new { Id = id });
                    // ToList stores a concrete list in the detail, so a record with no vehicles
                    // gets an empty list rather than null. Rows come sorted by registration. If
                    // subgeneralinfo held two rows with the same CRNUMBER, the join would return
                    // the vehicle twice.
                    detail.Vehicles = vehicles.ToList();

                    // ── Trailers (child of airegister via AINO) ───────────────
                    var trailers = await connection.QueryAsync<AiTrailerDto>(@"
                    SELECT 
                        AUTONO AS AutoNo,
                        AINO AS AiNo,
                        TRUCKNO AS TruckNo,
                        TRAILERREGNO AS TrailerRegNo,
                        TRAILERFLEETNO AS TrailerFleetNo,
                        TRAILERCOFDATE AS TrailerCofDate,
                        POSNO AS PosNo
                    FROM aitrailers
                    WHERE AINO = @Id
                    ORDER BY POSNO, AUTONO",
                        new { Id = id });
                    // Trailers are sorted by position number and then by AUTONO, which fixes the
                    // order of trailers that share a position. This query has no join, so each
                    // aitrailers row appears exactly once.
                    detail.Trailers = trailers.ToList();

                    // ── Employees (child of airegister via AINO) ──────────────
                    var employees = await connection.QueryAsync<AiEmployeeDto>(@"
                    SELECT 
                        e.AUTONO AS AutoNo,
                        e.AINO AS AiNo,
                        e.SUBCODE AS SubCode,
                        c.CRNAME AS SubName,
                        e.DRIVERNO AS DriverNo,
                        CONCAT(IFNULL(d.DRIVERSURENAME,''), ' ', IFNULL(d.DRIVERNAMES,'')) AS DriverName,
                        e.DRIVERLIC AS DriverLic,
                        e.DRIVERLICDATE AS DriverLicDate,
                        e.DRIVERPDPDATE AS DriverPdpDate,
                        e.DRIVERPASSPORT AS DriverPassport,
                        e.DRIVERPASSPORTDATE AS DriverPassportDate,
                        e.DRIVERWORKSPERMIT AS DriverWorksPermit,
                        e.DRIVERWORKSPERMITDATE AS DriverWorksPermitDate,
                        e.DRIVERLICCODE AS DriverLicCode,
                        e.DRIVERAGE AS DriverAge,
                        e.DRIVERMEDICALDATE AS DriverMedicalDate,
                        e.DRIVERINDUCTIONDATE AS DriverInductionDate,
                        e.DRIVERID AS DriverId
                    FROM aiemployees e
                    LEFT JOIN subgeneralinfo c ON c.CRNUMBER = e.SUBCODE
                    LEFT JOIN drivers d ON d.DRIVERNO = e.DRIVERNO
                    WHERE e.AINO = @Id
                    ORDER BY d.DRIVERSURENAME, d.DRIVERNAMES, e.AUTONO",
                        new { Id = id });
                    // DriverName is built as the surname, a space, then the given names, with
                    // IFNULL turning a missing part into an empty string. An employee whose
                    // DRIVERNO matches no driver therefore gets a single space as DriverName, not
                    // null. MySQL sorts NULL first in ascending order, so such employees are
                    // listed before the matched ones.
                    detail.Employees = employees.ToList();

                    // ── Companies (child of airegister via AINO) ──────────────
                    var companies = await connection.QueryAsync<AiCompanyDto>(@"
                    SELECT 
                        comp.AUTONO AS AutoNo,
                        comp.AINO AS AiNo,
                        comp.SUBCODE AS SubCode,
                        c.CRNAME AS SubName,
                        comp.SUBCONTACT AS SubContact,
                        comp.SUBTEL AS SubTel,
                        comp.SUBDATE AS SubDate,
                        comp.SUBPRINCIPLE AS SubPrinciple
                    FROM aicompanies comp
                    LEFT JOIN subgeneralinfo c ON c.CRNUMBER = comp.SUBCODE
                    WHERE comp.AINO = @Id
                    ORDER BY c.CRNAME, comp.AUTONO",
                        new { Id = id });
                    // Companies are sorted by the looked-up subcontractor name and then by AUTONO.
                    // A company whose SUBCODE has no match has a null SubName and sorts ahead of
                    // named ones.
                    detail.Companies = companies.ToList();

                    // ── Third Parties (child of airegister via AINO) ──────────
                    var thirdParties = await connection.QueryAsync<dynamic>(
                        "SELECT AUTONO, AINO, TITLE, INFO FROM ai3party WHERE AINO = @Id ORDER BY AUTONO",
                        new { Id = id }
                    );
                    // Third-party rows are read as untyped rows because INFO must pass through
                    // ReadBlobString before it goes into the DTO. TITLE is assigned as it comes
                    // back. The AUTONO and AINO casts carry the same int requirement as the
                    // narrative sections.
                    detail.ThirdParties = thirdParties.Select(tp => new Ai3rdPartyDto
                    {
                        AutoNo = (int)tp.AUTONO,
                        AiNo = (int)tp.AINO,
                        Title = tp.TITLE,
                        Info = ReadBlobString(tp.INFO)
                    }).ToList();

                    // ── Injuries (child of aiinjtypes via INJTYPE; AINO links to airegister) ──
                    var injuries = await connection.QueryAsync<AiInjuryDto>(@"
                    SELECT 
                        i.AUTONO AS AutoNo,
                        i.AINO AS AiNo,
                        i.INJTYPE AS InjType,
                        it.DESCRIPTION AS InjTypeName,
                        i.INCOUNT AS InCount
                    FROM aiinjuries i
                    LEFT JOIN aiinjtypes it ON it.AUTONO = i.INJTYPE
                    WHERE i.AINO = @Id
                    ORDER BY it.DESCRIPTION, i.AUTONO",
                        new { Id = id });
                    // InjTypeName comes from aiinjtypes through INJTYPE. An injury with an unknown
                    // type keeps its count but has a null name.
                    detail.Injuries = injuries.ToList();

                    // ── Costs (child of aicosttypes via COSTTYPE; AINO links to airegister) ──
                    var costs = await connection.QueryAsync<AiCostDto>(@"
                    SELECT 
                        c.AUTOINC AS AutoInc,
                        c.AINO AS AiNo,
                        c.COSTTYPE AS CostType,
                        ct.DESCRIPTION AS CostTypeName,
                        c.DESCRIPTION AS Description,
                        c.AMOUNTEXCL AS AmountExcl,
                        c.AMOUNTVAT AS AmountVat,
                        c.AMOUNTINCL AS AmountIncl,
                        c.QUOTENO AS QuoteNo,
                        c.ORDERNO AS OrderNo,
                        c.ORDERCONFIRM AS OrderConfirm,
                        c.INVOICENO AS InvoiceNo,
                        c.ORDERSCANNED AS OrderScanned,
                        c.INVOICEDSCANNED AS InvoicedScanned,
                        c.REGNO AS RegNo,
                        c.EMPNO AS EmpNo,
                        c.SUBCODE AS SubCode,
                        c.TRAILERREG AS TrailerReg
                    FROM aicosts c
                    LEFT JOIN aicosttypes ct ON ct.AUTONO = c.COSTTYPE
                    WHERE c.AINO = @Id
                    ORDER BY ct.DESCRIPTION, c.AUTOINC",
                        new { Id = id });
                    // The key column in aicosts is AUTOINC, not AUTONO, and it is mapped to
                    // AutoInc. Rows are sorted by cost-type description, then by AUTOINC, so costs
                    // of the same type stay together in insertion-key order.
                    detail.Costs = costs.ToList();

                    // ── Assessors (child of airegister; column is AINUMBER not AINO) ──
                    var assessors = await connection.QueryAsync<AiAssessorDto>(@"
                    SELECT 
                        ai.AUTONO AS AutoNo,
                        ai.AINUMBER AS AiNumber,
                        ai.REASON AS Reason,
                        ai.BILLED AS Billed,
                        ai.INVOICENO AS InvoiceNo,
                        ai.INVOICEDATE AS InvoiceDate,
                        ai.AMOUNTEXCL AS AmountExcl,
                        ai.AMOUNTVAT AS AmountVat,
                        ai.AMOUNTINCL AS AmountIncl,
                        ai.ORDERNO AS OrderNo,
                        ai.QUOTENO AS QuoteNo,
                        ai.QUOTEAMOUNT AS QuoteAmount,
                        ai.ORDERAMOUNT AS OrderAmount,
                        ai.ASSESSORCODE AS AssessorCode,
                        a.CRNAME AS AssessorName
                    FROM aiassessor ai
                    LEFT OUTER JOIN subgeneralinfo a ON a.CRNUMBER = ai.ASSESSORCODE
                    WHERE ai.AINUMBER = @Id
                    ORDER BY a.CRNAME, ai.AUTONO",
                        new { Id = id });
                    // Assessors are matched on AINUMBER rather than AINO. LEFT OUTER JOIN behaves
                    // the same as LEFT JOIN, so an assessor code with no subgeneralinfo row still
                    // returns with a null AssessorName.
                    detail.Assessors = assessors.ToList();

                    // ── Team (child of airegister via AINO) ───────────────────
                    var team = await connection.QueryAsync<AiTeamDto>(@"
                    SELECT 
                        AUTONO AS AutoNo,
                        AINO AS AiNo,
                        NAME AS Name,
                        TITLE AS Title
                    FROM aiteam
                    WHERE AINO = @Id
                    ORDER BY AUTONO",
                        new { Id = id });
                    // Team members keep their AUTONO order, and no lookup tables are joined.
                    detail.Team = team.ToList();

                    // ── Annexures + Annexure Files (two levels: AINO → AIANNEXURESNO) ──
                    var annexures = await connection.QueryAsync<AiAnnexureDto>(@"
                    SELECT 
                        AUTONO AS AutoNo,
                        AINO AS AiNo,
                        TITLESHORT AS TitleShort,
                        TITLENAME AS TitleName,
                        SORTORDER AS SortOrder,
                        TYPESELECT AS TypeSelect
                    FROM aiannexures
                    WHERE AINO = @Id
                    ORDER BY SORTORDER, AUTONO",
                        new { Id = id });
                    // This list must be built before the loop below, because the loop attaches
                    // files to these same objects. Annexures are sorted by SORTORDER, with AUTONO
                    // settling ties.
                    detail.Annexures = annexures.ToList();

                    // One file query runs per annexure, one after another. A record with 5
                    // annexures therefore costs 5 extra round trips after the main ones. A record
                    // with none skips the loop and runs no file queries.
                    foreach (var annex in detail.Annexures)
                    {
                        // Child of aiannexures via AIANNEXURESNO
                        var files = await connection.QueryAsync<AiAnnexureFileDto>(@"
                        SELECT 
                            a.AUTONO AS AutoNo,
                            a.AIANNEXURESNO AS AiAnnexuresNo,
                            a.TITLE AS Title,
                            a.FILEEXT AS FileExt,
                            a.FILENAME AS FileName,
                            a.DRIVERNO AS DriverNo,
                            a.DRIVERSECTION AS DriverSection,
                            a.REGNO AS RegNo,
                            a.VEHICLESECTION AS VehicleSection,
                            a.FILESECTION AS FileSection,
                            CONCAT(IFNULL(d.DriverSureName,''), ' ', IFNULL(d.DriverNames,'')) AS FullNames
                        FROM aiannexuresadd a
                        LEFT OUTER JOIN drivers d ON d.DriverNo = a.DriverNo
                        WHERE a.AIANNEXURESNO = @AnnexNo
                        ORDER BY a.AUTONO",
                            new { AnnexNo = annex.AutoNo });
                        // Each annexure gets its own list, which is empty when it has no files.
                        // FullNames uses the same surname-then-names concatenation as the employee
                        // query, so a file with no linked driver carries a single space.
                        annex.Files = files.ToList();
                    }

                    // ── Linked NCRs from RegisterFrom ─────────────────────────
                    var linkedNcrs = await connection.QueryAsync<AiRegisterFromDto>(@"
                    SELECT 
                        rf.FROMNCR AS FromNcr,
                        rf.TONCR AS ToNcr,
                        arFrom.NCRNO AS FromNcrNo,
                        arTo.NCRNO AS ToNcrNo,
                        arFrom.TITLE AS Title,
                        arFrom.AIDATE AS AiDate
                    FROM airegisterfrom rf
                    LEFT JOIN airegister arFrom ON arFrom.AUTONO = rf.FROMNCR
                    LEFT JOIN airegister arTo ON arTo.AUTONO = rf.TONCR
                    WHERE rf.FROMNCR = @Id OR rf.TONCR = @Id",
                        new { Id = id });
                    // The WHERE clause picks up links in both directions, both where this record
                    // is FROMNCR and where it is TONCR. Title and AiDate always come from the
                    // FROMNCR side. For id 7, a row with FROMNCR 7 and TONCR 9 shows record 7's
                    // own title, while a row with FROMNCR 3 and TONCR 7 shows record 3's title.
                    detail.LinkedNcrs = linkedNcrs.ToList();

                    // Reaching this point means the main row existed. Every list property has been
                    // set, possibly to an empty list, and each narrative section is either set or
                    // left unset.
                    return Ok(detail);
                }
            }
            catch (Exception ex)
            {
                // The 500 body carries a fixed message plus the exception's own Message text. Any
                // query or cast failure at any earlier step produces this same response shape.
                return StatusCode(500, new { Message = "Error fetching non-conformance details", Error = ex.Message });
            }
        }
    }
}
