/*
 * Carries one WhatsApp message with recipient, text and order context. The QR code may come as
 * bytes, Base64 text or a URL; all three are optional, and nothing requires exactly one.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class WhatsAppSendRequest
{
    public string RecipientPhone { get; set; } = "";
    public string RecipientName { get; set; } = "";
    public string MessageText { get; set; } = "";
    public byte[]? QrCodeBytes { get; set; }
    public string? QrCodeBase64 { get; set; }
    public string? QrCodeUrl { get; set; }
    public int OrderNo { get; set; }
    public string DepotName { get; set; } = "";
    public string VehicleReg { get; set; } = "";
}
