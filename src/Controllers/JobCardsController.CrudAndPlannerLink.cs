/*
 * Implements job card create, update, void and planner-link endpoints over a MySQL jobcards table
 * using Dapper, plus a lookup of maintenance schedules that a card can be linked to. Each action
 * opens its own connection from the shared factory, and only Create wraps its work in a
 * transaction so that numbering and insert happen together. Update, LinkPlanner and Delete first
 * count the target row and answer NotFound when it is absent, then run a single statement. The
 * planner link lives in the maintenancescheduleid column, which GetPlannerOptions joins on to
 * count linked, non-cancelled cards.
 */
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardsController : ControllerBase
    {
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] JobCard item)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The connection is opened explicitly because BeginTransaction needs an open
            // connection.
            connection.Open();
            using var transaction = connection.BeginTransaction();

            // A JOBCARDNO of 0 asks the server to pick the number: the highest existing number
            // plus one, so a table whose top card is 57 gives 58.
            if (item.JOBCARDNO == 0)
            {
                // FOR UPDATE locks the row it reads inside the transaction until Commit, so the
                // read-then-insert pair runs under that lock.
                var maxSql = "SELECT JOBCARDNO FROM jobcards ORDER BY JOBCARDNO DESC LIMIT 1 FOR UPDATE";
                // The nullable scalar with ?? 0 covers an empty table, where the first card
                // becomes 0 + 1 = 1.
                item.JOBCARDNO = (await connection.ExecuteScalarAsync<int?>(maxSql, transaction: transaction) ?? 0) + 1;
            }

            // TOTALHOURS, JOBCARDCANCEL, CANCELUSER and CANCELREASON are fixed literals here, so
            // whatever the body holds for them is ignored and every new card starts uncancelled
            // with zero hours.
            var sql = @"
                INSERT INTO jobcards (JOBCARDNO, maintenancescheduleid, JOBCARDTYPE, JOBCARDDATE, TRUCKREGNO, COMPLETED, COMPLETEDDATE, TOTALHOURS, TOTALDAYS, TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL, TOTALMANCOST, TOTALMATERIALCOST, FLEETNO, REFERENCENO, JOBCARDCANCEL, CANCELUSER, CANCELREASON)
                VALUES (@JOBCARDNO, @MAINTENANCESCHEDULEID, @JOBCARDTYPE, @JOBCARDDATE, @TRUCKREGNO, @COMPLETED, @COMPLETEDDATE, '00:00:00', @TOTALDAYS, @TOTALCOSTEXCL, @TOTALCOSTVAT, @TOTALCOSTINCL, @TOTALMANCOST, @TOTALMATERIALCOST, @FLEETNO, @REFERENCENO, 'N', '', '');";

            await connection.ExecuteAsync(sql, item, transaction);
            // If the insert throws, Commit is never reached and disposing the transaction rolls it
            // back, so no number is consumed.
            transaction.Commit();
            // The response points at GetById with the final number, so a client that sent 0 learns
            // the generated number from both the location and the body.
            return CreatedAtAction(nameof(GetById), new { id = item.JOBCARDNO }, item);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] JobCard item)
        {
            // No transaction is used, so the existence check and the update are two separate
            // statements.
            using var connection = _dbConnectionFactory.CreateConnection();

            var checkSql = "SELECT COUNT(*) FROM jobcards WHERE JOBCARDNO = @Id";
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { Id = id });
            if (exists == 0)
            {
                return NotFound(new { message = "Job Card not found" });
            }

            // The route id wins over any JOBCARDNO in the body.
            item.JOBCARDNO = id;
            // TOTALHOURS and the cancel columns are not in the SET list and keep their stored
            // values, while maintenancescheduleid is taken from the body, so an Update also
            // replaces any link made through LinkPlanner.
            var sql = @"
                UPDATE jobcards 
                SET maintenancescheduleid = @MAINTENANCESCHEDULEID,
                    JOBCARDTYPE = @JOBCARDTYPE, 
                    JOBCARDDATE = @JOBCARDDATE, 
                    TRUCKREGNO = @TRUCKREGNO, 
                    COMPLETED = @COMPLETED, 
                    COMPLETEDDATE = @COMPLETEDDATE, 
                    TOTALDAYS = @TOTALDAYS, 
                    TOTALCOSTEXCL = @TOTALCOSTEXCL, 
                    TOTALCOSTVAT = @TOTALCOSTVAT, 
                    TOTALCOSTINCL = @TOTALCOSTINCL, 
                    TOTALMANCOST = @TOTALMANCOST, 
                    TOTALMATERIALCOST = @TOTALMATERIALCOST, 
                    FLEETNO = @FLEETNO, 
                    REFERENCENO = @REFERENCENO
                WHERE JOBCARDNO = @JOBCARDNO";

            await connection.ExecuteAsync(sql, item);
            return Ok(new { message = "Job Card updated successfully" });
        }

        [HttpPut("{id}/link-planner")]
        public async Task<IActionResult> LinkPlanner(int id, [FromBody] LinkPlannerRequest request)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Check if Job Card exists
            var checkJobSql = "SELECT COUNT(*) FROM jobcards WHERE JOBCARDNO = @Id";
            var jobExists = await connection.ExecuteScalarAsync<int>(checkJobSql, new { Id = id });
            if (jobExists == 0)
            {
                return NotFound(new { message = "Job Card not found" });
            }

            // If linking (not unlinking), verify the Maintenance Schedule exists
            if (request.MaintenanceScheduleId.HasValue && request.MaintenanceScheduleId.Value > 0)
            {
                // Only a positive id is checked against maintenance_schedules; a missing or bad
                // schedule gives BadRequest rather than NotFound.
                var checkSchedSql = "SELECT COUNT(*) FROM maintenance_schedules WHERE autono = @SchedId";
                var schedExists = await connection.ExecuteScalarAsync<int>(checkSchedSql, new { SchedId = request.MaintenanceScheduleId.Value });
                if (schedExists == 0)
                {
                    return BadRequest(new { message = "Maintenance planner schedule not found" });
                }
            }

            // Update linkage
            var sql = "UPDATE jobcards SET maintenancescheduleid = @SchedId WHERE JOBCARDNO = @Id";
            // The same positive test decides the stored value: for example 12 stores 12, while
            // null, 0 or -3 store NULL and unlink without any schedule lookup.
            await connection.ExecuteAsync(sql, new { Id = id, SchedId = request.MaintenanceScheduleId.HasValue && request.MaintenanceScheduleId.Value > 0 ? request.MaintenanceScheduleId.Value : (int?)null });

            // The message repeats the positive test so the reply matches what was written.
            return Ok(new 
            { 
                success = true, 
                message = request.MaintenanceScheduleId.HasValue && request.MaintenanceScheduleId.Value > 0 
                    ? $"Job Card #{id} linked to Maintenance Schedule #{request.MaintenanceScheduleId.Value}." 
                    : $"Job Card #{id} unlinked from Maintenance Schedule." 
            });
        }

        [HttpGet("planner-options")]
        public async Task<IActionResult> GetPlannerOptions([FromQuery] string? fleetNo = null, [FromQuery] string? search = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var whereClauses = new List<string>();
            var parameters = new DynamicParameters();

            // Blank fleet numbers add no filter; otherwise the trimmed value must equal the truck
            // or either trailer fleet number exactly.
            if (!string.IsNullOrWhiteSpace(fleetNo))
            {
                whereClauses.Add("(ms.fleetno = @FleetNo OR ms.trailera_fleetno = @FleetNo OR ms.trailerb_fleetno = @FleetNo)");
                parameters.Add("FleetNo", fleetNo.Trim());
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                whereClauses.Add("(ms.fleetno LIKE @Search OR ms.regno LIKE @Search OR ms.servicetypename LIKE @Search OR ms.notes LIKE @Search)");
                // Search is a trimmed substring match, so "abc" becomes "%abc%" across fleet,
                // registration, service type and notes.
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            // Show future or recent planners (within the last 90 days or future)
            whereClauses.Add("ms.scheduledate >= DATE_SUB(CURRENT_DATE(), INTERVAL 90 DAY)");

            // The 90-day clause is always present, so the list is never empty and a WHERE is
            // always emitted; filters combine with AND.
            var whereSql = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

            // The LEFT JOIN keeps schedules with no cards at a count of 0, and the cancel test
            // sits in the join condition so cancelled cards drop out of the count without removing
            // the schedule; COALESCE treats a NULL flag as not cancelled. At most 100 rows come
            // back, newest schedule date first, ties broken by highest autono.
            var sql = $@"
                SELECT 
                    ms.autono AS Id,
                    ms.fleetno AS FleetNo,
                    ms.regno AS RegNo,
                    ms.vehicletype AS VehicleType,
                    ms.scheduledate AS ScheduleDate,
                    ms.servicetypeid AS ServiceTypeId,
                    ms.servicetypename AS ServiceTypeName,
                    ms.status AS Status,
                    ms.notes AS Notes,
                    ms.estimatedkilos AS EstimatedKilos,
                    ms.supplierid AS SupplierId,
                    ms.suppliername AS SupplierName,
                    ms.startat AS StartAt,
                    ms.endat AS EndAt,
                    ms.est_startat AS EstStartAt,
                    ms.est_endat AS EstEndAt,
                    ms.trailera_fleetno AS TrailerAFleetNo,
                    ms.trailera_regno AS TrailerARegNo,
                    ms.trailerb_fleetno AS TrailerBFleetNo,
                    ms.trailerb_regno AS TrailerBRegNo,
                    COUNT(j.JOBCARDNO) AS LinkedJobCardsCount
                FROM maintenance_schedules ms
                LEFT JOIN jobcards j ON j.maintenancescheduleid = ms.autono AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                {whereSql}
                GROUP BY ms.autono
                ORDER BY ms.scheduledate DESC, ms.autono DESC
                LIMIT 100";

            // Rows are read as dynamic, so the JSON property names follow the SQL aliases.
            var list = await connection.QueryAsync<dynamic>(sql, parameters);
            return Ok(list);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var checkSql = "SELECT COUNT(*) FROM jobcards WHERE JOBCARDNO = @Id";
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { Id = id });
            if (exists == 0)
            {
                return NotFound(new { message = "Job Card not found" });
            }

            // Voiding is a soft delete: the row stays, is flagged 'Y' with today's UTC date and
            // the fixed user 'API_VOID', and stops counting toward planner links. Voiding an
            // already voided card succeeds again and overwrites the date.
            var sql = "UPDATE jobcards SET JOBCARDCANCEL = 'Y', CANCELDATE = @Now, CANCELUSER = 'API_VOID' WHERE JOBCARDNO = @Id";
            await connection.ExecuteAsync(sql, new { Id = id, Now = DateTime.UtcNow.Date });

            return Ok(new { message = "Job Card voided successfully" });
        }

        /// <summary>
        /// Request body for raising a purchase order from a job card; OrderDate defaults to the UTC
        /// date when the object is built and SiteCode to 1.
        /// </summary>
        public class CreatePoFromJobcardRequest
        {
            public string? Remarks { get; set; }
            public string? DocketNo { get; set; }
            public string? RefNo { get; set; }
            public string? UserCode { get; set; }
            public int? QuotationId { get; set; }
            public string AccountCode { get; set; } = string.Empty;
            public DateTime OrderDate { get; set; } = DateTime.UtcNow.Date;
            public int SiteCode { get; set; } = 1;
            public List<PoDetailItemRequest> Lines { get; set; } = new List<PoDetailItemRequest>();
        }

        /// <summary>
        /// One order line; unless the client sets them, a line is quantity 1 at price 0, a
        /// non-stock item, VAT-able at 15 percent, with the flags held as single-character strings.
        /// </summary>
        public class PoDetailItemRequest
        {
            public int Category { get; set; }
            public string? Reason { get; set; }
            public int CostDescription { get; set; }
            public int WarehouseNo { get; set; }
            public string StockItem { get; set; } = "N";
            public string StockCode { get; set; } = string.Empty;
            public string StockDescription { get; set; } = string.Empty;
            public decimal StockQty { get; set; } = 1.00m;
            public decimal StockUnitPrice { get; set; } = 0.00m;
            public string VatItem { get; set; } = "Y";
            public decimal VatPerc { get; set; } = 15.00m;
        }
    }

    /// <summary>
    /// A null or non-positive MaintenanceScheduleId asks LinkPlanner to clear the link.
    /// </summary>
    public class LinkPlannerRequest
    {
        public int? MaintenanceScheduleId { get; set; }
    }
}
