/*
 * Returns a per-load scan summary. One aggregate query over scancsloads counts all scans, counts
 * those with SCANTYPE 1, and takes the newest scan date, and the result becomes a JSON object. The
 * class also declares a string-to-bool dictionary.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Utils;
using Talnomex.Dashboard.Backend.Database;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        [HttpGet("{id:int}/documents/summary")]
        public async Task<IActionResult> GetLoadDocumentsSummary(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            const string summarySql = @"
                SELECT 
                    COUNT(1) AS TotalCount,
                    SUM(CASE WHEN SCANTYPE = 1 THEN 1 ELSE 0 END) AS PodCount,
                    MAX(SCANDATE) AS LatestScanDate
                FROM scancsloads
                WHERE LOADCONNO = @Id";

            // When no rows match, COUNT yields 0 but SUM and MAX yield NULL, so the ?? 0 defaults
            // below turn Pod into 0 while LatestScan stays null.
            var summary = await connection.QueryFirstOrDefaultAsync<dynamic>(summarySql, new { Id = id });

            return Ok(new
            {
                LoadConNo = id,
                Total = Convert.ToInt32(summary?.TotalCount ?? 0),
                Pod = Convert.ToInt32(summary?.PodCount ?? 0),
                HasPod = Convert.ToInt32(summary?.PodCount ?? 0) > 0,
                LatestScan = summary?.LatestScanDate
            });
        }

        /// <summary>
        /// Because the field is static, every request and controller instance shares it; keys
        /// compare ignoring case, so "A" and "a" reach one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _autonoIsStringByDb = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }
}
