/*
 * Serves stored maintenance documents as JSON or as a rendered A4 PDF, and runs uploaded supplier
 * invoice scans through AI extraction and matching against the ERP tables. Both document endpoints
 * load the same MaintenanceDocumentBundle through BuildMaintenanceDocumentBundleAsync. They then
 * either project it to a JSON shape or pass it to the QuestPDF renderer. The scan endpoint
 * validates the upload, checks that the matching AI ingestion feature is enabled, extracts fields
 * and logs token usage. It then stages the file under a random token in a temp folder and tries to
 * resolve the supplier, the vehicle or trailer, and the job card. Lookup failures after staging
 * only log a warning, so the client still gets the token and any matches found before the failure.
 */
using System.Data;
using System.Linq;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// Builds the 200 response for the document endpoints from an already loaded bundle.
        /// Nothing is queried or recomputed here: every value, including the footer totals, is
        /// copied from the bundle as stored.
        /// </summary>
        private static Microsoft.AspNetCore.Mvc.IActionResult ToJsonDocumentResponse(MaintenanceDocumentBundle b)
        {
            // Many values go out under two or three keys, so a client using either naming scheme
            // reads the same data. For example, EntityCode is sent as dhSubcode, debtorCode and
            // accountCode, and company VAT as trnVatno and vatRegNo. Dropping one key can break a
            // consumer that reads only that key. A blank EntityName falls back to the code. Blank
            // order, docket, reference and original invoice numbers become null rather than empty
            // strings. physAdd3 joins only the non-blank address parts, so "A", "" and "B" give
            // "A, B".
            return new OkObjectResult(new
            {
                header = new
                {
                    dhType = b.NormDocType,
                    docTitle = b.DocTitle,
                    dhTranno = b.DocNo,
                    dhDate = b.DocDate,
                    finPeriod = b.FinPeriod,
                    dhSubcode = b.EntityCode,
                    debtorCode = b.EntityCode,
                    accountCode = b.EntityCode,
                    dhSubname = string.IsNullOrWhiteSpace(b.EntityName) ? b.EntityCode : b.EntityName,
                    debtorName = string.IsNullOrWhiteSpace(b.EntityName) ? b.EntityCode : b.EntityName,
                    dhVatno = b.EntityVatNo,
                    debtorVatNo = b.EntityVatNo,
                    dhRegno = b.EntityRegNo,
                    debtorRegNo = b.EntityRegNo,
                    debtorAddress = b.EntityAddress,
                    address = b.EntityAddress,
                    contactPerson = b.EntityContact,
                    tel = b.EntityTel,
                    jobCardNo = b.JobCardNo,
                    orderNo = (string.IsNullOrWhiteSpace(b.OrderNo) ? null : b.OrderNo),
                    docketNo = (string.IsNullOrWhiteSpace(b.DocketNo) ? null : b.DocketNo),
                    refNo = (string.IsNullOrWhiteSpace(b.RefNo) ? null : b.RefNo),
                    trnOrgno = (string.IsNullOrWhiteSpace(b.OriginalInvNo) ? null : b.OriginalInvNo),
                    vehicleRegNo = b.VehicleReg,
                    vehicleReg = b.VehicleReg,
                    trailerRegNo = b.TrailerReg,
                    fleetNo = b.FleetNo,
                    kmReading = b.KmReading,
                    reason = b.Reason
                },
                companyInfo = new
                {
                    trnName = b.CompanyName,
                    name = b.CompanyName,
                    trnRegno = b.CompanyRegNo,
                    regNo = b.CompanyRegNo,
                    trnVatno = b.CompanyVatNo,
                    vatRegNo = b.CompanyVatNo,
                    telephone = b.CompanyTel,
                    telephoneNo = b.CompanyTel,
                    fax = b.CompanyFax,
                    trnEmail = b.CompanyEmail,
                    email = b.CompanyEmail,
                    physAdd1 = b.CompanyPhys1,
                    physAdd2 = b.CompanyPhys2,
                    trnPhysCode = b.CompanyPhysCode,
                    physAdd3 = string.Join(", ", new[] { b.CompanyPhys1, b.CompanyPhys2, b.CompanyPhysCode }
                        .Where(s => !string.IsNullOrWhiteSpace(s))),
                    postalAdd = b.CompanyPostal,
                    trnBank = b.BankName,
                    bankName = b.BankName,
                    branchName = b.BranchName,
                    trnBrno = b.BranchCode,
                    branchCode = b.BranchCode,
                    trnAccno = b.AccountNo,
                    accNo = b.AccountNo,
                    imageData = b.LogoBase64
                },
                selectedTemplate = b.SelectedTemplate,
                availableTemplates = b.AvailableTemplates,
                lines = b.Lines.Select(l => new
                {
                    lineNo = l.LineNo,
                    stockCode = l.StockCode,
                    stockCodeCode = l.StockCode,
                    category = l.Category,
                    description = l.Description,
                    truckRegNo = l.TruckRegNo,
                    trailerRegNo = l.TrailerRegNo,
                    glAccount = l.GlAccount,
                    qty = l.Qty,
                    rate = l.Rate,
                    subtotal = l.Subtotal,
                    vatPerc = l.VatPerc,
                    vat = l.Vat,
                    total = l.Total
                }).ToList(),
                footer = new
                {
                    subtotalExcl = b.SubtotalExcl,
                    subtotal = b.SubtotalExcl,
                    vatAmount = b.VatAmount,
                    vat = b.VatAmount,
                    totalIncl = b.TotalIncl,
                    total = b.TotalIncl,
                    creditTotal = b.CreditTotal,
                    debitTotal = b.DebitTotal,
                    balanceDue = b.BalanceDue
                }
            });
        }

        /// <summary>
        /// Renders the bundle as PDF bytes with QuestPDF. The colours, the entity heading and the
        /// layout are chosen from NormDocType and from which optional bundle fields are filled.
        /// Content longer than one page flows onto further pages under the same header and footer.
        /// </summary>
        private static byte[] GenerateMaintenanceDocumentPdfBytes(MaintenanceDocumentBundle b)
        {
            // QuestPDF needs a license type set before it generates a document. This is a
            // process-wide setting, so setting it on each call is harmless.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

            // The accent colour drives the header border, the title, the document number and the
            // total row. Any type not listed gets the dark default.
            string accentColor = b.NormDocType switch
            {
                "CREDIT_NOTE" => "#be123c", // rose / red
                "DEBIT_NOTE" => "#b45309", // amber
                "CUSTOMER_INVOICE" => "#0369a1", // teal/sky
                _ => "#0f172a" // dark default
            };

            // The badge background uses the same type keys as the accent switch. A new document
            // type needs an entry in both, and also in the heading and file-name prefix switches.
            string badgeBg = b.NormDocType switch
            {
                "CREDIT_NOTE" => "#ffe4e6",
                "DEBIT_NOTE" => "#fef3c7",
                "CUSTOMER_INVOICE" => "#e0f2fe",
                _ => "#f1f5f9"
            };

            // Only CUSTOMER_INVOICE labels the entity as a debtor; every other type, including
            // unknown ones, labels it as a creditor or supplier.
            string entityHeading = b.NormDocType == "CUSTOMER_INVOICE" ? "BILLED CUSTOMER / DEBTOR:" : "CREDITOR / SUPPLIER:";

            // Same non-blank join as physAdd3 in the JSON response, so the PDF and JSON show the
            // same one-line company address.
            string fullCompanyAddr = string.Join(", ", new[] { b.CompanyPhys1, b.CompanyPhys2, b.CompanyPhysCode }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            // The logo is used only if it has more than 16 bytes and starts with the PNG (0x89
            // 0x50) or JPEG (0xFF 0xD8) signature. Any other format, or a null or tiny array, gets
            // the "LOGO" placeholder box instead.
            bool hasLogo = b.LogoBytes != null && b.LogoBytes.Length > 16 && 
                           ((b.LogoBytes[0] == 0x89 && b.LogoBytes[1] == 0x50) || (b.LogoBytes[0] == 0xFF && b.LogoBytes[1] == 0xD8));

            // A local builder lets the identical layout be built twice, once with the logo and
            // once without, from the same captured values.
            IDocument BuildDocument(bool includeLogo)
            {
                return Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(1.5f, Unit.Centimetre);
                        // The default style applies to every text element. The explicit FontSize
                        // calls below override only the size and keep Arial and the colour.
                        page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Arial").FontColor("#1c1c1c"));

                        // 👤 OOP Visual Block: Company Branding Header
                        page.Header().Column(col =>
                        {
                            // The branding box is one row: a 60pt logo cell, the company block
                            // taking the remaining width, and a 170pt title column.
                            col.Item().PaddingBottom(10).Border(1).BorderColor(accentColor).Padding(10)
                                .Row(row =>
                                {
                                    // Company Logo Placeholder
                                    if (includeLogo)
                                    {
                                        // FitArea scales the image to fit inside the 60 by 45 box
                                        // while keeping its aspect ratio.
                                        row.ConstantItem(60).Height(45).Image(b.LogoBytes).FitArea();
                                    }
                                    else
                                    {
                                        row.ConstantItem(60).Height(45).Background("#f1f5f9").AlignCenter().AlignMiddle()
                                           .Text("LOGO").FontSize(10).Bold().FontColor(accentColor);
                                    }

                                    row.RelativeItem().PaddingLeft(10).Column(left =>
                                    {
                                        left.Item().Text(b.CompanyName).FontSize(12).Bold().FontColor(accentColor);
                                        left.Item().Text(fullCompanyAddr).FontSize(7.5f);

                                        // Blank registration, telephone and fax print as N/A. The
                                        // email is printed as stored, even when blank.
                                        string reg = string.IsNullOrWhiteSpace(b.CompanyRegNo) ? "N/A" : b.CompanyRegNo;
                                        string tel = string.IsNullOrWhiteSpace(b.CompanyTel) ? "N/A" : b.CompanyTel;
                                        left.Item().PaddingTop(1).Text($"Reg: {reg}  |  Tel: {tel}").FontSize(7);
                                        left.Item().Text($"Email: {b.CompanyEmail} | Fax: {(string.IsNullOrWhiteSpace(b.CompanyFax) ? "N/A" : b.CompanyFax)}").FontSize(7);
                                    });

                                    // The badge shows DocTitle, so the heading text comes from the
                                    // bundle rather than from the type switches above.
                                    row.ConstantItem(170).AlignRight().AlignTop().Column(right =>
                                    {
                                        right.Item().Background(badgeBg).Padding(4).AlignCenter().Text(b.DocTitle).FontSize(11).Bold().FontColor(accentColor);
                                        right.Item().PaddingTop(2).AlignCenter().Text($"VAT No: {b.CompanyVatNo}").FontSize(6.5f).Bold();
                                    });
                                });
                        });

                        // 👤 OOP Visual Block: Document Content Layout
                        page.Content().PaddingTop(8).Column(col =>
                        {
                            // Account & Document Details Table
                            col.Item().Table(table =>
                            {
                                // The 350pt entity block sits on the left and the numbering block
                                // takes the rest of the page width.
                                table.ColumnsDefinition(c =>
                                {
                                    c.ConstantColumn(350);
                                    c.RelativeColumn();
                                });

                                // Left side: Billed Customer Block
                                table.Cell().Border(1).BorderColor("#94a3b8").Padding(8).Column(inCol =>
                                {
                                    // The entity code appears in brackets before the upper-cased
                                    // name, e.g. "[C001] NAME". The address on the next line is
                                    // upper-cased too.
                                    inCol.Item().Text($"{entityHeading} [{b.EntityCode}] {b.EntityName.ToUpperInvariant()}").FontSize(7.5f).Bold().FontColor(accentColor);
                                    inCol.Item().PaddingTop(2).Text(b.EntityAddress.ToUpperInvariant()).FontSize(7.5f);
                                    
                                    inCol.Item().PaddingTop(4).Row(subRow =>
                                    {
                                        subRow.RelativeItem().Text(t => { t.Span("VAT NO: ").Bold(); t.Span(b.EntityVatNo); });
                                        subRow.RelativeItem().Text(t => { t.Span("CO REG: ").Bold(); t.Span(b.EntityRegNo); });
                                    });

                                    // The fleet and mileage row appears only when the document has
                                    // a vehicle registration. A blank fleet number prints N/A, and
                                    // a KmReading of 0 also prints N/A. A reading of 125000 prints
                                    // unformatted as "125000".
                                    if (!string.IsNullOrWhiteSpace(b.VehicleReg))
                                    {
                                        string fleetVal = string.IsNullOrWhiteSpace(b.FleetNo) ? "N/A" : b.FleetNo;
                                        string kmVal = b.KmReading == 0 ? "N/A" : b.KmReading.ToString();
                                        inCol.Item().PaddingTop(4).Row(fleetRow =>
                                        {
                                            fleetRow.RelativeItem().Text(t => { t.Span("FLEET NO: ").Bold(); t.Span(fleetVal); });
                                            fleetRow.RelativeItem().Text(t => { t.Span("MILEAGE (KM): ").Bold(); t.Span(kmVal); });
                                        });
                                    }
                                });

                                // Right side: Document numbering block
                                table.Cell().Border(1).BorderColor("#94a3b8").Padding(8).Column(rightCol =>
                                {
                                    // The nested two-column table fills cells left to right, so
                                    // every label cell must be followed by exactly one value cell.
                                    // An unpaired cell would shift every later row.
                                    rightCol.Item().Table(rt =>
                                    {
                                        rt.ColumnsDefinition(c =>
                                        {
                                            c.ConstantColumn(70);
                                            c.RelativeColumn();
                                        });

                                        rt.Cell().PaddingBottom(4).Text("PERIOD:").Bold();
                                        // A null FinPeriod prints the literal "EXT-01".
                                        rt.Cell().PaddingBottom(4).Text(b.FinPeriod?.ToString() ?? "EXT-01");

                                        rt.Cell().Text($"{b.DocTitle} NO:").Bold();
                                        rt.Cell().Text(b.DocNo).FontSize(10%2 == 0 ? 10 : 8).Bold().FontColor(accentColor);

                                        rt.Cell().PaddingTop(2).Text("DATE:").Bold();
                                        // The date is always printed as yyyy/MM/dd, whatever the
                                        // server culture.
                                        rt.Cell().PaddingTop(2).Text(b.DocDate.ToString("yyyy/MM/dd"));

                                        // The job card and order rows are optional. Each is added
                                        // as a label/value pair, so the two-column alignment holds
                                        // whether or not they appear.
                                        if (b.JobCardNo != null)
                                        {
                                            rt.Cell().PaddingTop(2).Text("JOB CARD:").Bold();
                                            rt.Cell().PaddingTop(2).Text(b.JobCardNo.ToString());
                                        }
                                        if (!string.IsNullOrWhiteSpace(b.OrderNo))
                                        {
                                            rt.Cell().PaddingTop(1).Text("ORDER NO:").Bold();
                                            rt.Cell().PaddingTop(1).Text(b.OrderNo);
                                        }
                                    });
                                });
                            });

                            // Line items grid table
                            col.Item().PaddingTop(12).Table(table =>
                            {
                                // Twelve columns. The header and each line row must add exactly
                                // twelve cells in this order, because cells fill row by row. One
                                // missing or extra cell would push all later cells into the wrong
                                // columns.
                                table.ColumnsDefinition(c =>
                                {
                                    c.ConstantColumn(20);  // #
                                    c.ConstantColumn(65);  // Code
                                    c.RelativeColumn();    // Description
                                    c.ConstantColumn(60);  // Truck
                                    c.ConstantColumn(60);  // Trailer
                                    c.ConstantColumn(40);  // GL
                                    c.ConstantColumn(40);  // Qty
                                    c.ConstantColumn(50);  // Rate
                                    c.ConstantColumn(55);  // Subtotal
                                    c.ConstantColumn(40);  // VAT %
                                    c.ConstantColumn(45);  // VAT
                                    c.ConstantColumn(60);  // Total
                                });

                                // Cells in a table header repeat at the top of each page when the
                                // line table breaks across pages.
                                table.Header(header =>
                                {
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("#").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").PaddingLeft(2).Text("CODE").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").PaddingLeft(2).Text("DESCRIPTION").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("TRUCK").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("TRAILER").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("GL").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("QTY").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("RATE").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("SUBTOTAL").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("%VAT").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("VAT").FontSize(6.5f).Bold();
                                    header.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").AlignCenter().Text("TOTAL").FontSize(6.5f).Bold();
                                });

                                // One row per bundle line, in list order. An empty Lines list
                                // leaves only the header row.
                                foreach (var line in b.Lines)
                                {
                                    // A blank truck, trailer or GL account prints as "-" so these
                                    // narrow columns never look accidentally empty.
                                    string truck = string.IsNullOrWhiteSpace(line.TruckRegNo) ? "-" : line.TruckRegNo;
                                    string trailer = string.IsNullOrWhiteSpace(line.TrailerRegNo) ? "-" : line.TrailerRegNo;
                                    string gl = string.IsNullOrWhiteSpace(line.GlAccount) ? "-" : line.GlAccount;
                                    
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignCenter().Text(line.LineNo.ToString()).FontSize(6.5f);
                                    table.Cell().Border(1).BorderColor("#cbd5e1").PaddingLeft(2).Text(line.StockCode).FontSize(6.5f);
                                    // The description cell stacks the category beneath the
                                    // description in smaller grey italics, and only when a
                                    // category is present.
                                    table.Cell().Border(1).BorderColor("#cbd5e1").PaddingLeft(2).Column(descCol =>
                                    {
                                        descCol.Item().Text(line.Description).FontSize(6.5f);
                                        if (!string.IsNullOrWhiteSpace(line.Category))
                                        {
                                            descCol.Item().Text($"Cat: {line.Category}").FontSize(5.5f).Italic().FontColor("#64748b");
                                        }
                                    });
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignCenter().Text(truck).FontSize(6.5f);
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignCenter().Text(trailer).FontSize(6.5f);
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignCenter().Text(gl).FontSize(6.5f);
                                    // N2 uses the server's current culture for grouping and
                                    // decimals. Under en-US, 1234.5 prints "1,234.50"; under other
                                    // cultures the separators differ.
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignRight().Text(line.Qty.ToString("N2")).FontSize(6.5f);
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignRight().Text(line.Rate.ToString("N2")).FontSize(6.5f);
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignRight().Text(line.Subtotal.ToString("N2")).FontSize(6.5f);
                                    // The VAT percentage uses one decimal without grouping, so 15
                                    // prints "15.0".
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignCenter().Text(line.VatPerc.ToString("F1")).FontSize(6.5f);
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignRight().Text(line.Vat.ToString("N2")).FontSize(6.5f);
                                    table.Cell().Border(1).BorderColor("#cbd5e1").AlignRight().Text(line.Total.ToString("N2")).FontSize(6.5f);
                                }
                            });

                            // Financial aggregation grid
                            col.Item().PaddingTop(16).AlignRight().Width(240).Table(tr =>
                            {
                                // The totals block is 240pt wide and pushed to the right. Labels
                                // take the relative column and amounts the fixed 95pt column.
                                tr.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn();
                                    c.ConstantColumn(95);
                                });

                                tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text("SUBTOTAL").FontSize(6.5f).Bold();
                                tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text(b.SubtotalExcl.ToString("N2")).FontSize(7).Bold();

                                // The label text is fixed; the amount beside it is the bundle's
                                // VatAmount.
                                tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text("15.0% V.A.T.").FontSize(6.5f).Bold();
                                tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text(b.VatAmount.ToString("N2")).FontSize(7).Bold();

                                // The total row is shaded and coloured with the type's accent. Its
                                // label reads "INVOICE TOTAL" for every document type.
                                tr.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").Padding(4).AlignRight().Text("INVOICE TOTAL").FontSize(6.5f).Bold().FontColor(accentColor);
                                tr.Cell().Border(1).BorderColor("#94a3b8").Background("#f8fafc").Padding(4).AlignRight().Text(b.TotalIncl.ToString("N2")).FontSize(8).Bold().FontColor(accentColor);
                            });

                            // The brought-forward credit row is shown only for a non-zero
                            // CreditTotal. Negative values print with a minus sign.
                            if (b.CreditTotal != 0)
                            {
                                col.Item().PaddingTop(4).AlignRight().Width(240).Table(tr =>
                                {
                                    tr.ColumnsDefinition(c => { c.RelativeColumn(); c.ConstantColumn(95); });
                                    tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text("CREDIT BALANCE b/f:").FontSize(6.5f).Bold();
                                    tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text(b.CreditTotal.ToString("N2")).FontSize(7).Bold();
                                });
                            }
                            // The debit row is shown only for a non-zero DebitTotal, and it gates
                            // the balance-due row below.
                            if (b.DebitTotal != 0)
                            {
                                col.Item().PaddingTop(4).AlignRight().Width(240).Table(tr =>
                                {
                                    tr.ColumnsDefinition(c => { c.RelativeColumn(); c.ConstantColumn(95); });
                                    tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text("DEBIT BALANCE b/f:").FontSize(6.5f).Bold();
                                    tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text(b.DebitTotal.ToString("N2")).FontSize(7).Bold();
                                });
                                // The balance due is printed only inside the debit branch and only
                                // when it has a value. A bundle with DebitTotal 0 never shows it,
                                // even if BalanceDue is set.
                                if (b.BalanceDue != null)
                                {
                                    col.Item().PaddingTop(4).AlignRight().Width(240).Table(tr =>
                                    {
                                        tr.ColumnsDefinition(c => { c.RelativeColumn(); c.ConstantColumn(95); });
                                        tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text("BALANCE DUE:").FontSize(6.5f).Bold();
                                        tr.Cell().Border(1).BorderColor("#94a3b8").Padding(4).AlignRight().Text(b.BalanceDue.Value.ToString("N2")).FontSize(7).Bold();
                                    });
                                }
                            }
                        });

                        // 👤 OOP Visual Block: Document Footer
                        page.Footer().AlignCenter().Text("This is a computer-generated maintenance record and is valid only when authenticated by the logistics manager.").FontSize(6).Italic().FontColor("#64748b");
                    });
                });
            }

            // The first attempt includes the logo when the signature check passed. Any exception,
            // for example image bytes with a valid signature that fail to decode, triggers one
            // rebuild without the logo. An exception from the second attempt reaches the caller,
            // which answers 500.
            try
            {
                return BuildDocument(hasLogo).GeneratePdf();
            }
            catch
            {
                return BuildDocument(false).GeneratePdf();
            }
        }

        /// <summary>
        /// GET endpoint with every input in the query string. It loads the bundle and returns the
        /// JSON projection. The route form below also delegates here.
        /// </summary>
        [HttpGet("document")]
        public async Task<Microsoft.AspNetCore.Mvc.IActionResult> GetDocumentDetailsByQuery([FromQuery] string docType, [FromQuery] string docNo, [FromQuery] string? supplierCode = null, [FromQuery] int? templateId = null)
        {
            // Only docNo is checked here. docType, supplierCode and templateId pass unchecked to
            // BuildMaintenanceDocumentBundleAsync, which decides what they mean.
            if (string.IsNullOrWhiteSpace(docNo))
                return BadRequest(new { message = "Document number is required." });

            try
            {
                // The connection lives until the end of the try block, which is after the bundle
                // has been fully loaded.
                using var conn = _dbConnectionFactory.CreateConnection();
                var bundle = await BuildMaintenanceDocumentBundleAsync(conn, docType, docNo, supplierCode, templateId);
                return ToJsonDocumentResponse(bundle);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load maintenance document {DocType} #{DocNo}", docType, docNo);
                // The exception message is returned in the 500 body alongside the fixed message
                // and is also logged with the type and number.
                return StatusCode(500, new { message = "Failed to load document details", error = ex.Message });
            }
        }

        /// <summary>
        /// Route form of the same lookup. The catch-all {*docNo} takes the rest of the path as one
        /// value, so a number containing slashes still reaches the handler intact. Its parameter
        /// order differs from the query form, but the call below passes them in the right
        /// positions.
        /// </summary>
        [HttpGet("document/{docType}/{*docNo}")]
        public async Task<Microsoft.AspNetCore.Mvc.IActionResult> GetDocumentDetails(string docType, string docNo, [FromQuery] int? templateId = null, [FromQuery] string? supplierCode = null)
        {
            return await GetDocumentDetailsByQuery(docType, docNo, supplierCode, templateId);
        }

        /// <summary>
        /// Same loading path and docNo check as the JSON endpoint, but the bundle is rendered to a
        /// PDF download.
        /// </summary>
        [HttpGet("document-pdf")]
        public async Task<Microsoft.AspNetCore.Mvc.IActionResult> DownloadDocumentPdf([FromQuery] string docType, [FromQuery] string docNo, [FromQuery] string? supplierCode = null, [FromQuery] int? templateId = null)
        {
            if (string.IsNullOrWhiteSpace(docNo))
                return BadRequest(new { message = "Document number is required." });

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                var bundle = await BuildMaintenanceDocumentBundleAsync(conn, docType, docNo, supplierCode, templateId);
                var pdfBytes = GenerateMaintenanceDocumentPdfBytes(bundle);
                
                // Each run of characters outside letters, digits, underscore and hyphen becomes a
                // single underscore, then edge underscores are trimmed. For example, "INV/00123 A"
                // becomes "INV_00123_A". A null DocNo becomes "Document".
                string fileName = System.Text.RegularExpressions.Regex.Replace(bundle.DocNo ?? "Document", @"[^A-Za-z0-9_\-]+", "_").Trim('_');
                // A number made only of replaced characters, such as "///", trims to empty and
                // falls back to "Document".
                if (string.IsNullOrEmpty(fileName)) fileName = "Document";

                // The prefix follows the same type keys as the colour switches; any other type is
                // named as a supplier tax invoice.
                string prefix = bundle.NormDocType switch
                {
                    "CREDIT_NOTE" => "Credit_Note",
                    "DEBIT_NOTE" => "Debit_Note",
                    "CUSTOMER_INVOICE" => "Customer_Tax_Invoice",
                    _ => "Supplier_Tax_Invoice"
                };
                
                // With a download name, File sends the bytes as an attachment, e.g.
                // "Credit_Note_CN_0042.pdf" for a credit note numbered "CN-0042".
                return File(pdfBytes, "application/pdf", $"{prefix}_{fileName}.pdf");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate PDF for maintenance document {DocType} #{DocNo}", docType, docNo);
                return StatusCode(500, new { message = "Failed to generate PDF document", error = ex.Message });
            }
        }

        /// <summary>
        /// Returns a fixed folder under the system temp path, creating it when absent.
        /// CreateDirectory also succeeds if the folder already exists, so two requests racing
        /// between the check and the create do not fail.
        /// </summary>
        private static string GetSupplierScanStagingDirectory()
        {
            string stagingDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talnomex_supplier_scans");
            if (!System.IO.Directory.Exists(stagingDir))
            {
                System.IO.Directory.CreateDirectory(stagingDir);
            }
            return stagingDir;
        }

        /// <summary>
        /// Deletes staged scans created more than 24 hours ago, comparing UTC creation times. A
        /// file that cannot be read or deleted is skipped so the rest are still processed. If
        /// listing the folder fails, the whole pass is skipped. Nothing is thrown to the caller.
        /// </summary>
        private static void CleanupOldStagedSupplierScans(string stagingDir)
        {
            try
            {
                var cutoff = DateTime.UtcNow.AddHours(-24);
                var files = System.IO.Directory.GetFiles(stagingDir);
                foreach (var f in files)
                {
                    try
                    {
                        if (System.IO.File.GetCreationTimeUtc(f) < cutoff)
                        {
                            System.IO.File.Delete(f);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup errors
                    }
                }
            }
            catch
            {
                // Quietly skip cleanup on failure
            }
        }

        /// <summary>
        /// Maps a file extension, including its leading dot as Path.GetExtension returns it, to a
        /// MIME type, ignoring case. A null or unknown extension gives application/octet-stream.
        /// </summary>
        private static string GetMimeTypeFromExtension(string ext)
        {
            return (ext ?? string.Empty).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".jpg" or ".jpeg" => "image/jpeg",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased, so formatting differences vanish before
        /// comparing: "4012 345-678" gives "4012345678" and "ab-12" gives "AB12". Null or blank
        /// input gives an empty string, which the callers treat as no value through their length
        /// checks.
        /// </summary>
        private static string NormalizeAlphanumeric(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            return new string(input.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        /// <summary>
        /// POST endpoint for a supplier invoice scan. It validates the upload, checks the feature
        /// flag, extracts fields with AI and logs usage. It then stages the file and matches the
        /// supplier, vehicle or trailer, and job card. The client gets the staging token, the raw
        /// extraction result and the matches.
        /// </summary>
        [HttpPost("extract-supplier-invoice")]
        public async Task<Microsoft.AspNetCore.Mvc.IActionResult> ExtractSupplierInvoice([FromForm] IFormFile file, [FromForm] string mode = "direct", [FromForm] int? jobCardNo = null)
        {
            // A missing or zero-length upload is rejected before any other work.
            if (file == null || file.Length == 0)
            {
                return BadRequest(new { message = "Please select a PDF or image file to scan." });
            }

            // The limit is 15 × 1024 × 1024 = 15,728,640 bytes. It is checked against the reported
            // length before the stream is read.
            if (file.Length > 15 * 1024 * 1024) // Max 15 MB
            {
                return BadRequest(new { message = "Invoice file exceeds the maximum allowed size of 15 MB." });
            }

            string ext = System.IO.Path.GetExtension(file.FileName ?? string.Empty);
            // The extension must be in AllowedSupplierDocExtensions. A file name without an
            // extension is rejected outright.
            if (string.IsNullOrWhiteSpace(ext) || !AllowedSupplierDocExtensions.Contains(ext))
            {
                return BadRequest(new { message = "Unsupported file format. Accepted formats: PDF, JPG, JPEG, PNG, WEBP." });
            }

            // 1. Verify active AI Ingestion features before execution
            string normalizedMode = string.Equals(mode?.Trim(), "jobcard", StringComparison.OrdinalIgnoreCase)
                ? "jobcard"
                : "direct";

            // The mode is trimmed and compared ignoring case. Only "jobcard" selects the job card
            // path; anything else, including null, falls to "direct". Each mode checks its own
            // feature flag.
            AiIngestionFeature requiredFeature = normalizedMode == "jobcard"
                ? AiIngestionFeature.SupplierInvoicesFromJobcards
                : AiIngestionFeature.SupplierInvoicesMisc;

            string companyDb = _dbConnectionFactory.DatabaseName;
            // The flag is checked per company database. When it is off, the request ends with 403
            // before the file is read or sent for extraction.
            bool isEnabled = await _geminiService.IsAiFeatureEnabledAsync(companyDb, requiredFeature);
            if (!isEnabled)
            {
                string headingTitle = normalizedMode == "jobcard" ? "Supplier Invoices from Jobcards" : "Supplier Invoices Misc Process";
                return StatusCode(403, new { message = $"AI Document Ingestion for '{headingTitle}' is currently disabled. Enable it under Setup → Company → System Parameters → AI Ingestion." });
            }

            // 2. Buffer file streams
            byte[] fileBytes;
            // The whole upload, at most 15 MB, is buffered once because the same bytes are sent to
            // extraction and later written to the staging file.
            using (var ms = new System.IO.MemoryStream())
            {
                await file.CopyToAsync(ms);
                fileBytes = ms.ToArray();
            }

            // 3. Construct sanitized safe file name
            string baseName = System.IO.Path.GetFileNameWithoutExtension(file.FileName ?? "supplier_invoice");
            // The base name keeps only letters, digits, underscore, hyphen and space, is cut to 80
            // characters and is trimmed. For example, "Inv #12 (copy)" gives "Inv 12 copy". A name
            // with nothing left falls back to "supplier_invoice".
            string safeBaseName = new string(baseName.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ' ').Take(80).ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(safeBaseName)) safeBaseName = "supplier_invoice";
            // The lower-cased extension is appended. The extraction service and the billing log
            // both receive this cleaned name rather than the client's raw name.
            string safeFileName = safeBaseName + ext.ToLowerInvariant();

            // 4. Trigger AI extraction
            var extracted = await _geminiService.ExtractSupplierInvoiceDataAsync(fileBytes, safeFileName);

            // 5. Log AI token consumption stats via LogScanBillingAsync
            string analysisType = normalizedMode == "jobcard" ? "SUPPLIER_INV_JOBCARD" : "SUPPLIER_INV_MISC";
            // Usage is logged before the success check, so failed extractions are recorded too.
            // The analysis type follows the normalized mode, and the job card number is the one
            // the client sent.
            await _geminiService.LogScanBillingAsync(
                companyDb,
                "SupplierInvoice",
                safeFileName,
                jobCardNo,
                extracted.TokenCount,
                analysisType,
                extracted.Success,
                extracted.PageCount,
                extracted.PromptTokens,
                extracted.OutputAndThinkingTokens,
                extracted.ModelUsed,
                extracted.UsedGeminiAi
            );

            // On failed extraction the request ends with 400. Nothing is staged and no token is
            // returned.
            if (!extracted.Success)
            {
                return BadRequest(new { success = false, error = extracted.ErrorMessage ?? "AI extraction could not read this supplier invoice document." });
            }

            // 6. Stage file in secure temp staging directory
            string stagingDir = GetSupplierScanStagingDirectory();
            // Old scans are purged before the new file is written, so the new file is never a
            // candidate for deletion.
            CleanupOldStagedSupplierScans(stagingDir);

            // The "N" format gives 32 hex digits without hyphens. The file on disk is named only
            // by this token plus the extension, and the token is what the client must send back to
            // refer to the staged scan.
            string stagedToken = $"{Guid.NewGuid():N}";
            string stagedPath = System.IO.Path.Combine(stagingDir, stagedToken + ext.ToLowerInvariant());
            await System.IO.File.WriteAllBytesAsync(stagedPath, fileBytes);

            // 7. Query and match supplier, vehicle, and related job card in ERP database
            SupplierLookupItemDto? matchedSupplier = null;
            VehicleLookupItemDto? matchedVehicle = null;
            TrailerLookupItemDto? matchedTrailer = null;
            // A job card number supplied by the client is the starting value. In both modes it is
            // returned as given, without checking it against the database.
            int? matchedJobCardNo = jobCardNo;

            // All lookups share one connection and one try block. An exception here keeps whatever
            // was matched before it, and the response still reports success.
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // Load suppliers
                string suppSql = @"
                    SELECT TRIM(CRNUMBER) AS Code, TRIM(CRNUMBER) AS SubCode,
                           TRIM(COALESCE(CRNAME, '')) AS Name, TRIM(COALESCE(CRNAME, '')) AS SubName,
                           TRIM(COALESCE(CRE_VAT_NO, '')) AS VatNo,
                           TRIM(COALESCE(CRE_REG_NO, '')) AS RegNo,
                           COALESCE(SUBTYPES, 0) AS SubType
                    FROM subgeneralinfo
                    WHERE COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y';";
                // Every non-suspended supplier is loaded, with a null or blank SUSPENDED counting
                // as 'N', and matching happens in memory. With no ORDER BY, FirstOrDefault takes
                // whichever match the database returns first when several qualify.
                var suppliers = (await conn.QueryAsync<SupplierLookupItemDto>(suppSql)).ToList();

                // Normalize extracted VAT/Reg numbers
                string normExtractedVat = NormalizeAlphanumeric(extracted.SupplierVatNo);
                // The VAT number is kept in two forms: letters and digits upper-cased, and digits
                // only. This lets a prefixed VAT number still match a digits-only stored value.
                string digitsExtractedVat = new string((extracted.SupplierVatNo ?? string.Empty).Where(char.IsDigit).ToArray());

                // 1. Match by VAT Number
                if (!string.IsNullOrWhiteSpace(normExtractedVat) && normExtractedVat.Length >= 8)
                {
                    // The normalized VAT match needs at least 8 characters. The digits-only
                    // fallback needs at least 9 digits. For example, "VAT 4123456789" normalizes
                    // to "VAT4123456789", which misses a stored "4123456789", but its digits
                    // "4123456789" then match.
                    matchedSupplier = suppliers.FirstOrDefault(s => NormalizeAlphanumeric(s.VatNo) == normExtractedVat);
                    if (matchedSupplier == null && digitsExtractedVat.Length >= 9)
                    {
                        matchedSupplier = suppliers.FirstOrDefault(s => new string((s.VatNo ?? string.Empty).Where(char.IsDigit).ToArray()) == digitsExtractedVat);
                    }
                }

                // 2. Match by Company Registration Number
                string normExtractedReg = NormalizeAlphanumeric(extracted.SupplierRegNo);
                // The registration number is tried only when no VAT match was found, and only with
                // at least 6 normalized characters.
                if (matchedSupplier == null && !string.IsNullOrWhiteSpace(normExtractedReg) && normExtractedReg.Length >= 6)
                {
                    matchedSupplier = suppliers.FirstOrDefault(s => NormalizeAlphanumeric(s.RegNo) == normExtractedReg);
                }

                // 3. Match by Company Name
                if (matchedSupplier == null && !string.IsNullOrWhiteSpace(extracted.SupplierName))
                {
                    // Name matching runs only when VAT and registration both failed. It goes from
                    // strictest to loosest: exact case-insensitive comparison of the trimmed name,
                    // then normalized containment, then the core-name comparison.
                    string targetName = extracted.SupplierName.Trim();
                    string normTargetName = NormalizeAlphanumeric(targetName);
                    string coreTargetName = NormalizeSupplierName(targetName);

                    // 3a. Exact name match
                    matchedSupplier = suppliers.FirstOrDefault(s => string.Equals(s.Name, targetName, StringComparison.OrdinalIgnoreCase));

                    // 3b. Normalized letters/digits match (>= 4 chars length to avoid noise)
                    if (matchedSupplier == null)
                    {
                        // Containment works in both directions. "ABC Transport" normalizes to
                        // "ABCTRANSPORT", which is found inside a stored "ABC Transport (Pty) Ltd"
                        // ("ABCTRANSPORTPTYLTD"). The reverse direction also requires the stored
                        // normalized name to be at least 4 characters, so a short stored name such
                        // as "AB" cannot match every longer extracted name.
                        matchedSupplier = suppliers.FirstOrDefault(s =>
                            !string.IsNullOrWhiteSpace(normTargetName) && normTargetName.Length >= 4 &&
                            (NormalizeAlphanumeric(s.Name).Contains(normTargetName, StringComparison.OrdinalIgnoreCase) ||
                             (normTargetName.Contains(NormalizeAlphanumeric(s.Name), StringComparison.OrdinalIgnoreCase) && NormalizeAlphanumeric(s.Name).Length >= 4)));
                    }

                    // 3c. Core name match (after removing legal entity suffixes)
                    if (matchedSupplier == null)
                    {
                        // Names are compared again after NormalizeSupplierName, using equality
                        // or containment in either direction. Both core names must have at least 4
                        // characters.
                        matchedSupplier = suppliers.FirstOrDefault(s =>
                        {
                            if (string.IsNullOrWhiteSpace(coreTargetName) || coreTargetName.Length < 4) return false;
                            var coreDbName = NormalizeSupplierName(s.Name);
                            if (string.IsNullOrWhiteSpace(coreDbName) || coreDbName.Length < 4) return false;

                            return coreDbName.Equals(coreTargetName, StringComparison.OrdinalIgnoreCase) ||
                                   coreDbName.Contains(coreTargetName, StringComparison.OrdinalIgnoreCase) ||
                                   coreTargetName.Contains(coreDbName, StringComparison.OrdinalIgnoreCase);
                        });
                    }
                }

                // Load vehicles for match
                string normVehReg = NormalizeAlphanumeric(extracted.VehicleRegNo);
                // Vehicle lookup runs only when the extracted registration has at least 4
                // normalized characters. Otherwise both vehicle matches stay null.
                if (!string.IsNullOrWhiteSpace(normVehReg) && normVehReg.Length >= 4)
                {
                    string truckSql = @"
                        SELECT TRIM(REGISTRATIONO) AS RegNo,
                               TRIM(COALESCE(FLEETNO, '')) AS FleetNo,
                               TRIM(COALESCE(MAKE, '')) AS Make,
                               COSTGROUP AS CostGroup,
                               VEHGROUP AS VehGroup,
                               CATEGORY AS VehCategory
                        FROM truckinfo
                        WHERE REGISTRATIONO IS NOT NULL AND TRIM(REGISTRATIONO) != ''
                          AND COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y';";
                    var vehicles = (await conn.QueryAsync<VehicleLookupItemDto>(truckSql)).ToList();

                    // A truck matches on either its registration or its fleet number, both
                    // normalized, so a scan showing only the fleet number can still resolve the
                    // truck.
                    matchedVehicle = vehicles.FirstOrDefault(v =>
                        NormalizeAlphanumeric(v.RegNo) == normVehReg ||
                        (!string.IsNullOrWhiteSpace(v.FleetNo) && NormalizeAlphanumeric(v.FleetNo) == normVehReg));

                    // Trailers are queried only when no truck matched, so at most one of
                    // matchedVehicle and matchedTrailer is set. A trailer's fleet number falls
                    // back to its registration through COALESCE.
                    if (matchedVehicle == null)
                    {
                        string trailerSql = @"
                            SELECT DISTINCT
                                TRIM(REGISTRATIONNO) AS RegNo,
                                TRIM(COALESCE(FLEETNO, REGISTRATIONNO)) AS FleetNo,
                                TRIM(COALESCE(MAKE, '')) AS Make,
                                COSTGROUP AS CostGroup,
                                VEHGROUP AS VehGroup
                            FROM trailerainfo
                            WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != ''
                              AND COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y';";
                        var trailers = (await conn.QueryAsync<TrailerLookupItemDto>(trailerSql)).ToList();

                        matchedTrailer = trailers.FirstOrDefault(t =>
                            NormalizeAlphanumeric(t.RegNo) == normVehReg ||
                            (!string.IsNullOrWhiteSpace(t.FleetNo) && NormalizeAlphanumeric(t.FleetNo) == normVehReg));
                    }
                }

                // Job card resolution for job card invoice path
                if (normalizedMode == "jobcard")
                {
                    // Job card resolution runs only in job card mode, and only when the client did
                    // not supply a positive number.
                    if (!matchedJobCardNo.HasValue || matchedJobCardNo.Value <= 0)
                    {
                        if (extracted.JobCardNo.HasValue && extracted.JobCardNo.Value > 0)
                        {
                            // The extracted job card number is accepted only if that job card
                            // exists and is not invoiced. A null CNVOICED counts as 'N'.
                            string checkJobSql = "SELECT JOBCARDNO FROM jobcards WHERE JOBCARDNO = @JcNo AND COALESCE(CNVOICED, 'N') != 'Y' LIMIT 1;";
                            var validJc = await conn.QueryFirstOrDefaultAsync<int?>(checkJobSql, new { JcNo = extracted.JobCardNo.Value });
                            if (validJc.HasValue)
                            {
                                matchedJobCardNo = validJc.Value;
                            }
                        }

                        // Fallback when no job card was found yet: the newest open job card for
                        // the matched truck. A trailer match does not take part in this search.
                        if (!matchedJobCardNo.HasValue || matchedJobCardNo.Value <= 0)
                        {
                            if (matchedVehicle != null)
                            {
                                string openJobSql = @"
                                    SELECT JOBCARDNO
                                    FROM jobcards
                                    WHERE TRIM(TRUCKREGNO) = @RegNo
                                      AND COALESCE(CNVOICED, 'N') != 'Y'
                                      AND (@SuppCode IS NULL OR ACCOUNTCODE = @SuppCode)
                                    ORDER BY JOBCARDDATE DESC, JOBCARDNO DESC
                                    LIMIT 1;";
                                // With no matched supplier, SuppCode is null, which turns off the
                                // account filter. Otherwise only that supplier's job cards
                                // qualify. The latest date wins, and on a tie the highest job card
                                // number wins.
                                var jc = await conn.QueryFirstOrDefaultAsync<int?>(openJobSql, new { RegNo = matchedVehicle.RegNo, SuppCode = matchedSupplier?.Code });
                                if (jc.HasValue)
                                {
                                    matchedJobCardNo = jc.Value;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception entityEx)
            {
                // Lookup failures are logged as warnings only. The response below still reports
                // success, with the staging token and any partial matches.
                _logger.LogWarning(entityEx, "Non-critical entity lookup warning during supplier invoice AI extraction.");
            }

            // 8. Build unified response envelope
            return Ok(new
            {
                success = true,
                token = stagedToken,
                fileName = safeFileName,
                extracted = extracted,
                matchedSupplier = matchedSupplier,
                matchedVehicle = matchedVehicle,
                matchedTrailer = matchedTrailer,
                matchedJobCardNo = matchedJobCardNo
            });
        }
    }
}
