using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// The OAuth bearer token the TFN token endpoint hands back; ExpiresIn is in seconds.
/// </summary>
public class TfnTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = "Bearer";

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}
