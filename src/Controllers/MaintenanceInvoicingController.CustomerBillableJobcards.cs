/*
 * Serves a paged list of job cards that are neither cancelled nor invoiced, together with their
 * count and sell totals, optionally filtered by debtor code, date range and free-text search. One
 * list of WHERE fragments and one DynamicParameters object are built once and shared by two
 * queries: a count-and-sum over every matching row, then a page query ordered newest first. Limit
 * and Offset are added only after the totals query has run. The private helpers read values from
 * row dictionaries by case-insensitive key with fallbacks, and this method does not call them.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    [HttpGet("customer-billable-jobcards")]
    public async Task<IActionResult> GetCustomerBillableJobcards(
        [FromQuery] string? debCode,
        [FromQuery] string? search,
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Each base clause also admits NULL, because in SQL `NULL != 'Y'` is not true and
            // would silently drop rows whose flag was never set.
            var whereClauses = new List<string>
            {
                "(j.JOBCARDCANCEL != 'Y' OR j.JOBCARDCANCEL IS NULL)",
                "(j.CNVOICED != 'Y' OR j.CNVOICED IS NULL)"
            };

            var parameters = new DynamicParameters();

            // A blank value or "all" applies no debtor filter. Otherwise a row matches on the
            // truck's principal debtor or on the joined client code.
            if (!string.IsNullOrWhiteSpace(debCode) && debCode != "all")
            {
                whereClauses.Add("(t.principaldebt = @DebCode OR c.DEB_CODE = @DebCode)");
                parameters.Add("DebCode", debCode.Trim());
            }

            if (dateFrom.HasValue)
            {
                whereClauses.Add("j.JOBCARDDATE >= @DateFrom");
                // Only the date part is kept, so a time sent by the caller is ignored.
                parameters.Add("DateFrom", dateFrom.Value.Date);
            }

            if (dateTo.HasValue)
            {
                // The bound is midnight at the start of that day. If JOBCARDDATE stores a time of
                // day, rows later on the end date fall outside the range.
                whereClauses.Add("j.JOBCARDDATE <= @DateTo");
                parameters.Add("DateTo", dateTo.Value.Date);
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The job card number is cast to text so LIKE can match it. The term is wrapped in
                // % for substring matching, so "12" matches job card 4123.
                whereClauses.Add("(CAST(j.JOBCARDNO AS CHAR) LIKE @Search OR j.TRUCKREGNO LIKE @Search OR j.FLEETNO LIKE @Search OR c.DEB_NAME LIKE @Search)");
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            // Never empty, because the two base clauses are always present. User input reaches the
            // SQL only through named parameters.
            var whereClause = string.Join(" AND ", whereClauses);

            // 1. Get totals for summary display cards
            string totalsReportSql = $@"
                    SELECT COUNT(*) AS TotalCount,
                           COALESCE(SUM(j.TOTALSELLEXCL), 0) AS TotalSellExcl,
                           COALESCE(SUM(j.TOTALSELLINCL), 0) AS TotalSellIncl
                    FROM jobcards j
                    LEFT JOIN truckinfo t ON j.TRUCKREGNO = t.REGISTRATIONO
                    LEFT JOIN clients c ON t.principaldebt = c.DEB_CODE
                    WHERE {whereClause};";

            // An aggregate query without GROUP BY returns one row even when nothing matches.
            // COALESCE then keeps the sums at 0 rather than NULL.
            var stats = await conn.QueryFirstOrDefaultAsync<dynamic>(totalsReportSql, parameters);

            // 2. Fetch paginated item rows
            int skip = Math.Max(0, (page - 1) * pageSize);
            // The same parameter object is reused, so the page query keeps every filter value
            // already added.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", skip);

            // The WHERE text is identical to the totals query, so totalCount describes the same
            // rows being paged. The secondary sort on JOBCARDNO fixes the order of cards sharing a
            // date, keeping pages from overlapping.
            string selectSql = $@"
                    SELECT j.JOBCARDNO AS JobCardNo,
                           j.JOBCARDDATE AS JobCardDate,
                           j.TRUCKREGNO AS RegNo,
                           COALESCE(j.FLEETNO, '') AS FleetNo,
                           COALESCE(t.principaldebt, '') AS PrincipalDebtorCode,
                           COALESCE(c.DEB_NAME, t.principaldebt, 'Direct Debtor') AS DebtorName,
                           COALESCE(ci.DEB_VAT_NO, '') AS DebtorVatNo,
                           COALESCE(j.TOTALMATERIALSELL, 0) AS MaterialSellExcl,
                           COALESCE(j.TOTALMANSELL, 0) AS LabourSellExcl,
                           COALESCE(j.TOTALSELLEXCL, 0) AS TotalSellExcl,
                           COALESCE(j.TOTALSELLVAT, 0) AS TotalSellVat,
                           COALESCE(j.TOTALSELLINCL, 0) AS TotalSellIncl,
                           COALESCE(j.KMREADING, 0) AS KmReading,
                           COALESCE(j.DOCKETNO, '') AS DocketNo,
                           COALESCE(jt.description, 'Maintenance Repair') AS JobTypeName
                    FROM jobcards j
                    LEFT JOIN truckinfo t ON j.TRUCKREGNO = t.REGISTRATIONO
                    LEFT JOIN clients c ON t.principaldebt = c.DEB_CODE
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    LEFT JOIN jobcardtypes jt ON j.JOBCARDTYPE = jt.autono
                    WHERE {whereClause}
                    ORDER BY j.JOBCARDDATE DESC, j.JOBCARDNO DESC
                    LIMIT @Limit OFFSET @Offset;";

            var results = await conn.QueryAsync<dynamic>(selectSql, parameters);
            var list = results.ToList();

            // page and pageSize are echoed as received. Totals go through Convert because the
            // dynamic row carries whatever numeric type the driver returned.
            return Ok(new
            {
                items = list,
                totalCount = Convert.ToInt32(stats?.TotalCount ?? 0),
                totalSellExcl = Convert.ToDecimal(stats?.TotalSellExcl ?? 0),
                totalSellIncl = Convert.ToDecimal(stats?.TotalSellIncl ?? 0),
                page,
                pageSize
            });
        }
        catch (Exception ex)
        {
            // Any failure, including a connection or SQL error, becomes a 500 whose body carries
            // the exception message.
            return StatusCode(500, new { error = "Failed to load customer billable job cards", details = ex.Message });
        }
    }

    #region Private Helpers

    /// <summary>
    /// Scans every entry and stops at the first key equal ignoring case. A null value, or one that
    /// is empty after trimming, yields the fallback.
    /// </summary>
    private static string GetDictStr(IDictionary<string, object> dict, string key, string fallback = "")
    {
        if (dict == null) return fallback;
        foreach (var kvp in dict)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                var val = kvp.Value?.ToString()?.Trim();
                return !string.IsNullOrEmpty(val) ? val : fallback;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Tries the keys in order and returns the first non-blank trimmed value. With keys ("A", "B"),
    /// an empty A and a B of " x ", it returns "x".
    /// </summary>
    private static string GetDictFirstStr(IDictionary<string, object> dict, params string[] keys)
    {
        if (dict == null || keys == null) return string.Empty;
        foreach (var key in keys)
        {
            var val = GetDictStr(dict, key);
            if (!string.IsNullOrWhiteSpace(val)) return val;
        }
        return string.Empty;
    }

    /// <summary>
    /// A null or DBNull value skips the entry, so a later key differing only in case can still
    /// supply a number. A failed conversion returns the fallback at once.
    /// </summary>
    private static decimal GetDictDec(IDictionary<string, object> dict, string key, decimal fallback = 0m)
    {
        if (dict == null) return fallback;
        foreach (var kvp in dict)
        {
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
            if (kvp.Value == null || kvp.Value == DBNull.Value) continue;
            try { return Convert.ToDecimal(kvp.Value); } catch { return fallback; }
        }
        return fallback;
    }

    /// <summary>
    /// Convert.ToInt32 rounds fractional values to the nearest even integer, so 2.5 becomes 2.
    /// </summary>
    private static int GetDictInt(IDictionary<string, object> dict, string key, int fallback = 0)
    {
        if (dict == null) return fallback;
        foreach (var kvp in dict)
        {
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
            if (kvp.Value == null || kvp.Value == DBNull.Value) continue;
            try { return Convert.ToInt32(kvp.Value); } catch { return fallback; }
        }
        return fallback;
    }

    /// <summary>
    /// Any date in year 1905 or earlier counts as no date. Non-DateTime values are parsed with the
    /// current culture, and unparseable ones are skipped.
    /// </summary>
    private static DateTime? GetDictDate(IDictionary<string, object> dict, string key)
    {
        if (dict == null) return null;
        foreach (var kvp in dict)
        {
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
            if (kvp.Value == null || kvp.Value == DBNull.Value) continue;
            if (kvp.Value is DateTime dt) return dt.Year <= 1905 ? null : dt;
            if (DateTime.TryParse(kvp.Value.ToString(), out var parsed) && parsed.Year > 1905) return parsed;
        }
        return null;
    }

    /// <summary>
    /// Only a non-empty byte array is returned. Any other value type, or an empty array, yields
    /// null.
    /// </summary>
    private static byte[]? GetDictBytes(IDictionary<string, object> dict, string key)
    {
        if (dict == null) return null;
        foreach (var kvp in dict)
        {
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
            var bytes = kvp.Value as byte[];
            if (bytes != null && bytes.Length > 0) return bytes;
        }
        return null;
    }

    #endregion
}
