/*
 * Builds one report section's matrix from a dictionary of per-row aggregates. Four fixed fleet
 * rows are looked up by key, each is split into a client column and a supplier column of counts
 * and amounts, and all four are then combined into a total row. A missing key gives a null row, so
 * its metrics are whatever ToInt and ToDec return for null.
 */
using Talnomex.Dashboard.Backend.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ProvisionsReportController : ControllerBase
    {
        private static ProvisionsSectionMatrixDto BuildMatrixFromDict(
            string sectionKey, string sectionName, string description,
            Dictionary<string, object> dict,
            bool ownFleetHasRevenue = true)
        {
            var rows = new List<ProvisionsMatrixRowDto>();
            // Each tuple holds the row key, label, fleet type, current flag and dictionary key,
            // and this array's order sets the output row order.
            var rowTypes = new[]
            {
                ("OWN_CURRENT",     "OWN FLEET - CURRENT",     "Own Fleet",  true,  "OWN_CURRENT"),
                ("OWN_NOT_CURRENT", "OWN FLEET - NOT CURRENT", "Own Fleet",  false, "OWN_NOT_CURRENT"),
                ("SUB_CURRENT",     "SUBS FLEET - CURRENT",    "Subs Fleet", true,  "SUB_CURRENT"),
                ("SUB_NOT_CURRENT", "SUBS FLEET - NOT CURRENT","Subs Fleet", false, "SUB_NOT_CURRENT"),
            };

            foreach (var (rowKey, rowLabel, fleetType, isCurrent, dictKey) in rowTypes)
            {
                // Being dynamic, the row's properties are resolved at run time, so an object
                // lacking a property such as CliInvCount fails only when read.
                dynamic row = dict.ContainsKey(dictKey) ? dict[dictKey] : null;
                bool isOwn = rowKey.StartsWith("OWN_");
                // Cons does not sell — only suppliers data
                var clients = (isOwn && !ownFleetHasRevenue)
                    ? new ProvisionsColumnMetricsDto()
                    : new ProvisionsColumnMetricsDto
                    {
                        InvoicedCount  = ToInt(row?.CliInvCount),
                        InvoicedAmount = ToDec(row?.CliInvAmt) + ToDec(row?.CliCnAmt),
                        CreditNotesCount  = ToInt(row?.CliCnCount),
                        CreditNotesAmount = ToDec(row?.CliCnAmt),
                        ProvisionCount  = ToInt(row?.CliProvCount),
                        ProvisionAmount = ToDec(row?.CliProvAmt)
                    };
                // Supplier metrics are filled even when own-fleet client metrics are blanked. The
                // invoiced amount adds the credit-note amount to the invoice amount, so 1000 and
                // 200 give 1200.
                var suppliers = new ProvisionsColumnMetricsDto
                {
                    InvoicedCount  = ToInt(row?.SupInvCount),
                    InvoicedAmount = ToDec(row?.SupInvAmt) + ToDec(row?.SupCnAmt),
                    CreditNotesCount  = ToInt(row?.SupCnCount),
                    CreditNotesAmount = ToDec(row?.SupCnAmt),
                    ProvisionCount  = ToInt(row?.SupProvCount),
                    ProvisionAmount = ToDec(row?.SupProvAmt)
                };
                rows.Add(new ProvisionsMatrixRowDto
                {
                    RowKey = rowKey, RowLabel = rowLabel, FleetType = fleetType, IsCurrent = isCurrent,
                    Clients = clients, Suppliers = suppliers
                });
            }

            // The total's label upper-cases the section key, so "fuel" gives "FUEL TOTAL", and it
            // combines all four rows.
            var totalRow = CombineRows(
                "TOTAL", sectionKey.ToUpper() + " TOTAL", "All", true,
                rows.ToArray());
            return new ProvisionsSectionMatrixDto
            {
                SectionKey  = sectionKey,
                SectionName = sectionName,
                Description = description,
                Rows        = rows,
                TotalRow    = totalRow
            };
        }
    }
}
