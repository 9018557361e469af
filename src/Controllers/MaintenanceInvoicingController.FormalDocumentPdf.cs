/*
 * Lays out one A4 page definition of a consolidated maintenance document (VAT invoice, quote,
 * credit note or another type) with QuestPDF, reading everything from a MaintenanceDocumentBundle.
 * The header holds a company block with an optional logo and a document identity column. Below it
 * sit the customer details and, depending on the document type, either a deliver-to and asset
 * panel or a credit-note invoice reference panel. The content shows one section per asset group:
 * formal types get priced bordered line rows, while other types get a summary card followed by
 * unpriced lines. Totals and adjustment boxes come next, and a footer carries a print timestamp
 * and page numbering.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController
    {
        /// <summary>
        /// Declares the page layout into the given container and returns nothing. Rendering happens
        /// later, when QuestPDF generates the document. The includeLogo flag can suppress the logo
        /// even when LogoBytes is present.
        /// </summary>
        private void ComposeConsolidatedDocumentPage(
            IDocumentContainer container,
            MaintenanceDocumentBundle b,
            bool includeLogo)
        {
            // A single Page call can still produce several physical pages. QuestPDF flows the
            // content across pages and repeats the header and footer on each one.
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.PageColor(Colors.White);
                // Sets the baseline text style for the page. Most Text calls below override the
                // size and colour locally, so this default shows only where they don't.
                page.DefaultTextStyle(x => x.FontSize(8).FontColor("#111"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(6).Row(compRow =>
                        {
                            // The logo needs both the flag and non-null bytes. It gets a fixed
                            // 64-point-wide, 44-point-high slot, and FitArea scales the image to
                            // fit that box without distorting it.
                            if (includeLogo && b.LogoBytes != null)
                            {
                                compRow.ConstantItem(64).Height(44).PaddingRight(8).Image(b.LogoBytes).FitArea();
                            }
                            compRow.RelativeItem().Column(c =>
                            {
                                // A blank or whitespace company name falls back to a fixed
                                // workshop name here. The footer uses CompanyName as it stands,
                                // without this fallback.
                                c.Item().Text(string.IsNullOrWhiteSpace(b.CompanyName) ? "TALNOMEX WORKSHOP SERVICES" : b.CompanyName).Bold().FontSize(13).FontColor("#0f172a");
                                if (!string.IsNullOrWhiteSpace(b.CompanyRegNo)) c.Item().Text("Reg No: " + b.CompanyRegNo).FontSize(8).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(b.CompanyVatNo)) c.Item().Text("VAT Reg No: " + b.CompanyVatNo).FontSize(8).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(fullCompanyAddr)) c.Item().Text(fullCompanyAddr).FontSize(8).FontColor("#475569");
                                // Blank parts become empty strings and are then filtered out, so
                                // the " | " separator appears only when both parts exist. For
                                // example, a phone number with no email yields just "Tel: …".
                                var compContact = string.Join(" | ", new[] {
                                    string.IsNullOrWhiteSpace(b.CompanyTel) ? "" : "Tel: " + b.CompanyTel,
                                    string.IsNullOrWhiteSpace(b.CompanyEmail) ? "" : "Email: " + b.CompanyEmail
                                }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                if (!string.IsNullOrWhiteSpace(compContact)) c.Item().Text(compContact).FontSize(8).FontColor("#475569");
                            });
                        });

                        // The 6:5 relative weights give the company block slightly more width than
                        // the document identity column.
                        row.RelativeItem(5).Column(col2 =>
                        {
                            // Calls ToUpperInvariant on DocType directly, so DocType must not be
                            // null here. The DocType comparisons later in the method are exact,
                            // case-sensitive matches on the unconverted value.
                            col2.Item().Text(b.DocType.ToUpperInvariant())
                                .FontSize(11).Bold().FontColor(b.DocColor).LetterSpacing(1.2f);

                            // A null status omits this line. A status of exactly "ORIGINAL" prints
                            // green, and any other non-null status prints red.
                            if (b.PrintStatus != null)
                            {
                                col2.Item().PaddingTop(2)
                                    .Text(b.PrintStatus)
                                    .FontSize(8)
                                    .Bold()
                                    .FontColor(b.PrintStatus == "ORIGINAL" ? "#059669" : "#dc2626");
                            }


                            col2.Item().Text(b.DocNo).FontSize(10).Bold().FontColor("#0f172a");
                            col2.Item().Text($"Date: {b.InvoiceDate}").FontSize(8).FontColor("#475569");
                            // The jobcard appears in the header only for VAT invoices. Credit
                            // notes show it inside their invoice reference panel instead.
                            if (b.DocType == "VAT Invoice" && !string.IsNullOrWhiteSpace(b.JobcardNo))
                                col2.Item().Text("Jobcard: " + b.JobcardNo).FontSize(8).FontColor("#475569");

                            // The fallbacks apply only when the value is null. An empty string
                            // prints as an empty value after the label.
                            col2.Item().Text($"Payment Terms: {b.Terms ?? "COD"}").FontSize(8).FontColor("#475569");
                            col2.Item().Text($"Vat Status: {b.VatName ?? "Standard VAT"}").FontSize(8).FontColor("#475569");
                        });
                    });

                    col.Item().PaddingVertical(6).LineHorizontal(1.5f).LineColor("#0f172a");

                    col.Item().Row(row =>
                    {
                        row.RelativeItem(6).Column(c =>
                        {
                            c.Item().Text(b.CustomerTitleName).Bold().FontSize(10).FontColor("#0f172a");
                            if (!string.IsNullOrWhiteSpace(b.CustomerCode)) c.Item().Text("Account Code: " + b.CustomerCode).FontSize(8).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(fullCustomerAddr)) c.Item().PaddingTop(4).Text(fullCustomerAddr).FontSize(8).FontColor("#475569");
                            // Built the same way as the company contact line, but the parts are
                            // joined with two spaces rather than a pipe.
                            var custContact = string.Join("  ", new[] {
                                string.IsNullOrWhiteSpace(billTel) ? "" : "Tel: " + billTel,
                                string.IsNullOrWhiteSpace(emailAddress) ? "" : "Email: " + emailAddress
                            }.Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (!string.IsNullOrWhiteSpace(custContact)) c.Item().Text(custContact).FontSize(8).FontColor("#475569");
                            // CC is shown whenever it is non-null, so an empty string still prints
                            // a bare "CC: " line.
                            if (b.CC != null) c.Item().Text("CC: " + b.CC).FontSize(8).FontColor("#475569");
                        });

                        // This panel and the credit-note panel below are mutually exclusive
                        // because DocType can equal only one value. For any other type no
                        // right-hand item is added, and the customer column then takes the whole
                        // row width.
                        if (b.DocType == "VAT Invoice" || b.DocType == "Quote")
                        {
                            row.RelativeItem(5).Column(c =>
                            {
                                c.Item().AlignRight().Text("DELIVER TO / CONTACT").Bold().FontSize(9).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(deliverAttn)) c.Item().AlignRight().Text(deliverAttn).FontSize(8.5f).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(billTel)) c.Item().AlignRight().Text("Tel: " + billTel).FontSize(8.5f).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(emailAddress)) c.Item().AlignRight().Text("Email: " + emailAddress).FontSize(8.5f).FontColor("#475569");
                                // The equipment lines print only when an Equipment object is
                                // attached. Description and SN are always printed, even when
                                // blank, while Year, Model and Notes are skipped when blank.
                                if (b.Equipment != null)
                                {
                                    c.Item().PaddingTop(8).AlignRight().Text("ASSET / ASSET").Bold().FontSize(9).FontColor("#475569");
                                    c.Item().AlignRight().Text($"Description: {b.Equipment.Description}").FontSize(8).FontColor("#475569");
                                    c.Item().AlignRight().Text($"SN: {b.Equipment.AssetNumber}").FontSize(8).FontColor("#475569");
                                    if (!string.IsNullOrWhiteSpace(b.Equipment.Year)) c.Item().AlignRight().Text($"Year: {b.Equipment.Year}").FontSize(8).FontColor("#475569");
                                    if (!string.IsNullOrWhiteSpace(b.Equipment.Model)) c.Item().AlignRight().Text($"Model: {b.Equipment.Model}").FontSize(8).FontColor("#475569");
                                    if (!string.IsNullOrWhiteSpace(b.Equipment.ConditionNotes)) c.Item().AlignRight().Text($"Notes: {b.Equipment.ConditionNotes}").FontSize(8).FontColor("#475569");
                                }
                            });
                        }

                        if (b.DocType == "Credit Note")
                        {
                            // A tinted, bordered panel for credit notes that identifies the
                            // original invoice. Each label sits in a fixed 88-point column so the
                            // values line up.
                            row.RelativeItem(5).PaddingLeft(10).Background("#fff7f7").Border(1).BorderColor("#fda4af").Column(c =>
                            {
                                c.Item().Text("INVOICE REFERENCE").Bold().FontSize(9).FontColor("#be123c");
                                c.Item().Row(row2 =>
                                {
                                    row2.ConstantItem(88).Text("Invoice No").FontColor("#333");
                                    row2.RelativeItem().Text(b.InvoiceReference ?? "");
                                });
                                c.Item().Row(row2 =>
                                {
                                    row2.ConstantItem(88).Text("Invoice Date").FontColor("#333");
                                    // A null ArInvDate yields an empty cell. Otherwise the date is
                                    // formatted as a two-digit day, an abbreviated month name and
                                    // a four-digit year.
                                    row2.RelativeItem().Text(string.IsNullOrWhiteSpace(b.ArInvDate?.ToString("dd MMM yyyy")) ? "" : b.ArInvDate?.ToString("dd MMM yyyy") ?? "");
                                });
                                c.Item().Row(row2 =>
                                {
                                    row2.ConstantItem(88).Text("Jobcard").FontColor("#333");
                                    row2.RelativeItem().Text(b.JobcardNo ?? "");
                                });
                                c.Item().Row(row2 =>
                                {
                                    row2.ConstantItem(88).Text("Order No").FontColor("#333");
                                    row2.RelativeItem().Text(b.OrderNo ?? "");
                                });
                                c.Item().Row(row2 =>
                                {
                                    row2.ConstantItem(88).Text("Invoice Amount").FontColor("#333");
                                    // The amount prints only when the currency symbol value is
                                    // non-blank. N2 adds group separators and two decimals, so
                                    // 1234.5 renders as "1,234.50" under an English-style culture.
                                    row2.RelativeItem().Text(string.IsNullOrWhiteSpace(mSym) ? "" : mSym + " " + (b.ArInvAmount?.ToString("N2") ?? ""));
                                });
                            });
                        }
                    });

                    // An empty padded item that leaves a gap between the header and the first
                    // content row on every page.
                    col.Item().PaddingTop(8);
                });

                page.Content().Column(col =>
                {
                    // The column heading row takes its texts from the precomputed heading values
                    // (date, description, quantity, unit).
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1f).Text(dateTxt).FontSize(8.5f).FontColor("#333");
                        row.RelativeItem(3f).Text(descTxt).FontSize(8.5f).FontColor("#333");
                        row.RelativeItem(0.9f).AlignRight().Text(uQtyTxt).FontSize(8.5f).FontColor("#333");
                        row.RelativeItem(1.4f).AlignRight().Text(uUnitTxt).FontSize(8.5f).FontColor("#333");
                    });
                    col.Item().LineHorizontal(0.5f).LineColor("#ccc");

                    // Formal types get per-line priced rows. Any other DocType takes the
                    // summary-card layout in the else branch.
                    bool isFormal = b.DocType == "VAT Invoice" || b.DocType == "Quote" || b.DocType == "Credit Note";

                    // A local helper that prefers a trimmed equipment description, then "SN: "
                    // plus the trimmed asset number, then the trimmed fallback. A null eq goes
                    // straight to the fallback. For example, a blank description with asset number
                    // " A12 " returns "SN: A12".
                    string GetDisplayUnit(MedicalEquipmentInventory? eq, string? fallbackDesc)
                    {
                        if (!string.IsNullOrWhiteSpace(eq?.Description)) return eq!.Description!.Trim();
                        if (!string.IsNullOrWhiteSpace(eq?.AssetNumber)) return "SN: " + eq!.AssetNumber!.Trim();
                        return fallbackDesc?.Trim() ?? "";
                    }

                    foreach (var g in b.AssetGroups)
                    {
                        if (isFormal)
                        {
                            // Passing a null fallback means a group without equipment produces an
                            // empty string, not the group's AssetDesc.
                            string assetDisp = GetDisplayUnit(g.Equipment, null);

                            foreach (var l in g.Lines)
                            {
                                // Each line becomes one bordered seven-column row with relative
                                // widths 1, 1, 4, 3, 1.2, 1.5 and 1.8, which sum to 13.5 shares.
                                col.Item().Border(0.5f).BorderColor("#cbd5e1").PaddingVertical(5).Padding(6)
                                    .Row(row =>
                                    {
                                        row.RelativeItem(1).Text(l.LDate ?? "").FontSize(7).FontColor("#475569");
                                        row.RelativeItem(1).Text(l.UnitNo ?? "").FontSize(9).FontColor("#0f172a");
                                        row.RelativeItem(4).Text(l.Codes ?? "").FontSize(9).FontColor("#475569");
                                        // The asset display is used only when Description is null.
                                        // An empty description stays empty.
                                        row.RelativeItem(3).PaddingLeft(8).Text(l.Description ?? assetDisp ?? "").FontSize(9).FontColor("#0f172a");
                                        // A null quantity prints as 0.00. F2 gives two decimals
                                        // without group separators, unlike the N2 used for totals.
                                        row.RelativeItem(1.2f).AlignRight().Text((l.Qty ?? 0m).ToString("F2")).FontSize(9).Bold().FontColor("#0f172a");
                                        // Null prices and totals print as "0.00" after the
                                        // currency symbol value. These cells use F2, so large
                                        // amounts show no thousands separators.
                                        row.RelativeItem(1.5f).AlignRight().Text($"{symbolSpecified} {l.PriceWithMarkupIncl?.ToString("F2") ?? "0.00"}").FontSize(8).Bold().FontColor("#0f172a").Bold();
                                        row.RelativeItem(1.8f).AlignRight().Text($"{symbolSpecified} {l.TotalLineInclusive?.ToString("F2") ?? "0.00"}").FontSize(9).Bold().FontColor("#0f172a");
                                    });
                                // A 2-point spacer keeps the bordered line rows from touching.
                                col.Item().Height(2);
                            }
                        }
                        else
                        {
                            // The non-formal layout first draws a shaded summary card for the
                            // group, split into asset, warranty and totals columns with widths
                            // 4:4:3.
                            col.Item().Background("#f8fafc").Border(1).BorderColor("#e2e8f0").Padding(10).Row(row =>
                            {
                                row.RelativeItem(4).Column(c =>
                                {
                                    if (g.Equipment != null)
                                    {
                                        // Here the group's AssetDesc serves as the last fallback,
                                        // so a group with equipment still gets a display name when
                                        // the description and asset number are blank.
                                        string groupDisp = GetDisplayUnit(g.Equipment, g.AssetDesc);

                                        if (!string.IsNullOrWhiteSpace(groupDisp))
                                        {
                                            c.Item().Text("ASSET / EQUIPMENT").Bold().FontSize(8).FontColor("#0f172a");
                                            c.Item().Text(groupDisp).FontSize(9).Bold().FontColor("#0f172a");
                                            if (g.Equipment != null && !string.IsNullOrWhiteSpace(g.Equipment.AssetNumber))
                                                c.Item().Text($"Asset #: {g.Equipment.AssetNumber}").FontSize(8).FontColor("#475569");
                                        }

                                        // The serial number and jobcard lines do not depend on
                                        // groupDisp. The jobcard shown is the document number
                                        // itself.
                                        if (!string.IsNullOrWhiteSpace(g.Equipment!.SerialNumber))
                                        {
                                            c.Item().Text("Serial No: " + g.Equipment.SerialNumber).FontSize(8).FontColor("#475569");
                                        }
                                        c.Item().Text($"Jobcard: {b.DocNo}").FontSize(8).FontColor("#475569");
                                    }
                                    else
                                    {
                                        // Groups without equipment are labelled as general
                                        // services. AssetCode is preferred over AssetDesc, and at
                                        // most one of them is printed.
                                        c.Item().Text("General Services / Parts").Bold().FontSize(8).FontColor("#0f172a");
                                        if (!string.IsNullOrWhiteSpace(g.AssetCode)) c.Item().Text("Asset: " + g.AssetCode).FontSize(8).FontColor("#475569");
                                        else if (!string.IsNullOrWhiteSpace(g.AssetDesc)) c.Item().Text("Asset: " + g.AssetDesc).FontSize(8).FontColor("#475569");
                                    }
                                });

                                row.RelativeItem(4).Column(c =>
                                {
                                    // Collects whichever warranty facts exist. Warranty "12" with
                                    // an expiry date gives "Days: 12 | Expires …", and neither
                                    // gives "None".
                                    var warrantyParts = new List<string>();
                                    if (!string.IsNullOrWhiteSpace(g.Warranty)) warrantyParts.Add("Days: " + g.Warranty);
                                    if (g.WarrantyExpiry != null) warrantyParts.Add("Expires " + g.WarrantyExpiry.Value.ToString("dd MMM yyyy"));
                                    c.Item().Text("WARRANTY SPEC").Bold().FontSize(8).FontColor("#0f172a");
                                    c.Item().Text(warrantyParts.Count > 0 ? string.Join(" | ", warrantyParts) : "None").FontSize(8).FontColor("#475569");
                                });

                                row.RelativeItem(3).AlignRight().Column(c =>
                                {
                                    // Net is the plain sum of the two totals, so the sign stored
                                    // in CreditTotal decides whether credits reduce it. For
                                    // example, 1000 and -200 give 800.
                                    decimal net = g.LineTotal + g.CreditTotal;
                                    c.Item().Row(r =>
                                    {
                                        r.RelativeItem().Text(sumLabelTxt).FontSize(8).FontColor("#475569");
                                        // The gross group total uses a literal "R" prefix rather
                                        // than the currency symbol value used in formal rows.
                                        r.ConstantItem(110).AlignRight().Text($"R {g.LineTotal:N2}").FontSize(8).FontColor("#475569");
                                    });
                                    // The net contribution row appears only when the group's net
                                    // differs from the document Total. A single-group document
                                    // whose net equals the total does not repeat the same figure.
                                    if ((g.LineTotal + g.CreditTotal) != b.Total)
                                    {
                                        c.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text("NET CONTRIBUTION").Bold().FontSize(8.5f).FontColor("#047857");
                                            r.ConstantItem(120).AlignRight().Text($"R {net:N2}").Bold().FontSize(9).FontColor("#047857");
                                        });
                                    }
                                });
                            });

                            col.Item().Height(4);
                            // Lines under the card show only date, description and quantity. The
                            // quantity uses default decimal formatting, and a null quantity prints
                            // nothing.
                            foreach (var l in g.Lines)
                            {
                                col.Item().BorderLeft(1).BorderRight(1).BorderColor("#e2e8f0").PaddingVertical(5).Padding(6)
                                    .Row(row =>
                                    {
                                        row.RelativeItem(1f).Text(l.LDate ?? "").FontSize(8).FontColor("#475569");
                                        row.RelativeItem(6f).Text(l.Description ?? "").FontSize(8.5f);
                                        row.RelativeItem(1.5f).AlignRight().Text($"{l.Qty}").FontSize(8.5f);
                                    });
                                col.Item().LineHorizontal(0.5f).LineColor("#e2e8f0");
                            }
                            // A 6-point gap separates one group's lines from the next group's
                            // card.
                            col.Item().Height(6);
                        }
                    }

                    col.Item().Height(8);
                    // The empty 220-point item placed after the bar leaves blank space on its
                    // right, so the total bar occupies only the remaining width.
                    col.Item().AlignRight().Row(row =>
                    {
                        row.RelativeItem().Background("#0f172a").Border(1).BorderColor("#0f172a").PaddingVertical(8).Padding(10)
                            .Row(tr =>
                            {
                                tr.RelativeItem(1).Text("TOTAL INCLUSIVE (ZAR):").Bold().FontSize(8.5f).FontColor(Colors.White);
                                // TotalIncl is printed with a literal "R" prefix and N2
                                // formatting, independent of the per-group totals shown above.
                                tr.RelativeItem(1).AlignRight().Text($"R {b.TotalIncl:N2}").Bold().FontSize(9.5f).FontColor(Colors.White);
                            });
                        row.ConstantItem(220);
                    });
                    // VAT invoices stop at the inclusive total. Every other type gets one
                    // adjustment box and, optionally, a balance line.
                    if (b.DocType != "VAT Invoice")
                    {
                        bool isCN = b.DocType == "Credit Note";
                        col.Item().AlignRight().PaddingTop(3).Row(row =>
                        {
                            var noteBox = row.RelativeItem().Border(1).BorderColor("#e2e8f0").PaddingVertical(8).Padding(10);
                            // Credit notes show CreditTotal prefixed with a literal "-R", and all
                            // other non-VAT-invoice types show DebitTotal prefixed with "+R". The
                            // sign is fixed text placed in front of the formatted value.
                            if (isCN)
                            {
                                noteBox.Row(tr =>
                                {
                                    tr.RelativeItem(1).Text("Less Credit Notes:").FontSize(8).FontColor("#be123c");
                                    tr.RelativeItem(1).AlignRight().Text($"-R {b.CreditTotal:N2}").Bold().FontSize(8).FontColor("#be123c");
                                });
                            }
                            else
                            {
                                noteBox.Row(tr =>
                                {
                                    tr.RelativeItem(1).Text("Plus Debit Notes:").FontSize(8).FontColor("#b45309");
                                    tr.RelativeItem(1).AlignRight().Text($"+R {b.DebitTotal:N2}").Bold().FontSize(8).FontColor("#b45309");
                                });
                            }
                            row.ConstantItem(220);
                        });

                        // The balance line is drawn only when BalanceDue has a value, and it uses
                        // the same trailing 220-point gap as the boxes above.
                        if (b.BalanceDue != null)
                        {
                            col.Item().AlignRight().PaddingTop(3).Row(row =>
                            {
                                row.RelativeItem().Border(1).BorderColor("#e2e8f0").PaddingVertical(8).Padding(10)
                                    .Row(tr =>
                                    {
                                        tr.RelativeItem(1).Text("Net Balance Due:").Bold().FontSize(8.5f).FontColor("#065f46");
                                        tr.RelativeItem(1).AlignRight().Text($"R {b.BalanceDue.Value:N2}").Bold().FontSize(9).FontColor("#047857");
                                    });
                                row.ConstantItem(220);
                            });
                        }
                    }
                });

                page.Footer().PaddingTop(6).BorderTop(0.5f).BorderColor("#e2e8f0").Row(row =>
                {
                    // The timestamp comes from DateTime.Now, so it reflects the server's local
                    // clock at layout time. A blank CompanyName leaves an empty segment between
                    // the bullets.
                    row.RelativeItem().Text($"Official Computer-Generated Tax Document • {b.CompanyName} • Printed {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(7).FontColor("#94a3b8");
                    row.ConstantItem(80).AlignRight().Text(t =>
                    {
                        t.DefaultTextStyle(x => x.FontSize(7).FontColor("#94a3b8"));
                        // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in
                        // during rendering, giving "Page 2 of 3" on the second of three pages.
                        t.Span("Page "); t.CurrentPageNumber(); t.Span(" of "); t.TotalPages();
                    });
                });
            });
        }
    }
}
