namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Outcome of one receipt delivery; MessageId and ResponseBody come from the WhatsApp gateway.</summary>
public class ReceiptDeliveryResult
{
    public bool Success { get; set; }
    public string? MessageId { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ResponseBody { get; set; }
}
