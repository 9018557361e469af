/*
 * Backs an API-connections admin screen with HTTP endpoints that read, save, delete and live-test
 * external provider settings stored in the apiservers and apiserverschild tables. The read
 * endpoint builds one response holding provider types, server rows, per-subcontractor child
 * mappings and the subcontractor and supplier lookups. It replaces stored secrets with "********",
 * and both save endpoints treat that exact mask as "keep what is stored", so a form round trip
 * does not overwrite secrets. TestConnection merges request values, the apiservers row,
 * companyinfo (apino 0 only) and an optional child row, then hands off by apino to one private
 * probe per provider. The probes share one static HttpClient with a 25-second timeout and the JSON
 * and string helpers at the end of the class, and they report failure as a 200 body with success
 * set to false.
 */
using Microsoft.AspNetCore.Mvc;
using System.Data;
using System.Net.Http.Headers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// There is no class-level [Route]; every action declares its own absolute template under
/// api/apiconnections.
/// </summary>
[ApiController]
public class ApiConnectionsController : ControllerBase
{
    /// <summary>
    /// Source of a new database connection for each request; every action disposes the connection
    /// it opens through a using declaration.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Used only by the apino 1 probe, which asks it for an access token and then a depot list with
    /// the same credentials.
    /// </summary>
    private readonly ITfnService _tfnService;
    /// <summary>
    /// Nullable because the constructor default lets the controller be built without it;
    /// TestFuelU2ConnectionAsync checks for null and returns a failure body instead of throwing.
    /// </summary>
    private readonly IFuelU2Service? _fuelU2Service;

    public ApiConnectionsController(
        DbConnectionFactory dbConnectionFactory,
        ITfnService tfnService,
        IFuelU2Service? fuelU2Service = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _tfnService = tfnService;
        _fuelU2Service = fuelU2Service;
    }

    /// <summary>
    /// A fresh connection per call, so nothing is shared or cached between requests.
    /// </summary>
    private IDbConnection CreateConnection() => _dbConnectionFactory.CreateConnection();

