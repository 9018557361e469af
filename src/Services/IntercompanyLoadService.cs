/*
 * Holds the shared dependencies of an intercompany load service: a database connection factory, an
 * HTTP client, a tax invoice PDF service, load document storage, a logger and an optional process
 * run log. The constructor supplies them once and they are kept in read-only fields. A static
 * helper trims and shortens text.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Email;
using Talnomex.Dashboard.Backend.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly HttpClient _httpClient;
        private readonly ITaxInvoicePdfService _taxInvoicePdfService;
        private readonly ILoadDocumentStorageService _loadDocumentStorage;
        private readonly ILogger<IntercompanyLoadService> _logger;
        /// <summary>
        /// Nullable because the constructor defaults it to null, so any use must check it first.
        /// </summary>
        private readonly IProcessRunLogService? _processRunLogService;

        public IntercompanyLoadService(
            DbConnectionFactory dbConnectionFactory,
            HttpClient httpClient,
            ITaxInvoicePdfService taxInvoicePdfService,
            ILoadDocumentStorageService loadDocumentStorage,
            ILogger<IntercompanyLoadService> logger,
            IProcessRunLogService? processRunLogService = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _httpClient = httpClient;
            _taxInvoicePdfService = taxInvoicePdfService;
            _loadDocumentStorage = loadDocumentStorage;
            _logger = logger;
            _processRunLogService = processRunLogService;
        }

        /// <summary>
        /// Null becomes empty and whitespace is trimmed before the length check, so "  abcdef  "
        /// with maxLen 4 gives "abcd". A negative maxLen makes Substring throw.
        /// </summary>
        private static string Truncate(string? value, int maxLen)
        {
            var v = (value ?? string.Empty).Trim();
            return v.Length <= maxLen ? v : v.Substring(0, maxLen);
        }
    }
}
