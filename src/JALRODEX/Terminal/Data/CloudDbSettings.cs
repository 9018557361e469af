/*
 * Builds and holds the MySQL connection strings a terminal uses: a base connection for company
 * data and a central connection to the stdbserver schema. Configure assembles both from its
 * arguments, and environment variables take priority over those arguments. The constructor runs
 * Configure, and Configure can be called again to rebuild both strings. Each connection factory
 * then picks the database for that call. An optional resolver supplies the active company schema,
 * which must match a name pattern and must not be a MySQL system schema; otherwise the base
 * connection's own database is used. Connections are returned unopened, and the caller owns them.
 */
using System;

namespace JALRODEX.Terminal.Data
{
    public class CloudDbSettings
    {
        private const string DefaultConnectionString = "";

        private string _connectionString = string.Empty;
        private string _centralStdbConnectionString = string.Empty;
        private bool _lockDefaultDatabase;
        /// <summary>
        /// Called on every GetActiveDatabaseFromContext call, so the active schema can change
        /// between connections. It is ignored while _lockDefaultDatabase is true.
        /// </summary>
        private Func<string> _activeDatabaseResolver;

        public int DepotCode { get; set; } = 12;

        /// <summary>Host of the last-resort stdbserver lookup (setting "StdbFallbackServer").</summary>
        public string FallbackStdbServer { get; set; } = "203.0.113.10";
        public global::JALRODEX.Terminal.Core.Models.WashbayDepot DepotPolicies { get; } = new global::JALRODEX.Terminal.Core.Models.WashbayDepot();

        /// <summary>
        /// Uses a positive fuel depot code from DepotPolicies, otherwise DepotCode. For example,
        /// FuelDepotCode 0 with DepotCode 12 gives 12, and FuelDepotCode 7 gives 7.
        /// </summary>
        public int EffectiveFuelDepotCode => DepotPolicies.FuelDepotCode > 0 ? DepotPolicies.FuelDepotCode : DepotCode;

        public CloudDbSettings(
            string rawConnectionString = null,
            string explicitStdbConnectionString = null,
            string stdbServer = null,
            int stdbPort = 3306,
            string stdbUser = null,
            string stdbPassword = null,
            bool lockDefaultDatabase = false,
            int depotCode = 12,
            Func<string> activeDatabaseResolver = null)
        {
            Configure(rawConnectionString, explicitStdbConnectionString, stdbServer, stdbPort, stdbUser, stdbPassword, lockDefaultDatabase, depotCode, activeDatabaseResolver);
        }

