using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Builds a report PDF and returns the bytes together with a file name and content type.
    /// </summary>
    public interface IAutoReportPdfService
    {
        Task<(byte[] PdfBytes, string FileName, string ContentType)> GenerateReportPdfAsync(int reportSystemId, string companyCode);
    }
}
