/*
 * Declares spreadsheet export from headers and rows, per-user saved export field lists keyed by
 * system code and debCode, and parsing of uploaded fuel import files.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IFlexCelReportService
    {
        /// <summary>
        /// The format defaults to xlsx.
        /// </summary>
        Task<ReportExportResult> GenerateExcelReportAsync(string title, IEnumerable<string> headers, IEnumerable<IEnumerable<object>> rows, string format = "xlsx");
        Task<IEnumerable<ExcelExportConfigDto>> GetExportFieldsAsync(string userCode, int systemCode, string debCode = "");
        Task<bool> SaveExportFieldsAsync(string userCode, int systemCode, IEnumerable<ExcelExportConfigDto> fields, string debCode = "");
        /// <summary>
        /// The provider format defaults to GENERIC.
        /// </summary>
        Task<IEnumerable<FuelImportRowDto>> ParseFuelImportFileAsync(byte[] fileBytes, string fileName, string providerFormat = "GENERIC");
    }
}
