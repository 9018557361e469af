/*
 * Builds MySQL connections and decides which company database each one opens. The constructor
 * reads the default and central connection strings once, taking environment variables before
 * configuration, and the per-call methods copy those strings and change only server, credentials
 * or database. GetActiveDatabaseFromContext picks a database from the session, request headers or
 * query string. It checks each candidate against a name pattern and a list of system schemas, and
 * stores the winner in a static async-local slot that background work without an HTTP context
 * reads, as does SetAmbientDatabase. CreateConnection and DatabaseName both fall back to the
 * database in the default connection string and throw when there is none.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using MySqlConnector;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Database
{
    public class DbConnectionFactory
    {
        /// <summary>
        /// Default connection string after the environment overrides are applied, with local-infile
        /// loading turned off; every per-database connection starts from a copy of it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Connection string for the central stdbserver database, taken from its own connection
        /// string or assembled from the default one with separate server, port and credentials.
        /// </summary>
        private readonly string _centralStdbConnectionString;
        /// <summary>
        /// When true, GetActiveDatabaseFromContext returns null at once, so every caller ends up on
        /// the database named in the default connection string.
        /// </summary>
        private readonly bool _lockDefaultDatabase;
        /// <summary>
        /// May be null when the factory is built without an accessor; every call is then treated as
        /// having no HTTP context and reads the ambient slot.
        /// </summary>
        private readonly IHttpContextAccessor? _httpContextAccessor;
        /// <summary>
        /// Static, so all instances share it; as an AsyncLocal its value follows the current async
        /// flow, so a name stored during one request is seen by code that runs later in that flow
        /// but not by unrelated flows.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<string?> _ambientDatabase = new System.Threading.AsyncLocal<string?>();
        
        /// <summary>
        /// Null, empty or whitespace clears the slot; a name that fails the pattern or is a system
        /// schema is ignored and leaves the previous value in place. For example, " Sys " trims to
        /// "Sys", which matches the blocked list ignoring case, so nothing changes.
        /// </summary>
        public void SetAmbientDatabase(string? databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                _ambientDatabase.Value = null;
                return;
            }
            string trimmed = databaseName.Trim();
            if (SafeDbNameRegex.IsMatch(trimmed) && !BlockedSystemSchemas.Contains(trimmed))
            {
                _ambientDatabase.Value = trimmed;
            }
        }

        private static readonly Regex SafeDbRegex = new("^[a-zA-Z0-9_]+$", RegexOptions.Compiled);
        /// <summary>
        /// Letters, digits and underscores only, 1 to 64 characters; "acme-01" (hyphen) or any
        /// 65-character name is rejected.
        /// </summary>
        private static readonly Regex SafeDbNameRegex = new("^[a-zA-Z0-9_]{1,64}$", RegexOptions.Compiled);
        /// <summary>
        /// Compared ignoring case, so "MySQL" or "INFORMATION_SCHEMA" are refused as well.
        /// </summary>
        private static readonly HashSet<string> BlockedSystemSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mysql",
            "information_schema",
            "performance_schema",
            "sys"
        };

        public DbConnectionFactory(IConfiguration configuration, IHttpContextAccessor? httpContextAccessor = null)
        {
            // Lock to the default database when LockDefaultDatabase is true
            _lockDefaultDatabase = string.Equals(configuration["LockDefaultDatabase"], "true", StringComparison.OrdinalIgnoreCase);

            // The environment variable replaces the configured DefaultConnection entirely; with
            // neither present the constructor throws, so the factory cannot be built without a
            // default connection string.
            string connectionString =
                Environment.GetEnvironmentVariable("TALNOMEX_DB_CONNECTION")
                ?? configuration.GetConnectionString("DefaultConnection")
                ?? throw new ArgumentNullException(nameof(configuration), "DefaultConnection string is missing");

            var builder = new MySqlConnectionStringBuilder(connectionString)
            {
                AllowLoadLocalInfile = false
            };

            // Each override is applied on top of whichever connection string was chosen; blank
            // values are skipped, and server, database and user are trimmed while the password is
            // kept exactly as given.
            var serverOverride = Environment.GetEnvironmentVariable("TALNOMEX_DB_SERVER");
            var databaseOverride = Environment.GetEnvironmentVariable("TALNOMEX_DB_NAME");
            var userOverride = Environment.GetEnvironmentVariable("TALNOMEX_DB_USER");
            var passwordOverride = Environment.GetEnvironmentVariable("TALNOMEX_DB_PASSWORD");

            if (!string.IsNullOrWhiteSpace(serverOverride)) builder.Server = serverOverride.Trim();
            if (!string.IsNullOrWhiteSpace(databaseOverride)) builder.Database = databaseOverride.Trim();
            if (!string.IsNullOrWhiteSpace(userOverride)) builder.UserID = userOverride.Trim();
            if (!string.IsNullOrWhiteSpace(passwordOverride)) builder.Password = passwordOverride;

            _connectionString = builder.ConnectionString;

            // A full central connection string comes from the environment, then
            // StdbServerConnection, then StdbConnection; in that case its database is forced to
            // stdbserver and nothing from the default connection is used.
            string? stdbConnection =
                Environment.GetEnvironmentVariable("TALNOMEX_STDB_CONNECTION")
                ?? configuration.GetConnectionString("StdbServerConnection")
                ?? configuration.GetConnectionString("StdbConnection");

            if (!string.IsNullOrWhiteSpace(stdbConnection))
            {
            var stdbBuilder = new MySqlConnectionStringBuilder(stdbConnection)
            {
                Database = "stdbserver",
                AllowLoadLocalInfile = false
            };
            _centralStdbConnectionString = stdbBuilder.ConnectionString;
            }
            else
        {
            // Without a central connection string, server, user, password and port come from
            // environment variables or the StdbServer configuration section, with a built-in host
            // name as the last server fallback.
            var stdbServer =
                    Environment.GetEnvironmentVariable("TALNOMEX_STDB_SERVER")
                    ?? configuration["StdbServer:Server"]
                    ?? "db.talnomex.example";

            var stdbUser =
                    Environment.GetEnvironmentVariable("TALNOMEX_STDB_USER")
                    ?? configuration["StdbServer:Username"];

            var stdbPassword =
                    Environment.GetEnvironmentVariable("TALNOMEX_STDB_PASSWORD")
                    ?? configuration["StdbServer:Password"];

            uint stdbPort = 3306;
            var portOverride =
                    Environment.GetEnvironmentVariable("TALNOMEX_STDB_PORT")
                    ?? configuration["StdbServer:Port"];

            // A missing, non-numeric or zero port keeps 3306; "0" or "abc" both leave 3306, while
            // "3307" replaces it.
            if (uint.TryParse(portOverride, out var parsedPort) && parsedPort > 0)
                    stdbPort = parsedPort;

            // Starts from the default connection string, so any setting not replaced here, such as
            // user and password when no central credentials are configured, is shared with the
            // default connection.
            var stdbBuilder = new MySqlConnectionStringBuilder(builder.ConnectionString)
            {
                Server = stdbServer.Trim(),
                Port = stdbPort,
                Database = "stdbserver",
                AllowLoadLocalInfile = false
            };

            if (!string.IsNullOrWhiteSpace(stdbUser)) stdbBuilder.UserID = stdbUser.Trim();
            if (!string.IsNullOrWhiteSpace(stdbPassword)) stdbBuilder.Password = stdbPassword;

            _centralStdbConnectionString = stdbBuilder.ConnectionString;
            }
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// With an HTTP context, the order is: session company database for the subcontractor or
        /// client role, the X-Company-Database header, the X-Database-Override header, the
        /// companyDb query value, the db query value, the session company database for any other
        /// role, then the ambient slot. A candidate that fails validation is skipped and the next
        /// source is tried. Each accepted name is also written to the ambient slot, so later calls
        /// in the same async flow still see it.
        /// </summary>
        public string? GetActiveDatabaseFromContext()
        {
            if (_lockDefaultDatabase)
            {
                return null;
            }
            var context = _httpContextAccessor?.HttpContext;

            if (context == null)
            {
                // Console/background threads: read from ambient context
                if (string.IsNullOrWhiteSpace(_ambientDatabase.Value))
                {
                    return null;
                }
                return _ambientDatabase.Value;
            }

            Talnomex.Dashboard.Backend.Services.SessionClaims? session = null;
            if (context != null)
            {
                // Claims already verified earlier in the request are reused from
                // HttpContext.Items; only when they are absent is the session token service
                // resolved and asked to verify the request.
                if (context.Items.TryGetValue("VerifiedSessionClaims", out var cachedClaims) && cachedClaims is Talnomex.Dashboard.Backend.Services.SessionClaims claims)
                {
                    session = claims;
                }
                else
                {
                    var sessionService = context.RequestServices?.GetService(typeof(Talnomex.Dashboard.Backend.Services.ISessionTokenService)) as Talnomex.Dashboard.Backend.Services.ISessionTokenService;
                    session = sessionService?.GetVerifiedSession(context);
                }
            }

            // For these two roles the session's database takes precedence over any header or query
            // value.
            if (session != null && !string.IsNullOrWhiteSpace(session.CompanyDb) &&
                (string.Equals(session.Role, "subcontractor", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(session.Role, "client", StringComparison.OrdinalIgnoreCase)))
            {
                string db = session.CompanyDb.Trim();
                if (SafeDbNameRegex.IsMatch(db) && !BlockedSystemSchemas.Contains(db))
                {
                    _ambientDatabase.Value = db;
                    return db;
                }
            }

            // A header that is absent gives an empty value, so ToString yields an empty string and
            // the check below moves on to the next source.
            var headerDb = context?.Request?.Headers["X-Company-Database"].ToString();
            if (!string.IsNullOrWhiteSpace(headerDb))
            {
                string db = headerDb.Trim();
                if (SafeDbNameRegex.IsMatch(db) && !BlockedSystemSchemas.Contains(db))
                {
                    _ambientDatabase.Value = db;
                    return db;
                }
            }

            var overrideDb = context?.Request?.Headers["X-Database-Override"].ToString();
            if (!string.IsNullOrWhiteSpace(overrideDb))
            {
                string db = overrideDb.Trim();
                if (SafeDbNameRegex.IsMatch(db) && !BlockedSystemSchemas.Contains(db))
                {
                    _ambientDatabase.Value = db;
                    return db;
                }
            }

            var queryCompanyDb = context?.Request?.Query["companyDb"].ToString();
            if (!string.IsNullOrWhiteSpace(queryCompanyDb))
            {
                string db = queryCompanyDb.Trim();
                if (SafeDbNameRegex.IsMatch(db) && !BlockedSystemSchemas.Contains(db))
                {
                    _ambientDatabase.Value = db;
                    return db;
                }
            }

            var queryDb = context?.Request?.Query["db"].ToString();
            if (!string.IsNullOrWhiteSpace(queryDb))
            {
                string db = queryDb.Trim();
                if (SafeDbNameRegex.IsMatch(db) && !BlockedSystemSchemas.Contains(db))
                {
                    _ambientDatabase.Value = db;
                    return db;
                }
            }

            // Reached for roles other than subcontractor and client, or when their session
            // database failed validation; it ranks after every header and query value.
            if (session != null && !string.IsNullOrWhiteSpace(session.CompanyDb))
            {
                string db = session.CompanyDb.Trim();
                if (SafeDbNameRegex.IsMatch(db) && !BlockedSystemSchemas.Contains(db))
                {
                    _ambientDatabase.Value = db;
                    return db;
                }
            }

            // No source matched, so the ambient slot is used; it may still hold a name stored
            // earlier in this async flow.
            if (string.IsNullOrWhiteSpace(_ambientDatabase.Value))
            {
                return null;
            }
            return _ambientDatabase.Value;
        }

        /// <summary>
        /// Returns a connection that is not yet opened. With no resolved database, it uses the
        /// default connection only when that connection string names a database; otherwise it
        /// throws rather than connecting without one.
        /// </summary>
        public IDbConnection CreateConnection()
        {
            var activeDatabase = GetActiveDatabaseFromContext();
            if (!string.IsNullOrWhiteSpace(activeDatabase))
            {
                return CreateConnectionForDatabase(activeDatabase);
            }
            var builder = new MySqlConnectionStringBuilder(_connectionString);
            var fallbackDb = builder.Database;
            if (string.IsNullOrWhiteSpace(fallbackDb))
            {
                throw new InvalidOperationException("No active company database could be resolved and no DefaultConnection database is configured. Fallback to another database is prohibited.");
            }
            return new MySqlConnection(_connectionString);
        }

        /// <summary>
        /// Trims and validates, treating null as empty: " fleet_db " returns "fleet_db", while "",
        /// "fleet db" or "sys" throw ArgumentException.
        /// </summary>
        public static string SanitizeDatabaseName(string databaseName)
        {
            var normalized = (databaseName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(normalized) || !SafeDbNameRegex.IsMatch(normalized) || BlockedSystemSchemas.Contains(normalized))
            {
                throw new ArgumentException("Invalid or restricted database schema name.", nameof(databaseName));
            }
            return normalized;
        }

        /// <summary>
        /// Validation runs first, so an invalid name throws before any connection object exists;
        /// every setting except the database comes from the default connection string.
        /// </summary>
        public IDbConnection CreateConnectionForDatabase(string databaseName)
        {
            var dbName = SanitizeDatabaseName(databaseName);
            var builder = new MySqlConnectionStringBuilder(_connectionString)
            {
                Database = dbName,
                AllowLoadLocalInfile = false
            };
            return new MySqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// Uses the string prepared in the constructor and ignores the request context entirely.
        /// </summary>
        public IDbConnection CreateCentralStdbConnection()
        {
            return new MySqlConnection(_centralStdbConnectionString);
        }

        /// <summary>
        /// Each argument overrides the default only when it carries a value: a blank server, user,
        /// password or database, or a port of zero or less, keeps the default's setting. A database
        /// name, when given, passes the same validation and can throw ArgumentException.
        /// </summary>
        public IDbConnection CreateConnectionWithCustomSettings(
            string server,
            int port,
            string user,
            string password,
            string databaseName)
        {
            var builder = new MySqlConnectionStringBuilder(_connectionString)
            {
                AllowLoadLocalInfile = false
            };

            if (!string.IsNullOrWhiteSpace(server)) builder.Server = server.Trim();
            if (port > 0) builder.Port = (uint)port;
            if (!string.IsNullOrWhiteSpace(user)) builder.UserID = user.Trim();
            if (!string.IsNullOrWhiteSpace(password)) builder.Password = password;

            if (!string.IsNullOrWhiteSpace(databaseName))
                builder.Database = SanitizeDatabaseName(databaseName);

            return new MySqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// Resolves the database the same way as CreateConnection but returns the name instead of a
        /// connection, and throws the same exception when neither a context database nor a default
        /// database exists.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                var activeDb = GetActiveDatabaseFromContext();
                if (!string.IsNullOrWhiteSpace(activeDb))
                {
                    return activeDb;
                }
                var builder = new MySqlConnectionStringBuilder(_connectionString);
                var fallbackDb = builder.Database;
                if (!string.IsNullOrWhiteSpace(fallbackDb))
                {
                    return fallbackDb;
                }
                throw new InvalidOperationException("No active company database could be resolved and no DefaultConnection database is configured. Fallback to another database is prohibited.");
            }
        }
    }
}
