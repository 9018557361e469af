using System.Globalization;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Formatting helpers of the outbound order push (PushMelnezoOrderAsync): the bearer key, the
/// remote order reference and the logged request text.
/// </summary>
internal static class RemotePushFormatter
{
    public static string NormalizeApiKey(string? rawApiKey)
    {
        var key = (rawApiKey ?? "").Trim();
        return key.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? key.Substring(7).Trim() : key;
    }

    public static string BuildRemoteOrderNumber(int orderNo) => orderNo.ToString(CultureInfo.InvariantCulture);

    public static string EscapeJsonForDisplay(string json) => (json ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
}
