/*
 * Resolves the FuelU 2.0 base URL, login email and password by reading up to four database sources
 * in a fixed order, each filling only the fields still blank, then applies optional caller
 * overrides. The sources are a supplier-specific row in supplierapiaccessinfo, a supplier row in
 * apiserverschild, any usable apitype 11 row in supplierapiaccessinfo, and a global row in
 * apiservers. The collected URL is then normalized and vetted. The stored password is returned
 * only when the final URL is the saved one or a fuelu2.com host.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Polly;
using Polly.Retry;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelU2Service : IFuelU2Service
{
    /// <summary>
    /// Returns credentials whose fields may still be empty strings when no source supplied them.
    /// Callers must check them before logging in.
    /// </summary>
    private async Task<FuelU2Credentials> ResolveCredentialsAsync(
        IDbConnection connection,
        string? supplierCode = null,
        string? overrideUrl = null,
        string? overrideEmail = null,
        string? overridePassword = null)
    {
        // All three start empty, and every later step treats null, empty or whitespace as missing.
        // So a source can only fill a gap and never replaces a value an earlier source already
        // set.
        var baseUrl = "";
        var email = "";
        var password = "";

        // The two supplier lookups run only when a code is given. The code is trimmed and compared
        // against trimmed columns, so padding on either side still matches.
        if (!string.IsNullOrWhiteSpace(supplierCode))
        {
            try
            {
                // There is no ORDER BY, so when several rows match, the database decides which one
                // LIMIT 1 returns.
                dynamic? fuelLink = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno
                        FROM supplierapiaccessinfo
                        WHERE apitype = 11
                          AND TRIM(crnumber) = @Code
                        LIMIT 1", new { Code = supplierCode.Trim() });
                if (fuelLink != null)
                {
                    string linkUrl = Convert.ToString(fuelLink.url ?? "").Trim();
                    var linkAccess = Convert.ToString(fuelLink.accountno ?? "");
                    var linkUsername = Convert.ToString(fuelLink.username ?? "");
                    var linkPasswordRaw = Convert.ToString(fuelLink.password ?? "");
                    string linkEmail = PickLoginEmail(linkAccess, linkUsername);
                    // The stored password is trimmed before CryptoHelper.Decrypt. A blank result
                    // counts as no password and leaves the field open for later sources.
                    string linkPassword = CryptoHelper.Decrypt(linkPasswordRaw.Trim());
                    // Each value is copied only when non-blank, so a row with a URL but an empty
                    // password still contributes its URL.
                    if (!string.IsNullOrWhiteSpace(linkUrl))
                    {
                        baseUrl = linkUrl;
                    }

                    if (!string.IsNullOrWhiteSpace(linkEmail))
                    {
                        email = linkEmail;
                    }

                    if (!string.IsNullOrWhiteSpace(linkPassword))
                    {
                        password = linkPassword;
                    }
                }
            }
            catch
            {
            }

            // This fallback runs only when the email or password is missing, and it never sets the
            // URL. For example, if the first row gave a URL and email but no password, this row
            // can supply just the password.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                try
                {
                    dynamic? fuelRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT * FROM apiserverschild
                            WHERE apiserverno = 11 AND TRIM(subcontractorno) = @Code
                            LIMIT 1", new { Code = supplierCode.Trim() });
                    // Dapper's dynamic rows can be read as IDictionary<string, object>. Because of
                    // SELECT *, each column is looked up by name, and a column that is absent
                    // yields an empty string instead of an exception.
                    if (fuelRow is IDictionary<string, object> d)
                    {
                        var dynApiAccount = d.TryGetValue("apiaccountno", out var apiAccountVal)
                            ? Convert.ToString(apiAccountVal ?? "")?.Trim() ?? ""
                            : "";
                        var dynApiUser = d.TryGetValue("apiuser", out var apiUserVal)
                            ? Convert.ToString(apiUserVal ?? "")?.Trim() ?? ""
                            : "";
                        var dynEmail = PickLoginEmail(dynApiAccount, dynApiUser);
                        var dynPassword = d.TryGetValue("apipassword", out var encObj)
                            ? CryptoHelper.Decrypt(Convert.ToString(encObj ?? "")?.Trim() ?? "")
                            : "";
                        // Each field is filled only if still blank, so values from the first
                        // supplier row take precedence.
                        if (string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(dynEmail))
                        {
                            email = dynEmail;
                        }

                        if (string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(dynPassword))
                        {
                            password = dynPassword;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // This fallback takes the first apitype 11 row that has a login and a non-blank password,
        // regardless of supplier. A missing URL alone does not trigger it.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            try
            {
                // The filter skips rows with blank passwords or with neither account number nor
                // username, so the row chosen is likely to supply both fields.
                dynamic? anyFuel = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno
                        FROM supplierapiaccessinfo
                        WHERE apitype = 11
                          AND (TRIM(COALESCE(accountno, '')) != '' OR TRIM(COALESCE(username, '')) != '')
                          AND TRIM(COALESCE(password, '')) != ''
                        LIMIT 1");
                if (anyFuel != null)
                {
                    string anyUrl = Convert.ToString(anyFuel.url ?? "").Trim();
                    var anyAccess = Convert.ToString(anyFuel.accountno ?? "");
                    var anyUsername = Convert.ToString(anyFuel.username ?? "");
                    string anyEmail = PickLoginEmail(anyAccess, anyUsername);
                    string anyPassword = CryptoHelper.Decrypt(
                        Convert.ToString(anyFuel.password ?? "").Trim());
                    if (string.IsNullOrWhiteSpace(baseUrl) && !string.IsNullOrWhiteSpace(anyUrl))
                    {
                        baseUrl = anyUrl;
                    }

                    if (string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(anyEmail))
                    {
                        email = anyEmail;
                    }

                    if (string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(anyPassword))
                    {
                        password = anyPassword;
                    }
                }
            }
            catch
            {
            }
        }

        // Unlike the earlier fallbacks, a missing base URL alone is enough to query the global
        // table.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(baseUrl))
        {
            try
            {
                // The ORDER BY puts the row with apino 11 first. Among rows found only by their
                // FuelU description, the lowest apino wins.
                dynamic? fuelGlobal = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT apiurl, apiuser, apipassword, apiaccount
                        FROM apiservers
                        WHERE apino = 11
                           OR UPPER(TRIM(COALESCE(apidescription, ''))) LIKE '%FUELU%'
                           OR UPPER(TRIM(COALESCE(apidescription, ''))) LIKE '%FUEL U%'
                        ORDER BY (apino = 11) DESC, apino ASC
                        LIMIT 1");
                if (fuelGlobal != null)
                {
                    string gUrl = Convert.ToString(fuelGlobal.apiurl ?? "").Trim();
                    var gAcct = Convert.ToString(fuelGlobal.apiaccount ?? "");
                    var gUser = Convert.ToString(fuelGlobal.apiuser ?? "");
                    string gEmail = PickLoginEmail(gAcct, gUser);
                    string gPass = CryptoHelper.Decrypt(
                        Convert.ToString(fuelGlobal.apipassword ?? "").Trim());
                    if (string.IsNullOrWhiteSpace(baseUrl) && !string.IsNullOrWhiteSpace(gUrl))
                    {
                        baseUrl = gUrl;
                    }

                    if (string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(gEmail))
                    {
                        email = gEmail;
                    }

                    if (string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(gPass))
                    {
                        password = gPass;
                    }
                }
            }
            catch
            {
            }
        }

        // The stored URL is normalized before the comparison below, so an override that normalizes
        // to the same string counts as the saved URL.
        baseUrl = NormalizeBaseUrl(baseUrl);
        // A non-blank override URL replaces the resolved one and goes through the same
        // normalization.
        var effectiveUrl = !string.IsNullOrWhiteSpace(overrideUrl) ? NormalizeBaseUrl(overrideUrl) : baseUrl;
        // An override URL is vetted the same way as the stored one. A value that is not an
        // absolute URI skips this check and is returned as is; only parsed http(s) URLs on
        // non-internal hosts pass, or the configured FuelU 2.0 address itself.
        if (Uri.TryCreate(effectiveUrl, UriKind.Absolute, out var effectiveUri)
            && (effectiveUri.Scheme != Uri.UriSchemeHttps && effectiveUri.Scheme != Uri.UriSchemeHttp
                || TfnService.IsDisallowedInternalHost(effectiveUri.Host) && !string.Equals(effectiveUrl, DefaultBaseUrl, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Disallowed or internal FuelU 2.0 API URL.");
        }

        // Use saved password for any allowed URL. Only drop password when admin typed a custom API host.
        var urlIsSavedFuelApi = string.Equals(effectiveUrl, baseUrl, StringComparison.OrdinalIgnoreCase)
            || (Uri.TryCreate(effectiveUrl, UriKind.Absolute, out var savedHostUri)
                && (string.Equals(savedHostUri.Host, "fuelu2.com", StringComparison.OrdinalIgnoreCase)
                    || savedHostUri.Host.EndsWith(".fuelu2.com", StringComparison.OrdinalIgnoreCase)));

        // An override email is trimmed and wins outright. Otherwise the email found in the
        // database is used, which may be empty.
        var resolvedEmail = !string.IsNullOrWhiteSpace(overrideEmail) ? overrideEmail.Trim() : email;
        // A typed password wins unless it is exactly eight asterisks, which is treated as not
        // entered. Without one, the saved password is kept only for the saved URL or a fuelu2.com
        // host. For example, an override URL on some other host with no typed password yields an
        // empty password.
        var resolvedPassword = !string.IsNullOrWhiteSpace(overridePassword) && overridePassword.Trim() != "********"
            ? overridePassword.Trim()
            : (urlIsSavedFuelApi ? password : string.Empty);

        // BaseUrl is the override URL when one was given, so the returned URL, email and password
        // may come from different sources.
        return new FuelU2Credentials
        {
            BaseUrl = effectiveUrl,
            Email = resolvedEmail,
            Password = resolvedPassword
        };
    }
}
