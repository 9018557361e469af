namespace Talnomex.Dashboard.Backend.Services;

/// <summary>A row of one of the outside-API error tables (bbsoft_api_errors, tfn_api_errors, ...).</summary>
public class ApiErrorLogDto
{
    public long AutoNo { get; set; }
    public DateTime? LogDateTime { get; set; }
    public string? Endpoint { get; set; }
    public string? HttpMethod { get; set; }
    public int? StatusCode { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? RequestPayload { get; set; }
    public string? ResponsePayload { get; set; }
    public string? UserCode { get; set; }
}
