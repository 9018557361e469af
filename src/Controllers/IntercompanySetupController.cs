/*
 * Holds the administration endpoints for intercompany partners and access tokens, with a
 * database-name check and a schema routine that prepares the backing MySQL tables. The constructor
 * takes every collaborator by injection; the anti-brute-force service may be absent.
 * EnsurePartnerTableExistsAsync creates both tables if needed, adds columns missing from older
 * layouts, and rewrites partner rows that still carry a target database or a non-REST connection
 * mode. It can run repeatedly, because each step skips work that has already been done.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Administration endpoints under /api/administration/intercompany-setup for
/// configuring intercompany partners and tokens.
/// </summary>
[ApiController]
[Route("api/administration/intercompany-setup")]
public partial class IntercompanySetupController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly HttpClient _httpClient;
    private readonly IIntercompanyLoadService _intercompanyLoadService;
    private readonly ITalnoMexFmsService _talnoMexFmsService;
    private readonly IAuditService _auditService;
    private readonly ILogger<IntercompanySetupController> _logger;
    /// <summary>
    /// Nullable because the constructor defaults it to null when no implementation is supplied, so
    /// any use must handle its absence.
    /// </summary>
    private readonly IAntiBruteForceService? _antiBruteForceService;

    public IntercompanySetupController(
        DbConnectionFactory dbConnectionFactory,
        IHttpClientFactory httpClientFactory,
        IIntercompanyLoadService intercompanyLoadService,
        ITalnoMexFmsService talnoMexFmsService,
        IAuditService auditService,
        ILogger<IntercompanySetupController> logger,
        IAntiBruteForceService? antiBruteForceService = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        // Uses whatever configuration is registered for the name "IntercompanyClient". The client
        // is kept for the controller's lifetime.
        _httpClient = httpClientFactory.CreateClient("IntercompanyClient");
        _intercompanyLoadService = intercompanyLoadService;
        _talnoMexFmsService = talnoMexFmsService;
        _auditService = auditService;
        _logger = logger;
        _antiBruteForceService = antiBruteForceService;
    }

    /// <summary>
    /// Validation runs on a trimmed local copy while the caller's string stays as passed, so
    /// callers must trim before using the name. For example, " sales_db " passes, "MySQL" fails the
    /// reserved check regardless of case, and a 65-character name fails the length limit.
    /// </summary>
    private static bool IsValidDatabaseName(string? dbName)
    {
        if (string.IsNullOrWhiteSpace(dbName)) return false;
        
        dbName = dbName.Trim();
        
        // Alphanumeric and underscores only to prevent SQL injection
        if (!Regex.IsMatch(dbName, @"^[a-zA-Z0-9_]{1,64}$")) return false;

        // Prevent use of MySQL reserved/system databases
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "information_schema",
            "mysql",
            "performance_schema",
            "sys"
        };

        // The reserved-name comparison ignores case, matching the set's comparer.
        return !reserved.Contains(dbName);
    }

    /// <summary>
    /// Runs three steps in order: create the partner table, add missing columns and create the
    /// token table, then normalise existing partner rows. Steps 2 and 3's follow-up work runs only
    /// when the connection is a MySqlConnection; otherwise only the two CREATE statements execute.
    /// </summary>
    private async Task EnsurePartnerTableExistsAsync(System.Data.IDbConnection conn)
    {
        // Step 1: Create base settings table if missing
        const string createSql = @"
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
                );";
        // CREATE TABLE IF NOT EXISTS does nothing when the table exists, even with an older column
        // set, which is why step 2 follows.
        await conn.ExecuteAsync(createSql);

        // Step 2: Add any columns missing from older versions of the table.
        if (conn is MySqlConnection mysqlConn)
        {
            // Dapper opens a closed connection for a single command and closes it afterwards, so
            // the connection may be closed here. It is opened explicitly before EnsureColumnAsync
            // receives the raw MySqlConnection.
            if (mysqlConn.State != System.Data.ConnectionState.Open)
                await mysqlConn.OpenAsync();

            // Each pair gives a column name and its definition; the types match the CREATE
            // statement above.
            var columnsToEnsure = new[]
            {
                ("partner_type", "VARCHAR(50) NULL DEFAULT 'SISTER_COMPANY'"),
                ("washbay_supplier_code", "VARCHAR(50) NULL"),
                ("server_host", "VARCHAR(150) NULL"),
                ("server_port", "INT NULL DEFAULT 3306"),
                ("server_user", "VARCHAR(100) NULL"),
                ("server_password", "VARCHAR(255) NULL"),
                ("auto_create_orders", "CHAR(1) NULL DEFAULT 'Y'"),
                ("auto_dispatch_loads", "CHAR(1) NULL DEFAULT 'Y'"),
                ("auto_send_loads", "CHAR(1) NULL DEFAULT 'Y'"),
                ("auto_send_diesel", "CHAR(1) NULL DEFAULT 'Y'"),
                ("auto_send_washbay", "CHAR(1) NULL DEFAULT 'Y'"),
                ("auto_accept_invoices", "CHAR(1) NULL DEFAULT 'Y'"),
                ("last_sync_date", "DATETIME NULL"),
                ("last_sync_at", "DATETIME NULL"),
                ("last_sync_status", "VARCHAR(255) NULL")
            };
            
            foreach (var (name, sqlDef) in columnsToEnsure)
            {
                // Each call handles one column of intercompany_partners.
                await DbMigrationRunner.EnsureColumnAsync(mysqlConn, "intercompany_partners", name, sqlDef);
            }
        }

        // Step 3: Create token registry table if missing
        const string createTokenSql = @"
                CREATE TABLE IF NOT EXISTS intercompany_tokens (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    token_label VARCHAR(150) NOT NULL,
                    token_value VARCHAR(255) NOT NULL UNIQUE,
                    partner_company VARCHAR(150) NULL,
                    supplier_code VARCHAR(50) NULL,
                    washbay_supplier_code VARCHAR(50) NULL,
                    client_code VARCHAR(50) NULL,
                    scope VARCHAR(255) NOT NULL DEFAULT 'loads,diesel,washbays',
                    is_active VARCHAR(5) NOT NULL DEFAULT 'Y',
                    expires_at DATETIME NULL,
                    last_used_at DATETIME NULL,
                    created_by VARCHAR(100) NULL,
                    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                    updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
                );";
        // token_value is UNIQUE, so inserting a duplicate token value is rejected by the database.
        await conn.ExecuteAsync(createTokenSql);

        if (conn is MySqlConnection mysqlConnToken)
        {
            // This is the same object checked in step 2, so it is already open at this point.
            await DbMigrationRunner.EnsureColumnAsync(mysqlConnToken, "intercompany_tokens", "washbay_supplier_code", "VARCHAR(50) NULL");

            // Clear target databases and migrate legacy connection modes
            try
            {
                // Clears target_database and sets connection_mode to TOKEN_API unless it is
                // REST_API. For example, a DIRECT_DB row targeting erp_b becomes '' with
                // TOKEN_API, and a REST_API row with target x keeps REST_API but loses x. A
                // TOKEN_API or REST_API row with an empty target matches nothing, so a second run
                // changes no rows. Any exception is caught and discarded, so this step never ends
                // the method.
                await conn.ExecuteAsync("UPDATE intercompany_partners SET target_database = '', connection_mode = CASE WHEN connection_mode = 'REST_API' THEN 'REST_API' ELSE 'TOKEN_API' END WHERE (target_database IS NOT NULL AND target_database != '') OR connection_mode = 'DIRECT_DB' OR connection_mode IS NULL;");
            }
            catch { }
        }
    }
}
