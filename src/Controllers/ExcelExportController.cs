/*
 * Exposes an HTTP API under api/excelexport with three jobs: turning posted headers and rows into
 * a downloadable spreadsheet, reading and saving a user's export field configuration per system,
 * and parsing an uploaded fuel import file. Each action checks its input and then hands all the
 * work to the injected report service. That service reference is the controller's only state.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public class ReportRequestDto
{
    public string Title { get; set; } = "Export Report";
    public List<string> Headers { get; set; } = new();
    public List<List<object>> Rows { get; set; } = new();
    public string Format { get; set; } = "xlsx";
}

public class ExportFieldsRequestDto
{
    public int SystemCode { get; set; }
    /// <summary>
    /// Applies only when the JSON omits UserCode, while a blank value sent explicitly is still
    /// rejected by SaveExportFields.
    /// </summary>
    public string UserCode { get; set; } = "SYSTEM";
    public string DebCode { get; set; } = "";
    public List<ExcelExportConfigDto> Fields { get; set; } = new();
}

[ApiController]
[Route("api/excelexport")]
public class ExcelExportController : ControllerBase
{
    private readonly IFlexCelReportService _flexCelReportService;

    public ExcelExportController(IFlexCelReportService flexCelReportService)
    {
        _flexCelReportService = flexCelReportService;
    }

    [HttpPost("generate")]
    public async Task<IActionResult> GenerateReport([FromBody] ReportRequestDto request)
    {
        // Only headers are checked, so an empty Rows list passes and produces a header-only
        // report.
        if (request == null || request.Headers.Count == 0)
        {
            return BadRequest(new { error = "Headers and rows are required." });
        }

        var result = await _flexCelReportService.GenerateExcelReportAsync(
            request.Title,
            request.Headers,
            request.Rows,
            request.Format
        );

        // A result marked successful but carrying no bytes is treated as a failure, and the whole
        // result object becomes the 400 body.
        if (result.Success && result.FileBytes != null)
        {
            return File(result.FileBytes, result.ContentType, result.FileName);
        }

        return BadRequest(result);
    }

    [HttpGet("fields")]
    public async Task<IActionResult> GetExportFields([FromQuery] string userCode, [FromQuery] int systemCode, [FromQuery] string debCode = "")
    {
        if (string.IsNullOrWhiteSpace(userCode))
        {
            return BadRequest(new { error = "userCode is required." });
        }

        var fields = await _flexCelReportService.GetExportFieldsAsync(userCode, systemCode, debCode);
        return Ok(fields);
    }

    [HttpPost("fields")]
    public async Task<IActionResult> SaveExportFields([FromBody] ExportFieldsRequestDto request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.UserCode))
        {
            return BadRequest(new { error = "UserCode is required." });
        }

        var success = await _flexCelReportService.SaveExportFieldsAsync(request.UserCode, request.SystemCode, request.Fields, request.DebCode);
        // The message is the same whatever the service returns, so clients must read the success
        // flag.
        return Ok(new { success, message = "Export field configuration saved successfully." });
    }

    [HttpPost("import-fuel")]
    public async Task<IActionResult> ImportFuelFile([FromForm] IFormFile? file, [FromQuery] string provider = "GENERIC")
    {
        // Falls back to the first uploaded form file when nothing binds to the parameter named
        // file, for example when the client uses another field name.
        var targetFile = file ?? (Request.HasFormContentType && Request.Form.Files.Count > 0 ? Request.Form.Files[0] : null);
        
        if (targetFile == null || targetFile.Length == 0)
        {
            return BadRequest(new { error = "No import file provided." });
        }

        // The whole upload is buffered in memory so the service receives a plain byte array.
        using var ms = new MemoryStream();
        await targetFile.CopyToAsync(ms);
        var fileBytes = ms.ToArray();

        var importResult = await _flexCelReportService.ParseFuelImportFileAsync(fileBytes, targetFile.FileName, provider);
        return Ok(importResult);
    }
}
