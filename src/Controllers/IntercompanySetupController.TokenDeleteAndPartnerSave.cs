/*
 * Provides three endpoints of the intercompany setup controller: deleting a pairing token by id,
 * probing a sister company's system over HTTP, and inserting or updating a partner row.
 * TestConnection first calls the remote ping endpoint with the token and key headers. Only a 404
 * from the ping sends it on to the legacy contracts endpoint. SavePartner normalises the posted
 * DTO in place, then binds that same object to its SQL and to the audit entry. DeleteToken and
 * SavePartner both call EnsurePartnerTableExistsAsync on a fresh connection before touching the
 * database.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using System.Net.Http.Headers;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanySetupController : ControllerBase
{
    [HttpDelete("token/{id}")]
    public async Task<IActionResult> DeleteToken(int id)
    {
        try
        {
            // The connection is disposed at the end of the try block, so each request uses its own
            // connection.
            using var conn = _dbConnectionFactory.CreateConnection();
            await EnsurePartnerTableExistsAsync(conn);
            // An id that matches no row deletes nothing, yet the response still reports success.
            await conn.ExecuteAsync("DELETE FROM intercompany_tokens WHERE id = @Id;", new { Id = id });
            return Ok(new { success = true, message = "Pairing token deleted successfully." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete token");
            // Database failures return HTTP 500 and pass the exception message through to the
            // client.
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }

    [HttpPost("test-connection")]
    public async Task<IActionResult> TestConnection([FromBody] TestIntercompanyConnectionDto dto)
    {
        if (dto == null)
        {
            return BadRequest(new { success = false, message = "Connection parameters required." });
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        string baseUrl = dto.ApiUrl?.TrimEnd('/') ?? "";
        // The fallback uses ?? and so only skips null values, not empty ones. For example,
        // PairingToken "" with ApiKey "abc" gives an empty token, and no Authorization header is
        // sent.
        string token = (dto.PairingToken ?? dto.ApiKey ?? dto.ApiSecret ?? "").Trim();

        // The check runs after trimming, so a URL of only slashes such as "///" becomes empty and
        // is rejected here.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return BadRequest(new { success = false, message = "Sister Company System URL is required." });
        }

        try
        {
            // Priority 1: Secure Token Handshake via Ping Endpoint
            string pingUrl = $"{baseUrl}/api/intercompany/v1/ping";
            using var pingReq = new HttpRequestMessage(HttpMethod.Get, pingUrl);
            if (!string.IsNullOrWhiteSpace(token))
            {
                // Authorization is added only when the token is non-blank, while the key and
                // secret headers below are added independently of it.
                pingReq.Headers.Add("Authorization", "Bearer " + token);
            }
            if (!string.IsNullOrWhiteSpace(dto.ApiKey))
            {
                pingReq.Headers.Add("X-API-Key", dto.ApiKey);
            }
            if (!string.IsNullOrWhiteSpace(dto.ApiSecret))
            {
                pingReq.Headers.Add("X-API-Secret", dto.ApiSecret);
            }

            var resp = await _httpClient.SendAsync(pingReq);
            // The stopwatch stops right after the ping, so every elapsed time reported later
            // measures only the ping round trip.
            sw.Stop();

            if (resp.IsSuccessStatusCode)
            {
                string body = await resp.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Missing fields default to an empty name or zero counts. A present count that is
                // not a JSON number makes GetInt32 throw, which lands in the catch as a connection
                // failure.
                string companyName = root.TryGetProperty("companyName", out var companyNameProp) ? companyNameProp.GetString() ?? "" : "";
                int contracts = root.TryGetProperty("activeContracts", out var c) ? c.GetInt32() : 0;
                int depots = root.TryGetProperty("fuelDepots", out var d) ? d.GetInt32() : 0;
                int washbays = root.TryGetProperty("washbays", out var w) ? w.GetInt32() : 0;

                return Ok(new
                {
                    success = true,
                    message = $"Secure Token Handshake Verified! Connected to '{companyName}' over HTTPS in {sw.ElapsedMilliseconds}ms.",
                    responseTime = sw.ElapsedMilliseconds,
                    statusCode = (int)resp.StatusCode,
                    companyName,
                    contracts,
                    depots,
                    washbays,
                    mode = "Secure Token Handshake (HTTPS)"
                });
            }
            else if (resp.StatusCode != System.Net.HttpStatusCode.NotFound)
            {
                // Any non-success status other than 404, such as 401 or 500, is final. The remote
                // body is echoed in the message, and the legacy endpoint is not tried.
                string errBody = await resp.Content.ReadAsStringAsync();
                return Ok(new
                {
                    success = false,
                    message = $"Handshake rejected by remote server (HTTP {(int)resp.StatusCode}): {errBody}",
                    responseTime = sw.ElapsedMilliseconds,
                    statusCode = (int)resp.StatusCode,
                    mode = "Secure Token Handshake (HTTPS)"
                });
            }

            // Priority 2: Fall back to legacy external transport API if ping is unsupported (404)
            string legacyUrl = $"{baseUrl}/api/external/transport/contracts";
            // The legacy request carries only the key and secret headers, never the Bearer token.
            using var legacyReq = new HttpRequestMessage(HttpMethod.Get, legacyUrl);
            if (!string.IsNullOrWhiteSpace(dto.ApiKey))
            {
                legacyReq.Headers.Add("X-API-Key", dto.ApiKey);
            }
            if (!string.IsNullOrWhiteSpace(dto.ApiSecret))
            {
                legacyReq.Headers.Add("X-API-Secret", dto.ApiSecret);
            }

            var legacyResp = await _httpClient.SendAsync(legacyReq);

            if (legacyResp.IsSuccessStatusCode)
            {
                return Ok(new
                {
                    success = true,
                    message = $"Successfully reached partner external API at {baseUrl} in {sw.ElapsedMilliseconds}ms.",
                    responseTime = sw.ElapsedMilliseconds,
                    statusCode = (int)legacyResp.StatusCode,
                    mode = "REST API"
                });
            }

            // Results of the probe, good or bad, come back as HTTP 200 with a success flag. Only
            // missing input produces a 400.
            return Ok(new
            {
                success = false,
                message = $"Partner REST API responded with HTTP status {(int)legacyResp.StatusCode} ({legacyResp.ReasonPhrase}).",
                responseTime = sw.ElapsedMilliseconds,
                statusCode = (int)legacyResp.StatusCode,
                mode = "REST API"
            });
        }
        catch (Exception ex)
        {
            // Invalid URLs, network errors, timeouts and JSON parse errors all end here. They are
            // labelled with the handshake mode even when the legacy call was the one that failed.
            sw.Stop();
            return Ok(new
            {
                success = false,
                message = $"Connection failed to {baseUrl}: {ex.Message}",
                responseTime = sw.ElapsedMilliseconds,
                mode = "Secure Token Handshake (HTTPS)"
            });
        }
    }

    [HttpPost("save-partner")]
    public async Task<IActionResult> SavePartner([FromBody] SaveIntercompanyPartnerDto dto)
    {
        if (dto == null)
        {
            return BadRequest(new { success = false, message = "Partner details required." });
        }

        if (string.IsNullOrWhiteSpace(dto.PartnerName))
        {
            return BadRequest(new { success = false, message = "Partner Name is required." });
        }

        // Only a case-insensitive match of "REST_API" keeps REST mode. For example, "rest_api"
        // becomes "REST_API", while null or any other value becomes "TOKEN_API".
        dto.ConnectionMode = string.Equals(dto.ConnectionMode, "REST_API", StringComparison.OrdinalIgnoreCase)
            ? "REST_API"
            : "TOKEN_API";

        // Ensure target database is empty to prevent direct DB cross-connection errors
        dto.TargetDatabase = "";

        // Map pairing token to api_key
        if (!string.IsNullOrWhiteSpace(dto.PairingToken))
        {
            // A non-blank pairing token replaces any ApiKey supplied in the same request.
            dto.ApiKey = dto.PairingToken.Trim();
        }

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            await EnsurePartnerTableExistsAsync(conn);

            // If an ID is provided, update. Otherwise, insert.
            int partnerId = dto.Id;
            // Zero or a negative id inserts a new row. A positive id updates, and if no row has
            // that id, nothing changes but success is still returned.
            if (partnerId > 0)
            {
                // server_password and api_secret keep their stored values when the posted value is
                // the mask string, empty, or null. api_key has no such guard and is always
                // overwritten.
                var updateSql = @"
                        UPDATE intercompany_partners
                        SET partner_name = @PartnerName,
                            partner_role = @PartnerRole,
                            client_code = @ClientCode,
                            supplier_code = @SupplierCode,
                            washbay_supplier_code = @WashbaySupplierCode,
                            connection_mode = @ConnectionMode,
                            target_database = @TargetDatabase,
                            server_host = @ServerHost,
                            server_port = @ServerPort,
                            server_user = @ServerUser,
                            server_password = CASE WHEN @ServerPassword = '••••••••' OR @ServerPassword = '' OR @ServerPassword IS NULL THEN server_password ELSE @ServerPassword END,
                            api_url = @ApiUrl,
                            api_key = @ApiKey,
                            api_secret = CASE WHEN @ApiSecret = '••••••••' OR @ApiSecret = '' OR @ApiSecret IS NULL THEN api_secret ELSE @ApiSecret END,
                            auto_create_orders = @AutoCreateOrders,
                            auto_dispatch_loads = @AutoDispatchLoads,
                            is_active = @IsActive
                        WHERE id = @Id;";

                // Dapper binds the named parameters from the DTO's properties, so property names
                // must match the @ names in the SQL.
                await conn.ExecuteAsync(updateSql, dto);

                // Audit for UPDATE
                try
                {
                    // Audit failures are swallowed by the empty catch, so a logging error never
                    // fails the save.
                    await _auditService.LogAsync(
                        "IntercompanyPartner",
                        partnerId.ToString(),
                        "UPDATE",
                        HttpContext,
                        null,
                        dto,
                        "Updated partner pairing: " + dto.PartnerName,
                        null,
                        null
                    );
                }
                catch { }
            }
            else
            {
                var insertSql = @"
                        INSERT INTO intercompany_partners (
                            partner_name, partner_role, client_code, supplier_code, washbay_supplier_code,
                            connection_mode, target_database, server_host, server_port,
                            server_user, server_password, api_url, api_key, api_secret,
                            auto_create_orders, auto_dispatch_loads, is_active
                        ) VALUES (
                            @PartnerName, @PartnerRole, @ClientCode, @SupplierCode, @WashbaySupplierCode,
                            @ConnectionMode, @TargetDatabase, @ServerHost, @ServerPort,
                            @ServerUser, @ServerPassword, @ApiUrl, @ApiKey, @ApiSecret,
                            @AutoCreateOrders, @AutoDispatchLoads, @IsActive
                        );
                        SELECT LAST_INSERT_ID();";

                // SELECT LAST_INSERT_ID() runs in the same batch and on the same connection,
                // returning the generated id of the inserted row.
                partnerId = await conn.ExecuteScalarAsync<int>(insertSql, dto);

                // Audit for CREATE
                try
                {
                    await _auditService.LogAsync(
                        "IntercompanyPartner",
                        partnerId.ToString(),
                        "CREATE",
                        HttpContext,
                        null,
                        dto,
                        $"Paired sister company: {dto.PartnerName} ({dto.TargetDatabase ?? dto.ApiUrl})",
                        null,
                        null
                    );
                }
                catch { }
            }

            // Propagate OwnFleetPricing flag to the supplier profile record if a supplier code is provided
            if (!string.IsNullOrWhiteSpace(dto.SupplierCode))
            {
                string sc = dto.SupplierCode.Trim();
                // Only "Y" in either case maps to "Y". Anything else, including null, is written
                // as "N".
                string flag = string.Equals(dto.OwnFleetPricing, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                // This runs for both insert and update. It is not in a transaction with the
                // partner write, so if it fails the partner row stays saved but the client gets a
                // 500.
                await conn.ExecuteAsync(@"
                        UPDATE subgeneralinfo 
                        SET ownfleetpricing = @Flag 
                        WHERE TRIM(CRNUMBER) = @SupplierCode;",
                    new { Flag = flag, SupplierCode = sc });
            }

            // partnerId is the posted id for updates and the generated id for inserts.
            return Ok(new { success = true, message = "Intercompany Partner '" + dto.PartnerName + "' saved successfully!", partnerId = partnerId });
        }
        catch (Exception ex)
        {
            // Failures from the partner SQL or the supplier flag update are logged and returned as
            // 500 with the exception message.
            _logger.LogError(ex, "Failed to save intercompany partner");
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }
}
