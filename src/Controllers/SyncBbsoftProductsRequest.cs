/*
 * Request body carrying an optional API key and base URL.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

public class SyncBbsoftProductsRequest
{
    public string? ApiKey { get; set; }

    public string? BaseUrl { get; set; }
}
