/*
 * Produces the customer age analysis PDF for the current month. It queries three customer
 * categories (general, diesel and maintenance) against one shared set of periods and merges the
 * rows into one list. It drops rows whose balance due, audited balance and unallocated amount all
 * lie within 0.01 of zero, keeping negative amounts. It hands the sorted rows to the shared PDF
 * builder.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Data;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class AutoReportPdfService : IAutoReportPdfService
    {
        /// <summary>
        /// Returns the PDF bytes built by BuildAgeAnalysisQuestPdf and reads all data through the
        /// given open connection.
        /// </summary>
        private async Task<byte[]> GenerateCustomerAgeAnalysisPdfAsync(
            IDbConnection conn,
            string orgName,
            string orgReg,
            string orgVat,
            string orgTel,
            string orgEmail,
            string reportTitle)
        {
            // Today's date on the server's clock fixes the reporting month.
            var now = DateTime.Today;
            // Encodes the period as year times 100 plus month, so month 7 yields a value ending in
            // 07.
            int targetPeriod = now.Year * 100 + now.Month;

            // Period mapping: p0 current, p1 to p6 prior periods
            int p0 = targetPeriod;
            // These six earlier periods go unchanged to every category query, so all three
            // categories age against the same months.
            int p1 = GetPriorPeriod(targetPeriod, 1);
            int p2 = GetPriorPeriod(targetPeriod, 2);
            int p3 = GetPriorPeriod(targetPeriod, 3);
            int p4 = GetPriorPeriod(targetPeriod, 4);
            int p5 = GetPriorPeriod(targetPeriod, 5);
            int p6 = GetPriorPeriod(targetPeriod, 6);

            // Collects the rows of all three categories before filtering.
            var allRows = new List<AgeAnalysisLineItem>();

            // --- 1. CUSTOMERS ---
            var genRows = await QueryCustomerCategoryAgingAsync(
                conn,
                0,
                "a.SystemType IN (1,4,6)",
                "u.SystemType IN (1,4,6)",
                "c.deb_code",
                "Customers",
                p0, p1, p2, p3, p4, p5, p6
            );
            allRows.AddRange(genRows);

            // --- 2. DIESEL CUSTOMERS ---
            var dieselRows = await QueryCustomerCategoryAgingAsync(
                conn,
                1,
                "a.SystemType = 2",
                "u.SystemType = 2",
                "(SELECT s.Crnumber FROM subgeneralinfo s WHERE s.DieselLinkAccount = c.deb_Code LIMIT 1)",
                "Diesel",
                p0, p1, p2, p3, p4, p5, p6
            );
            allRows.AddRange(dieselRows);

            // --- 3. MAINTENANCE CUSTOMERS ---
            var maintRows = await QueryCustomerCategoryAgingAsync(
                conn,
                2,
                "a.SystemType >= 3",
                "u.SystemType >= 3",
                "(SELECT s.Crnumber FROM subgeneralinfo s WHERE s.MaintenanceLinkAccount = c.Deb_Code LIMIT 1)",
                "Maintenance",
                p0, p1, p2, p3, p4, p5, p6
            );
            allRows.AddRange(maintRows);

            // Keep rows with a balance due, an audited balance or an unallocated amount
            var reportRows = allRows
                .Where(r => Math.Abs(r.NetBalanceDue) > 0.01m || 
                            Math.Abs(r.TotalAuditedBalance) > 0.01m || 
                            Math.Abs(r.UnallocatedAmount) > 0.01m)
                .OrderBy(r => r.CategoryId)
                .ThenBy(r => r.AccountCode)
                .ToList();

            // Category ids 0, 1 and 2 make the rows group as customers, then diesel, then
            // maintenance, each sorted by account code.
            return BuildAgeAnalysisQuestPdf(
                orgName,
                orgReg,
                orgVat,
                orgTel,
                orgEmail,
                "CUSTOMER AGE ANALYSIS REPORT",
                "Official Accounts Receivable Aging Schedule & Customer Type Subtotals",
                FormatPeriodLabel(targetPeriod),
                "Customer Name",
                reportRows
            );
        }
    }
}