        public void Configure(
            string rawConnectionString = null,
            string explicitStdbConnectionString = null,
            string stdbServer = null,
            int stdbPort = 3306,
            string stdbUser = null,
            string stdbPassword = null,
            bool lockDefaultDatabase = false,
            int depotCode = 12,
            Func<string> activeDatabaseResolver = null)
        {
            _lockDefaultDatabase = lockDefaultDatabase;
            _activeDatabaseResolver = activeDatabaseResolver;
            // Zero or negative depot codes fall back to 12. The value is copied into DepotPolicies
            // only here, so assigning DepotCode directly later leaves DepotPolicies.DepotCode
            // unchanged.
            DepotCode = depotCode > 0 ? depotCode : 12;
            DepotPolicies.DepotCode = DepotCode;

            // An environment connection string replaces the argument outright. Because ?? skips
            // only null, a variable set to empty text still wins and the argument is ignored.
            string baseConnectionString = Environment.GetEnvironmentVariable("TALNOMEX_DB_CONNECTION")
                ?? rawConnectionString
                ?? DefaultConnectionString;

            // LOAD DATA LOCAL INFILE is switched off on every builder in this class, whatever the
            // source string says.
            var builder = new MySqlConnector.MySqlConnectionStringBuilder(baseConnectionString)
            {
                AllowLoadLocalInfile = false
            };

            string envServer = Environment.GetEnvironmentVariable("TALNOMEX_DB_SERVER");
            string envDb = Environment.GetEnvironmentVariable("TALNOMEX_DB_NAME");
            string envUser = Environment.GetEnvironmentVariable("TALNOMEX_DB_USER");
            string envPassword = Environment.GetEnvironmentVariable("TALNOMEX_DB_PASSWORD");

            // Each per-part environment variable overrides only when it holds non-blank text.
            // Server, database and user are trimmed, but the password is taken verbatim, so any
            // surrounding spaces stay part of it.
            if (!string.IsNullOrWhiteSpace(envServer))
            {
                builder.Server = envServer.Trim();
            }
            if (!string.IsNullOrWhiteSpace(envDb))
            {
                builder.Database = envDb.Trim();
            }
            if (!string.IsNullOrWhiteSpace(envUser))
            {
                builder.UserID = envUser.Trim();
            }
            if (!string.IsNullOrWhiteSpace(envPassword))
            {
                builder.Password = envPassword;
            }

            _connectionString = builder.ConnectionString;

            // A complete central connection string, from the environment or the argument, takes
            // precedence over the per-part settings below. When one is given, only its database is
            // forced to stdbserver and Configure returns early, so the stdb server, port, user and
            // password arguments go unused.
            string stdbConnectionString = Environment.GetEnvironmentVariable("TALNOMEX_STDB_CONNECTION")
                ?? explicitStdbConnectionString;

            if (!string.IsNullOrWhiteSpace(stdbConnectionString))
            {
                var stdbBuilder = new MySqlConnector.MySqlConnectionStringBuilder(stdbConnectionString)
                {
                    Database = "stdbserver",
                    AllowLoadLocalInfile = false
                };
                _centralStdbConnectionString = stdbBuilder.ConnectionString;
                return;
            }

            // Without a full central string, the central connection is derived from the base
            // connection, so the base options and credentials carry over unless replaced. The
            // server falls back to a built-in host when neither the variable nor the argument is
            // set.
            string stdbEnvServer = Environment.GetEnvironmentVariable("TALNOMEX_STDB_SERVER") ?? stdbServer ?? "db.talnomex.example";
            string stdbEnvUser = Environment.GetEnvironmentVariable("TALNOMEX_STDB_USER") ?? stdbUser;
            string stdbEnvPassword = Environment.GetEnvironmentVariable("TALNOMEX_STDB_PASSWORD") ?? stdbPassword;
            // Zero or negative ports become 3306; a positive TALNOMEX_STDB_PORT that parses as
            // uint replaces it, while text like "abc" or "0" leaves it alone.
            uint resolvedPort = (uint)(stdbPort > 0 ? stdbPort : 3306);

            string stdbEnvPort = Environment.GetEnvironmentVariable("TALNOMEX_STDB_PORT");
            if (uint.TryParse(stdbEnvPort, out uint parsedStdbPort) && parsedStdbPort > 0)
            {
                resolvedPort = parsedStdbPort;
            }

            var stdbConnectionBuilder = new MySqlConnector.MySqlConnectionStringBuilder(builder.ConnectionString)
            {
                Server = stdbEnvServer.Trim(),
                Port = resolvedPort,
                Database = "stdbserver",
                AllowLoadLocalInfile = false
            };

            // A blank or missing stdb user or password keeps the base connection's value rather
            // than clearing it.
            if (!string.IsNullOrWhiteSpace(stdbEnvUser))
            {
                stdbConnectionBuilder.UserID = stdbEnvUser.Trim();
            }
            if (!string.IsNullOrWhiteSpace(stdbEnvPassword))
            {
                stdbConnectionBuilder.Password = stdbEnvPassword;
            }

            _centralStdbConnectionString = stdbConnectionBuilder.ConnectionString;
        }

        private static readonly System.Text.RegularExpressions.Regex SafeDbNameRegex = new System.Text.RegularExpressions.Regex(
            "^[a-zA-Z0-9_]{1,64}$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly System.Collections.Generic.HashSet<string> BlockedSystemSchemas = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "mysql",
            "information_schema",
            "performance_schema",
            "sys"
        };

