/*
 * Serves a paged register of supplier transactions of types CI, CC and CD from audittrans, with
 * supplier names joined from subgeneralinfo. The optional query filters build one WHERE clause and
 * one parameter bag. Both are shared by a totals query over the whole filtered set and by the page
 * query. The page query can add a scanned-document number when the scancssuppliers table exists.
 * CI rows on the page are then enriched with their linked CC and CD amounts and note numbers
 * through one extra query, joined in memory by an "account|invoice" key.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    /// <summary>
    /// Any thrown exception ends in the catch at the bottom, which returns a 500 carrying the
    /// exception message.
    /// </summary>
    [HttpGet("supplier-invoices")]
    public async Task<IActionResult> GetSupplierInvoices(
        [FromQuery] string? supplierCode,
        [FromQuery] string? search,
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            // The using declaration disposes the connection when the method returns, after every
            // query has run.
            using var conn = _dbConnectionFactory.CreateConnection();

            // This fixed type filter is always present, so the joined WHERE clause is never empty.
            var whereClauses = new List<string>
            {
                "a.TRANTYPE IN ('CI', 'CC', 'CD')"
            };

            var parameters = new DynamicParameters();

            // The value "all" works like an empty value and applies no supplier filter.
            if (!string.IsNullOrWhiteSpace(supplierCode) && supplierCode != "all")
            {
                whereClauses.Add("a.ACCOUNT = @SupplierCode");
                parameters.Add("SupplierCode", supplierCode.Trim());
            }

            if (dateFrom.HasValue)
            {
                whereClauses.Add("a.TRANDATE >= @DateFrom");
                // Only the date part is kept, so the lower bound starts at midnight of dateFrom.
                parameters.Add("DateFrom", dateFrom.Value.Date);
            }

            if (dateTo.HasValue)
            {
                whereClauses.Add("a.TRANDATE <= @DateTo");
                // This bound is midnight of dateTo, so if TRANDATE carries a time, rows later that
                // day fall outside the range.
                parameters.Add("DateTo", dateTo.Value.Date);
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                whereClauses.Add("(a.TRANNO LIKE @Search OR s.CRNAME LIKE @Search OR a.REASON LIKE @Search)");
                // The term is wrapped on both sides, so "45" becomes "%45%" and matches anywhere
                // in the number, the supplier name or the reason.
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            // Only fixed SQL fragments are joined here, and user values reach the query through
            // parameters.
            var whereClause = string.Join(" AND ", whereClauses);

            // These totals cover every filtered row, not only the current page. CI contributes
            // SUBTOTAL as excl and CREDITAMOUNT as incl. CC contributes DEBITAMOUNT and CD
            // contributes CREDITAMOUNT.
            var statsSql = @"
                    SELECT COUNT(*) AS TotalCount,
                           COALESCE(SUM(CASE WHEN a.TRANTYPE = 'CI' THEN a.SUBTOTAL ELSE 0 END), 0) AS TotalInvoicedExcl,
                           COALESCE(SUM(CASE WHEN a.TRANTYPE = 'CI' THEN a.CREDITAMOUNT ELSE 0 END), 0) AS TotalInvoicedIncl,
                           COALESCE(SUM(CASE WHEN a.TRANTYPE = 'CC' THEN a.DEBITAMOUNT ELSE 0 END), 0) AS TotalCredited,
                           COALESCE(SUM(CASE WHEN a.TRANTYPE = 'CD' THEN a.CREDITAMOUNT ELSE 0 END), 0) AS TotalDebited
                    FROM audittrans a
                    LEFT JOIN subgeneralinfo s ON a.ACCOUNT = s.CRNUMBER
                    WHERE " + whereClause + ";";

            // The single row is read dynamically, and a null result is handled with
            // null-conditional access when the response is built.
            var stats = await conn.QueryFirstOrDefaultAsync(statsSql, parameters);

            // For example, page 3 with pageSize 50 gives offset 100. A page of 0 or less clamps to
            // offset 0.
            var offset = Math.Max(0, (page - 1) * pageSize);
            // Limit and Offset are referenced only by the page query below.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            var hasScansRegister = await TableExistsCachedAsync(conn, "scancssuppliers");

            // The subquery returns the highest scan AUTONO whose TRANNO matches and whose SUPPCODE
            // equals the account or is blank. Without the table the column is NULL, so the row
            // shape stays the same either way.
            var docAutoNoColumnExpr = hasScansRegister
                ? @"(SELECT sdoc.AUTONO
                            FROM scancssuppliers sdoc
                            WHERE sdoc.TRANNO = a.TRANNO
                              AND (sdoc.SUPPCODE = a.ACCOUNT OR sdoc.SUPPCODE = '')
                            ORDER BY sdoc.AUTONO DESC
                            LIMIT 1)"
                : "NULL";

            // TotalAmount follows the same column choice as the totals query: DEBITAMOUNT for CC,
            // CREDITAMOUNT otherwise. Sorting by AUTONO after the date keeps rows from the same
            // day in a fixed order across pages.
            var sql = $@"
                    SELECT a.AUTONO AS AutoNo,
                           a.TRANTYPE AS TranType,
                           a.TRANNO AS TranNo,
                           a.ACCOUNT AS SupplierCode,
                           COALESCE(s.CRNAME, a.ACCOUNT) AS SupplierName,
                           a.TRANDATE AS TranDate,
                           COALESCE(a.SUBTOTAL, 0) AS Subtotal,
                           COALESCE(a.VATAMOUNT, 0) AS VatAmount,
                           CASE WHEN a.TRANTYPE = 'CC' THEN a.DEBITAMOUNT ELSE a.CREDITAMOUNT END AS TotalAmount,
                           COALESCE(a.REASON, '') AS Reason,
                           COALESCE(a.LINKEDINVNO, '') AS LinkedInvNo,
                           a.LOADDIESELORDER AS LinkedOrderOrJob,
                           {docAutoNoColumnExpr} AS DocumentAutoNo
                    FROM audittrans a
                    LEFT JOIN subgeneralinfo s ON a.ACCOUNT = s.CRNUMBER
                    WHERE {whereClause}
                    ORDER BY a.TRANDATE DESC, a.AUTONO DESC
                    LIMIT @Limit OFFSET @Offset;";

            var rows = await conn.QueryAsync(sql, parameters);
            // The rows are turned into a list so they can be extended in place below and then
            // returned.
            var items = rows.ToList();

            // Batch-enrich every supplier-invoice row with its linked CC / CD
            // amounts using at most ONE extra round-trip to the database,
            // regardless of page size.
            var ciRows = items.Where(r => string.Equals((string)(r.TranType ?? ""), "CI", StringComparison.OrdinalIgnoreCase)
                                          && !string.IsNullOrWhiteSpace((string)(r.TranNo ?? ""))).ToList();

            // CC and CD rows, and CI rows with a blank TranNo, are returned without the four added
            // fields.
            if (ciRows.Count > 0)
            {
                // supplierCodes holds the distinct trimmed CI transaction numbers, which are
                // passed as CiTranNos.
                var supplierCodes = ciRows.Select(r => ((string)r.TranNo).Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // supplierCodesFiltered holds the distinct non-blank supplier codes from the same
                // CI rows.
                var supplierCodesFiltered = ciRows.Select(r => ((string)(r.SupplierCode ?? "")).Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

                // If every CI row has a blank supplier code, the lookup is skipped entirely.
                if (supplierCodes.Length > 0 && supplierCodesFiltered.Length > 0)
                {
                    // The two IN lists match any pairing of supplier and invoice number, so extra
                    // rows can come back. They do no harm, because lookups use the exact
                    // account|invoice key. Descending AUTONO means the first note seen for a key
                    // is the latest one.
                    const string adjacencySql = @"
                            SELECT a.ACCOUNT AS Account,
                                   a.LINKEDINVNO AS LinkedInvNo,
                                   a.TRANTYPE AS TranType,
                                   a.TRANNO AS TranNo,
                                   a.AUTONO AS AutoNo,
                                   CASE WHEN a.TRANTYPE = 'CC' THEN COALESCE(a.DEBITAMOUNT, 0) ELSE COALESCE(a.CREDITAMOUNT, 0) END AS Amount
                            FROM audittrans a
                            WHERE a.ACCOUNT IN @SuppCodes
                              AND a.TRANTYPE IN ('CC', 'CD')
                              AND a.LINKEDINVNO IN @CiTranNos
                            ORDER BY a.AUTONO DESC;";

                    // Dapper expands each array into an IN list.
                    var linkedRows = await conn.QueryAsync(adjacencySql, new { SuppCodes = supplierCodesFiltered, CiTranNos = supplierCodes });
                    var linkedList = linkedRows.ToList();

                    var ccByInv = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    var cdByInv = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    var ccNoteNo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var cdNoteNo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var row in linkedList)
                    {
                        var account = ((string)(row.Account ?? "")).Trim();
                        var linked = ((string?)(row.LinkedInvNo ?? "") ?? "").Trim();
                        // For example, account "SUP01" and linked invoice "INV100" give the key
                        // "SUP01|INV100". The dictionaries compare keys ignoring case.
                        var key = $"{account}|{linked}";
                        var tranType = ((string?)(row.TranType ?? "") ?? "").Trim().ToUpperInvariant();
                        var tranNo = ((string?)(row.TranNo ?? "") ?? "").Trim();
                        // A null amount counts as 0.
                        decimal amount = Convert.ToDecimal(row.Amount ?? 0);

                        if (tranType == "CC")
                        {
                            // Amounts add up per key, so CC rows of 100 and 25 against one invoice
                            // give 125.
                            ccByInv[key] = (ccByInv.TryGetValue(key, out var prev) ? prev : 0m) + amount;
                            // Because of the AUTONO DESC order, the first stored number is the
                            // latest note. Blank numbers are skipped, so the next non-blank note
                            // takes their place.
                            if (!ccNoteNo.ContainsKey(key) && tranNo.Length > 0)
                            {
                                ccNoteNo[key] = tranNo;
                            }
                        }
                        else if (tranType == "CD")
                        {
                            cdByInv[key] = (cdByInv.TryGetValue(key, out var prev) ? prev : 0m) + amount;
                            if (!cdNoteNo.ContainsKey(key) && tranNo.Length > 0)
                            {
                                cdNoteNo[key] = tranNo;
                            }
                        }
                    }

                    // The key is built the same way as in the loop above, from the trimmed
                    // supplier code and TranNo, so it matches the linked rows.
                    foreach (var row in ciRows)
                    {
                        var account = ((string?)(row.SupplierCode ?? "") ?? "").Trim();
                        var tranNo = ((string?)(row.TranNo ?? "") ?? "").Trim();
                        var key = $"{account}|{tranNo}";
                        // Dapper's dynamic rows implement IDictionary<string, object>, so the new
                        // keys appear as extra properties in the JSON.
                        var dict = (IDictionary<string, object>)row;
                        // When no linked rows are found, the defaults are 0 and an empty string,
                        // so every enriched CI row carries all four fields.
                        dict["TotalCredit"] = ccByInv.TryGetValue(key, out var cc) ? cc : 0m;
                        dict["TotalDebit"] = cdByInv.TryGetValue(key, out var cd) ? cd : 0m;
                        dict["LatestCreditNoteNo"] = ccNoteNo.TryGetValue(key, out var ccN) ? ccN : string.Empty;
                        dict["LatestDebitNoteNo"] = cdNoteNo.TryGetValue(key, out var cdN) ? cdN : string.Empty;
                    }
                }
            }

            // page and pageSize are echoed back exactly as received, even when the offset was
            // clamped.
            return Ok(new
            {
                items,
                totalCount = Convert.ToInt32(stats?.TotalCount ?? 0),
                totalInvoicedExcl = Convert.ToDecimal(stats?.TotalInvoicedExcl ?? 0),
                totalInvoicedIncl = Convert.ToDecimal(stats?.TotalInvoicedIncl ?? 0),
                totalCredited = Convert.ToDecimal(stats?.TotalCredited ?? 0),
                totalDebited = Convert.ToDecimal(stats?.TotalDebited ?? 0),
                page,
                pageSize
            });
        }
        catch (Exception ex)
        {
            // The error body carries a fixed message plus the exception text.
            return StatusCode(500, new { error = "Failed to load supplier invoices register", details = ex.Message });
        }
    }
}
