/*
 * Reads the spreadsheet import layout stored for a transport contract and returns it, with each
 * stored column number shown as spreadsheet column letters. The two static helpers convert between
 * 1-based column numbers and letter names using bijective base 26. The endpoint opens a
 * connection, loads the rows, and maps each one to a setup DTO.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        /// <summary>
        /// Blank input gives 1, and plain digits are returned unchanged. Letters are read in base
        /// 26, so "AB" gives 1*26+2=28. Other characters are skipped, and a result with no letters
        /// falls back to 1.
        /// </summary>
        private static int ExcelColumnToColNo(string? col)
        {
            if (string.IsNullOrWhiteSpace(col)) return 1;

            col = col.Trim().ToUpper();

            if (int.TryParse(col, out int numeric))
            {
                return numeric;
            }

            int colNo = 0;
            foreach (char c in col)
            {
                if (c >= 'A' && c <= 'Z')
                {
                    colNo = colNo * 26 + (c - 'A' + 1);
                }
            }

            return colNo > 0 ? colNo : 1;
        }

        /// <summary>
        /// Inverse of the letter-to-number conversion; zero or negative input yields "A". Tracing
        /// 28: remainder 27%26=1 gives 'B', then colNo=(28-1)/26=1, remainder 0 gives 'A', so the
        /// result is "AB".
        /// </summary>
        private static string ColNoToExcelColumn(int colNo)
        {
            if (colNo <= 0) return "A";

            string col = "";
            while (colNo > 0)
            {
                int remainder = (colNo - 1) % 26;
                char c = (char)('A' + remainder);
                col = c + col;
                colNo = (colNo - remainder) / 26;
            }

            return col;
        }

        [HttpGet("{contractNo:int}/import-setup")]
        public async Task<IActionResult> GetImportSetup(int contractNo)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // COALESCE defaults keep the Convert calls below from seeing nulls. Rows follow
            // SORTORDER, or COLNO when it is null, and AUTONO breaks ties.
            const string sql = @"
                SELECT 
                    AUTONO AS AutoNo, 
                    CONTRACTNO AS ContractNo, 
                    COALESCE(IMPORTTYPEREC, 1) AS ImportTypeRec, 
                    COALESCE(FIELDNAME, '') AS LoadconsField, 
                    COALESCE(FIELDTYPE, '') AS FieldType,
                    COALESCE(COLNO, 1) AS ColNo, 
                    COALESCE(FORMATDISPLAY, '') AS ExcelHeader
                FROM contracts_importsetup
                WHERE CONTRACTNO = @ContractNo
                ORDER BY COALESCE(SORTORDER, COLNO) ASC, AUTONO ASC;";

            // ใช้ await และเก็บผลลัพธ์ก่อน เพื่อให้เป็นไปตามหลัก Clean Code และรับรองว่า Dapper ได้ประมวลผลแล้ว
            var setupsList = await connection.QueryAsync<dynamic>(sql, new { ContractNo = contractNo });
            var listRaw = setupsList.ToList();

            // A null LoadconsField or ExcelHeader cannot reach the DTO because the query already
            // replaced nulls with empty strings.
            var result = listRaw.Select(item => new ContractImportSetupDto
            {
                AutoNo = (int)Convert.ToInt32(item.AutoNo),
                ContractNo = (int)Convert.ToInt32(item.ContractNo),
                IMPORTTYPEREC = (int)Convert.ToInt32(item.ImportTypeRec),
                LoadconsField = (string?)Convert.ToString(item.LoadconsField),
                FieldType = (string?)Convert.ToString(item.FieldType) ?? "",
                ExcelColumn = ColNoToExcelColumn((int)Convert.ToInt32(item.ColNo)), // แปลง Col No เป็น Excel Column (A, B, C...)
                ExcelHeader = (string?)Convert.ToString(item.ExcelHeader)
            }).ToList();

            return Ok(result);
        }
    }
}