    [HttpGet("api/apiconnections")]
    public async Task<IActionResult> GetAllApiConnectionsData()
    {
        // Any exception thrown while loading, including SQL errors, becomes a 500 whose error text
        // includes the exception message.
        try
        {
            // One connection serves all of the sequential queries below, since each await finishes
            // before the next query starts.
            using var conn = CreateConnection();

            // 1. Fetch API Types (Exclude 3, 4, 8; sort by ID ascending, names: SHIPTECH, FUELU, TDN hidden)
            var types = (await conn.QueryAsync<ApiTypeItem>(
                @"SELECT apino, apidesc 
                      FROM apitypes 
                      WHERE apino NOT IN (3, 4, 8) 
                        AND UPPER(TRIM(apidesc)) NOT IN ('SHIPTECH', 'FUELU', 'TDN')
                      ORDER BY apino ASC")).ToList();

            // Post-process database descriptions into requested Display Names mapping
            foreach (var type in types)
            {
                // A null description becomes an empty string, so the Equals and IndexOf checks
                // below never see null.
                var desc = (type.apidesc ?? "").Trim();
                // Branches run top to bottom, so numeric apino matches win over description
                // matches. Apino 5 maps to its label by number, and so does any row whose
                // description is "X-FUELS". Rows with other numbers fall to substring checks: a
                // description such as "depot flow sync" contains "depot flow" and gets that label.
                // Otherwise the description is lower-cased and title-cased in the current culture,
                // so "FLEET LINK" becomes "Fleet Link". An empty but non-null description for
                // apino 7 ends as "API 7".
                if (type.apino == 0) type.displayName = "Talnomex FMS";
                else if (type.apino == 1) type.displayName = "Truck Fuel Net";
                else if (type.apino == 2) type.displayName = "FMS Fuel System";
                else if (type.apino == 3) type.displayName = "Shiptech FMS";
                else if (type.apino == 4) type.displayName = "FuelU";
                else if (type.apino == 5 || desc.Equals("X-FUELS", StringComparison.OrdinalIgnoreCase)) type.displayName = "Premi Point";
                else if (type.apino == 6) type.displayName = "TFFL Fuel Order";
                else if (type.apino == 9) type.displayName = "BB Soft";
                else if (type.apino == 10) type.displayName = "RPS";
                else if (type.apino == 11) type.displayName = "FuelU 2";
                else if (desc.Equals("DEPOT FLOW", StringComparison.OrdinalIgnoreCase) || desc.IndexOf("depot flow", StringComparison.OrdinalIgnoreCase) >= 0) type.displayName = "Depot Flow";
                else if (desc.Equals("TUNGSTEN", StringComparison.OrdinalIgnoreCase) || desc.IndexOf("tungsten", StringComparison.OrdinalIgnoreCase) >= 0) type.displayName = "Tungsten";
                else if (!string.IsNullOrWhiteSpace(desc)) type.displayName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(desc.ToLower());
                else type.displayName = $"API {type.apino}";
            }

            // 2. Fetch configured API Servers
            var servers = (await conn.QueryAsync<ApiServerConfig>(
                @"SELECT apino, apiurl, apiuser, apipassword, apikey, apiaccount, apiorderprefix, accesstokenurl, organisationId 
                      FROM apiservers 
                      WHERE apino NOT IN (3, 4, 8)
                      ORDER BY apino ASC")).ToList();

            // Mask sensitive keys for direct HTTP responses
            foreach (var server in servers)
            {
                // Both flags are taken before any masking, because the next lines overwrite
                // apipassword and the apikey rule still needs the unmasked state.
                bool hasPassword = !string.IsNullOrWhiteSpace(server.apipassword);
                bool hasApiKey = !string.IsNullOrWhiteSpace(server.apikey);

                // Only a non-blank password is masked; a blank one is returned as it is, so the UI
                // can tell "not set" from "set".
                if (hasPassword) server.apipassword = "********";
                
                // Apino 9 reports no server-level key at all; its connection test reads keys from
                // diesel_depots rows instead.
                if (server.apino == 9)
                {
                    server.apikey = string.Empty;
                }
                else if (hasApiKey || ((server.apino == 5 || server.apino == 6) && hasPassword))
                {
                    server.apikey = "********";
                }
            }

            // 3. Fetch Child Accounts
            var children = (await conn.QueryAsync<ApiServerChildItem>(
                @"SELECT c.apiserverno, c.subcontractorno, c.apiaccountno, c.lastrundate, c.subsregno, c.ApiKey,
                             CASE 
                                 WHEN TRIM(c.subcontractorno) = '999999' THEN 
                                     CASE 
                                         WHEN s.CRNAME IS NOT NULL AND LOWER(TRIM(s.CRNAME)) LIKE '%own fleet%' THEN TRIM(s.CRNAME)
                                         WHEN s.CRNAME IS NOT NULL THEN CONCAT(TRIM(s.CRNAME), ' (Own Fleet)')
                                         ELSE 'Own Fleet (999999)'
                                     END
                                 ELSE COALESCE(s.CRNAME, c.subcontractorno) 
                             END AS subcontractorName
                      FROM apiserverschild c
                      LEFT JOIN subgeneralinfo s ON TRIM(c.subcontractorno) = TRIM(s.CRNUMBER)
                      WHERE c.apiserverno NOT IN (3, 4, 8)
                      ORDER BY c.apiserverno ASC, s.CRNAME ASC, c.subcontractorno ASC")).ToList();

            // Mask sensitive child account secrets
            foreach (var child in children)
            {
                // Child keys follow the same rule as server secrets: non-blank values leave as the
                // mask, and SaveApiServerChild maps the mask back to the stored key.
                if (!string.IsNullOrWhiteSpace(child.ApiKey)) child.ApiKey = "********";
            }

            // 4. Fetch subcontractors and suppliers
            var subcontractors = (await conn.QueryAsync<EntityLookupItem>(
                @"SELECT TRIM(CRNUMBER) AS code, 
                             CASE 
                                 WHEN TRIM(CRNUMBER) = '999999' THEN 
                                     CASE 
                                         WHEN LOWER(TRIM(CRNAME)) LIKE '%own fleet%' THEN TRIM(CRNAME)
                                         ELSE CONCAT(TRIM(CRNAME), ' (Own Fleet)')
                                     END
                                 ELSE TRIM(CRNAME) 
                             END AS name 
                      FROM subgeneralinfo 
                      WHERE SUBTYPES = 0 
                      ORDER BY (CASE WHEN TRIM(CRNUMBER) = '999999' THEN 0 ELSE 1 END), CRNAME ASC")).ToList();

            // The query above lists only SUBTYPES 0 rows, so a '999999' row stored with another
            // SUBTYPES value is not in the list and is looked up separately below.
            var fleetEntry = subcontractors.FirstOrDefault(s => s.code == "999999");
            if (fleetEntry == null)
            {
                // If Own Fleet code does not exist, insert dynamic/default entry
                var dbOwnFleet = await conn.QueryFirstOrDefaultAsync<EntityLookupItem>(
                    @"SELECT TRIM(CRNUMBER) AS code, 
                                 CASE 
                                     WHEN LOWER(TRIM(CRNAME)) LIKE '%own fleet%' THEN TRIM(CRNAME)
                                     ELSE CONCAT(TRIM(CRNAME), ' (Own Fleet)')
                                 END AS name 
                          FROM subgeneralinfo 
                          WHERE TRIM(CRNUMBER) = '999999' 
                          LIMIT 1");
                
                // In MySQL, CONCAT with a NULL CRNAME yields NULL, so a '999999' row without a
                // name fails this check and falls through to the companyinfo fallback.
                if (dbOwnFleet != null && !string.IsNullOrWhiteSpace(dbOwnFleet.name))
                {
                    subcontractors.Insert(0, dbOwnFleet);
                }
                else
                {
                    // Fallback to company info
                    var fleetName = await conn.QueryFirstOrDefaultAsync<string>(
                        "SELECT COALESCE(TRIM(COMPANYNAME), 'Own Fleet') FROM companyinfo LIMIT 1");
                    
                    // When companyinfo has no row, the scalar query returns null and the label is
                    // "Own Fleet". When COMPANYNAME is "Alpha", the label becomes "Alpha (Own
                    // Fleet)".
                    var displayFleetName = string.IsNullOrWhiteSpace(fleetName) ? "Own Fleet" : $"{fleetName} (Own Fleet)";
                    // The synthesized entry always goes in slot 0 with code '999999', so the
                    // client can rely on the own-fleet option coming first.
                    subcontractors.Insert(0, new EntityLookupItem { code = "999999", name = displayFleetName });
                }
            }
            else
            {
                // Sort Own Fleet to the very front
                subcontractors.Remove(fleetEntry);
                // The SQL already appends the suffix, so this check only stops the suffix from
                // being added twice; the entry is then moved back to the front.
                if (!fleetEntry.name.Contains("Own Fleet", StringComparison.OrdinalIgnoreCase))
                {
                    fleetEntry.name = fleetEntry.name + " (Own Fleet)";
                }
                subcontractors.Insert(0, fleetEntry);
            }

            // Suppliers are the SUBTYPES 2 rows, sorted by name, and get no own-fleet handling.
            var suppliers = (await conn.QueryAsync<EntityLookupItem>(
                @"SELECT TRIM(CRNUMBER) AS code, TRIM(CRNAME) AS name 
                      FROM subgeneralinfo 
                      WHERE SUBTYPES = 2 
                      ORDER BY CRNAME ASC")).ToList();

            // All five lists go back in one response, so the screen needs a single round trip to
            // populate.
            return Ok(new ApiConnectionsDataResponse
            {
                Types = types,
                Servers = servers,
                Children = children,
                Subcontractors = subcontractors,
                Suppliers = suppliers
            });
        }
        catch (Exception ex)
        {
            // The message is prefixed so the client can show it directly.
            return StatusCode(500, new { error = "Failed to load API Connections data: " + ex.Message });
        }
    }

    [HttpGet("api/apiconnections/columns")]
    public async Task<IActionResult> GetColumns()
    {
        try
        {
            using var conn = CreateConnection();
            // Returns untyped Dapper rows describing the apiservers columns of the current schema
            // (DATABASE()), in table order.
            var columns = await conn.QueryAsync(
                @"SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, COLUMN_DEFAULT, IS_NULLABLE 
                      FROM information_schema.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'apiservers' 
                      ORDER BY ORDINAL_POSITION");
            // Rows are serialized with their raw column-name keys.
            return Ok(columns);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Creates or replaces the row for model.apino; secret fields holding the mask keep their
    /// stored values.
    /// </summary>
    [HttpPost("api/apiconnections/server")]
    public async Task<IActionResult> SaveApiServer([FromBody] ApiServerConfig model)
    {
        // A missing or unreadable body is answered with 400 before any database work.
        if (model == null) return BadRequest(new { error = "Server configuration data is required." });

        try
        {
            using var conn = CreateConnection();

            // The stored secrets are read only to resolve the mask; when no row exists, existing
            // is null and a masked field resolves to empty.
            var existing = await conn.QueryFirstOrDefaultAsync<ApiServerConfig>(
                "SELECT apipassword, apikey FROM apiservers WHERE apino = @apino LIMIT 1",
                new { apino = model.apino });

            // Password Handling
            string finalPass = model.apipassword?.Trim() == "********" 
                ? (existing?.apipassword ?? string.Empty) 
                : (model.apipassword?.Trim() ?? string.Empty);

            // ApiKey Handling
            string finalKey = model.apikey?.Trim() == "********" 
                ? FirstNonEmpty(existing?.apikey, (model.apino == 5 || model.apino == 6) ? existing?.apipassword : null) 
                : (model.apikey?.Trim() ?? string.Empty);

            // Apino 9 never stores a server-level key, whatever was submitted.
            if (model.apino == 9)
            {
                finalKey = string.Empty;
            }

            // For apino 5 a non-blank key is copied into the password column as well. For example,
            // key "k1" with password "p1" saves both columns as "k1". This keeps the mask fallback
            // used at load time and the probe's key-or-password choice consistent.
            if (model.apino == 5 && !string.IsNullOrWhiteSpace(finalKey))
            {
                finalPass = finalKey;
            }

            // Upsert
            var upsertSql = @"INSERT INTO apiservers (apino, apiurl, apiuser, apipassword, apikey, apiaccount, apiorderprefix, accesstokenurl, organisationId)
                            VALUES (@apino, @apiurl, @apiuser, @apipassword, @apikey, @apiaccount, @apiorderprefix, @accesstokenurl, @organisationId)
                            ON DUPLICATE KEY UPDATE
                                apiurl = @apiurl,
                                apiuser = @apiuser,
                                apipassword = @apipassword,
                                apikey = @apikey,
                                apiaccount = @apiaccount,
                                apiorderprefix = @apiorderprefix,
                                accesstokenurl = @accesstokenurl,
                                organisationId = @organisationId";

            // Null text fields are trimmed to empty strings, so the upsert writes '' rather than
            // NULL. ON DUPLICATE KEY is MySQL syntax and takes the update branch only when the
            // insert collides with a primary or unique key.
            await conn.ExecuteAsync(upsertSql, new
            {
                model.apino,
                apiurl = model.apiurl?.Trim() ?? string.Empty,
                apiuser = model.apiuser?.Trim() ?? string.Empty,
                apipassword = finalPass,
                apikey = finalKey,
                apiaccount = model.apiaccount?.Trim() ?? string.Empty,
                apiorderprefix = model.apiorderprefix?.Trim() ?? string.Empty,
                accesstokenurl = model.accesstokenurl?.Trim() ?? string.Empty,
                organisationId = model.organisationId?.Trim() ?? string.Empty
            });

            // The response echoes the apino so the client can confirm which row was written.
            return Ok(new { success = true, message = $"API Server {model.apino} configuration saved successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to save API Server configuration: " + ex.Message });
        }
    }

    [HttpDelete("api/apiconnections/server/{apino}")]
    public async Task<IActionResult> DeleteApiServer(int apino)
    {
        try
        {
            // Runs two separate statements, the server row first and then its child mappings.
            // Success is returned even when neither statement matched a row, unlike the child
            // delete, which reports 404 on zero rows.
            using var conn = CreateConnection();
            
            // Clear the API server entry
            await conn.ExecuteAsync("DELETE FROM apiservers WHERE apino = @apino", new { apino });
            
            // Clear all child account links for this provider
            await conn.ExecuteAsync("DELETE FROM apiserverschild WHERE apiserverno = @apino", new { apino });

            // The wording says "deactivated", but the rows are deleted and not flagged.
            return Ok(new { success = true, message = $"API Server {apino} deactivated successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to deactivate API Server: " + ex.Message });
        }
    }

    [HttpPost("api/apiconnections/child")]
    public async Task<IActionResult> SaveApiServerChild([FromBody] ApiServerChildItem model)
    {
        // The subcontractor code identifies the child row together with apiserverno, so a blank
        // code is refused before any query.
        if (model == null || string.IsNullOrWhiteSpace(model.subcontractorno))
            return BadRequest(new { error = "Subcontractor / Supplier code is required." });

        try
        {
            using var conn = CreateConnection();

            // The code is trimmed the same way here and in the upsert, so the lookup and the write
            // target the same row.
            var existingKey = await conn.QueryFirstOrDefaultAsync<string>(
                "SELECT ApiKey FROM apiserverschild WHERE apiserverno = @apiserverno AND subcontractorno = @subcontractorno LIMIT 1",
                new { apiserverno = model.apiserverno, subcontractorno = model.subcontractorno.Trim() });

            // "********" keeps the stored key, or empty when no row exists yet; any other value,
            // including blank, replaces it.
            string finalKey = model.ApiKey?.Trim() == "********" ? (existingKey ?? string.Empty) : (model.ApiKey?.Trim() ?? string.Empty);

            // The insert columns (apiserverno, subcontractorno) are not in the update list, so an
            // existing mapping keeps its identity and only its account, run date, registration
            // number and key change.
            var upsertSql = @"INSERT INTO apiserverschild (apiserverno, subcontractorno, apiaccountno, lastrundate, subsregno, ApiKey)
                            VALUES (@apiserverno, @subcontractorno, @apiaccountno, @lastrundate, @subsregno, @ApiKey)
                            ON DUPLICATE KEY UPDATE
                                apiaccountno = @apiaccountno,
                                lastrundate = @lastrundate,
                                subsregno = @subsregno,
                                ApiKey = @ApiKey";

            // lastrundate is passed through unchanged; the other text fields are trimmed and nulls
            // become empty strings.
            await conn.ExecuteAsync(upsertSql, new
            {
                model.apiserverno,
                subcontractorno = model.subcontractorno.Trim(),
                apiaccountno = model.apiaccountno?.Trim() ?? string.Empty,
                model.lastrundate,
                subsregno = model.subsregno?.Trim() ?? string.Empty,
                apiKey = finalKey
            });

            // No distinction is drawn between insert and update in the response.
            return Ok(new { success = true, message = "Child account mapping saved successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to save child account mapping: " + ex.Message });
        }
    }

    /// <summary>
    /// Both key parts come from the query string because a DELETE here has no body.
    /// </summary>
    [HttpDelete("api/apiconnections/child")]
    public async Task<IActionResult> DeleteApiServerChild([FromQuery] int apiserverno, [FromQuery] string subcontractorno)
    {
        // Without a code the delete would have no row to identify, so the request is refused.
        if (string.IsNullOrWhiteSpace(subcontractorno))
            return BadRequest(new { error = "Subcontractor / Supplier code is required." });

        try
        {
            using var conn = CreateConnection();
            // ExecuteAsync returns the affected row count, which decides between 404 and success
            // below.
            var rows = await conn.ExecuteAsync(
                "DELETE FROM apiserverschild WHERE apiserverno = @apiserverno AND subcontractorno = @subcontractorno",
                new { apiserverno, subcontractorno = subcontractorno.Trim() });

            // Zero rows means no mapping matched the apiserverno and trimmed code pair.
            if (rows == 0)
                return NotFound(new { error = "Child account mapping was not found." });

            return Ok(new { success = true, message = "Child account mapping deleted successfully." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to delete child account mapping: " + ex.Message });
        }
    }

    /// <summary>
    /// Runs a live probe for one provider using values typed in the dialog where present and stored
    /// configuration otherwise. Network failures are reported as 200 bodies with success false, not
    /// as error statuses.
    /// </summary>
    [HttpPost("api/apiconnections/test")]
    public async Task<IActionResult> TestConnection([FromBody] TestApiConnectionRequest request)
    {
        // Only a missing body yields 400 here; later validation can still return 400 for a
        // rejected URL.
        if (request == null) return BadRequest(new { success = false, message = "Test request parameters required." });

        // Resolved before the try so each catch below can name the provider in its message.
        string providerName = GetProviderDisplayName(request.apino);
        // A display string in UTC; it is echoed in every result body.
        string testedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC");

        try
        {
            // Kept open for the whole test, since the child-row and depot-key lookups below reuse
            // it.
            using var conn = CreateConnection();

            // Load matching server config from database
            var serverConfig = await conn.QueryFirstOrDefaultAsync<ApiServerConfig>(
                "SELECT * FROM apiservers WHERE apino = @apino LIMIT 1",
                new { apino = request.apino });

            // Load Company Table Config fallback if Talnomex FMS (0)
            string compApiUrl = string.Empty, compApiUser = string.Empty, compApiPass = string.Empty, 
                   compApiKey = string.Empty, compApiAcc = string.Empty;

            // Only apino 0 reads the legacy API columns on companyinfo as a second source for URL
            // and credentials.
            if (request.apino == 0)
            {
                // Any failure reading companyinfo is swallowed, leaving the comp* values empty so
                // the test continues with what the apiservers row supplied.
                try
                {
                    var comp = await conn.QueryFirstOrDefaultAsync(
                        "SELECT apiserverurl, apiusername, apipassword, apikey, apiserveraccount FROM companyinfo LIMIT 1");
                    if (comp != null)
                    {
                        // Each dynamic column goes through Convert.ToString and is trimmed, with
                        // null ending as an empty string.
                        compApiUrl = Convert.ToString(comp.apiserverurl)?.Trim() ?? string.Empty;
                        compApiUser = Convert.ToString(comp.apiusername)?.Trim() ?? string.Empty;
                        compApiPass = Convert.ToString(comp.apipassword)?.Trim() ?? string.Empty;
                        compApiKey = Convert.ToString(comp.apikey)?.Trim() ?? string.Empty;
                        compApiAcc = Convert.ToString(comp.apiserveraccount)?.Trim() ?? string.Empty;
                    }
                }
                catch { /* ignore if companyinfo misses columns */ }
            }

            // Resolve configuration values
            string resolvedApiUrl = FirstNonEmpty(serverConfig?.apiurl, compApiUrl);
            // Priority: URL typed in UI > resolved 'apiurl' from db/companyinfo
            string rawApiUrl = !string.IsNullOrWhiteSpace(request.apiurl) ? request.apiurl.Trim() : resolvedApiUrl;
            // From here apiUrl is rewritten for defaults and scheme, while resolvedApiUrl keeps
            // the stored value for the host comparison below.
            string apiUrl = rawApiUrl;
            // For apino 5, a blank URL or the word "LIVE" selects the ExternalApis:Melnezo
            // setting, and "TEST" selects ExternalApis:MelnezoTest. Either falls back to a
            // built-in address when the setting is absent, and matching ignores case.
            if (request.apino == 5) // Premi Point
            {
                // A blank or "LIVE" value selects the live endpoint; the lookup goes through
                // RequestServices because IConfiguration is not injected in the constructor.
                if (string.IsNullOrWhiteSpace(apiUrl) || string.Equals(apiUrl, "LIVE", StringComparison.OrdinalIgnoreCase))
                    apiUrl = HttpContext.RequestServices.GetRequiredService<IConfiguration>()["ExternalApis:Melnezo"] ?? "https://otr.melnezo.co.za";
                else if (string.Equals(apiUrl, "TEST", StringComparison.OrdinalIgnoreCase))
                    apiUrl = HttpContext.RequestServices.GetRequiredService<IConfiguration>()["ExternalApis:MelnezoTest"] ?? "https://otrsup.melnezo.co.za";
            }
            else if (request.apino == 1) // Truck Fuel Net (TFN)
            {
                // Apino 1 gets a built-in default base URL when nothing was typed or stored.
                if (string.IsNullOrWhiteSpace(apiUrl))
                    apiUrl = "https://api.tfn.co.za";
            }

            if (!string.IsNullOrWhiteSpace(apiUrl) && !apiUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !apiUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                apiUrl = "https://" + apiUrl;

            // A blank URL skips this check and is left to each probe, several of which refuse an
            // empty URL. Otherwise the URL must parse as absolute http or https, and
            // TfnService.IsDisallowedInternalHost must return false for its host.
            if (!string.IsNullOrWhiteSpace(apiUrl) &&
                (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var parsedApiUrl) ||
                 (parsedApiUrl.Scheme != Uri.UriSchemeHttps && parsedApiUrl.Scheme != Uri.UriSchemeHttp) ||
                 TfnService.IsDisallowedInternalHost(parsedApiUrl.Host)))
            {
                return BadRequest(new { apino = request.apino, success = false, message = $"Disallowed or invalid {providerName} API URL." });
            }

            // Do not send stored/master credentials to an arbitrary user-supplied probe URL
            // (SSRF / credential exfiltration). Stored secrets may only follow a host that matches
            // the configured API URL, or a host under the provider's own known domain. Arbitrary
            // probe hosts must use explicitly typed credentials.
            bool canUseStoredSecrets = string.IsNullOrWhiteSpace(request.apiurl)
                || IsSameConfiguredHost(apiUrl, resolvedApiUrl)
                || IsTrustedProviderHost(request.apino, apiUrl);

            // Stored secrets come from the apiservers row, falling back to companyinfo for apino
            // 0. DecryptSafe returns the raw text when CryptoHelper.Decrypt gives null or blank,
            // so unencrypted stored values still pass through.
            string storedPass = DecryptSafe(FirstNonEmpty(serverConfig?.apipassword, compApiPass));
            // The key resolves the same way as the password.
            string storedKey = DecryptSafe(FirstNonEmpty(serverConfig?.apikey, compApiKey));

            // Secrets typed into the modal only; otherwise reuse stored DB values (if host permitted).
            string apiUser = !string.IsNullOrWhiteSpace(request.apiuser) ? request.apiuser.Trim() : FirstNonEmpty(serverConfig?.apiuser, compApiUser);
            // A typed password is used unless it is the mask. It also goes through DecryptSafe, so
            // a pasted encrypted value is sent decrypted. A blank or masked entry falls back to
            // storedPass only when canUseStoredSecrets is true. For example, a typed URL on an
            // unrelated host with a blank password sends an empty password.
            string apiPassword = !string.IsNullOrWhiteSpace(request.apipassword) && request.apipassword.Trim() != "********"
                ? DecryptSafe(request.apipassword.Trim())
                : (canUseStoredSecrets ? storedPass : string.Empty);
            // The key follows the same rule as the password: typed and not the mask wins, else the
            // stored key when allowed, else empty.
            string apiKey = !string.IsNullOrWhiteSpace(request.apikey) && request.apikey.Trim() != "********"
                ? DecryptSafe(request.apikey.Trim())
                : (canUseStoredSecrets ? storedKey : string.Empty);
            // User name and account are not gated by canUseStoredSecrets; they fall back to stored
            // values whatever URL was typed.
            string apiAccount = !string.IsNullOrWhiteSpace(request.apiaccount) ? request.apiaccount.Trim() : FirstNonEmpty(serverConfig?.apiaccount, compApiAcc);

            // Fallback to child mapping configuration if specified
            if (!string.IsNullOrWhiteSpace(request.subcontractorno))
            {
                // The child row is matched on apino and the trimmed subcontractor code, mirroring
                // the keys SaveApiServerChild writes.
                var childConfig = await conn.QueryFirstOrDefaultAsync<ApiServerChildItem>(
                    "SELECT * FROM apiserverschild WHERE apiserverno = @apino AND subcontractorno = @subcontractorno LIMIT 1",
                    new { apino = request.apino, subcontractorno = request.subcontractorno.Trim() });

                // With no matching child row, the server-level values resolved above stay in
                // effect.
                if (childConfig != null)
                {
                    // A non-blank child account replaces apiAccount even when one was typed in the
                    // request.
                    if (!string.IsNullOrWhiteSpace(childConfig.apiaccountno))
                        apiAccount = childConfig.apiaccountno.Trim();
                    // The child key replaces apiKey only when no real key was typed (blank or
                    // mask) and stored secrets are allowed for this URL.
                    if ((string.IsNullOrWhiteSpace(request.apikey) || request.apikey.Trim() == "********") && !string.IsNullOrWhiteSpace(childConfig.ApiKey))
                        if (canUseStoredSecrets)
                            apiKey = DecryptSafe(childConfig.ApiKey);
                }
            }

            // Route test action to specific provider implementation
            switch (request.apino)
            {
                // Each case passes only the resolved values its provider uses; apino 3, 4, 7 and 8
                // fall to the default branch.
                case 0: // Talnomex FMS
                    // Apino 0 receives both user/password and key because its probe picks between
                    // two authentication flows.
                    return await TestTalnomexFmsConnectionAsync(apiUrl, apiUser, apiPassword, apiKey, testedAt);

                case 1: // Truck Fuel Net (TFN)
                    // The URL may be the built-in default chosen above when nothing was
                    // configured.
                    return await TestTfnConnectionAsync(
                        apiUrl,
                        apiUser,
                        apiPassword,
                        apiAccount,
                        testedAt);

                case 2: // FMS Fuel System
                    // Apino 2 authenticates with user and password; the account is used only in
                    // the success message.
                    return await TestFmsFuelSystemConnectionAsync(apiUrl, apiUser, apiPassword, apiAccount, testedAt);

                case 5: // Premi Point (X-FUELS)
                    // Apino 5 uses the key, or the password when the key is blank, matching
                    // SaveApiServer's rule that mirrors the key into the password.
                    return await TestMelneZoConnectionAsync(apiUrl, FirstNonEmpty(apiKey, apiPassword), apiAccount, testedAt);

                case 6: // TFFL Fuel Order
                    // Apino 6 uses the same key-or-password choice as apino 5.
                    return await TestTfflConnectionAsync(apiUrl, FirstNonEmpty(apiKey, apiPassword), testedAt);

                case 9: // BB Soft
                    // Each BB Soft fuel depot owns its own API Key; use the first depot key that decrypts,
                    // preferring depots that are linked to BB Soft.
                    string bbDepotLabel = string.Empty;
                    // Any failure reading or decrypting depot keys is swallowed, and the probe
                    // runs with whatever apiKey already holds.
                    try
                    {
                        // Depots whose bbsoftlink is 'Y' sort first, then by depot code, and only
                        // rows with a non-blank key are returned.
                        var bbDepots = (await conn.QueryAsync<dynamic>(
                            @"
                                SELECT DEPOTCODE AS DepotCode,
                                       DEPOTNAME AS DepotName,
                                       bbsoftAPIKey AS BbSoftApiKey,
                                       COALESCE(bbsoftlink, 'N') AS BbSoftLink
                                FROM diesel_depots
                                WHERE COALESCE(TRIM(bbsoftAPIKey), '') <> ''
                                ORDER BY (CASE WHEN COALESCE(bbsoftlink, 'N') = 'Y' THEN 0 ELSE 1 END), DEPOTCODE ASC")).ToList();

                        // The loop stops at the first depot whose key decrypts to something other
                        // than blank or the mask, and only when stored secrets are allowed. If
                        // none qualifies, apiKey keeps the value resolved above.
                        foreach (var depot in bbDepots)
                        {
                            // The key is trimmed before decryption, and a null column becomes an
                            // empty string first.
                            string depotKey = DecryptSafe(Convert.ToString(depot.BbSoftApiKey ?? "").Trim());
                            if (canUseStoredSecrets && !string.IsNullOrWhiteSpace(depotKey) && depotKey != "********")
                            {
                                apiKey = depotKey;
                                // A depot without a name is labelled by code, for example "Depot
                                // #17".
                                string depotName = Convert.ToString(depot.DepotName ?? string.Format("Depot #{0}", depot.DepotCode)).Trim();
                                // The count covers every keyed depot returned, not only those
                                // tried. With three keyed depots and the first named "North", the
                                // label is "North (+2 other depot(s))".
                                bbDepotLabel = bbDepots.Count > 1 ? $"{depotName} (+{bbDepots.Count - 1} other depot(s))" : depotName;
                                break;
                            }
                        }
                    }
                    catch { /* fall back to the configured API Key */ }
                    // An empty label leaves the depot note out of the success message.
                    return await TestBbSoftConnectionAsync(apiUrl, apiKey, bbDepotLabel, testedAt);

                case 10: // RPS
                    // Apino 10 sends the key as a Bearer token; the account appears only in the
                    // message.
                    return await TestRpsConnectionAsync(apiUrl, apiKey, apiAccount, testedAt);

                case 11: // FuelU 2
                    // Apino 11 gets the raw request, not the resolved URL and credentials, and its
                    // service does its own resolution.
                    return await TestFuelU2ConnectionAsync(request, testedAt);

                case 12: // Depot Flow
                    // Apino 12 needs only the URL and key.
                    return await TestDepotFlowConnectionAsync(apiUrl, apiKey, testedAt);

                case 13: // Tungsten
                    // Apino 13 needs all four: URL, user, password and key.
                    return await TestTungstenConnectionAsync(apiUrl, apiUser, apiPassword, apiKey, testedAt);

                default:
                    // Unknown or excluded apino values get a failure body rather than a 400.
                    return Ok(new { apino = request.apino, success = false, message = $"No live connection test handler configured for API Server #{request.apino}.", testedAt });
            }
        }
        catch (HttpRequestException httpEx)
        {
            // Connection-level failures such as DNS or refused connections arrive here from any
            // probe.
            return Ok(new { apino = request.apino, success = false, message = $"{providerName} Connection Error: " + httpEx.Message, testedAt });
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 25-second timeout as TaskCanceledException. This catch must
            // stay before the general one, which would otherwise take it.
            return Ok(new { apino = request.apino, success = false, message = $"{providerName} Connection Timed Out after 25 seconds. Please verify the API URL and network reachability.", testedAt });
        }
        catch (Exception ex)
        {
            // Everything else, including JSON parse errors that probes do not catch themselves,
            // becomes a failure body with the exception message.
            return Ok(new { apino = request.apino, success = false, message = $"{providerName} Connection Test Failed: " + ex.Message, testedAt });
        }
    }

    // --- PRIVATE PROVIDER TEST CONNECTION HANDLERS ---

    private static readonly HttpClient _testHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Chooses between a token flow and a key-header flow from the URL shape and the credentials
    /// given, and returns on the first conclusive answer.
    /// </summary>
    private async Task<IActionResult> TestTalnomexFmsConnectionAsync(string apiUrl, string apiUser, string apiPassword, string apiKey, string testedAt)
    {
        // No default URL exists for apino 0, so a blank URL ends the test here.
        if (string.IsNullOrWhiteSpace(apiUrl))
            return Ok(new { apino = 0, success = false, message = "Talnomex FMS API Server URL is required to test connection.", testedAt });

        // The API Url configured for Talnomex FMS may be either:
        //   (a) the legacy stserver gettoken form   ...  https://<host>/stserver  -> GET {apiUrl}/gettoken?login={"username":...,"password":...,"apikey":...}, or
        //   (b) the new external REST API form      ...  https://<host>           -> GET {apiUrl}/api/external/depots with header X-API-Key.
        string baseUrl = apiUrl.TrimEnd('/');

        // Both user and password present signals the token flow even when the URL does not end in
        // /stserver.
        var wantsGetToken = !string.IsNullOrWhiteSpace(apiUser) && !string.IsNullOrWhiteSpace(apiPassword);
        bool looksLikeStServer = baseUrl.EndsWith("/stserver", StringComparison.OrdinalIgnoreCase);
        // The token flow is tried when the URL ends with /stserver or when user and password were
        // both supplied.
        bool shouldTryGetToken = looksLikeStServer || wantsGetToken;

        // --- 1) gettoken / stserver flow (used by older FMS servers) ---
        if (shouldTryGetToken)
        {
            // The token flow needs all three values; with any one blank the method returns here
            // and does not fall back to the key-header flow.
            if (string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword) || string.IsNullOrWhiteSpace(apiKey))
                return Ok(new { apino = 0, success = false, message = "Talnomex FMS API User Name, API Password, and API Key are all required to authenticate.", testedAt });

            // Credentials are sent as a JSON object escaped into the login query parameter, so
            // characters such as quotes and & survive in the URL.
            var login = JsonSerializer.Serialize(new { username = apiUser, password = apiPassword, apikey = apiKey });
            var url = $"{baseUrl}/gettoken?login={Uri.EscapeDataString(login)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Only JSON is requested; an HTML reply would still be read as text and reported
            // through TruncateForDisplay.
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var resp = await _testHttpClient.SendAsync(req);
            var body = (await resp.Content.ReadAsStringAsync()).Trim();

            // If the gettoken path is explicitly requested but the server returns 404,
            // that's a real signal (don't fall through to the Bearer-auth check, which would
            // generate a misleading 401 diagnostic). Otherwise fall through for the modern
            // /api/external/depots test below.
            if (resp.StatusCode != System.Net.HttpStatusCode.NotFound || looksLikeStServer)
            {
                // Reached for any status other than 404, or for 404 when the URL ends in
                // /stserver; other non-success codes end the test with the status and a shortened
                // body.
                if (!resp.IsSuccessStatusCode)
                    return Ok(new { apino = 0, success = false, message = $"Talnomex FMS returned HTTP {(int)resp.StatusCode}: {TruncateForDisplay(body, 220)}", testedAt });

                // A JSON body carrying a token (and optionally a server) means authentication succeeded.
                try
                {
                    // A 2xx body that is not JSON throws here and is reported as an unexpected
                    // response.
                    using var doc = JsonDocument.Parse(body);
                    string? token = GetJsonStringCaseInsensitive(doc.RootElement, "token");
                    string? server = GetJsonStringCaseInsensitive(doc.RootElement, "server");

                    // A 2xx reply with no token property, or a blank one, is treated as rejected
                    // credentials.
                    if (string.IsNullOrWhiteSpace(token))
                        return Ok(new { apino = 0, success = false, message = "Talnomex FMS authentication rejected: Invalid API User Name, Password, API Key, or account is suspended.", testedAt });

                    // The server property is optional and only adds a note to the message.
                    var serverNote = !string.IsNullOrWhiteSpace(server) ? $" Target Server: '{server}'." : string.Empty;
                    return Ok(new
                    {
                        apino = 0,
                        success = true,
                        message = $"Talnomex FMS Connection Verified! Authenticated as '{apiUser}' against '{baseUrl}'.{serverNote} JWT token acquired.",
                        username = apiUser,
                        testedAt
                    });
                }
                catch
                {
                    // Also catches JSON that is not an object, since the property lookup returns
                    // nothing for non-objects.
                    return Ok(new { apino = 0, success = false, message = "Talnomex FMS returned unexpected response: " + TruncateForDisplay(body, 220), testedAt });
                }
            }
        }

        // --- 2) Modern external API flow: authenticated GET to the depots endpoint with X-API-Key header ---
        if (string.IsNullOrWhiteSpace(apiKey))
            return Ok(new { apino = 0, success = false, message = "Talnomex FMS credentials (API User Name + Password + API Key, or External API Key) are required to test connection.", testedAt });

        // Build the depots probe: if apiUrl already ends with /api/external, append /depots directly,
        // otherwise append /api/external/depots.
        var depotsUrl = baseUrl.EndsWith("/api/external", StringComparison.OrdinalIgnoreCase)
            ? $"{baseUrl}/depots"
            : $"{baseUrl}/api/external/depots";

        // depotsUrl appends /depots to a base already ending in /api/external, or
        // /api/external/depots to any other base.
        using var depotsReq = new HttpRequestMessage(HttpMethod.Get, depotsUrl);
        // Use both headers for max compatibility with varying FMS versions.
        depotsReq.Headers.TryAddWithoutValidation("X-API-Key", apiKey);
        // The same key goes into both X-API-Key and a Bearer Authorization header.
        depotsReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        depotsReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var depotsResp = await _testHttpClient.SendAsync(depotsReq);
        var depotsBody = (await depotsResp.Content.ReadAsStringAsync()).Trim();

        // Any non-2xx status fails the test, with the body shortened to 220 characters or reduced
        // to an HTML title.
        if (!depotsResp.IsSuccessStatusCode)
            return Ok(new { apino = 0, success = false, message = $"Talnomex FMS External API returned HTTP {(int)depotsResp.StatusCode}: {TruncateForDisplay(depotsBody, 220)}", testedAt });

        // Sanity check: the external /depots endpoint returns a JSON array.
        int depotCount = 0;
        // At most five names are collected, while depotCount counts every array element.
        var sampleDepots = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(depotsBody);
            // A non-array JSON body or a parse failure still counts as success; only the depot
            // count stays 0.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in doc.RootElement.EnumerateArray())
                {
                    depotCount++;
                    if (sampleDepots.Count < 5)
                    {
                        // The name is read from "depotName" or "name", matched exactly first and
                        // then without regard to case.
                        var nm = GetJsonStringCaseInsensitive(d, "depotName", "name");
                        if (!string.IsNullOrWhiteSpace(nm)) sampleDepots.Add(nm);
                    }
                }
            }
        }
        catch { /* fall through to success message; not strictly required for the gating test */ }

        // The depot count appears in the message only when it is above zero.
        return Ok(new
        {
            apino = 0,
            success = true,
            message = $"Talnomex FMS Connection Verified! External API key authenticated against '{baseUrl}'." + (depotCount > 0 ? $" {depotCount} depot(s) accessible." : ""),
            depots = depotCount,
            sampleDepots,
            testedAt
        });
    }

    /// <summary>
    /// Authenticates through ITfnService and then lists depots; only the token step decides
    /// success.
    /// </summary>
    private async Task<IActionResult> TestTfnConnectionAsync(string apiUrl, string apiUser, string apiPassword, string apiAccount, string testedAt)
    {
        // TFN requires User + Password. Customer ID (apiaccount) is optional.
        if (string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword))
            return Ok(new { apino = 1, success = false, message = "TFN API User and Password are required to test connection.", testedAt });

        // A blank account falls back to a built-in customer number, which is then echoed in the
        // message and body.
        string customerNumber = !string.IsNullOrWhiteSpace(apiAccount) ? apiAccount : "01/6454";

        // A null result or a blank access token fails the test with a generic credential message.
        var tokenResult = await _tfnService.GetAccessTokenAsync(apiUrl, apiUser, apiPassword, customerNumber);
        if (tokenResult == null || string.IsNullOrWhiteSpace(tokenResult.AccessToken))
            return Ok(new { apino = 1, success = false, message = "Failed to obtain TFN OAuth Bearer access token. Please verify username, password, or account identifier.", testedAt });

        int depotsCount = 0;
        var sampleDepots = new List<string>();

        try
        {
            // A second service call with the same credentials; an exception here does not fail the
            // test but is added as a note in sampleDepots.
            var depots = await _tfnService.GetDepotsAsync(apiUrl, apiUser, apiPassword, customerNumber);
            if (depots != null && depots.Count > 0)
            {
                depotsCount = depots.Count;
                // Up to five depots are named by Title, or "Depot #" plus the number when the
                // title is blank.
                sampleDepots = depots.Take(5).Select(d => !string.IsNullOrWhiteSpace(d.Title) ? d.Title : $"Depot #{d.Number}").ToList();
            }
        }
        catch (Exception ex)
        {
            // The note shares the sample list, so a client listing sampleDepots shows the error
            // text among depot names.
            sampleDepots.Add("Depots notice: " + ex.Message);
        }

        // Integer division gives whole hours: 7200 gives "2 hours", 5400 gives "1 hours", and 1800
        // gives 0, so it is shown as "1800s".
        var diag = tokenResult.ExpiresIn / 3600;
        var diagStr = diag > 0 ? $"{diag} hours" : $"{tokenResult.ExpiresIn}s";

        return Ok(new
        {
            apino = 1,
            success = true,
            message = $"TFN Connection Verified! Authenticated as '{apiUser}' for Client Account '{customerNumber}'. Token acquired (valid for {diagStr})." + (depotsCount > 0 ? $" {depotsCount} depots accessible." : ""),
            username = apiUser,
            customerNumber,
            tokenType = tokenResult.TokenType,
            expiresIn = tokenResult.ExpiresIn,
            depots = depotsCount,
            sampleDepots,
            testedAt
        });
    }

    /// <summary>
    /// Requests a session token by form POST; a token extracted from the reply means success.
    /// </summary>
    private async Task<IActionResult> TestFmsFuelSystemConnectionAsync(string apiUrl, string apiUser, string apiPassword, string apiAccount, string testedAt)
    {
        // URL, user and password are all required; the account is optional.
        if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword))
            return Ok(new { apino = 2, success = false, message = "FMS Fuel System API URL, API User, and API Password are required to test connection.", testedAt });

        string baseUrl = apiUrl.TrimEnd('/');
        // Unix seconds serve as the first random value and are formatted with the invariant
        // culture so no locale separators appear.
        long unixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string apiRandOne = unixSeconds.ToString(CultureInfo.InvariantCulture);
        // Ten characters from a cryptographic random source form the second value.
        string apiRandTwo = GenerateRandomAlphanumeric(10);

        // Joined with colons and Base64-encoded from UTF-8. User "ops" with values "123" and "AbC"
        // gives "ops:123:AbC", which encodes to "b3BzOjEyMzpBYkM=".
        string combinedString = $"{apiUser}:{apiRandOne}:{apiRandTwo}";
        string apiBasicAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(combinedString));

        // The token endpoint sits directly under the configured base URL.
        string tokenUrl = $"{baseUrl}/api_tokenid.php";

        // All five fields go in one form-encoded body; the password is sent as given.
        using var req = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["ApiUserName"] = apiUser,
                ["ApiPwordAuth"] = apiPassword,
                ["ApiRandOne"] = apiRandOne,
                ["ApiRandTwo"] = apiRandTwo,
                ["ApiBasicAuth"] = apiBasicAuth
            })
        };

        using var resp = await _testHttpClient.SendAsync(req);
        var body = (await resp.Content.ReadAsStringAsync()).Trim();

        // A non-2xx status fails the test before the body is inspected.
        if (!resp.IsSuccessStatusCode)
            return Ok(new { apino = 2, success = false, message = $"FMS Fuel System token request failed (HTTP {(int)resp.StatusCode}): {TruncateForDisplay(body, 220)}", testedAt });

        // A 2xx reply can still be a rejection; ExtractFmsToken returns empty unless it finds a
        // known prefix or a JSON token field.
        string sessionToken = ExtractFmsToken(body);
        // The server's own text is shown, shortened, so the user sees its rejection reason.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return Ok(new { apino = 2, success = false, message = "FMS Fuel System authentication rejected: " + TruncateForDisplay(body, 220), testedAt });

        // The account appears in the message only when non-blank.
        var accountNote = !string.IsNullOrWhiteSpace(apiAccount) ? $" for Account '{apiAccount}'" : string.Empty;
        return Ok(new
        {
            apino = 2,
            success = true,
            message = $"FMS Fuel System Connection Verified! Authenticated as '{apiUser}'{accountNote} against '{baseUrl}'. Session token issued.",
            username = apiUser,
            account = apiAccount,
            testedAt
        });
    }

    /// <summary>
    /// Probes the order endpoint with a harmless update payload, checks for token errors, then
    /// counts depots as extra information.
    /// </summary>
    private async Task<IActionResult> TestMelneZoConnectionAsync(string apiUrl, string apiKey, string apiAccount, string testedAt)
    {
        // Receives the key-or-password value chosen in TestConnection; a blank one ends the test.
        if (string.IsNullOrWhiteSpace(apiKey))
            return Ok(new { apino = 5, success = false, message = "Premi Point Security Token / Key is required to test connection.", testedAt });

        // Trailing slashes are removed before the suffix check so "/Depots/" also matches.
        string baseUrl = apiUrl.TrimEnd('/');
        // Only the first matching endpoint suffix is stripped. For example,
        // ".../MelneZo/Depots" becomes ".../MelneZo" before the root is rebuilt.
        foreach (var suffix in new[] { "/OrderStatus", "/Order", "/Depots", "/Products" })
        {
            // Only the first matching suffix is removed, then any slash left at the end is
            // trimmed.
            if (baseUrl.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - suffix.Length).TrimEnd('/');
                break;
            }
        }

        string apiRoot = baseUrl.Contains("/app/datacol", StringComparison.OrdinalIgnoreCase)
            ? baseUrl
            : $"{baseUrl}/app/datacol/MelneZo";

        // Probe with resource-free order update payload
        string orderUrl = $"{apiRoot}/Order";
        // The payload uses fixed test values and today's UTC date as yyyyMMdd, with the key in the
        // Token field.
        var orderBodyJson = JsonSerializer.Serialize(new
        {
            Order = new
            {
                Product = "FUEL",
                RequestType = "UPDATE",
                RequestID = "0",
                LastID = "1",
                ClientDate = DateTime.UtcNow.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                OrderNumber = "TEST",
                CordID = "TEST",
                Quantity = "1",
                IfReference = "0",
                Token = apiKey
            }
        });

        using var orderReq = new HttpRequestMessage(HttpMethod.Post, orderUrl)
        {
            Content = new StringContent(orderBodyJson, Encoding.UTF8, "application/json")
        };

        using var orderResp = await _testHttpClient.SendAsync(orderReq);
        var orderBody = (await orderResp.Content.ReadAsStringAsync()).Trim();

        // 401 and 403 are reported as a rejected token before the 404 and general checks.
        if (orderResp.StatusCode == System.Net.HttpStatusCode.Unauthorized || orderResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return Ok(new { apino = 5, success = false, message = $"Premi Point rejected Security Token (HTTP {(int)orderResp.StatusCode}).", testedAt });

        // The hint depends only on whether the base URL text contains the provider's domain; the
        // 404 itself fails the test either way.
        if (orderResp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            var pointsElsewhere = !baseUrl.Contains("melnezo.co.za", StringComparison.OrdinalIgnoreCase);
            var hint = pointsElsewhere
                ? $" Configured URL '{baseUrl}' does not appear to be a Premi Point server — expected 'https://otr.melnezo.co.za' (Live) or 'https://otrsup.melnezo.co.za' (Test)."
                : " Please verify the Premi Point API URL ('https://otr.melnezo.co.za' for Live or 'https://otrsup.melnezo.co.za' for Test).";
            return Ok(new { apino = 5, success = false, message = $"Premi Point endpoint not found (HTTP 404) at '{orderUrl}'.{hint}", testedAt });
        }

        // Other non-success codes fail with the status and a shortened body.
        if (!orderResp.IsSuccessStatusCode)
            return Ok(new { apino = 5, success = false, message = $"Premi Point endpoint returned HTTP {(int)orderResp.StatusCode}: {TruncateForDisplay(orderBody, 220)}", testedAt });

        // Check JSON body for explicit token error 01
        try
        {
            // A 2xx reply that is not JSON, including an empty body, throws here and is reported
            // as unexpected.
            using var doc = JsonDocument.Parse(orderBody);
            var rootVal = doc.RootElement;
            // When the reply wraps its fields in an Order object, the error fields are read from
            // inside it.
            if (TryGetPropCaseInsensitive(rootVal, out var nestedOrder, "Order", "order") && nestedOrder.ValueKind == JsonValueKind.Object)
            {
                rootVal = nestedOrder;
            }

            // The helper returns empty rather than null, so the Contains call below is always on a
            // string.
            string errCode = GetJsonStringCaseInsensitive(rootVal, "ErrorCode", "errorcode");
            string errMsg = GetJsonStringCaseInsensitive(rootVal, "ErrorMessage", "errormessage", "Message", "message");

            // Error code "01" or a message containing "Invalid Token" fails the test even though
            // the HTTP status was 2xx.
            if (errCode == "01" || errMsg.Contains("Invalid Token", StringComparison.OrdinalIgnoreCase))
                return Ok(new { apino = 5, success = false, message = $"Premi Point authentication failed at '{baseUrl}': Invalid Security Token (Error 01).", testedAt });
        }
        catch
        {
            return Ok(new { apino = 5, success = false, message = $"Premi Point returned unexpected non-JSON response from '{orderUrl}': {TruncateForDisplay(orderBody, 180)}. Expected 'https://otr.melnezo.co.za' (Live) or 'https://otrsup.melnezo.co.za' (Test).", testedAt });
        }

        // Verify authorized access by querying detailed depot list (honoring the 'token' header spec)
        int depotsCount = 0;
        var sampleDepots = new List<string>();
        try
        {
            // The depot list is requested with the key in a "token" header; any failure in this
            // block leaves the count at 0 and the test still succeeds.
            using var depReq = new HttpRequestMessage(HttpMethod.Get, $"{apiRoot}/Depots");
            depReq.Headers.TryAddWithoutValidation("token", apiKey);
            using var depResp = await _testHttpClient.SendAsync(depReq);
            if (depResp.IsSuccessStatusCode)
            {
                var depBody = await depResp.Content.ReadAsStringAsync();
                using var depDoc = JsonDocument.Parse(depBody);
                // Depots must be under a "Depots" property whose value is an array; other shapes
                // leave the count at 0.
                if (TryGetPropCaseInsensitive(depDoc.RootElement, out var dArr, "Depots", "depots") && dArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in dArr.EnumerateArray())
                    {
                        depotsCount++;
                        if (sampleDepots.Count < 5)
                        {
                            // The first non-blank of five candidate fields names each sampled
                            // depot.
                            string dName = GetJsonStringCaseInsensitive(item, "DepotName", "Name", "Description", "DepotNumber", "DepotCode");
                            if (!string.IsNullOrWhiteSpace(dName)) sampleDepots.Add(dName);
                        }
                    }
                }
            }
        }
        catch { /* verified order endpoint response, so ignore secondary parse failures */ }

        // The account adds context only; it was not sent in either request.
        var accountCtx = !string.IsNullOrWhiteSpace(apiAccount) ? $" (Account: '{apiAccount}')" : string.Empty;
        var depCtx = depotsCount > 0 ? $" {depotsCount} depot(s) accessible." : string.Empty;

        return Ok(new
        {
            apino = 5,
            success = true,
            message = $"Premi Point Connection Verified! Security token authenticated against '{baseUrl}'{accountCtx}.{depCtx}",
            account = apiAccount,
            depots = depotsCount,
            sampleDepots,
            testedAt
        });
    }

    /// <summary>
    /// Sends one GET with the key in x-api-key and decides from the status and body shape.
    /// </summary>
    private async Task<IActionResult> TestTfflConnectionAsync(string apiUrl, string apiKey, string testedAt)
    {
        // Both URL and key are required; apino 6 has no default URL.
        if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiKey))
            return Ok(new { apino = 6, success = false, message = "TFFL API URL and Security Token / Key are required to test connection.", testedAt });

        string baseUrl = apiUrl.TrimEnd('/');
        // Order 0 serves as a probe id; a 404 for it can still mean the key was accepted.
        string ordersProbeUrl = $"{baseUrl}/orders/0";
        using var req = new HttpRequestMessage(HttpMethod.Get, ordersProbeUrl);
        req.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await _testHttpClient.SendAsync(req);
        var body = (await resp.Content.ReadAsStringAsync()).Trim();
        // The media type feeds the JSON check below; a missing Content-Type header gives an empty
        // string.
        var mediaType = resp.Content.Headers.ContentType?.MediaType ?? string.Empty;

        // 401 and 403 are the only statuses that report the key as invalid.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return Ok(new { apino = 6, success = false, message = $"TFFL authentication failed (HTTP {(int)resp.StatusCode}): Invalid Security Token / x-api-key.", testedAt });

        // Treat HTTP 404 for /orders/0 as authentication success when the API answers with JSON rather than a routing error
        bool emptyJsonFallback = resp.StatusCode == System.Net.HttpStatusCode.NotFound &&
                                 (mediaType.Contains("json", StringComparison.OrdinalIgnoreCase) || body.StartsWith("{")) &&
                                 !body.Contains("Cannot GET", StringComparison.OrdinalIgnoreCase);

        // Any 2xx also counts as success, without inspecting the body.
        if (resp.IsSuccessStatusCode || emptyJsonFallback)
        {
            return Ok(new { apino = 6, success = true, message = $"TFFL Fuel Order Connection Verified! Endpoint '{baseUrl}' reachable and x-api-key accepted.", testedAt });
        }

        // Remaining statuses fail with the code and a shortened body.
        return Ok(new { apino = 6, success = false, message = $"TFFL Fuel Order connection failed (HTTP {(int)resp.StatusCode}): {TruncateForDisplay(body, 220)}", testedAt });
    }

    /// <summary>
    /// Lists products with the key in X-API-KEY; the depot label only decorates the success
    /// message.
    /// </summary>
    private async Task<IActionResult> TestBbSoftConnectionAsync(string apiUrl, string apiKey, string depotLabel, string testedAt)
    {
        // The message assumes the key is missing, since the URL can also be blank here.
        if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiKey))
            return Ok(new { apino = 9, success = false, message = "No BB Soft API Key found on any Fuel Depot. Each BB Soft site has its own API Key — please configure it under Fuel Depot Management -> BB Soft Integration.", testedAt });

        string baseUrl = apiUrl.TrimEnd('/');
        // The probe path is /Product under the base URL.
        string productUrl = $"{baseUrl}/Product";

        using var req = new HttpRequestMessage(HttpMethod.Get, productUrl);
        req.Headers.TryAddWithoutValidation("X-API-KEY", apiKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await _testHttpClient.SendAsync(req);
        var body = (await resp.Content.ReadAsStringAsync()).Trim();

        // Non-2xx statuses fail the test before any parsing.
        if (!resp.IsSuccessStatusCode)
            return Ok(new { apino = 9, success = false, message = $"BB Soft API returned HTTP {(int)resp.StatusCode}: {TruncateForDisplay(body, 220)}", testedAt });

        int productCount = 0;
        var sampleProducts = new List<string>();

        try
        {
            // An empty or non-JSON 2xx body throws and is reported as invalid JSON below.
            using var doc = JsonDocument.Parse(body);
            var rootEl = doc.RootElement;
            
            // BB Soft might wrap arrays in 'data' or 'products'
            if (rootEl.ValueKind == JsonValueKind.Object && 
                TryGetPropCaseInsensitive(rootEl, out var dArr, "data", "products"))
            {
                rootEl = dArr;
            }

            // A non-array root leaves the product count at 0 but still reports success.
            if (rootEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in rootEl.EnumerateArray())
                {
                    productCount++;
                    if (sampleProducts.Count < 5)
                    {
                        // Sample names prefer product_description, then product_code, then name.
                        string pName = GetJsonStringCaseInsensitive(item, "product_description", "product_code", "name");
                        if (!string.IsNullOrWhiteSpace(pName)) sampleProducts.Add(pName);
                    }
                }
            }
        }
        catch
        {
            return Ok(new { apino = 9, success = false, message = $"BB Soft endpoint returned invalid JSON response: {TruncateForDisplay(body, 220)}", testedAt });
        }

        // The label says which depot's key was used when TestConnection found one.
        var depotNote = string.IsNullOrWhiteSpace(depotLabel) ? "" : " using depot API Key (" + depotLabel + ")";
        return Ok(new
        {
            apino = 9,
            success = true,
            message = $"BB Soft Connection Verified{depotNote}! X-API-KEY authenticated against '{baseUrl}' ({productCount} product(s) accessible).",
            products = productCount,
            sampleProducts,
            testedAt
        });
    }

    /// <summary>
    /// Lists depots with the key as a Bearer token and requires a specific response shape.
    /// </summary>
    private async Task<IActionResult> TestRpsConnectionAsync(string apiUrl, string apiKey, string apiAccount, string testedAt)
    {
        // Both URL and key are required; there is no default URL for apino 10.
        if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiKey))
            return Ok(new { apino = 10, success = false, message = "RPS API URL and Sanctum Token / Key are required to test connection.", testedAt });

        string baseUrl = apiUrl.TrimEnd('/');
        string depotsUrl = $"{baseUrl}/depots";

        using var req = new HttpRequestMessage(HttpMethod.Get, depotsUrl);
        // The key is sent only as Bearer, with no extra key header.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await _testHttpClient.SendAsync(req);
        var body = (await resp.Content.ReadAsStringAsync()).Trim();

        // Non-2xx statuses fail with the code and a shortened body.
        if (!resp.IsSuccessStatusCode)
            return Ok(new { apino = 10, success = false, message = $"RPS API returned HTTP {(int)resp.StatusCode}: {TruncateForDisplay(body, 220)}", testedAt });

        // The parse is not wrapped here, so a non-JSON 2xx body throws into TestConnection's
        // general catch and is reported as a failed test.
        using var doc = JsonDocument.Parse(body);
        // Unlike the helpers, this lookup matches "data" case-sensitively; a root that is not an
        // object makes it throw into the same outer catch.
        if (!doc.RootElement.TryGetProperty("data", out var dArray) || dArray.ValueKind != JsonValueKind.Array)
            return Ok(new { apino = 10, success = false, message = "RPS endpoint did not return expected JSON 'data' depots array. Please verify API URL.", testedAt });

        int depotsCount = 0;
        var sampleDepots = new List<string>();

        // Every array element is counted; only string "name" values are sampled, up to five.
        foreach (var dep in dArray.EnumerateArray())
        {
            depotsCount++;
            if (sampleDepots.Count < 5 && dep.TryGetProperty("name", out var nmEl) && nmEl.ValueKind == JsonValueKind.String)
            {
                var nm = (nmEl.GetString() ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(nm)) sampleDepots.Add(nm);
            }
        }

        // The account only adds context to the message.
        var accountNote = !string.IsNullOrWhiteSpace(apiAccount) ? $" Contractor Account: '{apiAccount}'." : string.Empty;
        // Unlike the other probes, the depot count is in the message even when it is 0.
        return Ok(new
        {
            apino = 10,
            success = true,
            message = $"RPS Connection Verified! Sanctum Bearer token authenticated against '{baseUrl}'.{accountNote} {depotsCount} depot(s) accessible.",
            account = apiAccount,
            depots = depotsCount,
            sampleDepots,
            testedAt
        });
    }

    /// <summary>
    /// Hands the test to IFuelU2Service and translates its result into the common response shape.
    /// </summary>
    private async Task<IActionResult> TestFuelU2ConnectionAsync(TestApiConnectionRequest request, string testedAt)
    {
        // Without a registered service the test reports failure instead of throwing.
        if (_fuelU2Service == null)
            return Ok(new { apino = 11, success = false, message = "Fuel U 2 service is not registered.", testedAt });

        // FuelU login is email+password. Resolve email (Username) from apiuser or apiaccount.
        var loginEmail = !string.IsNullOrWhiteSpace(request.apiaccount) && request.apiaccount.Contains('@')
            ? request.apiaccount.Trim()
            : (!string.IsNullOrWhiteSpace(request.apiuser) && request.apiuser.Contains('@') ? request.apiuser.Trim() : (!string.IsNullOrWhiteSpace(request.apiaccount) ? request.apiaccount.Trim() : (request.apiuser?.Trim() ?? string.Empty)));
        // A masked or blank password is passed as null rather than as the mask text.
        string? loginPassword = !string.IsNullOrWhiteSpace(request.apipassword) && request.apipassword.Trim() != "********"
            ? request.apipassword.Trim()
            : null;

        // The subcontractor code and URL come straight from the request, and syncCatalog is set to
        // true on the call.
        var result = await _fuelU2Service.TestConnectionAsync(
            request.subcontractorno,
            request.apiurl,
            !string.IsNullOrWhiteSpace(loginEmail) ? loginEmail : null,
            loginPassword,
            syncCatalog: true);

        // The service's own message is shown on failure.
        if (!result.Status)
            return Ok(new { apino = 11, success = false, message = result.Msg, testedAt });

        // The login email prefers the one the service reports, and the customer field falls back
        // from name to id to empty.
        return Ok(new
        {
            apino = 11,
            success = true,
            message = "Fuel U 2 Connection Verified! " + result.Msg,
            loginEmail = result.LoginEmail ?? loginEmail,
            customerNameOrId = result.CustomerName ?? result.CustomerId ?? "",
            tokenType = "Bearer",
            depots = result.DepotsCount,
            products = result.ProductsCount,
            sampleDepots = result.Depots.Take(5).Select(d => d.Name).ToList(),
            testedAt
        });
    }

    /// <summary>
    /// Lists depots with a Bearer key and accepts either a bare array or one wrapped in data or
    /// depots.
    /// </summary>
    private async Task<IActionResult> TestDepotFlowConnectionAsync(string apiUrl, string apiKey, string testedAt)
    {
        // Both URL and key are required.
        if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiKey))
            return Ok(new { apino = 12, success = false, message = "Depot Flow API URL and API Key are required to test connection.", testedAt });

