/*
 * Serves depot dropdown lists read through Dapper from two depot tables, plus static helpers that
 * build random alphanumeric strings, pull an auth token out of a response body and optionally
 * decrypt a stored value. Both lookups open a connection from the shared factory and turn every
 * column into a string, with null becoming empty. Both answer 200 with an empty list when the
 * query throws. The FMS lookup reruns unfiltered when a supplier filter finds nothing. The helpers
 * share no state.
 */
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    // FMS depot list for dropdowns (Buying page).
    // Optional supplierCode query param filters to mapped depots when provided.
    [HttpGet("lookups/fms-depots")]
    public async Task<IActionResult> GetFmsDepots([FromQuery] string? supplierCode = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // A null or empty SupplierCode disables the filter, so this one statement serves both
        // filtered and unfiltered calls.
        const string sql = @"
                SELECT autono AS DepotCode, depotname AS DepotName, suppliercode AS SupplierCode
                FROM fms_depots
                WHERE (@SupplierCode IS NULL OR @SupplierCode = '' OR suppliercode = @SupplierCode)
                ORDER BY depotname ASC";

        try
        {
            var rows = await connection.QueryAsync<dynamic>(sql, new { SupplierCode = supplierCode });
            var list = rows.ToList();

            // A non-blank supplier code that matched nothing returns every depot instead, and the
            // caller cannot tell that this happened.
            if (list.Count == 0 && !string.IsNullOrWhiteSpace(supplierCode))
            {
                const string fallbackSql = @"
                        SELECT autono AS DepotCode, depotname AS DepotName, suppliercode AS SupplierCode
                        FROM fms_depots
                        ORDER BY depotname ASC";
                var fallback = await connection.QueryAsync<dynamic>(fallbackSql);
                list = fallback.ToList();
            }

            // Rows are dynamic, so ToString turns numeric keys into text (autono 42 becomes "42"),
            // and the ?? turns nulls into "".
            var result = list.Select(i => new
            {
                DepotCode = i.DepotCode?.ToString() ?? "",
                DepotName = i.DepotName?.ToString() ?? "",
                SupplierCode = i.SupplierCode?.ToString() ?? ""
            });
            return Ok(result);
        }
        catch
        {
            // Query failures are swallowed and look the same as having no depots.
            return Ok(new List<object>());
        }
    }

    private static string GenerateFmsRandomTokenSeed(int length)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        // One random byte is used per output character, and byte % 62 indexes the alphabet: byte
        // 200 gives 200 % 62 = 14, which is 'O'. A length of 0 yields "".
        var seedBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);
        var sb = new StringBuilder(length);

        for (int i = 0; i < length; i++)
        {
            sb.Append(alphabet[seedBytes[i] % alphabet.Length]);
        }

        return sb.ToString();
    }

    private static string ExtractFmsAuthToken(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        var trimmed = body.Trim();
        // A body beginning with "error", in any case, yields no token.
        if (trimmed.StartsWith("error", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // Prefixes are tried in order and case-insensitively, and the rest is trimmed: "Success:
        // abc123" gives "abc123".
        var prefixes = new[] { "sucess:", "success:", "tokenid:" };
        foreach (var prefix in prefixes)
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring(prefix.Length).Trim();
            }
        }

        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(trimmed);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // The first root property named token, ApiAuthId or authId wins. A non-string
                    // value makes GetString throw, and the catch then sends the body on to the
                    // bare-token check.
                    if (string.Equals(prop.Name, "token", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(prop.Name, "ApiAuthId", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(prop.Name, "authId", StringComparison.OrdinalIgnoreCase))
                    {
                        return prop.Value.GetString() ?? prop.Value.ToString() ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Non-JSON payloads are handled by fallback checks below.
            }
        }

        // Otherwise the whole body counts as a token if it doesn't start with '<', has no spaces
        // and is 8–200 characters long. "AbCd1234" passes, while "<html>" and "ok" give "".
        if (!trimmed.StartsWith("<", StringComparison.Ordinal)
            && !trimmed.Contains(' ')
            && trimmed.Length >= 8
            && trimmed.Length <= 200)
        {
            return trimmed;
        }

        return string.Empty;
    }

    // xfuels depot list for buying page
    [HttpGet("lookups/xfuels-depots")]
    public async Task<IActionResult> GetXFuelsDepots()
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        const string sql = @"
                SELECT depotcode AS DepotCode, depotname AS DepotName
                FROM xfuels_depots
                ORDER BY depotname ASC";

        try
        {
            var rows = await connection.QueryAsync<dynamic>(sql);
            // Uses the same string mapping as the FMS lookup, with no filter and no fallback.
            var result = rows.Select(i => new { DepotCode = i.DepotCode?.ToString() ?? "", DepotName = i.DepotName?.ToString() ?? "" });
            return Ok(result);
        }
        catch
        {
            return Ok(new List<object>());
        }
    }

    private static string DecryptPremiValueIfNeeded(string? raw)
    {
        // Null and whitespace-only input both give "".
        var value = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            var decrypted = Services.CryptoHelper.Decrypt(value);
            // If decryption throws or returns blank, the trimmed input comes back unchanged, so
            // values that don't decrypt pass through as stored.
            return string.IsNullOrWhiteSpace(decrypted) ? value : decrypted.Trim();
        }
        catch
        {
            return value;
        }
    }
}
