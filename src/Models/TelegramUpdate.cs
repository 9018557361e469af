using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>One update that the bot API posts to the webhook: a message or a button press.</summary>
    public class TelegramUpdate
    {
        [JsonPropertyName("update_id")]
        public long UpdateId { get; set; }

        [JsonPropertyName("message")]
        public TelegramMessage? Message { get; set; }

        [JsonPropertyName("callback_query")]
        public TelegramCallbackQuery? CallbackQuery { get; set; }
    }
}
