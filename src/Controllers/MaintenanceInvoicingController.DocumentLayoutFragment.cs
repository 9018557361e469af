/*
 * Holds the data for one printable maintenance document and uses QuestPDF to lay out its line-item
 * table and footer. A MaintenanceDocumentBundle carries the header, counterparty, totals, banking
 * fields and its list of MaintenancePrintLineItem rows. DocumentLayout reads that bundle through
 * its b field. ComposeFooter splits the footer into a remittance column (ComposeRemittanceDetails)
 * and a totals column (ComposeTotals). ComposeTotals then builds each amount row through its own
 * row method.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// One document ready to print. NormDocType chooses which remittance block the footer
        /// shows, and the totals fields decide which optional total rows appear.
        /// </summary>
        private sealed class MaintenanceDocumentBundle
        {
            public int DocId { get; set; }
            public string DocNo { get; set; } = null!;
            public string NormDocType { get; set; } = null!;
            public int EntityId { get; set; }
            public string EntityCode { get; set; } = null!;
            public string EntityName { get; set; } = null!;
            public string EntityAddress { get; set; } = null!;
            public string EntityVat { get; set; } = null!;
            public DateTime DocDate { get; set; }
            public DateTime DueDate { get; set; }
            public string OriginalInvNo { get; set; } = null!;
            public decimal SubtotalExcl { get; set; }
            public decimal VatAmount { get; set; }
            public decimal TotalIncl { get; set; }
            /// <summary>
            /// A debit row is shown only when this value is strictly positive, so zero or negative
            /// values print nothing.
            /// </summary>
            public decimal DebitTotal { get; set; }
            public decimal CreditTotal { get; set; }
            /// <summary>
            /// When null, no balance-due row is drawn. A value of zero still produces the row.
            /// </summary>
            public decimal? BalanceDue { get; set; }
            public string BankName { get; set; } = null!;
            public string AccountNo { get; set; } = null!;
            public string BranchCode { get; set; } = null!;
            public List<MaintenancePrintLineItem> Lines { get; set; } = new();
        }

        /// <summary>
        /// One printed row. Subtotal, Vat and Total are printed exactly as stored and are not
        /// recalculated from Qty and Rate. Discount and the two registration numbers do not get
        /// columns of their own.
        /// </summary>
        private sealed class MaintenancePrintLineItem
        {
            public string StockCode { get; set; } = null!;
            public string Description { get; set; } = null!;
            public string Category { get; set; } = null!;
            public decimal Qty { get; set; }
            public decimal Rate { get; set; }
            public decimal? Discount { get; set; }
            public decimal VatPerc { get; set; }
            public decimal Total { get; set; }
            public decimal Vat { get; set; }
            public decimal Subtotal { get; set; }
            public string TruckRegNo { get; set; } = null!;
            public string TrailerRegNo { get; set; } = null!;
        }

        private sealed partial class DocumentLayout
        {
            /// <summary>
            /// Builds a nine-column table with one header row and one body row for each line in
            /// b.Lines. An empty Lines list gives a table with only the header.
            /// </summary>
            internal void ComposeLineItemsTable(TableDescriptor table)
            {
                table.ColumnsDefinition(columns =>
                {
                    // Widths follow the order of the header cells. Only the description column is
                    // relative, so it takes up whatever width is left. Cells fill the table left
                    // to right, so adding a column needs a width here, a header cell and a body
                    // cell. Otherwise every following cell moves into the wrong column.
                    columns.ConstantColumn(55);
                    columns.RelativeColumn(3);
                    columns.ConstantColumn(52);
                    columns.ConstantColumn(38);
                    columns.ConstantColumn(55);
                    columns.ConstantColumn(58);
                    columns.ConstantColumn(36);
                    columns.ConstantColumn(52);
                    columns.ConstantColumn(62);
                });

                table.Header(h =>
                {
                    // A local function, so each call creates a new header cell with the same navy
                    // background and padding.
                    IContainer HeaderCell() => h.Cell().Background("#15314e").Padding(4);

                    HeaderCell().Text("Code").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().Text("Item / Service Description").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().Text("Asset / Cat").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().AlignRight().Text("Qty").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().AlignRight().Text("Rate").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().AlignRight().Text("Excl (R)").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().AlignRight().Text("VAT %").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().AlignRight().Text("VAT (R)").Bold().FontSize(8).FontColor(Colors.White);
                    HeaderCell().AlignRight().Text("Total (R)").Bold().FontSize(8).FontColor(Colors.White);
                });

                // Counts the rows to alternate the background. Index 0 is white, index 1 is light
                // grey, and so on.
                int rowIndex = 0;
                foreach (var line in b.Lines)
                {
                    string background = rowIndex % 2 == 0 ? "#ffffff" : "#f8fafc";
                    rowIndex++;

                    // The asset text uses the truck registration first, then the trailer
                    // registration, then the category. Whitespace-only values count as blank. For
                    // example, a blank truck and a trailer of "T1" prints "T1".
                    string asset = !string.IsNullOrWhiteSpace(line.TruckRegNo)
                        ? line.TruckRegNo
                        : !string.IsNullOrWhiteSpace(line.TrailerRegNo) ? line.TrailerRegNo : line.Category;

                    // Captures this iteration's background, so every cell in the row gets the same
                    // shade.
                    IContainer BodyCell() => table.Cell().Background(background).BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4);

                    // An empty or whitespace stock code prints "-" so the cell is not left blank.
                    BodyCell().Text(string.IsNullOrWhiteSpace(line.StockCode) ? "-" : line.StockCode).FontSize(7.5f);
                    BodyCell().Text(line.Description).FontSize(8);
                    BodyCell().Text(asset).FontSize(7.5f).FontColor("#475569");
                    // N2 gives two decimals with group separators, e.g. 1234.5 becomes "1,234.50"
                    // under an English culture.
                    BodyCell().AlignRight().Text($"{line.Qty:N2}").FontSize(8);
                    BodyCell().AlignRight().Text($"{line.Rate:N2}").FontSize(8);
                    BodyCell().AlignRight().Text($"{line.Subtotal:N2}").SemiBold().FontSize(8);
                    // One decimal place is used here, so 15 prints as "15.0%".
                    BodyCell().AlignRight().Text($"{line.VatPerc:N1}%").FontSize(7.5f).FontColor("#475569");
                    BodyCell().AlignRight().Text($"{line.Vat:N2}").FontSize(8);
                    BodyCell().AlignRight().Text($"{line.Total:N2}").Bold().FontSize(8);
                }
            }

            /// <summary>
            /// The remittance block and the totals block share the width in a 6:5 ratio, with a
            /// fixed 12-point gap between them.
            /// </summary>
            internal void ComposeFooter(RowDescriptor r)
            {
                r.RelativeItem(6).Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8)
                    .Column(ComposeRemittanceDetails);
                r.ConstantItem(12);
                r.RelativeItem(5).Border(1).BorderColor("#cbd5e1")
                    .Column(ComposeTotals);
            }

            /// <summary>
            /// Only an exact, case-sensitive "CUSTOMER_INVOICE" gets bank details. Every other type
            /// falls through to the ledger summary after the early return.
            /// </summary>
            internal void ComposeRemittanceDetails(ColumnDescriptor bc)
            {
                if (b.NormDocType == "CUSTOMER_INVOICE")
                {
                    bc.Item().Text("DIRECT EFT BANKING DETAILS:").Bold().FontSize(8).FontColor("#334155");
                    // Each banking line is left out on its own when its field is blank. The
                    // payment reference, which is the document number, is always printed.
                    if (!string.IsNullOrWhiteSpace(b.BankName))
                        bc.Item().Text("Bank: " + b.BankName).FontSize(8);
                    if (!string.IsNullOrWhiteSpace(b.AccountNo))
                        bc.Item().Text("Account No: " + b.AccountNo).Bold().FontSize(8);
                    if (!string.IsNullOrWhiteSpace(b.BranchCode))
                        bc.Item().Text("Branch Code: " + b.BranchCode).FontSize(8);
                    bc.Item().Text("Payment Reference: " + b.DocNo).Bold().FontSize(8).FontColor("#0369a1");
                    return;
                }

                bc.Item().Text("LEDGER POSTING & REMITTANCE SUMMARY:").Bold().FontSize(8).FontColor("#334155");
                // The counterparty is labelled as a creditor for every document type that is not a
                // customer invoice.
                bc.Item().Text($"Creditor Account: {b.EntityCode} ({b.EntityName})").FontSize(8);
                bc.Item().Text("Document Reference: #" + b.DocNo).Bold().FontSize(8).FontColor(accentColor);
                // Printed only when an original invoice number is present, and highlighted in red.
                if (!string.IsNullOrWhiteSpace(b.OriginalInvNo))
                    bc.Item().Text("Applied Against Tax Invoice: #" + b.OriginalInvNo).Bold().FontSize(8).FontColor("#be123c");
                bc.Item().PaddingTop(2)
                    .Text("SARS Tax Compliance: Value Added Tax recorded in accordance with the South African VAT Act No. 89 of 1991.")
                    .FontSize(7).FontColor("#64748b");
            }

            /// <summary>
            /// The net, VAT and grand-total rows always appear. Credit and debit rows are added
            /// only for positive totals, and the balance row only when BalanceDue has a value.
            /// </summary>
            internal void ComposeTotals(ColumnDescriptor tc)
            {
                tc.Item().Background("#f8fafc").Padding(5).Row(ComposeNetAmountRow);
                tc.Item().Background("#ffffff").Padding(5).Row(ComposeVatRow);
                tc.Item().Background(accentColor).Padding(6).Row(ComposeGrandTotalRow);

                if (b.CreditTotal > 0)
                    tc.Item().Background("#fff1f2").Padding(4).Row(ComposeCreditRow);

                if (b.DebitTotal > 0)
                    tc.Item().Background("#fffbeb").Padding(4).Row(ComposeDebitRow);

                if (b.BalanceDue.HasValue)
                    tc.Item().Background("#ecfdf5").Padding(5).Row(ComposeBalanceDueRow);
            }

            internal void ComposeNetAmountRow(RowDescriptor tr)
            {
                tr.RelativeItem().Text("Total Net Amount (Excl):").Bold().FontSize(8);
                // Prints the bundle's stored subtotal with an "R" prefix and two decimals. It is
                // not summed from the lines.
                tr.RelativeItem().AlignRight().Text($"R {b.SubtotalExcl:N2}").Bold().FontSize(8);
            }

            internal void ComposeVatRow(RowDescriptor tr)
            {
                tr.RelativeItem().Text("Value Added Tax (VAT):").FontSize(8);
                tr.RelativeItem().AlignRight().Text($"R {b.VatAmount:N2}").Bold().FontSize(8);
            }
        }
    }
}
