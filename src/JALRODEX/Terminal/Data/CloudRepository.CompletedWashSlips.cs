/*
 * Reads completed, non-cancelled washbay orders for the configured depot from the cloud MySQL
 * database and returns them as slip summaries, optionally narrowed by a free-text search. One
 * joined query pulls each order with its shift payment, authorization and subscriber rows, and
 * COALESCE picks the first non-null value in the listed order for each field. The rows are then
 * cut to one per order number. Slips with no wash type names get them from a second query. Slips
 * with no inclusive amount get VAT worked out from the exclusive amount.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySqlConnector;
using Dapper;
using JALRODEX.Terminal.Core;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        // ----- COMPLETED WASHBAY SLIPS QUERY -----
        public async Task<List<CompletedWashSlipSummary>> GetCompletedWashbaySlipsAsync(string? search = null, int limit = 50)
        {
            using var conn = CreateConnection();
            // Runs on the same connection before the main query, which joins washbayauthorized.
            await EnsureWashbayAuthorizedSchemaAsync(conn);

            // A depot code of 0 turns off the depot filter in the WHERE clause, so every depot's
            // orders qualify.
            int depotCode = _settings.DepotCode;

            string searchStr = (search ?? string.Empty).Trim();
            int searchInt = 0;
            // A search that is not a whole number leaves searchInt at 0. For example, "ABC12"
            // matches only through the LIKE branches, while "4521" also matches order 4521
            // exactly.
            int.TryParse(searchStr, out searchInt);

            // An empty search makes the first OR true, so no text filter applies. The joins can
            // return several rows for one order, such as two payments. LIMIT counts these joined
            // rows, so fewer than MaxRows distinct orders may come back.
            string sql = @"
            SELECT 
                w.ORDERNO AS OrderNo,
                TRIM(COALESCE(w.CINVNO, p.invoiceno, wa.invoiceno, '')) AS InvoiceNo,
                TRIM(COALESCE(p.receiptno, wa.receiptno, '')) AS ReceiptNo,
                COALESCE(wa.completeddatetime, p.captured_at, w.CAPTUREDATETIME, NOW()) AS CompletedAt,
                TRIM(COALESCE(w.HORSEREGNO, p.horseregno, '')) AS HorseRegNo,
                TRIM(COALESCE(w.FLEETNO, '')) AS FleetNo,
                TRIM(COALESCE(w.DRIVER, p.drivername, wa.drivername, '')) AS DriverName,
                TRIM(COALESCE(w.SUBCODE, p.subcode, '999999')) AS SubCode,
                TRIM(COALESCE(s.CRNAME, p.subname, w.SUBCODE, 'Walk-In')) AS SubName,
                TRIM(COALESCE(wa.washtypes_names, '')) AS WashTypesSummary,
                UPPER(TRIM(COALESCE(p.payment_type, wa.payment_type, 'ACCOUNT'))) AS PaymentMethod,
                COALESCE(w.CINVEXCL, p.amount_excl, w.AMOUNT, w.DEPOTPRICE, 0) AS AmountExcl,
                COALESCE(w.CINVVAT, p.vat_amount, 0) AS VatAmount,
                COALESCE(w.CINVINCL, p.amount_incl, 0) AS AmountIncl,
                COALESCE(wa.bayno, 1) AS BayNumber,
                TRIM(COALESCE(wa.completedattendant, wa.attendant, p.captured_by, 'Washbay')) AS AttendantName,
                CASE WHEN COALESCE(w.MANUALTRAN, 'N') = 'Y' OR COALESCE(wa.is_non_order, 'N') = 'Y' THEN 1 ELSE 0 END AS IsNonOrder
            FROM washbaytrans w
            LEFT JOIN truckstop_shift_payments p ON p.orderno = w.ORDERNO AND p.system_module = 'WASHBAY'
            LEFT JOIN washbayauthorized wa ON wa.washorder = w.ORDERNO
            LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(w.SUBCODE)
            WHERE (COALESCE(w.CINVOICED, 'N') = 'Y' OR COALESCE(w.ORDERCOMP, 'N') = 'Y')
              AND COALESCE(w.CANCELORDER, 'N') = 'N'
              AND (@DepotCode = 0 OR w.DEPOTCODE = @DepotCode)
              AND (
                  @CleanSearch = ''
                  OR w.ORDERNO = @SearchOrderInt
                  OR w.CINVNO LIKE CONCAT('%', @CleanSearch, '%')
                  OR p.invoiceno LIKE CONCAT('%', @CleanSearch, '%')
                  OR p.receiptno LIKE CONCAT('%', @CleanSearch, '%')
                  OR w.HORSEREGNO LIKE CONCAT('%', @CleanSearch, '%')
                  OR w.SUBCODE LIKE CONCAT('%', @CleanSearch, '%')
                  OR s.CRNAME LIKE CONCAT('%', @CleanSearch, '%')
                  OR w.DOCKET LIKE CONCAT('%', @CleanSearch, '%')
              )
            ORDER BY w.ORDERNO DESC
            LIMIT @MaxRows;";

            // Clamping keeps the row limit between 1 and 200, so a limit of 0 becomes 1 and a
            // limit of 500 becomes 200.
            var result = (await conn.QueryAsync<CompletedWashSlipSummary>(sql, new {
                DepotCode = depotCode,
                CleanSearch = searchStr,
                SearchOrderInt = searchInt,
                MaxRows = Math.Clamp(limit, 1, 200)
            })).ToList();

            // Global duplicate removal safety on distinct list data sets
            var distinctList = result
                .GroupBy(r => r.OrderNo)
                .Select(g => g.First())
                .ToList();

            // Fetch dynamic wash type description mapping if the WashTypesSummary column is null or empty
            var orderIdsWithoutWashNames = distinctList
                .Where(r => string.IsNullOrWhiteSpace(r.WashTypesSummary))
                .Select(r => r.OrderNo)
                .ToArray();

            // The second query runs only when at least one slip lacks wash type names.
            if (orderIdsWithoutWashNames.Length > 0)
            {
                // Dapper expands IN @OrderIds into one parameter per array element.
                var washTypesQuery = @"
                SELECT wot.ORDERNO, COALESCE(wt.`NAME`, CONCAT('Wash Type #', wot.WASHTYPE)) AS WashTypeName
                FROM washordertypes wot
                LEFT JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                WHERE wot.ORDERNO IN @OrderIds;";
                
                // The rows are dynamic, so ORDERNO and WashTypeName are cast to int and string
                // where they are used.
                var washTypesRows = (await conn.QueryAsync(washTypesQuery, new { OrderIds = orderIdsWithoutWashNames })).ToList();
                
                foreach (var item in distinctList.Where(r => string.IsNullOrWhiteSpace(r.WashTypesSummary)))
                {
                    var matching = washTypesRows
                        .Where(x => (int)x.ORDERNO == item.OrderNo)
                        .Select(x => ((string)x.WashTypeName).Trim())
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Distinct()
                        .ToList();
                    
                    // Names are trimmed, blanks are dropped and duplicates are removed before
                    // joining with ", ". An order with no usable names gets the fixed label.
                    item.WashTypesSummary = matching.Count > 0 ? string.Join(", ", matching) : "Standard Truck Wash";
                }
            }

            // Fill in VAT where the inclusive amount is missing
            foreach (var item in distinctList)
            {
                // Only slips with a zero or negative inclusive amount but a positive exclusive
                // amount are changed.
                if (item.AmountIncl <= 0 && item.AmountExcl > 0)
                {
                    // VAT is 15% of the exclusive amount, rounded to cents. For example, 10.05
                    // gives 1.5075, which rounds to 1.51.
                    item.VatAmount = Math.Round(item.AmountExcl * 0.15m, 2, MidpointRounding.AwayFromZero);
                    // Continuing that example, the inclusive amount becomes 10.05 + 1.51 = 11.56.
                    item.AmountIncl = item.AmountExcl + item.VatAmount;
                }
            }

            // GroupBy keeps the order in which keys first appear, so the list stays sorted by
            // order number, highest first.
            return distinctList;
        }
    }
}
