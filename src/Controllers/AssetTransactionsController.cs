/*
 * Serves an HTTP API for per-vehicle financial journals with debit/credit lines, driver shift
 * handovers, daily checklist marks and a monthly checklist compliance view. Each action opens its
 * own connection from the injected factory and runs parameterised SQL through Dapper. Rows come
 * back as dynamic records, and request bodies arrive through the DTO classes here. The caller's
 * code is read from the X-User-Code header, defaults to ADMIN, and is stamped on created, posted
 * and captured rows. Journals go from Draft to Posted through create, update or the post action,
 * and update refuses Posted ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    // ----------------------------------------------------------------
    // PAYLOAD OBJECTS FOR ASSET TRANSACTIONS
    // ----------------------------------------------------------------
    public class FinancialJournalDto
    {
        /// <summary>
        /// Not read on writes: create takes the key from LAST_INSERT_ID and update takes it from
        /// the route id.
        /// </summary>
        public int AutoNo { get; set; }
        /// <summary>
        /// Used only by create, which builds a number from the registration and the current time
        /// when this is blank; update never changes the stored number.
        /// </summary>
        public string? JournalNo { get; set; }
        public DateTime JournalDate { get; set; }
        /// <summary>
        /// Zero or below makes create and update fall back to the month of JournalDate, and
        /// FinancialYear falls back to its calendar year in the same way.
        /// </summary>
        public int Period { get; set; }
        public int FinancialYear { get; set; }
        /// <summary>
        /// Required by create, and stored trimmed and upper-cased; it is also the registration
        /// given to any line whose own RegNo is blank.
        /// </summary>
        public string RegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        /// <summary>
        /// A blank value is stored as TRUCK; any other value is trimmed and upper-cased but not
        /// checked against the two names in the comment.
        /// </summary>
        public string? AssetType { get; set; } // 'TRUCK' or 'TRAILER'
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public string? JournalType { get; set; }
        /// <summary>
        /// TotalDebit and TotalCredit sent by the client are not stored; both write actions
        /// recompute them by summing the Debit and Credit of the Lines.
        /// </summary>
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        /// <summary>
        /// Only Posted, in any letter case, is stored as Posted; every other value, null included,
        /// is stored as Draft.
        /// </summary>
        public string? Status { get; set; } // 'Draft' | 'Posted'
        /// <summary>
        /// Null or empty leaves the journal with no lines and zero totals; on update this also
        /// removes any lines it had before.
        /// </summary>
        public List<FinancialJournalLineDto>? Lines { get; set; }
    }

    /// <summary>
    /// One debit/credit line of a journal. AutoNo, JournalId and LineNo are not read on writes:
    /// lines are numbered 1, 2, 3 in list order and linked to the header id that the action
    /// resolves. A blank TxType is stored as Allocation, and text fields are trimmed, with null
    /// stored as empty.
    /// </summary>
    public class FinancialJournalLineDto
    {
        public int AutoNo { get; set; }
        public int JournalId { get; set; }
        public int LineNo { get; set; }
        public string? RegNo { get; set; }
        /// <summary>
        /// Stored trimmed, or as empty when null; it is not checked against the GL codes returned
        /// by the lookup action.
        /// </summary>
        public string? GlAccount { get; set; }
        public string? GlDescription { get; set; }
        public string? CostCentre { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string? Description { get; set; }
        public string? TxType { get; set; }
    }

    /// <summary>
    /// Request body for creating or updating a shift handover. AutoNo is not read, because the
    /// route id or the new insert id is used instead. ConditionChecklistJson is stored unparsed in
    /// the ConditionChecklist column, or as {} when null, and the read actions return it under that
    /// column name.
    /// </summary>
    public class ShiftChangeDto
    {
        public int AutoNo { get; set; }
        public DateTime ShiftDate { get; set; }
        /// <summary>
        /// Null makes both create and update store the server's current local time of day.
        /// </summary>
        public TimeSpan? ShiftTime { get; set; }
        public string? ShiftType { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? AssetType { get; set; } // 'TRUCK' or 'TRAILER'
        public string? OffgoingDriverCode { get; set; }
        public string? OffgoingDriverName { get; set; }
        public string? IncomingDriverCode { get; set; }
        public string? IncomingDriverName { get; set; }
        /// <summary>
        /// StartKm and EndKm set the stored distance only when EndKm exceeds StartKm; otherwise the
        /// DistanceKm sent by the client is stored as it is.
        /// </summary>
        public int StartKm { get; set; }
        public int EndKm { get; set; }
        public int DistanceKm { get; set; }
        public string? FuelLevel { get; set; }
        public decimal? FuelLitres { get; set; }
        public string? ConditionChecklistJson { get; set; }
        public string? DefectsReported { get; set; }
        public string? Notes { get; set; }
        public string? Status { get; set; }
        public string? SupervisorCode { get; set; }
    }

    /// <summary>
    /// Exposes the asset transaction endpoints under api/asset-transactions. In attribute routing,
    /// literal segments take precedence over parameters, so GET financial-journals/lookups and
    /// shift-changes/lookups reach the lookup actions and not the by-id actions.
    /// </summary>
    [ApiController]
    [Route("api/asset-transactions")]
    public class AssetTransactionsController : ControllerBase
    {
        /// <summary>
        /// Supplies a new connection for each request; every action disposes it through using var
        /// when the method returns.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public AssetTransactionsController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        // ----------------------------------------------------------------
        // 1. FINANCIAL JOURNALS / SUBLEDGER ALLOCATIONS
        // ----------------------------------------------------------------

        /// <summary>
        /// GET /api/asset-transactions/financial-journals
        /// Returns financial journal headers, supporting date range and vehicle/registration filters.
        /// </summary>
        [HttpGet("financial-journals")]
        public async Task<IActionResult> GetFinancialJournals(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? regNo = null,
            [FromQuery] string? status = null,
            [FromQuery] string? search = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // With no dates given, the window runs from one month ago up to today. An endDate
            // earlier than startDate simply returns no rows.
            var start = startDate ?? DateTime.Today.AddMonths(-1);
            var end = endDate ?? DateTime.Today;

            // Each optional filter is switched off by passing NULL, so one statement covers every
            // combination. Missing columns are filled with COALESCE defaults (TRUCK, Standard,
            // Draft, 0.00). LineCount is a correlated count of the lines for each header. Search
            // text is matched with LIKE after CONCAT, so a % or _ typed by the user acts as a
            // wildcard. A NULL Reference or Description cannot match the search through that
            // column.
            var sql = @"
                SELECT 
                    j.AutoNo,
                    j.JournalNo,
                    j.JournalDate,
                    j.Period,
                    j.FinancialYear,
                    j.RegNo,
                    COALESCE(j.FleetNo, '') as FleetNo,
                    COALESCE(j.AssetType, 'TRUCK') as AssetType,
                    COALESCE(j.Reference, '') as Reference,
                    COALESCE(j.Description, '') as Description,
                    COALESCE(j.JournalType, 'Standard') as JournalType,
                    COALESCE(j.TotalDebit, 0.00) as TotalDebit,
                    COALESCE(j.TotalCredit, 0.00) as TotalCredit,
                    COALESCE(j.Status, 'Draft') as Status,
                    j.PostedBy,
                    j.PostedDate,
                    j.CreatedBy,
                    j.CreatedAt,
                    (SELECT COUNT(*) FROM asset_financial_journal_lines l WHERE l.JournalId = j.AutoNo) as LineCount
                FROM asset_financial_journals j
                WHERE j.JournalDate >= @StartDate AND j.JournalDate <= @EndDate
                  AND (@RegNo IS NULL OR UPPER(TRIM(j.RegNo)) = UPPER(TRIM(@RegNo)))
                  AND (@Status IS NULL OR UPPER(TRIM(j.Status)) = UPPER(TRIM(@Status)))
                  AND (@Search IS NULL OR 
                       UPPER(j.JournalNo) LIKE CONCAT('%', UPPER(@Search), '%') OR
                       UPPER(j.Reference) LIKE CONCAT('%', UPPER(@Search), '%') OR
                       UPPER(j.Description) LIKE CONCAT('%', UPPER(@Search), '%') OR
                       UPPER(j.RegNo) LIKE CONCAT('%', UPPER(@Search), '%'))
                ORDER BY j.JournalDate DESC, j.AutoNo DESC";

            // Both bounds are truncated to midnight, so a journal on the end day matches when its
            // JournalDate has no time part, which the write actions ensure through
            // JournalDate.Date. Blank values, and a Status of exactly ALL in upper case, are sent
            // as NULL.
            var journals = await connection.QueryAsync<dynamic>(sql, new
            {
                StartDate = start.Date,
                EndDate = end.Date,
                RegNo = string.IsNullOrWhiteSpace(regNo) ? null : regNo.Trim(),
                Status = string.IsNullOrWhiteSpace(status) || status == "ALL" ? null : status.Trim(),
                Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim()
            });

            // Materialised once, so the sums, the counts and Data all read the same rows.
            var journalsList = journals.ToList();
            // The totals cover only the filtered rows. For example, two rows with debits 1200.00
            // and 300.00 and credits 1000.00 and 500.00 give TotalDebit 1500.00, TotalCredit
            // 1500.00 and a Difference of 0.
            var totalDebit = journalsList.Sum(j => (decimal)(j.TotalDebit ?? 0m));
            var totalCredit = journalsList.Sum(j => (decimal)(j.TotalCredit ?? 0m));

            // DraftCount and PostedCount compare case-insensitively, so a row with any other
            // status is included in TotalCount but in neither of those counts.
            return Ok(new
            {
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                TotalCount = journalsList.Count,
                Summary = new
                {
                    TotalDebit = totalDebit,
                    TotalCredit = totalCredit,
                    Difference = totalDebit - totalCredit,
                    DraftCount = journalsList.Count(j => string.Equals((string)j.Status, "Draft", StringComparison.OrdinalIgnoreCase)),
                    PostedCount = journalsList.Count(j => string.Equals((string)j.Status, "Posted", StringComparison.OrdinalIgnoreCase))
                },
                Data = journalsList
            });
        }

        /// <summary>
        /// GET /api/asset-transactions/financial-journals/{id}
        /// Returns header details and debit/credit lines for a specific financial journal.
        /// </summary>
        [HttpGet("financial-journals/{id}")]
        public async Task<IActionResult> GetFinancialJournal(int id)
        {
            // Ids of zero or below are rejected before any connection is opened.
            if (id <= 0) return BadRequest(new { Message = "Invalid Journal ID." });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sqlHeader = @"
                SELECT 
                    j.AutoNo,
                    j.JournalNo,
                    j.JournalDate,
                    j.Period,
                    j.FinancialYear,
                    j.RegNo,
                    COALESCE(j.FleetNo, '') as FleetNo,
                    COALESCE(j.AssetType, 'TRUCK') as AssetType,
                    COALESCE(j.Reference, '') as Reference,
                    COALESCE(j.Description, '') as Description,
                    COALESCE(j.JournalType, 'Standard') as JournalType,
                    COALESCE(j.TotalDebit, 0.00) as TotalDebit,
                    COALESCE(j.TotalCredit, 0.00) as TotalCredit,
                    COALESCE(j.Status, 'Draft') as Status,
                    j.PostedBy,
                    j.PostedDate,
                    j.CreatedBy,
                    j.CreatedAt
                FROM asset_financial_journals j
                WHERE j.AutoNo = @Id";

            // The header is read first, so a missing journal returns 404 without querying for
            // lines.
            var journal = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlHeader, new { Id = id });

            if (journal == null)
                return NotFound(new { Message = "Financial journal voucher not found." });

            var sqlLines = @"
                SELECT 
                    AutoNo,
                    JournalId,
                    LineNo,
                    COALESCE(RegNo, '') as RegNo,
                    GlAccount,
                    COALESCE(GlDescription, '') as GlDescription,
                    COALESCE(CostCentre, '') as CostCentre,
                    COALESCE(Debit, 0.00) as Debit,
                    COALESCE(Credit, 0.00) as Credit,
                    COALESCE(Description, '') as Description,
                    COALESCE(TxType, 'Allocation') as TxType
                FROM asset_financial_journal_lines
                WHERE JournalId = @Id
                ORDER BY LineNo ASC, AutoNo ASC";

            var lines = await connection.QueryAsync<dynamic>(sqlLines, new { Id = id });

            // A journal that exists but has no lines returns an empty Lines collection.
            return Ok(new { Header = journal, Lines = lines });
        }

        /// <summary>
        /// POST /api/asset-transactions/financial-journals
        /// Creates a new financial journal header and debit/credit lines.
        /// </summary>
        [HttpPost("financial-journals")]
        public async Task<IActionResult> CreateFinancialJournal([FromBody] FinancialJournalDto dto)
        {
            if (dto == null) return BadRequest(new { Message = "Journal data is required." });
            // RegNo is the only required field, and a default JournalDate is replaced with today.
            if (string.IsNullOrWhiteSpace(dto.RegNo)) return BadRequest(new { Message = "Vehicle asset registration number is required." });
            if (dto.JournalDate == default) dto.JournalDate = DateTime.Today;

            // When the header is absent, FirstOrDefault yields null and ADMIN is recorded instead.
            var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";

            using var connection = _dbConnectionFactory.CreateConnection();

            var cleanReg = dto.RegNo.Trim().ToUpper();
            // A blank JournalNo becomes JNL-, then the upper-cased registration, a dash, and the
            // server's local time to the second as 14 digits. Two journals for one registration
            // created in the same second get the same number. A supplied number is trimmed and
            // upper-cased.
            var journalNo = string.IsNullOrWhiteSpace(dto.JournalNo)
                ? $"JNL-{cleanReg}-{DateTime.Now:yyyyMMddHHmmss}"
                : dto.JournalNo.Trim().ToUpper();

            // The totals are always summed from the submitted lines; with no lines, both are 0.
            var totalDebit = dto.Lines?.Sum(l => l.Debit) ?? 0m;
            var totalCredit = dto.Lines?.Sum(l => l.Credit) ?? 0m;
            // Balance is enforced only when the journal is created as Posted, so a Draft may be
            // out of balance. The tolerance is one cent: debits of 500.00 against credits of
            // 499.995 differ by 0.005 and pass, while credits of 499.98 differ by 0.02 and are
            // refused.
            if (string.Equals(dto.Status, "Posted", StringComparison.OrdinalIgnoreCase) && Math.Abs(totalDebit - totalCredit) > 0.01m)
                return BadRequest(new { Message = $"Cannot post out-of-balance journal. Debits (R {totalDebit:N2}) must equal Credits (R {totalCredit:N2}). Difference: R {Math.Abs(totalDebit - totalCredit):N2}." });

            // The insert and SELECT LAST_INSERT_ID() run as one batch on the same connection, so
            // ExecuteScalarAsync returns the new AutoNo. PostedBy and PostedDate are filled only
            // when Status is Posted, so a Draft starts with both NULL.
            var sqlInsert = @"
                INSERT INTO asset_financial_journals (
                    JournalNo, JournalDate, Period, FinancialYear, RegNo, FleetNo,
                    AssetType, Reference, Description, JournalType, TotalDebit, TotalCredit,
                    Status, PostedBy, PostedDate, CreatedBy, CreatedAt
                ) VALUES (
                    @JournalNo, @JournalDate, @Period, @FinancialYear, @RegNo, @FleetNo,
                    @AssetType, @Reference, @Description, @JournalType, @TotalDebit, @TotalCredit,
                    @Status, IF(@Status = 'Posted', @CreatedBy, NULL), IF(@Status = 'Posted', CURRENT_TIMESTAMP(), NULL), @CreatedBy, CURRENT_TIMESTAMP()
                );
                SELECT LAST_INSERT_ID();";

            // Period and FinancialYear of zero fall back to the date: a JournalDate in month 7
            // sent with Period 0 stores Period 7. AssetType defaults to TRUCK and JournalType to
            // Standard.
            var journalId = await connection.ExecuteScalarAsync<int>(sqlInsert, new
            {
                JournalNo = journalNo,
                JournalDate = dto.JournalDate.Date,
                Period = dto.Period > 0 ? dto.Period : dto.JournalDate.Month,
                FinancialYear = dto.FinancialYear > 0 ? dto.FinancialYear : dto.JournalDate.Year,
                RegNo = cleanReg,
                FleetNo = dto.FleetNo?.Trim() ?? string.Empty,
                AssetType = string.IsNullOrWhiteSpace(dto.AssetType) ? "TRUCK" : dto.AssetType.Trim().ToUpper(),
                Reference = dto.Reference?.Trim() ?? string.Empty,
                Description = dto.Description?.Trim() ?? string.Empty,
                JournalType = string.IsNullOrWhiteSpace(dto.JournalType) ? "Standard" : dto.JournalType.Trim(),
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                Status = string.Equals(dto.Status, "Posted", StringComparison.OrdinalIgnoreCase) ? "Posted" : "Draft",
                CreatedBy = userCode
            });

            // Lines are inserted after the header because each line needs the journalId it
            // returned. Each line is written by its own statement.
            if (dto.Lines != null && dto.Lines.Count > 0)
            {
                // Client LineNo values are ignored, and numbering starts again at 1 on every save.
                var lineIndex = 1;
                foreach (var line in dto.Lines)
                {
                    var sqlLine = @"
                        INSERT INTO asset_financial_journal_lines (
                            JournalId, LineNo, RegNo, GlAccount, GlDescription,
                            CostCentre, Debit, Credit, Description, TxType
                        ) VALUES (
                            @JournalId, @LineNo, @RegNo, @GlAccount, @GlDescription,
                            @CostCentre, @Debit, @Credit, @Description, @TxType
                        )";

                    // A blank line registration falls back to the cleaned header registration; a
                    // supplied one is trimmed and upper-cased.
                    await connection.ExecuteAsync(sqlLine, new
                    {
                        JournalId = journalId,
                        LineNo = lineIndex++,
                        RegNo = string.IsNullOrWhiteSpace(line.RegNo) ? cleanReg : line.RegNo.Trim().ToUpper(),
                        GlAccount = line.GlAccount?.Trim() ?? string.Empty,
                        GlDescription = line.GlDescription?.Trim() ?? string.Empty,
                        CostCentre = line.CostCentre?.Trim() ?? string.Empty,
                        Debit = line.Debit,
                        Credit = line.Credit,
                        Description = line.Description?.Trim() ?? string.Empty,
                        TxType = string.IsNullOrWhiteSpace(line.TxType) ? "Allocation" : line.TxType.Trim()
                    });
                }
            }

            // The generated or normalised JournalNo is returned so the caller can show it.
            return Ok(new
            {
                Success = true,
                JournalId = journalId,
                JournalNo = journalNo,
                Message = $"Asset financial journal voucher created successfully."
            });
        }

        /// <summary>
        /// PUT /api/asset-transactions/financial-journals/{id}
        /// Updates header and re-inserts debit/credit lines.
        /// </summary>
        [HttpPut("financial-journals/{id}")]
        public async Task<IActionResult> UpdateFinancialJournal(int id, [FromBody] FinancialJournalDto dto)
        {
            if (id <= 0) return BadRequest(new { Message = "Invalid Journal ID." });
            // The route id decides which journal changes; any AutoNo in the body is not read.
            if (dto == null) return BadRequest(new { Message = "Journal data is required." });

            using var connection = _dbConnectionFactory.CreateConnection();

            // Check existing status
            var checkStatus = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT Status FROM asset_financial_journals WHERE AutoNo = @Id", new { Id = id });
            // A missing journal gets 404 and a Posted one is locked, so only journals in any other
            // status can be changed here.
            if (checkStatus == null) return NotFound(new { Message = "Financial journal voucher not found." });
            if (string.Equals((string)checkStatus.Status, "Posted", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { Message = "Cannot modify an already posted financial journal voucher." });
            }

            // The same rule as create applies: the lines set the totals, and balance within one
            // cent is required only when this update posts the journal.
            var totalDebit = dto.Lines?.Sum(l => l.Debit) ?? 0m;
            var totalCredit = dto.Lines?.Sum(l => l.Credit) ?? 0m;
            if (string.Equals(dto.Status, "Posted", StringComparison.OrdinalIgnoreCase) && Math.Abs(totalDebit - totalCredit) > 0.01m)
                return BadRequest(new { Message = $"Cannot post out-of-balance journal. Debits (R {totalDebit:N2}) must equal Credits (R {totalCredit:N2}). Difference: R {Math.Abs(totalDebit - totalCredit):N2}." });
            var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";

            // JournalNo is not in the SET list, so the number fixed at creation survives every
            // update. Saving as Draft clears PostedBy and PostedDate, and saving as Posted stamps
            // the caller and the current time.
            var sqlUpdateHeader = @"
                UPDATE asset_financial_journals SET
                    JournalDate = @JournalDate,
                    Period = @Period,
                    FinancialYear = @FinancialYear,
                    RegNo = @RegNo,
                    FleetNo = @FleetNo,
                    AssetType = @AssetType,
                    Reference = @Reference,
                    Description = @Description,
                    JournalType = @JournalType,
                    TotalDebit = @TotalDebit,
                    TotalCredit = @TotalCredit,
                    Status = @Status,
                    PostedBy = IF(@Status = 'Posted', @PostedBy, NULL),
                    PostedDate = IF(@Status = 'Posted', CURRENT_TIMESTAMP(), NULL)
                WHERE AutoNo = @Id";

            // JournalDate is used as sent here. Period and FinancialYear still fall back to its
            // month and year when they are zero.
            await connection.ExecuteAsync(sqlUpdateHeader, new
            {
                Id = id,
                JournalDate = dto.JournalDate.Date,
                Period = dto.Period > 0 ? dto.Period : dto.JournalDate.Month,
                FinancialYear = dto.FinancialYear > 0 ? dto.FinancialYear : dto.JournalDate.Year,
                RegNo = dto.RegNo.Trim().ToUpper(),
                FleetNo = dto.FleetNo?.Trim() ?? string.Empty,
                AssetType = string.IsNullOrWhiteSpace(dto.AssetType) ? "TRUCK" : dto.AssetType.Trim().ToUpper(),
                Reference = dto.Reference?.Trim() ?? string.Empty,
                Description = dto.Description?.Trim() ?? string.Empty,
                JournalType = string.IsNullOrWhiteSpace(dto.JournalType) ? "Standard" : dto.JournalType.Trim(),
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                Status = string.Equals(dto.Status, "Posted", StringComparison.OrdinalIgnoreCase) ? "Posted" : "Draft",
                PostedBy = userCode
            });

            // Clean old lines then re-insert
            await connection.ExecuteAsync("DELETE FROM asset_financial_journal_lines WHERE JournalId = @Id", new { Id = id });

            // The old lines were deleted just before this, so the submitted list replaces them
            // completely and gets new AutoNo values. An empty or null list leaves the journal with
            // no lines.
            if (dto.Lines != null && dto.Lines.Count > 0)
            {
                var lineIndex = 1;
                foreach (var line in dto.Lines)
                {
                    var sqlLine = @"
                        INSERT INTO asset_financial_journal_lines (
                            JournalId, LineNo, RegNo, GlAccount, GlDescription,
                            CostCentre, Debit, Credit, Description, TxType
                        ) VALUES (
                            @JournalId, @LineNo, @RegNo, @GlAccount, @GlDescription,
                            @CostCentre, @Debit, @Credit, @Description, @TxType
                        )";

                    // As in create, a blank line registration falls back to the header
                    // registration and lines are numbered from 1.
                    await connection.ExecuteAsync(sqlLine, new
                    {
                        JournalId = id,
                        LineNo = lineIndex++,
                        RegNo = string.IsNullOrWhiteSpace(line.RegNo) ? dto.RegNo.Trim().ToUpper() : line.RegNo.Trim().ToUpper(),
                        GlAccount = line.GlAccount?.Trim() ?? string.Empty,
                        GlDescription = line.GlDescription?.Trim() ?? string.Empty,
                        CostCentre = line.CostCentre?.Trim() ?? string.Empty,
                        Debit = line.Debit,
                        Credit = line.Credit,
                        Description = line.Description?.Trim() ?? string.Empty,
                        TxType = string.IsNullOrWhiteSpace(line.TxType) ? "Allocation" : line.TxType.Trim()
                    });
                }
            }

            return Ok(new { Success = true, JournalId = id, Message = "Journal voucher updated successfully." });
        }

        /// <summary>
        /// POST /api/asset-transactions/financial-journals/{id}/post
        /// Validates debit/credit equality locally and posts to Draft -> Posted.
        /// </summary>
        [HttpPost("financial-journals/{id}/post")]
        public async Task<IActionResult> PostFinancialJournal(int id)
        {
            if (id <= 0) return BadRequest(new { Message = "Invalid Journal ID." });

            var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";
            using var connection = _dbConnectionFactory.CreateConnection();

            // Balance is checked against the stored header totals, which the last create or update
            // summed from the lines; the lines themselves are not re-read.
            var check = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT TotalDebit, TotalCredit, Status FROM asset_financial_journals WHERE AutoNo = @Id", new { Id = id });

            if (check == null) return NotFound(new { Message = "Financial journal voucher not found." });

            // The dynamic values are cast through ?? 0m, so a NULL total counts as zero.
            decimal currDebit = (decimal)(check.TotalDebit ?? 0m);
            decimal currCredit = (decimal)(check.TotalCredit ?? 0m);

            // For example, a stored debit of 1000.00 against a credit of 990.00 differs by 10.00;
            // the journal stays unposted and the message shows both totals and the gap.
            if (Math.Abs(currDebit - currCredit) > 0.01m)
            {
                return BadRequest(new
                {
                    Message = $"Cannot post out-of-balance journal. Debits (R {currDebit:N2}) must equal Credits (R {currCredit:N2}). Difference: R {Math.Abs(currDebit - currCredit):N2}."
                });
            }

            // The update does not filter on Status, so posting a journal that is already Posted
            // rewrites PostedBy and PostedDate with the current caller and time.
            var sqlPost = @"
                UPDATE asset_financial_journals SET
                    Status = 'Posted',
                    PostedBy = @PostedBy,
                    PostedDate = CURRENT_TIMESTAMP()
                WHERE AutoNo = @Id";

            await connection.ExecuteAsync(sqlPost, new
            {
                Id = id,
                PostedBy = userCode
            });

            // The id is not checked against the affected-row count after the update; a missing
            // journal was already answered with 404 above.
            return Ok(new { Success = true, JournalId = id, Message = "Financial journal posted to asset subledger successfully." });
        }

        /// <summary>
        /// DELETE /api/asset-transactions/financial-journals/{id}
        /// Removes journal header and lines.
        /// </summary>
        [HttpDelete("financial-journals/{id}")]
        public async Task<IActionResult> DeleteFinancialJournal(int id)
        {
            if (id <= 0) return BadRequest(new { Message = "Invalid Journal ID." });

            using var connection = _dbConnectionFactory.CreateConnection();

            // Lines are deleted before the header, and the status is not checked, so Posted
            // journals are deleted too. RowsAffected counts header rows only, so 0 means the id
            // did not exist while Success is still true.
            await connection.ExecuteAsync("DELETE FROM asset_financial_journal_lines WHERE JournalId = @Id", new { Id = id });
            var rows = await connection.ExecuteAsync("DELETE FROM asset_financial_journals WHERE AutoNo = @Id", new { Id = id });

            return Ok(new { Success = true, RowsAffected = rows, Message = "Financial journal deleted." });
        }

        /// <summary>
        /// GET /api/asset-transactions/financial-journals/lookups
        /// Returns truck, trailer, GL codes and cost centre lookups.
        /// </summary>
        [HttpGet("financial-journals/lookups")]
        public async Task<IActionResult> GetFinancialJournalLookups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Assets
            var sqlVehicles = @"
                SELECT 
                    TRIM(REGISTRATIONO) as RegNo,
                    TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                    'TRUCK' as AssetType,
                    COALESCE(MAKE, '') as Make,
                    COALESCE(model, '') as Model
                FROM truckinfo
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                UNION ALL
                SELECT 
                    TRIM(REGISTRATIONNO) as RegNo,
                    TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                    'TRAILER' as AssetType,
                    COALESCE(MAKE, '') as Make,
                    COALESCE(model, '') as Model
                FROM trailerainfo
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                ORDER BY RegNo ASC";

            // Trucks and trailers are merged with UNION ALL, keeping rows whose SUSPENDED is not
            // Y; a NULL SUSPENDED counts as active. The two tables name the registration column
            // differently, REGISTRATIONO and REGISTRATIONNO, and both are returned as RegNo.
            IEnumerable<dynamic> vehicles;
            // Any exception from the combined query, whatever its cause, switches to a trucks-only
            // list, so the lookup still loads without trailers.
            try
            {
                vehicles = await connection.QueryAsync<dynamic>(sqlVehicles);
            }
            catch
            {
                // Fallback to trucks only if the trailer query fails
                var sqlAltVehicles = @"
                    SELECT 
                        TRIM(REGISTRATIONO) as RegNo,
                        TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                        'TRUCK' as AssetType,
                        COALESCE(MAKE, '') as Make,
                        COALESCE(model, '') as Model
                    FROM truckinfo
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                    ORDER BY RegNo ASC";
                vehicles = await connection.QueryAsync<dynamic>(sqlAltVehicles);
            }

            // Fetch GL Codes
            var sqlGl = "SELECT TRIM(GLCODE) as GlCode, TRIM(GLDESCRIPTION) as GlDescription FROM glaccounts WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY GLCODE ASC";
            // GL codes are read with no fallback, so a failure here fails the whole request.
            var glAccounts = await connection.QueryAsync<dynamic>(sqlGl);

            // Cost Centres
            var sqlCc = "SELECT CODE as Code, DESCRIPTION as Description FROM costgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
            // Cost centres are sorted by description rather than by code.
            var costCentres = await connection.QueryAsync<dynamic>(sqlCc);

            // Predefined Asset Journal Types
            var journalTypes = new[]
            {
                "Standard Allocation",
                "Depreciation",
                "Maintenance Allocation",
                "Lease & Finance Interest",
                "Insurance Allocation",
                "Tyre Expense Write-Off",
                "Direct Cost Adjustment",
                "Asset Revaluation",
                "Inter-Asset Transfer"
            };

            // Journal types are a fixed list and are not checked against the JournalType saved
            // with a journal, which defaults to Standard.
            return Ok(new
            {
                Vehicles = vehicles,
                GlAccounts = glAccounts,
                CostCentres = costCentres,
                JournalTypes = journalTypes
            });
        }

        // ----------------------------------------------------------------
        // 2. SHIFT CHANGES & VEHICLE HANDOVERS
        // ----------------------------------------------------------------

        /// <summary>
        /// GET /api/asset-transactions/shift-changes
        /// Returns vehicle shift change handovers, supports date range, driver and registration filters.
        /// </summary>
        [HttpGet("shift-changes")]
        public async Task<IActionResult> GetShiftChanges(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? regNo = null,
            [FromQuery] string? driver = null,
            [FromQuery] string? search = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // By default the window is the last 30 days up to today; both bounds are compared at
            // midnight, as in the journal list.
            var start = startDate ?? DateTime.Today.AddDays(-30);
            var end = endDate ?? DateTime.Today;

            // The driver filter matches either the off-going or the incoming driver name by
            // substring. The search also covers registration, defects and notes. Missing columns
            // are filled with COALESCE defaults such as Day Shift, Full and Completed.
            var sql = @"
                SELECT 
                    s.AutoNo,
                    s.ShiftDate,
                    s.ShiftTime,
                    COALESCE(s.ShiftType, 'Day Shift') as ShiftType,
                    s.RegNo,
                    COALESCE(s.FleetNo, '') as FleetNo,
                    COALESCE(s.AssetType, 'TRUCK') as AssetType,
                    COALESCE(s.OffgoingDriverCode, '') as OffgoingDriverCode,
                    COALESCE(s.OffgoingDriverName, '') as OffgoingDriverName,
                    COALESCE(s.IncomingDriverCode, '') as IncomingDriverCode,
                    COALESCE(s.IncomingDriverName, '') as IncomingDriverName,
                    COALESCE(s.StartKm, 0) as StartKm,
                    COALESCE(s.EndKm, 0) as EndKm,
                    COALESCE(s.DistanceKm, 0) as DistanceKm,
                    COALESCE(s.FuelLevel, 'Full') as FuelLevel,
                    s.FuelLitres,
                    s.ConditionChecklist,
                    COALESCE(s.DefectsReported, '') as DefectsReported,
                    COALESCE(s.Notes, '') as Notes,
                    COALESCE(s.Status, 'Completed') as Status,
                    s.SupervisorCode,
                    s.CapturedBy,
                    s.CreatedAt
                FROM asset_shift_changes s
                WHERE s.ShiftDate >= @StartDate AND s.ShiftDate <= @EndDate
                  AND (@RegNo IS NULL OR UPPER(TRIM(s.RegNo)) = UPPER(TRIM(@RegNo)))
                  AND (@Driver IS NULL OR UPPER(s.OffgoingDriverName) LIKE CONCAT('%', UPPER(@Driver), '%') OR UPPER(s.IncomingDriverName) LIKE CONCAT('%', UPPER(@Driver), '%'))
                  AND (@Search IS NULL OR 
                       UPPER(s.RegNo) LIKE CONCAT('%', UPPER(@Search), '%') OR
                       UPPER(s.OffgoingDriverName) LIKE CONCAT('%', UPPER(@Search), '%') OR
                       UPPER(s.IncomingDriverName) LIKE CONCAT('%', UPPER(@Search), '%') OR
                       UPPER(s.DefectsReported) LIKE CONCAT('%', UPPER(@Search), '%') OR
                       UPPER(s.Notes) LIKE CONCAT('%', UPPER(@Search), '%'))
                ORDER BY s.ShiftDate DESC, s.AutoNo DESC";

            // Blank filters are sent as NULL, which switches them off in the WHERE clause.
            var shifts = await connection.QueryAsync<dynamic>(sql, new
            {
                StartDate = start.Date,
                EndDate = end.Date,
                RegNo = string.IsNullOrWhiteSpace(regNo) ? null : regNo.Trim(),
                Driver = string.IsNullOrWhiteSpace(driver) ? null : driver.Trim(),
                Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim()
            });

            var shiftsList = shifts.ToList();
            // Distances are summed as long. For example, shifts of 100, 250 and 0 km give a
            // TotalDistanceKm of 350 and an AverageDistanceKm of 116.7; with no rows the average
            // is 0.
            var totalDistance = shiftsList.Sum(s => (long)(s.DistanceKm ?? 0));

            // WithDefectsCount counts shifts whose DefectsReported is not blank; COALESCE makes a
            // NULL value read as empty.
            return Ok(new
            {
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                TotalCount = shiftsList.Count,
                Summary = new
                {
                    TotalCount = shiftsList.Count,
                    TotalDistanceKm = totalDistance,
                    AverageDistanceKm = shiftsList.Count > 0 ? Math.Round((double)totalDistance / shiftsList.Count, 1) : 0,
                    WithDefectsCount = shiftsList.Count(s => !string.IsNullOrWhiteSpace((string)s.DefectsReported))
                },
                Data = shiftsList
            });
        }

        /// <summary>
        /// GET /api/asset-transactions/shift-changes/{id}
        /// Returns full checklist metadata for a specific shift change.
        /// </summary>
        [HttpGet("shift-changes/{id}")]
        public async Task<IActionResult> GetShiftChange(int id)
        {
            // Ids of zero or below are rejected before any connection is opened.
            if (id <= 0) return BadRequest(new { Message = "Invalid Shift Change ID." });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    AutoNo,
                    ShiftDate,
                    ShiftTime,
                    COALESCE(ShiftType, 'Day Shift') as ShiftType,
                    RegNo,
                    COALESCE(FleetNo, '') as FleetNo,
                    COALESCE(AssetType, 'TRUCK') as AssetType,
                    COALESCE(OffgoingDriverCode, '') as OffgoingDriverCode,
                    COALESCE(OffgoingDriverName, '') as OffgoingDriverName,
                    COALESCE(IncomingDriverCode, '') as IncomingDriverCode,
                    COALESCE(IncomingDriverName, '') as IncomingDriverName,
                    COALESCE(StartKm, 0) as StartKm,
                    COALESCE(EndKm, 0) as EndKm,
                    COALESCE(DistanceKm, 0) as DistanceKm,
                    COALESCE(FuelLevel, 'Full') as FuelLevel,
                    FuelLitres,
                    ConditionChecklist,
                    COALESCE(DefectsReported, '') as DefectsReported,
                    COALESCE(Notes, '') as Notes,
                    COALESCE(Status, 'Completed') as Status,
                    SupervisorCode,
                    CapturedBy,
                    CreatedAt
                FROM asset_shift_changes
                WHERE AutoNo = @Id";

            var shift = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { Id = id });

            if (shift == null) return NotFound(new { Message = "Shift handover record not found." });

            // The row is returned as it is, including the raw ConditionChecklist text and the
            // CapturedBy and CreatedAt columns.
            return Ok(shift);
        }

        /// <summary>
        /// POST /api/asset-transactions/shift-changes
        /// Creates a new vehicle shift change with checklists and odometer info.
        /// </summary>
        [HttpPost("shift-changes")]
        public async Task<IActionResult> CreateShiftChange([FromBody] ShiftChangeDto dto)
        {
            if (dto == null) return BadRequest(new { Message = "Shift change data is required." });
            // Only RegNo is required, and a default ShiftDate is replaced with today.
            if (string.IsNullOrWhiteSpace(dto.RegNo)) return BadRequest(new { Message = "Vehicle registration number is required." });
            if (dto.ShiftDate == default) dto.ShiftDate = DateTime.Today;

            var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";

            using var connection = _dbConnectionFactory.CreateConnection();

            // The odometer distance is floored at zero. For example, StartKm 120500 and EndKm
            // 120850 give 350. An EndKm of 0, or one below StartKm, gives 0, and then the client's
            // DistanceKm is stored instead.
            var distanceKm = Math.Max(0, dto.EndKm - dto.StartKm);

            // This is the same LAST_INSERT_ID batch as the journal insert. CapturedBy takes the
            // header user code, and CreatedAt takes the database's current time.
            var sqlInsert = @"
                INSERT INTO asset_shift_changes (
                    ShiftDate, ShiftTime, ShiftType, RegNo, FleetNo, AssetType,
                    OffgoingDriverCode, OffgoingDriverName, IncomingDriverCode, IncomingDriverName,
                    StartKm, EndKm, DistanceKm, FuelLevel, FuelLitres, ConditionChecklist,
                    DefectsReported, Notes, Status, SupervisorCode, CapturedBy, CreatedAt
                ) VALUES (
                    @ShiftDate, @ShiftTime, @ShiftType, @RegNo, @FleetNo, @AssetType,
                    @OffgoingDriverCode, @OffgoingDriverName, @IncomingDriverCode, @IncomingDriverName,
                    @StartKm, @EndKm, @DistanceKm, @FuelLevel, @FuelLitres, @ConditionChecklist,
                    @DefectsReported, @Notes, @Status, @SupervisorCode, @CapturedBy, CURRENT_TIMESTAMP()
                );
                SELECT LAST_INSERT_ID();";

            // Blank text fields default to Day Shift, TRUCK, Full and Completed. The registration
            // is trimmed and upper-cased, and the checklist JSON is stored without being parsed.
            var newId = await connection.ExecuteScalarAsync<int>(sqlInsert, new
            {
                ShiftDate = dto.ShiftDate.Date,
                ShiftTime = dto.ShiftTime ?? DateTime.Now.TimeOfDay,
                ShiftType = string.IsNullOrWhiteSpace(dto.ShiftType) ? "Day Shift" : dto.ShiftType.Trim(),
                RegNo = dto.RegNo.Trim().ToUpper(),
                FleetNo = dto.FleetNo?.Trim() ?? string.Empty,
                AssetType = string.IsNullOrWhiteSpace(dto.AssetType) ? "TRUCK" : dto.AssetType.Trim().ToUpper(),
                OffgoingDriverCode = dto.OffgoingDriverCode?.Trim() ?? string.Empty,
                OffgoingDriverName = dto.OffgoingDriverName?.Trim() ?? string.Empty,
                IncomingDriverCode = dto.IncomingDriverCode?.Trim() ?? string.Empty,
                IncomingDriverName = dto.IncomingDriverName?.Trim() ?? string.Empty,
                StartKm = dto.StartKm,
                EndKm = dto.EndKm,
                DistanceKm = distanceKm > 0 ? distanceKm : dto.DistanceKm,
                FuelLevel = string.IsNullOrWhiteSpace(dto.FuelLevel) ? "Full" : dto.FuelLevel.Trim(),
                FuelLitres = dto.FuelLitres,
                ConditionChecklist = dto.ConditionChecklistJson ?? "{}",
                DefectsReported = dto.DefectsReported?.Trim() ?? string.Empty,
                Notes = dto.Notes?.Trim() ?? string.Empty,
                Status = string.IsNullOrWhiteSpace(dto.Status) ? "Completed" : dto.Status.Trim(),
                SupervisorCode = dto.SupervisorCode?.Trim() ?? string.Empty,
                CapturedBy = userCode
            });

            return Ok(new
            {
                Success = true,
                Id = newId,
                Message = "Vehicle shift change handover recorded successfully."
            });
        }

        /// <summary>
        /// PUT /api/asset-transactions/shift-changes/{id}
        /// Updates an existing vehicle shift change record.
        /// </summary>
        [HttpPut("shift-changes/{id}")]
        public async Task<IActionResult> UpdateShiftChange(int id, [FromBody] ShiftChangeDto dto)
        {
            if (id <= 0) return BadRequest(new { Message = "Invalid Shift Change ID." });
            if (dto == null) return BadRequest(new { Message = "Shift change data is required." });

            using var connection = _dbConnectionFactory.CreateConnection();

            // The distance follows the same rule as create: a positive odometer difference wins,
            // otherwise the supplied DistanceKm is used.
            var distanceKm = Math.Max(0, dto.EndKm - dto.StartKm);

            // CapturedBy and CreatedAt are not in the SET list, so the capturing user and the
            // creation time stay as first recorded.
            var sqlUpdate = @"
                UPDATE asset_shift_changes SET
                    ShiftDate = @ShiftDate,
                    ShiftTime = @ShiftTime,
                    ShiftType = @ShiftType,
                    RegNo = @RegNo,
                    FleetNo = @FleetNo,
                    AssetType = @AssetType,
                    OffgoingDriverCode = @OffgoingDriverCode,
                    OffgoingDriverName = @OffgoingDriverName,
                    IncomingDriverCode = @IncomingDriverCode,
                    IncomingDriverName = @IncomingDriverName,
                    StartKm = @StartKm,
                    EndKm = @EndKm,
                    DistanceKm = @DistanceKm,
                    FuelLevel = @FuelLevel,
                    FuelLitres = @FuelLitres,
                    ConditionChecklist = @ConditionChecklist,
                    DefectsReported = @DefectsReported,
                    Notes = @Notes,
                    Status = @Status,
                    SupervisorCode = @SupervisorCode
                WHERE AutoNo = @Id";

            // ShiftDate is used as sent, and the affected-row count is not read, so an id with no
            // matching row still gets the success response.
            await connection.ExecuteAsync(sqlUpdate, new
            {
                Id = id,
                ShiftDate = dto.ShiftDate.Date,
                ShiftTime = dto.ShiftTime ?? DateTime.Now.TimeOfDay,
                ShiftType = string.IsNullOrWhiteSpace(dto.ShiftType) ? "Day Shift" : dto.ShiftType.Trim(),
                RegNo = dto.RegNo.Trim().ToUpper(),
                FleetNo = dto.FleetNo?.Trim() ?? string.Empty,
                AssetType = string.IsNullOrWhiteSpace(dto.AssetType) ? "TRUCK" : dto.AssetType.Trim().ToUpper(),
                OffgoingDriverCode = dto.OffgoingDriverCode?.Trim() ?? string.Empty,
                OffgoingDriverName = dto.OffgoingDriverName?.Trim() ?? string.Empty,
                IncomingDriverCode = dto.IncomingDriverCode?.Trim() ?? string.Empty,
                IncomingDriverName = dto.IncomingDriverName?.Trim() ?? string.Empty,
                StartKm = dto.StartKm,
                EndKm = dto.EndKm,
                DistanceKm = distanceKm > 0 ? distanceKm : dto.DistanceKm,
                FuelLevel = string.IsNullOrWhiteSpace(dto.FuelLevel) ? "Full" : dto.FuelLevel.Trim(),
                FuelLitres = dto.FuelLitres,
                ConditionChecklist = dto.ConditionChecklistJson ?? "{}",
                DefectsReported = dto.DefectsReported?.Trim() ?? string.Empty,
                Notes = dto.Notes?.Trim() ?? string.Empty,
                Status = string.IsNullOrWhiteSpace(dto.Status) ? "Completed" : dto.Status.Trim(),
                SupervisorCode = dto.SupervisorCode?.Trim() ?? string.Empty
            });

            return Ok(new { Success = true, Id = id, Message = "Shift handover updated successfully." });
        }

        /// <summary>
        /// DELETE /api/asset-transactions/shift-changes/{id}
        /// Removes a shift change record.
        /// </summary>
        [HttpDelete("shift-changes/{id}")]
        public async Task<IActionResult> DeleteShiftChange(int id)
        {
            if (id <= 0) return BadRequest(new { Message = "Invalid Shift Change ID." });

            using var connection = _dbConnectionFactory.CreateConnection();

            // RowsAffected is 0 when no record had that id, and the response still reports
            // success.
            var rows = await connection.ExecuteAsync("DELETE FROM asset_shift_changes WHERE AutoNo = @Id", new { Id = id });

            return Ok(new { Success = true, RowsAffected = rows, Message = "Shift handover record deleted." });
        }

        /// <summary>
        /// GET /api/asset-transactions/shift-changes/lookups
        /// Returns truck/trailer lookups and driver information.
        /// </summary>
        [HttpGet("shift-changes/lookups")]
        public async Task<IActionResult> GetShiftChangeLookups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Fetch drivers
            var sqlDrivers = @"
                SELECT 
                    TRIM(CODE) as Code, 
                    TRIM(DRIVERNAME) as Name, 
                    COALESCE(CELLNO, '') as CellNo,
                    COALESCE(PASSPORTNO, '') as IdOrPassport
                FROM driverinfo 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                ORDER BY DRIVERNAME ASC";
            // Active drivers are those whose SUSPENDED is not Y, sorted by name; PASSPORTNO is
            // returned as IdOrPassport.
            var drivers = await connection.QueryAsync<dynamic>(sqlDrivers);

            // Fetch assets
            var sqlVehicles = @"
                SELECT 
                    TRIM(REGISTRATIONO) as RegNo,
                    TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                    'TRUCK' as AssetType,
                    COALESCE(MAKE, '') as Make,
                    COALESCE(model, '') as Model
                FROM truckinfo
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                UNION ALL
                SELECT 
                    TRIM(REGISTRATIONNO) as RegNo,
                    TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                    'TRAILER' as AssetType,
                    COALESCE(MAKE, '') as Make,
                    COALESCE(model, '') as Model
                FROM trailerainfo
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                ORDER BY RegNo ASC";

            // This is the same combined truck and trailer query, with the same trucks-only
            // fallback on any exception, as the journal lookups.
            IEnumerable<dynamic> vehicles;
            try
            {
                vehicles = await connection.QueryAsync<dynamic>(sqlVehicles);
            }
            catch
            {
                var sqlAltVehicles = @"
                    SELECT 
                        TRIM(REGISTRATIONO) as RegNo,
                        TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                        'TRUCK' as AssetType,
                        COALESCE(MAKE, '') as Make,
                        COALESCE(model, '') as Model
                    FROM truckinfo
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                    ORDER BY RegNo ASC";
                vehicles = await connection.QueryAsync<dynamic>(sqlAltVehicles);
            }

            // Predefined shift and fuel level options
            var shiftTypes = new[]
            {
                "Day Shift (06:00 - 18:00)",
                "Night Shift (18:00 - 06:00)",
                "Split Shift",
                "Weekend Day Shift",
                "Weekend Night Shift",
                "Special Run"
            };

            // Shift types and fuel levels are fixed display lists. The write actions accept any
            // text for these fields and default to Day Shift and Full when it is blank.
            var fuelLevels = new[]
            {
                "Full Tank (100%)",
                "3/4 Tank (75%)",
                "1/2 Tank (50%)",
                "1/4 Tank (25%)",
                "Reserve (< 10%)"
            };

            return Ok(new
            {
                Drivers = drivers,
                Vehicles = vehicles,
                ShiftTypes = shiftTypes,
                FuelLevels = fuelLevels
            });
        }

        /// <summary>
        /// POST /api/asset-transactions/daily-checklists/batch-save
        /// Marks or clears multiple dates in the dailychecklist tracking table.
        /// </summary>
        [HttpPost("daily-checklists/batch-save")]
        public async Task<IActionResult> BatchSaveDailyChecklists([FromBody] DailyChecklistBatchSaveDto dto)
        {
            // A registration and at least one date are required. An Action of complete, in any
            // case, upserts one row per date; any other Action, null included, deletes the rows
            // for those dates instead.
            if (dto == null)
                return BadRequest(new { Message = "Batch data is required." });

            if (string.IsNullOrWhiteSpace(dto.RegNo))
                return BadRequest(new { Message = "Registration number is required." });

            if (dto.Dates == null || dto.Dates.Count == 0)
                return BadRequest(new { Message = "At least one date is required." });

            var userCode = Request.Headers["X-User-Code"].FirstOrDefault() ?? "ADMIN";
            var cleanReg = dto.RegNo.Trim().ToUpper();
            var isComplete = string.Equals(dto.Action, "complete", StringComparison.OrdinalIgnoreCase);

            using var connection = _dbConnectionFactory.CreateConnection();

            // Counts the dates written by complete, or the dates where clearing deleted at least
            // one row.
            int updatedCount = 0;

            foreach (var date in dto.Dates)
            {
                if (isComplete)
                {
                    // A blank ClNumber gives each date its own number: CL-, the registration, a
                    // dash and the date as yyyyMMdd. A supplied number is shared by every date in
                    // the batch.
                    var clNumber = string.IsNullOrWhiteSpace(dto.ClNumber)
                        ? $"CL-{cleanReg}-{date:yyyyMMdd}"
                        : dto.ClNumber.Trim().ToUpper();

                    // When the insert collides with a unique key, ON DUPLICATE KEY UPDATE rewrites
                    // that row instead of failing. CLSCANED is not in the update list, so it keeps
                    // the value from the first insert.
                    var sql = @"
                        INSERT INTO dailychecklist (
                            REGNO, CLDATE, CAPTUREDATE, USERCODE, CLNUMBER, EmployeeCode, CLSCANED, NOTES
                        ) VALUES (
                            @RegNo, @ClDate, CURRENT_TIMESTAMP(), @UserCode, @ClNumber, @EmployeeCode, @ClScanned, @Notes
                        )
                        ON DUPLICATE KEY UPDATE
                            USERCODE = @UserCode,
                            CLNUMBER = @ClNumber,
                            EmployeeCode = @EmployeeCode,
                            CAPTUREDATE = CURRENT_TIMESTAMP(),
                            NOTES = @Notes;";

                    await connection.ExecuteAsync(sql, new
                    {
                        RegNo = cleanReg,
                        ClDate = date.Date,
                        UserCode = userCode,
                        ClNumber = clNumber,
                        EmployeeCode = dto.EmployeeCode?.Trim() ?? string.Empty,
                        ClScanned = dto.IsScanned ? "Y" : "N",
                        Notes = dto.Notes?.Trim() ?? string.Empty
                    });

                    // Each date counts once, whether its row was new or was updated.
                    updatedCount++;
                }
                else
                {
                    // Uncheck action
                    var sql = @"DELETE FROM dailychecklist WHERE UPPER(TRIM(REGNO)) = UPPER(TRIM(@RegNo)) AND DATE(CLDATE) = DATE(@ClDate)";
                    // Matching trims and upper-cases the stored REGNO and compares only the date
                    // part of CLDATE, so rows with a time part or different letter case are
                    // removed as well.
                    var rows = await connection.ExecuteAsync(sql, new
                    {
                        RegNo = cleanReg,
                        ClDate = date.Date
                    });

                    // Several rows deleted for one date still count as one cleared date.
                    if (rows > 0) updatedCount++;
                }
            }

            // Action is echoed as it was sent, while the message depends only on whether it
            // matched complete.
            return Ok(new
            {
                Success = true,
                RegNo = cleanReg,
                Action = dto.Action,
                UpdatedDates = updatedCount,
                Message = isComplete
                    ? $"Marked {updatedCount} date(s) as completed for {cleanReg}."
                    : $"Cleared checklist records for {updatedCount} date(s)."
            });
        }

        /// <summary>
        /// GET /api/asset-transactions/daily-checklists/fleet-compliance-matrix
        /// Returns a matrix of vehicles and their monthly daily checklist compliance.
        /// </summary>
        [HttpGet("daily-checklists/fleet-compliance-matrix")]
        public async Task<IActionResult> GetFleetComplianceMatrix(
            [FromQuery] int? year = null,
            [FromQuery] int? month = null,
            [FromQuery] string? assetType = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Year and month default to the current ones. A month outside 1 to 12 makes
            // DateTime.DaysInMonth throw, and the request fails.
            var targetYear = year ?? DateTime.Today.Year;
            var targetMonth = month ?? DateTime.Today.Month;

            var daysInMonth = DateTime.DaysInMonth(targetYear, targetMonth);
            // The bounds are midnight on the first and on the last day of the month, matching how
            // batch save writes CLDATE through date.Date.
            var startDate = new DateTime(targetYear, targetMonth, 1);
            var endDate = new DateTime(targetYear, targetMonth, daysInMonth);

            // 1. Fetch Vehicles
            var sqlVehicles = @"
                SELECT 
                    TRIM(REGISTRATIONO) as RegNo,
                    TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                    'TRUCK' as AssetType,
                    COALESCE(MAKE, '') as Make,
                    COALESCE(model, '') as Model
                FROM truckinfo
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                  AND (@AssetType IS NULL OR @AssetType = 'ALL' OR @AssetType = 'TRUCK')
                UNION ALL
                SELECT 
                    TRIM(REGISTRATIONNO) as RegNo,
                    TRIM(COALESCE(FLEETNO, '')) as FleetNo,
                    'TRAILER' as AssetType,
                    COALESCE(MAKE, '') as Make,
                    COALESCE(model, '') as Model
                FROM trailerainfo
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                  AND (@AssetType IS NULL OR @AssetType = 'ALL' OR @AssetType = 'TRAILER')
                ORDER BY FleetNo ASC, RegNo ASC";

            // An AssetType of NULL or ALL selects both tables, and TRUCK or TRAILER selects one.
            // Any other value, such as BUS, matches neither table and gives an empty matrix.
            // Results are sorted by fleet number, then registration.
            var vehicles = (await connection.QueryAsync<dynamic>(sqlVehicles, new
            {
                AssetType = string.IsNullOrWhiteSpace(assetType) ? null : assetType.Trim().ToUpper()
            })).ToList();

            // 2. Fetch all checklist records for this month
            var sqlChecklists = @"
                SELECT 
                    UPPER(TRIM(REGNO)) as RegNo,
                    DAY(CLDATE) as DayNum,
                    CLDATE as ClDate,
                    COALESCE(CLNUMBER, '') as ClNumber,
                    COALESCE(EmployeeCode, '') as EmployeeCode,
                    COALESCE(CLSCANED, 'N') as ClScanned
                FROM dailychecklist
                WHERE CLDATE >= @StartDate AND CLDATE <= @EndDate";

            // All checklist rows for the month are loaded in one query and matched to vehicles in
            // memory.
            var checklists = (await connection.QueryAsync<dynamic>(sqlChecklists, new
            {
                StartDate = startDate,
                EndDate = endDate
            })).ToList();

            // 3. Build the compliance matrix
            var matrix = new List<object>();

            // Vehicles are matched to checklist rows by registration, ignoring case. The checklist
            // query already trimmed and upper-cased REGNO, and the vehicle query trimmed its
            // RegNo.
            foreach (var vehicle in vehicles)
            {
                var rNo = (string)vehicle.RegNo;

                // Find records for this vehicle
                var vehicleLogs = checklists.Where(c => string.Equals((string)c.RegNo, rNo, StringComparison.OrdinalIgnoreCase)).ToList();

                // Completed days
                var completedDays = new Dictionary<int, bool>();
                // Both dictionaries are keyed by day number from 1 to daysInMonth and hold an
                // entry for every day, set to true or false.
                var scannedDays = new Dictionary<int, bool>();

                for (int day = 1; day <= daysInMonth; day++)
                {
                    // Only the first row found for a day is used, so duplicate rows for one day
                    // count once and that row's scanned flag decides.
                    var dayLog = vehicleLogs.FirstOrDefault(c => (int)c.DayNum == day);
                    completedDays[day] = dayLog != null;
                    scannedDays[day] = dayLog != null && string.Equals((string)dayLog.ClScanned, "Y", StringComparison.OrdinalIgnoreCase);
                }

                var completedCount = completedDays.Values.Count(x => x);
                var scannedCount = scannedDays.Values.Count(x => x);
                // Share of the month's days that have a checklist, rounded to one decimal: 24 of
                // 30 days gives 80.0, and 0 of 31 gives 0.
                var percentage = daysInMonth > 0 ? Math.Round((double)completedCount / daysInMonth * 100, 1) : 0;

                // MissingCount is the number of days without a record; the loop covers the whole
                // month, so days still ahead in the current month count as missing.
                matrix.Add(new
                {
                    RegNo = rNo,
                    FleetNo = vehicle.FleetNo,
                    AssetType = vehicle.AssetType,
                    Make = vehicle.Make,
                    Model = vehicle.Model,
                    CompletedCount = completedCount,
                    ScannedCount = scannedCount,
                    MissingCount = daysInMonth - completedCount,
                    CompliancePercentage = percentage,
                    DailyStatus = completedDays,
                    DailyScanned = scannedDays
                });
            }

            // TotalVehicles equals the number of matrix rows, and MonthName is formatted in the
            // server's current culture.
            return Ok(new
            {
                Year = targetYear,
                Month = targetMonth,
                MonthName = startDate.ToString("MMMM yyyy"),
                DaysInMonth = daysInMonth,
                TotalVehicles = vehicles.Count,
                Matrix = matrix
            });
        }
    }
}
