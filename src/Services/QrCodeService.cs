/*
 * Renders text as a QR code with medium error correction, returned either as PNG bytes or as a PNG
 * data URI. Blank payloads are replaced by a fixed default text, and pixelsPerModule sets the
 * pixel size of each module.
 */
using QRCoder;
using Talnomex.Dashboard.Backend.Services.Interfaces;

namespace Talnomex.Dashboard.Backend.Services;

public class QrCodeService : IQrCodeService
{
    public byte[] GenerateQrCodePng(string payload, int pixelsPerModule = 10)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            payload = "TALNOMEX DIESEL ORDER";
        }

        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);

        var pngCode = new PngByteQRCode(qrCodeData);
        return pngCode.GetGraphic(pixelsPerModule);
    }

    public string GenerateQrCodeBase64(string payload, int pixelsPerModule = 10)
    {
        var imageBytes = GenerateQrCodePng(payload, pixelsPerModule);
        return $"data:image/png;base64,{Convert.ToBase64String(imageBytes)}";
    }
}
