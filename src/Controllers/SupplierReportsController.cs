/*
 * Serves supplier report endpoints under two route prefixes, with database connections and
 * configuration supplied through the constructor. The static helpers do four jobs: they turn
 * integer periods in yyyymm form into labels and step them back by months, map transaction type
 * codes and numeric subtypes to display names, and turn an account code into a lookup list. None
 * of the helpers uses instance state.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.Dtos;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/reports/suppliers")]
    [Route("api/supplier-reports")]
    public partial class SupplierReportsController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IConfiguration _config;

        public SupplierReportsController(DbConnectionFactory dbConnectionFactory, IConfiguration config)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _config = config;
        }

        private static string FormatPeriodLabel(int period)
        {
            // Values outside this range are not treated as yyyymm and come back as the plain
            // number, as do months outside 1 to 12 below.
            if (period < 190000 || period > 210000)
                return period.ToString();

            var year = period / 100;
            var month = period % 100;
            if (month < 1 || month > 12)
                return period.ToString();

            var date = new DateTime(year, month, 1);
            // For 202403 this gives "2024/03 - March 2024 (202403)", with the month name in the
            // current culture.
            return $"{year}/{month:D2} - {date:MMMM yyyy} ({period})";
        }

        private static string GetDocTypeName(string code)
        {
            // Null becomes empty, and codes are trimmed and upper-cased, so " ci" matches "CI".
            // Unmatched codes keep their normalised form in the fallback label, so an empty code
            // yields "Transaction ()".
            var c = (code ?? "").Trim().ToUpperInvariant();
            return c switch
            {
                "CI" => "Supplier Invoice",
                "CC" => "Supplier Credit Note",
                "CD" => "Supplier Debit Note",
                "CE" => "Supplier Payment",
                "CP" => "Supplier Payment",
                "CR" => "Supplier Remittance",
                "CJ" => "Creditors Journal",
                "CZ" => "Supplier Settlement Discount",
                "CB" => "Supplier Bad Debt / Write-Off",
                "DB" => "Bad Debt Write-Off",
                "DZ" => "Settlement Discount",
                _ => c.StartsWith("C") ? $"Supplier Tran ({c})" : $"Transaction ({c})"
            };
        }

        private static string ResolveSubTypeName(int subtype)
        {
            // Unlisted subtypes fall back to a label such as "Type #7".
            return subtype switch
            {
                0 => "Sub-Contractor",
                2 => "Maintenance Supplier",
                1 => "Diesel Supplier",
                3 => "AI - Assessor",
                4 => "Commodity Supplier",
                _ => $"Type #{subtype}",
            };
        }

        private static int GetPriorPeriod(int currentPeriod, int monthsBack)
        {
            if (currentPeriod >= 190000 && currentPeriod <= 210000)
            {
                var year = currentPeriod / 100;
                var month = currentPeriod % 100;
                if (month >= 1 && month <= 12)
                {
                    // AddMonths carries across year boundaries, so 202402 stepped back three
                    // months gives 202311.
                    var dt = new DateTime(year, month, 1).AddMonths(-monthsBack);
                    return (dt.Year * 100) + dt.Month;
                }
            }
            // Non-yyyymm periods are stepped back by plain subtraction.
            return currentPeriod - monthsBack;
        }
        private static List<string> GetAccountAliases(string accountCode)
        {
            var aliases = new List<string>();
            // Null, empty or whitespace codes yield an empty list; otherwise the list holds just
            // the trimmed code.
            if (string.IsNullOrWhiteSpace(accountCode))
                return aliases;

            var normalized = accountCode.Trim();
            aliases.Add(normalized);
            return aliases;
        }
    }
}
