namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Generates QR code images (PNG/Base64) from a payload string.</summary>
public interface IQrCodeService
{
    /// <summary>Renders the payload as a QR code PNG and returns the raw bytes.</summary>
    byte[] GenerateQrCodePng(string payload, int pixelsPerModule = 10);

    /// <summary>Renders the payload as a QR code PNG and returns it as a Base64 string.</summary>
    string GenerateQrCodeBase64(string payload, int pixelsPerModule = 10);
}
