/*
 * Sums provision metrics field by field and merges report matrix rows, with null-tolerant numeric
 * conversions. CombineRows starts from a new row with the given key and label, then folds each
 * input row's Clients and Suppliers into it through AddMetrics.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ProvisionsReportController : ControllerBase
    {
        /// <summary>
        /// Builds a new DTO and leaves both inputs unchanged; for example, invoiced counts 2 and 3
        /// give 5.
        /// </summary>
        private static ProvisionsColumnMetricsDto AddMetrics(ProvisionsColumnMetricsDto a, ProvisionsColumnMetricsDto b) => new()
        {
            InvoicedCount = a.InvoicedCount + b.InvoicedCount,
            InvoicedAmount = a.InvoicedAmount + b.InvoicedAmount,
            CreditNotesCount = a.CreditNotesCount + b.CreditNotesCount,
            CreditNotesAmount = a.CreditNotesAmount + b.CreditNotesAmount,
            ProvisionCount = a.ProvisionCount + b.ProvisionCount,
            ProvisionAmount = a.ProvisionAmount + b.ProvisionAmount
        };

        /// <summary>
        /// With no rows passed, the result keeps the new row's default Clients and Suppliers.
        /// </summary>
        private static ProvisionsMatrixRowDto CombineRows(string rowKey, string rowLabel, string fleetType, bool isCurrent, params ProvisionsMatrixRowDto[] rows)
        {
            var combined = new ProvisionsMatrixRowDto { RowKey = rowKey, RowLabel = rowLabel, FleetType = fleetType, IsCurrent = isCurrent };
            foreach (var r in rows)
            {
                combined.Clients = AddMetrics(combined.Clients, r.Clients);
                combined.Suppliers = AddMetrics(combined.Suppliers, r.Suppliers);
            }
            return combined;
        }

        /// <summary>
        /// Only null becomes zero; any other value goes through Convert.
        /// </summary>
        private static int ToInt(object? val) => val is null ? 0 : Convert.ToInt32(val);
        private static decimal ToDec(object? val) => val is null ? 0m : Convert.ToDecimal(val);
    }
}
