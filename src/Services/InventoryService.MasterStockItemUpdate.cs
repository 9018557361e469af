/*
 * Updates one master stock row in three steps: it checks the stock code, reads the current row as
 * a before-image, then writes the editable columns from the request. Finally it records an audit
 * entry that pairs that before-image with the request. The read has to come before the update, or
 * the audit would capture the new values; a missing row stops the method before anything is
 * written.
 */
using System;
using Dapper;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class InventoryService : IInventoryService
    {
        /// <summary>
        /// Problems surface as exceptions, never as false; reaching the end means both the update
        /// and the audit log call completed.
        /// </summary>
        public async Task<bool> UpdateMasterStockItemAsync(string stockCode, SaveStockMainRequest request, HttpContext httpContext)
        {
            if (string.IsNullOrWhiteSpace(stockCode))
                throw new ArgumentException("Stock Code is required.");

            // The using declaration disposes the connection when the method returns or throws.
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Fetch current data snapshot for the Audit Trail (Before Changes)
            string selectSql = "SELECT * FROM stockmain WHERE STOCKCODE = @StockCode";
            // Trimming lets " A100 " match row "A100"; dynamic keeps every column for the audit.
            var preChangeStockRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(selectSql, new { StockCode = stockCode.Trim() });

            if (preChangeStockRecord == null)
                throw new KeyNotFoundException($"Stock code '{stockCode}' not found.");

            // 2. Perform the Database Update
            string updateSql = @"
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

            // Booleans become "Y"/"N" flags, so ServiceItem true stores "Y"; a null GlCode stays
            // null and is written as NULL.
            var parameters = new
            {
                StockCode = stockCode.Trim(),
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

            // The affected-row count is discarded; the lookup above is the only existence check.
            await conn.ExecuteAsync(updateSql, parameters);

            // 3. Log Audit Trail Entry
            await _auditService.LogAsync(
                entityName: "stockmain",
                entityId: stockCode.Trim(),
                action: "UPDATE",
                httpContext: httpContext,
                preChangeValues: preChangeStockRecord,
                postChangeValues: request,
                details: $"Updated master stock item '{stockCode.Trim()}'"
            );

            return true;
        }
    }
}
