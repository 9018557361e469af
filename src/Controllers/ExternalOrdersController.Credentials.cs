/*
 * Provides two admin-only endpoints for external API credentials. One creates a random key and
 * secret, inserts a row and returns both values in the response. The other lists every row, newest
 * first, with the key shortened and the secret shown only as asterisks. Each endpoint checks admin
 * status against the incoming request before it opens a database connection.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Security.Cryptography;

using Talnomex.Dashboard.Backend.Services;
namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// External API credential management.
/// </summary>
public partial class ExternalOrdersController : ControllerBase
{
    /// <summary>
    /// Generate new API credentials for a client/school.
    /// </summary>
    [HttpPost("credentials/generate")]
    public async Task<IActionResult> GenerateCredentials([FromBody] GenerateApiCredentialDto dto)
    {
        // The admin check runs before input validation, so a caller who is not an admin gets 401
        // even when the body is invalid.
        if (!await UserPermissionHelper.IsSystemOrUserAdminAsync(Request, _dbConnectionFactory)) return Unauthorized(new { success = false, message = "Administrative staff authentication is required to generate API credentials." });

        if (dto == null || string.IsNullOrWhiteSpace(dto.SubCode))
            return BadRequest(new { success = false, message = "subCode is required" });

        // ClientName falls back to SubCode. For example, with subCode " ABC " and no clientName,
        // the stored client_name is "ABC".
        var clientName = dto.ClientName ?? dto.SubCode;

        // Generate tokens
        var apiKey = "STK_live_" + Guid.NewGuid().ToString("N")[..24];
        // A Guid in "N" format is 32 hex digits with no hyphens, so the secret carries 48 hex
        // digits after its prefix and the key carries 24.
        var apiSecret = "STS_secret_" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")[..16];

        // Store hashed secret
        var secretHash = HashSha256(apiSecret);

        using var connection = _dbConnectionFactory.CreateConnection();
        var insertSql = @"
                INSERT INTO external_api_credentials (sub_code, client_name, api_key, api_secret_hash, api_secret_raw, is_active, allowed_ips, created_at)
                VALUES (@SubCode, @ClientName, @ApiKey, @SecretHash, @ApiSecretRaw, 'Y', @AllowedIps, @CreatedAt);
                SELECT LAST_INSERT_ID();";
        // ExecuteScalarAsync returns the first column of the final SELECT, which is the new row's
        // id. A null AllowedIps is stored as an empty string.
        var id = await connection.ExecuteScalarAsync<int>(insertSql, new
        {
            SubCode = dto.SubCode.Trim(),
            ClientName = clientName.Trim(),
            ApiKey = apiKey,
            SecretHash = secretHash,
            ApiSecretRaw = apiSecret,
            AllowedIps = dto.AllowedIps ?? "",
            CreatedAt = DateTime.UtcNow
        });

        // The subCode and clientName echoed here are untrimmed, so they can differ from the stored
        // values.
        return Ok(new
        {
            success = true,
            message = "API credentials generated successfully",
            id = id,
            subCode = dto.SubCode,
            clientName = clientName,
            apiKey = apiKey,
            apiSecret = apiSecret,
            note = "Store the apiSecret securely. Use it to generate HMAC-SHA256 signatures for API calls."
        });
    }

    /// <summary>
    /// List all API credentials.
    /// </summary>
    [HttpGet("credentials")]
    public async Task<IActionResult> ListCredentials()
    {
        if (!await UserPermissionHelper.IsSystemOrUserAdminAsync(Request, _dbConnectionFactory)) return Unauthorized(new { success = false, message = "Administrative staff authentication is required to list API credentials." });

        using var connection = _dbConnectionFactory.CreateConnection();
        // A key of 33 characters is shown as its first 10 characters, then "...", then its last 4.
        // A key of 12 characters or fewer is fully masked.
        var sql = @"SELECT id, sub_code AS subCode, client_name AS clientName,
                                  CASE WHEN LENGTH(api_key) > 12 THEN CONCAT(LEFT(api_key, 10), '...', RIGHT(api_key, 4)) ELSE '********' END AS apiKey,
                                  CASE WHEN api_secret_raw IS NOT NULL AND api_secret_raw != '' THEN '********' ELSE '' END AS apiSecret,
                                  is_active AS isActive, allowed_ips AS allowedIps, created_at AS createdAt, last_used_at AS lastUsedAt
                           FROM external_api_credentials ORDER BY id DESC";
        var result = await connection.QueryAsync<object>(sql);
        return Ok(result);
    }
}
