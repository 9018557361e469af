/*
 * Maintains master stock items, a serial-number ledger, per-site supplier costs and a per-site
 * stock summary using Dapper SQL over connections from _dbConnectionFactory. Each method opens its
 * own connection and runs its statements independently; only AddStockSerialAsync groups its writes
 * in a transaction. Successful writes are followed by a call to _auditService.LogAsync with the
 * entity name, a key, an action label and the request object. Read methods build WHERE clauses
 * from whichever optional filters are supplied and return dynamic rows whose property names come
 * from the SQL column aliases.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Service designed to encapsulate operations against stock databases.
    /// Modeled to integrate smoothly with Dapper & DbConnectionFactory.
    /// </summary>
    public partial class InventoryService : IInventoryService
    {

        // ==== 1. MASTER STOCK ITEMS (stockmain) CRUD ====

        public async Task<bool> CreateStockMainAsync(SaveStockMainRequest request, HttpContext? httpContext = null)
        {
            // Only code and description are checked here, and whitespace-only text counts as
            // missing; every other field of the request is stored as given.
            if (string.IsNullOrWhiteSpace(request.StockCode) || string.IsNullOrWhiteSpace(request.StockDesc))
            {
                throw new ArgumentException("Stock Code and Stock Description are required.");
            }

            // The connection is left closed because Dapper opens a closed connection around each
            // call and closes it afterwards.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Check if stock code already exists
            var countQuery = "SELECT COUNT(*) FROM stockmain WHERE STOCKCODE = @StockCode";
            // The duplicate check uses the trimmed code, so " A1 " is treated as the same item as
            // "A1", matching the trimmed value that is later inserted.
            var exists = await connection.ExecuteScalarAsync<int>(countQuery, new { StockCode = request.StockCode.Trim() });
            if (exists > 0)
            {
                // Duplicates raise an exception instead of returning false, so this method either
                // returns true or throws.
                throw new InvalidOperationException($"Stock code '{request.StockCode.Trim()}' already exists.");
            }

            // The VALUES list follows the column list position by position, so adding a column
            // means adding it in both lists and in the parameter object below.
            const string sql = @"
                INSERT INTO stockmain (
                    STOCKCODE, STOCKDESC, CATEGORY, SYSTEMTYPE,
                    STOCKSTDPERC, STOCKDEDPERC, STOCKSPEPERC, GLCODE,
                    SERVICEITEM, SUSPENDED, SERIALIZED
                ) VALUES (
                    @StockCode, @StockDesc, @Category, @SystemType,
                    @StockStdPerc, @StockDedPerc, @StockSpePerc, @GlCode,
                    @ServiceItem, @Suspended, @Serialized
                )";

            // Boolean flags are stored as the strings "Y" or "N"; a null GlCode stays null and any
            // other GlCode is trimmed, while category, system type and the three percentages pass
            // through unchanged.
            var param = new
            {
                StockCode = request.StockCode.Trim(),
                StockDesc = request.StockDesc.Trim(),
                Category = request.Category,
                SystemType = request.SystemType,
                StockStdPerc = request.StockStdPerc,
                StockDedPerc = request.StockDedPerc,
                StockSpePerc = request.StockSpePerc,
                GlCode = request.GlCode?.Trim(),
                ServiceItem = request.ServiceItem ? "Y" : "N",
                Suspended = request.Suspended ? "Y" : "N",
                Serialized = request.Serialized ? "Y" : "N"
            };

            // The affected-row count is not checked; a failed insert surfaces as an exception from
            // Dapper.
            await connection.ExecuteAsync(sql, param);

            // The audit entry stores the request object as received, so its StockCode may still
            // carry spaces even though entityId uses the trimmed code.
            await _auditService.LogAsync(
                entityName: "stockmain",
                entityId: request.StockCode.Trim(),
                action: "INSERT",
                httpContext: httpContext,
                postChangeValues: request,
                details: $"Created master stock item '{request.StockCode.Trim()}' - {request.StockDesc.Trim()}"
            );

            // Reaching this point means the insert and the audit call both completed.
            return true;
        }

        /// <summary>
        /// Unlike create and delete, stockCode is used untrimmed in the WHERE clause, and StockDesc
        /// is not validated, so a null description throws at Trim before any SQL runs.
        /// </summary>
        public async Task<bool> UpdateStockMainAsync(string stockCode, SaveStockMainRequest request, HttpContext? httpContext = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            const string sql = @"
                UPDATE stockmain SET
                    STOCKDESC = @StockDesc,
                    CATEGORY = @Category,
                    SYSTEMTYPE = @SystemType,
                    STOCKSTDPERC = @StockStdPerc,
                    STOCKDEDPERC = @StockDedPerc,
                    STOCKSPEPERC = @StockSpePerc,
                    GLCODE = @GlCode,
                    SERVICEITEM = @ServiceItem,
                    SUSPENDED = @Suspended,
                    SERIALIZED = @Serialized
                WHERE STOCKCODE = @StockCode";

            var param = new
            {
                StockCode = stockCode,
                StockDesc = request.StockDesc.Trim(),
                Category = request.Category,
                SystemType = request.SystemType,
                StockStdPerc = request.StockStdPerc,
                StockDedPerc = request.StockDedPerc,
                StockSpePerc = request.StockSpePerc,
                GlCode = request.GlCode?.Trim(),
                ServiceItem = request.ServiceItem ? "Y" : "N",
                Suspended = request.Suspended ? "Y" : "N",
                Serialized = request.Serialized ? "Y" : "N"
            };

            // A zero row count means no stockmain row matched stockCode; in that case nothing is
            // audited and false is returned.
            var rows = await connection.ExecuteAsync(sql, param);
            if (rows > 0)
            {
                await _auditService.LogAsync(
                    entityName: "stockmain",
                    entityId: stockCode,
                    action: "UPDATE",
                    httpContext: httpContext,
                    postChangeValues: request,
                    details: $"Updated master stock item '{stockCode}'"
                );
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delete returns false for a blank code or a code that matches no row, and throws when
        /// stock on hand blocks it.
        /// </summary>
        public async Task<bool> DeleteStockMainAsync(string stockCode, HttpContext? httpContext = null)
        {
            if (string.IsNullOrWhiteSpace(stockCode)) return false;
            
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Block delete while active stock exists
            var checkStockSql = "SELECT COUNT(*) FROM stock WHERE STOCKCODE = @StockCode AND STOCKQTY > 0";
            // Only stock rows with a quantity above zero block the delete; rows with zero or
            // negative quantity do not, and this method leaves them in place.
            var stockCount = await connection.ExecuteScalarAsync<int>(checkStockSql, new { StockCode = stockCode.Trim() });
            if (stockCount > 0)
            {
                throw new InvalidOperationException($"Cannot delete item '{stockCode}' because active stock exists.");
            }

            // Only the stockmain row is removed; rows for the same code in stock_serials,
            // stock_supplier_costs or stock are not touched here.
            const string sql = "DELETE FROM stockmain WHERE STOCKCODE = @StockCode";
            var rows = await connection.ExecuteAsync(sql, new { StockCode = stockCode.Trim() });
            if (rows > 0)
            {
                await _auditService.LogAsync(
                    entityName: "stockmain",
                    entityId: stockCode.Trim(),
                    action: "DELETE",
                    httpContext: httpContext,
                    details: $"Deleted master stock item '{stockCode.Trim()}'"
                );
                return true;
            }
            return false;
        }

        // ==== 2. SERIAL ASSETS LEDGER ====

        public async Task<IEnumerable<dynamic>> GetStockSerialsAsync(string? stockCode, int? siteCode, int? warehouse, string? status)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Each supplied filter adds one fixed SQL fragment and one matching named parameter,
            // so filter values reach the database only as parameters and never as SQL text.
            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(stockCode))
            {
                conditions.Add("ss.STOCKCODE = @StockCode");
                parameters.Add("StockCode", stockCode.Trim());
            }
            if (siteCode.HasValue)
            {
                conditions.Add("ss.SITECODE = @SiteCode");
                parameters.Add("SiteCode", siteCode.Value);
            }
            if (warehouse.HasValue)
            {
                conditions.Add("ss.WAREHOUSE = @Warehouse");
                parameters.Add("Warehouse", warehouse.Value);
            }
            if (!string.IsNullOrWhiteSpace(status))
            {
                conditions.Add("ss.STATUS = @Status");
                parameters.Add("Status", status.Trim());
            }

            // For example, stockCode "A1" with status "AVAILABLE" gives "WHERE ss.STOCKCODE =
            // @StockCode AND ss.STATUS = @Status"; with no filters the clause is empty and all
            // serials are eligible.
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            // LEFT JOINs keep serial rows whose item, site or warehouse is missing, and blank or
            // missing names fall back to labels such as "Site #5" or "WH #2"; the warehouse join
            // matches on both warehouse and site code, and results are newest SERIAL_ID first,
            // capped at 500 rows.
            var sql = $@"
                SELECT 
                    ss.SERIAL_ID AS SerialId,
                    ss.STOCKCODE AS StockCode,
                    m.STOCKDESC AS StockDesc,
                    ss.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', ss.SITECODE)) AS SiteName,
                    ss.WAREHOUSE AS Warehouse,
                    COALESCE(NULLIF(TRIM(mw.DESCRIPTION), ''), CONCAT('WH #', ss.WAREHOUSE)) AS WarehouseName,
                    ss.LOCATION AS Location,
                    ss.SERIAL_NUMBER AS SerialNumber,
                    ss.STATUS AS Status,
                    ss.PURCHASE_COST AS PurchaseCost,
                    ss.DATE_RECEIVED AS DateReceived,
                    ss.JOBCARD_NO AS JobCardNo
                FROM stock_serials ss
                LEFT JOIN stockmain m ON ss.STOCKCODE = m.STOCKCODE
                LEFT JOIN sites st ON ss.SITECODE = st.CODE
                LEFT JOIN main_warehouse mw ON ss.WAREHOUSE = mw.CODE AND ss.SITECODE = mw.SITECODE
                {whereClause}
                ORDER BY ss.SERIAL_ID DESC
                LIMIT 500";

            // Rows come back as dynamic objects whose property names are the aliases above, such
            // as SerialId and SiteName.
            return await connection.QueryAsync<dynamic>(sql, parameters);
        }

        public async Task<int> AddStockSerialAsync(SaveStockSerialRequest request, HttpContext? httpContext = null)
        {
            // Site codes of zero or below are rejected along with a missing stock code or serial
            // number; Warehouse, Status, cost and date are optional and receive defaults below.
            if (string.IsNullOrWhiteSpace(request.StockCode) || request.SiteCode <= 0 || string.IsNullOrWhiteSpace(request.SerialNumber))
            {
                throw new ArgumentException("Stock Code, Site Code (> 0), and Serial Number are required.");
            }

            // BeginTransaction needs an open connection, so this method opens it itself instead of
            // leaving that to Dapper.
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != ConnectionState.Open)
                connection.Open();

            // The catalog check, the serial insert and the stock increment all run on this
            // transaction, so either every change is saved or none is.
            using var transaction = connection.BeginTransaction();

            try
            {
                // Verify stock exists in master
                var checkSql = "SELECT SERIALIZED FROM stockmain WHERE STOCKCODE = @StockCode";
                // Only the SERIALIZED flag is read; a missing row means the stock code is not in
                // the master catalog.
                var catalog = await connection.QueryFirstOrDefaultAsync<dynamic>(checkSql, new { StockCode = request.StockCode.Trim() }, transaction);
                if (catalog == null)
                {
                    throw new KeyNotFoundException($"Stock item '{request.StockCode}' not found.");
                }
                // Anything other than "Y" in any letter case, including null, rejects the item;
                // this and the previous exception both go to the catch block, which rolls back.
                if (catalog.SERIALIZED?.ToString()?.Equals("Y", StringComparison.OrdinalIgnoreCase) != true)
                {
                    throw new InvalidOperationException($"Stock item '{request.StockCode}' is not flagged as SERIALIZED in master catalog.");
                }

                // 1. Insert serial ledger item
                const string serialSql = @"
                    INSERT INTO stock_serials (
                        STOCKCODE, SITECODE, WAREHOUSE, LOCATION,
                        SERIAL_NUMBER, STATUS, PURCHASE_COST, DATE_RECEIVED, JOBCARD_NO
                    ) VALUES (
                        @StockCode, @SiteCode, @Warehouse, @Location,
                        @SerialNumber, @Status, @PurchaseCost, @DateReceived, @JobCardNo
                    );
                    SELECT LAST_INSERT_ID();";

                // A blank status defaults to AVAILABLE; any other text is trimmed and stored
                // without checking it against a list of known statuses.
                var status = string.IsNullOrWhiteSpace(request.Status) ? "AVAILABLE" : request.Status.Trim();
                
                // Defaults are warehouse 1, cost 0.00 and the server's current date; Location may
                // be null and is stored as given.
                var serialParam = new
                {
                    StockCode = request.StockCode.Trim(),
                    SiteCode = request.SiteCode,
                    Warehouse = request.Warehouse ?? 1,
                    Location = request.Location,
                    SerialNumber = request.SerialNumber.Trim(),
                    Status = status,
                    PurchaseCost = request.PurchaseCost ?? 0.00m,
                    DateReceived = request.DateReceived ?? DateTime.Today,
                    JobCardNo = request.JobCardNo?.Trim()
                };

                // The command runs the INSERT and then SELECT LAST_INSERT_ID(), which reports the
                // id generated on this same connection, so newId is the new row's SERIAL_ID.
                var newId = await connection.ExecuteScalarAsync<int>(serialSql, serialParam, transaction);

                // 2. Adjust warehouse stock level if status is AVAILABLE
                if (status.Equals("AVAILABLE", StringComparison.OrdinalIgnoreCase))
                {
                    // Only an AVAILABLE serial, in any letter case, adds a unit: a new stock row
                    // starts at quantity 1, and a row already matching the table's unique key is
                    // incremented, for example from 4 to 5.
                    const string stockSql = @"
                        INSERT INTO stock (STOCKCODE, SITECODE, WAREHOUSE, LOCATION, STOCKQTY)
                        VALUES (@StockCode, @SiteCode, @Warehouse, @Location, 1)
                        ON DUPLICATE KEY UPDATE STOCKQTY = STOCKQTY + 1;";

                    var stockParam = new
                    {
                        StockCode = request.StockCode.Trim(),
                        SiteCode = request.SiteCode,
                        Warehouse = request.Warehouse ?? 1,
                        Location = request.Location
                    };

                    // The warehouse default of 1 repeats the one used for the serial row so the
                    // ledger entry and the stock increment land in the same warehouse.
                    await connection.ExecuteAsync(stockSql, stockParam, transaction);
                }

                // The commit comes before the audit call, so the audit runs only after the serial
                // and stock changes are saved.
                transaction.Commit();

                await _auditService.LogAsync(
                    entityName: "stock_serials",
                    entityId: newId.ToString(),
                    action: "INSERT",
                    httpContext: httpContext,
                    postChangeValues: request,
                    details: $"Added serial '{request.SerialNumber.Trim()}' for '{request.StockCode.Trim()}' at Site {request.SiteCode}"
                );

                // The caller receives the generated SERIAL_ID, which is also the audit entityId.
                return newId;
            }
            catch
            {
                // Any exception in the try block rolls back the transaction and is rethrown with
                // its original stack trace.
                transaction.Rollback();
                throw;
            }
        }

        // ==== 3. PER-SITE SUPPLIER COSTS ====

        public async Task<IEnumerable<dynamic>> GetSupplierCostsAsync(string? stockCode, int? siteCode, int? supplierId)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Filters follow the same pattern as the serial query: each supplied value adds one
            // fragment and one parameter, and no filters means every cost row.
            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(stockCode))
            {
                conditions.Add("sc.STOCKCODE = @StockCode");
                parameters.Add("StockCode", stockCode.Trim());
            }
            if (siteCode.HasValue)
            {
                conditions.Add("sc.SITECODE = @SiteCode");
                parameters.Add("SiteCode", siteCode.Value);
            }
            if (supplierId.HasValue)
            {
                conditions.Add("sc.SUPPLIER_ID = @SupplierId");
                parameters.Add("SupplierId", supplierId.Value);
            }

            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            // SiteName has no fallback here, so it is null when the site code is not in sites;
            // sorting IS_PREFERRED descending puts "Y" rows before "N" rows within each item and
            // site.
            var sql = $@"
                SELECT 
                    sc.STOCKCODE AS StockCode,
                    m.STOCKDESC AS StockDesc,
                    sc.SITECODE AS SiteCode,
                    st.DESCRIPTION AS SiteName,
                    sc.SUPPLIER_ID AS SupplierId,
                    sc.PURCHASE_COST AS PurchaseCost,
                    sc.IS_PREFERRED AS IsPreferred
                FROM stock_supplier_costs sc
                LEFT JOIN stockmain m ON sc.STOCKCODE = m.STOCKCODE
                LEFT JOIN sites st ON sc.SITECODE = st.CODE
                {whereClause}
                ORDER BY sc.STOCKCODE, sc.SITECODE, sc.IS_PREFERRED DESC";

            return await connection.QueryAsync<dynamic>(sql, parameters);
        }

        public async Task<bool> SaveSupplierCostAsync(SaveSupplierCostRequest request, HttpContext? httpContext = null)
        {
            // Site and supplier ids must both be above zero, while PurchaseCost is not
            // range-checked.
            if (string.IsNullOrWhiteSpace(request.StockCode) || request.SiteCode <= 0 || request.SupplierId <= 0)
            {
                throw new ArgumentException("Stock Code, Site Code (> 0), and Supplier ID (> 0) are required.");
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // The upsert inserts a new cost row or, when the row clashes with the table's unique
            // key, replaces its cost and preferred flag; marking one supplier as preferred does
            // not change other supplier rows for the same item and site.
            const string sql = @"
                INSERT INTO stock_supplier_costs (
                    STOCKCODE, SITECODE, SUPPLIER_ID, PURCHASE_COST, IS_PREFERRED
                ) VALUES (
                    @StockCode, @SiteCode, @SupplierId, @PurchaseCost, @IsPreferred
                )
                ON DUPLICATE KEY UPDATE
                    PURCHASE_COST = VALUES(PURCHASE_COST),
                    IS_PREFERRED = VALUES(IS_PREFERRED);";

            var param = new
            {
                StockCode = request.StockCode.Trim(),
                SiteCode = request.SiteCode,
                SupplierId = request.SupplierId,
                PurchaseCost = request.PurchaseCost,
                IsPreferred = request.IsPreferred ? "Y" : "N"
            };

            await connection.ExecuteAsync(sql, param);

            // The audit key joins code, site and supplier, such as "A1_3_7", and the action is
            // UPSERT whether a row was inserted or updated; a cost of 12.5 appears as "R12.50".
            await _auditService.LogAsync(
                entityName: "stock_supplier_costs",
                entityId: $"{request.StockCode.Trim()}_{request.SiteCode}_{request.SupplierId}",
                action: "UPSERT",
                httpContext: httpContext,
                postChangeValues: request,
                details: $"Updated site supplier cost for '{request.StockCode.Trim()}' at Site: {request.SiteCode}, Supplier: {request.SupplierId} - R{request.PurchaseCost:F2}"
            );

            return true;
        }
        
        public async Task<IEnumerable<SiteInfoDto>> GetAvailableSitesAsync()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // The LEFT JOIN keeps sites that have no stock rows, which then report a
            // LinkedItemsCount of 0 and, through COALESCE, TotalStockUnits of 0 rather than null.
            const string sql = @"
                SELECT 
                    st.CODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', st.CODE)) AS SiteName,
                    COUNT(DISTINCT s.STOCKCODE) AS LinkedItemsCount,
                    COALESCE(SUM(s.STOCKQTY), 0) AS TotalStockUnits
                FROM sites st
                LEFT JOIN stock s ON st.CODE = s.SITECODE
                GROUP BY st.CODE, st.DESCRIPTION
                ORDER BY st.CODE ASC;";
                
            // The list is materialised so rows from the second query can be appended to it.
            var sites = (await connection.QueryAsync<SiteInfoDto>(sql)).ToList();
            
            // Also include sites that appear in stock but are missing from the sites table
            const string fallbackSql = @"
                SELECT 
                    s.SITECODE AS SiteCode,
                    CONCAT('Site #', s.SITECODE) AS SiteName,
                    COUNT(DISTINCT s.STOCKCODE) AS LinkedItemsCount,
                    COALESCE(SUM(s.STOCKQTY), 0) AS TotalStockUnits
                FROM stock s
                LEFT JOIN sites st ON s.SITECODE = st.CODE
                WHERE st.CODE IS NULL
                GROUP BY s.SITECODE;";
                
            // This second query finds site codes used in stock that have no row in sites, labels
            // them like "Site #9" and totals them in the same way.
            var fallbackSites = await connection.QueryAsync<SiteInfoDto>(fallbackSql);
            sites.AddRange(fallbackSites);
            
            // Both result sets are merged and ordered by site code, so orphan sites appear among
            // the known sites instead of after them.
            return sites.OrderBy(x => x.SiteCode);
        }
    }
}
