/*
 * Plain data holder for a status flag, order identifiers, an Otp value and a message.
 */
using System.Net.Http.Json;
using Dapper;
using Microsoft.Extensions.Options;
using Talnomex.Dashboard.Backend.Configuration;
using Talnomex.Dashboard.Backend.Data;

namespace Talnomex.Dashboard.Backend.Services
{
    public class TdnResponse
    {
        public bool Status { get; set; }
        /// <summary>
        /// Unlike Msg, these three strings have no default and stay null when unset.
        /// </summary>
        public string OrderId { get; set; }
        public string OrderNumber { get; set; }
        public string Otp { get; set; }
        public string Msg { get; set; } = string.Empty;
    }
}
