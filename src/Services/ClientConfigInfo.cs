/*
 * Plain data holder for one client's fields, with no behavior of its own.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Utils;

namespace Talnomex.Dashboard.Backend.Services
{
    public class ClientConfigInfo
    {
        /// <summary>
        /// Each string property starts as empty text rather than null, so an unset value reads as
        /// empty.
        /// </summary>
        public string DEB_CODE { get; set; } = string.Empty;
        public string DEB_NAME { get; set; } = string.Empty;
        public string CLIENTLINKED { get; set; } = string.Empty;
        public string senddocauto { get; set; } = string.Empty;
        public string serverip { get; set; } = string.Empty;
        /// <summary>
        /// serverport is the only nullable member, so an unset port stays null instead of zero.
        /// </summary>
        public int? serverport { get; set; }
        public string serveruser { get; set; } = string.Empty;
        public string serverpassword { get; set; } = string.Empty;
        public string serveraccount { get; set; } = string.Empty;
        public string serversystem { get; set; } = string.Empty;
        public string webdbserver { get; set; } = string.Empty;
    }
}
