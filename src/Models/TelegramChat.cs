using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>The chat a message belongs to; its id is where replies are sent.</summary>
    public class TelegramChat
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
    }
}
