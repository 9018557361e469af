/*
 * Builds an A4 tax invoice PDF for one washbay order and returns it as a byte array. It runs
 * Dapper queries on one connection, either the caller's or one it creates. These fetch the company
 * details, the order joined to its depot and customer, the wash types and the trailers, and
 * QuestPDF then lays them out. Company and order fields are read through GetValue, trying
 * alternative column names and defaults; the logo comes from the company row or, failing that,
 * from an image file under wwwroot. Totals prefer stored invoice amounts, otherwise the order
 * amount plus 15% VAT, and the excl amount is split across the wash-type rows so those rows sum
 * exactly to the subtotal.
 */
using System.Data;
using System.IO;
using Dapper;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services;

public partial class WashbayInvoicingService : IWashbayInvoicingService
{
    /// <summary>
    /// When externalConn is supplied it is used as is and not disposed here, so the caller keeps
    /// ownership; otherwise a connection is created from the factory for this call only.
    /// </summary>
    public async Task<byte[]> GenerateWashbayInvoicePdfAsync(int orderNo, string invoiceNo, IDbConnection? externalConn = null)
    {
        using IDbConnection? localConn = externalConn == null ? _dbConnectionFactory.CreateConnection() : null;
        // Exactly one of externalConn and localConn is non-null, so the null-forgiving operator
        // holds and conn is always usable.
        IDbConnection conn = externalConn ?? localConn!;

        // A non-blank invoiceNo is used trimmed; otherwise the number is the resolved prefix plus
        // the order number padded to six digits, so with prefix AWI order 42 becomes AWI000042.
        string effectiveInvoiceNo = !string.IsNullOrWhiteSpace(invoiceNo)
            ? invoiceNo.Trim()
            : $"{await GetInvoicePrefixAsync(conn, "WASHBAY", "AWI")}{orderNo:D6}";

        // 1. Fetch Company Info
        var companyInfo = await conn.QueryFirstOrDefaultAsync("SELECT * FROM companyinfo LIMIT 1;");
        
        // Dapper's untyped rows can be read as a string-keyed dictionary; when companyinfo has no
        // row the result is null and an empty dictionary is used, so every GetValue below falls
        // back to its default.
        var compDict = companyInfo as IDictionary<string, object?> ?? new Dictionary<string, object?>();
        string compName = GetValue(compDict, "COMPANYNAME", "TRANSPORT LOGISTICS");
        // The inner GetValue is evaluated first as the default argument, so the first column name
        // wins and the second is used only when the first yields nothing, with an empty string as
        // the final default.
        string compRegNo = GetValue(compDict, "companyreg", GetValue(compDict, "regno", ""));
        string compVatNo = GetValue(compDict, "companyvat", GetValue(compDict, "vatno", ""));
        string compAddress1 = GetValue(compDict, "address1", GetValue(compDict, "postaladdress1", ""));
        string compAddress2 = GetValue(compDict, "address2", GetValue(compDict, "postaladdress2", ""));
        string compTel = GetValue(compDict, "companytel", GetValue(compDict, "telno", ""));
        string compEmail = GetValue(compDict, "compemail", GetValue(compDict, "emailaddress", ""));
        string bankName = GetValue(compDict, "bankdetails1", GetValue(compDict, "bankname", "Standard Bank"));
        // Three candidate column names are tried in order for the account number, and the same
        // nesting applies to the branch code below.
        string bankAccount = GetValue(compDict, "bankdetails2", GetValue(compDict, "btaccountno", GetValue(compDict, "bankaccount", "")));
        string branchCode = GetValue(compDict, "bankdetails3", GetValue(compDict, "btbranchcode", GetValue(compDict, "branchcode", "")));
        // The account type has only one candidate column and no fallback text, so it is omitted
        // from the banking line when absent.
        string bankAccType = GetValue(compDict, "bankdetails4", "");

        // Company logo: DB blob first, then wwwroot file fallback
        byte[]? compLogo = null;

        // Try logo column from dictionary
        if (compDict.TryGetValue("logo", out var logoObj) && logoObj is byte[] logoBlob && logoBlob.Length > 0)
        {
            // Only a non-empty byte array counts as a logo, so an empty blob falls through to the
            // later searches.
            compLogo = logoBlob;
        }
        else if (compDict.TryGetValue("LOGO", out var logoObj2) && logoObj2 is byte[] logoBlob2 && logoBlob2.Length > 0)
        {
            compLogo = logoBlob2;
        }

        // If compLogo is still null or empty, iterate manually looking for a 'logo' key case-insensitively
        if (compLogo == null || compLogo.Length == 0)
        {
            // Catches a logo key in any other casing, and also accepts a string value holding
            // base64 text, which the two exact-key checks above ignore.
            foreach (var kv in compDict)
            {
                if (string.Equals(kv.Key, "logo", StringComparison.OrdinalIgnoreCase))
                {
                    if (kv.Value is byte[] blob && blob.Length > 0)
                    {
                        compLogo = blob;
                        break;
                    }
                    else if (kv.Value is string str && !string.IsNullOrWhiteSpace(str))
                    {
                        try {
                            // Text after the first comma is kept, so a data-URI style value such
                            // as data:image/png;base64,XXXX decodes only the XXXX part; text
                            // without a comma is decoded whole.
                            var base64Data = str.Contains(",") ? str.Substring(str.IndexOf(",") + 1) : str;
                            // Invalid base64 throws FormatException, which the empty catch
                            // swallows, leaving compLogo unset so the loop and the file fallback
                            // can still supply one.
                            compLogo = Convert.FromBase64String(base64Data);
                            break;
                        } catch { }
                    }
                }
            }
        }

        // Fallback: load logo from wwwroot file.
        // Prefer the talnomex-logo variant, then ST-S_Icon.
        if (compLogo == null || compLogo.Length == 0)
        {
            // Any I/O error while probing or reading the files is swallowed, so the invoice is
            // still produced, just without a logo.
            try
            {
                // The application base directory and the current working directory can differ, for
                // example when the process is started from another folder, so both are probed.
                var roots = new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "wwwroot"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")
                };
                var filenames = new[]
                {
                    "talnomex-logo.png",
                    "ST-S_Icon.png"
                };
                // Filenames are the outer loop, so talnomex-logo.png in either root beats
                // ST-S_Icon.png even when the icon sits in the first root checked.
                foreach (var fname in filenames)
                {
                    foreach (var root in roots)
                    {
                        var logoPath = Path.Combine(root, fname);
                        if (File.Exists(logoPath))
                        {
                            compLogo = File.ReadAllBytes(logoPath);
                            // This break leaves only the inner root loop; the check after it stops
                            // the filename loop once a file has been read.
                            break;
                        }
                    }
                    if (compLogo != null) break;
                }
            }
            catch { }
        }

