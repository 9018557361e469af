/*
 * Builds Telegram bot links for one company database: it registers or removes the bot's webhook,
 * and it creates t.me deep links (and QR PNGs of them) whose start parameter names that database
 * and a load, fuel order, wash-bay order, truck or user. The bot credentials come from
 * ResolveBotCredentialsAsync. Its first element is the API token for webhook calls, its second the
 * bot username for links, and its third the webhook secret. Load, diesel and wash-bay links also
 * upsert a row in telegram_dispatched_links, keyed by the start token, before the link is
 * returned. Truck and user links are built from their inputs alone. Each QR method only renders
 * whatever its link method returns.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.Dashboard;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    /// <summary>
    /// Returns true only when the Telegram Bot API answers with "ok": true. A missing token gives
    /// false with no HTTP call, and so does any exception, which is logged.
    /// </summary>
    public async Task<bool> RegisterWebhookAsync(string webhookBaseUrl, string? companyDb = null)
    {
        var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (token, _, secret) = await ResolveBotCredentialsAsync(db);

        if (string.IsNullOrWhiteSpace(token)) return false;

        // When the company has no webhook secret yet, a 32-character hex GUID is generated and
        // stored before registration, so later webhook calls can be checked against it. With LIMIT
        // 1 only one companyinfo row gets it; if the table is empty nothing is stored, but the new
        // secret is still sent to Telegram.
        if (string.IsNullOrWhiteSpace(secret))
        {
            secret = Guid.NewGuid().ToString("N");
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            await conn.ExecuteAsync(
                "UPDATE companyinfo SET telegram_webhook_secret = @Secret LIMIT 1;",
                new { Secret = secret });
        }

        // Trailing slashes are trimmed so the base joins the path with exactly one slash. The
        // database name ends the path, which tells the webhook endpoint which company an update
        // belongs to.
        var fullWebhookUrl = webhookBaseUrl.TrimEnd('/') + "/api/telegram/webhook/" + db;

        try
        {
            var url = $"{TelegramApiBase}/bot{token}/setWebhook";
            // Telegram echoes secret_token back in a request header on every update.
            // allowed_updates limits delivery to plain messages and inline-button callbacks.
            var payload = new
            {
                url = fullWebhookUrl,
                secret_token = secret,
                allowed_updates = new[] { "message", "callback_query" }
            };

            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            var contentString = await response.Content.ReadAsStringAsync();

            // A body that is not JSON, or an "ok" that is not a boolean, throws here and ends in
            // the catch as false.
            using var json = JsonDocument.Parse(contentString);
            return json.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set Telegram webhook to {Url}", fullWebhookUrl);
            return false;
        }
    }

    /// <summary>
    /// Uses the same default-database rule and the same "ok" parsing as registration. The stored
    /// secret is left untouched.
    /// </summary>
    public async Task<bool> DeleteWebhookAsync(string? companyDb = null)
    {
        var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (token, _, _) = await ResolveBotCredentialsAsync(db);
        if (string.IsNullOrWhiteSpace(token)) return false;

        try
        {
            var url = $"{TelegramApiBase}/bot{token}/deleteWebhook";
            // deleteWebhook needs no body, so null content is posted.
            var response = await _httpClient.PostAsync(url, null);
            var contentString = await response.Content.ReadAsStringAsync();
            using var json = JsonDocument.Parse(contentString);
            return json.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete Telegram webhook.");
            return false;
        }
    }

    /// <summary>
    /// Runs CREATE TABLE IF NOT EXISTS on every link generation, so the table exists on first use
    /// in any company database. Token is the primary key, which makes the ON DUPLICATE KEY upserts
    /// below refresh an existing row instead of failing.
    /// </summary>
    private static async Task EnsureDispatchedLinksTableAsync(System.Data.IDbConnection conn)
    {
        await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS telegram_dispatched_links (
                    token VARCHAR(100) NOT NULL PRIMARY KEY,
                    entity_type VARCHAR(30) NOT NULL,
                    entity_id VARCHAR(50) NOT NULL,
                    regno VARCHAR(50) NOT NULL DEFAULT '',
                    subcode VARCHAR(50) NULL,
                    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    expires_at DATETIME NOT NULL,
                    claimed_chat_id BIGINT NULL,
                    claimed_driver_name VARCHAR(100) NULL,
                    status VARCHAR(20) DEFAULT 'ACTIVE',
                    INDEX idx_tdl_entity (entity_type, entity_id),
                    INDEX idx_tdl_regno (regno)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
    }

    /// <summary>
    /// Returns an empty string when no bot username is configured, before any database work.
    /// Otherwise it returns a link even if the database write fails.
    /// </summary>
    public async Task<string> GetLoadDeepLinkAsync(string companyDb, int loadconNo)
    {
        var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (_, webhookBot, _) = await ResolveBotCredentialsAsync(db);
        var cleanBot = (webhookBot ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(cleanBot)) return string.Empty;

        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
        // A load number with no matching row still produces a link and a row, with an empty regno
        // and a null subcode.
        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT LOADCONNO, REGNO, SUBCODE FROM loadcons WHERE LOADCONNO = @Id", new { Id = loadconNo });

        string regno = order?.REGNO ?? string.Empty;
        string subcode = order?.SUBCODE;
        // The token is deterministic, so repeated calls for the same load hit the same row. For
        // database fleetdb and load 42 the token is fleetdb_L42. Each call pushes expiry to 14
        // days from now and sets status back to ACTIVE.
        var token = $"{db}_L{loadconNo}";

        try
        {
            // Table creation and insert share one try block, so either failure is only logged as a
            // warning.
            await EnsureDispatchedLinksTableAsync(conn);
            await conn.ExecuteAsync(@"
                    INSERT INTO telegram_dispatched_links (token, entity_type, entity_id, regno, subcode, created_at, expires_at, status)
                    VALUES (@Token, 'LOAD', @EntityId, @RegNo, @SubCode, NOW(), DATE_ADD(NOW(), INTERVAL 14 DAY), 'ACTIVE')
                    ON DUPLICATE KEY UPDATE expires_at = DATE_ADD(NOW(), INTERVAL 14 DAY), status = 'ACTIVE';",
                new { Token = token, EntityId = loadconNo.ToString(), RegNo = regno, SubCode = subcode });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not insert load deep link into telegram_dispatched_links for {Db} Load #{LoadConNo}", db, loadconNo);
        }

        return $"https://t.me/{cleanBot}?start={token}";
    }

    /// <summary>
    /// Same flow as the load link, but it reads dieseltrans (registration from HORSEREGNO). Tokens
    /// take the form fleetdb_D7, with entity type DIESEL and a 7-day expiry.
    /// </summary>
    public async Task<string> GetFuelOrderDeepLinkAsync(string companyDb, int orderNo)
    {
        var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (_, webhookBot, _) = await ResolveBotCredentialsAsync(db);
        var cleanBot = (webhookBot ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(cleanBot)) return string.Empty;

        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT ODERNO, HORSEREGNO, SUBCODE FROM dieseltrans WHERE ODERNO = @OrderNo", new { OrderNo = orderNo });

        string regno = order?.HORSEREGNO ?? string.Empty;
        string subcode = order?.SUBCODE;
        var token = $"{db}_D{orderNo}";

        try
        {
            await EnsureDispatchedLinksTableAsync(conn);
            await conn.ExecuteAsync(@"
                    INSERT INTO telegram_dispatched_links (token, entity_type, entity_id, regno, subcode, created_at, expires_at, status)
                    VALUES (@Token, 'DIESEL', @EntityId, @RegNo, @SubCode, NOW(), DATE_ADD(NOW(), INTERVAL 7 DAY), 'ACTIVE')
                    ON DUPLICATE KEY UPDATE expires_at = DATE_ADD(NOW(), INTERVAL 7 DAY), status = 'ACTIVE';",
                new { Token = token, EntityId = orderNo.ToString(), RegNo = regno, SubCode = subcode });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not insert diesel deep link into telegram_dispatched_links for {Db} Order #{OrderNo}", db, orderNo);
        }

        return $"https://t.me/{cleanBot}?start={token}";
    }

    /// <summary>
    /// Besides empty values, the literal strings "null" and "undefined" also fall back to the
    /// default database. Any other name is trimmed.
    /// </summary>
    public async Task<string> GetTruckCabQrDeepLinkAsync(string companyDb, string regno)
    {
        // Defensive: treat null/empty/"null"/"undefined" as no tenant → default.
        var db = string.IsNullOrWhiteSpace(companyDb)
              || companyDb.Equals("null", StringComparison.OrdinalIgnoreCase)
              || companyDb.Equals("undefined", StringComparison.OrdinalIgnoreCase)
            ? _dbConnectionFactory.DatabaseName
            : companyDb.Trim();
        var (_, webhookBot, _) = await ResolveBotCredentialsAsync(db);
        var cleanBot = (webhookBot ?? string.Empty).Trim().TrimStart('@');
        // QR-only fleet-cab token. Token shape: {dbName}_TRUCK_{REGNO}. No DB lookup,
        // no telegram_dispatched_links insert.
        var cleanRegno = (regno ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(cleanBot)) return string.Empty;
        return $"https://t.me/{cleanBot}?start={db}_TRUCK_{cleanRegno}";
    }

    /// <summary>
    /// When no bot username is configured, the link is rebuilt with the same tenant and
    /// registration normalisation but a fixed bot username. This way a truck QR is produced even
    /// for an unconfigured company.
    /// </summary>
    public async Task<byte[]> GenerateTruckCabQrImageAsync(string companyDb, string regno)
    {
        var deepLink = await GetTruckCabQrDeepLinkAsync(companyDb, regno);
        if (string.IsNullOrWhiteSpace(deepLink))
        {
            // Mirror GetTruckCabQrDeepLinkAsync defaults when the tenant or bot is missing.
            var db = string.IsNullOrWhiteSpace(companyDb)
                  || companyDb.Equals("null", StringComparison.OrdinalIgnoreCase)
                  || companyDb.Equals("undefined", StringComparison.OrdinalIgnoreCase)
                ? _dbConnectionFactory.DatabaseName
                : companyDb.Trim();
            var cleanRegno = (regno ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
            deepLink = $"https://t.me/TalnoMexBot?start={db}_TRUCK_{cleanRegno}";
        }
        if (string.IsNullOrWhiteSpace(deepLink)) return Array.Empty<byte>();
        // Each QR module is drawn 12 pixels wide.
        return _qrCodeService.GenerateQrCodePng(deepLink, pixelsPerModule: 12);
    }

    /// <summary>
    /// An empty link, meaning no bot username is configured, yields an empty byte array instead of
    /// a QR image. Otherwise generating the QR also creates or refreshes the load's dispatched-link
    /// row.
    /// </summary>
    public async Task<byte[]> GenerateLoadQrImageAsync(string companyDb, int loadconNo)
    {
        var deepLink = await GetLoadDeepLinkAsync(companyDb, loadconNo);
        if (string.IsNullOrWhiteSpace(deepLink)) return Array.Empty<byte>();
        return _qrCodeService.GenerateQrCodePng(deepLink, pixelsPerModule: 12);
    }

    /// <summary>
    /// Like the load QR, rendering this refreshes the diesel row's 7-day expiry as a side effect.
    /// </summary>
    public async Task<byte[]> GenerateDieselQrImageAsync(string companyDb, int orderNo)
    {
        var deepLink = await GetFuelOrderDeepLinkAsync(companyDb, orderNo);
        if (string.IsNullOrWhiteSpace(deepLink)) return Array.Empty<byte>();
        return _qrCodeService.GenerateQrCodePng(deepLink, pixelsPerModule: 12);
    }

    /// <summary>
    /// Same flow as the fuel-order link, but it reads washbaytrans keyed by ORDERNO. Tokens take
    /// the form fleetdb_W7, with entity type WASHBAY and a 7-day expiry.
    /// </summary>
    public async Task<string> GetWashbayOrderDeepLinkAsync(string companyDb, int orderNo)
    {
        var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (_, webhookBot, _) = await ResolveBotCredentialsAsync(db);
        var cleanBot = (webhookBot ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(cleanBot)) return string.Empty;

        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT ORDERNO, HORSEREGNO, SUBCODE FROM washbaytrans WHERE ORDERNO = @OrderNo", new { OrderNo = orderNo });

        string regno = order?.HORSEREGNO ?? string.Empty;
        string subcode = order?.SUBCODE;
        var token = $"{db}_W{orderNo}";

        try
        {
            await EnsureDispatchedLinksTableAsync(conn);
            await conn.ExecuteAsync(@"
                    INSERT INTO telegram_dispatched_links (token, entity_type, entity_id, regno, subcode, created_at, expires_at, status)
                    VALUES (@Token, 'WASHBAY', @EntityId, @RegNo, @SubCode, NOW(), DATE_ADD(NOW(), INTERVAL 7 DAY), 'ACTIVE')
                    ON DUPLICATE KEY UPDATE expires_at = DATE_ADD(NOW(), INTERVAL 7 DAY), status = 'ACTIVE';",
                new { Token = token, EntityId = orderNo.ToString(), RegNo = regno, SubCode = subcode });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not insert washbay deep link into telegram_dispatched_links for {Db} Order #{OrderNo}", db, orderNo);
        }

        return $"https://t.me/{cleanBot}?start={token}";
    }

    /// <summary>
    /// An empty byte array again means no bot username. Any image also upserts the wash-bay row.
    /// </summary>
    public async Task<byte[]> GenerateWashbayQrImageAsync(string companyDb, int orderNo)
    {
        var deepLink = await GetWashbayOrderDeepLinkAsync(companyDb, orderNo);
        if (string.IsNullOrWhiteSpace(deepLink)) return Array.Empty<byte>();
        return _qrCodeService.GenerateQrCodePng(deepLink, pixelsPerModule: 12);
    }

    // ================= USER PAIRING DEEP LINK =================
    public async Task<string> GetUserPairingDeepLinkAsync(string? companyDb, string userCode)
    {
        // Only an empty or whitespace name falls back to the default database. Unlike the truck
        // link, "null" and "undefined" are used as given.
        var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (_, webhookBot, _) = await ResolveBotCredentialsAsync(db);
        var cleanBot = (webhookBot ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(cleanBot)) return string.Empty;
        
        // Unlike loads/orders, we don't insert into telegram_dispatched_links.
        // Telegram start parameters only support alphanumeric and underscores/dashes.
        var cleanUserCode = (userCode ?? "").Trim();
        // The user code is trimmed but otherwise used unchanged. For user U01 in fleetdb the start
        // parameter is fleetdb_USER_U01.
        return $"https://t.me/{cleanBot}?start={db}_USER_{cleanUserCode}";
    }
}