        string baseUrl = apiUrl.TrimEnd('/');
        string depotsUrl = $"{baseUrl}/depots";

        using var req = new HttpRequestMessage(HttpMethod.Get, depotsUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // HTTP errors from this call propagate to TestConnection's catches.
        using var resp = await _testHttpClient.SendAsync(req);
        var body = (await resp.Content.ReadAsStringAsync()).Trim();

        // Non-2xx statuses fail with the code and a shortened body.
        if (!resp.IsSuccessStatusCode)
            return Ok(new { apino = 12, success = false, message = $"Depot Flow API returned HTTP {(int)resp.StatusCode}: {TruncateForDisplay(body, 220)}", testedAt });

        // A non-JSON 2xx body throws here and is reported by TestConnection's general catch.
        using var doc = JsonDocument.Parse(body);
        var rootEl = doc.RootElement;
        
        // Unwrapping happens only when the wrapped value is itself an array; otherwise the root is
        // checked as it stands.
        if (rootEl.ValueKind == JsonValueKind.Object && 
            TryGetPropCaseInsensitive(rootEl, out var dArr, "data", "depots") && 
            dArr.ValueKind == JsonValueKind.Array)
        {
            rootEl = dArr;
        }

        // Any other shape fails the test, unlike the apino 9 probe, which accepts it with a zero
        // count.
        if (rootEl.ValueKind != JsonValueKind.Array)
            return Ok(new { apino = 12, success = false, message = "Depot Flow endpoint did not return expected JSON depots array. Please verify API URL.", testedAt });

        int depotsCount = 0;
        var sampleDepots = new List<string>();

        // Every element is counted; names come from "name" or "depotName", up to five.
        foreach (var item in rootEl.EnumerateArray())
        {
            depotsCount++;
            if (sampleDepots.Count < 5)
            {
                string dName = GetJsonStringCaseInsensitive(item, "name", "depotName");
                if (!string.IsNullOrWhiteSpace(dName)) sampleDepots.Add(dName);
            }
        }

        return Ok(new
        {
            apino = 12,
            success = true,
            message = $"Depot Flow Connection Verified! Bearer API key authenticated against '{baseUrl}' ({depotsCount} depot(s) accessible).",
            depots = depotsCount,
            sampleDepots,
            testedAt
        });
    }

