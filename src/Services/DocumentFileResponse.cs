namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Outcome of storing or fetching one document of the document store (IFtpDocumentStoreService):
/// the file itself when it was found or stored, and a message either way.
/// </summary>
public class DocumentFileResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public byte[]? FileBytes { get; set; }
    public string? Base64Data { get; set; }
}
