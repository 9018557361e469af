/*
 * Resolves a tenant's Telegram bot token, bot username and webhook secret from the first
 * companyinfo row, and creates the Telegram tables that tenant's database needs.
 * ResolveBotCredentialsAsync picks the database and runs the table setup on the same connection
 * before it reads companyinfo. It passes the stored token through SanitizeBotToken. If the
 * username is blank, it asks Telegram's getMe endpoint for it and writes the answer back. Table
 * creation is remembered per database name in a shared static set, and the user-states table has
 * its own instance flag, so the DDL normally runs once per process. A failed DDL attempt is not
 * remembered, so a later call tries again.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TelegramBotService> _logger;
    private readonly IGeminiDocumentExtractionService _geminiService;
    private readonly IIntercompanyLoadService _intercompanyLoadService;
    private readonly IQrCodeService _qrCodeService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Base URL for the Bot API, read from configuration; when the key is unset it falls back to
    /// the public Telegram host, and each request appends "/bot{token}/{method}" to it.
    /// </summary>
    private string TelegramApiBase => _configuration["ExternalApis:Telegram"] ?? "https://api.telegram.org";

    /// <summary>
    /// Creates only telegram_user_states on the given connection, guarded by a single instance flag
    /// rather than a per-database record. Its column layout matches the copy in
    /// EnsureAllTelegramTablesForDbAsync, and both use IF NOT EXISTS, so whichever runs first
    /// creates the table and the other does nothing.
    /// </summary>
    private async Task EnsureTelegramUserStatesTableAsync(IDbConnection conn)
    {
        if (_userStatesTableEnsured) return;
        try
        {
            const string createSql = @"
                    CREATE TABLE IF NOT EXISTS telegram_user_states (
                        chat_id BIGINT NOT NULL,
                        company_db VARCHAR(100) NOT NULL,
                        state_action VARCHAR(50) NOT NULL,
                        entity_id VARCHAR(50) NOT NULL,
                        regno VARCHAR(50) NULL,
                        created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        expires_at DATETIME NOT NULL,
                        PRIMARY KEY (chat_id)
                    );";
            await conn.ExecuteAsync(createSql);
            // The flag is set only after the statement succeeds, so a failed attempt is retried on
            // the next call.
            _userStatesTableEnsured = true;
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so callers carry on and any missing table shows
            // up as an error on later queries.
            _logger.LogWarning(ex, "Could not ensure telegram_user_states table");
        }
    }

    public TelegramBotService(
        DbConnectionFactory dbConnectionFactory,
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<TelegramBotService> logger,
        IGeminiDocumentExtractionService geminiService,
        IIntercompanyLoadService intercompanyLoadService,
        IQrCodeService qrCodeService,
        IServiceProvider serviceProvider)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
        _geminiService = geminiService;
        _intercompanyLoadService = intercompanyLoadService;
        _qrCodeService = qrCodeService;
        _serviceProvider = serviceProvider;
    }

    public static string SanitizeBotToken(string rawToken)
    {
        if (string.IsNullOrWhiteSpace(rawToken) || rawToken.Trim() == "********")
            return string.Empty;

        string token = rawToken.Trim();

        // Strip accidental quotes and markdown code delimiters
        token = token.Trim('"', '\'', '`', ' ', '\t', '\r', '\n');

        // Strip full or partial URL protocol path: e.g., "https://api.telegram.org/bot12345:ABC"
        int botIdx = token.IndexOf("api.telegram.org/bot", StringComparison.OrdinalIgnoreCase);
        // The host match ignores case and takes everything after the first occurrence, so any
        // scheme or prefix before the host is dropped as well.
        if (botIdx >= 0)
        {
            token = token.Substring(botIdx + "api.telegram.org/bot".Length);
        }
        else if (token.StartsWith("/bot", StringComparison.OrdinalIgnoreCase))
        {
            // Handles input that starts with the path only, e.g. "/bot123:ABC" becomes "123:ABC".
            token = token.Substring(4);
        }

        // Strip internal 'bot' prefix if someone typed "bot8332...:...")
        if (token.StartsWith("bot", StringComparison.OrdinalIgnoreCase) && token.Length > 3 && char.IsDigit(token[3]))
        {
            // The digit check keeps the prefix when it is not followed by a numeric bot id.
            // "bot8332:XYZ" becomes "8332:XYZ", while a value like "botany" is left alone.
            token = token.Substring(3);
        }

        // Strip any path segments or query strings appended after the secret body
        int slashIdx = token.IndexOf('/');
        if (slashIdx >= 0)
        {
            // Path and query are cut after the prefix stripping, so a leading "/bot" has already
            // been removed by the time the first '/' is searched for.
            token = token.Substring(0, slashIdx);
        }
        int qIdx = token.IndexOf('?');
        if (qIdx >= 0)
        {
            token = token.Substring(0, qIdx);
        }

        // Quotes and whitespace are trimmed again because stripping the prefix or suffix can
        // expose characters that sat inside the URL, e.g. a quote just before "?".
        return token.Trim('"', '\'', '`', ' ', '\t', '\r', '\n');
    }

    /// <summary>
    /// Creates every Telegram table for one tenant database in a single call. A blank name does
    /// nothing.
    /// </summary>
    private static async Task EnsureAllTelegramTablesForDbAsync(string db, IDbConnection conn)
    {
        if (string.IsNullOrWhiteSpace(db)) return;
        // The database name is reserved before the DDL runs, so later and concurrent callers for
        // the same name return at once instead of repeating the CREATE statements.
        if (!_ensuredTelegramDbs.TryAdd(db, true)) return;

        try
        {
            const string sql = @"
                    CREATE TABLE IF NOT EXISTS telegram_phone_mappings (
                        phone_normalized VARCHAR(30) NOT NULL PRIMARY KEY,
                        telegram_chat_id BIGINT NOT NULL,
                        telegram_username VARCHAR(100) NULL,
                        first_name VARCHAR(100) NULL,
                        last_name VARCHAR(100) NULL,
                        slncode VARCHAR(50) NULL,
                        companydb VARCHAR(100) NULL,
                        updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                        INDEX idx_phone_chat (telegram_chat_id),
                        INDEX idx_phone_sln (slncode)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                    CREATE TABLE IF NOT EXISTS telegram_truck_sessions (
                        session_id INT AUTO_INCREMENT PRIMARY KEY,
                        regno VARCHAR(50) NOT NULL,
                        telegram_chat_id BIGINT NOT NULL,
                        driver_name VARCHAR(100) NULL,
                        driver_phone VARCHAR(50) NULL,
                        paired_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        last_active_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        UNIQUE KEY uq_truck_session (regno),
                        INDEX idx_session_chat (telegram_chat_id)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                    CREATE TABLE IF NOT EXISTS telegram_truck_mappings (
                        regno VARCHAR(50) NOT NULL PRIMARY KEY,
                        telegram_chat_id BIGINT NOT NULL,
                        telegram_username VARCHAR(100) NULL,
                        driver_name VARCHAR(100) NULL,
                        phone_number VARCHAR(50) NULL,
                        active_loadconno INT NULL,
                        paired_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                        updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                        INDEX idx_truck_chat (telegram_chat_id)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                    CREATE TABLE IF NOT EXISTS telegram_truck_session_history (
                        id INT AUTO_INCREMENT PRIMARY KEY,
                        regno VARCHAR(50) NOT NULL,
                        telegram_chat_id BIGINT NOT NULL,
                        driver_name VARCHAR(100) NULL,
                        action VARCHAR(30) NOT NULL,
                        replaced_by_chat_id BIGINT NULL,
                        replaced_by_driver VARCHAR(100) NULL,
                        created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        INDEX idx_hist_reg (regno),
                        INDEX idx_hist_chat (telegram_chat_id)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                    CREATE TABLE IF NOT EXISTS telegram_inbound_documents (
                        id INT AUTO_INCREMENT PRIMARY KEY,
                        telegram_file_id VARCHAR(255) NOT NULL,
                        file_name VARCHAR(255) NULL,
                        file_path VARCHAR(500) NULL,
                        file_bytes MEDIUMBLOB NULL,
                        doc_type VARCHAR(50) NOT NULL,
                        loadconno INT NULL,
                        oderno INT NULL,
                        order_no INT NULL,
                        truck_reg VARCHAR(50) NULL,
                        from_chat_id BIGINT NOT NULL,
                        from_username VARCHAR(100) NULL,
                        ai_parsed_json JSON NULL,
                        ai_confidence DECIMAL(5, 2) NULL,
                        status VARCHAR(50) DEFAULT 'PROCESSED',
                        created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                        INDEX idx_inbound_load (loadconno),
                        INDEX idx_inbound_oderno (oderno),
                        INDEX idx_inbound_washbay (order_no)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                    CREATE TABLE IF NOT EXISTS telegram_outbox (
                        id BIGINT AUTO_INCREMENT PRIMARY KEY,
                        chat_id BIGINT NOT NULL,
                        message_text TEXT NOT NULL,
                        media_type VARCHAR(20) DEFAULT 'TEXT',
                        media_url VARCHAR(255) NULL,
                        entity_type VARCHAR(50) NULL,
                        entity_id VARCHAR(50) NULL,
                        status VARCHAR(20) DEFAULT 'PENDING',
                        attempts INT DEFAULT 0,
                        error_message TEXT NULL,
                        created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        sent_at DATETIME NULL,
                        INDEX idx_outbox_status (status),
                        INDEX idx_outbox_entity (entity_type, entity_id)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                    CREATE TABLE IF NOT EXISTS telegram_user_states (
                        chat_id BIGINT NOT NULL PRIMARY KEY,
                        company_db VARCHAR(100) NOT NULL,
                        state_action VARCHAR(50) NOT NULL,
                        entity_id VARCHAR(50) NOT NULL,
                        regno VARCHAR(50) NULL,
                        created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        expires_at DATETIME NOT NULL
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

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
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

            // All CREATE statements are sent as one command, so the connection must accept several
            // statements in a batch. Each uses IF NOT EXISTS, which makes a repeat run harmless.
            await conn.ExecuteAsync(sql);
        }
        catch
        {
            // Removing the reservation on any failure lets the next call for this database retry
            // the whole batch. The exception itself is discarded without logging.
            _ensuredTelegramDbs.TryRemove(db, out _);
        }
    }

    /// <summary>
    /// Returns (token, username, secret) for the given tenant, or three empty strings when there is
    /// no companyinfo row, both token and username are blank, or any database error occurs.
    /// </summary>
    private async Task<(string botToken, string Username, string Secret)> ResolveBotCredentialsAsync(string companyDb)
    {
        // A blank companyDb falls back to the factory's default database name.
        string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        try
        {
            // The connection is disposed when the method returns, so the table setup, the
            // companyinfo read and any username write-back all share this one connection.
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            // Ensure all Telegram registration tables exist for this specific tenant BEFORE querying companyinfo
            await EnsureAllTelegramTablesForDbAsync(db, conn);

            const string query = @"
                    SELECT telegram_enabled, telegram_bot_token, telegram_bot_username, telegram_webhook_secret, telegram_dispatch_mode 
                    FROM companyinfo LIMIT 1;";
            // Reads only the first companyinfo row as a dynamic object. It is null when the table
            // has no rows.
            dynamic? companyInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(query);
            
            // Either field being set is enough to return a result, so a row with a username but no
            // token yields an empty token next to the username.
            if (companyInfo != null &&
                (!string.IsNullOrWhiteSpace((string?)companyInfo.telegram_bot_token) ||
                 !string.IsNullOrWhiteSpace((string?)companyInfo.telegram_bot_username)))
            {
                // The stored token is cleaned on every read, so a pasted URL or quoted value in
                // companyinfo still gives a usable token here, but the cleaned form is not written
                // back.
                string token = SanitizeBotToken((string?)companyInfo.telegram_bot_token);
                string cleanUname = ((string?)companyInfo.telegram_bot_username)?.Trim() ?? string.Empty;
                // Removes any leading '@' characters, so "@mybot" is returned as "mybot", the form
                // that the getMe lookup also produces.
                cleanUname = cleanUname.TrimStart('@');
                // The webhook secret is only trimmed; unlike the token it gets no other cleanup.
                string secret = ((string?)companyInfo.telegram_webhook_secret)?.Trim() ?? string.Empty;

                // LAZY AUTO-RESOLVER: If username is not configured yet, call Telegram getMe API to fetch and cache it!
                if (string.IsNullOrWhiteSpace(cleanUname) && !string.IsNullOrWhiteSpace(token))
                {
                    try
                    {
                        // The cleaned token goes straight into the URL path, so any leftover
                        // character from the stored value would make the request fail, and it
                        // would only be logged below.
                        string meUrl = $"{TelegramApiBase}/bot{token}/getMe";
                        using var meResponse = await _httpClient.GetAsync(meUrl);
                        if (meResponse.IsSuccessStatusCode)
                        {
                            string meJson = await meResponse.Content.ReadAsStringAsync();
                            var meApi = JsonSerializer.Deserialize<TelegramApiResponse<TelegramUser>>(meJson, _jsonOptions);
                            // The reply is accepted only when Telegram reports ok and gives a
                            // non-blank username. Any other reply leaves the username empty
                            // without an error.
                            if (meApi != null && meApi.Ok && meApi.Result != null && !string.IsNullOrWhiteSpace(meApi.Result.Username))
                            {
                                cleanUname = meApi.Result.Username.TrimStart('@');
                                // Persist back to companyinfo
                                await conn.ExecuteAsync("UPDATE companyinfo SET telegram_bot_username = @Uname LIMIT 1;", new { Uname = cleanUname });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup or write-back is only logged. The method still returns
                        // the token and secret with an empty username.
                        _logger.LogWarning(ex, "Could not automatically resolve bot username from Telegram getMe for database {Db}", db);
                    }
                }

                return (token, cleanUname, secret);
            }
        }
        catch (Exception ex)
        {
            // Errors from creating tables, opening the connection or reading companyinfo end up
            // here and fall through to the empty result.
            _logger.LogWarning(ex, "Could not fetch companyinfo Telegram credentials for database {Db}.", db);
        }

        return (string.Empty, string.Empty, string.Empty);
    }
}
