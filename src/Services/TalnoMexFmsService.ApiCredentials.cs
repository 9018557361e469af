/*
 * Works out which remote endpoint, credentials, connection mode and sub code to use when an order
 * is placed with a depot's supplier. It first picks a target supplier code from the depot row and
 * the order's sub code, moving own-fleet orders to the own-fleet account or to a parent supplier
 * that shares the same API URL. It then looks up the customer's mapped account and fills
 * credentials from the first source that yields an API key or target database:
 * intercompany_partners, then external_api_credentials, then the depot's own fields. All lookups
 * share one connection, and a mapped account always replaces the resolved sub code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TalnoMexFmsService : ITalnoMexFmsService
{
    // ────────────────────────────────────────────────────────────────
    // Helpers
    // ────────────────────────────────────────────────────────────────

    private async Task<JalroDexCredentialInfo> ResolveApiCredentialsAsync(dynamic depot, string? sourceDatabase = null, string? orderSubCode = null)
    {
        // Fields not assigned below keep whatever initial values this type gives them, and that is
        // what is returned when the lookup block is skipped or fails early.
        var info = new JalroDexCredentialInfo();

        // When depot is null, the null-conditional access yields null and the code falls back to
        // an empty string; stsupplier is preferred over stsubcode here.
        string stSupplier      = Convert.ToString(depot?.stsupplier ?? depot?.stsubcode ?? "").Trim();
        string splitOwnFleet   = Convert.ToString(depot?.splitownfleet ?? "N").Trim();
        string ownFleetAccount = Convert.ToString(depot?.ownfleetaccount ?? "").Trim();

        // orderSubCode is the sub code the order is placed for; the session's own sub code
        // is not used for the own-fleet pricing check.
        string cleanOrderSub = (orderSubCode ?? "").Trim();

        // The target starts as the depot supplier and may be rerouted by the own-fleet rules
        // below; it drives the credential lookups and is the last fallback for MappedSubCode.
        string targetSuppCode = stSupplier;

        // Connection mapping lookup
        if (_dbConnectionFactory != null && (!string.IsNullOrWhiteSpace(stSupplier) || !string.IsNullOrWhiteSpace(ownFleetAccount)))
        {
            try
            {
                // Disposed when the try block ends; a given sourceDatabase selects that database,
                // otherwise the factory's default connection is used.
                using var connection = !string.IsNullOrWhiteSpace(sourceDatabase)
                    ? _dbConnectionFactory.CreateConnectionForDatabase(sourceDatabase)
                    : _dbConnectionFactory.CreateConnection();

                // If orderSubCode is provided, query its specific ownfleetpricing flag
                string subODPrice = "N";
                // Empty codes and 999999 skip this query, so subODPrice stays "N" for them.
                if (!string.IsNullOrWhiteSpace(cleanOrderSub) && !string.Equals(cleanOrderSub, "999999", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string? odPr = await connection.QueryFirstOrDefaultAsync<string>(
                            "SELECT COALESCE(ownfleetpricing, 'N') FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1;",
                            new { Code = cleanOrderSub });
                        // No matching row gives null, which becomes "N"; a failed query is
                        // swallowed and also leaves "N".
                        subODPrice = odPr ?? "N";
                    }
                    catch { }
                }

                // Is this an own-fleet order? Two cases:
                //   (a) the internal pool sub code 999999
                //   (b) a sub code whose ownfleetpricing = 'Y'
                bool isOwnFleetOrder = string.Equals(cleanOrderSub, "999999", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(subODPrice.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

                // For 999999 both splitownfleet = Y and a non-empty own-fleet account are needed,
                // while an ownfleetpricing sub code below needs only the account. Example:
                // supplier A, own-fleet account B, split Y, sub 999999 gives target B.
                if (string.Equals(cleanOrderSub, "999999", StringComparison.OrdinalIgnoreCase))
                {
                    // Internal pool orders go to the own-fleet account when the split is enabled
                    if (string.Equals(splitOwnFleet, "Y", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ownFleetAccount))
                    {
                        // Once the target differs from stSupplier, the parent-supplier reroute
                        // below is skipped.
                        targetSuppCode = ownFleetAccount;
                    }
                }
                else if (string.Equals(subODPrice.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    // Own-fleet priced sub codes route to the own-fleet account so the
                    // matching pricing window is picked.
                    if (!string.IsNullOrWhiteSpace(ownFleetAccount))
                    {
                        targetSuppCode = ownFleetAccount;
                    }
                }

                // ─────────────────────────────────────────────────────
                // Reroute to parent supplier if supplier is an own-fleet account order
                // as intended by: "If own fleet order then find the parent suppliers, act as parent supplier, and create order"
                // ─────────────────────────────────────────────────────
                if (isOwnFleetOrder && string.Equals(targetSuppCode, stSupplier, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(stSupplier))
                {
                    try
                    {
                        // Finds any sub code with ownfleetpricing Y whose apitype 0 URL matches
                        // stSupplier's apitype 0 URL, ignoring case and surrounding spaces. It
                        // runs only when an own-fleet order was not moved to an own-fleet account,
                        // e.g. an ownfleetpricing sub code with no own-fleet account configured.
                        // There is no ORDER BY, so with several matches the database decides which
                        // row comes back.
                        string? parentCr = await connection.QueryFirstOrDefaultAsync<string>(@"
                                SELECT TRIM(s.CRNUMBER)
                                FROM subgeneralinfo s
                                INNER JOIN supplierapiaccessinfo sai ON TRIM(sai.crnumber) = TRIM(s.CRNUMBER) AND sai.apitype = 0
                                INNER JOIN supplierapiaccessinfo base_sai ON TRIM(base_sai.crnumber) = @BaseCode AND base_sai.apitype = 0
                                WHERE UPPER(TRIM(COALESCE(s.ownfleetpricing, 'N'))) = 'Y'
                                  AND LOWER(TRIM(sai.url)) = LOWER(TRIM(base_sai.url))
                                LIMIT 1;",
                            new { BaseCode = stSupplier });

                        // An empty or missing result leaves the target unchanged.
                        if (!string.IsNullOrWhiteSpace(parentCr))
                        {
                            targetSuppCode = parentCr.Trim();
                        }
                    }
                    catch { }
                }

                // Look up the account mapped to this customer at the supplier
                string remoteSubAccount = "";
                // The mapping is keyed on the original stSupplier, not on the rerouted target.
                if (!string.IsNullOrWhiteSpace(cleanOrderSub) && !string.IsNullOrWhiteSpace(stSupplier))
                {
                    try
                    {
                        string? remSub = await connection.QueryFirstOrDefaultAsync<string>(
                            "SELECT dieselaccount FROM subsowndiesel WHERE TRIM(crnumber) = @SubCode AND TRIM(supplier) = @Supplier LIMIT 1;",
                            new { SubCode = cleanOrderSub, Supplier = stSupplier });
                        remoteSubAccount = (remSub ?? "").Trim();
                    }
                    catch { }
                }

                // Without a mapping, fall back to the target supplier's API username
                if (string.IsNullOrWhiteSpace(remoteSubAccount) && !string.IsNullOrWhiteSpace(targetSuppCode))
                {
                    try
                    {
                        // This fallback uses the rerouted target, so the username belongs to
                        // whichever supplier was chosen above.
                        string? remUser = await connection.QueryFirstOrDefaultAsync<string>(
                            "SELECT username FROM supplierapiaccessinfo WHERE TRIM(crnumber) = @Code AND apitype = 0 LIMIT 1;",
                            new { Code = targetSuppCode });
                        remoteSubAccount = (remUser ?? "").Trim();
                    }
                    catch { }
                }

                // ─────────────────────────────────────────────────────
                // Intercompany partner lookup
                // ─────────────────────────────────────────────────────

                // Attempt 1: the target supplier
                dynamic? dbRow = string.IsNullOrWhiteSpace(targetSuppCode) ? null : await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT api_url, api_key, api_secret, supplier_code, washbay_supplier_code, client_code, partner_name, connection_mode, target_database
                        FROM intercompany_partners
                        WHERE (TRIM(supplier_code) = @Code 
                            OR TRIM(washbay_supplier_code) = @Code 
                            OR TRIM(client_code) = @Code 
                            OR TRIM(partner_name) = @Code 
                            OR TRIM(target_database) = @Code
                            OR target_database LIKE CONCAT('%', @Code, '%')
                            OR partner_name LIKE CONCAT('%', @Code, '%'))
                          AND is_active = 'Y'
                        LIMIT 1",
                    new { Code = targetSuppCode });

                // Attempt 2: fall back to the session supplier (stsupplier) when the target
                // was rerouted to a different supplier and nothing was found for it
                if (dbRow == null && !string.IsNullOrWhiteSpace(stSupplier) && !string.Equals(targetSuppCode, stSupplier, StringComparison.OrdinalIgnoreCase))
                {
                    // Repeats the partner query with stSupplier, only when the target was rerouted
                    // and gave no row. Both queries match exact trimmed codes or names, or a
                    // substring of target_database or partner_name.
                    dbRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT api_url, api_key, api_secret, supplier_code, washbay_supplier_code, client_code, partner_name, connection_mode, target_database
                        FROM intercompany_partners
                        WHERE (TRIM(supplier_code) = @Code 
                            OR TRIM(washbay_supplier_code) = @Code 
                            OR TRIM(client_code) = @Code 
                            OR TRIM(partner_name) = @Code 
                            OR TRIM(target_database) = @Code
                            OR target_database LIKE CONCAT('%', @Code, '%')
                            OR partner_name LIKE CONCAT('%', @Code, '%'))
                          AND is_active = 'Y'
                        LIMIT 1",
                        new { Code = stSupplier });
                }

                if (dbRow != null)
                {
                    info.BaseUrl = Convert.ToString(dbRow.api_url ?? "").Trim();
                    info.ApiKey = Convert.ToString(dbRow.api_key ?? "").Trim();
                    info.ApiSecret = Convert.ToString(dbRow.api_secret ?? "").Trim();
                    // The mapped account wins; otherwise the first non-null of supplier_code,
                    // washbay_supplier_code and client_code is used, then the target. Because ??
                    // skips only null, an empty supplier_code string is kept and trims to "".
                    info.MappedSubCode = string.IsNullOrWhiteSpace(remoteSubAccount)
                        ? Convert.ToString(dbRow.supplier_code ?? dbRow.washbay_supplier_code ?? dbRow.client_code ?? targetSuppCode).Trim()
                        : remoteSubAccount;
                    // A null connection_mode defaults to DIRECT_DB; the value is upper-cased so
                    // later comparisons can be exact.
                    info.ConnectionMode = Convert.ToString(dbRow.connection_mode ?? "DIRECT_DB").Trim().ToUpperInvariant();
                    info.TargetDatabase = Convert.ToString(dbRow.target_database ?? "").Trim();
                }

                // ─────────────────────────────────────────────────────
                // External API Credentials Table (external_api_credentials)
                // Used only when intercompany_partners gave neither an API key nor a target database
                // ─────────────────────────────────────────────────────
                if (string.IsNullOrWhiteSpace(info.ApiKey) && string.IsNullOrWhiteSpace(info.TargetDatabase))
                {
                    // Reached when no partner row was found, or when the row had neither an API
                    // key nor a target database. In that case BaseUrl from that row is kept while
                    // the key and secret are replaced.
                    dynamic? creds = string.IsNullOrWhiteSpace(targetSuppCode) ? null : await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT sub_code, api_key, api_secret_raw, client_name
                            FROM external_api_credentials
                            WHERE (TRIM(sub_code) = @Code OR TRIM(client_name) = @Code OR client_name LIKE CONCAT('%', @Code, '%'))
                              AND is_active = 'Y'
                            LIMIT 1",
                        new { Code = targetSuppCode });

                    // Same stSupplier fallback as for partners: it is tried only when the target
                    // was rerouted and gave nothing.
                    if (creds == null && !string.IsNullOrWhiteSpace(stSupplier) && !string.Equals(targetSuppCode, stSupplier, StringComparison.OrdinalIgnoreCase))
                    {
                        creds = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT sub_code, api_key, api_secret_raw, client_name
                                FROM external_api_credentials
                                WHERE (TRIM(sub_code) = @Code OR TRIM(client_name) = @Code OR client_name LIKE CONCAT('%', @Code, '%'))
                                  AND is_active = 'Y'
                                LIMIT 1",
                            new { Code = stSupplier });
                    }

                    if (creds != null)
                    {
                        info.ApiKey = Convert.ToString(creds.api_key ?? "").Trim();
                        info.ApiSecret = Convert.ToString(creds.api_secret_raw ?? "").Trim();
                        // The mapped account wins; otherwise the credential's own sub_code is used.
                        info.MappedSubCode = string.IsNullOrWhiteSpace(remoteSubAccount)
                            ? Convert.ToString(creds.sub_code ?? targetSuppCode).Trim()
                            : remoteSubAccount;
                        // Overrides any mode the partner row set, since the key now comes from
                        // this table.
                        info.ConnectionMode = "EXTERNAL_API";
                    }
                }

                // ─────────────────────────────────────────────────────
                // Legacy fallback: when nothing is configured, use the depot's
                // remote URL ("Direct DB:<database>" or an API URL), API key and secret.
                // ─────────────────────────────────────────────────────
                if (string.IsNullOrWhiteSpace(info.TargetDatabase) && string.IsNullOrWhiteSpace(info.ApiKey) && depot != null)
                {
                    string remoteUrl = Convert.ToString(depot.stremoteurl ?? "").Trim();
                    // "Direct DB: sales2" becomes DIRECT_DB with TargetDatabase "sales2"; the
                    // prefix check ignores case.
                    if (remoteUrl.StartsWith("Direct DB:", StringComparison.OrdinalIgnoreCase))
                    {
                        info.ConnectionMode = "DIRECT_DB";
                        info.TargetDatabase = remoteUrl.Substring("Direct DB:".Length).Trim();
                    }
                    else if (!string.IsNullOrWhiteSpace(remoteUrl))
                    {
                        // In this branch ConnectionMode is left as earlier steps set it.
                        info.BaseUrl = remoteUrl;
                    }

                    // The key and secret are taken from the depot in both branches, even when they
                    // are empty.
                    info.ApiKey = Convert.ToString(depot.stapikey ?? "").Trim();
                    info.ApiSecret = Convert.ToString(depot.stapisecret ?? "").Trim();

                    // Resolve sub code from the mapped account or the depot
                    if (string.IsNullOrWhiteSpace(info.MappedSubCode))
                    {
                        // Fills only an empty MappedSubCode; here stsubcode comes before
                        // stsupplier, the reverse of the order used at the top.
                        info.MappedSubCode = string.IsNullOrWhiteSpace(remoteSubAccount)
                            ? Convert.ToString(depot.stsubcode ?? depot.stsupplier ?? "").Trim()
                            : remoteSubAccount;
                    }
                }

                // Apply the mapped account if found locally
                if (!string.IsNullOrWhiteSpace(remoteSubAccount))
                {
                    // Applied last so the mapped account replaces any sub code chosen by the
                    // partner, external or depot branch.
                    info.MappedSubCode = remoteSubAccount;
                }
            }
            catch { }
        }

        // Also reached when the factory is null, both supplier codes are empty, or an unguarded
        // query threw and the outer catch skipped the remaining steps. MappedSubCode then falls
        // back to the possibly rerouted target, which is empty when stSupplier was empty.
        if (string.IsNullOrWhiteSpace(info.MappedSubCode))
        {
            info.MappedSubCode = targetSuppCode;
        }

        // The result can have an empty URL, key and database when nothing matched, so callers see
        // the absence of credentials only through empty fields.
        return info;
    }
}
