/*
 * Builds a landscape A4 PDF report for a reporting-system id and a company scope, and returns the
 * PDF bytes, a display name and a timestamped file name. GenerateReportPdfAsync opens one
 * connection, reads the report description and the organisation's contact details, and works out a
 * company label. Ids 214 and 215 are passed to separate age-analysis generators on that same
 * connection. Every other id loads rows through FetchReportRowsAsync. Those rows drive both the
 * KPI counters in the header and the table body, and each row is sorted into expired, expiring
 * within 30 days or compliant by its DaysRemaining value.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class AutoReportPdfService : IAutoReportPdfService
    {
        public async Task<(byte[] pdfBytes, string reportName, string fileName)> GenerateReportPdfAsync(int reportSystemId, string companyCode)
        {
            // The connection is disposed when the method returns, so both age-analysis generators
            // must finish with it before their awaited results come back.
            using var conn = _dbConnectionFactory.CreateConnection();
            
            // The fallback after ?? applies only when no description comes back: 214 and 215 get
            // fixed titles, and any other id, such as 300, becomes "Report #300".
            var reportDesc = await conn.QueryFirstOrDefaultAsync<string>("SELECT DESCRIPTION FROM reportingsystem WHERE AUTONO = @Id", new { Id = reportSystemId })
                             ?? (reportSystemId == 214 ? "CUSTOMER AGE ANALYSIS" : reportSystemId == 215 ? "SUPPLIER AGE ANALYSIS" : $"Report #{reportSystemId}");

            // Only the first companyinfo row is read, and the columns are aliased to the lowercase
            // names used by the dynamic lookups below; the result is null when the table is empty,
            // which is why every access below uses ?.
            var orgInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"SELECT COMPANYNAME AS companyname, compemail, emailaddress, COMPANYTEL AS companytel, COMPANYVAT AS vatno, COMPANYREG AS regno FROM companyinfo LIMIT 1");
            
            // Coalescing to "" before Convert.ToString turns a missing row or a null column into
            // an empty string, so the whitespace test falls back to the default name instead of
            // throwing.
            string orgName = !string.IsNullOrWhiteSpace(Convert.ToString(orgInfo?.companyname ?? "")) ? Convert.ToString(orgInfo.companyname) : "EXAMPLE TRANSIT CO";
            // compemail is preferred, and emailaddress is used only when compemail is blank or
            // missing.
            string orgEmail = !string.IsNullOrWhiteSpace(Convert.ToString(orgInfo?.compemail ?? "")) ? Convert.ToString(orgInfo.compemail) : Convert.ToString(orgInfo?.emailaddress ?? "");
            string orgTel = Convert.ToString(orgInfo?.companytel ?? "");
            string orgVat = Convert.ToString(orgInfo?.vatno ?? "");
            string orgReg = Convert.ToString(orgInfo?.regno ?? "");

            // This label stays unchanged whenever IsAllCompaniesScope reports the code as covering
            // all companies.
            string targetCompany = "All Companies (Consolidated)";
            if (!IsAllCompaniesScope(companyCode))
            {
                // The comparison uses the trimmed code, so a padded " 999999 " also gets the
                // organisation name with "(Own Fleet)".
                if (companyCode.Trim() == "999999")
                {
                    targetCompany = orgName + " (Own Fleet)";
                }
                else
                {
                    // The sub-company name and the trimmed code are combined into a label such as
                    // "Name (C01)"; if no name is found, the bare trimmed code is used.
                    var subCompany = await conn.QueryFirstOrDefaultAsync<string>("SELECT CRNAME FROM subgeneralinfo WHERE CRNUMBER = @Code LIMIT 1", new { Code = companyCode.Trim() });
                    targetCompany = !string.IsNullOrWhiteSpace(subCompany) ? $"{subCompany} ({companyCode.Trim()})" : companyCode.Trim();
                }
            }

            // The age-analysis paths return early and never reach the generic table below; they
            // receive the organisation details and description, and only the supplier path also
            // gets the raw companyCode.
            if (reportSystemId == 214)
            {
                var customerPdf = await GenerateCustomerAgeAnalysisPdfAsync(conn, orgName, orgReg, orgVat, orgTel, orgEmail, reportDesc);
                // The timestamp uses local time to the minute, so two reports of the same kind
                // generated within one minute get identical file names.
                string fileName = $"Customer_Age_Analysis_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
                return (customerPdf, reportDesc, fileName);
            }

            if (reportSystemId == 215)
            {
                var supplierPdf = await GenerateSupplierAgeAnalysisPdfAsync(conn, orgName, orgReg, orgVat, orgTel, orgEmail, reportDesc, companyCode);
                string fileName = $"Supplier_Age_Analysis_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
                return (supplierPdf, reportDesc, fileName);
            }

            // Rows appear in the table in the order this call returns them; no sorting is done
            // here.
            var reportRows = await FetchReportRowsAsync(conn, reportSystemId, companyCode, orgName);

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape A4 gives the seven-column table below enough width for its fixed
                    // columns.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.2f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial").FontColor(Colors.Grey.Darken3));

                    // --- COMMERCIAL Header ---
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text(orgName).FontSize(16).Bold().FontColor(Color.FromHex("#15314e"));
                                c.Item().Text("Automated Fleet & Compliance Intelligence").FontSize(9).FontColor(Colors.Grey.Medium);
                                // The contact line appears when at least one value exists; if only
                                // one is present, the other still prints an empty value after its
                                // label.
                                if (!string.IsNullOrWhiteSpace(orgEmail) || !string.IsNullOrWhiteSpace(orgTel))
                                    c.Item().Text("Tel: " + orgTel + " | Email: " + orgEmail).FontSize(8).FontColor(Colors.Grey.Medium);
                            });

                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                c.Item().Text(reportDesc).FontSize(13).Bold().FontColor(Color.FromHex("#00aeef"));
                                c.Item().Text("Company: " + targetCompany).FontSize(9).SemiBold();
                                c.Item().Text($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8).FontColor(Colors.Grey.Darken1);
                            });
                        });

                        col.Item().PaddingTop(6).PaddingBottom(8).LineHorizontal(1).LineColor(Color.FromHex("#00aeef"));

                        // Executive KPI summary row
                        int total = reportRows.Count;
                        // The three counters split every integer DaysRemaining with no overlap, so
                        // they always add up to total: -3 is expired, 0 and 30 are due within 30
                        // days, and 31 is valid.
                        int expired = reportRows.Count(r => r.DaysRemaining < 0);
                        int due30 = reportRows.Count(r => r.DaysRemaining >= 0 && r.DaysRemaining <= 30);
                        int valid = reportRows.Count(r => r.DaysRemaining > 30);

                        col.Item().PaddingBottom(8).Row(r =>
                        {
                            r.AutoItem().Background(Color.FromHex("#f1f5f9")).Padding(5).PaddingHorizontal(10).Text($"Total Records: {total}").Bold().FontSize(8);
                            r.AutoItem().PaddingLeft(6).Background(Color.FromHex("#fee2e2")).Padding(5).PaddingHorizontal(10).Text($"Expired / Overdue: {expired}").Bold().FontSize(8).FontColor(Color.FromHex("#b91c1c"));
                            r.AutoItem().PaddingLeft(6).Background(Color.FromHex("#fef3c7")).Padding(5).PaddingHorizontal(10).Text($"Expiring within 30 Days: {due30}").Bold().FontSize(8).FontColor(Color.FromHex("#b45309"));
                            r.AutoItem().PaddingLeft(6).Background(Color.FromHex("#dcfce7")).Padding(5).PaddingHorizontal(10).Text($"Valid / Compliant: {valid}").Bold().FontSize(8).FontColor(Color.FromHex("#15803d"));
                        });
                    });

                    // --- Body Content ---
                    page.Content().Table(table =>
                    {
                        // The ID, expiry, days and status columns have fixed widths, and the
                        // remaining width is split 3:2:2 among subject, company and document.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(75); // ID
                            columns.RelativeColumn(3);  // Subject
                            columns.RelativeColumn(2);  // Company/Site
                            columns.RelativeColumn(2);  // Document
                            columns.ConstantColumn(80); // Expiry Date
                            columns.ConstantColumn(80); // Days Rem
                            columns.ConstantColumn(90); // Status
                        });

                        // Header cells must appear in the same order as the column definitions
                        // above, because QuestPDF fills cells left to right.
                        table.Header(h =>
                        {
                            h.Cell().Background(Color.FromHex("#15314e")).Padding(5).Text("ID / Code").Bold().FontColor(Colors.White).FontSize(8);
                            h.Cell().Background(Color.FromHex("#15314e")).Padding(5).Text("Subject / Details").Bold().FontColor(Colors.White).FontSize(8);
                            h.Cell().Background(Color.FromHex("#15314e")).Padding(5).Text("Company / Site").Bold().FontColor(Colors.White).FontSize(8);
                            h.Cell().Background(Color.FromHex("#15314e")).Padding(5).Text("Document / Ref").Bold().FontColor(Colors.White).FontSize(8);
                            h.Cell().Background(Color.FromHex("#15314e")).Padding(5).Text("Expiry / Due").Bold().FontColor(Colors.White).FontSize(8);
                            h.Cell().Background(Color.FromHex("#15314e")).Padding(5).AlignRight().Text("Days Left").Bold().FontColor(Colors.White).FontSize(8);
                            h.Cell().Background(Color.FromHex("#15314e")).Padding(5).AlignCenter().Text("Compliance").Bold().FontColor(Colors.White).FontSize(8);
                        });

                        // With no rows, a single cell spans all seven columns, so the table still
                        // shows its header followed by a message.
                        if (reportRows.Count == 0)
                        {
                            table.Cell().ColumnSpan(7).Padding(20).AlignCenter().Text("No records match the report criteria for this schedule period.")
                                 .Italic().FontColor(Colors.Grey.Medium);
                        }
                        else
                        {
                            // The flag flips after each row's colour is chosen, so the first row
                            // is white and shading alternates from there.
                            bool isAlt = false;
                            foreach (var item in reportRows)
                            {
                                var rowBg = isAlt ? Color.FromHex("#f8fafc") : Colors.White;
                                isAlt = !isAlt;

                                string status = "COMPLIANT";
                                Color statusColor = Color.FromHex("#10b981"); // Emerald
                                // These thresholds must stay the same as the KPI counters in the
                                // header, otherwise a row's label would disagree with the totals
                                // shown above it; for example, 30 days left shows EXPIRING and 31
                                // shows COMPLIANT.
                                if (item.DaysRemaining < 0) { status = "EXPIRED"; statusColor = Color.FromHex("#ef4444"); }
                                else if (item.DaysRemaining <= 30) { status = "EXPIRING"; statusColor = Color.FromHex("#f59e0b"); }

                                table.Cell().Background(rowBg).Padding(4).Text(item.Code ?? "-").FontSize(8);
                                table.Cell().Background(rowBg).Padding(4).Text(item.Title ?? "-").FontSize(8).Bold();
                                table.Cell().Background(rowBg).Padding(4).Text(item.Company ?? "-").FontSize(8);
                                table.Cell().Background(rowBg).Padding(4).Text(item.DocumentRef ?? "-").FontSize(8);
                                // A missing expiry date prints "-", but DaysRemaining is still
                                // printed and still decides the status.
                                table.Cell().Background(rowBg).Padding(4).Text(item.ExpiryDate?.ToString("yyyy-MM-dd") ?? "-").FontSize(8);
                                // The days value is printed as a raw number, so overdue rows show
                                // a negative count such as -3.
                                table.Cell().Background(rowBg).Padding(4).AlignRight().Text(item.DaysRemaining.ToString()).Bold().FontSize(8);
                                table.Cell().Background(rowBg).Padding(4).AlignCenter().Text(status).Bold().FontSize(7).FontColor(statusColor);
                            }
                        }
                    });

                    // --- Footer ---
                    page.Footer().Column(col =>
                    {
                        // The thin rule separates the footer from the table on every page.
                        col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                        col.Item().PaddingTop(3).Row(row =>
                        {
                            row.RelativeItem().Text("Talnomex Automated Reporting Daemon • Confidential Operational Report").FontSize(7).FontColor(Colors.Grey.Medium);
                            row.RelativeItem().AlignRight().Text(x =>
                            {
                                x.Span("Page ").FontSize(7);
                                // QuestPDF fills in the current and total page numbers when the
                                // document is rendered.
                                x.CurrentPageNumber().FontSize(7);
                                x.Span(" of ").FontSize(7);
                                x.TotalPages().FontSize(7);
                            });
                        });
                    });
                });
            });

            // All the layout lambdas above are turned into PDF bytes by this call.
            var pdfBytes = document.GeneratePdf();
            // Splitting on invalid file-name characters and joining the pieces removes those
            // characters, then spaces become underscores; for example "Fleet/Licences Due" becomes
            // "FleetLicences_Due". Which characters are invalid depends on the operating system.
            string safeName = string.Concat(reportDesc.Split(Path.GetInvalidFileNameChars())).Replace(" ", "_");
            string fileNameFinal = $"{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";

            return (pdfBytes, reportDesc, fileNameFinal);
        }
    }
}
