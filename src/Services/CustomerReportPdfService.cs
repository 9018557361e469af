using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Renders the customer complaint ranking (title, intro, filters, one row per customer) as a PDF.</summary>
public static class CustomerReportPdfService
{
    public static byte[] Generate(CustomerReportExportData data)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));
                page.Content().Column(col =>
                {
                    col.Spacing(6);
                    col.Item().Text(string.IsNullOrWhiteSpace(data.Title) ? "Customer report" : data.Title).FontSize(14).Bold();
                    if (!string.IsNullOrWhiteSpace(data.Intro)) col.Item().Text(data.Intro);
                    if (data.DateFrom.HasValue) col.Item().Text($"From: {data.DateFrom.Value:yyyy-MM-dd}");
                    if (!string.IsNullOrWhiteSpace(data.PeriodRange)) col.Item().Text($"Period: {data.PeriodRange}");
                    if (!string.IsNullOrWhiteSpace(data.MonthInteractionsFilter)) col.Item().Text($"Month: {data.MonthInteractionsFilter}");
                    if (!string.IsNullOrWhiteSpace(data.YearInteractionsFilter)) col.Item().Text($"Year: {data.YearInteractionsFilter}");
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(30);
                            c.RelativeColumn(1);
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            c.RelativeColumn(2);
                        });
                        table.Header(h =>
                        {
                            foreach (var title in new[] { "#", "Code", "Customer", "Claims", "Rate %", "Turnover" })
                                h.Cell().Text(title).Bold();
                        });
                        foreach (var row in data.Rows)
                        {
                            table.Cell().Text(row.Rank.ToString());
                            table.Cell().Text(row.CustomerCode);
                            table.Cell().Text(row.CustomerName);
                            table.Cell().Text(row.TotalClaims.ToString());
                            table.Cell().Text(row.ClaimRatePercent.ToString("N2"));
                            table.Cell().Text(row.TotalCa.ToString("N2"));
                        }
                    });
                });
            });
        }).GeneratePdf();
    }
}
