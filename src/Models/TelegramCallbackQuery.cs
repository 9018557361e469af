using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>A press of an inline keyboard button: Data holds the button's callback data.</summary>
    public class TelegramCallbackQuery
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("from")]
        public TelegramUser From { get; set; } = new();

        [JsonPropertyName("message")]
        public TelegramMessage? Message { get; set; }

        [JsonPropertyName("data")]
        public string? Data { get; set; }
    }
}