        // 2. Fetch Order details
        var orderTrans = await conn.QueryFirstOrDefaultAsync(@"
                SELECT 
                    dt.*, 
                    d.DEPOTNAME,
                    s.CRNAME AS CustomerName,
                    COALESCE(s.CRE_VAT_NO, '') AS CustomerVatNo,
                    COALESCE(s.CRE_TEL_NO1, '') AS CustomerTel,
                    COALESCE(s.CRE_POSTAL_NO1, '') AS CustomerAddress1,
                    COALESCE(s.CRE_POSTAL_NO2, '') AS CustomerAddress2
                FROM washbaytrans dt
                LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                LEFT JOIN subgeneralinfo s ON s.CRNUMBER = dt.SUBCODE
                WHERE dt.ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });
        
        // With no matching order the dictionary is empty, so the account code becomes an empty
        // string, the customer name defaults to it, and the vehicle fields show "-".
        var transDict = orderTrans as IDictionary<string, object?> ?? new Dictionary<string, object?>();
        string subCode = GetValue(transDict, "SUBCODE", "");
        string subName = GetValue(transDict, "CustomerName", subCode);
        string subVat = GetValue(transDict, "CustomerVatNo", "");
        string subTel = GetValue(transDict, "CustomerTel", "");
        string subAddr1 = GetValue(transDict, "CustomerAddress1", "");
        string subAddr2 = GetValue(transDict, "CustomerAddress2", "");
        
        // "-" is a visible placeholder; later code compares fleet number and docket against "-" to
        // decide whether to print them at all.
        string horseReg = GetValue(transDict, "HORSEREGNO", "-");
        string fleetNo = GetValue(transDict, "FLEETNO", "-");
        string driverName = GetValue(transDict, "DRIVER", "-");
        string depotName = GetValue(transDict, "DEPOTNAME", "-");
        string docket = GetValue(transDict, "DOCKET", "-");
        string pastelRef = GetValue(transDict, "PASTELREF", "");
        // Precedence is CINVDATE, then ORDERDATE, then today's date; orderTrans is dynamic, so ?.
        // yields null when no row was found.
        DateTime invDate = orderTrans?.ORDERDATE != null ? Convert.ToDateTime(orderTrans.ORDERDATE) : DateTime.Today;
        if (orderTrans?.CINVDATE != null)
        {
            invDate = Convert.ToDateTime(orderTrans.CINVDATE);
        }
        
        // The stored invoice excl amount wins over the raw order AMOUNT, and 0 is used when
        // neither exists; Dapper returns database NULLs as null, so ?? sees them.
        decimal totalExcl = Convert.ToDecimal(orderTrans?.CINVEXCL ?? orderTrans?.AMOUNT ?? 0m);
        // Without a stored VAT amount it is 15% of the excl total rounded to cents, e.g. 1000.00
        // gives 150.00; Math.Round defaults to banker's rounding, so an exact half cent goes to
        // the even digit.
        decimal totalVat = Convert.ToDecimal(orderTrans?.CINVVAT ?? Math.Round(totalExcl * 0.15m, 2));
        // The incl total is always derived here rather than read from the row, so it equals excl
        // plus VAT exactly.
        decimal totalIncl = totalExcl + totalVat;

        // 3. Fetch Wash services performed
        var washTypes = await conn.QueryAsync(@"
                SELECT wot.WASHTYPE, COALESCE(wt.NAME, 'Wash Service') AS WashTypeName
                FROM washordertypes wot
                LEFT JOIN washtypes wt ON wt.NO = wot.WASHTYPE
                WHERE wot.ORDERNO = @OrderNo;", new { OrderNo = orderNo });

        // 4. Fetch Trailers
        var trailers = await conn.QueryAsync<string>(@"
                SELECT TRAILERREGNO
                FROM washbaytrailers
                WHERE WASHBAYORDER = @OrderNo
                ORDER BY TRAILERPOS ASC;", new { OrderNo = orderNo });
        
        // 5. Build QuestPDF layout
        var washTypeList = washTypes.ToList();
        // Both results are copied into lists so the layout code can use Count and the index-based
        // last-row check without re-enumerating the query results.
        var trailerList = trailers.ToList();

        // Document.Create only records the layout callbacks; QuestPDF runs them when GeneratePdf
        // is called at the end, so all captured values must be final by then.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // 25-point margins on each side leave roughly 545 points of usable width on an A4
                // page of about 595 points.
                page.Margin(25, Unit.Point);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Arial").FontColor("#1e293b"));

                // Header
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // The header row splits 7 to 4 between the company block on the left and
                        // the invoice identifiers on the right.
                        row.RelativeItem(7).Row(companyRow =>
                        {
                            if (compLogo != null && compLogo.Length > 0)
                            {
                                try
                                {
                                    // The logo is capped at 140 by 65 points and FitArea scales it
                                    // to fit that box; an exception while adding the image is
                                    // logged and the company text still renders beside it.
                                    companyRow.AutoItem().PaddingRight(14).MaxHeight(65).MaxWidth(140).Image(compLogo).FitArea();
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Could not render company logo on tax invoice PDF");
                                }
                            }
                            companyRow.RelativeItem(1).Column(c =>
                            {
                                c.Item().Text(compName).FontSize(12).Bold().FontColor("#0f172a");
                                if (!string.IsNullOrWhiteSpace(compRegNo))
                                    c.Item().Text($"Reg No: {compRegNo}").FontSize(8).FontColor("#64748b");
                                if (!string.IsNullOrWhiteSpace(compVatNo))
                                    c.Item().Text($"VAT Reg No: {compVatNo}").FontSize(8).FontColor("#64748b");
                                if (!string.IsNullOrWhiteSpace(compAddress1))
                                    c.Item().Text(compAddress1).FontSize(8).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(compAddress2))
                                    c.Item().Text(compAddress2).FontSize(8).FontColor("#475569");
                                // The line appears when either value exists, so one side can print
                                // blank, e.g. "Tel:  | Email: accounts@…" when only the email is
                                // present.
                                if (!string.IsNullOrWhiteSpace(compTel) || !string.IsNullOrWhiteSpace(compEmail))
                                    c.Item().Text($"Tel: {compTel} | Email: {compEmail}").FontSize(8).FontColor("#475569");
                            });
                        });

                        row.RelativeItem(4).Column(c =>
                        {
                            c.Item().AlignRight().Text("TAX INVOICE").FontSize(16).Bold().FontColor("#0284c7");
                            // The same effectiveInvoiceNo is repeated as the payment reference in
                            // the banking box, so both always agree.
                            c.Item().AlignRight().Text($"Invoice #: {effectiveInvoiceNo}").Bold().FontSize(10).FontColor("#0f172a");
                            c.Item().AlignRight().Text($"Date: {invDate:yyyy-MM-dd}").FontSize(8.5f);
                            c.Item().AlignRight().Text($"Account Code: {subCode}").FontSize(8.5f).Bold();
                            c.Item().AlignRight().Text($"Washbay Order #: {orderNo}").FontSize(8.5f).Bold().FontColor("#0369a1");
                            if (!string.IsNullOrWhiteSpace(pastelRef))
                                c.Item().AlignRight().Text($"Sister Ref (Pastel): #{pastelRef}").FontSize(8.5f).FontColor("#0369a1");
                            // The docket line is hidden both when blank and when it holds the "-"
                            // placeholder from the default above.
                            if (!string.IsNullOrWhiteSpace(docket) && docket != "-")
                                c.Item().AlignRight().Text($"Docket #: {docket}").FontSize(8.5f);
                        });
                    });
                    col.Item().PaddingVertical(6).LineHorizontal(1).LineColor("#cbd5e1");

                    // Customer & Trans Details
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8).Column(c =>
                        {
                            c.Item().Text("BILLED TO:").FontSize(8).Bold().FontColor("#64748b");
                            c.Item().Text(subName).FontSize(10).Bold().FontColor("#0f172a");
                            if (!string.IsNullOrWhiteSpace(subVat))
                                c.Item().Text($"VAT Reg No: {subVat}").FontSize(8).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(subAddr1))
                                c.Item().Text(subAddr1).FontSize(8).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(subAddr2))
                                c.Item().Text(subAddr2).FontSize(8).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(subTel))
                                c.Item().Text($"Tel: {subTel}").FontSize(8).FontColor("#475569");
                        });

                        // Spacing applies to the whole row, giving a 10-point gap between the two
                        // equally weighted detail boxes.
                        row.Spacing(10);

                        row.RelativeItem(1).Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8).Column(c =>
                        {
                            c.Item().Text("SERVICE & VEHICLE DETAILS:").FontSize(8).Bold().FontColor("#64748b");
                            // The fleet number is appended in brackets only when it is a real
                            // value, e.g. "Vehicle Reg: ABC123 (F12)", and omitted when it is the
                            // "-" placeholder.
                            c.Item().Text($"Vehicle Reg: {horseReg}{(!string.IsNullOrWhiteSpace(fleetNo) && fleetNo != "-" ? $" ({fleetNo})" : "")}").FontSize(9).Bold().FontColor("#0f172a");
                            c.Item().Text($"Driver: {driverName}").FontSize(8).FontColor("#475569");
                            c.Item().Text($"Depot: {depotName}").FontSize(8).FontColor("#475569");
                            // Trailers are joined in TRAILERPOS order as returned by the query,
                            // and the line is left out entirely when the order has none.
                            if (trailerList.Count > 0)
                                c.Item().Text($"Trailers: {string.Join(", ", trailerList)}").FontSize(8).FontColor("#475569");
                        });
                    });

                    col.Item().PaddingTop(8);
                });

                // Content: Line Items table
                page.Content().Column(col =>
                {
                    // QuestPDF fills table cells left to right and wraps after the fifth, so every
                    // row below must add exactly five cells or all following cells shift columns.
                    col.Item().Table(table =>
                    {
                        // 5 columns: #, Description, Unit Price, Tax, Line Total — must match header + rows (no spacer column)
                        table.ColumnsDefinition(columns =>
                        {
                            // The four fixed columns take 30 + 85 + 75 + 85 = 275 points, and the
                            // description column gets the remaining width, about 270 points with
                            // the page margins above.
                            columns.ConstantColumn(30);
                            columns.RelativeColumn(3);
                            columns.ConstantColumn(85);
                            columns.ConstantColumn(75);
                            columns.ConstantColumn(85);
                        });

                        // Header row
                        table.Header(header =>
                        {
                            header.Cell().Background("#0f172a").Padding(5).Text("#").FontColor(Colors.White).Bold();
                            header.Cell().Background("#0f172a").Padding(5).Text("Wash Service Description").FontColor(Colors.White).Bold();
                            header.Cell().Background("#0f172a").Padding(5).AlignRight().Text("Unit Price (Excl)").FontColor(Colors.White).Bold();
                            // The 15% in the heading is fixed text; row VAT below is computed at
                            // the same hard-coded rate.
                            header.Cell().Background("#0f172a").Padding(5).AlignRight().Text("VAT (15%)").FontColor(Colors.White).Bold();
                            header.Cell().Background("#0f172a").Padding(5).AlignRight().Text("Total (ZAR)").FontColor(Colors.White).Bold();
                        });

                        // Service types items
                        int index = 1;
                        // With no wash types recorded, one generic row carries the full invoice
                        // amounts, so the table and the totals box show the same figures.
                        if (washTypeList.Count == 0)
                        {
                            // Default fallback if no specific service types are mapped
                            table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).Text("1");
                            table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).Text("Commercial Fleet Wash Service");
                            table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).AlignRight().Text($"R {totalExcl:N2}");
                            table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).AlignRight().Text($"R {totalVat:N2}");
                            table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).AlignRight().Text($"R {totalIncl:N2}").Bold();
                        }
                        else
                        {
                            // Each row but the last gets the excl total divided evenly and rounded
                            // to cents, e.g. 100.00 over three services gives 33.33.
                            decimal unitExcl = washTypeList.Count > 0
                                ? Math.Round(totalExcl / washTypeList.Count, 2)
                                : totalExcl;
                            decimal assignedExcl = 0m;
                            foreach (var wt in washTypeList)
                            {
                                // The SQL already substitutes 'Wash Service' for a missing name,
                                // and the null check covers a null value reaching the row anyway.
                                string washTypeName = Convert.ToString(wt.WashTypeName ?? "Wash Service");
                                // The last row takes whatever remains, e.g. 100.00 − 66.66 =
                                // 33.34, so the excl column always sums to totalExcl despite
                                // rounding.
                                decimal rowExcl = index == washTypeList.Count
                                    ? totalExcl - assignedExcl
                                    : unitExcl;
                                assignedExcl += rowExcl;
                                // Row VAT is recalculated from each row's excl amount rather than
                                // split from totalVat, so the row VATs can differ from the totals
                                // box by rounding or when a stored CINVVAT was used.
                                decimal rowVat = Math.Round(rowExcl * 0.15m, 2);
                                decimal rowIncl = rowExcl + rowVat;

                                table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).Text(index.ToString());
                                table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).Text(washTypeName);
                                table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).AlignRight().Text($"R {rowExcl:N2}");
                                table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).AlignRight().Text($"R {rowVat:N2}");
                                table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(5).AlignRight().Text($"R {rowIncl:N2}").Bold();
                                // index drives both the printed line number and the last-row
                                // detection above, so it must increase once per wash type.
                                index++;
                            }
                        }
                    });

                    // Totals and banking block
                    col.Item().PaddingTop(10).Row(totalsRow =>
                    {
                        // Banking Details box
                        totalsRow.RelativeItem(6).Column(bc =>
                        {
                            // bankName has a non-empty default, so this box normally appears even
                            // when no banking columns exist in companyinfo.
                            if (!string.IsNullOrWhiteSpace(bankAccount) || !string.IsNullOrWhiteSpace(bankName))
                            {
                                bc.Item().Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(6).Column(b =>
                                {
                                    b.Item().Text("REMITTANCE / BANKING DETAILS:").FontSize(7.5f).Bold().FontColor("#64748b");
                                    b.Item().Text($"Bank: {bankName}").FontSize(8).FontColor("#334155");
                                    // Only the parts that have values are joined with " | ", so
                                    // missing branch code or account type leave no empty labels
                                    // behind.
                                    var bankSubs = new List<string>();
                                    if (!string.IsNullOrWhiteSpace(bankAccount)) bankSubs.Add($"Account: {bankAccount}");
                                    if (!string.IsNullOrWhiteSpace(branchCode)) bankSubs.Add($"Branch Code: {branchCode}");
                                    if (!string.IsNullOrWhiteSpace(bankAccType)) bankSubs.Add($"Type: {bankAccType}");
                                    if (bankSubs.Count > 0)
                                        b.Item().Text(string.Join(" | ", bankSubs)).FontSize(8).FontColor("#334155");
                                    
                                    b.Item().Text($"Reference: {effectiveInvoiceNo}").FontSize(8).Bold().FontColor("#0369a1");
                                });
                            }
                        });

                        // A 10-point gap separates the banking box, weighted 6, from the totals
                        // box, weighted 4.
                        totalsRow.Spacing(10);

                        // Grand Totals box
                        totalsRow.RelativeItem(4).Column(tc =>
                        {
                            // These totals are the invoice-level figures, not sums of the table
                            // rows, so their VAT can differ from the row VATs.
                            tc.Item().Background("#f1f5f9").Padding(5).Row(tr =>
                            {
                                tr.RelativeItem().Text("SUBTOTAL (EXCL):").Bold().FontSize(8);
                                tr.RelativeItem().AlignRight().Text($"R {totalExcl:N2}").Bold().FontSize(8);
                            });
                            tc.Item().Background("#ffffff").Padding(5).Row(tr =>
                            {
                                tr.RelativeItem().Text("VAT (15%):").FontSize(8);
                                tr.RelativeItem().AlignRight().Text($"R {totalVat:N2}").FontSize(8);
                            });
                            tc.Item().Background("#0f172a").Padding(6).Row(tr =>
                            {
                                tr.RelativeItem().Text("TOTAL AMOUNT DUE:").Bold().FontSize(9).FontColor(Colors.White);
                                tr.RelativeItem().AlignRight().Text($"R {totalIncl:N2}").Bold().FontSize(10).FontColor("#38bdf8");
                            });
                        });
                    });
                });

                // Footer
                page.Footer().AlignCenter().Text(t =>
                {
                    // The footer text is built from the company name resolved above, so it falls
                    // back to the same default when companyinfo has no name.
                    t.Span($"Original Tax Invoice • {compName}");
                    t.DefaultTextStyle(x => x.FontSize(7).FontColor("#94a3b8"));
                });
            });
        });

        // Layout and rendering happen synchronously here; the method's only awaited work is the
        // database access earlier.
        return document.GeneratePdf();
    }
}
