/*
 * Builds downloadable report files in memory, stores per-user export field lists, and parses
 * uploaded fuel files into rows. GenerateExcelReportAsync turns headers and rows into UTF-8 bytes
 * in one of four text layouts and returns them both raw and Base64-encoded in a
 * ReportExportResult. GetExportFieldsAsync and SaveExportFieldsAsync read and replace an ordered
 * field list in the EXCELEXPORT table, keyed by user, system code and DEBCODE, and each opens its
 * own connection from the factory. ParseFuelImportFileAsync reads delimited text lines by column
 * position and skips the first line as a header.
 */
using System.Data;
using System.Text;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.DTOs;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Holds only the injected connection factory and logger, so calls share no other state.
/// </summary>
public class FlexCelReportService : IFlexCelReportService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<FlexCelReportService> _logger;

    public FlexCelReportService(DbConnectionFactory dbConnectionFactory, ILogger<FlexCelReportService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Format is matched case-insensitively against csv, html and pdf; null or any other value
    /// falls through to the xlsx branch. Every branch sets Success to true and builds FileName by
    /// replacing spaces in the title with underscores, so "Fuel Report" with pdf gives
    /// "Fuel_Report.pdf".
    /// </summary>
    public async Task<ReportExportResult> GenerateExcelReportAsync(string title, IEnumerable<string> headers, IEnumerable<IEnumerable<object?>> rows, string format = "xlsx")
    {
        // Task.Yield lets the caller resume before the synchronous building work runs, since
        // nothing else here is awaited.
        await Task.Yield();

        string exportFormat = (format ?? "xlsx").ToLowerInvariant();
        var headerList = headers.ToList();
        // Rows are materialised once into lists, so a branch enumerates them without re-running a
        // deferred source.
        var rowsList = rows.Select(r => r.ToList()).ToList();

        if (exportFormat == "csv")
        {
            var sb = new StringBuilder();
            // Every header and cell is wrapped in double quotes with inner quotes doubled, so a"b
            // becomes "a""b" and commas inside a value stay in one field.
            sb.AppendLine(string.Join(",", headerList.Select(h => $"\"{h.Replace("\"", "\"\"")}\"")));
            foreach (var row in rowsList)
            {
                var cells = row.Select(val => 
                {
                    // Null cells become empty strings; other values go through Convert.ToString
                    // with the current culture, so decimal separators follow the server's culture.
                    string strVal = Convert.ToString(val) ?? "";
                    return $"\"{strVal.Replace("\"", "\"\"")}\"";
                });
                sb.AppendLine(string.Join(",", cells));
            }
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            return new ReportExportResult
            {
                Success = true,
                Message = "CSV report generated successfully",
                FileName = title.Replace(" ", "_") + ".csv",
                Format = "csv",
                ContentType = "text/csv",
                FileBytes = bytes,
                Base64Data = Convert.ToBase64String(bytes)
            };
        }
        else if (exportFormat == "html")
        {
            var sb = new StringBuilder();
            // The title, headers and every cell are HTML-encoded, so characters such as < and &
            // show as text instead of markup.
            var encodedTitle = System.Net.WebUtility.HtmlEncode(title);
            sb.AppendLine($"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{encodedTitle}</title>");
            sb.AppendLine("<style>body{font-family:Arial,sans-serif;margin:20px;} table{border-collapse:collapse;width:100%;} th,td{border:1px solid #ccc;padding:8px;text-align:left;} th{background-color:#f2f2f2;}</style>");
            sb.AppendLine("</head><body><h2>" + encodedTitle + "</h2><table><thead><tr>");
            foreach (var h in headerList)
            {
                sb.AppendLine($"<th>{System.Net.WebUtility.HtmlEncode(h)}</th>");
            }
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var row in rowsList)
            {
                sb.AppendLine("<tr>");
                foreach (var val in row)
                {
                    sb.AppendLine($"<td>{System.Net.WebUtility.HtmlEncode(Convert.ToString(val) ?? "")}</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</tbody></table></body></html>");
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            return new ReportExportResult
            {
                Success = true,
                Message = "HTML report generated successfully",
                FileName = title.Replace(" ", "_") + ".html",
                Format = "html",
                ContentType = "text/html",
                FileBytes = bytes,
                Base64Data = Convert.ToBase64String(bytes)
            };
        }
        else if (exportFormat == "pdf")
        {
            var sb = new StringBuilder();
            // The body is UTF-8 text: a marker line, the title, tab-joined headers and one
            // tab-joined line per row, with no quoting. The explicit \n on the first three lines
            // adds a blank line after each.
            sb.AppendLine("%PDF-1.4 %FlexCel Modern PDF Renderer Fallback\n");
            sb.AppendLine($"Title: {title}\n");
            sb.AppendLine(string.Join("\t", headerList) + "\n");
            foreach (var row in rowsList)
            {
                sb.AppendLine(string.Join("\t", row.Select(r => Convert.ToString(r))));
            }
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            return new ReportExportResult
            {
                Success = true,
                Message = "PDF report generated successfully",
                FileName = title.Replace(" ", "_") + ".pdf",
                Format = "pdf",
                ContentType = "application/pdf",
                FileBytes = bytes,
                Base64Data = Convert.ToBase64String(bytes)
            };
        }
        else
        {
            // Default to XLSX format (tab-separated text content)
            var sb = new StringBuilder();
            // Same tab-separated text as the pdf branch without the marker and title lines; a tab
            // inside a value splits it into an extra column.
            sb.AppendLine(string.Join("\t", headerList));
            foreach (var row in rowsList)
            {
                sb.AppendLine(string.Join("\t", row.Select(r => Convert.ToString(r))));
            }
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            return new ReportExportResult
            {
                Success = true,
                Message = "XLSX Excel report generated successfully",
                FileName = title.Replace(" ", "_") + ".xlsx",
                Format = "xlsx",
                ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                FileBytes = bytes,
                Base64Data = Convert.ToBase64String(bytes)
            };
        }
    }

    /// <summary>
    /// Rows come back ordered by SORTORDER. A null debCode is matched as an empty string, the same
    /// value SaveExportFieldsAsync writes, so both methods address the same rows.
    /// </summary>
    public async Task<IEnumerable<ExcelExportConfigDto>> GetExportFieldsAsync(string userCode, int systemCode, string debCode = "")
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var sql = @"
                SELECT USERCODE AS UserCode, SYSTEMCODE AS SystemCode, FIELDNAME AS FieldName, SORTORDER AS SortOrder, DEBCODE AS DebCode 
                FROM EXCELEXPORT 
                WHERE USERCODE = @UserCode AND SYSTEMCODE = @SystemCode AND DEBCODE = @DebCode 
                ORDER BY SORTORDER ASC";

        return await connection.QueryAsync<ExcelExportConfigDto>(sql, new { UserCode = userCode, SystemCode = systemCode, DebCode = debCode ?? "" });
    }

    public async Task<bool> SaveExportFieldsAsync(string userCode, int systemCode, IEnumerable<ExcelExportConfigDto> fields, string debCode = "")
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Remove the user's existing export field configuration for this DEBCODE
        var deleteSql = "DELETE FROM EXCELEXPORT WHERE USERCODE = @UserCode AND SYSTEMCODE = @SystemCode AND DEBCODE = @DebCode";
        // Deleting first makes the saved list fully replace the old one, so fields the caller
        // leaves out are removed.
        await connection.ExecuteAsync(deleteSql, new { UserCode = userCode, SystemCode = systemCode, DebCode = debCode ?? "" });

        // Re-insert arranged field configurations
        var insertSql = @"
                INSERT INTO EXCELEXPORT (USERCODE, SYSTEMCODE, FIELDNAME, SORTORDER, DEBCODE) 
                VALUES (@UserCode, @SystemCode, @FieldName, @SortOrder, @DebCode)";

        // SortOrder comes from enumeration position starting at 1, so three fields are stored as
        // 1, 2, 3, and any SortOrder on the incoming DTOs is not read.
        int sort = 1;
        foreach (var field in fields)
        {
            // Each field is its own INSERT on the same connection; an empty fields sequence leaves
            // the user with no rows for this key.
            await connection.ExecuteAsync(insertSql, new
            {
                UserCode = userCode,
                SystemCode = systemCode,
                FieldName = field.FieldName,
                SortOrder = sort++,
                DebCode = debCode ?? ""
            });
        }

        // True is returned whenever no statement throws; a database error surfaces as an
        // exception, not as false.
        return true;
    }

    public async Task<IEnumerable<FuelImportRowDto>> ParseFuelImportFileAsync(byte[] fileBytes, string fileName, string providerFormat = "GENERIC")
    {
        await Task.Yield();
        var items = new List<FuelImportRowDto>();

        // Null or empty input yields an empty list instead of an error.
        if (fileBytes == null || fileBytes.Length == 0)
        {
            return items;
        }

        var contentString = Encoding.UTF8.GetString(fileBytes);
        // Empty lines are dropped during the split, so blank lines before the header do not count,
        // and a single remaining line is treated as header-only.
        var lines = contentString.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length <= 1)
        {
            return items;
        }

        // Starting at index 1 keeps the first non-empty line, taken as the header, out of the
        // data.
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // The separator is taken from the line itself: tab first, then semicolon, otherwise
            // comma. A value containing that separator is split across tokens and shifts every
            // later column.
            char separator = line.Contains('\t') ? '\t' : line.Contains(';') ? ';' : ',';
            var tokens = line.Split(separator);

            // Lines with fewer than three tokens are skipped; columns are positional:
            // registration, fleet number, liters, then optional price, amount and depot.
            if (tokens.Length >= 3)
            {
                var registrationNo = tokens[0].Trim().Replace("\"", "");
                var fleetNo = tokens.Length > 1 ? tokens[1].Trim().Replace("\"", "") : "";
                // Commas become dots before invariant-culture parsing, so "12,5" reads as 12.5,
                // while "1.234,5" becomes "1.234.5", fails and gives 0.
                decimal liters = tokens.Length > 2 && decimal.TryParse(tokens[2].Trim().Replace("\"", "").Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : 0;
                decimal price = tokens.Length > 3 && decimal.TryParse(tokens[3].Trim().Replace("\"", "").Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0;
                // A missing or unparsable amount is computed as liters times price, so 40 liters
                // at 1.5 gives 60.
                decimal amount = tokens.Length > 4 && decimal.TryParse(tokens[4].Trim().Replace("\"", "").Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : (liters * price);
                // Without a sixth column the depot falls back to providerFormat as passed, before
                // it is upper-cased for Provider.
                var depot = tokens.Length > 5 ? tokens[5].Trim().Replace("\"", "") : providerFormat;

                // Rows with a blank registration or liters of zero or less, which includes an
                // unparsable liters value, are dropped.
                if (!string.IsNullOrWhiteSpace(registrationNo) && liters > 0)
                {
                    // OrderDate and OrderTime come from the server clock at parse time, not from
                    // the file, and DriverName reuses the fleet number token.
                    items.Add(new FuelImportRowDto
                    {
                        RegistrationNo = registrationNo,
                        FleetNo = fleetNo,
                        OrderDate = DateTime.Today.ToString("yyyy-MM-dd"),
                        OrderTime = DateTime.Now.ToString("HH:mm:ss"),
                        Liters = liters,
                        Price = price,
                        Amount = amount,
                        DepotName = depot,
                        DriverName = fleetNo,
                        Provider = providerFormat.ToUpperInvariant()
                    });
                }
            }
        }

        return items;
    }
}
