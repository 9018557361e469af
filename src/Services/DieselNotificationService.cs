using MySqlConnector;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.DTOs.MBSFC;
using Talnomex.Dashboard.Backend.Models.DTOs.PushOverIot;
using SendMessageWhatsAppSmsDieselReqDto = Talnomex.Dashboard.Backend.Models.DTOs.MBSFC.SendMessageWhatsAppSmsDieselReqDto;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Service untuk manage notifikasi diesel
    /// </summary>
    public partial class DieselNotificationService : IDieselNotificationService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IWhatsAppGatewayService _whatsAppGatewayService;
        private readonly ISmsGatewayService _smsGatewayService;
        private readonly IQrCodeService _qrCodeService;
        private readonly ILogger<DieselNotificationService> _logger;
        /// <summary>
        /// Nullable because the bot channel is optional; null here means no bot notifications can
        /// be sent.
        /// </summary>
        private readonly ITelegramBotService? _telegramBotService;

        /// <summary>
        /// telegramBotService defaults to null so the service still builds when no bot service is
        /// registered.
        /// </summary>
        public DieselNotificationService(
            DbConnectionFactory dbConnectionFactory,
            IWhatsAppGatewayService whatsAppGatewayService,
            ISmsGatewayService smsGatewayService,
            IQrCodeService qrCodeService,
            ILogger<DieselNotificationService> logger,
            ITelegramBotService? telegramBotService = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _whatsAppGatewayService = whatsAppGatewayService;
            _smsGatewayService = smsGatewayService;
            _qrCodeService = qrCodeService;
            _logger = logger;
            _telegramBotService = telegramBotService;
        }

        /// <summary>
        /// Returns the first argument whose string form is not blank after trimming, e.g. (null, "
        /// ", " A12 ") gives "A12". Null entries become "" rather than throwing. With no arguments
        /// or all blank, the result is string.Empty, never null.
        /// </summary>
        private static string FirstNonEmptyOrderVal(params object?[] values)
        {
            foreach (var v in values)
            {
                var s = Convert.ToString(v ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }

            return string.Empty;
        }
    }
}
