using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Builds a report PDF and returns the bytes together with the report name and a file name.
    /// </summary>
    public interface IAutoReportPdfService
    {
        Task<(byte[] pdfBytes, string reportName, string fileName)> GenerateReportPdfAsync(int reportSystemId, string companyCode);
    }
}
