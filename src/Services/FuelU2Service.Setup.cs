using System.Data;
using Dapper;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// The parts of the FuelU 2.0 link that the other pieces build on: the constructor, the
    /// connection and tables, the request and login helpers and the API error log.
    /// </summary>
    public partial class FuelU2Service
    {
        // The workemail row that stands in for an order's driver when no controller matches, and
        // the mobile number sent for it (27 + nine digits, as NormalizeZaMobile produces).
        private const string GenericDriverCode = "FUELU2";
        private const string GenericDriverMobile = "27000000000";

        private readonly HttpClient _httpClient;
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IConfiguration _configuration;
        private readonly ILogger<FuelU2Service> _logger;
        private readonly IServiceProvider? _serviceProvider;

        public FuelU2Service(HttpClient httpClient, DbConnectionFactory dbConnectionFactory, IConfiguration configuration,
            ILogger<FuelU2Service> logger, IServiceProvider? serviceProvider = null)
        {
            _httpClient = httpClient;
            _dbConnectionFactory = dbConnectionFactory;
            _configuration = configuration;
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>The FuelU 2.0 API address used when none is stored (setting ExternalApis:FuelU2).</summary>
        private string DefaultBaseUrl => (_configuration["ExternalApis:FuelU2"] ?? string.Empty).Trim().TrimEnd('/');

        /// <summary>
        /// An open connection to the request's company database, or to the target database when
        /// one is given.
        /// </summary>
        private IDbConnection OpenConnection(string? targetDatabase = null)
        {
            var conn = string.IsNullOrWhiteSpace(targetDatabase)
                ? _dbConnectionFactory.CreateConnection()
                : _dbConnectionFactory.CreateConnectionForDatabase(targetDatabase);
            if (conn.State != ConnectionState.Open) conn.Open();
            return conn;
        }

        /// <summary>
        /// Creates the local depot and product catalog and the pull log, once per database.
        /// </summary>
        private async Task EnsureTablesExistAsync(IDbConnection connection)
        {
            var dbKey = string.IsNullOrWhiteSpace(connection.Database) ? "default" : connection.Database.Trim();
            if (_schemaInitializedDbs.ContainsKey(dbKey)) return;

            await connection.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS fuelu2_depots (id VARCHAR(45) NOT NULL PRIMARY KEY, name VARCHAR(250) NULL);
                CREATE TABLE IF NOT EXISTS fuelu2_products (id VARCHAR(45) NOT NULL PRIMARY KEY, number VARCHAR(45) NULL, name VARCHAR(250) NULL);
                CREATE TABLE IF NOT EXISTS fuelu2_pull_log (
                    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, log_datetime DATETIME NOT NULL, order_no INT NOT NULL,
                    remote_order_id VARCHAR(45) NULL, supplier_code VARCHAR(45) NULL, order_status INT NULL,
                    fill_liters DECIMAL(12,3) NULL, unit_price DECIMAL(12,4) NULL, total_amount DECIMAL(14,2) NULL,
                    invoice_number VARCHAR(30) NULL, outcome VARCHAR(30) NOT NULL, message VARCHAR(500) NULL);");
            _schemaInitializedDbs[dbKey] = true;
        }

        /// <summary>
        /// Trims the address and its trailing slashes and adds https:// when no scheme is given; a
        /// blank address becomes the configured FuelU 2.0 address.
        /// </summary>
        private string NormalizeBaseUrl(string? rawUrl)
        {
            var url = (rawUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(url)) return DefaultBaseUrl;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            return url.TrimEnd('/');
        }

        /// <summary>
        /// The login is the account number or the user name, whichever holds an e-mail address
        /// (the account number first); without one, the first that is not blank.
        /// </summary>
        private static string PickLoginEmail(string? accountNo, string? username)
        {
            var account = (accountNo ?? string.Empty).Trim();
            var user = (username ?? string.Empty).Trim();
            if (account.Contains('@')) return account;
            if (user.Contains('@')) return user;
            return !string.IsNullOrWhiteSpace(account) ? account : user;
        }

        /// <summary>A request that accepts JSON and carries the session token as a bearer token.</summary>
        private static HttpRequestMessage CreateHttpRequest(HttpMethod method, string url, string? token)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            return request;
        }

        /// <summary>
        /// Writes a row to fuelu2_api_errors on the given connection; a failure to log is only
        /// written to the application log.
        /// </summary>
        private async Task LogApiErrorSafeAsync(IDbConnection connection, string endpoint, string httpMethod, int? statusCode,
            string errorCode, string errorMessage, string? requestPayload, string? responsePayload, string? userCode)
        {
            try
            {
                await connection.ExecuteAsync(@"
                    INSERT INTO fuelu2_api_errors (logdatetime, endpoint, httpmethod, statuscode, errorcode, errormessage, requestpayload, responsepayload, usercode)
                    VALUES (NOW(), @Endpoint, @HttpMethod, @StatusCode, @ErrorCode, @ErrorMessage, @RequestPayload, @ResponsePayload, @UserCode)",
                    new
                    {
                        Endpoint = endpoint ?? "",
                        HttpMethod = httpMethod ?? "",
                        StatusCode = statusCode,
                        ErrorCode = errorCode ?? "",
                        ErrorMessage = errorMessage ?? "",
                        RequestPayload = requestPayload,
                        ResponsePayload = responsePayload,
                        UserCode = userCode ?? "SYSTEM"
                    });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not log a FuelU 2.0 API error for {Endpoint}", endpoint);
            }
        }
    }
}
