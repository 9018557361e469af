using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>A bot API user: the sender of a message or button press, or the bot itself (getMe).</summary>
    public class TelegramUser
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("first_name")]
        public string? FirstName { get; set; }

        [JsonPropertyName("last_name")]
        public string? LastName { get; set; }
    }
}
