/*
 * Holds the settings for reaching an external service: a base address, a key and secret pair, a
 * mapped sub-code, a connection mode and a target database, all settable and defaulting to empty
 * strings.
 */
namespace Talnomex.Dashboard.Backend.Services
{
    using System.Collections.Concurrent;
    using System.Net.Http.Json;
    using System.Security.Cryptography;
    using System.Text.Json;
    using Dapper;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Options;
    using QRCoder;
    using Talnomex.Dashboard.Backend.Config;
    using Talnomex.Dashboard.Backend.Database;
    using Talnomex.Dashboard.Backend.Models;

    public class JalroDexCredentialInfo
    {
        public string BaseUrl { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string ApiSecret { get; set; } = string.Empty;
        public string MappedSubCode { get; set; } = string.Empty;
        /// <summary>
        /// The mode is the only property with a non-empty default, so an instance that never sets
        /// it reports "REST_API".
        /// </summary>
        public string ConnectionMode { get; set; } = "REST_API";
        public string TargetDatabase { get; set; } = string.Empty;
    }
}
