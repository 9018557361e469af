/*
 * Holds shared helpers for intercompany order intake: price-type labels and price selection,
 * depot-name and text cleanup, and lookups that resolve the ordering user's code, a partner row
 * and a peer-database sub code. Each lookup tries a series of sources in order and falls back when
 * one yields nothing. The database helpers work only on the connections passed in, and only the
 * user-code resolver reads the current user. Several lookups swallow exceptions so that a failed
 * query simply moves on to the next fallback.
 */
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using System.Data;
using System.Data.Common;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    /// <summary>
    /// Codes outside 0–4 still get a readable label; for example, 7 becomes "Type 7".
    /// </summary>
    private static string GetPriceTypeLabel(int priceType) => priceType switch
    {
        0 => "Cost Price",
        1 => "Standard Price",
        2 => "Dedicated Sub Price",
        3 => "Special Price",
        4 => "Custom (Cost + Markup)",
        _ => $"Type {priceType}"
    };

    /// <summary>
    /// A non-positive or unknown price yields 0, so callers can treat 0 as "no usable price". Type
    /// 4 adds the custom markup to cost and rounds to 4 places: cost 10.5 plus markup 1.23456 gives
    /// 11.7346, while a cost of 0 gives 0 whatever the markup.
    /// </summary>
    private static decimal ResolvePriceForType(int priceType, decimal customPrice, decimal costPrice, decimal stdPrice, decimal dedSubPrice, decimal specialPrice)
    {
        return priceType switch
        {
            0 => costPrice > 0 ? costPrice : 0m,
            1 => stdPrice > 0 ? stdPrice : 0m,
            2 => dedSubPrice > 0 ? dedSubPrice : 0m,
            3 => specialPrice > 0 ? specialPrice : 0m,
            4 => costPrice > 0 ? Math.Round(costPrice + customPrice, 4) : 0m,
            _ => 0m
        };
    }

    private static string NormalizeDepotName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Each character that is not a letter or digit becomes a space, and the join below
        // collapses runs of spaces. For example, " main-depot  #2 " becomes "MAIN DEPOT 2".
        var letterDigitOnly = new string(raw.ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : ' ')
            .ToArray());

        return string.Join(' ', letterDigitOnly.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string TruncateSafe(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The value is trimmed before the length check, so maxLength counts only the trimmed text.
        var raw = value.Trim();
        return raw.Length > maxLength ? raw.Substring(0, maxLength) : raw;
    }

    private async Task<string> ResolveSafeOrderByCodeAsync(IDbConnection conn)
    {
        var (raw, _) = GetCurrentUserInfo();
        // A blank identity or the literal "SYSTEM" skips every lookup and gets the fixed code
        // "IC_SYNC".
        if (!string.IsNullOrWhiteSpace(raw) && raw != "SYSTEM")
        {
            // A short value without '@' is taken as already being a user code and returned as-is,
            // without uppercasing.
            if (!raw.Contains('@') && raw.Length <= 10)
            {
                return raw;
            }

            try
            {
                // The uppercased parameter is compared with both USERCODE and EMAIL, so either
                // identity form matches regardless of case.
                var code = await conn.ExecuteScalarAsync<string>(@"
                        SELECT TRIM(USERCODE)
                        FROM users
                        WHERE UPPER(TRIM(USERCODE)) = @Raw OR UPPER(TRIM(COALESCE(EMAIL, ''))) = @Raw
                        LIMIT 1;", new { Raw = raw.ToUpperInvariant() });
                if (!string.IsNullOrWhiteSpace(code))
                {
                    return TruncateSafe(code.ToUpperInvariant(), 10);
                }
            }
            catch
            {
            }

            // If no user matches or the query throws, the raw identity is cut to 10 characters
            // instead.
            return TruncateSafe(raw, 10);
        }

        return "IC_SYNC";
    }

    /// <summary>
    /// Tries the id first, then the trimmed code against four columns, preferring a supplier_code
    /// hit and then the lowest id. Last, it takes the first active partner with a non-blank
    /// supplier_code. It returns null only when all three find nothing.
    /// </summary>
    private static async Task<dynamic?> ResolvePartnerForDieselOnboardingAsync(IDbConnection localConn, int? partnerId, string? partnerCode)
    {
        dynamic? partner = null;
        if (partnerId.HasValue && partnerId.Value > 0)
        {
            partner = await localConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM intercompany_partners WHERE id = @Id LIMIT 1;",
                new { Id = partnerId.Value });
        }

        if (partner == null && !string.IsNullOrWhiteSpace(partnerCode))
        {
            var trimmedCode = partnerCode.Trim();
            partner = await localConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM intercompany_partners
                    WHERE TRIM(supplier_code) = @Code
                       OR TRIM(client_code) = @Code
                       OR TRIM(washbay_supplier_code) = @Code
                       OR TRIM(partner_name) = @Code
                    ORDER BY CASE WHEN TRIM(supplier_code) = @Code THEN 0 ELSE 1 END, id ASC
                    LIMIT 1;",
                new { Code = trimmedCode });
        }

        if (partner == null)
        {
            partner = await localConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM intercompany_partners
                    WHERE is_active = 'Y'
                      AND supplier_code IS NOT NULL
                      AND TRIM(supplier_code) != ''
                    ORDER BY id ASC
                    LIMIT 1;");
        }

        return partner;
    }

    /// <summary>
    /// Looks up the active token first, preferring supplier_code over client_code. It then falls
    /// back to a company-name match. Errors in either step are ignored, and the result is an empty
    /// string when nothing resolves.
    /// </summary>
    private static async Task<string> ResolveRemoteSubCodeOnPeerDbAsync(IDbConnection remoteConn, string? apiKey, string? localCompanyName)
    {
        string remoteSubCode = string.Empty;
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            try
            {
                var remotePtr = await remoteConn.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT supplier_code, client_code
                        FROM intercompany_tokens
                        WHERE token_value = @Tok AND is_active = 'Y'
                        LIMIT 1;", new { Tok = apiKey });

                if (remotePtr != null)
                {
                    remoteSubCode = Convert.ToString(remotePtr.supplier_code ?? remotePtr.client_code ?? "")?.Trim() ?? string.Empty;
                }
            }
            catch
            {
            }
        }

        if (string.IsNullOrWhiteSpace(remoteSubCode) && !string.IsNullOrWhiteSpace(localCompanyName))
        {
            try
            {
                var remoteCrNum = await remoteConn.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT CRNUMBER
                        FROM subgeneralinfo
                        WHERE CRNAME LIKE @CoName OR CRNUMBER LIKE @CoName
                        LIMIT 1;", new { CoName = "%" + localCompanyName + "%" });

                if (remoteCrNum != null)
                {
                    remoteSubCode = Convert.ToString(remoteCrNum.CRNUMBER ?? "")?.Trim() ?? string.Empty;
                }
            }
            catch
            {
            }
        }

        return remoteSubCode;
    }
}
