/*
 * Builds a landscape A4 age-analysis PDF from a list of account line items with QuestPDF and
 * returns the file as a byte array. Grand totals for each aging bucket are computed once at the
 * start. They feed both the KPI strip in the page header and the final totals row of the main
 * table, so the two always agree. Rows are grouped by category, and each group emits a banner row,
 * one row per account and a subtotal row. Cells are added strictly left to right so that every
 * logical row fills exactly the twelve-column grid. An empty list renders a single message row
 * instead of groups and totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class AutoReportPdfService : IAutoReportPdfService
    {
        /// <summary>
        /// Lays out the whole report in one pass over the same rows list, so rows must not be null:
        /// rows.Count at the top would throw before any layout happens. The org fields may be
        /// blank, but entityColumnHeader is upper-cased and must not be null. FormatCurrency and
        /// FormatNumber produce all amount text, FormatCurrency for net-due figures and
        /// FormatNumber for the bucket columns.
        /// </summary>
        private static byte[] BuildAgeAnalysisQuestPdf(string orgName, string orgReg, string orgVat, string orgTel, string orgEmail, string docTitle, string docSubtitle, string periodLabel, string entityColumnHeader, List<AgeAnalysisLineItem> rows)
        {
            // Counts every row given, whatever its balance. The overdue count takes OverdueDays of
            // 60 or more, so an account at exactly 60 days is included.
            int totalAccounts = rows.Count;
            int overdueAccounts = rows.Count(r => r.OverdueDays >= 60);

            // Each grand total is a plain sum over all rows and is 0 for an empty list, so the KPI
            // strip still renders with zero values in that case.
            decimal grandCurr = rows.Sum(r => r.CurrentAmount);
            decimal grand30 = rows.Sum(r => r.ThirtyDays);
            decimal grand60 = rows.Sum(r => r.SixtyDays);
            decimal grand90 = rows.Sum(r => r.NinetyDays);
            decimal grand120 = rows.Sum(r => r.OneTwentyDays);
            decimal grand150Plus = rows.Sum(r => r.OneFiftyPlusDays);
            decimal grandAudited = rows.Sum(r => r.TotalAuditedBalance);
            decimal grandUnall = rows.Sum(r => r.UnallocatedAmount);
            decimal grandNetDue = rows.Sum(r => r.NetBalanceDue);

            // Groups by the pair of CategoryId and CategoryName, so two rows sharing an id but
            // spelled differently become separate groups. OrderBy is stable, so groups with equal
            // ids keep their first-seen order. Example: rows in categories 3, 1, 3 produce group 1
            // first, then group 3 holding two rows.
            var groups = rows.GroupBy(r => new { r.CategoryId, r.CategoryName })
                             .OrderBy(g => g.Key.CategoryId)
                             .ToList();

            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape orientation gives room for the twelve fixed and relative columns
                    // defined for the main table.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(0.8f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    // This style is inherited by every Text call on the page unless a call
                    // overrides size, weight or colour itself.
                    page.DefaultTextStyle(x => x.FontSize(7.5f).FontFamily("Arial").FontColor(Color.FromHex("#0f172a")));

                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text(orgName).FontSize(14).Bold().FontColor(Color.FromHex("#0f172a"));
                                // Only non-blank registration, VAT, phone and email values are
                                // included, joined with bullet separators. Example: with only Reg
                                // and Tel set, the line reads "Reg: X  •  Tel: Y". When all four
                                // are blank the whole line is omitted.
                                var detailsList = new List<string>();
                                if (!string.IsNullOrWhiteSpace(orgReg)) detailsList.Add($"Reg: {orgReg}");
                                if (!string.IsNullOrWhiteSpace(orgVat)) detailsList.Add($"VAT: {orgVat}");
                                if (!string.IsNullOrWhiteSpace(orgTel)) detailsList.Add($"Tel: {orgTel}");
                                if (!string.IsNullOrWhiteSpace(orgEmail)) detailsList.Add($"Email: {orgEmail}");
                                
                                if (detailsList.Count > 0)
                                {
                                    c.Item().Text(string.Join("  •  ", detailsList)).FontSize(7.5f).FontColor(Color.FromHex("#475569"));
                                }
                            });
                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                c.Item().Text(docTitle).FontSize(12).Bold().FontColor(Color.FromHex("#0284c7"));
                                c.Item().Text(docSubtitle).FontSize(7.5f).FontColor(Color.FromHex("#475569"));
                                // Uses the server's local clock, so identical input produces
                                // different PDF bytes on each run.
                                c.Item().Text($"Period: {periodLabel}  |  Generated: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(7.5f).SemiBold().FontColor(Color.FromHex("#334155"));
                            });
                        });

                        col.Item().PaddingTop(4).PaddingBottom(6).LineHorizontal(1.5f).LineColor(Color.FromHex("#0f172a"));

                        col.Item().PaddingBottom(6).Table(kpi =>
                        {
                            // Ten columns, one for each KpiCell call below. The first two are
                            // narrower because they hold small counts, and the last is wider for
                            // the emphasised net total.
                            kpi.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn();
                                cols.RelativeColumn();
                                cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.4f);
                            });

                            // Each call appends the next cell of the kpi table, so cells land in
                            // call order. Passing emphasized swaps to a dark background with white
                            // text.
                            void KpiCell(string label, string val, bool emphasized)
                            {
                                var bgCol = emphasized ? "#0f172a" : "#f8fafc";
                                var fontCol = emphasized ? "#ffffff" : "#0f172a";
                                kpi.Cell()
                                   .BorderTop(1).BorderBottom(1).BorderLeft(0.5f).BorderRight(0.5f)
                                   .BorderColor(Color.FromHex("#cbd5e1"))
                                   .Background(Color.FromHex(bgCol))
                                   .Padding(4)
                                   .AlignCenter()
                                   .Column(col =>
                                   {
                                       col.Item().Text(label).FontSize(6.5f).Bold().FontColor(emphasized ? Colors.White : Colors.Grey.Medium);
                                       col.Item().Text(val).FontSize(8.5f).ExtraBold().FontColor(Color.FromHex(fontCol));
                                   });
                            }

                            // The order of these calls must match the column definitions above. A
                            // new KPI needs a matching column, otherwise QuestPDF wraps the
                            // surplus cell onto a second row.
                            KpiCell("TOTAL ACCS", totalAccounts.ToString(), false);
                            KpiCell("OVERDUE (>60D)", overdueAccounts.ToString(), false);
                            KpiCell("CURRENT (0D)", FormatCurrency(grandCurr), false);
                            KpiCell("30 DAYS", FormatCurrency(grand30), false);
                            KpiCell("60 DAYS", FormatCurrency(grand60), false);
                            KpiCell("90 DAYS", FormatCurrency(grand90), false);
                            KpiCell("120 DAYS", FormatCurrency(grand120), false);
                            KpiCell("150+ DAYS", FormatCurrency(grand150Plus), false);
                            KpiCell("UNALLOCATED", FormatCurrency(grandUnall), false);
                            KpiCell("NET TOTAL DUE", FormatCurrency(grandNetDue), true);
                        });
                    });

                    page.Content().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Twelve columns in this order: account, entity, status, current, 30,
                            // 60, 90, 120, 150+, audited, unallocated and net due. The fixed
                            // widths add up to 640 points. A4 landscape is about 842 points wide,
                            // less two 0.8 cm margins of about 22.7 points each, which leaves
                            // roughly 156 points for the relative entity column.
                            columns.ConstantColumn(55);
                            columns.RelativeColumn(2.4f);
                            columns.ConstantColumn(36);
                            columns.ConstantColumn(60);
                            columns.ConstantColumn(58);
                            columns.ConstantColumn(58);
                            columns.ConstantColumn(58);
                            columns.ConstantColumn(58);
                            columns.ConstantColumn(62);
                            columns.ConstantColumn(65);
                            columns.ConstantColumn(58);
                            columns.ConstantColumn(72);
                        });

                        // Table header cells repeat at the top of each page the table continues
                        // onto. There must be exactly twelve of them to match the column
                        // definitions.
                        table.Header(h =>
                        {
                            var headerBg = "#0f172a";
                            var headerFg = Colors.White;
                            
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).Text("ACCOUNT").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).Text(entityColumnHeader.ToUpperInvariant()).FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignCenter().Text("STATUS").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("CURRENT").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("30 DAYS").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("60 DAYS").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("90 DAYS").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("120 DAYS").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("150+ DAYS").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("AUDITED").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("UNALLOC").FontSize(6.5f).Bold().FontColor(headerFg);
                            h.Cell().Background(Color.FromHex(headerBg)).Padding(4).AlignRight().Text("NET DUE (R)").FontSize(6.5f).Bold().FontColor(headerFg);
                        });

                        // With no rows, a single cell spans all twelve columns. The return leaves
                        // only this table lambda, which skips both the group sections and the
                        // grand-totals row; the header KPI strip still shows zeros.
                        if (rows.Count == 0)
                        {
                            table.Cell().ColumnSpan(12).Padding(20).AlignCenter()
                                 .Text("No non-zero account balances found for this financial period.")
                                 .Italic().FontColor(Colors.Grey.Medium);
                            return;
                        }

                        // Each group writes a banner row (8 + 4 spans), then twelve cells for each
                        // account, then a subtotal row (a 3-span label plus nine cells). Each part
                        // fills exactly twelve columns, so the grid never drifts out of alignment.
                        foreach (var grp in groups)
                        {
                            var groupRows = grp.ToList();
                            // The group's net due is computed once and reused in both the banner
                            // and the subtotal row, so the two figures always match.
                            decimal grpNetDue = groupRows.Sum(x => x.NetBalanceDue);

                            table.Cell().ColumnSpan(8)
                                 .Background(Color.FromHex("#1e293b")).PaddingVertical(3.5f).PaddingHorizontal(5)
                                 .Text($"{grp.Key.CategoryName.ToUpperInvariant()} — {groupRows.Count} ACCOUNTS")
                                 .FontSize(7).Bold().FontColor(Colors.White);
                                 
                            // The remaining four columns of the banner row hold the right-aligned
                            // subtotal, completing the twelve-column span.
                            table.Cell().ColumnSpan(4)
                                 .Background(Color.FromHex("#1e293b")).PaddingVertical(3.5f).PaddingHorizontal(5)
                                 .AlignRight()
                                 .Text($"SUBTOTAL DUE: {FormatCurrency(grpNetDue)}")
                                 .FontSize(7).Bold().FontColor(Colors.White);

                            // Striping restarts for each group. The first account row is white,
                            // the second light grey, and so on alternating.
                            bool striped = false;
                            var zebraColorEven = Color.FromHex("#f8fafc");
                            var zebraColorOdd = Colors.White;

                            foreach (var r in groupRows)
                            {
                                var rowBg = striped ? zebraColorEven : zebraColorOdd;
                                striped = !striped;

                                // A suspended flag takes precedence over overdue days, and it
                                // matches only the exact string "Y". Otherwise positive days show
                                // as, for example, "45d" and zero or negative days show "CURR".
                                // The colour uses the same 60-day threshold as the KPI count: 45
                                // days is green, 75 days is dark red, and a suspended account is
                                // red.
                                string statusText = r.Suspended == "Y" ? "SUSP" : (r.OverdueDays > 0 ? $"{r.OverdueDays}d" : "CURR");
                                string statusColor = r.Suspended == "Y" ? "#dc2626" : (r.OverdueDays >= 60 ? "#b91c1c" : "#16a34a");

                                // A non-blank GroupDesc is appended in brackets after the account
                                // name. Otherwise the name is shown alone.
                                string eLabel = string.IsNullOrWhiteSpace(r.GroupDesc) ? r.AccountName : $"{r.AccountName} [{r.GroupDesc}]";

                                // These twelve cells must stay in column order. Each shares the
                                // same bottom border and row background so that a row reads as one
                                // band.
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).Text(r.AccountCode).FontSize(6.8f).Bold();
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).Text(eLabel).FontSize(6.8f);
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignCenter().Text(statusText).FontSize(6.5f).Bold().FontColor(Color.FromHex(statusColor));
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(FormatNumber(r.CurrentAmount)).FontSize(6.8f);
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(FormatNumber(r.ThirtyDays)).FontSize(6.8f);
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(FormatNumber(r.SixtyDays)).FontSize(6.8f);
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(FormatNumber(r.NinetyDays)).FontSize(6.8f);
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(FormatNumber(r.OneTwentyDays)).FontSize(6.8f);
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(FormatNumber(r.OneFiftyPlusDays)).FontSize(6.8f);
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text($"{FormatNumber(r.TotalAuditedBalance)}").Bold().FontSize(6.8f);
                                // An unallocated amount whose absolute value is 0.005 or less is
                                // shown as a dash. Example: 0.004 shows "-", while -0.01 is
                                // printed.
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(Math.Abs(r.UnallocatedAmount) > 0.005m ? FormatNumber(r.UnallocatedAmount) : "-").FontSize(6.8f).FontColor(Color.FromHex("#0891b2"));
                                // A net balance below -0.01 is coloured green. Example: -0.50 is
                                // green, while -0.005 keeps the default dark text.
                                table.Cell().BorderBottom(0.5f).BorderColor(Color.FromHex("#e2e8f0")).Background(rowBg).Padding(3).AlignRight().Text(FormatCurrency(r.NetBalanceDue)).Bold().FontSize(6.8f).FontColor(Color.FromHex(r.NetBalanceDue < -0.01m ? "#047857" : "#0f172a"));
                            }

                            // Subtotals are summed afresh from groupRows for each bucket rather
                            // than taken from the grand totals, so they only cover this category.
                            var subBg = Color.FromHex("#f1f5f9");
                            var bLineCol = Color.FromHex("#0f172a");
                            
                            // The label spans the account, entity and status columns, so the nine
                            // figures that follow line up under the current through net-due
                            // columns.
                            table.Cell().ColumnSpan(3)
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .Text($"SUBTOTAL — {grp.Key.CategoryName.ToUpperInvariant()} ({groupRows.Count} Accs):")
                                 .FontSize(6.8f).Bold();
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatNumber(groupRows.Sum(x => x.CurrentAmount))).Bold().FontSize(6.8f);
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatNumber(groupRows.Sum(x => x.ThirtyDays))).Bold().FontSize(6.8f);
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatNumber(groupRows.Sum(x => x.SixtyDays))).Bold().FontSize(6.8f);
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatNumber(groupRows.Sum(x => x.NinetyDays))).Bold().FontSize(6.8f);
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatNumber(groupRows.Sum(x => x.OneTwentyDays))).Bold().FontSize(6.8f);
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatNumber(groupRows.Sum(x => x.OneFiftyPlusDays))).Bold().FontSize(6.8f);
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatNumber(groupRows.Sum(x => x.TotalAuditedBalance))).Bold().FontSize(6.8f);
                            // Applies the same 0.005 dash threshold as the account rows, here to
                            // the group's summed unallocated amount. The sum is evaluated twice,
                            // once for the test and once for the text.
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(Math.Abs(groupRows.Sum(x => x.UnallocatedAmount)) > 0.005m ? FormatNumber(groupRows.Sum(x => x.UnallocatedAmount)) : "-").Bold().FontSize(6.8f).FontColor(Color.FromHex("#0891b2"));
                            // Shows the net due already computed for the banner row, so the
                            // group's header and footer figures agree.
                            table.Cell()
                                 .BorderTop(1).BorderBottom(1.5f).BorderColor(bLineCol).Background(subBg).Padding(3.5f)
                                 .AlignRight().Text(FormatCurrency(grpNetDue)).Bold().FontSize(7).FontColor(Color.FromHex("#1e1b4b"));
                        }

                        // The grand-totals row reuses the sums computed at the top, matching the
                        // KPI strip. Its 3-span label plus nine cells fill the twelve columns, and
                        // each aging bucket gets its own accent colour on the dark background.
                        var totBg = Color.FromHex("#0f172a");
                        table.Cell().ColumnSpan(3)
                             .Background(totBg).Padding(4.5f)
                             .Text($"PORTFOLIO GRAND TOTALS ({totalAccounts} Accounts):")
                             .Bold().FontSize(7.2f).FontColor(Colors.White);
                             
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatNumber(grandCurr)).Bold().FontSize(7).FontColor(Color.FromHex("#34d399"));
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatNumber(grand30)).Bold().FontSize(7).FontColor(Color.FromHex("#93c5fd"));
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatNumber(grand60)).Bold().FontSize(7).FontColor(Color.FromHex("#fde047"));
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatNumber(grand90)).Bold().FontSize(7).FontColor(Color.FromHex("#fdba74"));
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatNumber(grand120)).Bold().FontSize(7).FontColor(Color.FromHex("#fca5a5"));
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatNumber(grand150Plus)).Bold().FontSize(7).FontColor(Color.FromHex("#f87171"));
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatNumber(grandAudited)).Bold().FontSize(7).FontColor(Colors.White);
                        // The grand unallocated total uses the same dash threshold as the account
                        // and subtotal rows.
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(Math.Abs(grandUnall) > 0.005m ? FormatNumber(grandUnall) : "-").Bold().FontSize(7).FontColor(Color.FromHex("#67e8f9"));
                        table.Cell().Background(totBg).Padding(4.5f).AlignRight().Text(FormatCurrency(grandNetDue)).Bold().FontSize(7.5f).FontColor(Colors.White);
                    });

                    // The footer is drawn on every page, with a thin rule above the organisation
                    // line and the page counter.
                    page.Footer().Column(col =>
                    {
                        col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                        col.Item().PaddingTop(3).Row(row =>
                        {
                            row.RelativeItem().Text(orgName + " • Automated Financial Age Analysis Dispatch").FontSize(7).FontColor(Colors.Grey.Medium);
                            // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                            // fills in while rendering, so the counter is correct on each page.
                            row.RelativeItem().AlignRight().Text(x =>
                            {
                                x.Span("Page ").FontSize(7);
                                x.CurrentPageNumber().FontSize(7);
                                x.Span(" of ").FontSize(7);
                                x.TotalPages().FontSize(7);
                            });
                        });
                    });
                });
            });

            // Document.Create only records the layout callbacks. They actually run inside
            // GeneratePdf, so layout errors surface here and the whole PDF is built in memory
            // before it is returned.
            return document.GeneratePdf();
        }
    }
}
