using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>A chat message as the bot API sends it: text, a photo, a document or a shared contact.</summary>
    public class TelegramMessage
    {
        [JsonPropertyName("message_id")]
        public long MessageId { get; set; }

        [JsonPropertyName("from")]
        public TelegramUser? From { get; set; }

        [JsonPropertyName("chat")]
        public TelegramChat Chat { get; set; } = new();

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("caption")]
        public string? Caption { get; set; }

        [JsonPropertyName("photo")]
        public List<TelegramPhotoSize>? Photo { get; set; }

        [JsonPropertyName("document")]
        public TelegramDocument? Document { get; set; }

        [JsonPropertyName("contact")]
        public TelegramContact? Contact { get; set; }
    }
}
