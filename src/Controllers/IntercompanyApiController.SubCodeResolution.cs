/*
 * Resolves the CRNUMBER of a subgeneralinfo row for an authenticated token by trying sources in a
 * fixed order and returning the first hit. It tries the token's supplier code, then its client
 * code (directly, then through the client's name), then the fallback, partner name and label, each
 * exactly and then by substring. A failed query is swallowed, so lookup moves on to the next
 * source. If nothing matches, the trimmed token supplier code is returned unchanged, or an empty
 * string if there is none.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Middleware;
using Talnomex.Dashboard.Backend.Repositories;
using System.Data;
using Dapper;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        private async Task<string> ResolveAuthenticatedSubCodeAsync(IDbConnection conn, dynamic tokenInfo, string fallbackSubCode = null)
        {
            // A null tokenInfo or a blank field gives an empty string here; any other value is
            // trimmed before use.
            string tokenSubCode = tokenInfo != null && !string.IsNullOrWhiteSpace(Convert.ToString(tokenInfo.supplier_code)) ? Convert.ToString(tokenInfo.supplier_code).Trim() : "";
            string tokenClientCode = tokenInfo != null && !string.IsNullOrWhiteSpace(Convert.ToString(tokenInfo.client_code)) ? Convert.ToString(tokenInfo.client_code).Trim() : "";
            string tokenPartnerName = tokenInfo != null && !string.IsNullOrWhiteSpace(Convert.ToString(tokenInfo.partner_company)) ? Convert.ToString(tokenInfo.partner_company).Trim() : "";
            string tokenLabel = tokenInfo != null && !string.IsNullOrWhiteSpace(Convert.ToString(tokenInfo.token_label)) ? Convert.ToString(tokenInfo.token_label).Trim() : "";

            // The value "999999" is skipped here, the same as a blank code.
            if (!string.IsNullOrWhiteSpace(tokenSubCode) && tokenSubCode != "999999")
            {
                // Any exception from this query is discarded, so a database error falls through to
                // the client-code step instead of failing the request.
                try
                {
                    // The value can match either the code or the name, compared without case.
                    // There is no ORDER BY, so with several matches LIMIT 1 returns whichever row
                    // the database yields first.
                    var exactSub = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                        SELECT CRNUMBER
                        FROM subgeneralinfo
                        WHERE TRIM(CRNUMBER) = @SubCode OR UPPER(TRIM(CRNAME)) = UPPER(@SubCode)
                        LIMIT 1;", new { SubCode = tokenSubCode });
                    if (exactSub != null && !string.IsNullOrWhiteSpace(Convert.ToString(exactSub.CRNUMBER))) return Convert.ToString(exactSub.CRNUMBER).Trim();
                }
                catch { }
            }

            if (!string.IsNullOrWhiteSpace(tokenClientCode) && tokenClientCode != "999999")
            {
                try
                {
                    var exactSub = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                        SELECT CRNUMBER
                        FROM subgeneralinfo
                        WHERE TRIM(CRNUMBER) = @Code OR UPPER(TRIM(CRNAME)) = UPPER(@Code)
                        LIMIT 1;", new { Code = tokenClientCode });
                    if (exactSub != null && !string.IsNullOrWhiteSpace(Convert.ToString(exactSub.CRNUMBER))) return Convert.ToString(exactSub.CRNUMBER).Trim();

                    // If the client code is not itself a sub code or name, the client's DEB_NAME
                    // is read and matched against CRNAME instead.
                    var deb = await conn.ExecuteScalarAsync<string>(
                        @"
                        SELECT TRIM(COALESCE(DEB_NAME, ''))
                        FROM clients
                        WHERE TRIM(DEB_CODE) = @Code
                        LIMIT 1;", new { Code = tokenClientCode });
                    if (!string.IsNullOrWhiteSpace(deb))
                    {
                        // Exact name matches sort first, then names not starting with XXXX, then
                        // rows not suspended. Example: for DEB_NAME "ACME", a row named "ACME"
                        // beats "ACME TRADING", and an active "ACME TRADING" beats a suspended
                        // one.
                        var subRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            @"
                            SELECT CRNUMBER
                            FROM subgeneralinfo
                            WHERE UPPER(TRIM(CRNAME)) = UPPER(@Name) OR UPPER(CRNAME) LIKE UPPER(@LikeName)
                            ORDER BY CASE WHEN UPPER(TRIM(CRNAME)) = UPPER(@Name) THEN 0 ELSE 1 END ASC,
                                     CASE WHEN UPPER(TRIM(COALESCE(CRNAME, ''))) LIKE 'XXXX%' THEN 1 ELSE 0 END ASC,
                                     CASE WHEN COALESCE(SUSPENDED, 'N') = 'Y' THEN 1 ELSE 0 END ASC
                            LIMIT 1;", new { Name = deb.Trim(), LikeName = "%" + deb.Trim() + "%" });
                        if (subRow != null && !string.IsNullOrWhiteSpace(Convert.ToString(subRow.CRNUMBER))) return Convert.ToString(subRow.CRNUMBER).Trim();
                    }
                }
                catch { }
            }

            // Candidates keep this order: fallback, partner name, label. Each is trimmed, and
            // "999999" and "Authorized Token" are dropped. Case-insensitive duplicates keep the
            // first one. Example: fallback " Acme ", partner "ACME" and label "Authorized Token"
            // give just ["Acme"].
            var candidates = new[] { fallbackSubCode, tokenPartnerName, tokenLabel }.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Where(c => c != "999999" && !string.Equals(c, "Authorized Token", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var cand in candidates)
            {
                try
                {
                    var resolvedRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                        SELECT CRNUMBER
                        FROM subgeneralinfo
                        WHERE TRIM(CRNUMBER) = @Val OR UPPER(TRIM(CRNAME)) = UPPER(@Val)
                        LIMIT 1;", new { Val = cand });
                    if (resolvedRow != null && !string.IsNullOrWhiteSpace(Convert.ToString(resolvedRow.CRNUMBER)))
                    {
                        return Convert.ToString(resolvedRow.CRNUMBER).Trim();
                    }
                    
                    // The substring search runs only for values of three or more characters, so
                    // one- or two-character values get only the exact match above.
                    if (cand.Length >= 3)
                    {
                        var fuzzyRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            @"
                            SELECT CRNUMBER
                            FROM subgeneralinfo
                            WHERE UPPER(CRNAME) LIKE UPPER(@LikeVal)
                            ORDER BY CASE WHEN UPPER(TRIM(COALESCE(CRNAME, ''))) LIKE 'XXXX%' THEN 1 ELSE 0 END ASC,
                                     CASE WHEN COALESCE(SUSPENDED, 'N') = 'Y' THEN 1 ELSE 0 END ASC
                            LIMIT 1;", new { LikeVal = "%" + cand + "%" });
                        if (fuzzyRow != null && !string.IsNullOrWhiteSpace(Convert.ToString(fuzzyRow.CRNUMBER)))
                        {
                            return Convert.ToString(fuzzyRow.CRNUMBER).Trim();
                        }
                    }
                }
                catch { }
            }

            // The raw supplier code is returned even when it was "999999" or matched no row, so
            // callers may get a code absent from subgeneralinfo.
            return !string.IsNullOrWhiteSpace(tokenSubCode) ? tokenSubCode : string.Empty;
        }
    }
}