    /// <summary>
    /// Gets a bearer token with user, password and key, then lists vendor sites for the key used as
    /// ST-ID.
    /// </summary>
    private async Task<IActionResult> TestTungstenConnectionAsync(string apiUrl, string apiUser, string apiPassword, string apiKey, string testedAt)
    {
        // All four values are required before any request is sent.
        if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword) || string.IsNullOrWhiteSpace(apiKey))
            return Ok(new { apino = 13, success = false, message = "Tungsten API URL, API Username, API Password, and ST-ID / API Key are all required to test connection.", testedAt });

        string baseUrl = apiUrl.TrimEnd('/');
        
        // 1) Generate Bearer token via POST /Auth/GenerateToken
        string tokenUrl = $"{baseUrl}/Auth/GenerateToken";
        // The token request carries the key in x-api-key and the credentials as a JSON body.
        using var tokReq = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
        tokReq.Headers.TryAddWithoutValidation("Accept", "application/json");
        tokReq.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        tokReq.Content = new StringContent(JsonSerializer.Serialize(new { UserName = apiUser, Password = apiPassword }), Encoding.UTF8, "application/json");

        // HTTP errors from this call reach TestConnection's catches.
        using var tokResp = await _testHttpClient.SendAsync(tokReq);
        var tokBody = (await tokResp.Content.ReadAsStringAsync()).Trim();

        // A non-2xx token reply fails the test with the shortened body.
        if (!tokResp.IsSuccessStatusCode)
            return Ok(new { apino = 13, success = false, message = $"Tungsten token request failed (HTTP {(int)tokResp.StatusCode}): {TruncateForDisplay(tokBody, 220)}", testedAt });

        string bearerToken = string.Empty;
        try
        {
            using var tdoc = JsonDocument.Parse(tokBody);
            // Parse failures are ignored here; an empty token is handled by the next check.
            bearerToken = GetJsonStringCaseInsensitive(tdoc.RootElement, "Token", "token");
        }
        catch { /* ignore parsing error, will check if empty below */ }

        // A 2xx reply with no Token field fails the test.
        if (string.IsNullOrWhiteSpace(bearerToken))
            return Ok(new { apino = 13, success = false, message = $"Tungsten authentication did not return a valid token: {TruncateForDisplay(tokBody, 220)}", testedAt });

        // 2) Verify ST-ID / API Key by fetching FuelVendor sites
        int sitesCount = 0;
        var sampleSites = new List<string>();
        // The key is also the stid query value and is escaped for the URL.
        string sitesEndpoint = $"{baseUrl}/FuelVendor/GetFuelVendorSites?stid=" + Uri.EscapeDataString(apiKey);

        using var sitesReq = new HttpRequestMessage(HttpMethod.Get, sitesEndpoint);
        sitesReq.Headers.TryAddWithoutValidation("Accept", "application/json");
        // Avoids a doubled prefix: "Bearer abc" is sent as is, while "abc" becomes "Bearer abc".
        sitesReq.Headers.TryAddWithoutValidation("Authorization", bearerToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearerToken : $"Bearer {bearerToken}");
        sitesReq.Headers.TryAddWithoutValidation("x-api-key", apiKey);

        using var sitesResp = await _testHttpClient.SendAsync(sitesReq);
        var sitesBody = (await sitesResp.Content.ReadAsStringAsync()).Trim();

        // Only 401 and 403 fail at this stage, since the token is already known to work.
        if (sitesResp.StatusCode == System.Net.HttpStatusCode.Unauthorized || sitesResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return Ok(new { apino = 13, success = false, message = $"Tungsten token acquired, but the ST-ID was unauthorized on GetFuelVendorSites (HTTP {(int)sitesResp.StatusCode}).", testedAt });

        // Other non-success statuses skip counting, and the method still reports success with zero
        // sites.
        if (sitesResp.IsSuccessStatusCode)
        {
            try
            {
                using var sdoc = JsonDocument.Parse(sitesBody);
                var root = sdoc.RootElement;
                // The sites array may sit under one of several wrapper names or be the root
                // itself.
                if (root.ValueKind == JsonValueKind.Object && TryGetPropCaseInsensitive(root, out var arr, "Data", "data", "Sites", "sites", "Result", "result") && arr.ValueKind == JsonValueKind.Array)
                {
                    root = arr;
                }
                if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in root.EnumerateArray())
                    {
                        sitesCount++;
                        if (sampleSites.Count < 5)
                        {
                            // Site names come from the first non-blank of five candidate fields,
                            // up to five samples.
                            string sName = GetJsonStringCaseInsensitive(s, "SiteName", "siteName", "Name", "name", "VendorName");
                            if (!string.IsNullOrWhiteSpace(sName)) sampleSites.Add(sName);
                        }
                    }
                }
            }
            catch { /* ignore secondary parse error */ }
        }

        // The site count appears only when above zero.
        var sitesCtx = sitesCount > 0 ? $" {sitesCount} vendor site(s) accessible." : string.Empty;
        return Ok(new
        {
            apino = 13,
            success = true,
            message = $"Tungsten Connection Verified! Authenticated as '{apiUser}' with the configured ST-ID.{sitesCtx}",
            username = apiUser,
            sites = sitesCount,
            sampleSites,
            testedAt
        });
    }

    // --- HELPER UTILS ---

    private static string GetProviderDisplayName(int apino)
    {
        // Used only for error messages in TestConnection; numbers not listed appear as "API #n".
        return apino switch
        {
            0 => "Talnomex FMS",
            1 => "Truck Fuel Net",
            2 => "FMS Fuel System",
            5 => "Premi Point",
            6 => "TFFL Fuel Order",
            9 => "BB Soft",
            10 => "RPS",
            11 => "FuelU 2",
            12 => "Depot Flow",
            13 => "Tungsten",
            _ => $"API #{apino}"
        };
    }

    // True when `candidateUrl` is the same host as the configured API URL `configuredUrl` (e.g. the
    // operator still points the known master endpoint but types credentials for a login test).
    private static bool IsSameConfiguredHost(string candidateUrl, string configuredUrl)
    {
        // Used by TestConnection to decide whether stored secrets may follow a typed URL; a blank
        // value on either side gives false.
        if (string.IsNullOrWhiteSpace(candidateUrl) || string.IsNullOrWhiteSpace(configuredUrl))
            return false;

        // Exact match ignoring case and trailing slashes comes first, for values that would not
        // parse as URIs.
        if (string.Equals(candidateUrl.Trim().TrimEnd('/'), configuredUrl.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return true;

        var configured = configuredUrl.Trim();
        if (!configured.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !configured.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            configured = "https://" + configured;

        return Uri.TryCreate(candidateUrl, UriKind.Absolute, out var candidateUri) &&
               Uri.TryCreate(configured, UriKind.Absolute, out var configuredUri) &&
               string.Equals(candidateUri.Host, configuredUri.Host, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Gives true when the URL's host equals the domain listed for the apino or is a subdomain of
    /// it.
    /// </summary>
    private static bool IsTrustedProviderHost(int apino, string candidateUrl)
    {
        // A URL that does not parse as absolute gives false.
        if (!Uri.TryCreate(candidateUrl, UriKind.Absolute, out var uri))
            return false;

        // Hosts are lower-cased first, so the suffix checks ignore case.
        var host = uri.Host.ToLowerInvariant();
        // The leading dot in each suffix requires a real subdomain: for a domain "host.test",
        // "api.host.test" matches while "badhost.test" does not. Unlisted apino values give false.
        return apino switch
        {
            0 => host.EndsWith(".talnomex.co.za") || host == "talnomex.co.za",
            1 => host.EndsWith(".tfn.co.za") || host == "tfn.co.za",
            2 => host.EndsWith(".fmssolutions.systems") || host == "fmssolutions.systems",
            5 => host.EndsWith(".melnezo.co.za") || host == "melnezo.co.za",
            6 => host.EndsWith(".tffl-api.co.za") || host == "tffl-api.co.za",
            9 => host.EndsWith(".bbsoft.co.za") || host == "bbsoft.co.za",
            10 => host.EndsWith(".fueltronic.co.za") || host == "fueltronic.co.za",
            11 => host.EndsWith(".fuelu2.com") || host == "fuelu2.com",
            12 => host.EndsWith(".depotflow.co.za") || host == "depotflow.co.za",
            13 => host.EndsWith(".keyfleet.co.za") || host == "keyfleet.co.za",
            _ => false
        };
    }

    /// <summary>
    /// Used throughout to pick between request, stored and fallback values.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null or whitespace, trimmed: (null, "  ", " k ")
        // gives "k".
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        // When every value is blank the result is empty, not null, so callers need no null check.
        return string.Empty;
    }

    /// <summary>
    /// Used on every secret before it is sent, so encrypted and plain values are both accepted.
    /// </summary>
    private static string DecryptSafe(string? raw)
    {
        // Blank input returns empty without calling CryptoHelper.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var trimmed = raw.Trim();
        // CryptoHelper.Decrypt gets the trimmed text; its result is used only when non-blank.
        var dec = CryptoHelper.Decrypt(trimmed);
        if (!string.IsNullOrWhiteSpace(dec)) return dec.Trim();
        // When decryption yields nothing, the trimmed input itself is returned.
        return trimmed;
    }

    /// <summary>
    /// Builds a short one-line excerpt of a response body for error messages.
    /// </summary>
    private static string TruncateForDisplay(string? text, int maxLen)
    {
        // Blank bodies give an empty excerpt, so messages end right after the colon.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var t = text.Trim();

        // HTML replies are reduced to their title; only bodies starting with a doctype or html tag
        // are treated this way.
        if (t.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) || t.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
        {
            var titleStart = t.IndexOf("<title>", StringComparison.OrdinalIgnoreCase);
            // The 7 is the length of "<title>", so the search for the closing tag starts just
            // after the opening tag.
            var titleEnd = titleStart >= 0 ? t.IndexOf("</title>", titleStart + 7, StringComparison.OrdinalIgnoreCase) : -1;
            if (titleStart >= 0 && titleEnd > titleStart + 7)
            {
                // "<html><title>502 Bad Gateway</title>" gives "HTML error page (502 Bad
                // Gateway)".
                string extracted = t.Substring(titleStart + 7, titleEnd - (titleStart + 7)).Trim();
                if (!string.IsNullOrWhiteSpace(extracted)) return $"HTML error page ({extracted})";
            }
            // Also covers an empty or missing title.
            return "HTML error page returned instead of JSON API response";
        }

        // Line breaks become spaces so the excerpt stays on one line.
        var normalized = t.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Longer text is cut to maxLen characters and "..." is added, so 220 gives at most 223
        // characters.
        if (normalized.Length > maxLen) return normalized.Substring(0, maxLen) + "...";
        return normalized;
    }

    /// <summary>
    /// Looks up the first of several property names on a JSON object, trying exact matches before a
    /// case-insensitive scan.
    /// </summary>
    private static bool TryGetPropCaseInsensitive(JsonElement obj, out JsonElement val, params string[] names)
    {
        // A non-object element, such as an array or string, finds nothing and returns false.
        if (obj.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in names)
            {
                // Exact matches are tried in the order the names are given, so earlier names take
                // priority.
                if (obj.TryGetProperty(name, out val)) return true;
            }
            // The fallback walks properties in document order, so here the first matching property
            // in the JSON wins, not the first name in the list.
            foreach (var p in obj.EnumerateObject())
            {
                foreach (var name in names)
                {
                    if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        val = p.Value;
                        return true;
                    }
                }
            }
        }
        // val must be assigned on every path because it is an out parameter.
        val = default;
        return false;
    }

    /// <summary>
    /// Reads a property as text: strings are trimmed, numbers and booleans are converted, and
    /// anything else gives empty.
    /// </summary>
    private static string GetJsonStringCaseInsensitive(JsonElement obj, params string[] names)
    {
        if (TryGetPropCaseInsensitive(obj, out var val, names))
        {
            // A JSON null or a missing property ends in the empty-string return, never null.
            if (val.ValueKind == JsonValueKind.String) return (val.GetString() ?? string.Empty).Trim();
            // A numeric token such as 42 comes back as "42", so numeric ids can be compared as
            // strings.
            if (val.ValueKind == JsonValueKind.Number || val.ValueKind == JsonValueKind.True || val.ValueKind == JsonValueKind.False)
                return val.ToString().Trim();
        }
        // Callers can call string methods on the result without a null check.
        return string.Empty;
    }

    /// <summary>
    /// The FMS Fuel System token endpoint returns "sucess:&lt;token&gt;" as raw text (or a JSON body).
    /// This helper strips the prefix so only the actual token remains.
    /// </summary>
    private static string ExtractFmsToken(string? body)
    {
        // A blank body yields no token, which callers treat as a rejection.
        if (string.IsNullOrWhiteSpace(body)) return string.Empty;
        var b = body.Trim();
        // "sucess: abc123" gives "abc123"; the prefix match ignores case.
        if (b.StartsWith("sucess:", StringComparison.OrdinalIgnoreCase))
            return b.Substring("sucess:".Length).Trim();
        // The correctly spelled prefix is accepted the same way.
        if (b.StartsWith("success:", StringComparison.OrdinalIgnoreCase))
            return b.Substring("success:".Length).Trim();
        // Only bodies starting with "{" are parsed as JSON; the token may be under "token",
        // "ApiAuthId" or "authId", and a numeric 77 gives "77".
        if (b.StartsWith("{"))
        {
            try
            {
                using var jdoc = JsonDocument.Parse(b);
                return GetJsonStringCaseInsensitive(jdoc.RootElement, "token", "ApiAuthId", "authId");
            }
            catch { }
        }
        // Any other text, including a plain error message, yields empty.
        return string.Empty;
    }

    /// <summary>
    /// Builds the random second value for the apino 2 token request.
    /// </summary>
    private static string GenerateRandomAlphanumeric(int length)
    {
        // 62 characters: upper case, lower case, then digits.
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        // One byte from the cryptographic generator per output character.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);
        var sb = new StringBuilder(length);
        for (int i = 0; i < length; i++)
        {
            // Each byte picks a character by remainder: byte 200 gives 200 % 62 = 14, which is
            // "O".
            sb.Append(chars[bytes[i] % chars.Length]);
        }
        // The result always has exactly length characters.
        return sb.ToString();
    }
}
