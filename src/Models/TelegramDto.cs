/*
 * Data shapes for pairing staff with a Telegram chat, and for reading Telegram Bot API file and
 * inline-keyboard JSON. The snake_case wire names are mapped onto C# properties with
 * JsonPropertyName.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    public class TelegramUserStaffDto
    {
        public string SlnCode { get; set; } = string.Empty;
        public string SlnName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string CellNumber { get; set; } = string.Empty;
        /// <summary>
        /// IsPaired treats both null and zero as unpaired, so a stored chat id of zero still
        /// reports the staff member as not paired.
        /// </summary>
        public long? TelegramChatId { get; set; }
        public string? TelegramUsername { get; set; }
        public DateTime? TelegramPairedAt { get; set; }

        // Calculated property
        public bool IsPaired => TelegramChatId.HasValue && TelegramChatId.Value != 0;

        public string DeepLinkUrl { get; set; } = string.Empty;
    }

    public class TelegramPairUserRequest
    {
        public long ChatId { get; set; }
        public string? Username { get; set; }
    }

    public class TelegramFile
    {
        [JsonPropertyName("file_id")]
        public string FileId { get; set; } = string.Empty;

        [JsonPropertyName("file_path")]
        public string? FilePath { get; set; }

        [JsonPropertyName("file_size")]
        public long? FileSize { get; set; }
    }

    public class TelegramInlineKeyboardMarkup
    {
        /// <summary>
        /// The outer list holds the keyboard's rows and each inner list holds the buttons in one
        /// row, matching the Bot API's array-of-arrays layout.
        /// </summary>
        [JsonPropertyName("inline_keyboard")]
        public List<List<TelegramInlineKeyboardButton>> InlineKeyboard { get; set; } = new();
    }
}
