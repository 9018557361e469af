/*
 * Serves the web API for washbay debit notes, which are stored as rows in audittrans with system
 * type 7. Lookup actions list accounts, postable financial periods and active GL codes. Query
 * actions list an account's completed notes, the invoices a note is linked to, and invoices
 * without a remittance. ProcessDebitNote writes one audittrans row per allocated invoice under a
 * shared note number and adds each amount to that invoice's DNAMOUNT, all in one transaction.
 * GetReprintData reads those rows back as a header with totals, plus lines, recipient and company
 * details. Most actions take a selectionType where 1 picks the 'CI'/'CD' transaction types and 0
 * the 'DI'/'DD' ones.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Each action creates its own connection from the factory and disposes it when its scope ends,
    /// so no database state carries over between requests; each action also catches its own
    /// exceptions and returns 500 with the message.
    /// </summary>
    [ApiController]
    [Route("api/washbay-debit-notes")]
    public class WashbayDebitNotesController : ControllerBase
    {
        /// <summary>
        /// Produces a new connection per call; ProcessDebitNote opens it explicitly for its
        /// transaction, while the read-only actions leave opening to Dapper's per-command handling.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives one entry per committed debit note, written only after the transaction has
        /// committed.
        /// </summary>
        private readonly IAuditService _auditService;

        public WashbayDebitNotesController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Decides the code written as TRANUSER on new rows: the Name claim if present, else the
        /// Email claim, trimmed and upper-cased; with neither, the caller is recorded as SYSTEM.
        /// The display name is resolved separately from Identity.Name.
        /// </summary>
        private (string userCode, string userName) GetCurrentUserInfo()
        {
            // Defaults keep the inserts populated when the request carries no usable claims.
            string userCode = "SYSTEM";
            string userName = "System";

            if (User.FindFirst(ClaimTypes.Name)?.Value is string codeClaim && !string.IsNullOrWhiteSpace(codeClaim))
            {
                // Upper-casing normalises the code, e.g. ' ab12 ' becomes 'AB12'.
                userCode = codeClaim.Trim().ToUpper();
            }
            else if (User.FindFirst(ClaimTypes.Email)?.Value is string emailClaim && !string.IsNullOrWhiteSpace(emailClaim))
            {
                userCode = emailClaim.Trim().ToUpper();
            }

            // With the default ClaimsIdentity name claim type this reads the same Name claim as
            // above, but keeps its original casing.
            if (User.Identity?.Name is string nameClaim && !string.IsNullOrWhiteSpace(nameClaim))
            {
                userName = nameClaim.Trim();
            }

            return (userCode, userName);
        }

        /// <summary>
        /// Feeds the account picker with subgeneralinfo entries that are not suspended; contact
        /// fields are defaulted to empty strings in SQL so none come back null. Email is taken from
        /// the first subsemail row the database returns, with no ordering, when several exist.
        /// </summary>
        [HttpGet("accounts")]
        public async Task<IActionResult> GetAccounts([FromQuery] int selectionType = 0)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // selectionType 1 maps to subtypes 2 and any other value to subtypes 0, so
                // selectionType 5 still lists subtypes 0 entries.
                int subTypeFilter = selectionType == 1 ? 2 : 0;

                // A null suspended flag counts as 'N', so only rows explicitly set to another
                // value are hidden; sorting by name then number keeps the order stable when names
                // repeat.
                var accounts = await connection.QueryAsync<object>(
                    @"
                    SELECT 
                        c.CRNumber AS Account, 
                        c.CRName AS Name,
                        COALESCE(c.CRE_VAT_NO, '') AS VatNumber,
                        COALESCE(c.CRE_TEL_NO1, '') AS Tel,
                        COALESCE((SELECT MAILADDRESS FROM subsemail WHERE SUBCODE = c.CRNumber LIMIT 1), '') AS Email,
                        COALESCE(c.CRE_ADDRESS_NO1, '') AS Address1,
                        COALESCE(c.CRE_ADDRESS_NO2, '') AS Address2,
                        COALESCE(c.CRE_ADDRESS_NO3, '') AS Address3,
                        COALESCE(c.CRE_POSTAL_CODE, c.CRE_ADDRESS_CODE, '') AS PostalCode
                    FROM subgeneralinfo c
                    WHERE c.subtypes = @SubType
                      AND COALESCE(c.suspended, 'N') = 'N'
                    ORDER BY c.CRName ASC, c.CRNumber ASC;",
                    new { SubType = subTypeFilter });

                return Ok(accounts);
            }
            catch (Exception ex)
            {
                // The exception message is passed to the client in details.
                return StatusCode(500, new { error = "Failed to retrieve accounts", details = ex.Message });
            }
        }

        /// <summary>
        /// Builds the periods a user may post into, as yyyyMM integers such as 202503. The range
        /// runs from the month after the closed period up to the open period in system_monthend. It
        /// falls back to a six-month window around today and always includes today's period. It
        /// also returns twelve consecutive periods counting down from the latest one.
        /// </summary>
        [HttpGet("financial-periods")]
        public async Task<IActionResult> GetFinancialPeriods()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var periods = new List<int>();
                int targetPeriod;

                try
                {
                    // The CASE ordering prefers the 'W' row over the 'L' row; an 'L' row is used
                    // only when no 'W' row exists.
                    var monthEnd = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                        SELECT closeperiod AS ClosePeriod, openperiod AS OpenPeriod 
                        FROM system_monthend 
                        WHERE systemtype = 'W' OR systemtype = 'L' 
                        ORDER BY (CASE WHEN systemtype = 'W' THEN 1 ELSE 2 END) 
                        LIMIT 1;");

                    // If either value is null, periods stays empty, which triggers the date-based
                    // fallback below.
                    if (monthEnd != null && monthEnd.ClosePeriod != null && monthEnd.OpenPeriod != null)
                    {
                        int currentClosePeriod = Convert.ToInt32(monthEnd.ClosePeriod);
                        int currentOpenPeriod = Convert.ToInt32(monthEnd.OpenPeriod);

                        // Moves one month past the closed period, e.g. 202412 becomes 202501 and
                        // 202503 becomes 202504.
                        int nextPeriod = currentClosePeriod;
                        int nextMonth = nextPeriod % 100;
                        int nextYear = nextPeriod / 100;
                        if (nextMonth == 12)
                        {
                            nextYear++;
                            nextMonth = 1;
                        }
                        else
                        {
                            nextMonth++;
                        }
                        int startingPeriod = (nextYear * 100) + nextMonth;

                        // Walks month by month up to and including the open period; close 202412
                        // with open 202503 yields 202501, 202502, 202503. An open period not later
                        // than that next month adds nothing.
                        while (startingPeriod <= currentOpenPeriod)
                        {
                            periods.Add(startingPeriod);
                            int year = startingPeriod / 100;
                            int month = startingPeriod % 100;
                            if (month == 12)
                            {
                                year++;
                                month = 1;
                            }
                            else
                            {
                                month++;
                            }
                            startingPeriod = (year * 100) + month;
                        }
                    }
                }
                catch
                {
                }

                // Reached with an empty list when the month-end row is missing or incomplete, or
                // when its query threw, since the inner catch swallows the error. It yields six
                // periods from two months back to three ahead, e.g. with today's period 202503 it
                // gives 202501 through 202506.
                if (periods.Count == 0)
                {
                    DateTime now = DateTime.Today;
                    for (int i = -2; i <= 3; i++)
                    {
                        DateTime targetDate = now.AddMonths(i);
                        periods.Add(int.Parse(targetDate.ToString("yyyyMM")));
                    }
                }

                // Today's period is added when the range does not reach it, and the list is
                // re-sorted to stay ascending; range 202501–202502 with today at 202504 becomes
                // 202501, 202502, 202504.
                targetPeriod = int.Parse(DateTime.Today.ToString("yyyyMM"));
                if (!periods.Contains(targetPeriod))
                {
                    periods.Add(targetPeriod);
                    periods.Sort();
                }

                // Counts back twelve months from the highest period, independent of any gaps in
                // periods.
                List<int> allPeriods = new List<int>();
                int maxP = periods.Count > 0 ? periods.Max() : targetPeriod;
                int currentMax = maxP;

                // A plain decrement can produce month 00; subtracting a further 88 turns it into
                // December of the previous year, e.g. 202501 minus 1 is 202500, minus 88 is
                // 202412. The length check restricts this to six-digit values.
                for (int k = 0; k < 12; k++)
                {
                    allPeriods.Add(currentMax);
                    currentMax--;
                    string nextStr = currentMax.ToString();
                    if (nextStr.Length == 6 && nextStr.Substring(4, 2) == "00")
                    {
                        currentMax -= 88;
                    }
                }

                // closedPeriods carries the selectable list in ascending order; all carries the
                // twelve-month list in descending order.
                return Ok(new
                {
                    targetPeriod = periods.Contains(targetPeriod) ? targetPeriod : periods.LastOrDefault(),
                    closedPeriods = periods,
                    all = allPeriods
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve financial periods", details = ex.Message });
            }
        }

        /// <summary>
        /// Returns active GL accounts ordered by description, counting a null SUSPENDED as active;
        /// the Suspended column is still mapped so the DTO carries the stored value.
        /// </summary>
        [HttpGet("gl-codes")]
        public async Task<IActionResult> GetGlCodes()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var glCodes = await connection.QueryAsync<GlAccountItemDto>(
                    @"
                    SELECT 
                        GLCODE AS GlCode, 
                        GLDESCRIPTION AS GlDesc,
                        SUSPENDED AS Suspended
                    FROM glaccounts 
                    WHERE COALESCE(SUSPENDED, 'N') = 'N' 
                    ORDER BY GLDESCRIPTION ASC;");

                return Ok(glCodes);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve GL codes", details = ex.Message });
            }
        }

        /// <summary>
        /// Lists an account's existing notes by collapsing their per-invoice rows. ProcessDebitNote
        /// writes one audittrans row per allocated invoice under one TRANNO, so grouping by note
        /// number, date, reasons and user and summing the amounts gives each note's totals. A blank
        /// account returns 400 before any database work.
        /// </summary>
        [HttpGet("completed")]
        public async Task<IActionResult> GetCompletedDebitNotes([FromQuery] string account, [FromQuery] int selectionType = 0)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return BadRequest(new { error = "Account code is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // 'CD' notes are summed on creditamount and 'DD' notes on debitamount, which are
                // the columns ProcessDebitNote fills for each type.
                string tranType = selectionType == 1 ? "CD" : "DD";
                // The column is spliced into the SQL text because a column name cannot be a query
                // parameter; it is always one of these two literals.
                string colName = selectionType == 1 ? "a.creditamount" : "a.debitamount";

                // The user shown is the workemail name whose code matches TRANUSER, else the raw
                // code; the same expression appears in GROUP BY so the select list stays
                // consistent with the grouping.
                var sql = @"
                    SELECT 
                        a.account AS Account, 
                        a.tranno AS TranNo, 
                        a.trandate AS TranDate, 
                        a.systemtype AS SystemType, 
                        a.trantype AS TranType, 
                        COALESCE(a.reason, '') AS Reason, 
                        COALESCE(a.reason2, '') AS Reason2, 
                        COALESCE(w.slnname, a.tranuser, '') AS UserName, 
                        COALESCE(SUM(" + colName + @"), 0.00) AS TotalIncl, 
                        COALESCE(SUM(a.vatamount), 0.00) AS TotalVat, 
                        COALESCE(SUM(a.subtotal), 0.00) AS TotalExcl 
                    FROM audittrans a
                    LEFT OUTER JOIN workemail w ON w.slncode = a.tranuser
                    WHERE a.systemtype = 7
                      AND a.account = @Account
                      AND a.trantype = @TranType
                    GROUP BY a.account, a.tranno, a.trandate, a.reason, a.reason2, a.systemtype, a.trantype, COALESCE(w.slnname, a.tranuser, '')
                    ORDER BY a.tranno DESC;";

                var list = await connection.QueryAsync<dynamic>(sql, new { Account = account.Trim(), TranType = tranType });
                return Ok(list);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve completed debit notes", details = ex.Message });
            }
        }

        /// <summary>
        /// Returns one row per line of a single note, each joined to the invoice it was allocated
        /// against, so the invoice's current balances can be shown beside the amount this note
        /// placed on it. Both account and note number are required, otherwise 400.
        /// </summary>
        [HttpGet("linked-invoices")]
        public async Task<IActionResult> GetLinkedInvoices([FromQuery] string account, [FromQuery] string tranNo, [FromQuery] int selectionType = 0)
        {
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(tranNo))
            {
                return BadRequest(new { error = "Account and Debit Note number are required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Pairs each invoice type with its note type: 'CI' with 'CD' for selectionType 1,
                // 'DI' with 'DD' otherwise.
                string invTranType = selectionType == 1 ? "CI" : "DI";
                string noteTranType = selectionType == 1 ? "CD" : "DD";

                // The LEFT JOIN keeps note lines whose linked invoice is missing; their invoice
                // columns default to 0 and TranNo falls back to linkedinvno. Order, quantity and
                // price prefer the note row over the invoice. NULLIF turns a zero debitamount into
                // null so credit-side notes fall through to creditamount: debit 0 and credit
                // 230.00 gives 230.00, while debit 115.00 gives 115.00.
                var sql = @"
                    SELECT 
                        b.autono AS AutoNo,
                        COALESCE(b.tranno, a.linkedinvno, '') AS TranNo,
                        b.trandate AS TranDate,
                        COALESCE(b.debitamount, 0.00) AS DebitAmount,
                        COALESCE(b.creditamount, 0.00) AS CreditAmount,
                        COALESCE(b.vatamount, 0.00) AS VatAmount,
                        COALESCE(b.subtotal, 0.00) AS Subtotal,
                        COALESCE(b.cnamount, 0.00) AS CnAmount,
                        COALESCE(b.dnamount, 0.00) AS DnAmount,
                        COALESCE(b.discamount, 0.00) AS DiscAmount,
                        COALESCE(b.payamount, 0.00) AS PayAmount,
                        COALESCE(b.balancedue, 0.00) AS BalanceDue,
                        COALESCE(NULLIF(a.debitamount, 0), a.creditamount, 0.00) AS DebitedAmountOnThisNote,
                        COALESCE(a.loaddieselorder, b.loaddieselorder, 0) AS OrderNo,
                        COALESCE(a.qty, b.qty, 1) AS Qty,
                        COALESCE(a.unitprice, b.unitprice, 0.00) AS UnitPrice,
                        COALESCE(a.reason, '') AS Reason
                    FROM audittrans a
                    LEFT OUTER JOIN audittrans b 
                      ON b.account = a.account 
                     AND b.tranno = a.linkedinvno 
                     AND b.trantype = @InvTranType 
                     AND b.systemtype = a.systemtype
                    WHERE a.account = @Account
                      AND a.tranno = @TranNo
                      AND a.trantype = @DnTranType
                      AND a.systemtype = 7
                    ORDER BY a.tranno DESC;";

                var list = await connection.QueryAsync<dynamic>(sql, new { Account = account.Trim(), TranNo = tranNo.Trim(), InvTranType = invTranType, DnTranType = noteTranType });
                return Ok(list);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve linked invoices", details = ex.Message });
            }
        }

        /// <summary>
        /// Lists an account's invoices of the selected type whose remittance number is null or 0,
        /// joined to washbaytrans by order number for registration and docket. Its AutoNo, TranNo,
        /// LoadDieselOrder, Qty, UnitPrice and TranPeriod columns match the DebitNoteLineDto fields
        /// that ProcessDebitNote consumes. If several washbaytrans rows share an order number, the
        /// invoice appears once per match.
        /// </summary>
        [HttpGet("outstanding")]
        public async Task<IActionResult> GetOutstandingInvoices([FromQuery] string account, [FromQuery] int selectionType = 0, [FromQuery] int? period = null)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return BadRequest(new { error = "Account code is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                string tranType = selectionType == 1 ? "CI" : "DI";

                var sql = @"
                    SELECT 
                        a.autono AS AutoNo,
                        a.tranno AS TranNo,
                        a.trandate AS TranDate,
                        a.tranperiod AS TranPeriod,
                        a.account AS Account,
                        COALESCE(a.debitamount, 0.00) AS DebitAmount,
                        COALESCE(a.creditamount, 0.00) AS CreditAmount,
                        COALESCE(a.subtotal, 0.00) AS Subtotal,
                        COALESCE(a.vatamount, 0.00) AS VatAmount,
                        COALESCE(a.cnamount, 0.00) AS CnAmount,
                        COALESCE(a.dnamount, 0.00) AS DnAmount,
                        COALESCE(a.balancedue, 0.00) AS BalanceDue,
                        COALESCE(a.unitprice, 0.00) AS UnitPrice,
                        COALESCE(a.qty, 1) AS Qty,
                        COALESCE(a.remittanceno, 0) AS RemittanceNo,
                        COALESCE(a.loaddieselorder, 0) AS LoadDieselOrder,
                        COALESCE(a.reason, '') AS Reason,
                        COALESCE(w.horseregno, '') AS HorseRegNo,
                        COALESCE(w.docket, '') AS Docket
                    FROM audittrans a
                    LEFT JOIN washbaytrans w ON w.orderno = a.loaddieselorder
                    WHERE a.account = @Account
                      AND a.systemtype = 7
                      AND a.trantype = @TranType
                      AND COALESCE(a.remittanceno, 0) = 0";

                // A null, zero or negative period lists every period; a positive one such as
                // 202503 adds an equality filter on tranperiod.
                if (period.HasValue && period.Value > 0)
                {
                    sql += " AND a.tranperiod = @Period";
                }

                // Newest first, with tranno ordering invoices that share a date.
                sql += " ORDER BY a.trandate DESC, a.tranno DESC;";

                var list = await connection.QueryAsync<dynamic>(sql, new { Account = account.Trim(), TranType = tranType, Period = period ?? 0 });
                return Ok(list);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve outstanding transactions", details = ex.Message });
            }
        }

        /// <summary>
        /// Body for the process action. Validation requires Account, a non-default TranDate, a
        /// positive TranPeriod, a non-blank Reason1 and at least one line with DnAmount above zero.
        /// </summary>
        public class ProcessDebitNoteRequest
        {
            public int SelectionType { get; set; }
            public string Account { get; set; } = string.Empty;
            /// <summary>
            /// During JSON binding, an omitted date keeps today's value from this initializer, so
            /// the default-date check only rejects an explicit minimum date.
            /// </summary>
            public DateTime TranDate { get; set; } = DateTime.Today;
            public int TranPeriod { get; set; }
            public string Reason1 { get; set; } = string.Empty;
            public string? Reason2 { get; set; }
            public string? GlCode { get; set; }
            /// <summary>
            /// Used as the note number only when SelectionType is 1 and the value is not blank;
            /// otherwise a number is generated from invoicenumber.
            /// </summary>
            public string? SupplierDebitNoteNo { get; set; }
            /// <summary>
            /// Lines with a DnAmount of zero or less are dropped before processing.
            /// </summary>
            public List<DebitNoteLineDto> Lines { get; set; } = new();
        }

        /// <summary>
        /// One invoice allocation. AutoNo locates the invoice row to verify and update; TranNo is
        /// stored as LINKEDINVNO; TranPeriod becomes REFPERIOD; DnAmount is the VAT-inclusive
        /// amount placed on the note.
        /// </summary>
        public class DebitNoteLineDto
        {
            public int AutoNo { get; set; }
            public string TranNo { get; set; } = string.Empty;
            public int? LoadDieselOrder { get; set; }
            public decimal Qty { get; set; } = 1.0m;
            public int TranPeriod { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal DnAmount { get; set; }
            /// <summary>
            /// Subtotal and VatAmount are kept only when they add up exactly to DnAmount; otherwise
            /// both are recalculated from VatPerc.
            /// </summary>
            public decimal Subtotal { get; set; }
            /// <summary>
            /// A value of zero or less is replaced by 15 during processing.
            /// </summary>
            public decimal VatPerc { get; set; } = 15.00m;
            public decimal VatAmount { get; set; }
        }

        /// <summary>
        /// Row shape for GetGlCodes, filled by matching the SQL aliases to property names.
        /// </summary>
        public class GlAccountItemDto
        {
            public string GlCode { get; set; } = string.Empty;
            public string GlDesc { get; set; } = string.Empty;
            public string? Suspended { get; set; }
        }

        /// <summary>
        /// Creates one debit note across the allocated invoices in a single transaction. It
        /// validates input, confirms each invoice exists and reserves a note number. Then, for each
        /// line, it inserts a note row and raises the invoice's DNAMOUNT. Nothing persists unless
        /// all lines succeed; the audit entry and the returned totals come only after commit. This
        /// is the only action in the class with a role requirement.
        /// </summary>
        [HttpPost("process")]
        [Authorize(Roles = "staff")]
        public async Task<IActionResult> ProcessDebitNote([FromBody] ProcessDebitNoteRequest request)
        {
            // Checks run in this order, and the first failure returns 400 with its message.
            if (request == null)
            {
                return BadRequest(new { error = "Debit note payload is required." });
            }

            if (string.IsNullOrWhiteSpace(request.Account))
            {
                return BadRequest(new { error = "Please select an account." });
            }
            if (request.TranDate == default)
            {
                return BadRequest(new { error = "Please select a valid transaction date." });
            }
            if (request.TranPeriod <= 0)
            {
                return BadRequest(new { error = "Please select a valid financial period." });
            }
            if (string.IsNullOrWhiteSpace(request.Reason1))
            {
                return BadRequest(new { error = "Please supply a Reason in Field 1." });
            }

            // A null Lines list is treated as empty, so it gets the same 400 as a list containing
            // only zero amounts.
            var allocatedLines = request.Lines?.Where(l => l.DnAmount > 0).ToList() ?? new List<DebitNoteLineDto>();
            if (allocatedLines.Count == 0)
            {
                return BadRequest(new { error = "Please allocate at least one invoice for debit note processing." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // BeginTransaction needs an open connection; Dapper's automatic opening applies
                // only to its own commands.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // Each command below passes this transaction. Leaving the scope without Commit
                // disposes it, which rolls it back under ADO.NET, so an exception partway through
                // undoes every write.
                using var transaction = connection.BeginTransaction();

                var (userCode, userName) = GetCurrentUserInfo();

                // Every invoice is checked before a number is reserved or any row is written. A
                // match needs the autono, the request account, the selected invoice type and
                // system type 7, so an AutoNo belonging to another account is reported as not
                // found.
                foreach (var line in allocatedLines)
                {
                    var inv = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT autono, balancedue, debitamount, creditamount, dnamount FROM audittrans WHERE autono = @AutoNo AND account = @Account AND trantype = @InvType AND systemtype = 7;",
                        new { AutoNo = line.AutoNo, Account = request.Account.Trim(), InvType = request.SelectionType == 1 ? "CI" : "DI" },
                        transaction);

                    if (inv == null)
                    {
                        // The first missing invoice stops the whole note, and nothing has been
                        // written at this point.
                        transaction.Rollback();
                        return BadRequest(new { error = "Invoice #" + line.TranNo + " was not found." });
                    }
                }

                string tranType = request.SelectionType == 1 ? "CD" : "DD";
                // Key of the invoicenumber counter row; the same text serves as the prefix when
                // that row is missing.
                string invNumberKey = request.SelectionType == 1 ? "CDN" : "DDN";

                string debitNoteNo = string.Empty;

                // For selectionType 1, a supplier-given number is used as typed, and its
                // uniqueness is checked only within this account and note type; generated numbers
                // below are checked across all accounts.
                if (request.SelectionType == 1 && !string.IsNullOrWhiteSpace(request.SupplierDebitNoteNo))
                {
                    debitNoteNo = request.SupplierDebitNoteNo.Trim();
                    int exists = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM audittrans WHERE tranno = @No AND trantype = @Type AND systemtype = 7 AND account = @Account;",
                        new { No = debitNoteNo, Type = tranType, Account = request.Account.Trim() },
                        transaction);

                    if (exists > 0)
                    {
                        transaction.Rollback();
                        return BadRequest(new { error = "Supplier Debit Note #" + debitNoteNo + " already exists for this account." });
                    }
                }
                else
                {
                    // FOR UPDATE locks the counter row until the transaction ends, so two
                    // concurrent requests cannot read the same SUFFIX; the second waits for the
                    // first to commit or roll back.
                    var numberConfig = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT PREFIX, SUFFIX FROM invoicenumber WHERE TRANTYPE = @Key LIMIT 1 FOR UPDATE;",
                        new { Key = invNumberKey },
                        transaction);

                    string prefix = numberConfig?.PREFIX ?? (request.SelectionType == 1 ? "CDN" : "DDN");
                    // The next number is the stored suffix plus one, and a missing row or null
                    // SUFFIX starts at 1; PREFIX 'DDN' with SUFFIX 41 gives 'DDN42'.
                    int suffix = Convert.ToInt32(numberConfig?.SUFFIX ?? 0) + 1;

                    debitNoteNo = $"{prefix}{suffix}";
                    // Skips numbers already used by notes of this type, e.g. if 'DDN42' exists the
                    // candidate becomes 'DDN43'.
                    while (await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM audittrans WHERE tranno = @No AND trantype = @Type AND systemtype = 7;",
                        new { No = debitNoteNo, Type = tranType },
                        transaction) > 0)
                    {
                        suffix++;
                        debitNoteNo = $"{prefix}{suffix}";
                    }

                    // Stores the number actually used, so the next call starts after it; with no
                    // counter row this update changes nothing.
                    await connection.ExecuteAsync(
                        "UPDATE invoicenumber SET SUFFIX = @Suffix WHERE TRANTYPE = @Key;",
                        new { Suffix = suffix, Key = invNumberKey },
                        transaction);
                }

                // Running totals used only for the response and the audit text; they are not
                // written to the database.
                decimal totalDebitIncl = 0;
                decimal totalDebitVat = 0;
                decimal totalDebitExcl = 0;

                foreach (var line in allocatedLines)
                {
                    decimal vatPerc = line.VatPerc > 0 ? line.VatPerc : 15.00m;
                    decimal dnAmountIncl = line.DnAmount;
                    // Keeps the client's split only when the subtotal is positive and subtotal
                    // plus VAT equals the inclusive amount exactly. Otherwise VAT is extracted
                    // from the inclusive amount: 115.00 at 15% gives 115.00 / 1.15 = 100.00, and
                    // 100.00 gives 86.96 after rounding to two places.
                    decimal subtotalExcl = line.Subtotal > 0 && line.Subtotal + line.VatAmount == dnAmountIncl ? line.Subtotal : Math.Round(dnAmountIncl / (1.0m + (vatPerc / 100.0m)), 2);
                    // VAT becomes the remainder whenever the client's value does not balance, so
                    // subtotal plus VAT always equals the inclusive amount; 100.00 with subtotal
                    // 86.96 gives VAT 13.04.
                    decimal vatAmount = line.VatAmount > 0 && subtotalExcl + line.VatAmount == dnAmountIncl ? line.VatAmount : (dnAmountIncl - subtotalExcl);

                    totalDebitIncl += dnAmountIncl;
                    totalDebitVat += vatAmount;
                    totalDebitExcl += subtotalExcl;

                    // FINCODE comes from the request's GL code when one is given. Otherwise it
                    // comes from companygldetail when the line's order exists in washbaytrans.
                    // Failing both, a control-account literal chosen by selection type is used.
                    string glCodePrefix = request.GlCode?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(glCodePrefix) && line.LoadDieselOrder.HasValue && line.LoadDieselOrder.Value > 0)
                    {
                        var orderWb = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT subcode, horseregno, costgroup FROM washbaytrans WHERE orderno = @OrderNo LIMIT 1;",
                            new { OrderNo = line.LoadDieselOrder.Value },
                            transaction);

                        if (orderWb != null)
                        {
                            // The GL code is taken from the first companygldetail row for system
                            // type 7 and does not depend on the order found; the order lookup only
                            // decides whether this step runs.
                            var costCenter = await connection.QueryFirstOrDefaultAsync<dynamic>(
                                "SELECT glcode FROM companygldetail WHERE systemtype = 7 LIMIT 1;",
                                null,
                                transaction);

                            if (costCenter != null && !string.IsNullOrWhiteSpace(Convert.ToString(costCenter.glcode)))
                            {
                                glCodePrefix = Convert.ToString(costCenter.glcode);
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(glCodePrefix))
                    {
                        glCodePrefix = request.SelectionType == 1 ? "CRECNTRL" : "DEBCNTRL";
                    }

                    // The inclusive amount goes to DEBITAMOUNT for selectionType 0 and to
                    // CREDITAMOUNT for 1, matching the columns GetCompletedDebitNotes and
                    // GetReprintData read for each type.
                    decimal debitAmt = request.SelectionType == 0 ? dnAmountIncl : 0;
                    decimal creditAmt = request.SelectionType == 1 ? dnAmountIncl : 0;
                    decimal balanceCc = 0;

                    // Each allocated line becomes its own row sharing TRANNO with the other lines;
                    // the grouped queries in GetCompletedDebitNotes and GetReprintData sum these
                    // rows back into one note. ACCOUNTEXPORT starts as 'N' on each new row.
                    var insertSql = @"
                        INSERT INTO audittrans (
                            TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                            QTY, TOTAL, SUBTOTAL, VATAMOUNT, UNITPRICE,
                            LINKEDINVNO, LOADDIESELORDER, REASON, REASON2,
                            SYSTEMTYPE, ACCOUNTEXPORT, REFPERIOD, FINCODE,
                            CREDITAMOUNT, DEBITAMOUNT
                        ) VALUES (
                            @TranType, @TranNo, @Account, @TranDate, @TranPeriod, @TranUser,
                            @Qty, @Total, @Subtotal, @VatAmount, @UnitPrice,
                            @LinkedInvNo, @LoadDieselOrder, @Reason, @Reason2,
                            7, 'N', @RefPeriod, @FinCode,
                            @CreditAmount, @DebitAmount
                        );";

                    // TRANPERIOD is the period chosen for the note, while REFPERIOD records the
                    // linked invoice's own period.
                    await connection.ExecuteAsync(
                        insertSql,
                        new
                        {
                            TranType = tranType,
                            TranNo = debitNoteNo,
                            Account = request.Account.Trim(),
                            TranDate = request.TranDate,
                            TranPeriod = request.TranPeriod,
                            TranUser = userCode,
                            Qty = line.Qty,
                            Total = dnAmountIncl,
                            Subtotal = subtotalExcl,
                            VatAmount = vatAmount,
                            UnitPrice = line.UnitPrice,
                            LinkedInvNo = line.TranNo.Trim(),
                            LoadDieselOrder = line.LoadDieselOrder ?? 0,
                            Reason = request.Reason1.Trim(),
                            Reason2 = request.Reason2?.Trim() ?? string.Empty,
                            RefPeriod = line.TranPeriod,
                            FinCode = glCodePrefix,
                            CreditAmount = creditAmt,
                            DebitAmount = debitAmt,
                            BalanceCc = balanceCc
                        },
                        transaction);

                    // Adds the line's inclusive amount to the invoice's running DNAMOUNT, treating
                    // null as 0; DNAMOUNT 50.00 plus 115.00 becomes 165.00. Two lines with the
                    // same AutoNo each add their amount.
                    await connection.ExecuteAsync(
                        @"
                        UPDATE audittrans SET
                            DNAMOUNT = COALESCE(DNAMOUNT, 0) + @AllocatedAmount
                        WHERE autono = @AutoNo;",
                        new { AllocatedAmount = dnAmountIncl, AutoNo = line.AutoNo },
                        transaction);
                }

                // Commit happens before logging, so the saved note does not depend on the audit
                // call.
                transaction.Commit();

                // The details text uses the account as sent and the inclusive total formatted to
                // two decimals.
                await _auditService.LogAsync(
                    "washbay_debit_note",
                    debitNoteNo,
                    "CREATE_WASHBAY_DEBIT_NOTE",
                    HttpContext,
                    details: $"Created Washbay Debit Note #{debitNoteNo} for account {request.Account} totaling R {totalDebitIncl:F2} across {allocatedLines.Count} line(s)"
                );

                return Ok(new
                {
                    success = true,
                    debitNoteNo = debitNoteNo,
                    totalInclVat = totalDebitIncl,
                    totalVatAmount = totalDebitVat,
                    totalExclVat = totalDebitExcl,
                    linesCount = allocatedLines.Count,
                    message = $"Debit Note {debitNoteNo} processed successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to process debit note", details = ex.Message });
            }
        }

        /// <summary>
        /// Rebuilds a printable note from its stored rows: a grouped header with totals, the
        /// individual lines with washbay order details, the recipient from subgeneralinfo and the
        /// sender from companyinfo. A missing header returns 404; missing recipient or company data
        /// returns null sections instead of an error.
        /// </summary>
        [HttpGet("{tranNo}/reprint")]
        public async Task<IActionResult> GetReprintData([FromRoute] string tranNo, [FromQuery] string account, [FromQuery] int selectionType = 0)
        {
            if (string.IsNullOrWhiteSpace(tranNo) || string.IsNullOrWhiteSpace(account))
            {
                return BadRequest(new { error = "Debit Note number and Account code are required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                string tranType = selectionType == 1 ? "CD" : "DD";

                // Totals use creditamount for 'CD' rows and debitamount otherwise, following where
                // ProcessDebitNote stored each type's amount. If lines differ in date, period,
                // reasons or user, grouping yields several rows and only the first is used.
                var header = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT 
                        a.tranno AS TranNo, 
                        a.trandate AS TranDate, 
                        a.tranperiod AS TranPeriod, 
                        a.account AS Account, 
                        a.trantype AS TranType, 
                        a.systemtype AS SystemType, 
                        COALESCE(a.reason, '') AS Reason, 
                        COALESCE(a.reason2, '') AS Reason2, 
                        COALESCE(w.slnname, a.tranuser, '') AS UserName,
                        COALESCE(SUM(CASE WHEN a.trantype = 'CD' THEN a.creditamount ELSE a.debitamount END), 0.00) AS TotalIncl, 
                        COALESCE(SUM(a.vatamount), 0.00) AS TotalVat, 
                        COALESCE(SUM(a.subtotal), 0.00) AS TotalExcl 
                    FROM audittrans a
                    LEFT OUTER JOIN workemail w ON w.slncode = a.tranuser
                    WHERE a.systemtype = 7
                      AND a.account = @Account
                      AND a.tranno = @TranNo
                      AND a.trantype = @TranType
                    GROUP BY a.account, a.tranno, a.trandate, a.tranperiod, a.reason, a.reason2, a.systemtype, a.trantype, COALESCE(w.slnname, a.tranuser, '');",
                    new { Account = account.Trim(), TranNo = tranNo.Trim(), TranType = tranType });

                if (header == null)
                {
                    return NotFound(new { error = $"Debit Note #{tranNo} for account {account} was not found." });
                }

                // Lines are ordered by linked invoice number, then by autono, so lines for the
                // same invoice sit together.
                var lines = (await connection.QueryAsync<dynamic>(
                    @"
                    SELECT 
                        a.autono AS AutoNo,
                        a.tranno AS TranNo,
                        a.linkedinvno AS LinkedInvNo,
                        a.loaddieselorder AS OrderNo,
                        a.qty AS Qty,
                        a.unitprice AS UnitPrice,
                        COALESCE(CASE WHEN a.trantype = 'CD' THEN a.creditamount ELSE a.debitamount END, 0.00) AS TotalIncl,
                        COALESCE(a.subtotal, 0.00) AS TotalExcl,
                        COALESCE(a.vatamount, 0.00) AS VatAmount,
                        COALESCE(a.reason, '') AS Reason,
                        COALESCE(a.reason2, '') AS Reason2,
                        COALESCE(wt.horseregno, '') AS HorseRegNo,
                        COALESCE(wt.fleetno, '') AS FleetNo,
                        COALESCE(wt.docket, '') AS Docket,
                        COALESCE(wt.orderdate, a.trandate) AS OrderDate
                    FROM audittrans a
                    LEFT JOIN washbaytrans wt ON wt.orderno = a.loaddieselorder
                    WHERE a.systemtype = 7
                      AND a.account = @Account
                      AND a.tranno = @TranNo
                      AND a.trantype = @TranType
                    ORDER BY a.linkedinvno ASC, a.autono ASC;",
                    new { Account = account.Trim(), TranNo = tranNo.Trim(), TranType = tranType })).ToList();

                // Looked up by account number regardless of subtype or suspended flag, unlike
                // GetAccounts; a missing entry leaves recipient null.
                var entity = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT 
                        CRNumber, 
                        CRName, 
                        COALESCE(CRE_VAT_NO, '') AS VatNumber, 
                        COALESCE(CRE_TEL_NO1, '') AS Tel, 
                        COALESCE(CRE_FAX_NO, '') AS Fax, 
                        COALESCE((SELECT MAILADDRESS FROM subsemail WHERE SUBCODE = CRNumber LIMIT 1), '') AS Email, 
                        COALESCE(CRE_ADDRESS_NO1, '') AS Address1, 
                        COALESCE(CRE_ADDRESS_NO2, '') AS Address2, 
                        COALESCE(CRE_ADDRESS_NO3, '') AS Address3, 
                        COALESCE(CRE_POSTAL_CODE, CRE_ADDRESS_CODE, '') AS PostalCode
                    FROM subgeneralinfo
                    WHERE CRNumber = @Account
                    LIMIT 1;",
                    new { Account = account.Trim() });

                // Company and logo loading is best effort: any failure in this block leaves them
                // null and the reprint still returns.
                dynamic? company = null;
                string? logoBase64 = null;
                try
                {
                    company = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                        SELECT 
                            COMPANYNAME AS CompanyName,
                            COMPANYREG AS RegNo,
                            COMPANYVAT AS VatNo,
                            ADDRESS1 AS Address1,
                            ADDRESS2 AS Address2,
                            ADDRESSCODE AS PostalCode,
                            COMPANYTEL AS Tel,
                            COMPANYFAX AS Fax,
                            compemail AS Email,
                            BANKDETAILS1 AS BankName,
                            BANKDETAILS2 AS AccountNo,
                            BANKDETAILS3 AS BranchCode,
                            logo AS Logo
                        FROM companyinfo 
                        LIMIT 1;");

                    // Dapper's dynamic rows implement IDictionary<string, object>, which exposes
                    // the raw logo value; a non-empty byte array is labelled as a PNG data URI
                    // whatever its stored format.
                    if (company is IDictionary<string, object> dict && dict.TryGetValue("Logo", out var logoVal) && logoVal != null)
                    {
                        if (logoVal is byte[] logoBytes && logoBytes.Length > 0)
                        {
                            logoBase64 = "data:image/png;base64," + Convert.ToBase64String(logoBytes);
                        }
                    }

                    // With no stored logo, the first existing file is used, trying each file name
                    // first under the application base directory and then under the working
                    // directory.
                    if (string.IsNullOrWhiteSpace(logoBase64))
                    {
                        try
                        {
                            string[] searchPaths = new string[]
                            {
                                System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "talnomex-logo.png"),
                                System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "talnomex-logo.png"),
                                System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "ST-S_Icon.png"),
                                System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "ST-S_Icon.png")
                            };

                            foreach (var path in searchPaths)
                            {
                                if (System.IO.File.Exists(path))
                                {
                                    byte[] imgBytes = System.IO.File.ReadAllBytes(path);
                                    logoBase64 = "data:image/png;base64," + Convert.ToBase64String(imgBytes);
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // Casting a dynamic null to string yields null; a non-string column value would
                // throw here and fall through to the 500 handler.
                var recipient = entity != null ? new
                {
                    Account = (string)entity.CRNumber,
                    Name = (string)entity.CRName,
                    VatNumber = (string)entity.VatNumber,
                    Tel = (string)entity.Tel,
                    Email = (string)entity.Email,
                    Address1 = (string)entity.Address1,
                    Address2 = (string)entity.Address2,
                    Address3 = (string)entity.Address3,
                    PostalCode = (string)entity.PostalCode
                } : null;

                // The same data URI is exposed under both ReportLogo and LogoBase64.
                var sender = company != null ? new
                {
                    CompanyName = (string)company.CompanyName,
                    RegNo = (string)company.RegNo,
                    VatNo = (string)company.VatNo,
                    Address1 = (string)company.Address1,
                    Address2 = (string)company.Address2,
                    PostalCode = (string)company.PostalCode,
                    Tel = (string)company.Tel,
                    Email = (string)company.Email,
                    BankName = (string)company.BankName,
                    AccountNo = (string)company.AccountNo,
                    BranchCode = (string)company.BranchCode,
                    ReportLogo = logoBase64,
                    LogoBase64 = logoBase64
                } : null;

                // TranDate is formatted as yyyy-MM-dd, and a null period or null totals become 0,
                // so the header's numeric fields are always numbers.
                var reportData = new
                {
                    TranNo = (string)header.TranNo,
                    TranDate = header.TranDate != null ? ((DateTime)header.TranDate).ToString("yyyy-MM-dd") : null,
                    TranPeriod = Convert.ToInt32(header.TranPeriod ?? 0),
                    Account = (string)header.Account,
                    TranType = (string)header.TranType,
                    SelectionType = selectionType,
                    Reason = (string)header.Reason,
                    Reason2 = (string)header.Reason2,
                    UserName = (string)header.UserName,
                    TotalIncl = Convert.ToDecimal(header.TotalIncl ?? 0),
                    TotalVat = Convert.ToDecimal(header.TotalVat ?? 0),
                    TotalExcl = Convert.ToDecimal(header.TotalExcl ?? 0)
                };

                return Ok(new
                {
                    header = reportData,
                    recipient = recipient,
                    sender = sender,
                    lines = lines
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve reprint data", details = ex.Message });
            }
        }
    }
}
