/*
 * Serves the diesel order list and detail endpoints and resolves the URL and key for calls to an
 * external order API. Get builds a filtered, paged query on dieseltrans. It shares one parameter
 * set between the count query and the page query. GetById loads a single order unless it is
 * cancelled. ResolveTfflOrderCredentialsAsync layers several credential sources, so a later
 * non-empty key replaces an earlier one.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class DieselController : ControllerBase
{
    /// <summary>
    /// Sources apply in order: configuration URL, apiservers row 6, then the supplier's
    /// apiserverschild row, then its supplierapiaccessinfo row, with the last non-blank decrypted
    /// key winning. Every query failure is swallowed, so the result can hold the configured URL and
    /// an empty key.
    /// </summary>
    private async Task<(string ApiUrl, string ApiKey)> ResolveTfflOrderCredentialsAsync(IDbConnection conn, object? depot, string? orderCreCode)
    {
        // Default URL when the configuration key is absent; it is kept if the database row is
        // missing or blank.
        var apiUrl = HttpContext.RequestServices.GetRequiredService<IConfiguration>()["ExternalApis:Tffl"] ?? "https://tffl-api.co.za/api/external";
        var apiKey = string.Empty;
        // The depot's tfflsupplier value is preferred over orderCreCode; if both are empty, the
        // per-supplier lookups below are skipped.
        var suppCode = FirstNonEmptyValue(GetDepotProp(depot, "tfflsupplier"), orderCreCode);

        try
        {
            var srv = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM apiservers WHERE apino = 6 LIMIT 1;");
            if (srv != null)
            {
                var u = Convert.ToString(srv?.apiurl ?? "")?.Trim() ?? "";
                // A stored URL pointing at loopback is ignored, leaving the configured URL in
                // place.
                if (!string.IsNullOrWhiteSpace(u)
                    && !u.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    && !u.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    apiUrl = u.TrimEnd('/');
                }

                var encK = Convert.ToString(srv?.apikey ?? "") ?? "";
                var encP = Convert.ToString(srv?.apipassword ?? "") ?? "";
                var k = DecryptCredentialSafe(encK);
                var p = DecryptCredentialSafe(encP);
                // The decrypted key is preferred over the decrypted password when both are
                // non-empty.
                apiKey = FirstNonEmptyValue(k, p);
            }
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(suppCode))
        {
            try
            {
                var child = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 6 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;",
                    new { SubCode = suppCode });

                if (child is IDictionary<string, object> dictChild)
                {
                    // Columns are tried in this order, and the first one that decrypts to a
                    // non-blank value replaces apiKey and stops the loop.
                    foreach (var key in new[] { "apikey", "apipassword", "apiaccountno", "token" })
                    {
                        if (dictChild.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                        {
                            var decrypted = DecryptCredentialSafe(v.ToString()!);
                            if (!string.IsNullOrWhiteSpace(decrypted))
                            {
                                apiKey = decrypted;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Runs even when the child lookup found a key, so a match here overrides it.
                var supplierInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM supplierapiaccessinfo
                        WHERE apitype = 6 AND TRIM(crnumber) = @SubCode
                        LIMIT 1;",
                    new { SubCode = suppCode });

                if (supplierInfo is IDictionary<string, object> dictSupplier)
                {
                    foreach (var key in new[] { "apikey", "ApiKey", "token", "password" })
                    {
                        if (dictSupplier.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                        {
                            var decrypted = DecryptCredentialSafe(v.ToString()!);
                            if (!string.IsNullOrWhiteSpace(decrypted))
                            {
                                apiKey = decrypted;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // Trimmed again because the configured URL is never trimmed above.
        return (apiUrl.TrimEnd('/'), apiKey);
    }

    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 15,
        [FromQuery] string? fleetNo = null,
        [FromQuery] int? depotCode = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        // Out-of-range page sizes fall back to 15 rather than being clamped to 100; for example,
        // page 3 with pageSize 15 gives offset 30.
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 100) pageSize = 15;
        var offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();

        var whereClauseList = new List<string>();
        var parameters = new DynamicParameters();

        // Default: exclude cancelled requests only.
        whereClauseList.Add("CANCELORDER != 'Y'");

        if (!string.IsNullOrWhiteSpace(fleetNo))
        {
            whereClauseList.Add("FLEETNO = @FleetNo");
            parameters.Add("FleetNo", fleetNo.Trim());
        }

        if (depotCode.HasValue)
        {
            whereClauseList.Add("DEPOTCODE = @DepotCode");
            parameters.Add("DepotCode", depotCode.Value);
        }

        if (startDate.HasValue)
        {
            whereClauseList.Add("ORDERDATE >= @StartDate");
            parameters.Add("StartDate", startDate.Value);
        }

        if (endDate.HasValue)
        {
            whereClauseList.Add("ORDERDATE <= @EndDate");
            parameters.Add("EndDate", endDate.Value);
        }

        // The cancel filter is always present, so a WHERE clause is always emitted.
        var whereClause = whereClauseList.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauseList) : "";

        var countSql = $"SELECT COUNT(*) FROM dieseltrans {whereClause}";
        // Counts with the same filters as the page query, before Limit and Offset exist in the
        // parameter set.
        var totalRecords = await connection.ExecuteScalarAsync<int>(countSql, parameters);

        var sql = $@"
                SELECT * FROM dieseltrans 
                {whereClause} 
                ORDER BY ORDERDATE DESC, ODERNO DESC
                LIMIT @Limit OFFSET @Offset";

        // Added only after the count ran, so the count query never sees paging values.
        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var logs = await connection.QueryAsync<DieselTrans>(sql, parameters);

        // totalPages rounds up: 31 records at pageSize 15 give 3 pages, and 0 records give 0.
        return Ok(new
        {
            totalRecords = totalRecords,
            currentPage = page,
            pageSize = pageSize,
            totalPages = (int)Math.Ceiling((double)totalRecords / pageSize),
            data = logs
        });
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Cancelled orders yield the same 404 as orders that do not exist.
        var sql = "SELECT * FROM dieseltrans WHERE ODERNO = @Id AND CANCELORDER != 'Y'";
        var log = await connection.QueryFirstOrDefaultAsync<DieselTrans>(sql, new { Id = id });

        if (log == null)
        {
            return NotFound(new { message = "Diesel transaction not found" });
        }

        return Ok(log);
    }
}
