/*
 * Serves an authorized HTTP API for per-depot import field mappings stored in whichever
 * import-setup table the current database schema contains. Each handler that reads or writes that
 * table first calls ResolveImportSetupTableNameAsync, then reads INFORMATION_SCHEMA.COLUMNS to
 * choose between alternative column spellings. Each chosen name passes through QuoteSafeTable or
 * QuoteSafeColumn before it is spliced into SQL, while depot numbers and field values travel as
 * Dapper parameters. Saves and copies replace a depot's rows with a delete followed by inserts
 * inside one transaction, then write an audit entry after the commit. Exceptions inside each
 * handler's try block come back as a 500 carrying the exception message.
 */
using Dapper;
using System.Data;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The class-level [Authorize] applies to every action here, so each endpoint requires an
    /// authenticated user.
    /// </summary>
    [ApiController]
    [Route("api/washbay-import-setup")]
    [Authorize]
    public class WashbayImportSetupController : ControllerBase
    {
        /// <summary>
        /// Each handler creates its own connection from this factory and disposes it through a
        /// using declaration.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives one entry after each successful save or copy, and only once that operation's
        /// transaction has committed.
        /// </summary>
        private readonly IAuditService _auditService;

        /// <summary>
        /// Admits 1 to 64 ASCII letters, digits or underscores, so an identifier can hold no
        /// backtick, space or semicolon; "wb_importsetup" matches, "wb importsetup" does not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SafeIdentifierRegex = new System.Text.RegularExpressions.Regex("^[A-Za-z0-9_]{1,64}$", System.Text.RegularExpressions.RegexOptions.Compiled);
        
        /// <summary>
        /// Holds the same seven names as the candidate list in ResolveImportSetupTableNameAsync, so
        /// any name that method returns passes QuoteSafeTable; a candidate added there must also be
        /// added here, or QuoteSafeTable throws and the handler returns 500. Matching ignores case.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> AllowedTables = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { 
            "washbay_importsetup", 
            "washbayimportsetup", 
            "washbays_importsetup", 
            "washbay_import_setup", 
            "washbaysimportsetup", 
            "washbay_setup_import", 
            "wb_importsetup" 
        };
        
        /// <summary>
        /// Lists every column name a handler may splice into SQL, including both spellings of the
        /// depot, key, format and char-end columns; a name missing here makes QuoteSafeColumn throw
        /// and the calling handler return 500.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> AllowedColumns = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "AUTONO", "ID", "DEPOTNO", "DEPOTCODE", "SORTORDER", "COLNO", "FIELDNAME", "FIELDTYPE", 
            "FORMATDISPLAY", "DISPLAYFORMAT", "STARTCOPY", "ENDCOPY", "CHAREND", "CHARACTERENDING"
        };

        // Strictly pre-validated identifier check to make the helper inherently safe
        private static string QuoteSafeTable(string tableName)
        {
            // Null becomes empty, which fails the regex's one-character minimum and throws.
            // Whitespace is trimmed before both checks, so " wb_importsetup " yields
            // `wb_importsetup`.
            string cleanName = (tableName ?? string.Empty).Trim();
            if (!SafeIdentifierRegex.IsMatch(cleanName) || !AllowedTables.Contains(cleanName))
            {
                throw new InvalidOperationException("Disallowed SQL table identifier: " + cleanName);
            }
            // The backticks keep the caller's casing, not the allowlist's.
            return $"`{cleanName}`";
        }

        /// <summary>
        /// Applies the same two checks as QuoteSafeTable, using AllowedColumns: "sortorder" returns
        /// `sortorder`, while "NOTES" throws InvalidOperationException, which the calling handler's
        /// catch reports as a 500.
        /// </summary>
        private static string QuoteSafeColumn(string columnName)
        {
            string cleanName = (columnName ?? string.Empty).Trim();
            if (!SafeIdentifierRegex.IsMatch(cleanName) || !AllowedColumns.Contains(cleanName))
            {
                throw new InvalidOperationException("Disallowed SQL column identifier: " + cleanName);
            }
            return $"`{cleanName}`";
        }

        public WashbayImportSetupController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// The audit user code comes from the Name claim, else the Email claim, trimmed and
        /// upper-cased, else "SYSTEM". The display name comes from the Name claim or Identity.Name,
        /// trimmed, else "System". For example, a Name claim of " abc " gives ("ABC", "abc").
        /// </summary>
        private (string UserCode, string UserName) GetCurrentUserInfo()
        {
            string userCode = "SYSTEM";
            string userName = "System";
            if (User.FindFirst(ClaimTypes.Name)?.Value is string codeClaim && !string.IsNullOrWhiteSpace(codeClaim)) userCode = codeClaim.Trim().ToUpper();
            else if (User.FindFirst(ClaimTypes.Email)?.Value is string emailClaim && !string.IsNullOrWhiteSpace(emailClaim)) userCode = emailClaim.Trim().ToUpper();
            if ((User.FindFirst(ClaimTypes.Name)?.Value ?? User.Identity?.Name) is string nameClaim && !string.IsNullOrWhiteSpace(nameClaim)) userName = nameClaim.Trim();
            return (userCode, userName);
        }

        /// <summary>
        /// Reports current-schema tables whose names contain "import" or "wash", the washbaytrans
        /// columns in ordinal order, and the table name ResolveImportSetupTableNameAsync would pick
        /// for the other endpoints.
        /// </summary>
        [HttpGet("schema-info")]
        public async Task<IActionResult> GetSchemaInfo()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var tables = await connection.QueryAsync<string>(
                    @"SELECT TABLE_NAME 
                      FROM INFORMATION_SCHEMA.TABLES 
                      WHERE TABLE_SCHEMA = DATABASE() 
                        AND (TABLE_NAME LIKE '%import%' OR TABLE_NAME LIKE '%wash%');"
                );

                var washbayTransCols = await connection.QueryAsync<object>(
                    @"SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE, COLUMN_COMMENT 
                      FROM INFORMATION_SCHEMA.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'washbaytrans'
                      ORDER BY ORDINAL_POSITION ASC;"
                );

                string? resolvedTable = await ResolveImportSetupTableNameAsync(connection);
                return Ok(new { AvailableTables = tables, ResolvedTableName = resolvedTable, WashbayTransColumns = washbayTransCols });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error inspecting database schema", Error = ex.Message });
            }
        }

        /// <summary>
        /// Returns every washbay_depots row ordered by name, then by code, and reports a null
        /// SUSPENDED value as 'N'.
        /// </summary>
        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var depots = await connection.QueryAsync<object>(
                    @"
                    SELECT 
                        DEPOTCODE AS DepotCode, 
                        DEPOTNAME AS DepotName,
                        COALESCE(SUSPENDED, 'N') AS Suspended,
                        PASTELINVITEM AS PastelInvItem
                    FROM washbay_depots
                    ORDER BY DEPOTNAME ASC, DEPOTCODE ASC;"
                );
                return Ok(depots);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to retrieve depots", Error = ex.Message });
            }
        }

        /// <summary>
        /// Lists washbaytrans columns for the current schema. When the query finds none, as when
        /// that table is absent, it returns a fixed list of eighteen columns with the same four
        /// property names, so callers get one shape either way.
        /// </summary>
        [HttpGet("fields")]
        public async Task<IActionResult> GetWashbayTransFields()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var columns = await connection.QueryAsync<object>(
                    @"
                    SELECT 
                        COLUMN_NAME AS ColumnName,
                        DATA_TYPE AS DataType,
                        COLUMN_TYPE AS ColumnType,
                        IS_NULLABLE AS IsNullable
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'washbaytrans'
                    ORDER BY ORDINAL_POSITION ASC;"
                );

                // Materialized once, so the emptiness test and the response use the same rows.
                var columnList = columns.ToList();
                if (!columnList.Any())
                {
                    // Fallback for standard WashBay trans columns
                    var fallbackCols = new[]
                    {
                        new { ColumnName = "ORDERNO", DataType = "int", ColumnType = "int", IsNullable = "NO" },
                        new { ColumnName = "DEPOTCODE", DataType = "int", ColumnType = "int", IsNullable = "YES" },
                        new { ColumnName = "TRANSDATE", DataType = "datetime", ColumnType = "datetime", IsNullable = "YES" },
                        new { ColumnName = "DOCKET", DataType = "varchar", ColumnType = "varchar(50)", IsNullable = "YES" },
                        new { ColumnName = "SUBCODE", DataType = "varchar", ColumnType = "varchar(20)", IsNullable = "YES" },
                        new { ColumnName = "HORSEREGNO", DataType = "varchar", ColumnType = "varchar(20)", IsNullable = "YES" },
                        new { ColumnName = "FLEETNO", DataType = "varchar", ColumnType = "varchar(20)", IsNullable = "YES" },
                        new { ColumnName = "WASHTYPE", DataType = "int", ColumnType = "int", IsNullable = "YES" },
                        new { ColumnName = "QTY", DataType = "decimal", ColumnType = "decimal(10,2)", IsNullable = "YES" },
                        new { ColumnName = "UNITPRICE", DataType = "decimal", ColumnType = "decimal(10,2)", IsNullable = "YES" },
                        new { ColumnName = "AMOUNT", DataType = "decimal", ColumnType = "decimal(10,2)", IsNullable = "YES" },
                        new { ColumnName = "VATAMOUNT", DataType = "decimal", ColumnType = "decimal(10,2)", IsNullable = "YES" },
                        new { ColumnName = "SUBTOTAL", DataType = "decimal", ColumnType = "decimal(10,2)", IsNullable = "YES" },
                        new { ColumnName = "SUPPLIERCODE", DataType = "varchar", ColumnType = "varchar(20)", IsNullable = "YES" },
                        new { ColumnName = "SINVNO", DataType = "varchar", ColumnType = "varchar(50)", IsNullable = "YES" },
                        new { ColumnName = "COSTGROUP", DataType = "varchar", ColumnType = "varchar(20)", IsNullable = "YES" },
                        new { ColumnName = "DRVNAME", DataType = "varchar", ColumnType = "varchar(100)", IsNullable = "YES" },
                        new { ColumnName = "REASON", DataType = "varchar", ColumnType = "varchar(255)", IsNullable = "YES" }
                    };
                    return Ok(fallbackCols);
                }

                return Ok(columnList);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to retrieve washbaytrans fields", Error = ex.Message });
            }
        }

        /// <summary>
        /// Returns one depot's mappings ordered by SortOrder, then ColNo; the int route constraint
        /// rejects non-numeric depot values before this method runs.
        /// </summary>
        [HttpGet("{depotNo:int}")]
        public async Task<IActionResult> GetImportSetup(int depotNo)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string? tableName = await ResolveImportSetupTableNameAsync(connection);
                
                // A null or empty table name yields an empty list instead of a query against no
                // table.
                if (string.IsNullOrEmpty(tableName))
                {
                    return Ok(new List<WashbayImportFieldDto>());
                }

                // The resolved table's column names are upper-cased into colSet so that the checks
                // below match however the schema spells them.
                var tableSchemaCols = await connection.QueryAsync<string>(
                    @"SELECT COLUMN_NAME 
                      FROM INFORMATION_SCHEMA.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TableName;",
                    new { TableName = tableName }
                );
                var colSet = tableSchemaCols.Select(c => c.ToUpperInvariant()).ToHashSet();

                // Securely resolve and sanitize identifiers from schema registry
                string safeTable = QuoteSafeTable(tableName);
                // Each alternative prefers the first spelling present. A table with DEPOTCODE but
                // no DEPOTNO filters on `DEPOTCODE`; with neither, `DEPOTNO` is still used and the
                // database's unknown-column error comes back as a 500.
                string safeDepotCol = QuoteSafeColumn(colSet.Contains("DEPOTNO") ? "DEPOTNO" : colSet.Contains("DEPOTCODE") ? "DEPOTCODE" : "DEPOTNO");
                string safeAutoNo = QuoteSafeColumn(colSet.Contains("AUTONO") ? "AUTONO" : colSet.Contains("ID") ? "ID" : "AUTONO");
                // SORTORDER, COLNO, FIELDNAME and FIELDTYPE have no alternative spelling and are
                // used whether or not colSet lists them.
                string safeSortOrder = QuoteSafeColumn("SORTORDER");
                string safeColNo = QuoteSafeColumn("COLNO");
                string safeFieldName = QuoteSafeColumn("FIELDNAME");
                string safeFieldType = QuoteSafeColumn("FIELDTYPE");
                string safeFormat = QuoteSafeColumn(colSet.Contains("FORMATDISPLAY") ? "FORMATDISPLAY" : colSet.Contains("DISPLAYFORMAT") ? "DISPLAYFORMAT" : "FORMATDISPLAY");
                // Optional columns missing from the table become literals, so COALESCE(0, 0) gives
                // StartCopy 0 and COALESCE('', '') gives CharEnd "" instead of failing the query.
                string safeStartCopy = colSet.Contains("STARTCOPY") ? QuoteSafeColumn("STARTCOPY") : "0";
                string safeEndCopy = colSet.Contains("ENDCOPY") ? QuoteSafeColumn("ENDCOPY") : "0";
                string safeCharEnd = colSet.Contains("CHAREND") ? QuoteSafeColumn("CHAREND") : colSet.Contains("CHARACTERENDING") ? QuoteSafeColumn("CHARACTERENDING") : "''";

                // With AUTONO, DEPOTCODE, DISPLAYFORMAT and no copy columns this reads SELECT
                // `AUTONO` AS AutoNo, `DEPOTCODE` AS DepotNo, ..., `DISPLAYFORMAT` AS
                // DisplayFormat, COALESCE(0, 0) AS StartCopy ... WHERE `DEPOTCODE` = @DepotNo.
                // Dapper fills WashbayImportFieldDto by matching these aliases. A null FIELDTYPE
                // reads as "String", while a null display format stays null.
                string sql = $@"
                    SELECT 
                        {(colSet.Contains("AUTONO") || colSet.Contains("ID") ? $"{safeAutoNo} AS AutoNo," : "NULL AS AutoNo,")}
                        {safeDepotCol} AS DepotNo,
                        {safeSortOrder} AS SortOrder,
                        {safeColNo} AS ColNo,
                        {safeFieldName} AS FieldName,
                        COALESCE({safeFieldType}, 'String') AS FieldType,
                        {safeFormat} AS DisplayFormat,
                        COALESCE({safeStartCopy}, 0) AS StartCopy,
                        COALESCE({safeEndCopy}, 0) AS EndCopy,
                        COALESCE({safeCharEnd}, '') AS CharEnd
                    FROM {safeTable}
                    WHERE {safeDepotCol} = @DepotNo
                    ORDER BY {safeSortOrder} ASC, {safeColNo} ASC;";

                var items = await connection.QueryAsync<WashbayImportFieldDto>(sql, new { DepotNo = depotNo });
                return Ok(items.ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = $"Failed to retrieve import setup for depot #{depotNo}: {ex.Message}" });
            }
        }

        /// <summary>
        /// Replaces all mappings of one depot with the posted list. The route number wins when
        /// positive, otherwise the body's DepotNo is used: route 0 with body 7 saves depot 7, and
        /// route 3 with body 7 saves depot 3. If both are non-positive, the result is 400.
        /// </summary>
        [HttpPost("{depotNo:int}")]
        public async Task<IActionResult> SaveImportSetup(int depotNo, [FromBody] SaveWashbayImportSetupRequest request)
        {
            if (depotNo <= 0 && request.DepotNo <= 0)
            {
                return BadRequest(new { Message = "A valid Depot Number is required." });
            }

            int targetDepotNo = depotNo > 0 ? depotNo : request.DepotNo;

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string? resolvedTable = await ResolveImportSetupTableNameAsync(connection);
                if (string.IsNullOrEmpty(resolvedTable))
                {
                    // Unlike the read endpoint, an empty name here falls back to this table so the
                    // save still has a target.
                    resolvedTable = "washbay_importsetup"; // Fallback default
                }

                var tableSchemaCols = await connection.QueryAsync<string>(
                    @"SELECT COLUMN_NAME 
                      FROM INFORMATION_SCHEMA.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TableName;",
                    new { TableName = resolvedTable }
                );
                // The same column discovery as GetImportSetup; the chosen names decide both the
                // DELETE filter and the INSERT column list.
                var colSet = tableSchemaCols.Select(c => c.ToUpperInvariant()).ToHashSet();

                // Securely resolve and sanitize identifiers from schema registry
                string safeTable = QuoteSafeTable(resolvedTable);
                string safeDepotCol = QuoteSafeColumn(colSet.Contains("DEPOTNO") ? "DEPOTNO" : colSet.Contains("DEPOTCODE") ? "DEPOTCODE" : "DEPOTNO");
                string safeSortOrder = QuoteSafeColumn("SORTORDER");
                string safeColNo = QuoteSafeColumn("COLNO");
                string safeFieldName = QuoteSafeColumn("FIELDNAME");
                string safeFieldType = QuoteSafeColumn("FIELDTYPE");
                string safeFormat = QuoteSafeColumn(colSet.Contains("FORMATDISPLAY") ? "FORMATDISPLAY" : colSet.Contains("DISPLAYFORMAT") ? "DISPLAYFORMAT" : "FORMATDISPLAY");
                // These flags decide which optional columns the INSERT names; absent ones are left
                // out of the statement instead of being written as literals.
                bool hasStartCopy = colSet.Contains("STARTCOPY");
                bool hasEndCopy = colSet.Contains("ENDCOPY");
                bool hasCharEnd = colSet.Contains("CHAREND") || colSet.Contains("CHARACTERENDING");
                // This is computed even when hasCharEnd is false; CHARACTERENDING is in
                // AllowedColumns, so the call does not throw, and the value is used only when
                // hasCharEnd is true.
                string safeCharEndCol = QuoteSafeColumn(colSet.Contains("CHAREND") ? "CHAREND" : "CHARACTERENDING");

                // Ensure connection is open before starting transaction
                if (connection.State != ConnectionState.Open)
                {
                    // Dapper opens and closes a closed connection around each query itself, so the
                    // connection may still be closed here; BeginTransaction needs it open, and
                    // every command below must pass the transaction in order to run inside it.
                    connection.Open();
                }

                // The delete and the inserts share this transaction, so a failed insert also
                // undoes the delete and the depot keeps its previous rows.
                using var transaction = connection.BeginTransaction();
                try
                {
                    // 1. Delete existing mappings for this depot
                    string deleteSql = $"DELETE FROM {safeTable} WHERE {safeDepotCol} = @DepotNo;";
                    // Runs even when Mappings is null or empty, so posting an empty list clears
                    // the depot's setup.
                    await connection.ExecuteAsync(deleteSql, new { DepotNo = targetDepotNo }, transaction);

                    // 2. Insert new mappings
                    if (request.Mappings != null && request.Mappings.Any())
                    {
                        // The two lists stay index-aligned, with each optional column paired to
                        // its parameter. With STARTCOPY and CHAREND but no ENDCOPY, the statement
                        // is INSERT INTO t (`DEPOTNO`, `SORTORDER`, `COLNO`, `FIELDNAME`,
                        // `FIELDTYPE`, `FORMATDISPLAY`, `STARTCOPY`, `CHAREND`) VALUES (@DepotNo,
                        // @SortOrder, @ColNo, @FieldName, @FieldType, @DisplayFormat, @StartCopy,
                        // @CharEnd).
                        var columns = new List<string> { safeDepotCol, safeSortOrder, safeColNo, safeFieldName, safeFieldType, safeFormat };
                        var paramNames = new List<string> { "@DepotNo", "@SortOrder", "@ColNo", "@FieldName", "@FieldType", "@DisplayFormat" };

                        if (hasStartCopy)
                        {
                            columns.Add(QuoteSafeColumn("STARTCOPY"));
                            paramNames.Add("@StartCopy");
                        }
                        if (hasEndCopy)
                        {
                            columns.Add(QuoteSafeColumn("ENDCOPY"));
                            paramNames.Add("@EndCopy");
                        }
                        if (hasCharEnd)
                        {
                            columns.Add(safeCharEndCol);
                            paramNames.Add("@CharEnd");
                        }

                        // Built once per request and reused for every mapping; only the parameter
                        // values vary between executions.
                        string insertSql = $@"
                            INSERT INTO {safeTable} ({string.Join(", ", columns)})
                            VALUES ({string.Join(", ", paramNames)});";

                        // Runs one INSERT per mapping in posted order, and duplicates are inserted
                        // as given. Each row takes targetDepotNo, not the mapping's own DepotNo.
                        // Texts are trimmed, a null FieldType is stored as "String", and other
                        // null texts are stored as empty. StartCopy, EndCopy and CharEnd go unused
                        // when the statement does not name them.
                        foreach (var mapping in request.Mappings)
                        {
                            await connection.ExecuteAsync(insertSql, new
                            {
                                DepotNo = targetDepotNo,
                                SortOrder = mapping.SortOrder,
                                ColNo = mapping.ColNo,
                                FieldName = mapping.FieldName?.Trim() ?? string.Empty,
                                FieldType = mapping.FieldType?.Trim() ?? "String",
                                DisplayFormat = mapping.DisplayFormat?.Trim() ?? string.Empty,
                                StartCopy = mapping.StartCopy,
                                EndCopy = mapping.EndCopy,
                                CharEnd = mapping.CharEnd?.Trim() ?? string.Empty
                            }, transaction);
                        }
                    }

                    // The audit entry below is written only after this commit succeeds.
                    transaction.Commit();

                    // Audit
                    var (userCode, userName) = GetCurrentUserInfo();
                    // Logs the resolved table, the depot number as text, no old value and the
                    // posted mappings as the new value; the count reads 0 when Mappings is null.
                    await _auditService.LogAsync(
                        resolvedTable, targetDepotNo.ToString(), "SAVE_WASHBAY_IMPORT_SETUP", HttpContext,
                        null, request.Mappings,
                        $"Saved {request.Mappings?.Count ?? 0} field mapping(s) for WashBay Depot #{targetDepotNo}",
                        userCode, userName
                    );

                    return Ok(new { Success = true, Message = $"Import setup for Depot #{targetDepotNo} saved successfully." });
                }
                catch
                {
                    // Undoes the delete and any inserts already made, then rethrows so that the
                    // outer catch returns the 500 with the message.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error saving import setup: " + ex.Message });
            }
        }

        /// <summary>
        /// Overwrites the target depot's mappings with a copy of the source depot's rows. Both
        /// depot numbers must be positive.
        /// </summary>
        [HttpPost("copy")]
        public async Task<IActionResult> CopyImportSetup([FromBody] CopyWashbayImportSetupRequest request)
        {
            if (request.SourceDepotNo <= 0 || request.TargetDepotNo <= 0)
            {
                return BadRequest(new { Message = "Both Source Depot and Target Depot are required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                string? resolvedTable = await ResolveImportSetupTableNameAsync(connection);
                if (string.IsNullOrEmpty(resolvedTable))
                {
                    // A copy needs existing rows to read, so an empty name is a 400 here instead
                    // of a fallback table.
                    return BadRequest(new { Message = "Import setup table not found." });
                }

                var tableSchemaCols = await connection.QueryAsync<string>(
                    @"SELECT COLUMN_NAME 
                      FROM INFORMATION_SCHEMA.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TableName;",
                    new { TableName = resolvedTable }
                );
                var tableCols = tableSchemaCols.Select(c => c.ToUpperInvariant()).ToHashSet();

                // Securely resolve and sanitize identifiers from schema registry
                string safeTable = QuoteSafeTable(resolvedTable);
                // These picks follow the same spelling rules as GetImportSetup, with missing
                // optional columns again read as literal 0 or ''.
                string safeDepotCol = QuoteSafeColumn(tableCols.Contains("DEPOTNO") ? "DEPOTNO" : tableCols.Contains("DEPOTCODE") ? "DEPOTCODE" : "DEPOTNO");
                string safeSortOrder = QuoteSafeColumn("SORTORDER");
                string safeColNo = QuoteSafeColumn("COLNO");
                string safeFieldName = QuoteSafeColumn("FIELDNAME");
                string safeFieldType = QuoteSafeColumn("FIELDTYPE");
                string safeFormat = QuoteSafeColumn(tableCols.Contains("FORMATDISPLAY") ? "FORMATDISPLAY" : tableCols.Contains("DISPLAYFORMAT") ? "DISPLAYFORMAT" : "FORMATDISPLAY");
                string safeStartCopy = tableCols.Contains("STARTCOPY") ? QuoteSafeColumn("STARTCOPY") : "0";
                string safeEndCopy = tableCols.Contains("ENDCOPY") ? QuoteSafeColumn("ENDCOPY") : "0";
                string safeCharEnd = tableCols.Contains("CHAREND") ? QuoteSafeColumn("CHAREND") : tableCols.Contains("CHARACTERENDING") ? QuoteSafeColumn("CHARACTERENDING") : "''";

                // 1. Read source configuration
                string selectSql = $@"
                    SELECT 
                        {safeSortOrder} AS SortOrder,
                        {safeColNo} AS ColNo,
                        {safeFieldName} AS FieldName,
                        COALESCE({safeFieldType}, 'String') AS FieldType,
                        {safeFormat} AS DisplayFormat,
                        COALESCE({safeStartCopy}, 0) AS StartCopy,
                        COALESCE({safeEndCopy}, 0) AS EndCopy,
                        COALESCE({safeCharEnd}, '') AS CharEnd
                    FROM {safeTable}
                    WHERE {safeDepotCol} = @SourceDepotNo
                    ORDER BY {safeSortOrder} ASC, {safeColNo} ASC;";

                // Source rows are read into memory before the transaction starts. Copying a depot
                // onto itself therefore deletes and re-inserts the same rows instead of losing
                // them. AutoNo and DepotNo are not selected and keep their DTO defaults.
                var sourceItems = await connection.QueryAsync<WashbayImportFieldDto>(selectSql, new { SourceDepotNo = request.SourceDepotNo });
                var sourceItemsList = sourceItems.ToList();
                // An empty source returns 400 before any delete, leaving the target's rows
                // untouched.
                if (!sourceItemsList.Any())
                {
                    return BadRequest(new { Message = $"No import configuration found for Source Depot #{request.SourceDepotNo} to copy." });
                }

                // Ensure connection is open before starting transaction
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // As in SaveImportSetup, the delete and all inserts commit or roll back together.
                using var transaction = connection.BeginTransaction();
                try
                {
                    // 2. Delete existing mappings for target depot
                    string deleteSql = $"DELETE FROM {safeTable} WHERE {safeDepotCol} = @TargetDepotNo;";
                    await connection.ExecuteAsync(deleteSql, new { TargetDepotNo = request.TargetDepotNo }, transaction);

                    // 3. Insert source configurations into target depot
                    var columns = new List<string> { safeDepotCol, safeSortOrder, safeColNo, safeFieldName, safeFieldType, safeFormat };
                    var paramNames = new List<string> { "@DepotNo", "@SortOrder", "@ColNo", "@FieldName", "@FieldType", "@DisplayFormat" };

                    // Optional columns are appended only when the table has them, each with its
                    // parameter at the same position, so the column and value lists stay aligned.
                    if (tableCols.Contains("STARTCOPY"))
                    {
                        columns.Add(QuoteSafeColumn("STARTCOPY"));
                        paramNames.Add("@StartCopy");
                    }
                    if (tableCols.Contains("ENDCOPY"))
                    {
                        columns.Add(QuoteSafeColumn("ENDCOPY"));
                        paramNames.Add("@EndCopy");
                    }
                    if (tableCols.Contains("CHAREND") || tableCols.Contains("CHARACTERENDING"))
                    {
                        columns.Add(QuoteSafeColumn(tableCols.Contains("CHAREND") ? "CHAREND" : "CHARACTERENDING"));
                        paramNames.Add("@CharEnd");
                    }

                    string insertSql = $@"
                        INSERT INTO {safeTable} ({string.Join(", ", columns)})
                        VALUES ({string.Join(", ", paramNames)});";

                    // Each source row becomes one target row with trimmed texts. FieldType already
                    // arrives coalesced to "String" from the SELECT above.
                    foreach (var item in sourceItemsList)
                    {
                        await connection.ExecuteAsync(insertSql, new
                        {
                            DepotNo = request.TargetDepotNo,
                            SortOrder = item.SortOrder,
                            ColNo = item.ColNo,
                            FieldName = item.FieldName?.Trim() ?? string.Empty,
                            FieldType = item.FieldType?.Trim() ?? "String",
                            DisplayFormat = item.DisplayFormat?.Trim() ?? string.Empty,
                            StartCopy = item.StartCopy,
                            EndCopy = item.EndCopy,
                            CharEnd = item.CharEnd?.Trim() ?? string.Empty
                        }, transaction);
                    }

                    transaction.Commit();

                    var (userCode, userName) = GetCurrentUserInfo();
                    // Audits the whole request, both depot numbers, as the new value, keyed by the
                    // target depot.
                    await _auditService.LogAsync(
                        resolvedTable, request.TargetDepotNo.ToString(), "COPY_WASHBAY_IMPORT_SETUP", HttpContext,
                        null, request,
                        $"Copied import setup from Depot #{request.SourceDepotNo} to Depot #{request.TargetDepotNo}",
                        userCode, userName
                    );

                    return Ok(new { Success = true, Message = $"Successfully copied import setup to Depot #{request.TargetDepotNo}." });
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error copying import setup: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns the first candidate, in list order, that exists in the current schema, matching
        /// case-insensitively but returning the candidate's own spelling. If both wb_importsetup
        /// and washbay_import_setup exist, washbay_import_setup wins. When none exists,
        /// washbay_importsetup is returned.
        /// </summary>
        private static async Task<string?> ResolveImportSetupTableNameAsync(IDbConnection connection)
        {
            string[] candidates = new[]
            {
                "washbay_importsetup",
                "washbayimportsetup",
                "washbays_importsetup",
                "washbay_import_setup",
                "washbaysimportsetup",
                "washbay_setup_import",
                "wb_importsetup"
            };

            var existing = await connection.QueryAsync<string>(
                @"SELECT TABLE_NAME 
                  FROM INFORMATION_SCHEMA.TABLES 
                  WHERE TABLE_SCHEMA = DATABASE();"
            );

            // Lower-casing lets a table created as WASHBAY_IMPORTSETUP still match its candidate.
            var existingSet = existing.Select(t => t.ToLowerInvariant()).ToHashSet();
            foreach (var c in candidates)
            {
                if (existingSet.Contains(c.ToLowerInvariant()))
                {
                    return c;
                }
            }

            if (existingSet.Contains("washbay_importsetup")) return "washbay_importsetup";
            if (existingSet.Contains("washbayimportsetup")) return "washbayimportsetup";

            return "washbay_importsetup"; // If absolutely nothing exists, safe fallback
        }

        // --- DTOs ---

        public class WashbayImportFieldDto
        {
            /// <summary>
            /// Null when the table has neither AUTONO nor ID, and also for rows read by the copy
            /// query, which does not select it.
            /// </summary>
            public int? AutoNo { get; set; }
            /// <summary>
            /// Filled from whichever depot column was chosen; on save, the route or request depot
            /// number is written instead.
            /// </summary>
            public int DepotNo { get; set; }
            public int SortOrder { get; set; }
            public int ColNo { get; set; }
            public string FieldName { get; set; } = string.Empty;
            /// <summary>
            /// Defaults to "String", the same value the SELECTs substitute for a null FIELDTYPE and
            /// the inserts store for a null one.
            /// </summary>
            public string FieldType { get; set; } = "String";
            public string DisplayFormat { get; set; }
            public int StartCopy { get; set; }
            public int EndCopy { get; set; }
            public string CharEnd { get; set; }
        }

        /// <summary>
        /// The body of the save endpoint; DepotNo is consulted only when the route's depot number
        /// is not positive.
        /// </summary>
        public class SaveWashbayImportSetupRequest
        {
            public int DepotNo { get; set; }
            /// <summary>
            /// Defaults to an empty list, so a body without Mappings clears the depot's setup.
            /// </summary>
            public List<WashbayImportFieldDto> Mappings { get; set; } = new();
        }

        /// <summary>
        /// Both numbers must be positive, or the copy endpoint answers 400.
        /// </summary>
        public class CopyWashbayImportSetupRequest
        {
            public int SourceDepotNo { get; set; }
            public int TargetDepotNo { get; set; }
        }
    }
}
