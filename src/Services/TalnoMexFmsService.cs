using Dapper;
using MySqlConnector;
using System.Data.Common;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// TalnoMex ST-FMS API istemcisi — inter-company sipariş push'u.
    /// </summary>
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        private readonly HttpClient _httpClient;
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IApiErrorLogger? _apiErrorLogger;
        private readonly ITelegramBotService? _telegramBotService;
        private readonly ITfnService? _tfnService;
        private readonly IServiceProvider? _serviceProvider;

        /// <summary>
        /// Only the HTTP client and connection factory are required; the logger, bot, TFN and
        /// service provider may be null.
        /// </summary>
        public TalnoMexFmsService(
            HttpClient httpClient,
            DbConnectionFactory dbConnectionFactory,
            IApiErrorLogger? apiErrorLogger = null,
            ITelegramBotService? telegramBotService = null,
            ITfnService? tfnService = null,
            IServiceProvider? serviceProvider = null)
        {
            _httpClient = httpClient;
            _dbConnectionFactory = dbConnectionFactory;
            _apiErrorLogger = apiErrorLogger;
            _telegramBotService = telegramBotService;
            _tfnService = tfnService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Push an outbound inter-company order to ST-FMS.
        /// Returns the created remote order number (ST-FMS OrdID) on success.
        /// </summary>
        /// <param name="order">STIC_INTERCOMPANY_ORDERS</param>
        /// <param name="depot">Depot with ST-FMS connection (Dsn* fields)</param>
        public Task<JalroDexPushResult> PushInterCompanyOrderAsync(dynamic order, dynamic depot)
            => PushInterCompanyOrderInternalAsync(order, depot, sourceDatabase: null, hopDepth: 0);

        /// <summary>
        /// Cancel an inter-company order on ST-FMS.
        /// </summary>
        public Task<bool> CancelInterCompanyOrderAsync(int localOrderNo, string remoteOrderNo, dynamic depot)
            => CancelInterCompanyOrderInternalAsync(localOrderNo, remoteOrderNo, depot, sourceDatabase: null, hopDepth: 0);

        /// <summary>
        /// Register a vehicle (cari) in ST-FMS.
        /// Sends a VehicleList XML to the remote server.
        /// </summary>
        public async Task<JalroDexPushResult> RegisterVehicleAsync(JalroDexVehicleRegistrationDto vehicle, dynamic depot)
        {
            // Every failure path returns a result with Success false and a description instead of
            // throwing.
            try
            {
                if (depot == null)
                    return new JalroDexPushResult { Success = false, ErrorDescription = "Depot bilgisi bulunamadı." };

                string? configStr = depot.Configuration;
                if (string.IsNullOrWhiteSpace(configStr))
                    return new JalroDexPushResult { Success = false, ErrorDescription = "ST-FMS bağlantı bilgisi (Configuration) boş." };

                JsonElement config;
                // Invalid JSON ends the call with a failed result rather than an exception.
                try { config = JsonDocument.Parse(configStr).RootElement; }
                catch (Exception ex)
                {
                    return new JalroDexPushResult { Success = false, ErrorDescription = $"ST-FMS Configuration parse hatası: {ex.Message}" };
                }

                // 1 & 2. İŞLEM: ÖNCE GENEL LOGIN YAP, SONRA KASADAR SEÇ
                string kasaDetailsXml = await LoginAsync(config); 
                await LoginDepotAsync(config); 
                
                // Host, Port, GraphQL.ApiKey and Session are required; a missing property throws
                // and is reported through the outer catch.
                var graphql = new GraphQlService(_httpClient, config.GetProperty("Host").GetString()!.Trim(), config.GetProperty("Port").GetInt32());
                var apiKey = config.GetProperty("GraphQL").GetProperty("ApiKey").GetString()?.Trim() ?? "";
                var sessionId = config.GetProperty("Session").GetProperty("SessionId").GetString() ?? "";
                var headerXml = config.GetProperty("Session").GetProperty("HeaderXml").GetString() ?? "";
                
                string? cookie = null;
                // Cookie is optional in the session; when absent the request is sent without one.
                if (config.GetProperty("Session").TryGetProperty("Cookie", out var c))
                    cookie = c.GetString();

                int requestedStm = 0;
                // Missing DsnStocksMovement leaves the requested key at 0.
                if (depot.DsnStocksMovement != null) requestedStm = (int)depot.DsnStocksMovement;

                // 3. İŞLEM: YENİ CARİ (VEHICLE) EKLE
                var (payload, terminalInfo) = TalnoMexXmlPayloadFactory.BuildVehicleRegistrationPayload(vehicle, headerXml, kasaDetailsXml, requestedStm);
                var (gqlCode, gqlMsg) = await graphql.ExecuteApiKeyAsync("PACKAGE_ST_FnVHANDLER_PostVehicleList", apiKey, payload, sessionId, cookie);
                
                // Any nonzero GraphQL code is a failure; code and message are returned for
                // display.
                if (gqlCode != 0)
                {
                    return new JalroDexPushResult { 
                        Success = false, 
                        ErrorDescription = $"Araç kaydı gönderilemedi: Code={gqlCode}, Msg={gqlMsg}" 
                    };
                }

                return new JalroDexPushResult { Success = true };
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a failed result, so this method does not throw to
                // callers.
                return new JalroDexPushResult { Success = false, ErrorDescription = $"Araç kaydı exceptionı: {ex.Message}" };
            }
        }

        /// <summary>
        /// Get list of remote depots connected to the ST-FMS host.
        /// </summary>
        public async Task<List<JalroDexRemoteDepotDto>> GetRemoteDepotsAsync(dynamic depot)
        {
            try
            {
                if (depot == null)
                    return new List<JalroDexRemoteDepotDto>();

                string? configStr = depot.Configuration;
                if (string.IsNullOrWhiteSpace(configStr))
                    return new List<JalroDexRemoteDepotDto>();

                JsonElement config;
                try { config = JsonDocument.Parse(configStr).RootElement; }
                catch (Exception ex)
                {
                    // Unlike vehicle registration, this throw is caught below and ends as an empty
                    // list.
                    throw new Exception($"ST-FMS Configuration parse hatası: {ex.Message}", ex);
                }

                // ÖNCE GENEL LOGIN
                string kasaDetailsXml = await LoginAsync(config);
                await LoginDepotAsync(config);
                
                var graphql = new GraphQlService(_httpClient, config.GetProperty("Host").GetString()!.Trim(), config.GetProperty("Port").GetInt32());
                var apiKey = config.GetProperty("GraphQL").GetProperty("ApiKey").GetString()?.Trim() ?? "";
                var sessionId = config.GetProperty("Session").GetProperty("SessionId").GetString() ?? "";
                var headerXml = config.GetProperty("Session").GetProperty("HeaderXml").GetString() ?? "";
                
                // Cookie'yi session'dan al
                string? cookie = null;
                if (config.GetProperty("Session").TryGetProperty("Cookie", out var c))
                    cookie = c.GetString();

                int requestedStm = 0;
                if (depot.DsnStocksMovement != null) requestedStm = (int)depot.DsnStocksMovement;

                // GetDepotInfo query with minimal parameters
                var getDepotReq = $"<DRIVER_INFO><HWPARAMS KEY=\"{requestedStm}\" DEBUGKEY=\"42889\" /></DRIVER_INFO>";
                // Backslashes are escaped before quotes so the quote escapes added next are not
                // doubled; the result is placed inside a double-quoted GraphQL string literal.
                var escapedDepotReq = getDepotReq.Replace("\\", "\\\\").Replace("\"", "\\\"");
                string query = "query MyQuery { PACKAGE_ST_FnVHANDLER_GetDepotInfo(Req: \"" + escapedDepotReq + "\") { Code Msg Res } }";

                // Simple request endpoint
                var simpleReqResult = await graphql.ExecuteSimpleRequestAsync(apiKey, query, sessionId, cookie);
                
                string xml = string.Empty;
                // Only a non-empty GetDepotInfo array whose first item has Code 0 yields XML; any
                // other shape leaves xml empty and falls through to the second endpoint.
                if (simpleReqResult != null && simpleReqResult.RootElement.TryGetProperty("PACKAGE_ST_FnVHANDLER_GetDepotInfo", out var pkgArray) && pkgArray.GetArrayLength() > 0)
                {
                    var firstItem = pkgArray[0];
                    if (firstItem.TryGetProperty("Code", out var code) && code.GetInt32() == 0)
                    {
                        if (firstItem.TryGetProperty("Res", out var res))
                            xml = res.GetString() ?? string.Empty;
                    }
                }
                
                // Fallback: Regular GraphQL request endpoint
                if (string.IsNullOrWhiteSpace(xml))
                {
                    // The fallback sends the unescaped request because it is passed as a payload
                    // argument rather than spliced into query text.
                    var result = await graphql.ExecuteApiKeyAsync("PACKAGE_ST_FnVHANDLER_GetDepotInfo", apiKey, getDepotReq, sessionId, cookie);
                    xml = result.msg; // Res response stored in msg field for queries
                }

                var depots = TalnoMexXmlResponseParser.ParseRemoteDepotsResponse(xml);
                return depots.Select(d => new JalroDexRemoteDepotDto
                {
                    DsaDepot = d.DsaDepot,
                    RemoteDbName = d.DsaMachineName,
                    JalroDexDepotId = int.TryParse(d.JalroDexHostSqlDepotId, out var depotId) ? depotId : (int?)null
                }).ToList();
            }
            catch
            {
                return new List<JalroDexRemoteDepotDto>();
            }
        }

    }
}
