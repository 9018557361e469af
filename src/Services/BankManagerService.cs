/*
 * Reads and edits rows of the evo_cashbook table and carries them through a mark, reconcile and
 * post workflow. Rows arrive from an external PowerShell script run by
 * PullPaymentsFromEvolutionAsync or from ImportPaymentsAsync. GetTransactionsAsync lists them and
 * GetSummaryAsync totals them, while the marker, status, system type, account, allocation, notes
 * and remittance methods edit them singly or in batches. PostToUnalltransAsync copies a row into
 * unalltrans within a transaction and stamps it POSTED, after which marker edits leave that status
 * alone. Each method opens its own connection from the factory, and the constructor's process-wide
 * Dapper setting is the only other shared state.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Service execution core bank manager mencerminkan skema Evolution Sage asli.
    /// </summary>
    public class BankManagerService : IBankManagerService
    {
        /// <summary>
        /// Supplies a new connection for every method call. Its DatabaseName is also passed to the
        /// pull script as the target database.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ILogger<BankManagerService> _logger;

        public BankManagerService(DbConnectionFactory dbConnectionFactory, ILogger<BankManagerService> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
            // Dapper's DefaultTypeMap setting is static, so this affects every Dapper mapping in
            // the process and is applied again each time the service is constructed. With it, a
            // column named tx_date can fill a TxDate property without an alias.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        /// <summary>
        /// Builds one WHERE clause from the optional filters and reuses it, with the same
        /// parameters, for a count query and a paged item query, so TotalCount and Items always
        /// describe the same filter. Every filter column uses the alias c of evo_cashbook, which is
        /// why the count can run without the joins.
        /// </summary>
        public async Task<PagedResult<EvoCashbookDto>> GetTransactionsAsync(CashbookQueryParams query)
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            var whereClauses = new List<string>();
            var parameters = new DynamicParameters();

            // An empty value, whitespace, or ALL in any case means no filter. Other values are
            // upper-cased, so receipt matches RECEIPT rows. Marker and Status below follow the
            // same pattern.
            if (!string.IsNullOrWhiteSpace(query.EntryType) && !query.EntryType.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                whereClauses.Add("c.entry_type = @EntryType");
                parameters.Add("EntryType", query.EntryType.ToUpperInvariant());
            }

            if (!string.IsNullOrWhiteSpace(query.Marker) && !query.Marker.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                // Y and R are treated as one reconciled group: asking for either returns rows with
                // both markers. No Marker parameter is added because the values are literal.
                if (query.Marker.Equals("Y", StringComparison.OrdinalIgnoreCase) || query.Marker.Equals("R", StringComparison.OrdinalIgnoreCase))
                {
                    whereClauses.Add("c.marker IN ('Y', 'R')");
                }
                else
                {
                    whereClauses.Add("c.marker = @Marker");
                    parameters.Add("Marker", query.Marker.ToUpperInvariant());
                }
            }

            if (!string.IsNullOrWhiteSpace(query.Status) && !query.Status.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                whereClauses.Add("c.status = @Status");
                parameters.Add("Status", query.Status.ToUpperInvariant());
            }

            // A system type of zero or below is treated as no filter.
            if (query.SystemType.HasValue && query.SystemType.Value > 0)
            {
                whereClauses.Add("c.system_type = @SystemType");
                parameters.Add("SystemType", query.SystemType.Value);
            }

            // Both bounds are cut to midnight and are inclusive, so giving the same day for
            // FromDate and ToDate keeps rows dated on that day.
            if (query.FromDate.HasValue)
            {
                whereClauses.Add("c.tx_date >= @FromDate");
                parameters.Add("FromDate", query.FromDate.Value.Date);
            }

            if (query.ToDate.HasValue)
            {
                whereClauses.Add("c.tx_date <= @ToDate");
                parameters.Add("ToDate", query.ToDate.Value.Date);
            }

            // The trimmed search text is wrapped as %text% and matched as a substring against the
            // text columns, and against the remittance and audit numbers cast to text. For
            // example, searching 4512 matches audit number 904512 as well as any reference
            // containing 4512.
            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                whereClauses.Add(@"(
                    c.account_code LIKE @Search OR 
                    c.account_name LIKE @Search OR 
                    c.reference LIKE @Search OR 
                    c.description LIKE @Search OR 
                    c.order_no LIKE @Search OR 
                    c.invoice_number LIKE @Search OR
                    CAST(c.remittance_no AS CHAR) LIKE @Search OR
                    CAST(c.evo_audit_no AS CHAR) LIKE @Search
                )");
                parameters.Add("Search", $"%{query.Search.Trim()}%");
            }

            // Filters are joined with AND. With none, whereClause is empty and both queries cover
            // the whole table.
            var whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

            // 1. Get Total Count
            var countSql = $"SELECT COUNT(*) FROM evo_cashbook c {whereClause};";
            // ExecuteScalarAsync<int> reads the single COUNT(*) value. The paging values are not
            // yet in parameters, so they are not sent with this query.
            var totalCount = await conn.ExecuteScalarAsync<int>(countSql, parameters);

            // 2. Get Paged Items
            int pageSize = query.PageSize > 0 ? query.PageSize : 50;
            // A page or page size of zero or below falls back to page 1 and 50 rows.
            int page = query.Page > 0 ? query.Page : 1;
            // Pages are 1-based: page 3 with pageSize 20 gives offset 40, so rows 41 to 60 are
            // returned. The tie-break on id after tx_date gives rows with the same date a fixed
            // order across page requests.
            int offset = (page - 1) * pageSize;

            // Limit and Offset are added only after the count has run, onto the same parameter set
            // that the item query reuses.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            // Join logic handles auto-deriving creditor/debtor display names, clear Account Type labels, and linked control GLs.
            var itemsSql = $@"
                SELECT 
                    c.id AS Id,
                    c.evo_audit_no AS EvoAuditNo,
                    c.entry_type AS EntryType,
                    c.tx_date AS TxDate,
                    c.account_code AS AccountCode,
                    COALESCE(c.account_name, sgi.CRNAME, cl.DEB_NAME, gla.GLDESCRIPTION) AS AccountName,
                    c.reference AS Reference,
                    c.description AS Description,
                    c.amount AS Amount,
                    c.bank_account AS BankAccount,
                    c.order_no AS OrderNo,
                    c.invoice_number AS InvoiceNumber,
                    c.remittance_no AS RemittanceNo,
                    sr.PAYTOTAL AS RemittancePayTotal,
                    sr.PAYMENT AS RemittanceStatus,
                    sr.CREATEDATE AS RemittanceCreateDate,
                    c.allocated_amount AS AllocatedAmount,
                    c.system_type AS SystemType,
                    st.DESCRIPTION AS SystemTypeDescription,
                    c.marker AS Marker,
                    c.marker_changed_by AS MarkerChangedBy,
                    c.marker_changed_at AS MarkerChangedAt,
                    c.status AS Status,
                    c.posted_to_unalltrans_at AS PostedToUnalltransAt,
                    c.unalltrans_autono AS UnalltransAutono,
                    c.pulled_at AS PulledAt,
                    c.notes AS Notes,
                    CASE 
                        WHEN sgi.CRNUMBER IS NOT NULL THEN 'CREDITOR'
                        WHEN cl.DEB_CODE IS NOT NULL THEN 'DEBTOR'
                        WHEN gla.GLCODE IS NOT NULL THEN 'GL'
                        WHEN c.entry_type = 'PAYMENT' THEN 'CREDITOR'
                        WHEN c.entry_type = 'RECEIPT' THEN 'DEBTOR'
                        ELSE 'GL'
                    END AS AccountType,
                    CASE 
                        WHEN sgi.CRNUMBER IS NOT NULL THEN COALESCE(sg.DESCRIPTION, 'Suppliers')
                        WHEN cl.DEB_CODE IS NOT NULL THEN COALESCE(ct.DESCRIPTION, 'Clients')
                        WHEN gla.GLCODE IS NOT NULL THEN 'General Ledger'
                        ELSE NULL
                    END AS AccountGroupName,
                    CASE 
                        WHEN gla.GLCODE IS NOT NULL THEN gla.GLCODE
                        WHEN sgi.CRNUMBER IS NOT NULL THEN '2100'
                        WHEN cl.DEB_CODE IS NOT NULL THEN '1230'
                        WHEN c.entry_type = 'PAYMENT' THEN '2100'
                        WHEN c.entry_type = 'RECEIPT' THEN '1230'
                        ELSE NULL
                    END AS LinkedGlCode,
                    CASE 
                        WHEN gla.GLCODE IS NOT NULL THEN gla.GLDESCRIPTION
                        WHEN sgi.CRNUMBER IS NOT NULL THEN 'Creditors Control Account'
                        WHEN cl.DEB_CODE IS NOT NULL THEN 'Debtors Control Account'
                        WHEN c.entry_type = 'PAYMENT' THEN 'Creditors Control Account'
                        WHEN c.entry_type = 'RECEIPT' THEN 'Debtors Control Account'
                        ELSE NULL
                    END AS LinkedGlName,
                    CASE 
                        WHEN sgi.CRNUMBER IS NOT NULL THEN sgi.ACCOUNTING_CODE
                        WHEN cl.DEB_CODE IS NOT NULL THEN ci.ACCOUNTING_CODE
                        ELSE NULL
                    END AS MasterAccountingCode
                FROM evo_cashbook c
                LEFT JOIN systemtypes st ON st.SYSTEMNO = c.system_type
                LEFT JOIN subsremittance sr ON sr.AUTONO = c.remittance_no
                LEFT JOIN subgeneralinfo sgi ON (sgi.CRNUMBER = c.account_code OR sgi.ACCOUNTING_CODE = c.account_code)
                LEFT JOIN subgroup sg ON sg.AUTONO = sgi.GROUPNO
                LEFT JOIN clients cl ON (cl.DEB_CODE = c.account_code)
                LEFT JOIN clients_info ci ON (ci.DEB_CODE = cl.DEB_CODE OR ci.ACCOUNTING_CODE = c.account_code)
                LEFT JOIN clienttypes ct ON ct.NUMBER = ci.DEB_TYPE
                LEFT JOIN glaccounts gla ON (gla.GLCODE = c.account_code)
                {whereClause}
                ORDER BY c.tx_date DESC, c.id DESC
                LIMIT @Limit OFFSET @Offset;";

            // The displayed name prefers the stored account_name, then the supplier name, the
            // client name and the GL description. The CASE chains use different precedence. For an
            // account_code matching both a supplier and a GL code, AccountType is CREDITOR because
            // the supplier is checked first, but LinkedGlCode is that GL code because GL is
            // checked first. With no match at all, a PAYMENT falls back to CREDITOR with 2100 and
            // a RECEIPT to DEBTOR with 1230.
            var items = await conn.QueryAsync<EvoCashbookDto>(itemsSql, parameters);

            // Page and PageSize echo the values after defaulting, not the raw request.
            return new PagedResult<EvoCashbookDto>
            {
                Items = items,
                TotalCount = totalCount,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Totals the whole table in one pass with conditional SUMs and ignores any filters.
        /// Pending counts rows whose status is PENDING or whose marker is N, and Marked counts
        /// markers Y or R; both exclude POSTED and IGNORED rows. The groups can overlap, so a row
        /// with status PENDING and marker Y is counted in both PendingCount and MarkedCount.
        /// </summary>
        public async Task<CashbookSummaryDto> GetSummaryAsync()
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // COALESCE turns the NULL that SUM gives on an empty table into 0. The audit-number
            // MAX expressions use ELSE 0, so LastArAuditNo and LastApAuditNo are 0 when no row of
            // that entry type exists. LastPulledAt stays null on an empty table.
            var sql = @"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COALESCE(SUM(CASE WHEN entry_type = 'RECEIPT' THEN 1 ELSE 0 END), 0) AS TotalReceiptsCount,
                    COALESCE(SUM(CASE WHEN entry_type = 'RECEIPT' THEN amount ELSE 0 END), 0) AS TotalReceiptsAmount,
                    COALESCE(SUM(CASE WHEN entry_type = 'PAYMENT' THEN 1 ELSE 0 END), 0) AS TotalPaymentsCount,
                    COALESCE(SUM(CASE WHEN entry_type = 'PAYMENT' THEN amount ELSE 0 END), 0) AS TotalPaymentsAmount,
                    COALESCE(SUM(CASE WHEN (status = 'PENDING' OR marker = 'N') AND status != 'POSTED' AND status != 'IGNORED' THEN 1 ELSE 0 END), 0) AS PendingCount,
                    COALESCE(SUM(CASE WHEN (status = 'PENDING' OR marker = 'N') AND status != 'POSTED' AND status != 'IGNORED' THEN amount ELSE 0 END), 0) AS PendingAmount,
                    COALESCE(SUM(CASE WHEN marker IN ('Y', 'R') AND status != 'POSTED' AND status != 'IGNORED' THEN 1 ELSE 0 END), 0) AS MarkedCount,
                    COALESCE(SUM(CASE WHEN marker IN ('Y', 'R') AND status != 'POSTED' AND status != 'IGNORED' THEN amount ELSE 0 END), 0) AS MarkedAmount,
                    COALESCE(SUM(CASE WHEN status = 'POSTED' THEN 1 ELSE 0 END), 0) AS PostedCount,
                    COALESCE(SUM(CASE WHEN status = 'POSTED' THEN amount ELSE 0 END), 0) AS PostedAmount,
                    COALESCE(SUM(CASE WHEN status = 'IGNORED' THEN 1 ELSE 0 END), 0) AS IgnoredCount,
                    COALESCE(SUM(CASE WHEN status = 'IGNORED' THEN amount ELSE 0 END), 0) AS IgnoredAmount,
                    MAX(pulled_at) AS LastPulledAt,
                    COALESCE(MAX(CASE WHEN entry_type = 'RECEIPT' THEN evo_audit_no ELSE 0 END), 0) AS LastArAuditNo,
                    COALESCE(MAX(CASE WHEN entry_type = 'PAYMENT' THEN evo_audit_no ELSE 0 END), 0) AS LastApAuditNo
                FROM evo_cashbook;";

            // An aggregate without GROUP BY returns one row, so the fresh DTO is only a fallback
            // for a missing result.
            var summary = await conn.QueryFirstOrDefaultAsync<CashbookSummaryDto>(sql);
            return summary ?? new CashbookSummaryDto();
        }

        /// <summary>
        /// Runs an external PowerShell script that loads payments into evo_cashbook and waits for
        /// it to finish. It then builds a result from the exit code, from counts parsed out of the
        /// script's console text, and from the highest audit numbers now in the table. A missing
        /// script returns a failure result without starting anything. Exceptions inside the try are
        /// logged and turned into a failure result carrying the exception text instead of being
        /// rethrown.
        /// </summary>
        public async Task<PullPaymentsResultDto> PullPaymentsFromEvolutionAsync(int lookbackDays = 30, int batchSize = 100)
        {
            var result = new PullPaymentsResultDto();
            // The script location is a fixed absolute path on the machine running this service.
            // Only the database name, lookback days and batch size are passed to it.
            var runnerPath = @"C:\Source Code\talnomex_evolution\scripts\pull-payments.ps1";

            if (!System.IO.File.Exists(runnerPath))
            {
                result.Success = false;
                result.Message = "Evolution payment pull runner script not found at: " + runnerPath;
                return result;
            }

            try
            {
                // A blank DatabaseName on the factory falls back to a fixed default database name.
                var dbName = !string.IsNullOrWhiteSpace(_dbConnectionFactory.DatabaseName)
                    ? _dbConnectionFactory.DatabaseName
                    : "valnevio_db";

                // ArgumentList passes each element as its own argument, so the script path, which
                // contains spaces, needs no manual quoting. Redirecting both output streams
                // requires UseShellExecute to be false.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    ArgumentList =
                    {
                        "-NoProfile", "-ExecutionPolicy", "Bypass",
                        "-File", runnerPath,
                        "-TargetDatabase", dbName,
                        "-LookbackDays", lookbackDays.ToString(),
                        "-BatchSize", batchSize.ToString()
                    },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new System.Diagnostics.Process { StartInfo = psi };
                process.Start();

                // Stdout and stderr are read at the same time, so neither pipe can fill and
                // block the script.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                var stdout = await stdoutTask;
                var stderr = await stderrTask;

                // Runs after both streams have reached end of file, and waits for exit so that
                // ExitCode below is valid.
                await process.WaitForExitAsync();

                // Any stderr text is appended after an ERRORS marker, so the caller sees both
                // streams in one log.
                result.OutputLog = stdout + (string.IsNullOrWhiteSpace(stderr) ? "" : "\nERRORS:\n" + stderr);
                // Success follows only the exit code. A non-zero exit still goes on to parse
                // counts and read audit numbers.
                result.Success = process.ExitCode == 0;

                // Extract summary counts from PowerShell output text
                var arMatch = System.Text.RegularExpressions.Regex.Match(stdout, @"AR Receipts processed:\s*(\d+)");
                // Counts come from a stdout line such as AR Receipts processed: 12, which gives
                // ArPulled 12. If the line is missing, ArPulled keeps its default.
                if (arMatch.Success && int.TryParse(arMatch.Groups[1].Value, out int arCount))
                {
                    result.ArPulled = arCount;
                }

                var apMatch = System.Text.RegularExpressions.Regex.Match(stdout, @"AP Payments processed:\s*(\d+)");
                if (apMatch.Success && int.TryParse(apMatch.Groups[1].Value, out int apCount))
                {
                    result.ApPulled = apCount;
                }

                using (var conn = _dbConnectionFactory.CreateConnection())
                {
                    // Read after the script has finished, so the values reflect rows it just
                    // inserted. The tuple is filled by column position, ELSE 0 makes a missing
                    // entry type read 0, and the null-coalescing below covers an empty table,
                    // where MAX returns NULL.
                    var latest = await conn.QueryFirstOrDefaultAsync<(long? ar, long? ap)>(@"
                    SELECT 
                        MAX(CASE WHEN entry_type = 'RECEIPT' THEN evo_audit_no ELSE 0 END) AS ar,
                        MAX(CASE WHEN entry_type = 'PAYMENT' THEN evo_audit_no ELSE 0 END) AS ap
                    FROM evo_cashbook;");

                    result.LastArAuditNo = latest.ar ?? 0;
                    result.LastApAuditNo = latest.ap ?? 0;
                }

                // A non-zero exit is worded as warnings, while Success stays false.
                result.Message = process.ExitCode == 0
                    ? $"Sync completed successfully. Processed {result.ArPulled} AR Receipts, {result.ApPulled} AP Payments."
                    : $"Sync completed with warnings (Exit code {process.ExitCode}). Check log for details.";

                return result;
            }
            catch (Exception ex)
            {
                // Covers failures to start PowerShell, errors while reading or waiting, and
                // database errors from the audit-number query.
                _logger.LogError(ex, "Failed to execute payment pull from Sage Evolution.");
                result.Success = false;
                result.Message = "Error executing payment pull: " + ex.Message;
                result.OutputLog = ex.ToString();
                return result;
            }
        }

        /// <summary>
        /// Sets one row's marker to Y when the requested marker is Y or R in any case, and to N for
        /// anything else. For example, r becomes Y with status RECONCILED, and X becomes N with
        /// status PENDING. The marker must not be null. A POSTED row keeps status POSTED even
        /// though its marker still changes. Returns false when no row has that id.
        /// </summary>
        public async Task<bool> ToggleMarkerAsync(long id, string marker, string user)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var isReconciled = marker.ToUpperInvariant() == "Y" || marker.ToUpperInvariant() == "R";
            var newMarker = isReconciled ? "Y" : "N";
            var status = newMarker == "Y" ? "RECONCILED" : "PENDING";

            var sql = @"
                UPDATE evo_cashbook 
                SET marker = @Marker,
                    marker_changed_by = @User,
                    marker_changed_at = NOW(),
                    status = CASE WHEN status = 'POSTED' THEN 'POSTED' ELSE @Status END
                WHERE id = @Id;";

            // marker_changed_by and marker_changed_at record who made the change; a blank user is
            // stored as OPERATOR.
            var rows = await conn.ExecuteAsync(sql, new 
            { 
                Id = id, 
                Marker = newMarker, 
                User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user, 
                Status = status 
            });
            return rows > 0;
        }

        /// <summary>
        /// Batch form of ToggleMarkerAsync, with the same Y/R-to-Y and other-to-N mapping and the
        /// same POSTED protection. Dapper expands the list into one parameter per id for the IN
        /// clause. A null or empty list returns 0 without opening a connection. The returned count
        /// falls below ids.Count when ids repeat or do not exist.
        /// </summary>
        public async Task<int> BatchUpdateMarkerAsync(List<long> ids, string marker, string user)
        {
            if (ids == null || ids.Count == 0) return 0;

            using var conn = _dbConnectionFactory.CreateConnection();
            var isReconciled = marker.ToUpperInvariant() == "Y" || marker.ToUpperInvariant() == "R";
            var newMarker = isReconciled ? "Y" : "N";
            var status = newMarker == "Y" ? "RECONCILED" : "PENDING";

            var sql = @"
                UPDATE evo_cashbook 
                SET marker = @Marker,
                    marker_changed_by = @User,
                    marker_changed_at = NOW(),
                    status = CASE WHEN status = 'POSTED' THEN 'POSTED' ELSE @Status END
                WHERE id IN @Ids;";

            return await conn.ExecuteAsync(sql, new 
            { 
                Ids = ids, 
                Marker = newMarker, 
                User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user, 
                Status = status 
            });
        }

        /// <summary>
        /// Writes any status text, upper-cased, with no check against known values. Unlike the
        /// marker methods it can replace POSTED and leaves the marker unchanged, yet it still
        /// stamps marker_changed_by and marker_changed_at. The status must not be null.
        /// </summary>
        public async Task<bool> UpdateStatusAsync(long id, string status, string user)
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE evo_cashbook 
                SET status = @Status,
                    marker_changed_by = @User,
                    marker_changed_at = NOW()
                WHERE id = @Id;";

            var rows = await conn.ExecuteAsync(sql, new { Id = id, Status = status.ToUpperInvariant(), User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user });
            return rows > 0;
        }

        /// <summary>
        /// Batch form of UpdateStatusAsync. A null or empty list returns 0, and the result is the
        /// number of rows changed.
        /// </summary>
        public async Task<int> BatchUpdateStatusAsync(List<long> ids, string status, string user)
        {
            if (ids == null || ids.Count == 0) return 0;

            using var conn = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE evo_cashbook 
                SET status = @Status,
                    marker_changed_by = @User,
                    marker_changed_at = NOW()
                WHERE id IN @Ids;";

            return await conn.ExecuteAsync(sql, new { Ids = ids, Status = status.ToUpperInvariant(), User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user });
        }

        /// <summary>
        /// Sets the order and invoice references on one row. Other values are trimmed before
        /// storing, while blank inputs become NULL, so passing empty strings clears both fields.
        /// </summary>
        public async Task<bool> UpdateAllocationAsync(long id, string orderNo, string invoiceNumber, string user)
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE evo_cashbook 
                SET order_no = @OrderNo,
                    invoice_number = @InvoiceNumber,
                    marker_changed_by = @User,
                    marker_changed_at = NOW()
                WHERE id = @Id;";

            var rows = await conn.ExecuteAsync(sql, new
            {
                Id = id,
                OrderNo = string.IsNullOrWhiteSpace(orderNo) ? null : orderNo.Trim(),
                InvoiceNumber = string.IsNullOrWhiteSpace(invoiceNumber) ? null : invoiceNumber.Trim(),
                User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user.Trim()
            });

            return rows > 0;
        }

        /// <summary>
        /// Copies one cashbook row into unalltrans and marks it POSTED in a single transaction. The
        /// row is read with FOR UPDATE, so a concurrent post of the same id waits until this
        /// transaction ends and then sees the row as already posted. Early returns leave the using
        /// scope and dispose the uncommitted transaction, which rolls it back and releases the
        /// lock. The linked remittance is updated only after commit, outside the transaction.
        /// </summary>
        public async Task<PostResultDto> PostToUnalltransAsync(long id, string user)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, and every later query must share this
            // connection with the transaction.
            if (conn.State != ConnectionState.Open) conn.Open();
            using var tx = conn.BeginTransaction();

            // 1. Fetch cashbook item
            var item = await conn.QueryFirstOrDefaultAsync<EvoCashbookDto>(@"
                SELECT 
                    id AS Id,
                    evo_audit_no AS EvoAuditNo,
                    entry_type AS EntryType,
                    tx_date AS TxDate,
                    account_code AS AccountCode,
                    account_name AS AccountName,
                    reference AS Reference,
                    description AS Description,
                    amount AS Amount,
                    bank_account AS BankAccount,
                    order_no AS OrderNo,
                    invoice_number AS InvoiceNumber,
                    remittance_no AS RemittanceNo,
                    allocated_amount AS AllocatedAmount,
                    system_type AS SystemType,
                    marker AS Marker,
                    status AS Status,
                    unalltrans_autono AS UnalltransAutono
                FROM evo_cashbook 
                WHERE id = @Id
                FOR UPDATE;", new { Id = id }, tx);

            // A missing id is reported as a failed result rather than thrown.
            if (item == null)
            {
                return new PostResultDto
                {
                    Success = false,
                    Message = $"Transaction #{id} not found."
                };
            }

            // Either signal counts as posted. A POSTED status set through UpdateStatusAsync, even
            // with no unalltrans link, blocks a second insert, and so does an existing link.
            if (item.Status == "POSTED" || item.UnalltransAutono.HasValue)
            {
                return new PostResultDto
                {
                    Success = false,
                    Message = $"Transaction #{id} has already been posted to unalltrans (Autono #{item.UnalltransAutono}).",
                    UnalltransAutono = item.UnalltransAutono,
                    CashbookId = id
                };
            }

            // 2. Map values for unalltrans
            var isReceipt = item.EntryType.Equals("RECEIPT", StringComparison.OrdinalIgnoreCase);
            // Receipts post as DE with default system type 1, and everything else as CE with
            // default 2. A stored positive system_type overrides the default.
            var tranType = isReceipt ? "DE" : "CE";
            var defaultSystemType = isReceipt ? 1 : 2;
            var systemType = item.SystemType.HasValue && item.SystemType.Value > 0 ? item.SystemType.Value : defaultSystemType;

            // The amount goes to one side only: a receipt of 150.00 gives DebitAmount 0.00 and
            // CreditAmount 150.00, and a payment of 150.00 gives the reverse. Subtotal and
            // UnitPrice both carry the full amount, with QTY fixed at 1.
            var debitAmount = isReceipt ? 0.00m : item.Amount;
            var creditAmount = isReceipt ? item.Amount : 0.00m;

            // Match original document number and strings within Sage Evolution limits
            var tranNo = !string.IsNullOrWhiteSpace(item.Reference) ? item.Reference : 
                         (!string.IsNullOrWhiteSpace(item.OrderNo) ? item.OrderNo : item.EvoAuditNo.ToString());

            // The document number falls back from Reference to OrderNo to the audit number; for
            // example, a blank reference with order PO-17 gives PO-17. This value, the account,
            // the bank account and the user are each cut to their first 25 characters.
            if (tranNo.Length > 25) tranNo = tranNo.Substring(0, 25);

            // A null account code or bank account becomes an empty string rather than NULL.
            var account = (item.AccountCode ?? "").Trim();
            if (account.Length > 25) account = account.Substring(0, 25);

            var bankAccount = (item.BankAccount ?? "").Trim();
            if (bankAccount.Length > 25) bankAccount = bankAccount.Substring(0, 25);

            var tranUser = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user.Trim();
            if (tranUser.Length > 25) tranUser = tranUser.Substring(0, 25);

            // 3. Insert into unalltrans
            var insertSql = @"
                INSERT INTO unalltrans (
                    TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD,
                    DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT,
                    QTY, UNITPRICE, SYSTEMTYPE, TRANUSER,
                    SYSTEMDATE, CACCOUNT_EXPORT, BATCHNO_EXPORT, bankaccount
                ) VALUES (
                    @TranType, @TranNo, @Account, @TranDate, @TranPeriod,
                    @DebitAmount, @CreditAmount, @Subtotal, 0.00,
                    1.000, @UnitPrice, @SystemType, @TranUser,
                    CURRENT_DATE(), 'Y', @BatchNoExport, @BankAccount
                );
                SELECT LAST_INSERT_ID();";

            // The insert and SELECT LAST_INSERT_ID() run as one command on the transaction's
            // connection, so the scalar is the new unalltrans row's generated key. TRANPERIOD is
            // year times 100 plus month, so month 7 of year Y becomes Y*100+7, a six-digit value
            // that sorts in time order. BatchNoExport carries the audit number narrowed to int.
            var unalltransAutono = await conn.ExecuteScalarAsync<int>(insertSql, new
            {
                TranType = tranType,
                TranNo = tranNo,
                Account = account,
                TranDate = item.TxDate.Date,
                TranPeriod = item.TxDate.Year * 100 + item.TxDate.Month,
                DebitAmount = debitAmount,
                CreditAmount = creditAmount,
                Subtotal = item.Amount,
                UnitPrice = item.Amount,
                SystemType = systemType,
                TranUser = tranUser,
                BatchNoExport = (int)item.EvoAuditNo,
                BankAccount = bankAccount
            }, tx);

            // 4. Update cashbook item status to POSTED
            var updateSql = @"
                UPDATE evo_cashbook 
                SET status = 'POSTED',
                    marker = 'Y',
                    marker_changed_by = @User,
                    marker_changed_at = NOW(),
                    posted_to_unalltrans_at = NOW(),
                    unalltrans_autono = @UnalltransAutono
                WHERE id = @Id;";

            // Stores the unalltrans key on the cashbook row. This is the value the already-posted
            // check above reads on any later attempt.
            await conn.ExecuteAsync(updateSql, new
            {
                Id = id,
                User = tranUser,
                UnalltransAutono = unalltransAutono
            }, tx);

            // Commit makes the insert and the status change visible together. An exception before
            // this point leaves neither in place once the transaction is disposed.
            tx.Commit();

            // 5. Update subsremittance PAYMENT status if remittance is linked
            if (item.RemittanceNo.HasValue && item.RemittanceNo.Value > 0)
            {
                // A failure here is logged and swallowed, so the post still reports success with
                // the remittance left unchanged. COALESCE keeps an existing payment date and fills
                // a missing one with the transaction's day.
                try
                {
                    var remitSql = @"
                        UPDATE subsremittance 
                        SET PAYMENT = 'Y', 
                            PAYMENTDATE = COALESCE(PAYMENTDATE, @PaymentDate) 
                        WHERE AUTONO = @RemittanceNo;";
                        
                    await conn.ExecuteAsync(remitSql, new { RemittanceNo = item.RemittanceNo.Value, PaymentDate = item.TxDate.Date });
                    _logger.LogInformation("Marked subsremittance #{RemittanceNo} as Paid (PaymentDate {Date})", item.RemittanceNo.Value, item.TxDate.Date);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to update subsremittance payment status for Remittance #{RemittanceNo}", item.RemittanceNo.Value);
                }
            }

            _logger.LogInformation("Promoted cashbook #{Id} (Audit {Audit}) to unalltrans Autono #{Autono}", id, item.EvoAuditNo, unalltransAutono);

            return new PostResultDto
            {
                Success = true,
                Message = $"Successfully posted to unalltrans (Autono #{unalltransAutono}).",
                UnalltransAutono = unalltransAutono,
                CashbookId = id
            };
        }

        /// <summary>
        /// Posts each id in turn through PostToUnalltransAsync, each in its own transaction, so one
        /// failure does not undo earlier posts. Already-posted and missing ids count as failed,
        /// alongside thrown errors. Success is true when at least one post succeeded: three ids
        /// with one already posted give PostedCount 2, FailedCount 1 and Success true. A null or
        /// empty list returns at once with only a message set.
        /// </summary>
        public async Task<BatchPostResultDto> BatchPostToUnalltransAsync(List<long> ids, string user)
        {
            var result = new BatchPostResultDto();
            if (ids == null || ids.Count == 0)
            {
                result.Message = "No transaction IDs provided.";
                return result;
            }

            foreach (var id in ids)
            {
                try
                {
                    var postResult = await this.PostToUnalltransAsync(id, user);
                    if (postResult.Success && postResult.UnalltransAutono.HasValue)
                    {
                        result.PostedCount++;
                        result.PostedAutonos.Add(postResult.UnalltransAutono.Value);
                    }
                    else
                    {
                        result.FailedCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error posting transaction #{Id} to unalltrans", id);
                    result.FailedCount++;
                }
            }

            result.Success = result.PostedCount > 0;
            result.Message = $"Posted {result.PostedCount} transaction(s) to unalltrans." +
                             (result.FailedCount > 0 ? $" ({result.FailedCount} skipped or failed)" : "");
            return result;
        }

        /// <summary>
        /// Stores the given system type number as is, including zero or negative values, and stamps
        /// the changing user. A value of zero or below later makes PostToUnalltransAsync use its
        /// receipt or payment default. Returns false for an unknown id.
        /// </summary>
        public async Task<bool> UpdateSystemTypeAsync(long id, int systemType, string user)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var sql = @"
                UPDATE evo_cashbook 
                SET system_type = @SystemType,
                    marker_changed_by = @User,
                    marker_changed_at = NOW()
                WHERE id = @Id;";

            var rows = await conn.ExecuteAsync(sql, new { Id = id, SystemType = systemType, User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user.Trim() });
            return rows > 0;
        }

        /// <summary>
        /// Batch form of UpdateSystemTypeAsync. A null or empty list returns 0.
        /// </summary>
        public async Task<int> BatchUpdateSystemTypeAsync(List<long> ids, int systemType, string user)
        {
            if (ids == null || ids.Count == 0) return 0;
            using var conn = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE evo_cashbook 
                SET system_type = @SystemType,
                    marker_changed_by = @User,
                    marker_changed_at = NOW()
                WHERE id IN @Ids;";

            return await conn.ExecuteAsync(sql, new { Ids = ids, SystemType = systemType, User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user.Trim() });
        }

        /// <summary>
        /// Lists every system type ordered by number; these are the values stored in system_type.
        /// </summary>
        public async Task<IEnumerable<SystemTypeLookupDto>> GetSystemTypesAsync()
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            return await conn.QueryAsync<SystemTypeLookupDto>(@"
                SELECT SYSTEMNO AS SystemNo, DESCRIPTION AS Description, systemsection AS SystemSection 
                FROM systemtypes 
                ORDER BY SYSTEMNO ASC;");
        }

        /// <summary>
        /// Replaces the notes outright, and null clears them. Unlike most edits, it does not touch
        /// marker_changed_by or marker_changed_at.
        /// </summary>
        public async Task<bool> UpdateNotesAsync(long id, string notes)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var rows = await conn.ExecuteAsync(@"UPDATE evo_cashbook SET notes = @Notes WHERE id = @Id;", new { Id = id, Notes = notes });
            return rows > 0;
        }

        /// <summary>
        /// Removes the row permanently. No status check is made, so a POSTED row is removed too and
        /// its unalltrans entry is left as it is.
        /// </summary>
        public async Task<bool> DeleteTransactionAsync(long id)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var rows = await conn.ExecuteAsync(@"DELETE FROM evo_cashbook WHERE id = @Id;", new { Id = id });
            return rows > 0;
        }

        /// <summary>
        /// Changes the account on one row. A null code is stored as an empty string and a blank
        /// name as NULL. With a NULL name, GetTransactionsAsync shows the supplier, client or GL
        /// name matched by the code instead.
        /// </summary>
        public async Task<bool> UpdateAccountAsync(long id, string accountCode, string? accountName, string user)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            var sql = @"
                UPDATE evo_cashbook 
                SET account_code = @AccountCode,
                    account_name = @AccountName,
                    marker_changed_by = @User,
                    marker_changed_at = NOW()
                WHERE id = @Id;";
                
            var rows = await conn.ExecuteAsync(sql, new 
            { 
                Id = id, 
                AccountCode = (accountCode ?? "").Trim(),
                AccountName = string.IsNullOrWhiteSpace(accountName) ? null : accountName.Trim(),
                User = string.IsNullOrWhiteSpace(user) ? "OPERATOR" : user.Trim()
            });
            
            return rows > 0;
        }

        /// <summary>
        /// Gathers account choices. RECEIPT returns debtors then GL accounts, PAYMENT returns
        /// creditors then GL accounts, and any other value, including null, returns all three
        /// groups. The caps are 150 debtors, 150 creditors and 100 GL accounts. Each row carries
        /// the same control GL that GetTransactionsAsync derives for its type.
        /// </summary>
        public async Task<IEnumerable<AccountLookupDto>> GetAccountsAsync(string? entryType = null, string? search = null)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var list = new List<AccountLookupDto>();
            
            // A blank search becomes % and matches every code and name; otherwise ab becomes %ab%.
            var searchPattern = string.IsNullOrWhiteSpace(search) ? "%" : "%" + search.Trim() + "%";
            
            bool isReceipt = string.Equals(entryType, "RECEIPT", StringComparison.OrdinalIgnoreCase);
            bool isPayment = string.Equals(entryType, "PAYMENT", StringComparison.OrdinalIgnoreCase);

            try
            {
                // 1. Get Debtors (Clients)
                if (isReceipt || (!isReceipt && !isPayment))
                {
                    // Suspended clients are left out, and a NULL SUSPENDED counts as not
                    // suspended.
                    var debtors = await conn.QueryAsync<AccountLookupDto>(@"
                        SELECT 
                            TRIM(c.DEB_CODE) AS Code, 
                            TRIM(c.DEB_NAME) AS Name, 
                            'DEBTOR' AS Type,
                            '1230' AS LinkedGlCode,
                            'Debtors Control Account' AS LinkedGlName,
                            COALESCE(ct.DESCRIPTION, 'Clients') AS GroupName,
                            TRIM(ci.ACCOUNTING_CODE) AS MasterAccountingCode
                        FROM clients c
                        LEFT JOIN clients_info ci ON ci.DEB_CODE = c.DEB_CODE
                        LEFT JOIN clienttypes ct ON ct.NUMBER = ci.DEB_TYPE
                        WHERE COALESCE(c.SUSPENDED, 'N') != 'Y'
                          AND (c.DEB_CODE LIKE @Search OR c.DEB_NAME LIKE @Search)
                        ORDER BY c.DEB_NAME ASC
                        LIMIT 150;", new { Search = searchPattern });
                    list.AddRange(debtors);
                }

                // 2. Get Creditors (Suppliers)
                if (isPayment || (!isReceipt && !isPayment))
                {
                    // Only subtypes 0 and 2 are offered, and CRNUMBER 999999 is excluded.
                    var creditors = await conn.QueryAsync<AccountLookupDto>(@"
                        SELECT 
                            TRIM(s.CRNUMBER) AS Code, 
                            TRIM(s.CRNAME) AS Name, 
                            'CREDITOR' AS Type,
                            '2100' AS LinkedGlCode,
                            'Creditors Control Account' AS LinkedGlName,
                            COALESCE(sg.DESCRIPTION, 'Suppliers') AS GroupName,
                            TRIM(s.ACCOUNTING_CODE) AS MasterAccountingCode
                        FROM subgeneralinfo s
                        LEFT JOIN subgroup sg ON sg.AUTONO = s.GROUPNO
                        WHERE s.SUBTYPES IN (0, 2) AND s.CRNUMBER != '999999'
                          AND (s.CRNUMBER LIKE @Search OR s.CRNAME LIKE @Search)
                        ORDER BY s.CRNAME ASC
                        LIMIT 150;", new { Search = searchPattern });
                    list.AddRange(creditors);
                }

                // 3. Get General Ledger Accounts
                var glaccounts = await conn.QueryAsync<AccountLookupDto>(@"
                    SELECT 
                        TRIM(GLCODE) AS Code, 
                        TRIM(GLDESCRIPTION) AS Name, 
                        'GL' AS Type,
                        TRIM(GLCODE) AS LinkedGlCode,
                        TRIM(GLDESCRIPTION) AS LinkedGlName,
                        'General Ledger' AS GroupName,
                        NULL AS MasterAccountingCode
                    FROM glaccounts
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                      AND (GLCODE LIKE @Search OR GLDESCRIPTION LIKE @Search)
                    ORDER BY GLCODE ASC
                    LIMIT 100;", new { Search = searchPattern });
                // GL accounts are fetched for every entry type, and each one lists itself as its
                // own linked GL.
                list.AddRange(glaccounts);
            }
            catch (Exception ex)
            {
                // A query error is logged, and any groups loaded before it are still returned, so
                // the caller gets a partial or empty list instead of an exception.
                _logger.LogError(ex, "Error fetching accounts lookup");
            }
            
            return list;
        }

        /// <summary>
        /// Lists up to 200 remittances, newest AUTONO first. The optional supplier code, unpaid and
        /// search filters are combined with AND. NULL totals read as 0 and NULL flags read as N.
        /// </summary>
        public async Task<IEnumerable<RemittanceLookupDto>> GetRemittancesAsync(string? subcode = null, string? search = null, bool onlyUnpaid = false)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            var conditions = new List<string>();
            var parameters = new DynamicParameters();
            
            if (!string.IsNullOrWhiteSpace(subcode))
            {
                conditions.Add("sr.SUBCODE = @SubCode");
                parameters.Add("SubCode", subcode.Trim());
            }
            
            // Unpaid includes rows whose PAYMENT is NULL; a plain != 'Y' would drop them, because
            // comparisons with NULL are not true.
            if (onlyUnpaid)
            {
                conditions.Add("(sr.PAYMENT != 'Y' OR sr.PAYMENT IS NULL)");
            }
            
            // Search matches the remittance number as text, the supplier code or the joined
            // supplier name; for example, 77 matches AUTONO 1770.
            if (!string.IsNullOrWhiteSpace(search))
            {
                conditions.Add("(CAST(sr.AUTONO AS CHAR) LIKE @Search OR sr.SUBCODE LIKE @Search OR sgi.CRNAME LIKE @Search)");
                parameters.Add("Search", "%" + search.Trim() + "%");
            }
            
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
            
            var sql = @"
                SELECT 
                    sr.AUTONO AS AutoNo,
                    sr.SUBCODE AS SubCode,
                    sgi.CRNAME AS SubName,
                    sr.CREATEDATE AS CreateDate,
                    COALESCE(sr.COMPLETED, 'N') AS Completed,
                    COALESCE(sr.LOADSTOTAL, 0) AS LoadsTotal,
                    COALESCE(sr.DIESELTOTAL, 0) AS DieselTotal,
                    COALESCE(sr.MAINTENANCETOTAL, 0) AS MaintenanceTotal,
                    COALESCE(sr.PAYTOTAL, 0) AS PayTotal,
                    COALESCE(sr.PAYMENT, 'N') AS Payment,
                    sr.PAYMENTDATE AS PaymentDate
                FROM subsremittance sr
                LEFT JOIN subgeneralinfo sgi ON sgi.CRNUMBER = sr.SUBCODE
                " + whereClause + @"
                ORDER BY sr.AUTONO DESC
                LIMIT 200;";
                
            return await conn.QueryAsync<RemittanceLookupDto>(sql, parameters);
        }

        /// <summary>
        /// Inserts uploaded payment rows as new PAYMENT entries with marker N and status PENDING,
        /// giving each a fresh audit number above the current maximum. Rows with an amount of zero
        /// or below, or a blank account code, are skipped silently. Each insert and remittance
        /// update runs as its own statement with no surrounding transaction, so rows written before
        /// an exception stay in the table.
        /// </summary>
        public async Task<ImportPaymentsResultDto> ImportPaymentsAsync(ImportPaymentsRequest request, string user)
        {
            var result = new ImportPaymentsResultDto();
            if (request == null || request.Items == null || request.Items.Count == 0)
            {
                result.Message = "No payment records provided in import payload.";
                return result;
            }
            
            using var conn = _dbConnectionFactory.CreateConnection();
            
            // Generate unique audit numbers
            // We use max existing evo_audit_no or increment from a very high start number like 900000
            var maxAudit = await conn.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(evo_audit_no), 0) FROM evo_cashbook;");
            // Imported audit numbers start above 900000. A table whose highest audit number is 120
            // gives the first imported row 900001, while a highest of 900005 gives 900006.
            if (maxAudit < 900000) maxAudit = 900000;
            
            // Loads every supplier number and name once, to fill blank account names. Keys compare
            // without regard to case, and ToDictionary throws if two supplier numbers are equal
            // under that comparison.
            var suppliers = (await conn.QueryAsync(@"SELECT CRNUMBER, CRNAME FROM subgeneralinfo;"))
                .ToDictionary(x => (string)x.CRNUMBER, x => (string)x.CRNAME, StringComparer.OrdinalIgnoreCase);
                
            int count = 0;
            decimal totalAmt = 0;
            int linkedRemits = 0;
            var createdIds = new List<long>();
            
            // Insert each row
            foreach (var item in request.Items)
            {
                // Rows are skipped before an audit number is taken, so skipping leaves no gaps in
                // the sequence.
                if (item.Amount <= 0) continue;
                if (string.IsNullOrWhiteSpace(item.AccountCode)) continue;
                
                var accCode = item.AccountCode.Trim();
                var accName = item.AccountName ?? "";
                
                if (string.IsNullOrWhiteSpace(accName) && suppliers.TryGetValue(accCode, out var supName))
                {
                    accName = supName;
                }
                
                // The pre-increment takes the next number and advances the counter in one step.
                var newAuditNo = ++maxAudit;
                var remitNo = item.RemittanceNo;
                
                // Validate remittance exists if specified
                if (remitNo.HasValue && remitNo.Value > 0)
                {
                    // A remittance number that exists is counted as linked. When
                    // MarkRemittanceAsPaid is set, it is also marked paid with the payment's day,
                    // keeping any earlier payment date.
                    var remitExists = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM subsremittance WHERE AUTONO = @RemitNo;", new { RemitNo = remitNo.Value });
                    if (remitExists > 0)
                    {
                        linkedRemits++;
                        if (request.MarkRemittanceAsPaid)
                        {
                            await conn.ExecuteAsync(@"
                                UPDATE subsremittance 
                                SET PAYMENT = 'Y', 
                                    PAYMENTDATE = COALESCE(PAYMENTDATE, @PayDate) 
                                WHERE AUTONO = @RemitNo;", new { RemitNo = remitNo.Value, PayDate = item.TxDate.Date });
                        }
                    }
                    else
                    {
                        remitNo = null; // Detach if doesn't exist
                    }
                }
                
                // The bank account comes from the row's own value, then the request's
                // TargetBankAccount, and otherwise NULL.
                var bankAcc = !string.IsNullOrWhiteSpace(item.BankAccount) ? item.BankAccount.Trim() : 
                              (!string.IsNullOrWhiteSpace(request.TargetBankAccount) ? request.TargetBankAccount.Trim() : null);

                var insertSql = @"
                    INSERT INTO evo_cashbook (
                        evo_audit_no, entry_type, tx_date, account_code, account_name,
                        reference, description, amount, bank_account, order_no,
                        invoice_number, remittance_no, system_type, marker, status,
                        pulled_at, notes
                    ) VALUES (
                        @EvoAuditNo, 'PAYMENT', @TxDate, @AccountCode, @AccountName,
                        @Reference, @Description, @Amount, @BankAccount, @OrderNo,
                        @InvoiceNumber, @RemittanceNo, @SystemType, 'N', 'PENDING',
                        NOW(), @Notes
                    );
                    SELECT LAST_INSERT_ID();";

                // Missing fields get defaults. When remittance n is linked, Reference becomes
                // REMIT #n and OrderNo becomes n. Description names the account code, SystemType
                // defaults to 2, and Notes name the importing user. Only a null Reference,
                // Description, OrderNo or Notes is replaced; an empty string is kept.
                var createdId = await conn.ExecuteScalarAsync<long>(insertSql, new
                {
                    EvoAuditNo = newAuditNo,
                    TxDate = item.TxDate.Date,
                    AccountCode = accCode,
                    AccountName = accName,
                    Reference = item.Reference ?? (remitNo.HasValue ? $"REMIT #{remitNo.Value}" : null),
                    Description = item.Description ?? $"Imported supplier payment: {accCode}",
                    Amount = item.Amount,
                    BankAccount = bankAcc,
                    OrderNo = item.OrderNo ?? (remitNo.HasValue ? remitNo.Value.ToString() : null),
                    InvoiceNumber = item.InvoiceNumber,
                    RemittanceNo = remitNo,
                    SystemType = item.SystemType.HasValue && item.SystemType.Value > 0 ? item.SystemType.Value : 2,
                    Notes = item.Notes ?? ("Imported from Excel by " + user)
                });

                createdIds.Add(createdId);
                count++;
                totalAmt += item.Amount;
            }

            // Success is true even when every row was skipped; ImportedCount then reads 0.
            // TotalAmount sums only the inserted amounts, and the message formats it with two
            // decimals using the current culture's separators.
            result.Success = true;
            result.ImportedCount = count;
            result.TotalAmount = totalAmt;
            result.LinkedRemittancesCount = linkedRemits;
            result.CreatedIds = createdIds;
            result.Message = $"Successfully imported {count} payment(s) totalling R {totalAmt:N2} ({linkedRemits} linked to remittances).";
            
            return result;
        }

        /// <summary>
        /// Sets or clears a row's remittance link and appends a timestamped note naming the user.
        /// With markAsPaid and a positive remittance number, the remittance is marked paid with the
        /// cashbook row's day, but only when that row exists. The remittance number itself is not
        /// checked for existence here. Passing null stores NULL, which removes the link. Returns
        /// false for an unknown id.
        /// </summary>
        public async Task<bool> LinkRemittanceAsync(long id, int? remittanceNo, bool markAsPaid, string user)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            DateTime? txDate = null;
            if (remittanceNo.HasValue && remittanceNo.Value > 0)
            {
                // The row is read as dynamic, and its tx_date is converted to DateTime? when
                // assigned below.
                var cashbook = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT tx_date, amount FROM evo_cashbook WHERE id = @Id;", new { Id = id });
                if (cashbook != null)
                {
                    txDate = cashbook.tx_date;
                }
                
                // No paid update happens when the cashbook row is missing, because txDate stays
                // null.
                if (markAsPaid && txDate.HasValue)
                {
                    await conn.ExecuteAsync(@"
                        UPDATE subsremittance 
                        SET PAYMENT = 'Y', 
                            PAYMENTDATE = COALESCE(PAYMENTDATE, @PayDate) 
                        WHERE AUTONO = @RemitNo;", new { RemitNo = remittanceNo.Value, PayDate = txDate.Value.Date });
                }
            }
            
            // CONCAT appends to the existing notes, and COALESCE gives NULL notes an empty start
            // so the first link still produces text.
            var sql = @"
                UPDATE evo_cashbook 
                SET remittance_no = @RemittanceNo,
                    notes = CONCAT(COALESCE(notes, ''), ' [Remittance linked by ', @User, ' at ', NOW(), ']')
                WHERE id = @Id;";
                
            var rows = await conn.ExecuteAsync(sql, new { Id = id, RemittanceNo = remittanceNo, User = user });
            return rows > 0;
        }
    }
}
