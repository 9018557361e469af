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
    }
}
