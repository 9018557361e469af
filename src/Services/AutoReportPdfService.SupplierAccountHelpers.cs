/*
 * Supplies two static helpers to the PDF report service: one turns a supplier account code into a
 * list of match aliases, the other maps a supplier subtype number to a display label.
 */
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Configuration;
using Talnomex.Dashboard.Backend.Models.AI;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Extensions.Options;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class AutoReportPdfService : IAutoReportPdfService
    {
        /// <summary>
        /// Returns the trimmed account code as the alias to match chart Account_Code against.
        /// </summary>
        private static List<string> GetSupplierAccountAliases(string? accountCode)
        {
            var list = new List<string>();
            // A null, empty or whitespace-only code yields an empty list rather than null, so
            // callers get nothing to match and need no null check.
            if (string.IsNullOrWhiteSpace(accountCode))
                return list;
            var c = accountCode.Trim();
            list.Add(c);
            return list;
        }

        /// <summary>
        /// Unknown subtypes fall back to a numbered label, so 7 gives "Type #7" and no value
        /// throws.
        /// </summary>
        private static string ResolveSupplierSubTypeName(int subtype) =>
            subtype switch
            {   
                0 => "Sub-Contractor",
                1 => "Diesel Supplier",
                2 => "Maintenance Supplier",
                3 => "AI - Assessor",
                4 =>"Commodity Supplier",
                _=> $"Type #{subtype}"
            };
    }
}
