/*
 * Returns the first argument, in order, whose trimmed string form is not blank, and an empty
 * string when none qualifies.
 */
using Talnomex.Dashboard.Backend.Configuration;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Repositories;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
namespace Talnomex.Dashboard.Backend.Services;
public partial class TelegramBotService : ITelegramBotService
{
    private static string FirstNonEmptyOrderVal(params object?[] values)
    {
        foreach (var raw in values)
        {
            // Null entries become empty and are skipped, so (null, "  ", 42) yields "42".
            var s = Convert.ToString(raw ?? "")?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(s))
            {
                continue;
            }

            return s;
        }

        return string.Empty;
    }
}
