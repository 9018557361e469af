using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// A TFN depot (fuel supplier site) with the products it sells, as TFN sends it.
/// </summary>
public class TfnDepotDto
{
    [JsonPropertyName("Number")]
    public int Number { get; set; }

    [JsonPropertyName("Title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("Products")]
    public List<TfnDepotProductDto> Products { get; set; } = new List<TfnDepotProductDto>();
}
