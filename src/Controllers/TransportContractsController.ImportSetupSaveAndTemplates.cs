/*
 * Serves HTTP endpoints that manage per-contract Excel import mappings stored in the
 * contracts_importsetup table, along with several DTO shapes used by the contracts controller.
 * Saving and copying both run delete-then-insert inside one transaction, so a contract's mapping
 * rows are replaced as a whole or left untouched. A successful save or copy is then written to the
 * audit service. Read-only endpoints list the contracts that already have a mapping, for use as
 * copy sources, and list the loadcons column names a mapping can target, each with fallbacks when
 * the main query fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        public partial class TransportContractDto
        {
            public int ContractNo { get; set; }
            public int ClientLinkContract { get; set; }
            public int? CommoditiesNo { get; set; }
            public decimal Distance { get; set; }
            public string? Notes { get; set; }

            public int PaymentType { get; set; }
            public int PaymentTerms { get; set; }
            public int Slots { get; set; }
            public int Cutoff1 { get; set; }
            public int Cutoff2 { get; set; }
            public int CutoffPeriod1 { get; set; }
            public int CutoffPeriod2 { get; set; }
            public int VarianceType { get; set; }

            public int InvoiceTemplateNo { get; set; }
            public int DeliveryNoteTemplateNo { get; set; }
            public int TripSheetTemplateNo { get; set; }

            public DateTime? EffectiveDate { get; set; }
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
            public decimal DedPrice { get; set; }
            public decimal SpePrice { get; set; }
            public decimal KmsPrice { get; set; }
            public decimal TollPrice { get; set; }

            public int? LoadCountryNo { get; set; }
            public int? LoadProvinceNo { get; set; }
            public int? LoadCityNo { get; set; }
            public int? LoadingNo { get; set; }

            public int? OffloadCountryNo { get; set; }
            public int? OffloadProvinceNo { get; set; }
            public int? OffloadCityNo { get; set; }
            public int? OffloadingNo { get; set; }
        }

        /// <summary>
        /// Price snapshot for a contract, with six price components; unless set, EndDate is
        /// 9999-12-31 and Confirmed is true.
        /// </summary>
        public class ContractPriceHistoryDto
        {
            public int AutoNo { get; set; }
            public int ContractNo { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; } = new DateTime(9999, 12, 31);
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
            public decimal DedPrice { get; set; }
            public decimal SpePrice { get; set; }
            public decimal KmsPrice { get; set; }
            public decimal TollPrice { get; set; }
            public bool Confirmed { get; set; } = true;
        }

        /// <summary>
        /// Line-level pricing shape; LineNo starts at 1 and the text fields start empty rather than
        /// null, so callers can serialise or trim them without null checks.
        /// </summary>
        public class ContractLineDto
        {
            public int AutoNo { get; set; }
            public int ContractNo { get; set; }
            public int LineNo { get; set; } = 1;
            public string LineName { get; set; } = string.Empty;
            public string LoadingPoint { get; set; } = string.Empty;
            public string OffloadingPoint { get; set; } = string.Empty;
            public decimal DistanceKm { get; set; }
            public decimal KmsPrice { get; set; }
            public decimal TollPrice { get; set; }
            public string Commodity { get; set; } = string.Empty;
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
            public decimal DedPrice { get; set; }
            public decimal SpePrice { get; set; }
        }

        [HttpPost("{contractNo:int}/import-setup")]
        public async Task<IActionResult> SaveImportSetup(int contractNo, [FromBody] SaveImportSetupRequest request)
        {
            if (request == null)
            {
                return BadRequest("Invalid request payload.");
            }

            // A positive ContractNo in the body takes precedence over the route value: route 5
            // with body 0 targets 5, route 5 with body 12 targets 12.
            int targetContractNo = request.ContractNo > 0 ? request.ContractNo : contractNo;

            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();

            // Delete and inserts share this transaction, so an insert failure rolls back the
            // delete too and the previous mapping survives.
            using var transaction = connection.BeginTransaction();
            try
            {
                // 1. Delete existing import setup for this contract
                var deleteSql = "DELETE FROM contracts_importsetup WHERE CONTRACTNO = @ContractNo;";
                await connection.ExecuteAsync(deleteSql, new { ContractNo = targetContractNo }, transaction);

                // 2. Insert new mapping configurations
                if (request.Mappings != null && request.Mappings.Count > 0)
                {
                    var insertSql = @"
                        INSERT INTO contracts_importsetup 
                        (CONTRACTNO, SORTORDER, COLNO, FIELDNAME, FIELDTYPE, FORMATDISPLAY, IMPORTTYPEREC)
                        VALUES 
                        (@ContractNo, @SortOrder, @ColNo, @FieldName, @FieldType, @FormatDisplay, 1);";

                    // sortOrder only advances when a row is inserted, so skipped mappings leave no
                    // gaps: mappings [valid, blank field, valid] get SORTORDER 1 and 2.
                    int sortOrder = 1;
                    foreach (var mapping in request.Mappings)
                    {
                        // A mapping needs both a target loadcons field and a spreadsheet column;
                        // rows missing either are dropped silently rather than failing the
                        // request.
                        if (string.IsNullOrWhiteSpace(mapping.LoadconsField) || string.IsNullOrWhiteSpace(mapping.ExcelColumn))
                        {
                            continue;
                        }

                        // The spreadsheet column reference is turned into the numeric COLNO stored
                        // with the row.
                        int colNo = ExcelColumnToColNo(mapping.ExcelColumn);

                        // FieldType and ExcelHeader are optional; null becomes an empty string,
                        // and the header text is stored in FORMATDISPLAY. IMPORTTYPEREC is fixed
                        // at 1 in the insert text.
                        await connection.ExecuteAsync(insertSql, new
                        {
                            ContractNo = targetContractNo,
                            SortOrder = sortOrder++,
                            ColNo = colNo,
                            FieldName = mapping.LoadconsField.Trim(),
                            FieldType = mapping.FieldType?.Trim() ?? "",
                            FormatDisplay = mapping.ExcelHeader?.Trim() ?? ""
                        }, transaction);
                    }
                }

                // Commit happens before auditing, so the saved mapping does not depend on the
                // audit write; the whole request body is logged as the new value.
                transaction.Commit();

                await _auditService.LogAsync(
                    "TransportContractImportSetup",
                    $"{targetContractNo}",
                    "UPDATE",
                    HttpContext,
                    null,
                    request,
                    $"Updated Excel import setup for Contract #{targetContractNo}");

                return Ok(new { Success = true, Message = "Import setup saved successfully." });
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return StatusCode(500, new { Message = "Error saving import setup: " + ex.Message });
            }
        }

        [HttpPost("{contractNo:int}/import-setup/copy")]
        public async Task<IActionResult> CopyImportSetup(int contractNo, [FromBody] CopyImportSetupRequest request)
        {
            if (request == null)
            {
                return BadRequest("Invalid copy request payload.");
            }

            // Same precedence as saving: a positive TargetContractNo in the body wins over the
            // route contract number.
            int targetContractNo = request.TargetContractNo > 0 ? request.TargetContractNo : contractNo;

            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();

            using var transaction = connection.BeginTransaction();
            try
            {
                // 1. Get source import setup items
                var sourceSql = @"
                    SELECT 
                        FIELDNAME AS FieldName, 
                        FIELDTYPE AS FieldType, 
                        COLNO AS ColNo, 
                        SORTORDER AS SortOrder, 
                        FORMATDISPLAY AS FormatDisplay,
                        STARTCOPY AS StartCopy,
                        ENDCOPY AS EndCopy,
                        CHAREND AS CharEnd,
                        IMPORTTYPE AS ImportType,
                        DEB_CODE AS DebCode
                    FROM contracts_importsetup
                    WHERE CONTRACTNO = @SourceContractNo;";

                // Rows come back as dynamic objects, so each column is read by its alias below and
                // may be null.
                var sourceItems = (await connection.QueryAsync(sourceSql, new { SourceContractNo = request.SourceContractNo }, transaction)).ToList();

                // An empty source is rejected before anything is deleted, so the target keeps its
                // current mapping.
                if (sourceItems.Count == 0)
                {
                    return BadRequest(new { Message = $"No import setup found for Source Contract #{request.SourceContractNo} to copy." });
                }

                // 2. Delete current setup for target contract
                var deleteSql = "DELETE FROM contracts_importsetup WHERE CONTRACTNO = @ContractNo;";
                await connection.ExecuteAsync(deleteSql, new { ContractNo = targetContractNo }, transaction);

                // 3. Insert copied records to target contract
                var insertSql = @"
                    INSERT INTO contracts_importsetup 
                    (CONTRACTNO, SORTORDER, COLNO, FIELDNAME, FIELDTYPE, FORMATDISPLAY, STARTCOPY, ENDCOPY, CHAREND, IMPORTTYPE, DEB_CODE, IMPORTTYPEREC)
                    VALUES 
                    (@TargetContractNo, @SortOrder, @ColNo, @FieldName, @FieldType, @FormatDisplay, @StartCopy, @EndCopy, @CharEnd, @ImportType, @DebCode, 1);";

                // Each source row is copied with its original SORTORDER and COLNO; nothing is
                // renumbered.
                foreach (var item in sourceItems)
                {
                    // Null source columns get defaults: 1 for sort order and column, VARCHAR for
                    // the field type, 0 for numeric copy settings, empty string for text.
                    await connection.ExecuteAsync(insertSql, new
                    {
                        TargetContractNo = targetContractNo,
                        SortOrder = item.SortOrder ?? 1,
                        ColNo = item.ColNo ?? 1,
                        FieldName = item.FieldName,
                        FieldType = item.FieldType ?? "VARCHAR",
                        FormatDisplay = item.FormatDisplay ?? "",
                        StartCopy = item.StartCopy ?? 0,
                        EndCopy = item.EndCopy ?? 0,
                        CharEnd = item.CharEnd ?? "",
                        ImportType = item.ImportType ?? 0,
                        DebCode = item.DebCode ?? ""
                    }, transaction);
                }

                transaction.Commit();

                await _auditService.LogAsync(
                    "TransportContractImportSetup",
                    $"{targetContractNo}",
                    "COPY",
                    HttpContext,
                    null,
                    request,
                    $"Copied Excel import setup from Contract #{request.SourceContractNo} to Contract #{targetContractNo}");

                // CopiedCount is the number of source rows read, which equals the number inserted
                // when the loop completes.
                return Ok(new { Success = true, Message = $"Successfully copied format from Contract #{request.SourceContractNo}", CopiedCount = sourceItems.Count });
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return StatusCode(500, new { Message = "Error copying import setup format: " + ex.Message });
            }
        }

        /// <summary>
        /// Summary row for a contract that has import mappings; RouteNo is not selected by either
        /// query here, so it stays 0.
        /// </summary>
        public class ImportSetupTemplateDto
        {
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public int RouteNo { get; set; }
            public int MappingCount { get; set; }
        }

        /// <summary>
        /// Both route spellings map to this one action.
        /// </summary>
        [HttpGet("import-setup-templates")]
        [HttpGet("import-setup/templates")]
        public async Task<IActionResult> GetImportSetupTemplates()
        {
            // The connection is not opened here; Dapper opens a closed connection for the query
            // and closes it afterwards.
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // Group by CONTRACTNO and get count of mappings
                var sql = @"
                    SELECT 
                        s.CONTRACTNO AS ContractNo,
                        COALESCE(NULLIF(TRIM(MAX(c.CONTRACTNAME)), ''), CONCAT('Contract #', s.CONTRACTNO)) AS ContractName,
                        COUNT(s.AUTONO) AS MappingCount
                    FROM contracts_importsetup s
                    LEFT JOIN contracts c ON CAST(s.CONTRACTNO AS CHAR) = CAST(c.CONTRACTNO AS CHAR)
                    WHERE s.CONTRACTNO > 0
                    GROUP BY s.CONTRACTNO
                    ORDER BY ContractName ASC;";

                // Results are ordered by the resolved name, so generated labels sort among real
                // names.
                var templates = (await connection.QueryAsync<ImportSetupTemplateDto>(sql)).ToList();
                return Ok(templates);
            }
            catch (Exception ex)
            {
                // Fallback in case the contracts table does not exist or join fails
                Console.WriteLine("Error in GetImportSetupTemplates: " + ex.Message);
                try
                {
                    // The simpler query avoids the contracts table, reports every MappingCount as
                    // 1 and applies no ordering.
                    var fallbackSql = @"
                        SELECT DISTINCT CONTRACTNO AS ContractNo, CONCAT('Contract #', CONTRACTNO) AS ContractName, 1 AS MappingCount
                        FROM contracts_importsetup
                        WHERE CONTRACTNO > 0;";
                    var templates = (await connection.QueryAsync<ImportSetupTemplateDto>(fallbackSql)).ToList();
                    return Ok(templates);
                }
                catch
                {
                    // If the fallback also fails the client still gets 200 with an empty list, so
                    // this endpoint does not surface database errors.
                    return Ok(new List<ImportSetupTemplateDto>());
                }
            }
        }

        [HttpGet("loadcons-fields")]
        public async Task<IActionResult> GetLoadconsFields()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // Query INFORMATION_SCHEMA to extract column names from loadcons table
                var sql = @"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_NAME = 'loadcons' AND TABLE_SCHEMA = DATABASE()
                    ORDER BY COLUMN_NAME ASC;";

                var fields = await connection.QueryAsync<string>(sql);
                // Names are upper-cased and then deduplicated, so two names that differ only in
                // case appear once.
                var distinctFields = fields.Select(f => f.ToUpper()).Distinct().ToList();

                // An empty result triggers a second read via SHOW COLUMNS.
                if (distinctFields.Count == 0)
                {
                    // If the query returns nothing, read the columns via SHOW COLUMNS
                    var output = await connection.QueryAsync("SHOW COLUMNS FROM loadcons;");
                    // SHOW COLUMNS returns one row per column with its name in the Field column;
                    // the names get the same upper-casing and deduplication and are then sorted.
                    distinctFields = output.Select(c => ((string)c.Field).ToUpper()).Distinct().OrderBy(f => f).ToList();
                }

                return Ok(distinctFields);
            }
            catch (Exception)
            {
                // Default loadcons column set
                var defaultFields = new List<string>
                {
                    "ALLOCATED", "BOOKINGDATE", "BOOKINGTIME", "CINVRATE", "CINVSUBT", "CINVTONS", "CINVTOTAL",
                    "CORDERNO", "COMPLETED", "CONTRACTNO", "CONTROLLER", "DEBCODE", "DOCKETNO", "DRIVER",
                    "FLEETNO", "LOADCONNO", "LOADED", "LOADEDDATE", "LOADGROSS", "LOADINGARRTIME",
                    "LOADINGDEPTIME", "LOADTARE", "LOADWAYBILL", "NOTES", "OFFGROSS", "OFFLOADED",
                    "OFFLOADEDDATE", "OFFLOADINGARRTIME", "OFFLOADINGDEPTIME", "OFFTARE", "OFFLOADWAYBILL",
                    "RECEIVED", "REGNO", "REMARKS", "TOTALKILO", "TRAILERA", "TRAILERB", "kms", "kmstotal"
                };
                return Ok(defaultFields);
            }
        }
    }
}
