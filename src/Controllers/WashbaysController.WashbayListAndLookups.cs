/*
 * Serves washbay depot data, lookup lists and wash types over Dapper queries, creates wash types,
 * and starts an intercompany invoice sync through the invoicing service. Every database endpoint
 * opens its own connection from _dbConnectionFactory and disposes it when the method ends. The
 * depot listing first reads which optional columns washbay_depots has, then
 * BuildWashbayDepotSelectSql puts literal defaults in place of missing ones. The result keeps the
 * same column set whatever the schema holds. Query failures come back as a 500 carrying the
 * exception message, except the probes in GetLookups that swallow their own errors.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Passes the optional supplierCode straight through and uses "MANUAL" both as the second
        /// argument and as the user name when the first item from GetCurrentUserInfo is blank or
        /// whitespace. Whatever the service returns is sent back with a 200.
        /// </summary>
        [HttpPost("intercompany/sync-all")]
        public async Task<IActionResult> SyncAllIntercompanyInvoices([FromQuery] string? supplierCode = null)
        {
            // Without this guard the call below would throw a NullReferenceException; returning
            // 500 gives the caller a readable message instead.
            if (_washbayInvoicingService == null)
            {
                return StatusCode(500, new { success = false, message = "WashbayInvoicingService is not configured." });
            }
            string userName = GetCurrentUserInfo().Item1;
            var result = await _washbayInvoicingService.SyncAllPendingIntercompanyWashbayOrdersFromSupplierAsync(supplierCode, "MANUAL", string.IsNullOrWhiteSpace(userName) ? "MANUAL" : userName);
            return Ok(result);
        }

        /// <summary>
        /// Each optional column in wbCols is selected through COALESCE, and one missing from the
        /// set becomes a constant under the same alias. For example, with no "tfn_supplier" in
        /// wbCols the query reads '' AS tfn_supplier. whereOrOrderClause is appended as-is after
        /// the joins, so callers pass complete SQL, including the trailing semicolon that
        /// GetWashbays supplies.
        /// </summary>
        private static string BuildWashbayDepotSelectSql(HashSet<string> wbCols, string whereOrOrderClause)
        {
            string ownDepotSql = wbCols.Contains("owndepot") ? "COALESCE(d.owndepot, 'N')" : "'N'";
            string tfnLinkSql = wbCols.Contains("tfn_onlinelink") ? "COALESCE(d.tfn_onlinelink, 'N')" : "'N'";
            string tfnAutoCreateSql = wbCols.Contains("tfn_autocreate") ? "COALESCE(d.tfn_autocreate, 'N')" : "'N'";
            string tfnDepotCodeSql = wbCols.Contains("tfn_depotcode") ? "COALESCE(d.tfn_depotcode, '')" : "''";
            string tfnSupplierSql = wbCols.Contains("tfn_supplier") ? "COALESCE(d.tfn_supplier, '')" : "''";
            string noSendMessageSql = wbCols.Contains("no_send_message") ? "COALESCE(d.no_send_message, 'N')" : "'N'";
            // The LEFT JOINs keep depots whose stock item or GL code has no match, with
            // PastelInvItemDesc or InventoryGlDesc coming back null. The st_ columns are selected
            // without a check, so the table must have them.
            return $@"
                SELECT 
                    d.DEPOTCODE,
                    d.DEPOTNAME,
                    d.DEPOTTEL,
                    d.DEPOTFAX,
                    d.DEPOTEMAIL,
                    d.DEPOTCONTACTPERSONE,
                    COALESCE(d.SUSPENDED, 'N') AS SUSPENDED,
                    d.PASTELINVITEM,
                    d.INVENTORYGL,
                    sm.STOCKDESC AS PastelInvItemDesc,
                    gl.GLDESCRIPTION AS InventoryGlDesc,
                    d.st_onlinelink,
                    d.st_autocreate,
                    d.st_supplier,
                    d.st_depotcode,
                    {ownDepotSql} AS owndepot,
                    {tfnLinkSql} AS tfn_onlinelink,
                    {tfnAutoCreateSql} AS tfn_autocreate,
                    {tfnDepotCodeSql} AS tfn_depotcode,
                    {tfnSupplierSql} AS tfn_supplier,
                    {noSendMessageSql} AS no_send_message
                FROM washbay_depots d
                LEFT JOIN stockmain sm ON d.PASTELINVITEM = sm.STOCKCODE
                LEFT JOIN glaccounts gl ON d.INVENTORYGL = gl.GLCODE
                {whereOrOrderClause}";
        }

        [HttpGet]
        public async Task<IActionResult> GetWashbays()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The column set is read on every request over the same connection that runs the
                // query.
                HashSet<string> wbCols = await GetWashbayDepotsColumnsAsync(connection);
                string sql = BuildWashbayDepotSelectSql(wbCols, "ORDER BY d.DEPOTNAME ASC;");

                var data = await connection.QueryAsync(sql);
                return Ok(data);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve washbay depots", details = ex.Message });
            }
        }

        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Both flags stay false if the schema query throws, because the empty catch below
                // swallows the error.
                bool hasSubstype = false, hasSubtypes = false;
                try 
                {
                    var cols = await connection.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'subgeneralinfo' 
                          AND COLUMN_NAME IN ('substype', 'subtypes');");
                    var colList = cols.ToList();
                    hasSubstype = colList.Any(c => string.Equals(c, "substype", StringComparison.OrdinalIgnoreCase));
                    hasSubtypes = colList.Any(c => string.Equals(c, "subtypes", StringComparison.OrdinalIgnoreCase));
                }
                catch { }

                string typeFilter = "1=1";
                // Both columns present gives an OR of the two, and only substype present uses
                // substype alone. Every other case, including when neither column was found,
                // filters on subtypes.
                if (hasSubstype && hasSubtypes)
                {
                    typeFilter = "(s.substype = 2 OR s.subtypes = 2)";
                }
                else if (hasSubstype)
                {
                    typeFilter = "s.substype = 2";
                }
                else
                {
                    typeFilter = "s.subtypes = 2";
                }

                // Rows are dropped when suspended is 'Y', when crnumber is '999999' or when the
                // name is blank after trimming. SubTypes is the constant 2, so these rows have the
                // same shape as the intercompany rows merged in below.
                string suppliersSql = @"
                    SELECT s.crnumber AS CrNumber, s.crname AS CrName, 2 AS SubTypes
                    FROM subgeneralinfo s
                    WHERE " + typeFilter + @"
                      AND (s.suspended IS NULL OR s.suspended != 'Y')
                      AND s.crnumber != '999999'
                      AND TRIM(COALESCE(s.crname, '')) != ''
                    ORDER BY s.crname ASC, s.crnumber ASC;";

                var inventoryItems = await connection.QueryAsync(@"
                    SELECT STOCKCODE, STOCKDESC, COALESCE(suspended, 'N') AS SUSPENDED 
                    FROM stockmain 
                    ORDER BY STOCKDESC ASC, STOCKCODE ASC;");

                var glAccounts = await connection.QueryAsync(@"
                    SELECT GLCODE, GLDESCRIPTION, COALESCE(SUSPENDED, 'N') AS SUSPENDED 
                    FROM glaccounts 
                    ORDER BY GLDESCRIPTION ASC, GLCODE ASC;");

                // The result is materialized as a List<object?> so that partner rows of another
                // dynamic type can be appended.
                var suppliers = (await connection.QueryAsync(suppliersSql)).ToList<object?>();
                // A failure anywhere in this block is swallowed, and the response then carries
                // only the subgeneralinfo suppliers.
                try 
                {
                    // NULLIF turns empty strings into nulls, so CrNumber falls back from
                    // washbay_supplier_code to supplier_code and then to partner_name. For
                    // example, '' and 'AB01' give 'AB01'. A partner qualifies by role or by having
                    // a non-empty washbay code, and it must be active 'Y'.
                    var interCoSuppliers = await connection.QueryAsync(@"
                        SELECT 
                            COALESCE(NULLIF(washbay_supplier_code, ''), NULLIF(supplier_code, ''), partner_name) AS CrNumber,
                            partner_name AS CrName,
                            2 AS SubTypes
                        FROM intercompany_partners
                        WHERE (partner_role = 'WASHBAY_SUPPLIER' OR (washbay_supplier_code IS NOT NULL AND washbay_supplier_code != ''))
                          AND is_active = 'Y';");
                    // Codes are trimmed and compared case-insensitively, so a partner code 'ab01 '
                    // counts as the same supplier as 'AB01'. A partner is appended only when its
                    // trimmed code is non-blank and unseen. Adding it to the set also stops
                    // duplicates among the partners themselves. Appended rows follow the sorted
                    // list and keep their untrimmed CrNumber.
                    var existingCodes = new HashSet<string>(suppliers.Select(s => (string)(Convert.ToString(((dynamic?)s)!.CrNumber) ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
                    foreach (var s in interCoSuppliers)
                    {
                        string? code = Convert.ToString(s.CrNumber)?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(code) && !existingCodes.Contains(code))
                        {
                            suppliers.Add(s);
                            existingCodes.Add(code!);
                        }
                    }
                }
                catch { }

                return Ok(new
                {
                    inventoryItems,
                    glAccounts,
                    suppliers
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve lookups", details = ex.Message });
            }
        }

        [HttpGet("washtypes")]
        public async Task<IActionResult> GetWashTypes()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Rows with a null or whitespace-only name are left out, and the rest are sorted
                // by name.
                var data = await connection.QueryAsync(@"
                    SELECT `NO` AS No, NAME AS Name 
                    FROM washtypes 
                    WHERE NAME IS NOT NULL AND TRIM(NAME) != ''
                    ORDER BY NAME ASC;");
                return Ok(data);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve wash types", details = ex.Message });
            }
        }

        [HttpPost("washtypes")]
        public async Task<IActionResult> CreateWashType([FromBody] SaveWashTypeDto request)
        {
            // A null body or a blank name is rejected with a 400 before any connection is opened.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest(new { error = "Wash Type Name is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                string name = request.Name.Trim();

                // 1. Check if a wash type with this name already exists
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT `NO` AS No, NAME AS Name FROM washtypes WHERE UPPER(TRIM(NAME)) = UPPER(@Name);",
                    new { Name = name });

                // Names are compared as UPPER(TRIM(NAME)) against the trimmed input in upper case,
                // so a stored ' Express ' blocks 'express'. The 400 response reports the number of
                // the existing record.
                if (existing != null)
                {
                    return BadRequest(new { error = $"A wash type named '{name}' already exists (No #{existing.No})." });
                }

                int newNo;
                // A caller-supplied No greater than zero is inserted as given. A missing, zero or
                // negative No falls through to the max-plus-one rule.
                if (request.No.HasValue && request.No.Value > 0)
                {
                    newNo = request.No.Value;
                    
                    await connection.ExecuteAsync(
                        "INSERT INTO washtypes (`NO`, NAME) VALUES (@No, @Name);",
                        new { No = newNo, Name = name });
                }
                else
                {
                    // 2. Calculate next unique No
                    var maxNo = await connection.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(`NO`), 0) FROM washtypes;");
                    // With a highest NO of 7 the new record gets 8. On an empty table COALESCE
                    // yields 0, so the first wash type gets 1.
                    newNo = maxNo + 1;

                    // 3. Insert new record
                    await connection.ExecuteAsync(
                        "INSERT INTO washtypes (`NO`, NAME) VALUES (@No, @Name);",
                        new { No = newNo, Name = name });
                }

                // The response echoes the number actually used and the trimmed name, not the raw
                // input.
                return Ok(new { No = newNo, Name = name, Message = "Wash type created successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to create wash type", details = ex.Message });
            }
        }
    }
}
