using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// A driver registered on the TFN account; the cellphone is as TFN stored it.
/// </summary>
public class TfnDriverDto
{
    [JsonPropertyName("Cellphone")]
    public string Cellphone { get; set; } = string.Empty;
}
