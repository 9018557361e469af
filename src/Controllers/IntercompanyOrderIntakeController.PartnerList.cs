/*
 * Lists the active intercompany partners for one intake module (loads, diesel or washbays) as
 * display rows for a picker. It first creates the intercompany_partners table if needed and
 * normalises old connection settings. It then reads active partners joined to local client and
 * supplier names, and builds one row per partner that has a code for the requested module. Each
 * display name comes from ResolvePartnerDisplayNameAsync, which shares one name cache across the
 * loop. If no partner yields a row, local clients or suppliers flagged for API access are returned
 * instead, marked with id 0.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using System.Net.Http.Headers;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    [HttpGet("partners")]
    public async Task<IActionResult> GetIntakePartners([FromQuery] string module = "loads")
    {
        // A null module becomes "loads", and lowercasing plus trimming lets " Diesel " match the
        // "diesel" branch; any other value gets no partner rows and falls through to the supplier
        // fallback.
        string cleanModule = (module ?? "loads").ToLowerInvariant().Trim();
        // The using declaration disposes the connection when the method returns, so every query
        // below, fallbacks included, runs on this one connection.
        using var conn = _dbConnectionFactory.CreateConnection();

        // Any exception from the table creation, the partner query, name resolution or the
        // fallbacks is caught below and turned into a logged 500 response.
        try
        {
            // Autocreate table if missing
            await conn.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS intercompany_partners (
                        id INT AUTO_INCREMENT PRIMARY KEY,
                        partner_name VARCHAR(150) NOT NULL,
                        partner_role VARCHAR(50) NOT NULL DEFAULT 'SISTER_COMPANY',
                        partner_type VARCHAR(50) NULL DEFAULT 'SISTER_COMPANY',
                        client_code VARCHAR(50) NULL,
                        supplier_code VARCHAR(50) NULL,
                        washbay_supplier_code VARCHAR(50) NULL,
                        connection_mode VARCHAR(50) NOT NULL DEFAULT 'TOKEN_API',
                        target_database VARCHAR(100) NULL,
                        server_host VARCHAR(150) NULL,
                        server_port INT NULL DEFAULT 3306,
                        server_user VARCHAR(100) NULL,
                        server_password VARCHAR(255) NULL,
                        api_url VARCHAR(255) NULL,
                        api_key VARCHAR(255) NULL,
                        api_secret VARCHAR(255) NULL,
                        auto_create_orders CHAR(1) DEFAULT 'Y',
                        auto_dispatch_loads CHAR(1) DEFAULT 'Y',
                        auto_send_loads CHAR(1) DEFAULT 'Y',
                        auto_send_diesel CHAR(1) DEFAULT 'Y',
                        auto_send_washbay CHAR(1) DEFAULT 'Y',
                        auto_accept_invoices CHAR(1) DEFAULT 'Y',
                        is_active CHAR(1) DEFAULT 'Y',
                        last_sync_date DATETIME NULL,
                        last_sync_at DATETIME NULL,
                        last_sync_status VARCHAR(255) NULL,
                        created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                        updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
                    );");

            // Proactive schema cleanup: clear target_database field and remove DIRECT_DB connection modes
            try
            {
                // Rows with REST_API keep it, and every other matched row becomes TOKEN_API, with
                // target_database set to ''. Only rows with a non-empty target_database, DIRECT_DB
                // or a null mode are touched. Errors here are swallowed so the listing still runs.
                await conn.ExecuteAsync("UPDATE intercompany_partners SET target_database = '', connection_mode = CASE WHEN connection_mode = 'REST_API' THEN 'REST_API' ELSE 'TOKEN_API' END WHERE (target_database IS NOT NULL AND target_database != '') OR connection_mode = 'DIRECT_DB' OR connection_mode IS NULL;");
            }
            catch {}

            // Codes are trimmed on both sides so padded codes still join. COALESCE turns an
            // unmatched name into '', never null. A LEFT JOIN keeps a partner whose code has no
            // local match, and a code matching several local rows repeats that partner.
            var items = await conn.QueryAsync(@"
                    SELECT 
                        p.id, p.partner_name, p.partner_role, p.client_code, p.supplier_code, p.washbay_supplier_code,
                        p.connection_mode, p.target_database, p.api_url, p.is_active,
                        COALESCE(c.DEB_NAME, '') AS client_name,
                        COALESCE(s.CRNAME, '') AS supplier_name,
                        COALESCE(ws.CRNAME, '') AS washbay_supplier_name
                    FROM intercompany_partners p
                    LEFT JOIN clients c ON TRIM(c.DEB_CODE) = TRIM(p.client_code)
                    LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(p.supplier_code)
                    LEFT JOIN subgeneralinfo ws ON TRIM(ws.CRNUMBER) = TRIM(p.washbay_supplier_code)
                    WHERE p.is_active = 'Y'
                    ORDER BY p.partner_name ASC;");

            var list = items.ToList();
            var result = new List<object>();
            // Created fresh for each request and passed to every ResolvePartnerDisplayNameAsync
            // call, with keys compared case-insensitively.
            var remoteCompanyCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in list)
            {
                // Any value other than REST_API, in any case, reports as TOKEN_API: "rest_api"
                // gives "REST_API", while null or "DIRECT_DB" gives "TOKEN_API".
                string pMode = p.connection_mode?.ToString()?.Equals("REST_API", StringComparison.OrdinalIgnoreCase) == true ? "REST_API" : "TOKEN_API";
                // Stays empty for every partner, so each resolve call receives "" as its target
                // database.
                string pTargetDb = "";
                string myPartnerName = p.partner_name?.ToString() ?? "";
                int pId = Convert.ToInt32(p.id);

                // Partners without a code for the requested module are skipped, so a partner can
                // appear in one module's list and not in another's.
                if (cleanModule == "loads")
                {
                    string cCode = p.client_code?.ToString()?.Trim() ?? "";
                    string cName = p.client_name?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(cCode))
                    {
                        string remoteC = await ResolvePartnerDisplayNameAsync(myPartnerName, pTargetDb, cName, remoteCompanyCache);
                        string customName = remoteC;
                        // The local name is added only when it differs from the resolved name.
                        // With resolved "North Group", code "C01" and local "North Ltd" this gives
                        // "North Group (Client: C01 - North Ltd)". If the local name is "north
                        // group" it gives "North Group (Client: C01)".
                        string finalDisplayName = !string.IsNullOrWhiteSpace(cName) && !string.Equals(customName, cName, StringComparison.OrdinalIgnoreCase)
                            ? $"{customName} (Client: {cCode} - {cName})"
                            : $"{customName} (Client: {cCode})";
                        // Loads rows carry client_code and client_name_original. The supplier
                        // branches below instead carry supplier_code and supplier_name, so row
                        // shape depends on the module.
                        result.Add(new { id = pId, code = cCode, display_name = finalDisplayName, client_name = customName, client_code = cCode, client_name_original = cName, supplier_name = "", connection_mode = pMode });
                    }
                }
                else if (cleanModule == "diesel")
                {
                    string sCode = p.supplier_code?.ToString()?.Trim() ?? "";
                    string sName = p.supplier_name?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(sCode))
                    {
                        string remoteS = await ResolvePartnerDisplayNameAsync(myPartnerName, pTargetDb, sName, remoteCompanyCache);
                        string customName = remoteS;
                        string finalDisplayName = !string.IsNullOrWhiteSpace(sName) && !string.Equals(customName, sName, StringComparison.OrdinalIgnoreCase)
                            ? $"{customName} (Supplier: {sCode} - {sName})"
                            : $"{customName} (Supplier: {sCode})";
                        // client_name holds the resolved name here too, so callers can read one
                        // field for the label in every module.
                        result.Add(new { id = pId, code = sCode, display_name = finalDisplayName, client_name = customName, client_code = "", supplier_code = sCode, supplier_name = sName, connection_mode = pMode });
                    }
                }
                else if (cleanModule == "washbays")
                {
                    // The ?? fallback to supplier_code applies only when washbay_supplier_code is
                    // null, not when it is an empty string.
                    string wsCode = (p.washbay_supplier_code ?? p.supplier_code ?? "").ToString().Trim();
                    // washbay_supplier_name is COALESCEd to '' in the query and is never null, so
                    // this yields the washbay supplier's local name or an empty string.
                    string wsName = (p.washbay_supplier_name ?? p.supplier_name ?? "").ToString().Trim();

                    if (!string.IsNullOrWhiteSpace(wsCode))
                    {
                        string remoteS = await ResolvePartnerDisplayNameAsync(myPartnerName, pTargetDb, wsName, remoteCompanyCache);
                        string customName = remoteS;
                        string finalDisplayName = !string.IsNullOrWhiteSpace(wsName) && !string.Equals(customName, wsName, StringComparison.OrdinalIgnoreCase)
                            ? $"{customName} (Washbay Supplier: {wsCode} - {wsName})"
                            : $"{customName} (Washbay Supplier: {wsCode})";
                        result.Add(new { id = pId, code = wsCode, display_name = finalDisplayName, client_name = customName, client_code = "", supplier_code = wsCode, supplier_name = wsName, connection_mode = pMode });
                    }
                }
            }

            // Fallback if none are configured
            if (result.Count == 0)
            {
                // Reached only when no active partner produced a row, including when the module
                // matched none of the three branches.
                if (cleanModule == "loads")
                {
                    // AND binds tighter than OR, so a client qualifies if CLIENTLINKED is 'Y' or
                    // webdbserver is non-empty. At most 50 rows are returned, by name.
                    var fallback = await conn.QueryAsync(@"
                            SELECT DEB_CODE AS code, DEB_NAME AS name 
                            FROM clients 
                            WHERE COALESCE(CLIENTLINKED, 'N') = 'Y' 
                               OR webdbserver IS NOT NULL AND webdbserver != ''
                            ORDER BY DEB_NAME ASC LIMIT 50;");
                    foreach (var f in fallback)
                    {
                        // id 0 marks rows that do not come from intercompany_partners, and
                        // connection_mode is fixed at TOKEN_API.
                        result.Add(new { id = 0, code = Convert.ToString(f.code ?? ""), display_name = $"{f.name} ({f.code})", client_name = Convert.ToString(f.name ?? ""), client_code = Convert.ToString(f.code ?? ""), supplier_code = "", connection_mode = "TOKEN_API", supplier_name = "", client_name_original = "" });
                    }
                }
                else
                {
                    // Washbays read subtype 2, while diesel and any unrecognised module read
                    // subtype 1.
                    int subType = cleanModule == "washbays" ? 2 : 1;
                    var fallbackSup = await conn.QueryAsync(@"
                            SELECT CRNUMBER AS code, CRNAME AS name 
                            FROM subgeneralinfo 
                            WHERE (SUBTYPES = @Subtype OR @Subtype = 0)
                              AND (supplierapiaccess = 'Y' OR subapiaccess = 'Y')
                            ORDER BY CRNAME ASC LIMIT 50;", new { Subtype = subType });
                    foreach (var f in fallbackSup)
                    {
                        result.Add(new { id = 0, code = Convert.ToString(f.code ?? ""), display_name = $"{f.name} ({f.code})", client_name = Convert.ToString(f.name ?? ""), client_code = "", supplier_code = Convert.ToString(f.code ?? ""), connection_mode = "TOKEN_API", supplier_name = "", client_name_original = "" });
                    }
                }
            }

            // The list can be empty if neither the partners nor the fallback query returned
            // anything.
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting intake partners for module {Module}", cleanModule);
            // The exception message is echoed in the response body, and the module is logged with
            // the error.
            return StatusCode(500, new { error = $"Failed to get intake partners: {ex.Message}" });
        }
    }
}
