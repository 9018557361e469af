/*
 * Builds a cross-site availability report for one stock code. It makes four reads on a single
 * connection: the stock master row, the stock rows for each site and warehouse, the supplier
 * costs, and, for serialized items only, the available serial numbers. Serials are grouped in
 * memory by site and warehouse. Each stock row then picks up its serial list and a supplier cost
 * for its site. Quantities are summed across all rows. For serialized items, each row's stock
 * quantity is compared with its serial count to set a per-row flag and an overall consistency
 * flag.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class InventoryService : IInventoryService
    {
        /// <summary>
        /// Returns null when the code is blank or matches no master row. Every query uses the
        /// trimmed code, so surrounding spaces in the argument do not affect any lookup.
        /// </summary>
        public async Task<GlobalStockAvailabilityResult?> GetGlobalStockAvailabilityAsync(string stockCode)
        {
            // A blank or whitespace code returns before any connection is created.
            if (string.IsNullOrWhiteSpace(stockCode)) return null;

            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Retrieve main stock record properties
            var stockQuery = "SELECT * FROM stockmain WHERE STOCKCODE = @StockCode";
            var stockRow = await connection.QueryFirstOrDefaultAsync<dynamic>(stockQuery, new { StockCode = stockCode.Trim() });
            
            if (stockRow == null) return null;

            // Only a value of "Y", in any case, marks the item as serialized; null or any other
            // value gives false. This flag decides whether serials are queried and whether
            // quantity checks apply.
            bool isSerialized = stockRow?.SERIALIZED?.ToString()?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true;

            // Initialize response 
            var result = new GlobalStockAvailabilityResult
            {
                StockCode = stockRow?.STOCKCODE?.ToString() ?? "",
                StockDesc = stockRow?.STOCKDESC?.ToString() ?? "",
                Category = (stockRow?.CATEGORY != null) ? Convert.ToInt32(stockRow.CATEGORY) : null,
                SystemType = (stockRow?.SYSTEMTYPE != null) ? Convert.ToInt32(stockRow.SYSTEMTYPE) : null,
                GlCode = stockRow?.GLCODE?.ToString(),
                ServiceItem = (stockRow?.SERVICEITEM)?.ToString()?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
                Suspended = stockRow?.SUSPENDED?.ToString()?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
                Serialized = isSerialized,
                StockStdPerc = (stockRow?.STOCKSTDPERC != null) ? Convert.ToDecimal(stockRow.STOCKSTDPERC) : 0,
                StockDedPerc = (stockRow?.STOCKDEDPERC != null) ? Convert.ToDecimal(stockRow.STOCKDEDPERC) : 0,
                StockSpePerc = (stockRow?.STOCKSPEPERC != null) ? Convert.ToDecimal(stockRow.STOCKSPEPERC) : 0
            };

            // 2. Fetch site-warehouse stock breakdowns
            string breakdownQuery = @"
                SELECT 
                    s.SITECODE,
                    st.DESCRIPTION AS SITENAME,
                    s.WAREHOUSE,
                    mw.DESCRIPTION AS WAREHOUSENAME,
                    s.LOCATION,
                    s.STOCKQTY,
                    s.MINLEVEL,
                    s.MAXLEVEL,
                    s.BACKORDER,
                    s.JOBCARDQTY,
                    s.REQUESTQTY,
                    (s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY)) AS AVAILABLE_QTY
                FROM stock s
                LEFT JOIN sites st ON s.SITECODE = st.CODE
                LEFT JOIN main_warehouse mw ON s.WAREHOUSE = mw.CODE AND s.SITECODE = mw.SITECODE
                WHERE s.STOCKCODE = @StockCode
                ORDER BY s.SITECODE ASC, s.WAREHOUSE ASC;";

            // The result keeps the SQL order of site, then warehouse. Because of the left joins, a
            // row with no matching site or warehouse record is still returned, with a null name
            // that gets a fallback further down.
            var breakdownRows = await connection.QueryAsync<dynamic>(breakdownQuery, new { StockCode = stockCode.Trim() });
            var breakdownList = breakdownRows.ToList();

            // 3. Fetch all supplier costs
            string costQuery = @"
                SELECT SITECODE, SUPPLIER_ID, PURCHASE_COST, IS_PREFERRED 
                FROM stock_supplier_costs 
                WHERE STOCKCODE = @StockCode;";

            // Costs for every site are loaded in one query and then filtered in memory for each
            // breakdown row, instead of querying once per site.
            var costRows = await connection.QueryAsync<dynamic>(costQuery, new { StockCode = stockCode.Trim() });
            var costList = costRows.ToList();

            // 4. Fetch all AVAILABLE serial numbers grouped by site and warehouse
            var serialsBySiteWh = new Dictionary<(int Site, int Wh), List<string>>();
            // For non-serialized items the dictionary stays empty, so every breakdown row gets an
            // empty serial list and a count of 0.
            if (isSerialized)
            {
                string serialQuery = @"
                    SELECT SITECODE, WAREHOUSE, SERIAL_NUMBER 
                    FROM stock_serials 
                    WHERE STOCKCODE = @StockCode AND STATUS = 'AVAILABLE'
                    ORDER BY SITECODE, WAREHOUSE, SERIAL_NUMBER;";

                var serialRows = await connection.QueryAsync<dynamic>(serialQuery, new { StockCode = stockCode.Trim() });
                foreach (var r in serialRows)
                {
                    int site = Convert.ToInt32(r.SITECODE);
                    // A serial with a null warehouse is grouped under warehouse 1, so it counts
                    // against the row for warehouse 1 of that site.
                    int wh = r.WAREHOUSE != null ? Convert.ToInt32(r.WAREHOUSE) : 1;
                    string serialNo = r.SERIAL_NUMBER?.ToString() ?? "";

                    var key = (site, wh);
                    // Because the query sorts by serial number, each grouped list keeps the
                    // database's serial ordering.
                    if (!serialsBySiteWh.ContainsKey(key)) serialsBySiteWh[key] = new List<string>();
                    serialsBySiteWh[key].Add(serialNo);
                }
            }

            // 5. Map and aggregate all site-warehouse rows
            decimal globalStockQty = 0;
            decimal globalJobCardQty = 0;
            decimal globalRequestQty = 0;
            int totalActiveSerials = 0;
            // Starts true and becomes false as soon as any row fails the serial check. It is never
            // reset to true.
            bool allChecksValid = true;

            foreach (var bRow in breakdownList)
            {
                int sitecode = Convert.ToInt32(bRow.SITECODE);
                int wh = Convert.ToInt32(bRow.WAREHOUSE);
                
                decimal stockQ = Convert.ToDecimal(bRow.STOCKQTY);
                decimal jobQ = Convert.ToDecimal(bRow.JOBCARDQTY);
                decimal reqQ = Convert.ToDecimal(bRow.REQUESTQTY);
                decimal availQ = Convert.ToDecimal(bRow.AVAILABLE_QTY);

                globalStockQty += stockQ;
                globalJobCardQty += jobQ;
                globalRequestQty += reqQ;

                var key = (sitecode, wh);
                // A row with no grouped serials gets a new empty list. Otherwise the dictionary's
                // own list is passed on to the breakdown entry.
                var serials = serialsBySiteWh.ContainsKey(key) ? serialsBySiteWh[key] : new List<string>();
                int activeSerialsCount = serials.Count;
                totalActiveSerials += activeSerialsCount;

                // For serialized stock, the stock quantity must equal the serial count exactly.
                // For example, a stock quantity of 5 with 4 available serials marks the row as out
                // of sync. Non-serialized rows always pass.
                bool isSynced = !isSerialized || (stockQ == activeSerialsCount);
                if (!isSynced) allChecksValid = false;

                // Fetch preferred supplier, otherwise any supplier of the site
                var prefCost = costList.FirstOrDefault(c => Convert.ToInt32(c.SITECODE) == sitecode && c.IS_PREFERRED?.ToString()?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true) 
                               ?? costList.FirstOrDefault(c => Convert.ToInt32(c.SITECODE) == sitecode);
                
                // A null or blank site name falls back to a label built from the code, so site 3
                // becomes "Site #3". Warehouse names follow the same pattern.
                string siteName = bRow.SITENAME?.ToString()?.Trim() is string sn && !string.IsNullOrEmpty(sn) ? sn : $"Site #{sitecode}";
                string whName = bRow.WAREHOUSENAME?.ToString()?.Trim() is string wn && !string.IsNullOrEmpty(wn) ? wn : $"WH #{wh}";

                // If no cost row exists for the site, the supplier id and cost are left null.
                result.SiteBreakdown.Add(new SiteWarehouseStockBreakdown
                {
                    SiteCode = sitecode,
                    SiteName = siteName,
                    Warehouse = wh,
                    WarehouseName = whName,
                    Location = bRow.LOCATION != null ? Convert.ToInt32(bRow.LOCATION) : null,
                    StockQty = stockQ,
                    MinLevel = Convert.ToDecimal(bRow.MINLEVEL),
                    MaxLevel = Convert.ToDecimal(bRow.MAXLEVEL),
                    BackOrder = Convert.ToDecimal(bRow.BACKORDER),
                    JobCardQty = jobQ,
                    RequestQty = reqQ,
                    AvailableQty = availQ,
                    PreferredSupplierId = prefCost != null ? Convert.ToInt32(prefCost.SUPPLIER_ID) : null,
                    PreferredSupplierCost = prefCost != null ? Convert.ToDecimal(prefCost.PURCHASE_COST) : null,
                    ActiveSerialsCount = activeSerialsCount,
                    IsSerialSyncValid = isSynced,
                    AvailableSerialNumbers = serials
                });
            }

            // 6. Build overall summary block
            result.TotalStockQty = globalStockQty;
            result.TotalJobCardQty = globalJobCardQty;
            result.TotalRequestQty = globalRequestQty;
            // The total is derived from the summed totals, not from the per-row AVAILABLE_QTY
            // values. For example, stock 10 and 4, job cards 2 and 1, and requests 3 and 0 give 14
            // - (3 + 3) = 8.
            result.TotalAvailableQty = globalStockQty - (globalJobCardQty + globalRequestQty);
            // Only serials whose site and warehouse match a breakdown row are counted. Serials for
            // a pair that has no stock row are left out of this total.
            result.TotalActiveSerials = totalActiveSerials;
            // For non-serialized items this is always true. It is also true when there are no
            // breakdown rows, since the flag is never cleared in that case.
            result.GlobalSerialConsistencyValid = !isSerialized || allChecksValid;

            // A stock code with a master row but no stock rows still returns a result, with an
            // empty breakdown and all totals at zero.
            return result;
        }
    }
}
