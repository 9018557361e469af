/*
 * Looks up which API connection is configured for a supplier code and returns a summary in which
 * any key or secret is masked. The code is trimmed, and the supplier's name is resolved from
 * subgeneralinfo; if no name is found, the code itself stands in for it. When apiType is 0, the
 * first active match is returned, trying intercompany_partners first and then
 * external_api_credentials; if neither matches, a fixed "not configured" response is returned. Any
 * other apiType reads supplierapiaccessinfo for that type instead. Every outcome is HTTP 200, so
 * callers must check the success flag.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpGet("lookups/supplier-api-access")]
        public async Task<IActionResult> GetSupplierApiAccess([FromQuery] string supplierCode, [FromQuery] int apiType = 0)
        {
            // A blank or missing code gets a bare success=false body instead of an error status.
            if (string.IsNullOrWhiteSpace(supplierCode)) return Ok(new { success = false });
            // One connection serves every query below and is disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // The trimmed code is the only form used from here on, and the queries also TRIM
                // the stored columns, so padding on either side still matches.
                string cleanSuppCode = supplierCode.Trim();

                // 1. Resolve the supplier name first
                string? supNameQuery = $"SELECT CRNAME FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1";
                // QueryFirstOrDefaultAsync yields null when no row matches; with duplicates, LIMIT
                // 1 without ORDER BY picks one row in no defined order.
                string? resolvedSuppName = await connection.QueryFirstOrDefaultAsync<string>(supNameQuery, new { Code = cleanSuppCode });
                // Falling back to the code means the name conditions below compare against the
                // code itself when no name was resolved.
                string supplierName = resolvedSuppName ?? cleanSuppCode;

                // 2. Check intercompany_partners (Primary Supplier Pairing/Intercompany API)
                if (apiType == 0)
                {
                    // This try is scoped to one source, so a failing query here is logged and the
                    // external credentials lookup still runs.
                    try
                    {
                        // Matching is deliberately broad: exact matches on supplier code, client
                        // code, partner name or target database, plus substring matches in both
                        // directions. For example, code "AB" matches partner_name "XABY", and name
                        // "North Fuel Ltd" matches partner_name "North Fuel". Only rows with
                        // is_active 'Y' qualify, and the first one returned wins.
                        var icpData = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            @"
                            SELECT id, partner_name, partner_role, client_code, supplier_code, connection_mode, target_database,
                                   server_host, server_port, api_url, api_key, api_secret, is_active
                            FROM intercompany_partners
                            WHERE (TRIM(supplier_code) = @Code 
                                OR TRIM(client_code) = @Code 
                                OR TRIM(partner_name) = @Name 
                                OR TRIM(partner_name) = @Code
                                OR TRIM(target_database) = @Code
                                OR target_database LIKE CONCAT('%', @Code, '%')
                                OR partner_name LIKE CONCAT('%', @Code, '%')
                                OR LOWER(TRIM(partner_name)) = LOWER(TRIM(@Name))
                                OR @Name LIKE CONCAT('%', partner_name, '%'))
                              AND is_active = 'Y'
                            LIMIT 1", new { Code = cleanSuppCode, Name = supplierName });

                        if (icpData != null)
                        {
                            // Only "REST_API" (case-insensitive) keeps that mode; null or any
                            // other value becomes TOKEN_API.
                            string mode = string.Equals(Convert.ToString(icpData.connection_mode ?? "TOKEN_API").Trim(), "REST_API", StringComparison.OrdinalIgnoreCase) ? "REST_API" : "TOKEN_API";
                            string serverHost = "";
                            string apiUrl = Convert.ToString(icpData.api_url ?? "").Trim();

                            string apiKey = Convert.ToString(icpData.api_key ?? "").Trim();
                            string apiSecret = Convert.ToString(icpData.api_secret ?? "").Trim();
                            // A null supplier_code on the partner row falls back to the requested
                            // code.
                            string partnerSupplierCode = Convert.ToString(icpData.supplier_code ?? cleanSuppCode).Trim();

                            // The display text is the API URL when one is set, otherwise a generic
                            // pairing label.
                            string targetConnDisplay = mode == "DIRECT_DB"
                                ? (!string.IsNullOrWhiteSpace(serverHost) ? "Direct Database Link (" + serverHost + ")" : "Direct Database Link (Same Server Cluster)")
                                : (!string.IsNullOrWhiteSpace(apiUrl) ? apiUrl : "REST API / Token Pairing");

                            // All branches share one response shape: date carries the requested
                            // code, username the connection display text, and database the
                            // partner's supplier code. For masking, a key longer than 8 characters
                            // shows its first 4 followed by eight bullets ("abcd1234xyz" becomes
                            // "abcd••••••••"); a shorter key shows only bullets. A secret is never
                            // revealed, only whether it is present.
                            return Ok(new
                            {
                                success = true,
                                comments = "Intercompany Partner Hub",
                                connection = mode,
                                data = serverHost,
                                date = cleanSuppCode,
                                supplierName = supplierName,
                                url = apiUrl,
                                username = targetConnDisplay,
                                database = partnerSupplierCode,
                                passkeyConfigured = !string.IsNullOrWhiteSpace(apiKey),
                                serverKeyConfigured = !string.IsNullOrWhiteSpace(apiSecret),
                                maskedKey = string.IsNullOrWhiteSpace(apiKey) ? "" : (apiKey.Length > 8 ? apiKey.Substring(0, 4) + "••••••••" : "••••••••"),
                                maskedSecret = string.IsNullOrWhiteSpace(apiSecret) ? "" : "••••••••••••••••"
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // After logging, control falls through to the external credentials lookup.
                        Console.WriteLine($"[GetSupplierApiAccess] Error checking intercompany_partners: {ex.Message}");
                    }

                    // Check external_api_credentials
                    try
                    {
                        // The same two-way substring matching as the partner query applies, here
                        // on sub_code and client_name.
                        var extData = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            @"
                            SELECT id, sub_code, client_name, api_key, api_secret_raw, is_active
                            FROM external_api_credentials
                            WHERE (TRIM(sub_code) = @Code 
                                OR TRIM(client_name) = @Name 
                                OR TRIM(client_name) = @Code
                                OR client_name LIKE CONCAT('%', @Code, '%')
                                OR LOWER(TRIM(client_name)) = LOWER(TRIM(@Name))
                                OR @Name LIKE CONCAT('%', client_name, '%'))
                              AND is_active = 'Y'
                            LIMIT 1", new { Code = cleanSuppCode, Name = supplierName });

                        if (extData != null)
                        {
                            // Only the presence of the key and secret leaves this method; their
                            // values appear only in masked form.
                            string apiKey = Convert.ToString(extData.api_key ?? "").Trim();
                            string apiSecret = Convert.ToString(extData.api_secret_raw ?? "").Trim();
                            string subCode = Convert.ToString(extData.sub_code ?? cleanSuppCode).Trim();

                            // The connection type is fixed as EXTERNAL_API, and url and username
                            // both carry the same fixed label.
                            return Ok(new
                            {
                                success = true,
                                comments = "External API Hub",
                                connection = "EXTERNAL_API",
                                data = "",
                                date = cleanSuppCode,
                                supplierName = supplierName,
                                url = "External API Hub (Authenticated via API Key)",
                                username = "External API Hub (Authenticated via API Key)",
                                database = subCode,
                                passkeyConfigured = !string.IsNullOrWhiteSpace(apiKey),
                                serverKeyConfigured = !string.IsNullOrWhiteSpace(apiSecret),
                                maskedKey = string.IsNullOrWhiteSpace(apiKey) ? "" : (apiKey.Length > 8 ? apiKey.Substring(0, 4) + "••••••••" : "••••••••"),
                                maskedSecret = string.IsNullOrWhiteSpace(apiSecret) ? "" : "••••••••••••••••"
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // After logging, control continues to the apiType 0 fallback, which
                        // reports success=false with a retirement message.
                        Console.WriteLine($"[GetSupplierApiAccess] Error checking external_api_credentials: {ex.Message}");
                    }
                }

                // 3. Check legacy supplierapiaccessinfo table
                if (apiType == 0)
                {
                    // Primary Supplier Pairing Fallback
                    return Ok(new
                    {
                        success = false,
                        comments = "",
                        connection = "NONE",
                        data = "",
                        date = cleanSuppCode,
                        supplierName = supplierName,
                        url = "",
                        username = "",
                        database = cleanSuppCode,
                        passkeyConfigured = false,
                        serverKeyConfigured = false,
                        maskedKey = "",
                        maskedSecret = "",
                        message = "Connection not configured in Intercompany Hub or External API Hub. Legacy fallbacks for unmigrated users are retired."
                    });
                }
                else
                {
                    // Standard Supplier API Access
                    string stdQuery = @"
                    SELECT sa.url, sa.username, sa.password, sa.accountno, sa.webserverurl, sa.webserverkey, sa.webserverpassword,
                           s.CRNAME AS SupplierName
                    FROM subgeneralinfo s
                    LEFT JOIN supplierapiaccessinfo sa 
                        ON TRIM(sa.crnumber) = TRIM(s.CRNUMBER) AND sa.apitype = @ApiType
                    WHERE TRIM(s.CRNUMBER) = TRIM(@SupplierCode)
                    LIMIT 1";

                    // Because of the LEFT JOIN, a row comes back whenever the supplier exists in
                    // subgeneralinfo, even with no access record; its access columns are then
                    // null. A null result therefore means the code is unknown.
                    var apiInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(stdQuery, new { SupplierCode = cleanSuppCode, ApiType = apiType });
                    // An unknown supplier code gets the bare success=false body.
                    if (apiInfo == null) return Ok(new { success = false });

                    // Each ?? falls to the second column only when the first is null, not when it
                    // is empty, so url '' with webserverurl 'x' still yields ''.
                    string stdSignalUrl = Convert.ToString(apiInfo.url ?? apiInfo.webserverurl ?? "").Trim();
                    string conn = Convert.ToString(apiInfo.accountno ?? apiInfo.crnumber ?? "").Trim();
                    string key = Convert.ToString(apiInfo.username ?? apiInfo.webserverkey ?? "").Trim();
                    string comm = Convert.ToString(apiInfo.password ?? apiInfo.webserverpassword ?? "").Trim();

                    // Success requires at least one of URL, key or account number to be non-blank;
                    // a password alone does not count.
                    bool success = !string.IsNullOrWhiteSpace(stdSignalUrl) || !string.IsNullOrWhiteSpace(key) || !string.IsNullOrWhiteSpace(conn);

                    // Here username repeats the URL, and supplierName prefers the name from the
                    // join over the one resolved earlier.
                    return Ok(new
                    {
                        success = success,
                        comments = success ? "Supplier API Access (Legacy)" : "",
                        connection = "LEGACY",
                        data = "",
                        date = cleanSuppCode,
                        supplierName = apiInfo.SupplierName?.ToString() ?? supplierName,
                        url = stdSignalUrl,
                        username = stdSignalUrl,
                        database = conn,
                        passkeyConfigured = !string.IsNullOrWhiteSpace(key),
                        serverKeyConfigured = !string.IsNullOrWhiteSpace(comm),
                        maskedKey = string.IsNullOrWhiteSpace(key) ? "" : (key.Length > 8 ? key.Substring(0, 4) + "••••••••" : "••••••••"),
                        maskedSecret = string.IsNullOrWhiteSpace(comm) ? "" : "••••••••••••••••"
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught by the inner blocks, such as a failure in the name
                // lookup or the legacy query, ends up here.
                Console.WriteLine($"Error fetching supplier api access: {ex.Message}");
                // The failure is still returned as HTTP 200, with success=false and the exception
                // message in the body.
                return Ok(new { success = false, error = ex.Message });
            }
        }
    }
}
