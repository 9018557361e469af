/*
 * Serves lookup data for the fixed and variable cost report: the company name and a list of
 * clients that have at least one contract eligible for the report. Database rows are read as
 * dynamic objects through Dapper and turned into strings by SafeStr. Two keyword classifiers sort
 * contract names into credit-adjustment and non-revenue slot kinds by case-insensitive substring
 * match.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/transport/reports/fixed-variable-cost")]
    public partial class FixedVariableCostReportController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;

        public FixedVariableCostReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Turns any database value into a trimmed string: null and DBNull become empty, byte
        /// arrays are decoded as UTF-8, and other values go through Convert.ToString.
        /// </summary>
        private static string SafeStr(object? val)
        {
            if (val == null || val is DBNull) return string.Empty;
            if (val is string s) return s.Trim();
            if (val is byte[] b) return System.Text.Encoding.UTF8.GetString(b).Trim();
            return (Convert.ToString(val) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Matching ignores case because the name is upper-cased first, so "Truck wash" becomes
        /// "TRUCK WASH" and matches on WASH. Blank or null names never count as credit adjustments.
        /// </summary>
        private static bool IsCreditAdjustmentContract(string contractName)
        {
            if (string.IsNullOrWhiteSpace(contractName)) return false;
            var upper = contractName.Trim().ToUpperInvariant();
            return upper.Contains("SERVICE") || upper.Contains("BREAKDOWN") || upper.Contains("ACCIDENT") || upper.Contains("WASH");
        }

        /// <summary>
        /// Every credit-adjustment name also counts as non-revenue; the extra phrases add contracts
        /// for delays and idle time.
        /// </summary>
        private static bool IsNonRevenueSlotContract(string contractName)
        {
            if (string.IsNullOrWhiteSpace(contractName)) return false;
            var upper = contractName.Trim().ToUpperInvariant();
            return IsCreditAdjustmentContract(upper)
                || upper.Contains("NO WORK")
                || upper.Contains("BEHIND WITH WORK")
                || upper.Contains("OFFLOADING DELAY")
                || upper.Contains("LOADING DELAY");
        }

        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var companyInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT companyname, COALESCE(LOADCONPREFIX, '') AS LoadconPrefix FROM companyinfo LIMIT 1");
            string companyName = Convert.ToString(companyInfo?.companyname)?.Trim() ?? "Transport Carrier";
            string loadconPrefix = Convert.ToString(companyInfo?.LoadconPrefix)?.Trim() ?? "";

            // A contract qualifies when it has a positive slot count and a positive km or toll
            // rate, taken either from its price list or from a loadcon that is not cancelled. The
            // joins can repeat a contract, so COUNT(DISTINCT) counts each contract once per
            // client.
            var sql = @"
                SELECT DISTINCT
                    c.DEBCODE AS Code,
                    COALESCE(cl.DEB_NAME, c.DEBCODE) AS Name,
                    COUNT(DISTINCT c.CONTRACTNO) AS EligibleContractsCount
                FROM contracts c
                LEFT JOIN clients cl ON c.DEBCODE = cl.DEB_CODE
                LEFT JOIN contract_price_list p ON c.CONTRACTNO = p.CONTRACTNO
                LEFT JOIN loadcons l ON c.CONTRACTNO = l.CONTRACTNO AND COALESCE(l.CANCEL, 'N') != 'Y'
                WHERE c.DEBCODE IS NOT NULL 
                  AND TRIM(c.DEBCODE) != ''
                  AND COALESCE(c.slots, 0) > 0
                  AND (
                      COALESCE(p.kmsprice, 0) > 0 
                      OR COALESCE(p.tollprice, 0) > 0
                      OR COALESCE(l.Kmrate, 0) > 0
                      OR COALESCE(l.tollfees, 0) > 0
                  )
                GROUP BY c.DEBCODE, cl.DEB_NAME
                ORDER BY Name ASC";

            var rawData = await connection.QueryAsync<dynamic>(sql);
            // Turns the dynamic rows into typed objects, so code and name are trimmed and the
            // count becomes an int.
            var clients = rawData.Select(r => new {
                Code = SafeStr(r.Code),
                Name = SafeStr(r.Name),
                EligibleContractsCount = Convert.ToInt32(r.EligibleContractsCount ?? 0)
            }).ToList();

            return Ok(new { companyName, clients });
        }
    }
}
