/*
 * Declares dispatch of an order notification plus test WhatsApp and SMS sends, each with an
 * optional company database name.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IDieselNotificationService
    {
        /// <summary>
        /// The company database defaults to null and force to false.
        /// </summary>
        Task<NotificationDispatchResult> SendOrderNotificationAsync(int orderNo, string? companyDb = null, bool force = false);
        Task<NotificationDispatchResult> SendTestWhatsAppAsync(string testPhone, string testMessage, string? companyDb = null);
        Task<NotificationDispatchResult> SendTestSmsAsync(string testPhone, string testMessage, string? companyDb = null);
    }
}
