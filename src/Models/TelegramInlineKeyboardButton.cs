using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>A button of a bot inline keyboard: it either opens Url or sends CallbackData back.</summary>
    public class TelegramInlineKeyboardButton
    {
        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;

        [JsonPropertyName("callback_data")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? CallbackData { get; set; }

        [JsonPropertyName("url")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Url { get; set; }
    }
}
