/*
 * ASP.NET Core API controller, reachable under two route prefixes, that serves lookup data for
 * financial transaction total reports. Static helpers turn transaction type codes (trimmed and
 * upper-cased) into display names, categories and document types, and turn yyyymm period numbers
 * into readable labels. GetAvailableSystems opens a connection from the injected factory, reads
 * every row of systemtypes with Dapper, and maps each row into a SystemOptionDto. Database errors
 * are caught and returned as HTTP 500 with the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/financialtransactiontotals")]
    [Route("api/management-reports/financial-transaction-totals")]
    public partial class FinancialTransactionTotalsController : ControllerBase
    {
        /// <summary>
        /// Factory injected by the constructor; each request creates and disposes its own
        /// connection from it.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public FinancialTransactionTotalsController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        private static string GetTranTypeName(string code)
        {
            // Codes are matched after trimming and upper-casing, so " di " gives "Customer
            // Invoices". The fallback embeds the raw, untrimmed code, so null gives "Transaction
            // Type ()".
            return (code ?? "").Trim().ToUpperInvariant() switch
            {
                "DI" => "Customer Invoices",
                "DC" => "Customer Credit Notes",
                "DD" => "Customer Debit Notes",
                "DE" => "Customer Payments",
                "DZ" => "Customer Discounts",
                "CI" => "Supplier Invoices (Expenses)",
                "CC" => "Supplier Credit Notes",
                "CD" => "Supplier Debit Notes",
                "CE" => "Supplier Payments (Expenses)",
                "CZ" => "Supplier Discounts",
                "DR" => "Customer Receipts",
                "CR" => "Supplier Remittances",
                "GRN" => "Goods Received Note",
                "GL" => "General Ledger Journal",
                _ => "Transaction Type (" + code + ")"
            };
        }

        private static string GetTranCategory(string code)
        {
            var normalized = (code ?? "").Trim().ToUpperInvariant();
            // Only the first letter decides the category, so "DR" is a customer code and "CR" is a
            // supplier code, while "GRN" and "GL" fall to the general bucket.
            if (normalized.StartsWith("D")) return "Customers (Debtors)";
            if (normalized.StartsWith("C")) return "Expenses / Suppliers (Creditors)";
            return "General / Other";
        }

        private static string GetDocType(string code)
        {
            var normalized = (code ?? "").Trim().ToUpperInvariant();
            // The ten listed codes get exact names. Any other code falls back on its first letter:
            // "DR" gives "Customer Transaction", and an empty or null code gives "Other".
            return normalized switch
            {
                "DI" => "Customer Invoice",
                "DC" => "Customer Credit Note",
                "DD" => "Customer Debit Note",
                "DE" => "Customer Payment",
                "DZ" => "Customer Discount",
                "CI" => "Supplier Invoice (Expense)",
                "CC" => "Supplier Credit Note",
                "CD" => "Supplier Debit Note",
                "CE" => "Supplier Payment",
                "CZ" => "Supplier Discount",
                _ => normalized.StartsWith("D") ? "Customer Transaction"
                    : normalized.StartsWith("C") ? "Supplier / Expense"
                    : "Other"
            };
        }

        private static string FormatPeriodLabel(int period)
        {
            // Values outside 190000–210000 (years 1900–2100 in yyyymm form) are returned as plain
            // numbers.
            if (period < 190000 || period > 210000) return period.ToString();

            var year = period / 100;
            var month = period % 100;
            if (month >= 1 && month <= 12)
            {
                var date = new DateTime(year, month, 1);
                // For example, 202403 splits into year 2024 and month 3, giving "2024/03 - March
                // 2024 (202403)" under an English culture. A month of 13 skips this branch and
                // returns the bare number.
                return $"{year}/{month:D2} - {date:MMMM yyyy} ({period})";
            }

            return period.ToString();
        }

        [HttpGet("available-systems")]
        public async Task<IActionResult> GetAvailableSystems(
            [FromQuery] int? period = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Opens the connection only when the factory returns one that is not already open.
                if (connection.State != ConnectionState.Open) connection.Open();

                var query = @"
                    SELECT 
                        s.SYSTEMNO AS SystemNo,
                        COALESCE(s.DESCRIPTION, 'UNASSIGNED') AS Description,
                        COALESCE(s.SYSTEMSECTION, '') AS SystemSection,
                        0 AS TransactionCount
                    FROM systemtypes s
                    ORDER BY s.SYSTEMNO ASC";

                // Rows come back as dynamic objects whose properties are named by the SQL aliases.
                var raw = (await connection.QueryAsync(query)).ToList();
                // Convert calls accept whatever numeric type the driver returns. The explicit
                // string casts give the dynamic results a concrete type.
                var systems = raw.Select(r => new SystemOptionDto
                {
                    SystemNo = Convert.ToInt32(r.SystemNo),
                    Description = (string)(Convert.ToString(r.Description) ?? ""),
                    SystemSection = (string)(Convert.ToString(r.SystemSection) ?? ""),
                    TransactionCount = Convert.ToInt32(r.TransactionCount)
                }).ToList();

                return Ok(systems);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FinancialTransactionTotals] GetAvailableSystems error: {ex.Message}");
                // The exception message goes into the 500 response body, and the same text is
                // logged to the console.
                return StatusCode(500, new { error = "Failed to load available systems: " + ex.Message });
            }
        }

    }
}
