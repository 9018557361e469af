/*
 * Builds a tax invoice PDF for one fuel order and returns it as bytes. The single method reads the
 * first company-information row and the matching order row, joined to subcontractor, depot, driver
 * and fuel-type data, through Dapper on either a caller's connection or one it opens itself. It
 * refuses to print orders that are neither invoiced nor given an invoice number. It then
 * reconciles liters, rate and amounts from stored and derived values, works out the totals, and
 * lays out header, line-item table, banking block and totals with the QuestPDF fluent API. All
 * values are settled before `Document.Create` runs, and the layout closures only read them.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Returns the rendered PDF. If `invoiceNo` is blank, the order must already be marked
        /// invoiced in the database or the method throws. A non-blank `invoiceNo` also takes
        /// priority over the stored number on the printed invoice.
        /// </summary>
        public async Task<byte[]> GenerateDieselInvoicePdfAsync(int orderNo, string invoiceNo, System.Data.IDbConnection externalConn = null)
        {
            // A connection passed in by the caller is used as it is and is never disposed here.
            // Only a connection this method creates is disposed, by the `using` declaration when
            // the method returns.
            bool localConnNeeded = externalConn == null;
            // `using var` accepts a null value, so nothing is disposed when the caller supplied
            // the connection.
            using var localConn = localConnNeeded ? _dbConnectionFactory.CreateConnection() : null;
            // The null-forgiving operator is sound here: `localConn` is non-null exactly when
            // `externalConn` is null.
            var conn = externalConn ?? localConn!;

            // 1. Fetch Company Info dynamically
            var compInfoRow = await conn.QueryFirstOrDefaultAsync(@"SELECT * FROM companyinfo LIMIT 1;");
            // Dapper's untyped query returns a row object that can be read as a dictionary of
            // column names. When the table is empty the result is null, and an empty dictionary
            // stands in so that every lookup below still runs.
            var comp = compInfoRow as IDictionary<string, object?> ?? new Dictionary<string, object?>();

            // Many fields below nest a second `GetValue` call as the default argument. The inner
            // call is evaluated first and handed over as the default, so an alternative column
            // name is consulted for schemas that use different names.
            string compName = GetValue(comp, "COMPANYNAME", "TRANSPORT LOGISTICS");
            string compRegNo = GetValue(comp, "companyreg", GetValue(comp, "regno", ""));
            string compVatNo = GetValue(comp, "companyvat", GetValue(comp, "vatno", ""));
            string compAddress1 = GetValue(comp, "address1", GetValue(comp, "postaladdress1", ""));
            string compAddress2 = GetValue(comp, "address2", GetValue(comp, "postaladdress2", ""));
            string compTel = GetValue(comp, "companytel", GetValue(comp, "telno", ""));
            string compEmail = GetValue(comp, "emailaddress", GetValue(comp, "compemail", ""));

            // Banking details
            string bankName = GetValue(comp, "bankdetails1", GetValue(comp, "bankname", "Standard Bank"));
            // This nests three levels deep: three candidate column names are tried before ending
            // at an empty string.
            string bankAccount = GetValue(comp, "bankdetails2", GetValue(comp, "btaccountno", GetValue(comp, "bankaccount", "")));
            string branchCode = GetValue(comp, "bankdetails3", GetValue(comp, "btbranchcode", GetValue(comp, "branchcode", "")));
            // The second bank account fields are read here and shown later only when both its name
            // and its account are present.
            string bankAccType = GetValue(comp, "bankdetails4", "");
            string bank2Name = GetValue(comp, "bankdetail5", GetValue(comp, "bankdetails5", ""));
            string bank2Account = GetValue(comp, "bankdetails6", "");
            string bank2Branch = GetValue(comp, "bankdetails7", "");
            string bank2Type = GetValue(comp, "bankdetails8", "");

            // Extract logo byte array robustly (supporting byte[], Base64-string, or server wwwroot file fallback)
            byte[]? compLogo = null;
            // The logo lookup runs in stages, and each stage runs only while no non-empty logo has
            // been found. The stages are: an exact "logo" key holding bytes, then "LOGO", then a
            // case-insensitive scan that also accepts Base64 text, and last a file on disk.
            if (comp.TryGetValue("logo", out var logoRaw))
            {
                if (logoRaw is byte[] logoBytes && logoBytes.Length > 0)
                    compLogo = logoBytes;
            }
            // A zero-length byte array counts as "no logo", so an empty blob in the first key does
            // not block the later stages.
            if ((compLogo == null || compLogo.Length == 0) && comp.TryGetValue("LOGO", out var logoRawUpper))
            {
                if (logoRawUpper is byte[] logoBytesUpper && logoBytesUpper.Length > 0)
                    compLogo = logoBytesUpper;
            }

            if (compLogo == null || compLogo.Length == 0)
            {
                // This scan matches keys in any letter case, so a column named for example "Logo"
                // is found even though the two direct lookups above missed it.
                foreach (var kv in comp)
                {
                    if (string.Equals(kv.Key, "logo", StringComparison.OrdinalIgnoreCase))
                    {
                        if (kv.Value is byte[] bytes && bytes.Length > 0)
                        {
                            compLogo = bytes;
                            break;
                        }
                        else if (kv.Value is string strVal && !string.IsNullOrWhiteSpace(strVal))
                        {
                            // A decode failure is swallowed and the loop moves on to the next
                            // matching key. If no key decodes, the logo stays null and the disk
                            // lookup below runs.
                            try
                            {
                                // Everything up to and including the first comma is dropped, so a
                                // data-URI value such as "data:image/png;base64,AAAA" decodes only
                                // the "AAAA" part. Text without a comma is decoded whole.
                                var cleanB64 = strVal.Contains(",") ? strVal.Substring(strVal.IndexOf(",") + 1) : strVal;
                                compLogo = Convert.FromBase64String(cleanB64);
                                break;
                            }
                            catch { }
                        }
                    }
                }
            }

            // This is the last resort: no usable logo came from the database row.
            if (compLogo == null || compLogo.Length == 0)
            {
                // Server fallback: look for wwwroot logo assets on server filesystem
                try
                {
                    // The four paths are tried in list order, and the first file that exists wins.
                    // Each image name is looked up under the application base directory before the
                    // current working directory, because these two can differ depending on how the
                    // process was started.
                    List<string> candidatePaths = new()
                    {
                        Path.Combine(AppContext.BaseDirectory, "wwwroot", "talnomex-logo.png"),
                        Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "talnomex-logo.png"),
                        Path.Combine(AppContext.BaseDirectory, "wwwroot", "ST-S_Icon.png"),
                        Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "ST-S_Icon.png")
                    };
                    foreach (var path in candidatePaths)
                    {
                        if (File.Exists(path))
                        {
                            // Any I/O error here is swallowed by the surrounding catch, so the
                            // invoice is still produced, just without a logo.
                            compLogo = File.ReadAllBytes(path);
                            break;
                        }
                    }
                }
                catch { }
            }

            // 2. Fetch Diesel Order, Subcontractor, Depot & Driver details
            var orderRow = await conn.QueryFirstOrDefaultAsync(@"
                SELECT dt.ODERNO, dt.ORDERDATE, dt.ORDERTIME, dt.ORDERLITER, dt.DEPOTPRICE, dt.ORDERAMOUNT,
                       dt.INVOICELITERS, dt.INVOICEPRICE, dt.INVOICEAMOUNT, dt.INVOICEBALANCE,
                       dt.OILPRICE, dt.OILQTY, dt.OILEXCL, dt.OILVAT, dt.OILAMOUNT,
                       dt.HANDELINGFEESUB, dt.HANDELINGFEEVAT, dt.HANDELINGFEETOTAL,
                       dt.fueltype, COALESCE(NULLIF(TRIM(ft.fueltypename), ''), 'Diesel 50ppm') AS FuelTypeName,
                       dt.HORSEREGNO, dt.FLEETNO,
                       COALESCE(dr.FULLNAMES, CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, '')), dt.DRIVERNUMBER, '-') AS DRIVERNAME,
                       dt.ODOREADING, dt.invoicenumber, dt.INVOICEDATE, dt.INVOICED,
                       dt.SUBCODE, dt.DEPOTCODE, dt.PASTELREF,
                       dt.KWSORDER, dt.externaldocket, dt.externalorderno,
                       s.CRNAME AS SubName, s.CRE_VAT_NO AS SubVatNo, s.CRE_TEL_NO1 AS SubTel,
                       s.CRE_POSTAL_NO1 AS SubAddress1, s.CRE_POSTAL_NO2 AS SubAddress2,
                       dd.DEPOTNAME
                FROM dieseltrans dt
                LEFT JOIN subgeneralinfo s ON TRIM(dt.SUBCODE) = TRIM(s.CRNUMBER)
                LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                LEFT JOIN drivers dr ON TRIM(dt.DRIVERNUMBER) = TRIM(dr.DRIVERNO)
                LEFT JOIN fueltypes ft ON dt.fueltype = ft.fueltype
                WHERE dt.ODERNO = @OrderNo
                LIMIT 1;",
                new { OrderNo = orderNo });

            // A missing order is the one data condition that stops generation outright. The LEFT
            // JOINs mean a missing subcontractor, depot, driver or fuel type only blanks those
            // fields.
            if (orderRow == null)
                throw new InvalidOperationException($"Diesel order #{orderNo} was not found.");

            // The order query selects `ODERNO`, `DEPOTPRICE`, `HANDELINGFEE…` and other names
            // exactly as the table spells them. Keys read from this dictionary must use the same
            // spellings and the aliases given in the SELECT.
            var row = orderRow as IDictionary<string, object?> ?? new Dictionary<string, object?>();

            // 3. Invoicing guardrail check
            string invoicedFlag = GetValue(row, "INVOICED", "N");
            string savedInvoiceNo = GetValue(row, "invoicenumber", "");
            // An order counts as invoiced if its flag is "Y" in any letter case, or if it carries
            // a stored invoice number that is neither blank nor "0". Either condition is enough.
            bool isInvoiced = string.Equals(invoicedFlag, "Y", StringComparison.OrdinalIgnoreCase) ||
                              (!string.IsNullOrWhiteSpace(savedInvoiceNo) && savedInvoiceNo != "0");

            if (!isInvoiced)
            {
                // A caller-supplied invoice number lets an order that is not yet marked invoiced
                // be printed anyway. Without one, an uninvoiced order is rejected.
                if (string.IsNullOrWhiteSpace(invoiceNo))
                {
                    throw new InvalidOperationException($"Tax Invoice cannot be printed for Order #{orderNo} because it has not been invoiced yet.");
                }
            }

            string subCode = GetValue(row, "SUBCODE", "");
            // When the subcontractor join finds no match, the billed-to name falls back to the raw
            // account code.
            string subName = GetValue(row, "SubName", subCode);
            string subVat = GetValue(row, "SubVatNo", "");
            string subTel = GetValue(row, "SubTel", "");
            string subAddr1 = GetValue(row, "SubAddress1", "");
            string subAddr2 = GetValue(row, "SubAddress2", "");

            string horseReg = GetValue(row, "HORSEREGNO", "-");
            string trailerReg = GetValue(row, "FLEETNO", "");
            string driverName = GetValue(row, "DRIVERNAME", "-");
            // If the depot join finds no match, the depot code itself is printed, and "-" is used
            // when that is also absent.
            string depotName = GetValue(row, "DEPOTNAME", GetValue(row, "DEPOTCODE", "-"));
            string fuelTypeName = GetValue(row, "FuelTypeName", "Diesel 50ppm");
            
            // The odometer is kept as text here and formatted during layout, because the stored
            // value may not be numeric.
            string odoStr = GetValue(row, "ODOREADING", "0");
            string kwsOrder = GetValue(row, "KWSORDER", "");
            string extDocket = GetValue(row, "externaldocket", "");
            string extOrderNo = GetValue(row, "externalorderno", "");

            // Liters and rate each prefer the invoiced figure and drop back to the ordered figure
            // when the invoiced one is zero or negative.
            decimal liters = GetDecimalFromDict(row, "INVOICELITERS", 0m);
            if (liters <= 0) liters = GetDecimalFromDict(row, "ORDERLITER", 0m);

            decimal unitPrice = GetDecimalFromDict(row, "INVOICEPRICE", 0m);
            if (unitPrice <= 0) unitPrice = GetDecimalFromDict(row, "DEPOTPRICE", 0m);

            decimal fuelAmountFromFields = GetDecimalFromDict(row, "INVOICEAMOUNT", 0m);
            // The fuel amount is recomputed as liters × rate, rounded to cents, whenever both are
            // positive.
            decimal fuelAmountFromRate = liters > 0 && unitPrice > 0 ? Math.Round(liters * unitPrice, 2) : 0m;
            // The stored invoice amount is kept only if it lies within 0.05 of the recomputed
            // value. For example, 250.5 L at 21.3456 gives 5347.07: a stored 5347.10 is within
            // tolerance and is used, while a stored 5348.00 is replaced by 5347.07. With no usable
            // rate, the stored invoice amount is used, then the order amount.
            decimal amount = fuelAmountFromRate > 0
                ? (fuelAmountFromFields > 0 && Math.Abs(fuelAmountFromFields - fuelAmountFromRate) <= 0.05m ? fuelAmountFromFields : fuelAmountFromRate)
                : (fuelAmountFromFields > 0 ? fuelAmountFromFields : GetDecimalFromDict(row, "ORDERAMOUNT", 0m));
            // If no rate was found at all, it is derived back from the amount. For example, 200 L
            // with an order amount of 4000.00 gives a printed rate of 20.0000.
            if (unitPrice <= 0) unitPrice = liters > 0 ? Math.Round(amount / liters, 4) : 0m;

            decimal oilQty = GetDecimalFromDict(row, "OILQTY", 0m);
            decimal oilPrice = GetDecimalFromDict(row, "OILPRICE", 0m);

            decimal oilExcl = GetDecimalFromDict(row, "OILEXCL", 0m);
            decimal oilVat = GetDecimalFromDict(row, "OILVAT", 0m);
            decimal oilAmount = GetDecimalFromDict(row, "OILAMOUNT", 0m);
            // When only the oil total is stored, the whole total is treated as the excl-VAT part.
            // The same rule is applied to the handling fee below.
            if (oilAmount > 0 && oilExcl == 0 && oilVat == 0)
            {
                oilExcl = oilAmount;
            }

            decimal handlingFeeSub = GetDecimalFromDict(row, "HANDELINGFEESUB", 0m);
            decimal handlingFeeVat = GetDecimalFromDict(row, "HANDELINGFEEVAT", 0m);
            decimal handlingFeeTotal = GetDecimalFromDict(row, "HANDELINGFEETOTAL", 0m);
            if (handlingFeeTotal > 0 && handlingFeeSub == 0 && handlingFeeVat == 0)
            {
                handlingFeeSub = handlingFeeTotal;
            }

            // The fuel amount carries no VAT here, so all VAT comes from oil and handling. For
            // example, fuel 5347.10, oil 100 + 15 = 115 and handling 50 total only give a subtotal
            // of 5497.10, VAT of 15.00 and an amount due of 5512.10.
            decimal subtotalExcl = Math.Round(amount + oilExcl + handlingFeeSub, 2);
            decimal totalVat = Math.Round(oilVat + handlingFeeVat, 2);
            // The amount due is built from the stored totals, not from subtotal plus VAT. The two
            // agree only when each stored total equals its excl and VAT parts added together.
            decimal totalAmountDue = Math.Round(amount + oilAmount + handlingFeeTotal, 2);

            // The invoice date is chosen in order: invoice date, then order date, then today. A
            // column is used only if the driver returned it as a `DateTime`; any other type falls
            // through to the next choice.
            DateTime invDate = DateTime.Today;
            if (row.TryGetValue("INVOICEDATE", out var invDateVal) && invDateVal is DateTime dActual)
            {
                invDate = dActual;
            }
            else if (row.TryGetValue("ORDERDATE", out var ordDateVal) && ordDateVal is DateTime dOrd)
            {
                invDate = dOrd;
            }

            // The printed number is chosen in order: the caller's number trimmed, then the stored
            // number unless it is blank or "0", then a generated "DIE-{orderNo}". For example, an
            // order flagged "Y" with no stored number and no argument prints as "DIE-1234" for
            // order 1234.
            string finalInvNo = !string.IsNullOrWhiteSpace(invoiceNo) ? invoiceNo.Trim() : (!string.IsNullOrWhiteSpace(savedInvoiceNo) && savedInvoiceNo != "0" ? savedInvoiceNo.Trim() : $"DIE-{orderNo}");

            // 4. Render PDF with QuestPDF
            var doc = Document.Create(container =>
            {
                // There is a single page definition. QuestPDF moves content that does not fit onto
                // further pages, and header and footer are repeated on each one.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(25);
                    page.PageColor(Colors.White);
                    // This default style applies to all text on the page. Calls further down only
                    // override size, weight or colour where they need to.
                    page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily(Fonts.Arial).FontColor("#1e293b"));

                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            // The header row is split 7:4 between the company block on the left
                            // and the invoice identity block on the right.
                            row.RelativeItem(7).Row(companyRow =>
                            {
                                if (compLogo != null && compLogo.Length > 0)
                                {
                                    // The catch handles a failure raised while the logo bytes are
                                    // being added, for example data that is not a decodable image.
                                    // It logs a warning and leaves the company text without a
                                    // logo.
                                    try
                                    {
                                        companyRow.AutoItem().PaddingRight(14).MaxHeight(65).MaxWidth(140).Image(compLogo).FitArea();
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Could not render company logo on tax invoice PDF");
                                    }
                                }

                                companyRow.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(compName).Bold().FontSize(12).FontColor("#0f172a");
                                    if (!string.IsNullOrWhiteSpace(compRegNo)) c.Item().Text("Reg No: " + compRegNo).FontSize(8).FontColor("#64748b");
                                    if (!string.IsNullOrWhiteSpace(compVatNo)) c.Item().Text("VAT Reg No: " + compVatNo).FontSize(8).FontColor("#64748b");
                                    if (!string.IsNullOrWhiteSpace(compAddress1)) c.Item().Text(compAddress1).FontSize(8).FontColor("#475569");
                                    if (!string.IsNullOrWhiteSpace(compAddress2)) c.Item().Text(compAddress2).FontSize(8).FontColor("#475569");
                                    // Either value alone is enough to print this line, so a
                                    // missing telephone or email shows up as an empty slot after
                                    // its label.
                                    if (!string.IsNullOrWhiteSpace(compTel) || !string.IsNullOrWhiteSpace(compEmail))
                                    {
                                        c.Item().Text("Tel: " + compTel + " | Email: " + compEmail).FontSize(8).FontColor("#475569");
                                    }
                                });
                            });

                            row.RelativeItem(4).Column(c =>
                            {
                                c.Item().AlignRight().Text("TAX INVOICE").Bold().FontSize(16).FontColor("#0284c7");
                                c.Item().AlignRight().Text("Invoice #: " + finalInvNo).Bold().FontSize(10).FontColor("#0f172a");
                                c.Item().AlignRight().Text($"Date: {invDate:yyyy-MM-dd}").FontSize(8.5f);
                                c.Item().AlignRight().Text("Account Code: " + subCode).FontSize(8.5f).Bold();
                                c.Item().AlignRight().Text($"Fuel Order #: {orderNo}").FontSize(8.5f).Bold().FontColor("#0369a1");
                            });
                        });

                        col.Item().PaddingVertical(6).LineHorizontal(1).LineColor("#cbd5e1");

                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8).Column(c =>
                            {
                                c.Item().Text("BILLED TO:").Bold().FontSize(8).FontColor("#64748b");
                                c.Item().Text(subName).Bold().FontSize(10).FontColor("#0f172a");
                                if (!string.IsNullOrWhiteSpace(subVat)) c.Item().Text("VAT Reg No: " + subVat).FontSize(8).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(subAddr1)) c.Item().Text(subAddr1).FontSize(8).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(subAddr2)) c.Item().Text(subAddr2).FontSize(8).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(subTel)) c.Item().Text("Tel: " + subTel).FontSize(8).FontColor("#475569");
                            });

                            // Row spacing applies between every item of the row, so calling it
                            // after the first item still separates the two panels.
                            row.Spacing(10);

                            row.RelativeItem().Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8).Column(c =>
                            {
                                c.Item().Text("DISPENSE DETAILS:").Bold().FontSize(8).FontColor("#64748b");
                                c.Item().Text("Vehicle Reg: " + horseReg + (!string.IsNullOrWhiteSpace(trailerReg) ? " / " + trailerReg : "")).Bold().FontSize(9).FontColor("#0f172a");
                                
                                string kmStr = "-";
                                // Blank or "0" odometer text prints as "-". Positive numbers get
                                // group separators, e.g. "123456" becomes "123,456 km", following
                                // the current culture's parse and format rules. Text that is not a
                                // positive number, such as "-5", is printed as it stands with "
                                // km" appended.
                                if (!string.IsNullOrWhiteSpace(odoStr) && odoStr != "0")
                                {
                                    if (decimal.TryParse(odoStr, out var o) && o > 0)
                                    {
                                        kmStr = $"{o:N0} km";
                                    }
                                    else
                                    {
                                        kmStr = odoStr + " km";
                                    }
                                }
                                c.Item().Text("KM Reading: " + kmStr).FontSize(8).FontColor("#475569");
                                c.Item().Text("Docket No: " + (string.IsNullOrWhiteSpace(kwsOrder) ? "-" : kwsOrder)).FontSize(8).FontColor("#475569");
                                c.Item().Text("External Docket: " + (string.IsNullOrWhiteSpace(extDocket) ? "-" : extDocket)).FontSize(8).FontColor("#475569");
                                c.Item().Text("External Order No: " + (string.IsNullOrWhiteSpace(extOrderNo) ? "-" : extOrderNo)).FontSize(8).FontColor("#475569");
                                // The driver line is left out entirely when the name is blank or
                                // is the "-" placeholder.
                                if (!string.IsNullOrWhiteSpace(driverName) && driverName != "-")
                                {
                                    c.Item().Text("Driver: " + driverName).FontSize(8).FontColor("#475569");
                                }
                            });
                        });

                        col.Item().PaddingTop(8);
                    });

                    page.Content().Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            // The four fixed columns take 285 points. On A4 with 25-point margins,
                            // about 260 points remain for the two relative columns, split 3:2 into
                            // roughly 156 and 104.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(2);
                                columns.ConstantColumn(75);
                                columns.ConstantColumn(80);
                                columns.ConstantColumn(55);
                                columns.ConstantColumn(75);
                            });

                            // A table header is repeated automatically when the table flows onto
                            // another page.
                            table.Header(h =>
                            {
                                h.Cell().Background("#0f172a").Padding(5).Text("Description").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(5).Text("Depot Dispensed").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(5).AlignRight().Text("Liters (Qty)").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(5).AlignRight().Text("Rate (R/L)").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(5).AlignRight().Text("VAT").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(5).AlignRight().Text("Total (R)").Bold().FontColor(Colors.White);
                            });

                            // The fuel line is always printed, even when liters or amount came out
                            // as zero, and its VAT cell is fixed text, not a computed figure.
                            table.Cell().Background("#ffffff").Padding(5).Text(fuelTypeName + " Fuel Dispense");
                            table.Cell().Background("#ffffff").Padding(5).Text(depotName);
                            table.Cell().Background("#ffffff").Padding(5).AlignRight().Text(FormatDieselDecimal(liters));
                            table.Cell().Background("#ffffff").Padding(5).AlignRight().Text("R " + FormatDieselDecimal(unitPrice));
                            table.Cell().Background("#ffffff").Padding(5).AlignRight().Text("0.00% (ZR)");
                            table.Cell().Background("#ffffff").Padding(5).AlignRight().Text($"R {amount:N2}").Bold();

                            // The oil line appears only when an oil excl or total amount is
                            // present. Its quantity and rate are normalised for display only and
                            // do not affect the totals computed earlier.
                            if (oilAmount > 0 || oilExcl > 0)
                            {
                                // A missing quantity is shown as 1, and the rate is then derived
                                // from the excl amount. For example, excl 100 with no quantity and
                                // no price prints as 1.0000 × R 100.0000.
                                decimal normalizedOilQty = oilQty > 0 ? oilQty : 1m;
                                decimal normalizedOilPrice = oilPrice > 0 ? oilPrice : (normalizedOilQty > 0 ? Math.Round(oilExcl / normalizedOilQty, 4) : oilExcl);
                                
                                table.Cell().Background("#ffffff").Padding(5).Text("Lubricants / Oil Dispensed");
                                table.Cell().Background("#ffffff").Padding(5).Text(depotName);
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text(FormatDieselDecimal(normalizedOilQty));
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text("R " + FormatDieselDecimal(normalizedOilPrice));
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text($"R {oilVat:N2}");
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text($"R {oilAmount:N2}").Bold();
                            }

                            // The handling fee line always shows a quantity of 1.00. Its rate
                            // column shows the excl-VAT fee.
                            if (handlingFeeTotal > 0 || handlingFeeSub > 0)
                            {
                                table.Cell().Background("#ffffff").Padding(5).Text("Handling / Admin Fee");
                                table.Cell().Background("#ffffff").Padding(5).Text(depotName);
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text("1.00");
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text($"R {handlingFeeSub:N2}");
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text($"R {handlingFeeVat:N2}");
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text($"R {handlingFeeTotal:N2}").Bold();
                            }
                        });

                        col.Item().PaddingTop(10).Row(totalsRow =>
                        {
                            totalsRow.RelativeItem(6).Column(bc =>
                            {
                                // The banking block is drawn only when a bank name or an account
                                // is available. Otherwise the left side of the totals row stays
                                // empty.
                                if (!string.IsNullOrWhiteSpace(bankAccount) || !string.IsNullOrWhiteSpace(bankName))
                                {
                                    bc.Item().Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(6).Column(b =>
                                    {
                                        b.Item().Text("REMITTANCE / BANKING DETAILS:").Bold().FontSize(7.5f).FontColor("#64748b");
                                        b.Item().Text("Bank: " + bankName).FontSize(8).FontColor("#334155");
                                        
                                        var bankDetails = new List<string>();
                                        if (!string.IsNullOrWhiteSpace(bankAccount)) bankDetails.Add("Account: " + bankAccount);
                                        if (!string.IsNullOrWhiteSpace(branchCode)) bankDetails.Add("Branch Code: " + branchCode);
                                        if (!string.IsNullOrWhiteSpace(bankAccType)) bankDetails.Add("Type: " + bankAccType);
                                        if (bankDetails.Count > 0)
                                        {
                                            b.Item().Text(string.Join(" | ", bankDetails)).FontSize(8).FontColor("#334155");
                                        }

                                        // The second bank line needs both a name and an account,
                                        // so a half-filled second bank is not shown.
                                        if (!string.IsNullOrWhiteSpace(bank2Name) && !string.IsNullOrWhiteSpace(bank2Account))
                                        {
                                            var alt = new List<string>();
                                            alt.Add("Alt Bank: " + bank2Name);
                                            alt.Add("Acc: " + bank2Account);
                                            if (!string.IsNullOrWhiteSpace(bank2Branch)) alt.Add("Branch: " + bank2Branch);
                                            if (!string.IsNullOrWhiteSpace(bank2Type)) alt.Add("Type: " + bank2Type);
                                            b.Item().PaddingTop(2).Text(string.Join(" | ", alt)).FontSize(7.5f).FontColor("#475569");
                                        }
                                        // Payers are asked to use the same invoice number printed
                                        // in the header, so payments can be matched to this
                                        // invoice.
                                        b.Item().Text("Reference: " + finalInvNo).Bold().FontSize(8).FontColor("#0369a1");
                                    });
                                }
                            });

                            totalsRow.Spacing(10);

                            totalsRow.RelativeItem(4).Column(tc =>
                            {
                                tc.Item().Background("#f1f5f9").Padding(5).Row(tr =>
                                {
                                    tr.RelativeItem().Text("SUBTOTAL (EXCL):").Bold().FontSize(8);
                                    tr.RelativeItem().AlignRight().Text($"R {subtotalExcl:N2}").Bold().FontSize(8);
                                });
                                tc.Item().Background("#ffffff").Padding(5).Row(tr =>
                                {
                                    // The VAT label changes to the zero-rated wording when no oil
                                    // or handling VAT was found.
                                    tr.RelativeItem().Text(totalVat > 0 ? "VAT:" : "VAT (0% ZERO-RATED):").FontSize(8);
                                    tr.RelativeItem().AlignRight().Text($"R {totalVat:N2}").FontSize(8);
                                });
                                tc.Item().Background("#0f172a").Padding(6).Row(tr =>
                                {
                                    tr.RelativeItem().Text("TOTAL AMOUNT DUE:").Bold().FontSize(9).FontColor(Colors.White);
                                    tr.RelativeItem().AlignRight().Text($"R {totalAmountDue:N2}").Bold().FontSize(10).FontColor("#38bdf8");
                                });
                            });
                        });
                    });

                    // The footer repeats the company name from the company-information row, or the
                    // default name used when that row lacks one.
                    page.Footer().AlignCenter().Text(t =>
                    {
                        t.Span("Original Tax Invoice • " + compName);
                        t.DefaultTextStyle(x => x.FontSize(7).FontColor("#94a3b8"));
                    });
                });
            });

            // Layout and rendering happen here. Unlike the logo step, errors raised in this call
            // are not caught and reach the caller.
            return doc.GeneratePdf();
        }
    }
}
