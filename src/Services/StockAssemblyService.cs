/*
 * Reads, saves and deletes bills of material, each stored as one header row in stock_bom_header
 * plus ordered component rows in stock_bom_lines, with descriptions joined from stockmain and
 * falling back to the stock code when no match exists. Reads load the headers first, then fetch
 * their lines in a second query and attach them to each header. Saves and deletes each run their
 * writes in one transaction on a new connection, then log an audit entry. The before and after
 * snapshots for that entry come from GetBomByIdAsync, which opens its own connection. The acting
 * user comes from the request identity or headers and falls back to SYSTEM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class StockAssemblyService : IStockAssemblyService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;

        public StockAssemblyService(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Resolves the user in priority order: identity name, then the X-User-Code header, then
        /// the X-User-Email header. Whitespace-only values count as missing, and a null context or
        /// no usable value yields "SYSTEM". The chosen value is trimmed on return.
        /// </summary>
        private string GetCurrentUser(HttpContext? httpContext)
        {
            string user = httpContext?.User?.Identity?.Name ?? "";
            if (string.IsNullOrWhiteSpace(user) && httpContext?.Request?.Headers?.ContainsKey("X-User-Code") == true)
            {
                user = httpContext.Request.Headers["X-User-Code"].ToString();
            }
            if (string.IsNullOrWhiteSpace(user) && httpContext?.Request?.Headers?.ContainsKey("X-User-Email") == true)
            {
                user = httpContext.Request.Headers["X-User-Email"].ToString();
            }
            return string.IsNullOrWhiteSpace(user) ? "SYSTEM" : user.Trim();
        }

        /// <summary>
        /// Filters are joined with AND. activeOnly defaults to true, and passing false or null also
        /// returns inactive BOMs. Example: stockCode " AB1 " and search "bolt" give WHERE
        /// b.IS_ACTIVE = 1 AND b.FINISHED_STOCKCODE = 'AB1' AND (... LIKE '%bolt%').
        /// </summary>
        public async Task<IEnumerable<BomHeaderDto>> GetBomsAsync(string? search = null, string? stockCode = null, bool? activeOnly = true)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            var filterClauses = new List<string>();
            var parameters = new DynamicParameters();

            if (activeOnly == true)
            {
                filterClauses.Add("b.IS_ACTIVE = 1");
            }

            if (!string.IsNullOrWhiteSpace(stockCode))
            {
                filterClauses.Add("b.FINISHED_STOCKCODE = @StockCode");
                parameters.Add("StockCode", stockCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                filterClauses.Add("(b.FINISHED_STOCKCODE LIKE @Search OR b.BOM_NAME LIKE @Search OR sm.STOCKDESC LIKE @Search)");
                // Wrapping the trimmed text in % matches it anywhere in the code, name or
                // description. Any % or _ the caller types also acts as a wildcard.
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            // With no filters the clause is empty and every header is returned, newest BOM_ID
            // first.
            string whereSql = filterClauses.Count > 0 ? "WHERE " + string.Join(" AND ", filterClauses) : "";

            // Step 1: fetch all Bill of Material headers
            string headerSql = $@"
                SELECT 
                    b.BOM_ID AS BomId,
                    b.FINISHED_STOCKCODE AS FinishedStockCode,
                    COALESCE(sm.STOCKDESC, b.FINISHED_STOCKCODE) AS FinishedStockDesc,
                    b.BOM_NAME AS BomName,
                    b.DESCRIPTION AS Description,
                    b.YIELD_QTY AS YieldQty,
                    b.UOM AS Uom,
                    b.IS_ACTIVE AS IsActive,
                    b.CREATED_BY AS CreatedBy,
                    b.CREATED_AT AS CreatedAt,
                    b.UPDATED_AT AS UpdatedAt
                FROM stock_bom_header b
                LEFT JOIN stockmain sm ON b.FINISHED_STOCKCODE = sm.STOCKCODE
                {whereSql}
                ORDER BY b.BOM_ID DESC;";

            var headers = (await connection.QueryAsync<BomHeaderDto>(headerSql, parameters)).ToList();
            // Returning here skips the line query when nothing matched, so the IN list below
            // always has at least one id.
            if (headers.Count == 0) return headers;

            // Step 2: fetch all associated BOM component lines
            string lineSql = @"
                SELECT 
                    l.LINE_ID AS LineId,
                    l.BOM_ID AS BomId,
                    l.COMPONENT_STOCKCODE AS ComponentStockCode,
                    COALESCE(sm.STOCKDESC, l.COMPONENT_STOCKCODE) AS ComponentStockDesc,
                    l.QTY_REQUIRED AS QtyRequired,
                    l.UOM AS Uom,
                    l.LINE_ORDER AS LineOrder,
                    l.REMARKS AS Remarks
                FROM stock_bom_lines l
                LEFT JOIN stockmain sm ON l.COMPONENT_STOCKCODE = sm.STOCKCODE
                WHERE l.BOM_ID IN @BomIds
                ORDER BY l.BOM_ID, l.LINE_ORDER, l.LINE_ID;";

            var bomIds = headers.Select(h => h.BomId).ToList();
            // Dapper expands the BomIds list into an IN (...) parameter list, so the lines for all
            // headers come back in one round trip instead of one query per header.
            var lines = await connection.QueryAsync<BomLineDto>(lineSql, new { BomIds = bomIds });
            
            // Group lines by BomId for quick mapping
            var lineLookup = lines.ToLookup(l => l.BomId);

            // Populate the Lines list for each header
            foreach (var header in headers)
            {
                // A lookup yields an empty sequence for a missing key, so a header with no lines
                // gets an empty list rather than null.
                header.Lines = lineLookup[header.BomId].ToList();
            }

            return headers;
        }

        /// <summary>
        /// Returns null when no header matches. Lines are ordered by LINE_ORDER, with LINE_ID
        /// breaking ties. SaveBomAsync and DeleteBomAsync use this method for their audit
        /// snapshots.
        /// </summary>
        public async Task<BomHeaderDto?> GetBomByIdAsync(int bomId)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            string headerSql = @"
                SELECT 
                    b.BOM_ID AS BomId,
                    b.FINISHED_STOCKCODE AS FinishedStockCode,
                    COALESCE(sm.STOCKDESC, b.FINISHED_STOCKCODE) AS FinishedStockDesc,
                    b.BOM_NAME AS BomName,
                    b.DESCRIPTION AS Description,
                    b.YIELD_QTY AS YieldQty,
                    b.UOM AS Uom,
                    b.IS_ACTIVE AS IsActive,
                    b.CREATED_BY AS CreatedBy,
                    b.CREATED_AT AS CreatedAt,
                    b.UPDATED_AT AS UpdatedAt
                FROM stock_bom_header b
                LEFT JOIN stockmain sm ON b.FINISHED_STOCKCODE = sm.STOCKCODE
                WHERE b.BOM_ID = @BomId;";

            var header = await connection.QueryFirstOrDefaultAsync<BomHeaderDto>(headerSql, new { BomId = bomId });
            if (header == null) return null;

            string lineSql = @"
                SELECT 
                    l.LINE_ID AS LineId,
                    l.BOM_ID AS BomId,
                    l.COMPONENT_STOCKCODE AS ComponentStockCode,
                    COALESCE(sm.STOCKDESC, l.COMPONENT_STOCKCODE) AS ComponentStockDesc,
                    l.QTY_REQUIRED AS QtyRequired,
                    l.UOM AS Uom,
                    l.LINE_ORDER AS LineOrder,
                    l.REMARKS AS Remarks
                FROM stock_bom_lines l
                LEFT JOIN stockmain sm ON l.COMPONENT_STOCKCODE = sm.STOCKCODE
                WHERE l.BOM_ID = @BomId
                ORDER BY l.LINE_ORDER, l.LINE_ID;";

            var lines = await connection.QueryAsync<BomLineDto>(lineSql, new { BomId = bomId });
            header.Lines = lines.ToList();

            return header;
        }

        /// <summary>
        /// A null or non-positive BomId inserts a new BOM, and a positive one updates that BOM. An
        /// update replaces the whole line set by deleting the old lines and inserting the request's
        /// lines again. Validation runs before any connection is opened, so a rejected request
        /// touches nothing.
        /// </summary>
        public async Task<BomHeaderDto> SaveBomAsync(SaveBomRequest request, HttpContext? httpContext = null)
        {
            if (string.IsNullOrWhiteSpace(request.FinishedStockCode))
                throw new ArgumentException("Finished Stock Code is required for the BOM.");

            if (string.IsNullOrWhiteSpace(request.BomName))
                throw new ArgumentException("BOM Name is required.");

            if (request.Lines == null || request.Lines.Count == 0)
                throw new ArgumentException("A BOM must have at least one component line.");

            BomHeaderDto? existingBom = null;
            int bomId = request.BomId ?? 0;
            if (bomId > 0)
            {
                // The snapshot is read before the transaction so the audit keeps the pre-change
                // state. If no row has this id, existingBom stays null and the audit later records
                // CREATE.
                existingBom = await GetBomByIdAsync(bomId);
            }

            string currentUser = GetCurrentUser(httpContext);

            using var connection = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, so the connection is opened only when the
            // factory returned it closed.
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();

            using var transaction = connection.BeginTransaction();
            try
            {
                if (bomId > 0)
                {
                    // UPDATE header
                    string updateHeaderSql = @"
                        UPDATE stock_bom_header SET
                            FINISHED_STOCKCODE = @FinishedStockCode,
                            BOM_NAME = @BomName,
                            DESCRIPTION = @Description,
                            YIELD_QTY = @YieldQty,
                            UOM = @Uom,
                            IS_ACTIVE = @IsActive
                        WHERE BOM_ID = @BomId;";
                    
                    // Normalisation shared with the insert path: a YieldQty of zero or less
                    // becomes 1, a blank UOM becomes "EA" and others are upper-cased, and a null
                    // IsActive counts as active. CREATED_BY is not touched, so an update keeps the
                    // original creator. The old lines are then deleted in the same transaction.
                    await connection.ExecuteAsync(updateHeaderSql, new
                    {
                        BomId = bomId,
                        FinishedStockCode = request.FinishedStockCode.Trim(),
                        BomName = request.BomName.Trim(),
                        Description = request.Description?.Trim(),
                        YieldQty = request.YieldQty <= 0 ? 1.0000m : request.YieldQty,
                        Uom = string.IsNullOrWhiteSpace(request.Uom) ? "EA" : request.Uom.Trim().ToUpperInvariant(),
                        IsActive = request.IsActive != false ? 1 : 0
                    }, transaction);

                    // Delete existing component lines
                    await connection.ExecuteAsync("DELETE FROM stock_bom_lines WHERE BOM_ID = @BomId;", new { BomId = bomId }, transaction);
                }
                else
                {
                    // INSERT header
                    string insertHeaderSql = @"
                        INSERT INTO stock_bom_header 
                            (FINISHED_STOCKCODE, BOM_NAME, DESCRIPTION, YIELD_QTY, UOM, IS_ACTIVE, CREATED_BY)
                        VALUES 
                            (@FinishedStockCode, @BomName, @Description, @YieldQty, @Uom, @IsActive, @CreatedBy);
                        SELECT LAST_INSERT_ID();";
                    
                    // The INSERT produces no result set, so ExecuteScalar returns the id from the
                    // trailing SELECT LAST_INSERT_ID(). That value is per connection, which is why
                    // it must run on this connection inside the transaction.
                    bomId = await connection.ExecuteScalarAsync<int>(insertHeaderSql, new
                    {
                        FinishedStockCode = request.FinishedStockCode.Trim(),
                        BomName = request.BomName.Trim(),
                        Description = request.Description?.Trim(),
                        YieldQty = request.YieldQty <= 0 ? 1.0000m : request.YieldQty,
                        Uom = string.IsNullOrWhiteSpace(request.Uom) ? "EA" : request.Uom.Trim().ToUpperInvariant(),
                        IsActive = request.IsActive != false ? 1 : 0,
                        CreatedBy = currentUser
                    }, transaction);
                }

                // Insert Lines
                int order = 1;
                // Lines with a blank component code are skipped without error. The earlier check
                // only counts lines, so a request whose lines are all blank saves a BOM with no
                // lines.
                foreach (var line in request.Lines)
                {
                    if (string.IsNullOrWhiteSpace(line.ComponentStockCode)) continue;

                    string insertLineSql = @"
                        INSERT INTO stock_bom_lines 
                            (BOM_ID, COMPONENT_STOCKCODE, QTY_REQUIRED, UOM, LINE_ORDER, REMARKS)
                        VALUES 
                            (@BomId, @ComponentStockCode, @QtyRequired, @Uom, @LineOrder, @Remarks);";
                    
                    // The order counter advances only when it fills a missing or non-positive
                    // LineOrder. Example: requested orders 0, 5, 0 are stored as 1, 5, 2.
                    await connection.ExecuteAsync(insertLineSql, new
                    {
                        BomId = bomId,
                        ComponentStockCode = line.ComponentStockCode.Trim(),
                        QtyRequired = line.QtyRequired,
                        Uom = string.IsNullOrWhiteSpace(line.Uom) ? "EA" : line.Uom.Trim().ToUpperInvariant(),
                        LineOrder = line.LineOrder <= 0 ? order++ : line.LineOrder,
                        Remarks = line.Remarks?.Trim()
                    }, transaction);
                }

                // The read-back below uses a separate connection, so it runs after commit in order
                // to see the saved header and lines.
                transaction.Commit();
                
                // The header was just written and committed under bomId, so the result is treated
                // as non-null.
                BomHeaderDto savedBom = (await GetBomByIdAsync(bomId))!;

                // The audit action depends on whether the pre-change snapshot was found, not on
                // whether BomId was supplied.
                if (existingBom != null)
                {
                    await _auditService.LogAsync(
                        entityName: "BomRecipe",
                        entityId: bomId.ToString(),
                        action: "UPDATE",
                        httpContext: httpContext,
                        preChangeValues: existingBom,
                        postChangeValues: savedBom,
                        details: $"Updated Recipe / BOM #{bomId} '{savedBom.BomName}' for stock code '{savedBom.FinishedStockCode}' with {savedBom.Lines.Count} component lines."
                    );
                }
                else
                {
                    await _auditService.LogAsync(
                        entityName: "BomRecipe",
                        entityId: bomId.ToString(),
                        action: "CREATE",
                        httpContext: httpContext,
                        preChangeValues: null,
                        postChangeValues: savedBom,
                        details: $"Created Recipe / BOM #{bomId} '{savedBom.BomName}' for stock code '{savedBom.FinishedStockCode}' with {savedBom.Lines.Count} component lines."
                    );
                }

                return savedBom;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns false with no writes when the BOM does not exist. Otherwise the lines are
        /// deleted before the header, so no line rows are left pointing at a removed header.
        /// </summary>
        public async Task<bool> DeleteBomAsync(int bomId, HttpContext? httpContext = null)
        {
            BomHeaderDto? existingBom = await GetBomByIdAsync(bomId);
            if (existingBom == null) return false;

            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();

            using var transaction = connection.BeginTransaction();
            try
            {
                await connection.ExecuteAsync("DELETE FROM stock_bom_lines WHERE BOM_ID = @BomId;", new { BomId = bomId }, transaction);
                int rows = await connection.ExecuteAsync("DELETE FROM stock_bom_header WHERE BOM_ID = @BomId;", new { BomId = bomId }, transaction);
                
                transaction.Commit();

                // The audit entry is written only when the header delete removed a row. If another
                // caller deleted the BOM between the lookup and this point, the method returns
                // false and logs nothing.
                if (rows > 0)
                {
                    await _auditService.LogAsync(
                        entityName: "BomRecipe",
                        entityId: bomId.ToString(),
                        action: "DELETE",
                        httpContext: httpContext,
                        preChangeValues: existingBom,
                        postChangeValues: null,
                        details: $"Deleted Recipe / BOM #{bomId} '{existingBom.BomName}' for stock code '{existingBom.FinishedStockCode}'."
                    );
                }

                return rows > 0;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
    }
}
