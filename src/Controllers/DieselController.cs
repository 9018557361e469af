/*
 * Holds the services a diesel API controller depends on, plus helpers that work out which token
 * and environment to use for Melnezo orders placed for a depot. The token is looked up in order:
 * the depot record first, then an apiserverschild row for the supplier code, then a
 * supplierapiaccessinfo row, then the shared apiservers row with apino 5. Each stored value goes
 * through a decrypt step that falls back to the raw text. The environment comes from the depot and
 * defaults to LIVE, but the apiservers URL can force it to TEST. Every database lookup swallows
 * its own failure, so the result is built from whichever sources answered.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class DieselController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IMelnezoService _melnezoService;
        private readonly ITfnService _tfnService;
        private readonly ITalnoMexFmsService _talnoMexFmsService;
        private readonly IBbsoftService _bbsoftService;
        private readonly IDepotFlowService _depotFlowService;
        private readonly IFuelU2Service _fuelU2Service;
        private readonly IRpsService _rpsService;
        private readonly ITungstenService _tungstenService;
        private readonly IDieselNotificationService _dieselNotificationService;
        private readonly ITelegramBotService _telegramBotService;
        private readonly IGeminiDocumentExtractionService _geminiService;
        private readonly IDieselInvoicingService _dieselInvoicingService;
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// The last four parameters default to null, so those four fields can hold null when the
        /// container does not supply them.
        /// </summary>
        public DieselController(
            DbConnectionFactory dbConnectionFactory,
            IMelnezoService melnezoService,
            ITfnService tfnService,
            ITalnoMexFmsService talnoMexFmsService,
            IBbsoftService bbsoftService,
            IDepotFlowService depotFlowService,
            IFuelU2Service fuelU2Service,
            IRpsService rpsService,
            ITungstenService tungstenService,
            IDieselNotificationService dieselNotificationService,
            ITelegramBotService? telegramBotService = null,
            IGeminiDocumentExtractionService? geminiService = null,
            IDieselInvoicingService? dieselInvoicingService = null,
            IHttpClientFactory? httpClientFactory = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _melnezoService = melnezoService;
            _tfnService = tfnService;
            _talnoMexFmsService = talnoMexFmsService;
            _bbsoftService = bbsoftService;
            _depotFlowService = depotFlowService;
            _fuelU2Service = fuelU2Service;
            _rpsService = rpsService;
            _tungstenService = tungstenService;
            _dieselNotificationService = dieselNotificationService;
            _telegramBotService = telegramBotService;
            _geminiService = geminiService;
            _dieselInvoicingService = dieselInvoicingService;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Returns the first candidate that is not null or whitespace, trimmed, or an empty string
        /// if there is none; for example (null, "  ", " abc ") gives "abc". This lets a call list
        /// values in fallback order.
        /// </summary>
        private static string FirstNonEmptyValue(params string?[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate.Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Null becomes an empty string, and the value is trimmed before it is cut; " abcdef " with
        /// maxLen 3 gives "abc".
        /// </summary>
        private static string TruncateValue(string? value, int maxLen)
        {
            var v = (value ?? string.Empty).Trim();
            return v.Length <= maxLen ? v : v[..maxLen];
        }

        /// <summary>
        /// If decryption throws or returns blank, the trimmed input is returned unchanged, so
        /// values stored as plain text still work. Null or blank input gives an empty string.
        /// </summary>
        private static string DecryptCredentialSafe(string? raw)
        {
            var value = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            try
            {
                var dec = CryptoHelper.Decrypt(value);
                return !string.IsNullOrWhiteSpace(dec) ? dec.Trim() : value;
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Matches the key case-insensitively against a dictionary-shaped row, such as a dynamic
        /// Dapper row. It returns an empty string when the object is not a dictionary, the key is
        /// absent, or the value is null.
        /// </summary>
        private static string GetDepotProp(object depot, string name)
        {
            if (depot is IDictionary<string, object?> dict)
            {
                foreach (var kv in dict)
                {
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                    {
                        return kv.Value.ToString()!.Trim();
                    }
                }
            }
            return string.Empty;
        }

        private async Task<(string token, string env)> ResolveMelnezoOrderCredentialsAsync(
            System.Data.IDbConnection conn, object depot, string orderCreCode)
        {
            // The token starts as the depot's own stored value, decrypted where possible.
            var token = DecryptCredentialSafe(GetDepotProp(depot, "melnezotoken"));
            // The environment falls back to LIVE and is upper-cased, so "live" becomes "LIVE".
            var env = FirstNonEmptyValue(
                GetDepotProp(depot, "melnezoenvironment"),
                "LIVE").ToUpperInvariant();
            // The supplier code prefers the depot's xfuelssuppliers value and falls back to the
            // order's code. It is the lookup key for both credential tables below.
            var suppCode = FirstNonEmptyValue(
                GetDepotProp(depot, "xfuelssuppliers"),
                orderCreCode);

            // The tables are searched only when the depot has no token and there is a supplier
            // code to search by.
            if (string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(suppCode))
            {
                try
                {
                    var row = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 5 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = suppCode });
                    if (row is IDictionary<string, object?> d)
                    {
                        // Columns are tried in this order, and the first one that yields a
                        // non-blank token after decryption wins.
                        foreach (var key in new[] { "apikey", "apipassword", "apiaccountno", "token" })
                        {
                            if (d.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            {
                                token = DecryptCredentialSafe(v.ToString());
                                if (!string.IsNullOrWhiteSpace(token)) break;
                            }
                        }
                    }
                }
                catch { }

                // The second table is consulted only if the first gave no token.
                if (string.IsNullOrWhiteSpace(token))
                {
                    try
                    {
                        var row = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 5 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;", new { SubCode = suppCode });
                        if (row is IDictionary<string, object?> d)
                        {
                            foreach (var key in new[] { "apikey", "ApiKey", "token", "password" })
                            {
                                if (d.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                                {
                                    token = DecryptCredentialSafe(v.ToString());
                                    if (!string.IsNullOrWhiteSpace(token)) break;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // This row is read even when a token is already known, because its URL also decides
            // the environment.
            try
            {
                var srv = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT apikey, apipassword, apiurl FROM apiservers WHERE apino = 5 LIMIT 1;");
                if (srv != null)
                {
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        // This is the last token fallback: apikey is tried first, then
                        // apipassword.
                        token = FirstNonEmptyValue(
                            DecryptCredentialSafe(Convert.ToString(srv.apikey ?? "")),
                            DecryptCredentialSafe(Convert.ToString(srv.apipassword ?? "")));
                    }
                    string url = Convert.ToString(srv.apiurl ?? "").Trim();
                    // Any of these substrings anywhere in the URL sets TEST and overrides a LIVE
                    // value taken from the depot. Because "qa" is a plain substring match, it can
                    // also match inside unrelated words.
                    if (url.Contains("otrsup", StringComparison.OrdinalIgnoreCase) ||
                        url.Contains("test", StringComparison.OrdinalIgnoreCase) ||
                        url.Contains("qa", StringComparison.OrdinalIgnoreCase))
                    {
                        env = "TEST";
                    }
                }
            }
            catch { }

            // The token may still be empty. The environment is the depot's value, LIVE, or TEST.
            return (token, env);
        }
    }
}
