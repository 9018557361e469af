/*
 * Fills each debtor record in place with balance figures read over one connection: a company DCL
 * percentage, totals of uncancelled uninvoiced diesel and washbay orders, uninvoiced loads, and
 * net audit balances for two system types minus unallocated amounts. Each source is read once into
 * a case-insensitive dictionary keyed by trimmed sub code. The final loop then only looks up those
 * maps, so the number of queries does not grow with the number of debtors. Each read has an empty
 * catch, so a failed query leaves its figures at zero for every debtor rather than stopping the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Polly;
using Polly.Extensions.Http;
using Dapper;
using MySqlConnector;
using System.IO.Compression;
using FluentFTP;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using JALRODEX.Terminal.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Needs a non-null list whose items have a non-null SubCode, since both are dereferenced
        /// without checks.
        /// </summary>
        public async Task EnrichDebtorsWithCheckBalanceAsync(IDbConnection conn, List<WashbayDebtorLookup> debtors)
        {
            // An empty list returns before any query is sent.
            if (debtors.Count == 0) return;
            
            // Current period key (yyyyMM)
            int currentPeriod = DateTime.Today.Year * 100 + DateTime.Today.Month;
            
            // 1. Retrieve company default DCL percentage
            decimal compDclPerc = 0m;
            try {
                // If this query throws, the default stays 0, and that 0 is what non-arrangement
                // debtors receive below.
                compDclPerc = await conn.ExecuteScalarAsync<decimal>("SELECT COALESCE(DCLPerc, 0) FROM companyinfo LIMIT 1;");
            } catch {}
            
            // 2. Load pending open diesel orders map
            var openDieselMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            try {
                // Null CANCELORDER or INVOICED flags count as 'N', so such rows are summed as open
                // orders.
                var ordersList = await conn.QueryAsync<dynamic>(@"
                SELECT TRIM(SUBCODE) AS SubCode, COALESCE(SUM(COALESCE(ORDERAMOUNT, 0)), 0) AS TotalOrders
                FROM dieseltrans
                WHERE COALESCE(CANCELORDER, 'N') = 'N' AND COALESCE(INVOICED, 'N') = 'N'
                GROUP BY TRIM(SUBCODE);");
                foreach (var row in ordersList) {
                    // Keys are trimmed again and blank codes dropped, so they line up with the
                    // trimmed debtor codes used in the final loop.
                    string ac = Convert.ToString(row.SubCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(ac)) {
                        openDieselMap[ac] = Convert.ToDecimal(row.TotalOrders ?? 0m);
                    }
                }
            } catch {}

            // 3. Load pending open washbay/hose orders map
            var openWashMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            try {
                // When AMOUNT is null the row's DEPOTPRICE is summed instead, and only then is it
                // treated as 0; this table's invoiced flag is CINVOICED.
                var ordersList = await conn.QueryAsync<dynamic>(@"
                SELECT TRIM(SUBCODE) AS SubCode, COALESCE(SUM(COALESCE(AMOUNT, DEPOTPRICE, 0)), 0) AS TotalOrders
                FROM washbaytrans
                WHERE COALESCE(CANCELORDER, 'N') = 'N' AND COALESCE(CINVOICED, 'N') = 'N'
                GROUP BY TRIM(SUBCODE);");
                foreach (var row in ordersList) {
                    string ac = Convert.ToString(row.SubCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(ac)) {
                        openWashMap[ac] = Convert.ToDecimal(row.TotalOrders ?? 0m);
                    }
                }
            } catch {}

            // Sums the sinvsubt subtotal of loads that are neither cancelled nor flagged
            // sinvoiced, per trimmed subcode.
            var uninvoicedLoadsMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            try {
                var loadsList = await conn.QueryAsync<dynamic>(@"
                SELECT TRIM(subcode) AS SubCode, COALESCE(SUM(COALESCE(sinvsubt, 0)), 0) AS TotalLoads
                FROM loadcons
                WHERE COALESCE(cancel, 'N') = 'N' AND COALESCE(sinvoiced, 'N') = 'N'
                GROUP BY TRIM(subcode);");
                foreach (var row in loadsList) {
                    string ac = Convert.ToString(row.SubCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(ac)) {
                        uninvoicedLoadsMap[ac] = Convert.ToDecimal(row.TotalLoads ?? 0m);
                    }
                }
            } catch {}

            // 4. Perform single grouped query against audittrans balances
            var invoicedLoadsMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Both invoiced maps are filled from one grouped query, one column each.
            var invoicedDieselMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            try {
                // Because the period is year*100+month, plain integer comparison orders periods
                // correctly, so a year's month 12 comes before the next year's month 1. A null
                // REFPERIOD becomes 0, so those rows always pass the reference-period test. For
                // loads, CI credit 1000 and a CR debit of 300 give LoadsAuditNet 1000 - 300 = 700.
                // Diesel runs the other way, with DI measured as debit minus credit.
                var rows = await conn.QueryAsync<dynamic>(@"
                SELECT 
                    TRIM(ACCOUNT) AS SubCode,
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 1 AND TRANTYPE = 'CI' THEN (CREDITAMOUNT - DEBITAMOUNT) ELSE 0 END), 0) -
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 1 AND TRANTYPE IN ('CE','CC','CD','CB','CZ','CR') AND COALESCE(REFPERIOD, 0) <= @Period THEN (DEBITAMOUNT - CREDITAMOUNT) ELSE 0 END), 0) AS LoadsAuditNet,
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 2 AND TRANTYPE = 'DI' THEN (DEBITAMOUNT - CREDITAMOUNT) ELSE 0 END), 0) -
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 2 AND TRANTYPE IN ('DE','DC','DD','DB','DZ','DR') AND COALESCE(REFPERIOD, 0) <= @Period THEN (CREDITAMOUNT - DEBITAMOUNT) ELSE 0 END), 0) AS DieselAuditNet
                FROM audittrans
                WHERE TRANPERIOD <= @Period
                  AND SYSTEMTYPE IN (1, 2)
                GROUP BY TRIM(ACCOUNT);", new { Period = currentPeriod });
                foreach (var row in rows) {
                    string ac = Convert.ToString(row.SubCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(ac)) {
                        invoicedLoadsMap[ac] = Convert.ToDecimal(row.LoadsAuditNet ?? 0m);
                        invoicedDieselMap[ac] = Convert.ToDecimal(row.DieselAuditNet ?? 0m);
                    }
                }

                // Overlay unallocated balances from unalltrans
                var unallRows = await conn.QueryAsync<dynamic>(@"
                SELECT 
                    TRIM(account) AS SubCode,
                    COALESCE(SUM(CASE WHEN SystemType = 1 THEN (debitamount - creditamount) ELSE 0 END), 0) AS UnallLoads,
                    COALESCE(SUM(CASE WHEN SystemType = 2 THEN (creditamount - debitamount) ELSE 0 END), 0) AS UnallDiesel
                FROM unalltrans
                WHERE tranperiod <= @Period
                  AND SystemType IN (1, 2)
                GROUP BY TRIM(account);", new { Period = currentPeriod });
                // This runs in the same try as the audit query, so if it fails the audit figures
                // are kept without the unallocated adjustment.
                foreach (var row in unallRows) {
                    string ac = Convert.ToString(row.SubCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(ac)) {
                        // Unallocated amounts are subtracted; an account with audit net 700 and
                        // UnallLoads 200 ends at 500. An account found only here starts from 0 and
                        // goes negative.
                        invoicedLoadsMap[ac] = (invoicedLoadsMap.TryGetValue(ac, out decimal lv) ? lv : 0m) - Convert.ToDecimal(row.UnallLoads ?? 0m);
                        invoicedDieselMap[ac] = (invoicedDieselMap.TryGetValue(ac, out decimal dv) ? dv : 0m) - Convert.ToDecimal(row.UnallDiesel ?? 0m);
                    }
                }
            } catch {}

            // 5. Map results to debtors list
            foreach (var db in debtors) {
                // Trimming makes the lookup match the trimmed keys; letter case is already ignored
                // by the dictionaries.
                string ac = db.SubCode.Trim();
                // Debtors flagged "Y" for a DCL arrangement keep their own DclPerc; every other
                // debtor is overwritten with the company value.
                if (!string.Equals(db.DclArrangement, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    db.DclPerc = compDclPerc;
                }
                
                // Any account missing from a map, including one whose query failed, gets 0 for
                // that figure.
                db.LoadsInvoiced = invoicedLoadsMap.TryGetValue(ac, out decimal lv) ? lv : 0m;
                db.LoadsUninvoiced = uninvoicedLoadsMap.TryGetValue(ac, out decimal luv) ? luv : 0m;
                db.DieselInvoiced = invoicedDieselMap.TryGetValue(ac, out decimal dv) ? dv : 0m;
                db.DieselOpenOrders = openDieselMap.TryGetValue(ac, out decimal dov) ? dov : 0m;
                db.WashbayOpenOrders = openWashMap.TryGetValue(ac, out decimal wov) ? wov : 0m;
            }
        }
    }
}