        /// <summary>
        /// Accepts 1 to 64 letters, digits or underscores after trimming, then rejects the MySQL
        /// system schemas in any letter case. For example, " acme_01 " passes, while "SYS" and
        /// "shop-1" fail.
        /// </summary>
        public static bool IsValidDatabaseName(string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName)) return false;
            string trimmed = databaseName.Trim();
            return SafeDbNameRegex.IsMatch(trimmed) && !BlockedSystemSchemas.Contains(trimmed);
        }

        /// <summary>
        /// Returns the trimmed name or throws ArgumentException. Null is treated as empty text, so
        /// it also throws.
        /// </summary>
        public static string SanitizeDatabaseName(string databaseName)
        {
            string trimmed = (databaseName ?? string.Empty).Trim();
            if (!IsValidDatabaseName(trimmed))
            {
                throw new ArgumentException("Invalid or restricted database schema name.", nameof(databaseName));
            }
            return trimmed;
        }

        /// <summary>
        /// Returns null when the default database is locked, no resolver is set, or the resolver
        /// yields blank or invalid text; callers then fall back to the base connection. A valid
        /// result comes back trimmed.
        /// </summary>
        public string GetActiveDatabaseFromContext()
        {
            if (_lockDefaultDatabase) return null;
            string resolved = _activeDatabaseResolver?.Invoke();
            return !string.IsNullOrWhiteSpace(resolved) && IsValidDatabaseName(resolved) ? resolved.Trim() : null;
        }

        /// <summary>
        /// Tries the resolver first, then the database named in the base connection string. With
        /// neither, the getter throws rather than choosing another schema, so reading it can fail
        /// at run time.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                string contextDb = GetActiveDatabaseFromContext();
                if (!string.IsNullOrWhiteSpace(contextDb)) return contextDb;
                
                var b = new MySqlConnector.MySqlConnectionStringBuilder(_connectionString);
                if (!string.IsNullOrWhiteSpace(b.Database)) return b.Database;
                
                throw new InvalidOperationException(
                    "No active company database could be resolved and no DefaultConnection database is configured. Fallback to another database is prohibited.");
            }
        }

        /// <summary>
        /// The context database goes through CreateConnectionForDatabase, so it is sanitized again.
        /// Without a context database, the base connection string is used unchanged.
        /// </summary>
        public System.Data.IDbConnection CreateConnection()
        {
            string contextDb = GetActiveDatabaseFromContext();
            if (!string.IsNullOrWhiteSpace(contextDb))
            {
                return CreateConnectionForDatabase(contextDb);
            }
            return new MySqlConnector.MySqlConnection(_connectionString);
        }

        public System.Data.IDbConnection CreateConnectionForDatabase(string databaseName)
        {
            string sanitized = SanitizeDatabaseName(databaseName);
            // Only the database changes; server, credentials and options come from the base
            // connection.
            var builder = new MySqlConnector.MySqlConnectionStringBuilder(_connectionString)
            {
                Database = sanitized,
                AllowLoadLocalInfile = false
            };
            return new MySqlConnector.MySqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// The central string is fixed by the last Configure call and never uses the active-company
        /// resolver.
        /// </summary>
        public System.Data.IDbConnection CreateCentralStdbConnection()
        {
            return new MySqlConnector.MySqlConnection(_centralStdbConnectionString);
        }

        /// <summary>
        /// Starts from the base connection and replaces only the parts given: blank text, or a port
        /// of zero or less, keeps the base value. An invalid database name throws
        /// ArgumentException, while a blank one keeps the base database.
        /// </summary>
        public System.Data.IDbConnection CreateConnectionWithCustomSettings(string server, int port, string user, string password, string databaseName)
        {
            var builder = new MySqlConnector.MySqlConnectionStringBuilder(_connectionString)
            {
                AllowLoadLocalInfile = false
            };

            if (!string.IsNullOrWhiteSpace(server)) builder.Server = server.Trim();
            if (port > 0) builder.Port = (uint)port;
            if (!string.IsNullOrWhiteSpace(user)) builder.UserID = user.Trim();
            if (!string.IsNullOrWhiteSpace(password)) builder.Password = password;
            if (!string.IsNullOrWhiteSpace(databaseName)) builder.Database = SanitizeDatabaseName(databaseName);

            return new MySqlConnector.MySqlConnection(builder.ConnectionString);
        }
    }
}
