/*
 * Builds a tax invoice PDF for one invoice number, reading everything it shows from the database
 * over a single connection. It first loads one company-info row for the supplier block. It then
 * loads the invoice header from multiloadinvoices, or from loadcons when no multi-load row exists.
 * Next it loads the line items from loadcons and sums the totals from them. QuestPDF lays out the
 * header, line-item table, banking and totals blocks and footer, and the rendered bytes are
 * returned. Every database value is read through GetValue, so missing columns, nulls and blank
 * strings fall back to defaults instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Service that turns an invoice number into PDF bytes; it holds no per-invoice state between
    /// calls, so each call queries and renders from scratch.
    /// </summary>
    public class TaxInvoicePdfService : ITaxInvoicePdfService
    {
        /// <summary>
        /// Source of the database connection that each GenerateTaxInvoicePdfAsync call opens and
        /// disposes.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Assigned in the constructor but not written to by the code shown here.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<TaxInvoicePdfService> _logger;

        /// <summary>
        /// Sets the QuestPDF license on every construction; the setting is process-wide and must be
        /// in place before GeneratePdf runs.
        /// </summary>
        public TaxInvoicePdfService(DbConnectionFactory dbConnectionFactory, Microsoft.Extensions.Logging.ILogger<TaxInvoicePdfService> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Returns the complete PDF as a byte array. If neither header query finds the number, the
        /// invoice still renders with default header fields. The totals and line rows then come
        /// only from whatever loadcons rows carry that number.
        /// </summary>
        public async Task<byte[]> GenerateTaxInvoicePdfAsync(string invoiceNo)
        {
            // Blank or whitespace input is rejected before any connection is opened, so no query
            // runs with an empty document number.
            if (string.IsNullOrWhiteSpace(invoiceNo))
            {
                throw new ArgumentException("Invoice number must not be empty.", nameof(invoiceNo));
            }

            // The same connection serves all three queries one after another and is disposed when
            // the method returns, including when rendering throws.
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Company Info dynamically
            var compInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM companyinfo LIMIT 1;") ?? new System.Dynamic.ExpandoObject();

            // Dapper's dynamic rows can be read as string-keyed dictionaries. When no company row
            // exists, the ExpandoObject or empty dictionary makes every GetValue below return its
            // fallback.
            var compInfoDict = compInfo as IDictionary<string, object> ?? new Dictionary<string, object>();
            // When the company name column is missing or blank, a fixed default name is printed.
            string compName = GetValue(compInfoDict, "companyname", "TALNOMEX TRANSPORT");
            string compRegNo = GetValue(compInfoDict, "regno", "");
            string compVatNo = GetValue(compInfoDict, "vatno", "");
            // Physical address lines are preferred. A missing or blank physical line falls back to
            // the matching postal line, then to empty.
            string compAddress1 = GetValue(compInfoDict, "physicaladdress1", GetValue(compInfoDict, "postaladdress1", ""));
            string compAddress2 = GetValue(compInfoDict, "physicaladdress2", GetValue(compInfoDict, "postaladdress2", ""));
            string compAddress3 = GetValue(compInfoDict, "physicaladdress3", GetValue(compInfoDict, "postaladdress3", ""));
            string compTel = GetValue(compInfoDict, "telno", "");
            string compEmail = GetValue(compInfoDict, "email", "");
            // Each bank field tries several column names in turn, so either naming scheme of the
            // company table works. Example: a blank bankdetails2 and an account number in
            // btaccountno gives btaccountno's value.
            string bankName = GetValue(compInfoDict, "bankdetails1", GetValue(compInfoDict, "bankname", "-"));
            string bankAccount = GetValue(compInfoDict, "bankdetails2", GetValue(compInfoDict, "btaccountno", GetValue(compInfoDict, "bankaccount", "")));
            string branchCode = GetValue(compInfoDict, "bankdetails3", GetValue(compInfoDict, "btbranchcode", GetValue(compInfoDict, "branchcode", "")));
            string bankAccType = GetValue(compInfoDict, "bankdetails4", "");

            // 2. Fetch Multiload Invoice Header with Client Info joined
            var multiloadSql = @"
                SELECT m.*, c.DEB_NAME AS ClientName, ci.DEB_VAT_NO AS ClientVatNo,
                       ci.DEB_REG_NO AS ClientRegNo, ci.DEB_POSTAL_NO1 AS ClientAddress1,
                       ci.DEB_POSTAL_NO2 AS ClientAddress2, ci.DEB_CONTACT_PERSON1 AS ContactPerson,
                       ci.DEB_TEL_NO1 AS TelNo, ci.DEB_INVOICE_EMAIL AS InvoiceEmail
                FROM multiloadinvoices m
                LEFT JOIN clients c ON TRIM(m.CLIENTCODE) = TRIM(c.DEB_CODE)
                LEFT JOIN clients_info ci ON TRIM(m.CLIENTCODE) = TRIM(ci.DEB_CODE)
                WHERE m.INVOICENO = @DocNo
                LIMIT 1;";

            // The invoice number is passed as a parameter, not concatenated. The client joins
            // compare trimmed codes, so codes stored with padding still match, and LIMIT 1 keeps
            // only one header row.
            var invoice = await conn.QueryFirstOrDefaultAsync<dynamic>(multiloadSql, new { DocNo = invoiceNo });

            // Fallback: Check loadcons if not in multiloadinvoices (single load)
            if (invoice == null)
            {
                // Used only when multiloadinvoices has no row for this number. Its columns are
                // aliased to the same names as the multi-load query so the reads below work for
                // either source, and the GROUP BY collapses several loads into one header.
                var loadconFallbackSql = @"
                    SELECT l.CINVOICENO AS INVOICENO, l.CINVOICEDDATE AS INVOICEDATE, l.DEBCODE AS CLIENTCODE,
                           c.DEB_NAME AS ClientName, ci.DEB_VAT_NO AS ClientVatNo, ci.DEB_REG_NO AS ClientRegNo,
                           ci.DEB_POSTAL_NO1 AS ClientAddress1, ci.DEB_POSTAL_NO2 AS ClientAddress2,
                           ci.DEB_CONTACT_PERSON1 AS ContactPerson, ci.DEB_TEL_NO1 AS TelNo, ci.DEB_INVOICE_EMAIL AS InvoiceEmail,
                           SUM(l.CINVSUBT) AS TOTALEXCL, SUM(l.CINVVAT) AS VAT, SUM(l.CINVTOTAL) AS TOTALINCL,
                           l.CORDERNO AS ORDERNO
                    FROM loadcons l
                    LEFT JOIN clients c ON TRIM(l.DEBCODE) = TRIM(c.DEB_CODE)
                    LEFT JOIN clients_info ci ON TRIM(l.DEBCODE) = TRIM(ci.DEB_CODE)
                    WHERE l.CINVOICENO = @DocNo
                    GROUP BY l.CINVOICENO, l.CINVOICEDDATE, l.DEBCODE, c.DEB_NAME, ci.DEB_VAT_NO, ci.DEB_REG_NO,
                             ci.DEB_POSTAL_NO1, ci.DEB_POSTAL_NO2, ci.DEB_CONTACT_PERSON1, ci.DEB_TEL_NO1, ci.DEB_INVOICE_EMAIL, l.CORDERNO
                    LIMIT 1;";

                invoice = await conn.QueryFirstOrDefaultAsync<dynamic>(loadconFallbackSql, new { DocNo = invoiceNo });
            }

            // When both header queries return null, an empty dictionary is used, so the client
            // fields come out blank and the client name falls back to the client code.
            var invoiceDict = invoice as IDictionary<string, object> ?? new Dictionary<string, object>();
            string clientCode = GetValue(invoiceDict, "CLIENTCODE", "");
            // A missing or blank client name shows the account code instead.
            string clientName = GetValue(invoiceDict, "ClientName", clientCode);
            string clientVat = GetValue(invoiceDict, "ClientVatNo", "");
            string clientAddr1 = GetValue(invoiceDict, "ClientAddress1", "");
            string clientAddr2 = GetValue(invoiceDict, "ClientAddress2", "");
            string clientTel = GetValue(invoiceDict, "TelNo", "");
            string orderNo = GetValue(invoiceDict, "ORDERNO", "");
            
            DateTime invDate = DateTime.Today;
            // The stored date is used only when the provider returns it as a DateTime. Anything
            // else, including a missing value, leaves today's date on the invoice.
            if (invoiceDict.TryGetValue("INVOICEDATE", out var dVal) && dVal is DateTime d)
            {
                invDate = d;
            }

            // 3. Fetch Line Items
            var loadsSql = @"
                SELECT l.LOADCONNO AS LoadconNo, l.REGNO AS RegNo, l.FLEETNO AS FleetNo,
                       l.LOADEDDATE AS LoadedDate, l.OFFLOADEDDATE AS OffloadedDate,
                       l.DOCKETNO AS DocketNo, l.LOADWAYBILL AS LoadWaybill, l.OFFLOADWAYBILL AS OffloadWaybill,
                       l.CINVTONS AS Tons, l.CINVRATE AS Rate, l.CINVSUBT AS Subtotal,
                       l.CINVVATPERC AS VatPerc, l.CINVVAT AS Vat, l.CINVTOTAL AS Total,
                       COALESCE(cm.NAME, '') AS CommodityName, COALESCE(ct.CONTRACTNAME, '') AS ContractName,
                       l.CORDERNO AS OrderNo
                FROM loadcons l
                LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                WHERE l.CINVOICENO = @DocNo
                ORDER BY l.LOADCONNO ASC;";

            // Materialised into a list because the rows are enumerated twice: once for the totals
            // below and again when the table rows are built.
            var loads = (await conn.QueryAsync<dynamic>(loadsSql, new { DocNo = invoiceNo })).ToList();

            // The invoice totals are summed from the line items rather than read from the header
            // row, so the totals block always matches the table rows.
            decimal totalExcl = 0m;
            decimal totalVat = 0m;
            decimal totalIncl = 0m;
            decimal? configuredVatPerc = null;

            foreach (var load in loads)
            {
                var ld = (IDictionary<string, object>)load;
                // A missing key or a null value counts as zero. `s ?? 0` boxes an int 0 that
                // Convert.ToDecimal accepts, so loads without amounts add nothing instead of
                // throwing.
                totalExcl += Convert.ToDecimal(ld.TryGetValue("Subtotal", out var s) ? s ?? 0 : 0);
                totalVat += Convert.ToDecimal(ld.TryGetValue("Vat", out var v) ? v ?? 0 : 0);
                totalIncl += Convert.ToDecimal(ld.TryGetValue("Total", out var t) ? t ?? 0 : 0);

                // Takes the VAT percentage of the first load, in LOADCONNO order, that has a
                // non-null, non-negative value. Later loads with a different rate do not change
                // it.
                if (!configuredVatPerc.HasValue && ld.TryGetValue("VatPerc", out var vp) && vp != null)
                {
                    var perc = Convert.ToDecimal(vp);
                    if (perc >= 0m) configuredVatPerc = perc;
                }
            }

            // With no usable configured rate, the rate is derived from the totals. Example: 300
            // VAT on 2000 excl gives 300/2000*100 = 15.00. If the excl total is zero the division
            // is skipped and 15 is shown.
            var effectiveVatPerc = configuredVatPerc ?? (totalExcl > 0m ? Math.Round((totalVat / totalExcl) * 100m, 2) : 15m);

            // 4. Beautiful QuestPDF Layout
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(25f);
                    page.PageColor(Colors.White);
                    // Every text on the page inherits this size, font and colour unless a call
                    // overrides it.
                    page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Arial").FontColor("#1e293b"));

                    // -- Header --
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            // Left: Supplier/Company
                            row.RelativeItem(6).Column(c =>
                            {
                                c.Item().Text(compName).FontSize(14f).Bold().FontColor("#0f172a");
                                // Optional company fields are written only when non-blank, so
                                // missing data leaves no empty labels.
                                if (!string.IsNullOrWhiteSpace(compRegNo)) c.Item().Text($"Reg No: {compRegNo}").FontSize(8f).FontColor("#64748b");
                                if (!string.IsNullOrWhiteSpace(compVatNo)) c.Item().Text($"VAT Reg No: {compVatNo}").FontSize(8f).FontColor("#64748b");
                                if (!string.IsNullOrWhiteSpace(compAddress1)) c.Item().Text(compAddress1).FontSize(8f).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(compAddress2)) c.Item().Text(compAddress2).FontSize(8f).FontColor("#475569");
                                // The email is printed only inside the phone line, so an email
                                // with no telephone number is not shown.
                                if (!string.IsNullOrWhiteSpace(compTel)) c.Item().Text($"Tel: {compTel} | Email: {compEmail}").FontSize(8f).FontColor("#475569");
                            });

                            // Right: Document Details
                            row.RelativeItem(4).Column(c =>
                            {
                                c.Item().AlignRight().Text("TAX INVOICE").FontSize(16f).Bold().FontColor("#0284c7");
                                c.Item().AlignRight().Text($"Invoice #: {invoiceNo}").FontSize(10f).Bold().FontColor("#0f172a");
                                c.Item().AlignRight().Text($"Date: {invDate:yyyy-MM-dd}").FontSize(8.5f);
                                c.Item().AlignRight().Text($"Account Code: {clientCode}").FontSize(8.5f).Bold();
                                // The order reference is printed only when present.
                                if (!string.IsNullOrWhiteSpace(orderNo)) c.Item().AlignRight().Text($"Order / Ref #: {orderNo}").FontSize(8.5f).FontColor("#0369a1").Bold();
                            });
                        });

                        // Divider
                        col.Item().PaddingVertical(6).LineHorizontal(1).LineColor("#cbd5e1");

                        // Billed To Block
                        col.Item().Row(row =>
                        {
                            // The billed-to box takes the full row width because the row has a
                            // single relative item.
                            row.RelativeItem().Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8).Column(c =>
                            {
                                c.Item().Text("BILLED TO:").FontSize(8f).FontColor("#64748b").Bold();
                                c.Item().Text(clientName).FontSize(10f).Bold().FontColor("#0f172a");
                                if (!string.IsNullOrWhiteSpace(clientVat)) c.Item().Text($"VAT Reg No: {clientVat}").FontSize(8f).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(clientAddr1)) c.Item().Text(clientAddr1).FontSize(8f).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(clientAddr2)) c.Item().Text(clientAddr2).FontSize(8f).FontColor("#475569");
                                if (!string.IsNullOrWhiteSpace(clientTel)) c.Item().Text($"Tel: {clientTel}").FontSize(8f).FontColor("#475569");
                            });
                        });

                        // An empty padded item adds spacing between the header and the page
                        // content.
                        col.Item().PaddingTop(8f);
                    });

                    // -- Content --
                    page.Content().Column(col =>
                    {
                        // Line Items Table
                        col.Item().Table(table =>
                        {
                            // Widths are in points. Only the description column is relative, so it
                            // takes whatever width the eight fixed columns leave.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(45f); // Load #
                                columns.ConstantColumn(55f); // Date
                                columns.ConstantColumn(65f); // Vehicle
                                columns.RelativeColumn(3f);  // Description / Slips
                                columns.ConstantColumn(45f); // Tons
                                columns.ConstantColumn(45f); // Rate
                                columns.ConstantColumn(55f); // Excl
                                columns.ConstantColumn(45f); // VAT
                                columns.ConstantColumn(60f); // Total
                            });

                            // The table header row is repeated on each page when the item table
                            // spans several pages.
                            table.Header(h =>
                            {
                                h.Cell().Background("#0f172a").Padding(4f).Text("Load #").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).Text("Date").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).Text("Vehicle").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).Text("Description / Slips").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).AlignRight().Text("Tons").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).AlignRight().Text("Rate").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).AlignRight().Text("Excl (R)").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).AlignRight().Text("VAT (R)").Bold().FontColor(Colors.White);
                                h.Cell().Background("#0f172a").Padding(4f).AlignRight().Text("Total (R)").Bold().FontColor(Colors.White);
                            });

                            // The row counter gives alternating backgrounds: even rows (0, 2, ...)
                            // are white and odd rows are light grey.
                            int rowIndex = 0;
                            foreach (var load in loads)
                            {
                                var ld = (IDictionary<string, object>)load;
                                string rowBg = (rowIndex % 2 == 0) ? "#ffffff" : "#f8fafc";
                                rowIndex++;

                                // A missing or null load number prints as "#0".
                                int loadNo = Convert.ToInt32(ld.TryGetValue("LoadconNo", out var lc) ? lc ?? 0 : 0);
                                string regNo = GetValue(ld, "RegNo", "");
                                string fleetNo = GetValue(ld, "FleetNo", "");
                                // Example: fleet "F12" with registration "ABC123" gives "F12
                                // (ABC123)". With no fleet number, only the registration is shown.
                                string vehicleStr = !string.IsNullOrWhiteSpace(fleetNo) ? $"{fleetNo} ({regNo})" : regNo;
                                
                                DateTime loadDate = DateTime.MinValue;
                                if (ld.TryGetValue("LoadedDate", out var lDate) && lDate is DateTime parsedDate)
                                {
                                    loadDate = parsedDate;
                                }
                                // DateTime.MinValue marks a missing or non-DateTime loaded date,
                                // and it prints as "-".
                                string dateStr = loadDate > DateTime.MinValue ? loadDate.ToString("yyyy-MM-dd") : "-";
                                
                                string commodity = GetValue(ld, "CommodityName", "");
                                // The loading waybill is preferred, and the docket number is used
                                // when the waybill is blank.
                                string waybillDocket = GetValue(ld, "LoadWaybill", GetValue(ld, "DocketNo", ""));
                                string descStr = commodity + " " + (!string.IsNullOrWhiteSpace(waybillDocket) ? $"[WB: {waybillDocket}]" : "");
                                // Trimming removes the stray space when either part is empty.
                                // Example: commodity "Coal" with waybill "123" gives "Coal [WB:
                                // 123]", and no commodity gives "[WB: 123]".
                                descStr = descStr.Trim();

                                // Each amount is re-read per row with the same null-as-zero rule
                                // as the totals loop, so row values and the totals agree.
                                decimal tons = Convert.ToDecimal(ld.TryGetValue("Tons", out var t) ? t ?? 0 : 0);
                                decimal rate = Convert.ToDecimal(ld.TryGetValue("Rate", out var rv) ? rv ?? 0 : 0);
                                decimal subt = Convert.ToDecimal(ld.TryGetValue("Subtotal", out var st) ? st ?? 0 : 0);
                                decimal vat = Convert.ToDecimal(ld.TryGetValue("Vat", out var vt) ? vt ?? 0 : 0);
                                decimal total = Convert.ToDecimal(ld.TryGetValue("Total", out var to) ? to ?? 0 : 0);

                                table.Cell().Background(rowBg).Padding(4f).Text($"#{loadNo}").Bold();
                                table.Cell().Background(rowBg).Padding(4f).Text(dateStr);
                                table.Cell().Background(rowBg).Padding(4f).Text(vehicleStr);
                                table.Cell().Background(rowBg).Padding(4f).Text(descStr);
                                // Quantities and amounts in the table use two decimals without
                                // grouping. The totals block uses N2, which adds thousands
                                // separators.
                                table.Cell().Background(rowBg).Padding(4f).AlignRight().Text(tons.ToString("F2"));
                                table.Cell().Background(rowBg).Padding(4f).AlignRight().Text(rate.ToString("F2"));
                                table.Cell().Background(rowBg).Padding(4f).AlignRight().Text(subt.ToString("F2"));
                                table.Cell().Background(rowBg).Padding(4f).AlignRight().Text(vat.ToString("F2"));
                                table.Cell().Background(rowBg).Padding(4f).AlignRight().Text(total.ToString("F2")).Bold();
                            }
                        });

                        // Totals & Bank Banner (bottom)
                        col.Item().PaddingTop(12f).Row(row =>
                        {
                            // Left: Bank Details Block
                            row.RelativeItem(5).Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(6f).Column(bc =>
                            {
                                bc.Item().Text("BANKING DETAILS FOR PAYMENT:").FontSize(8f).FontColor("#475569").Bold();
                                bc.Item().Text($"Bank: {bankName}").FontSize(8f);
                                if (!string.IsNullOrWhiteSpace(bankAccount)) bc.Item().Text($"Account No: {bankAccount}").FontSize(8f).Bold();
                                if (!string.IsNullOrWhiteSpace(branchCode)) bc.Item().Text($"Branch Code: {branchCode}").FontSize(8f);
                                if (!string.IsNullOrWhiteSpace(bankAccType)) bc.Item().Text($"Account Type: {bankAccType}").FontSize(8f);
                                bc.Item().Text($"Reference: {invoiceNo}").FontSize(8f).FontColor("#0369a1").Bold();
                            });

                            // A fixed 15-point spacer separates the banking block from the totals
                            // block.
                            row.ConstantColumn(15f);

                            // Right: Totals Block
                            row.RelativeItem(5).Border(1).BorderColor("#cbd5e1").Column(tc =>
                            {
                                tc.Item().Background("#f1f5f9").Padding(5).Row(tr =>
                                {
                                    tr.RelativeItem().Text("SUBTOTAL (EXCL):").FontSize(8f).Bold();
                                    tr.RelativeItem().AlignRight().Text($"R {totalExcl:N2}").FontSize(8f).Bold();
                                });
                                tc.Item().Background("#ffffff").Padding(5).Row(tr =>
                                {
                                    // The "0.##" format drops trailing zeros, so 15.00 prints as
                                    // "15%" and 14.50 as "14.5%".
                                    tr.RelativeItem().Text($"VAT ({effectiveVatPerc:0.##}%):").FontSize(8f);
                                    tr.RelativeItem().AlignRight().Text($"R {totalVat:N2}").FontSize(8f);
                                });
                                tc.Item().Background("#0f172a").Padding(6).Row(tr =>
                                {
                                    tr.RelativeItem().Text("TOTAL AMOUNT DUE:").FontSize(9f).Bold().FontColor(Colors.White);
                                    tr.RelativeItem().AlignRight().Text($"R {totalIncl:N2}").FontSize(10f).Bold().FontColor("#38bdf8");
                                });
                            });
                        });
                    });

                    // -- Footer --
                    page.Footer().AlignCenter().Text(t =>
                    {
                        // The style call after the span applies to all text in this footer text
                        // block.
                        t.Span("Original Tax Invoice &bull; Generated automatically by TalnoMex Transport Management System");
                        t.DefaultTextStyle(x => x.FontSize(7f).FontColor("#94a3b8"));
                    });
                });
            });

            // Rendering happens here, synchronously, after all queries have finished.
            return document.GeneratePdf();
        }

        /// <summary>
        /// Finds a key case-insensitively by scanning every entry, because column-name casing
        /// differs between queries and database providers. The first matching key wins. A null,
        /// empty or whitespace value returns the fallback, and any other value is converted with
        /// ToString and trimmed. Nested calls as arguments build fallback chains, and each inner
        /// call is evaluated even when the outer key has a value.
        /// </summary>
        private static string GetValue(IDictionary<string, object> dict, string key, string fallback)
        {
            // A null dictionary is treated like an empty row.
            if (dict == null) return fallback;
            foreach (var kvp in dict)
            {
                if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    var val = kvp.Value?.ToString();
                    return !string.IsNullOrWhiteSpace(val) ? val.Trim() : fallback;
                }
            }
            // Reached when no key matches, for example when the row came from the other header
            // query, which lacks this column.
            return fallback;
        }
    }
}
