/*
 * Supports transport invoicing with private helpers that work out VAT rates, take document
 * numbers, adjust client balances, snapshot consignments into loadconshist and write audittrans
 * journal entries, and with a GET endpoint that returns a consignment's history. The helpers take
 * an open connection and usually a transaction, so a caller can group balance changes, archiving
 * and audit rows into one unit of work. Schema probes of loadcons and loadconshist are cached in
 * static fields that every controller instance shares, so INFORMATION_SCHEMA is normally read once
 * per process rather than on each request. The history endpoint reads loadconshist snapshots, plus
 * audittrans rows matched on LOADDIESELORDER, the column the audit helper fills with the load
 * number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class TransportInvoicingController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Used by GetNextDocNumberAsync, which passes it the caller's connection and transaction.
        /// </summary>
        private readonly IDocumentSequenceService _documentSequenceService;
        private readonly ISupplierInvoiceValidator _supplierInvoiceValidator;
        private readonly IIntercompanyLoadService _intercompanyLoadService;
        private readonly IDocumentPdfService _documentPdfService;
        private readonly IConfiguration _configuration;

        // Shared cache for dynamic DB schema evaluation (prevents extra SELECT queries per request)
        private static HashSet<string> _cachedLoadconsHistCols = null;
        /// <summary>
        /// Both flags stay null until CheckLoadconsSchemaAsync succeeds once; after that they
        /// answer every later call without a query.
        /// </summary>
        private static bool? _isCinvVatGeneratedCache = null;
        private static bool? _hasStatusColumnCache = null;

        /// <summary>
        /// Only stores the injected dependencies; no database work happens until an action runs.
        /// </summary>
        public TransportInvoicingController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            IDocumentSequenceService documentSequenceService,
            ISupplierInvoiceValidator supplierInvoiceValidator,
            IIntercompanyLoadService intercompanyLoadService,
            IDocumentPdfService documentPdfService,
            IConfiguration configuration)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _documentSequenceService = documentSequenceService;
            _supplierInvoiceValidator = supplierInvoiceValidator;
            _intercompanyLoadService = intercompanyLoadService;
            _documentPdfService = documentPdfService;
            _configuration = configuration;
        }

        // ==========================================
        // HELPER: Get effective VAT rate dynamically (respecting tax-exempt settings)
        // ==========================================
        private async Task<decimal> GetEffectiveVatRateAsync(IDbConnection conn, DateTime docDate, string invVatFlag = "N", IDbTransaction? tran = null)
        {
            // 1. Check Company VAT Exemption flag
            try
            {
                // The company check comes first: a blank or missing COMPANYVAT gives zero for
                // every document, whatever the invoice flag or vattable say. A query error is
                // swallowed, so the method goes on to the later checks instead of failing.
                var companyVat = await conn.QueryFirstOrDefaultAsync<string>("SELECT TRIM(COALESCE(COMPANYVAT, '')) FROM companyinfo LIMIT 1;", transaction: tran);
                if (string.IsNullOrWhiteSpace(companyVat))
                {
                    return 0.00m; // Company has NO VAT registration number (exempt)
                }
            }
            catch { }

            // 2. Check Document-level VAT flag
            if (string.Equals(invVatFlag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
            {
                return 0.00m; // Invoice is flagged as VAT exempt
            }

            // 3. Query active standard VAT rate from vattable based on Tax Period (STARTDATE/ENDATE)
            try
            {
                // Picks a vattable row whose period covers the document's date part and prefers
                // the latest STARTDATE. Under MySQL ordering a NULL STARTDATE sorts last in DESC,
                // so an open-start row is used only when no dated row matches.
                var activeVat = await conn.QueryFirstOrDefaultAsync<decimal?>(@"
                    SELECT VATPERC 
                    FROM vattable 
                    WHERE (STARTDATE IS NULL OR STARTDATE <= @DocDate) 
                      AND (ENDATE IS NULL OR ENDATE >= @DocDate)
                    ORDER BY STARTDATE DESC 
                    LIMIT 1;", new { DocDate = docDate.Date }, transaction: tran);

                // A missing row and a row whose VATPERC is NULL both map to null here, and so both
                // give 15.
                return activeVat ?? 15.00m; // Default to 15% standard rate
            }
            catch
            {
                // A failing vattable query also gives 15, so only the company check, the document
                // flag or a stored zero rate can produce 0.
                return 15.00m; // Safe fallback to 15%
            }
        }

        // ==========================================
        // HELPER: Fetch and increment document sequence number dynamically
        // ==========================================
        private async Task<string> GetNextDocNumberAsync(IDbConnection conn, IDbTransaction tran, string tranType, string defaultPrefix)
        {
            // Passes the fixed arguments 1, 6 and "Transport" together with the caller's
            // connection and transaction.
            return await _documentSequenceService.GetNextDocumentNumberAsync(conn, tran, tranType, defaultPrefix, 1, 6, "Transport");
        }

        // ==========================================
        // HELPER: Update customer balances
        // ==========================================
        private async Task UpdateClientBalancesAsync(IDbConnection conn, IDbTransaction tran, string debCode, decimal invDelta, decimal orderDelta)
        {
            // A blank debtor code is a no-op, so callers need not check it first.
            if (string.IsNullOrWhiteSpace(debCode)) return;
            // The invoice balance moves by +invDelta and the order balance by -orderDelta, each
            // with NULL read as 0 and the result floored at zero. For example, INVOICEBALANCE 100
            // with invDelta -150 becomes 0, not -50. A code that matches no client updates nothing
            // and raises no error.
            var sql = @"
                UPDATE clients 
                SET INVOICEBALANCE = GREATEST(0, COALESCE(INVOICEBALANCE, 0) + @InvDelta),
                    ORDERBALANCE = GREATEST(0, COALESCE(ORDERBALANCE, 0) - @OrderDelta)
                WHERE DEB_CODE = @DebCode;";
            await conn.ExecuteAsync(sql, new { DebCode = debCode, InvDelta = invDelta, OrderDelta = orderDelta }, transaction: tran);
        }

        // ==========================================
        // HELPER: Archive consignment record to loadconshist dynamically (customer or subcontractor invoice)
        // ==========================================
        private async Task ArchiveLoadToHistAsync(IDbConnection conn, IDbTransaction tran, int loadconNo, bool isSubcontractorInvoice = false)
        {
            // Copies the current loadcons row into loadconshist as a snapshot and blanks the side
            // (customer or subcontractor) that does not belong to this invoice. Any exception is
            // caught and logged below, so it never reaches the caller.
            try
            {
                // Find intersecting common columns between loadcons and loadconshist dynamically
                if (_cachedLoadconsHistCols == null || _cachedLoadconsHistCols.Count == 0)
                {
                    // AUTONO is left out so loadconshist assigns its own key. Generated columns
                    // are left out because MySQL does not accept explicit values for them.
                    string histSql = @"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'loadconshist' 
                          AND COLUMN_NAME != 'AUTONO'
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);";
                    var histCols = (await conn.QueryAsync<string>(histSql, transaction: tran))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    string mainSql = @"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'loadcons'
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);";
                    var mainCols = (await conn.QueryAsync<string>(mainSql, transaction: tran))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Only names present in both tables survive, compared case-insensitively, so a
                    // column added to just one table is skipped instead of breaking the INSERT. An
                    // empty intersection fails the cache check above, so the next call probes the
                    // schema again.
                    _cachedLoadconsHistCols = histCols.Intersect(mainCols, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
                }

                // With no common columns, nothing is archived.
                if (_cachedLoadconsHistCols != null && _cachedLoadconsHistCols.Any())
                {
                    // The invoice column is one of two fixed literals, chosen by which side is
                    // being archived.
                    string invCol = isSubcontractorInvoice ? "SINVOICENO" : "CINVOICENO";
                    // A missing load or a NULL invoice number yields an empty string after
                    // trimming.
                    string invoiceNo = (await conn.ExecuteScalarAsync<string>(
                        $"SELECT COALESCE(`{invCol}`, '') FROM loadcons WHERE LOADCONNO = @LoadNo LIMIT 1;",
                        new { LoadNo = loadconNo }, transaction: tran) ?? "").Trim();

                    // This guard skips the copy when the load carries an invoice number and a
                    // snapshot with that same number already exists. For example, archiving load
                    // 42 twice under CINVOICENO INV001 writes one row. With no invoice number the
                    // guard is bypassed, and every call appends another snapshot.
                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        int histCount = await conn.ExecuteScalarAsync<int>(
                            $"SELECT COUNT(*) FROM loadconshist WHERE LOADCONNO = @LoadNo AND TRIM(COALESCE(`{invCol}`, '')) = @InvNo;",
                            new { LoadNo = loadconNo, InvNo = invoiceNo }, transaction: tran);
                        if (histCount > 0)
                        {
                            return; // Already archived this invoiced record
                        }
                    }

                    // The column list and the select list are built from the same unmodified set,
                    // so both enumerate in the same order and the positions line up.
                    string columnNames = string.Join(", ", _cachedLoadconsHistCols.Select(c => $"`{c}`"));

                    string selectClauses;
                    // A subcontractor snapshot resets the customer-invoice fields (blank DEBCODE
                    // and CINVOICENO, CINVOICED 'N', NULL CINVOICEDDATE). A customer snapshot
                    // blanks SUBCODE and SINVOICENO. Both set LINKEDINV to 'N'.
                    if (isSubcontractorInvoice)
                    {
                        selectClauses = string.Join(", ", _cachedLoadconsHistCols.Select(c =>
                            c.Equals("DEBCODE", StringComparison.OrdinalIgnoreCase) ? "'' AS `DEBCODE`" :
                            c.Equals("CINVOICED", StringComparison.OrdinalIgnoreCase) ? "'N' AS `CINVOICED`" :
                            c.Equals("CINVOICENO", StringComparison.OrdinalIgnoreCase) ? "'' AS `CINVOICENO`" :
                            c.Equals("CINVOICEDDATE", StringComparison.OrdinalIgnoreCase) ? "NULL AS `CINVOICEDDATE`" :
                            c.Equals("LINKEDINV", StringComparison.OrdinalIgnoreCase) ? "'N' AS `LINKEDINV`" :
                            $"`{c}`"));
                    }
                    else
                    {
                        selectClauses = string.Join(", ", _cachedLoadconsHistCols.Select(c =>
                            c.Equals("SUBCODE", StringComparison.OrdinalIgnoreCase) ? "'' AS `SUBCODE`" :
                            c.Equals("SINVOICENO", StringComparison.OrdinalIgnoreCase) ? "'' AS `SINVOICENO`" :
                            c.Equals("LINKEDINV", StringComparison.OrdinalIgnoreCase) ? "'N' AS `LINKEDINV`" :
                            $"`{c}`"));
                    }

                    // INSERT ... SELECT copies whatever loadcons rows match; a load number with no
                    // row inserts nothing and raises no error.
                    string archiveSql = $"INSERT INTO loadconshist ({columnNames}) SELECT {selectClauses} FROM loadcons WHERE LOADCONNO = @LoadNo;";
                    await conn.ExecuteAsync(archiveSql, new { LoadNo = loadconNo }, transaction: tran);
                }
            }
            catch (Exception ex)
            {
                // The error is only written to the console, and the caller carries on as if
                // archiving had succeeded.
                Console.WriteLine($"[ArchiveLoadToHistAsync ERROR] Failed to archive load #{loadconNo} to loadconshist: {ex.Message}");
            }
        }

        // ==========================================
        // HELPER: Check loadcons schema dynamically (CINVVAT generated, STATUS exists)
        // Returns (isCinvVatGenerated, hasStatusColumn) with static caching for performance
        // ==========================================
        private async Task<(bool isCinvVatGenerated, bool hasStatusColumn)> CheckLoadconsSchemaAsync(IDbConnection conn, IDbTransaction? tran = null)
        {
            // Both caches are set together, so after one successful probe every call returns here
            // without touching the database.
            if (_isCinvVatGeneratedCache != null && _hasStatusColumnCache != null)
            {
                return (_isCinvVatGeneratedCache.Value, _hasStatusColumnCache.Value);
            }

            try
            {
                // Only CINVVAT and STATUS are requested; if CINVVAT is absent, isCinvVatGenerated
                // stays false.
                string sql = @"
                    SELECT COLUMN_NAME, EXTRA, GENERATION_EXPRESSION 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = 'loadcons' 
                      AND COLUMN_NAME IN ('CINVVAT', 'STATUS');";
                var cols = (await conn.QueryAsync<dynamic>(sql, transaction: tran)).ToList();

                bool isCinvVatGenerated = false;
                bool hasStatusColumn = false;

                foreach (var c in cols)
                {
                    // Dapper's dynamic rows implement IDictionary<string, object>, which lets
                    // columns be read by name.
                    var dict = (IDictionary<string, object>)c;
                    string colName = dict["COLUMN_NAME"]?.ToString() ?? "";
                    string extra = dict["EXTRA"]?.ToString() ?? "";
                    string expr = dict["GENERATION_EXPRESSION"]?.ToString() ?? "";

                    if (colName.Equals("CINVVAT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Either signal is enough to mark CINVVAT as generated: GENERATED in
                        // EXTRA, or a non-blank generation expression.
                        if (extra.IndexOf("GENERATED", StringComparison.OrdinalIgnoreCase) >= 0 || !string.IsNullOrWhiteSpace(expr))
                        {
                            isCinvVatGenerated = true;
                        }
                    }
                    else if (colName.Equals("STATUS", StringComparison.OrdinalIgnoreCase))
                    {
                        // STATUS only has to exist; its definition is not inspected.
                        hasStatusColumn = true;
                    }
                }

                // Results are cached only on success; the fallback in the catch is returned
                // without caching, so a failed probe is retried on the next call.
                _isCinvVatGeneratedCache = isCinvVatGenerated;
                _hasStatusColumnCache = hasStatusColumn;
                return (isCinvVatGenerated, hasStatusColumn);
            }
            catch
            {
                // Fallback assumes a generated CINVVAT column and no STATUS column
                return (true, false);
            }
        }

        // ==========================================
        // HELPER: Record Financial Audit Trail (audittrans & audittransdetail)
        // ==========================================
        private async Task RecordFinancialAuditAsync(
            IDbConnection conn, IDbTransaction tran,
            string tranType, string tranNo, string account, DateTime tranDate,
            decimal debitAmount, decimal creditAmount, decimal subtotal, decimal vatAmount,
            decimal qty, decimal unitPrice,
            string linkedInvNo = null, int? loadconNo = null, string reason = null,
            DateTime? dueDate = null, string fincode = null)
        {
            // A failure here is logged and rethrown, so the caller's transaction can roll back
            // rather than commit without the audittrans header or its detail lines.
            try
            {
                // The period is year*100+month, so the month fills the last two digits (month 7
                // ends in 07); the same value is also stored as REFPERIOD.
                int period = tranDate.Year * 100 + tranDate.Month;
                // A request with no user name is recorded as Admin, and longer names are truncated
                // to 15 characters.
                string user = User?.Identity?.Name ?? "Admin";
                if (user.Length > 15) user = user.Substring(0, 15);
                // Without an explicit due date, the due date is 30 days after the transaction
                // date.
                DateTime finalDueDate = dueDate ?? tranDate.Date.AddDays(30);

                // The header insert and LAST_INSERT_ID run as one batch on the same connection,
                // which returns the new AUTONO that the detail rows use as audittransno.
                // BALANCEDUE is debit plus credit only for DI, DD, CI and CD; DC and other types
                // get NULL. Null optional arguments are stored as empty strings or 0.
                int auditTransNo = await conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO audittrans (
                        TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                        DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                        LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                        CACCOUNT_EXPORT, FULLPAID, duedate, FINCODE, REFPERIOD, BALANCEDUE
                    ) VALUES (
                        @TranType, @TranNo, @Account, @TranDate, @Period, @TranUser,
                        @DebitAmount, @CreditAmount, @Subtotal, @VatAmount, @Qty, @UnitPrice,
                        @LinkedInvNo, @LoadconNo, @Reason, 1, NOW(),
                        'N', 'N', @DueDate, @Fincode, @Period, CASE WHEN @TranType IN ('DI', 'DD', 'CI', 'CD') THEN @DebitAmount + @CreditAmount END
                    );
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        TranType = tranType,
                        TranNo = tranNo,
                        Account = account,
                        TranDate = tranDate.Date,
                        Period = period,
                        TranUser = user,
                        DebitAmount = debitAmount,
                        CreditAmount = creditAmount,
                        Subtotal = subtotal,
                        VatAmount = vatAmount,
                        Qty = qty,
                        UnitPrice = unitPrice,
                        LinkedInvNo = linkedInvNo ?? "",
                        LoadconNo = loadconNo ?? 0,
                        Reason = reason ?? "",
                        DueDate = finalDueDate,
                        Fincode = fincode ?? ""
                    }, transaction: tran);

                // If no id comes back, all detail lines are skipped.
                if (auditTransNo > 0)
                {
                    // DI and DD debit DEBCONTROL with the gross amount, credit VATOUT with any VAT
                    // and credit the sales account with the subtotal. The lines balance only when
                    // debitAmount equals subtotal plus vatAmount, for example 115 = 100 + 15.
                    if (tranType == "DI" || tranType == "DD")
                    {
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, 'DEBCONTROL', @Debit, 0);",
                            new { AuditNo = auditTransNo, Debit = debitAmount }, transaction: tran);

                        if (vatAmount > 0)
                        {
                            await conn.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, 'VATOUT', 0, @Vat);",
                                new { AuditNo = auditTransNo, Vat = vatAmount }, transaction: tran);
                        }

                        // A supplied fincode overrides the sales account; otherwise the account
                        // depends on whether VAT was charged.
                        string courierAc = !string.IsNullOrWhiteSpace(fincode) ? fincode : (vatAmount > 0 ? "SALECNTRL" : "SALENVAT");
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, @GlCode, 0, @Subtotal);",
                            new { AuditNo = auditTransNo, GlCode = courierAc, Subtotal = subtotal }, transaction: tran);
                    }
                    else if (tranType == "CI" || tranType == "CD")
                    {
                        // CI and CD mirror this on the supplier side: credit CREDCONTROL with the
                        // gross amount, debit VATIN with any VAT and debit the expense account
                        // with the subtotal. They balance when creditAmount equals subtotal plus
                        // vatAmount.
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, 'CREDCONTROL', 0, @Credit);",
                            new { AuditNo = auditTransNo, Credit = creditAmount }, transaction: tran);

                        if (vatAmount > 0)
                        {
                            await conn.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, 'VATIN', @Vat, 0);",
                                new { AuditNo = auditTransNo, Vat = vatAmount }, transaction: tran);
                        }

                        string expenseAc = !string.IsNullOrWhiteSpace(fincode) ? fincode : (vatAmount > 0 ? "EXPCNTRL" : "EXPNVAT");
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, @GlCode, @Subtotal, 0);",
                            new { AuditNo = auditTransNo, GlCode = expenseAc, Subtotal = subtotal }, transaction: tran);
                    }
                    else if (tranType == "DC")
                    {
                        // DC is the reverse of a customer invoice: credit DEBCONTROL and debit
                        // VATOUT and the sales account, so a 115 credit splits into 100 plus 15.
                        // Any tranType outside these branches gets a header with no detail lines.
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, 'DEBCONTROL', 0, @Credit);",
                            new { AuditNo = auditTransNo, Credit = creditAmount }, transaction: tran);

                        if (vatAmount > 0)
                        {
                            await conn.ExecuteAsync(@"
                                INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                VALUES (@AuditNo, 'VATOUT', @Vat, 0);",
                                new { AuditNo = auditTransNo, Vat = vatAmount }, transaction: tran);
                        }

                        // Without a fincode, the charge goes to SALECNTRL whether or not VAT
                        // applies, unlike the DI/DD path.
                        string chargesAc = !string.IsNullOrWhiteSpace(fincode) ? fincode : "SALECNTRL";
                        await conn.ExecuteAsync(@"
                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                            VALUES (@AuditNo, @GlCode, @Subtotal, 0);",
                            new { AuditNo = auditTransNo, GlCode = chargesAc, Subtotal = subtotal }, transaction: tran);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RecordFinancialAuditAsync ERROR] Notice recording financial audittrans for {tranNo}: {ex.Message}");
                throw;
            }
        }

        // ==========================================
        // 6. GET CONSIGNMENT HISTORY (BACKTRACKING)
        // ==========================================
        [HttpGet("load-history/{loadconNo}")]
        public async Task<IActionResult> GetLoadHistory(int loadconNo)
        {
            // Zero and negative numbers are rejected before a connection is opened.
            if (loadconNo <= 0) return BadRequest(new { message = "Invalid load confirmation number." });

            try
            {
                // The connection is disposed when the method exits, including on the error path.
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Fetch audit history snapshots from loadconshist
                string historySql = @"
                    SELECT * 
                    FROM loadconshist 
                    WHERE LOADCONNO = @LoadconNo 
                    ORDER BY AUTONO DESC;";
                // Snapshots come back newest first with every loadconshist column, so this part of
                // the response follows the table schema.
                var history = (await conn.QueryAsync<dynamic>(historySql, new { LoadconNo = loadconNo })).ToList();

                // 2. Fetch journal audit history from audittrans & audittransdetail
                string auditSql = @"
                    SELECT a.*, 
                           d.glcode AS GlCode, d.debitamount AS GlDebit, d.creditamount AS GlCredit
                    FROM audittrans a
                    LEFT JOIN audittransdetail d ON d.audittransno = a.AUTONO
                    WHERE a.LOADDIESELORDER = @LoadconNo
                    ORDER BY a.AUTONO DESC, d.autono ASC;";
                // The LEFT JOIN yields one row per detail line, or one row with NULL GL fields for
                // a header that has none. The ordering keeps each header's rows together, with
                // details in insertion order.
                var auditRows = (await conn.QueryAsync<dynamic>(auditSql, new { LoadconNo = loadconNo })).ToList();

                var auditTrail = new List<object>();
                // auditDict folds the flat join rows into one object per AUTONO, while auditTrail
                // keeps first-seen order, which means newest header first.
                var auditDict = new Dictionary<int, dynamic>();

                foreach (var r in auditRows)
                {
                    var d = (IDictionary<string, object>)r;
                    int autono = Convert.ToInt32(d["AUTONO"]);

                    // The first row seen for a header builds its object from the audittrans
                    // columns, reading missing or null amounts as 0 and missing text as empty.
                    if (!auditDict.TryGetValue(autono, out dynamic? parent))
                    {
                        parent = new
                        {
                            autono = autono,
                            trantype = d.TryGetValue("TRANTYPE", out var t) ? t?.ToString() : "",
                            tranno = d.TryGetValue("TRANNO", out var tn) ? tn?.ToString() : "",
                            account = d.TryGetValue("ACCOUNT", out var acc) ? acc?.ToString() : "",
                            trandate = d.TryGetValue("TRANDATE", out var td) ? td : null,
                            tranperiod = d.TryGetValue("TRANPERIOD", out var tp) ? tp : null,
                            tranuser = d.TryGetValue("TRANUSER", out var tu) ? tu?.ToString() : "",
                            debitamount = d.TryGetValue("DEBITAMOUNT", out var db) ? Convert.ToDecimal(db ?? 0) : 0m,
                            creditamount = d.TryGetValue("CREDITAMOUNT", out var cr) ? Convert.ToDecimal(cr ?? 0) : 0m,
                            subtotal = d.TryGetValue("SUBTOTAL", out var sub) ? Convert.ToDecimal(sub ?? 0) : 0m,
                            vatamount = d.TryGetValue("VATAMOUNT", out var vat) ? Convert.ToDecimal(vat ?? 0) : 0m,
                            qty = d.TryGetValue("QTY", out var qty) ? Convert.ToDecimal(qty ?? 0) : 0m,
                            unitprice = d.TryGetValue("UNITPRICE", out var up) ? Convert.ToDecimal(up ?? 0) : 0m,
                            linkedinvno = d.TryGetValue("LINKEDINVNO", out var linked) ? linked?.ToString() : "",
                            reason = d.TryGetValue("REASON", out var rsn) ? rsn?.ToString() : "",
                            systemdatetime = d.TryGetValue("SYSTEMDATETIME", out var sdt) ? sdt : null,
                            duedate = d.TryGetValue("duedate", out var ddt) ? ddt : null,
                            details = new List<object>()
                        };
                        auditDict[autono] = parent!;
                        auditTrail.Add(parent!);
                    }

                    // The NULL GL fields from a header without details are skipped, so that header
                    // ends up with an empty details list.
                    if (d.TryGetValue("GlCode", out var glRaw) && glRaw != null && !string.IsNullOrWhiteSpace(glRaw.ToString()))
                    {
                        ((List<object>)parent!.details).Add(new
                        {
                            glcode = glRaw.ToString(),
                            debitamount = d.TryGetValue("GlDebit", out var gdr) ? Convert.ToDecimal(gdr ?? 0) : 0m,
                            creditamount = d.TryGetValue("GlCredit", out var gcr) ? Convert.ToDecimal(gcr ?? 0) : 0m
                        });
                    }
                }

                // history goes out as raw rows, while auditTrail is the reshaped
                // header-with-details list.
                return Ok(new
                {
                    loadconNo = loadconNo,
                    historyCount = history.Count,
                    history = history,
                    auditTrailCount = auditTrail.Count,
                    auditTrail = auditTrail
                });
            }
            catch (Exception ex)
            {
                // Any failure returns status 500 with the exception message.
                return StatusCode(500, new { message = "Failed to load consignment history", details = ex.Message });
            }
        }
    }
}
