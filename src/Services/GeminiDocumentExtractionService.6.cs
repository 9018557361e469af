namespace Talnomex.Dashboard.Backend.Services
{
    public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
    {
    }
}
