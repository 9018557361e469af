using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Renders documents from the layout saved in document_templates (the layout builder of
    /// TemplatesController) or the type's DocumentLayoutConfig default: the visible columns in
    /// their order, filled from the document's rows keyed by the layout field names.
    /// </summary>
    public class DocumentPdfService : IDocumentPdfService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;

        public DocumentPdfService(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
            QuestPDF.Settings.License = LicenseType.Community;
        }

        public async Task<bool> HasSavedLayoutConfigAsync(string documentType, int? templateId = null, string? preferredTemplateNameOrId = null)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            return !string.IsNullOrWhiteSpace(await FindLayoutJsonAsync(conn, documentType, templateId, preferredTemplateNameOrId));
        }

        public async Task<byte[]> GeneratePreviewPdfAsync(string documentType, DocumentLayoutConfig layoutConfig)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var company = await LoadCompanyAsync(conn);
            // One sample row shows how each visible column prints its format.
            var sample = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in layoutConfig.Columns)
            {
                sample[col.Field] = col.Format switch
                {
                    "currency" => 1000m,
                    "number" => 1m,
                    "date" => DateTime.Today,
                    _ => string.IsNullOrWhiteSpace(col.Label) ? col.Field : col.Label
                };
            }
            return Render(layoutConfig, company, "PREVIEW", DateTime.Today, new List<string> { "Sample Debtor" },
                new List<Dictionary<string, object?>> { sample }, 1000m, null);
        }

        public async Task<byte[]> GenerateInvoicePdfAsync(string invoiceNo, DocumentLayoutConfig? overrideConfig = null, int? templateId = null)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var layout = overrideConfig ?? await LoadLayoutAsync(conn, "INVOICE", templateId);
            var rows = await QueryRowsAsync(conn, @"
                SELECT l.LOADCONNO AS loadconNo, l.CORDERNO AS orderNo, l.CORDERNO AS clientOrder, l.DOCKETNO AS docketNo,
                       l.REGNO AS vehicleReg, l.FLEETNO AS fleetNo, l.DRIVER AS driver, l.TRAILERA AS trailerA, l.TRAILERB AS trailerB,
                       l.KILOREADING AS kmReading, l.TOTALKILO AS totalKilo, l.CONTROLLER AS controller,
                       lc.NAME AS loadingCity, lp.NAME AS loadingPoint, oc.NAME AS offloadingCity, op.NAME AS offloadingPoint,
                       cm.NAME AS commodity, cm.NAME AS description, l.LOADEDDATE AS loadedDate, l.OFFLOADEDDATE AS offloadedDate,
                       l.LOADWAYBILL AS loadingWaybill, l.OFFLOADWAYBILL AS offloadingWaybill,
                       l.LOADTARE AS loadTare, l.LOADGROSS AS loadGross, l.LOADMASS AS loadMass,
                       l.OFFTARE AS offTare, l.OFFGROSS AS offGross, l.OFFMASS AS offMass,
                       l.CINVTONS AS qtyTons, l.CINVRATE AS unitPrice, l.CINVVAT AS lineTax, l.CINVSUBT AS totalExcl, l.CINVTOTAL AS totalIncl,
                       l.CONTRACTNO AS contractNo, ct.CONTRACTNAME AS contractName, l.DEBCODE AS clientCode, l.CINVOICEDDATE AS docDate
                FROM loadcons l
                LEFT JOIN city lc ON l.LOADCITYNO = lc.NO
                LEFT JOIN loadinginfo lp ON l.LOADINGNO = lp.LOADINGNO
                LEFT JOIN city oc ON l.OFFLOADCITYNO = oc.NO
                LEFT JOIN loadinginfo op ON l.OFFLOADINGNO = op.LOADINGNO
                LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                WHERE l.CINVOICENO = @No
                ORDER BY l.LOADCONNO;", new { No = invoiceNo });
            if (rows.Count == 0) throw new KeyNotFoundException($"Invoice '{invoiceNo}' has no loads.");

            var party = await LoadDebtorLinesAsync(conn, Convert.ToString(rows[0]["clientCode"]));
            return Render(layout, await LoadCompanyAsync(conn), invoiceNo, rows[0]["docDate"] as DateTime?, party, rows,
                rows.Sum(r => ToDecimal(r["totalExcl"])), rows.Sum(r => ToDecimal(r["lineTax"])));
        }

        public async Task<byte[]> GenerateTransportDocumentPdfAsync(string docType, string docNo, int? templateId = null)
        {
            var normalized = (docType ?? "INVOICE").Trim().ToUpperInvariant();
            string? adjustmentType = normalized switch
            {
                "CREDIT_NOTE" or "DCN" => "CREDIT_NOTE",
                "DEBIT_NOTE" or "DDN" => "DEBIT_NOTE",
                _ => null
            };
            if (adjustmentType == null) return await GenerateInvoicePdfAsync(docNo, null, templateId);

            using var conn = _dbConnectionFactory.CreateConnection();
            var adj = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM invoice_adjustments WHERE doc_no = @No AND doc_type = @Type LIMIT 1;",
                new { No = docNo, Type = adjustmentType });
            if (adj == null) throw new KeyNotFoundException($"{adjustmentType} '{docNo}' was not found.");

            var layout = await LoadLayoutAsync(conn, adjustmentType, templateId);
            if (string.IsNullOrWhiteSpace(layout.Header.CustomTitle) || layout.Header.CustomTitle == "TAX INVOICE")
                layout.Header.CustomTitle = adjustmentType.Replace('_', ' ');

            var rows = new List<Dictionary<string, object?>>();
            string linesJson = adj.lines_json as string ?? "";
            if (!string.IsNullOrWhiteSpace(linesJson))
            {
                foreach (var line in JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(linesJson) ?? new())
                {
                    object? Get(string key) => line.TryGetValue(key, out var v) ? (v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : v.ToString()) : null;
                    rows.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["description"] = Get("Description"),
                        ["qtyTons"] = Get("Qty"),
                        ["unitPrice"] = Get("Rate"),
                        ["totalExcl"] = Get("AmountExcl"),
                        ["lineTax"] = Get("VatAmount"),
                        ["totalIncl"] = Get("AmountIncl"),
                        ["documentNo"] = adj.invoice_no
                    });
                }
            }

            var party = await LoadDebtorLinesAsync(conn, (string?)adj.deb_code);
            party.Add($"Invoice Ref: {adj.invoice_no}");
            if (!string.IsNullOrWhiteSpace((string?)adj.reason)) party.Add($"Reason: {adj.reason}");
            return Render(layout, await LoadCompanyAsync(conn), docNo, adj.doc_date as DateTime?, party, rows,
                ToDecimal(adj.amount_excl), ToDecimal(adj.vat_amount));
        }

        public async Task<byte[]> GenerateLoadconPdfAsync(int loadconNo, DocumentLayoutConfig? overrideConfig = null, int? templateId = null, string? templateOverride = null)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var layout = overrideConfig ?? await LoadLayoutAsync(conn, "LOADCON", templateId, templateOverride);
            var rows = await QueryRowsAsync(conn, @"
                SELECT l.LOADCONNO AS loadconNo, l.CORDERNO AS orderNo, l.DOCKETNO AS docketNo,
                       l.REGNO AS vehicleReg, l.FLEETNO AS fleetNo, l.DRIVER AS driver, l.TRAILERA AS trailerA, l.TRAILERB AS trailerB,
                       l.TOTALKILO AS totalKilo, l.CONTROLLER AS controller,
                       lc.NAME AS loadingCity, lp.NAME AS loadingPoint, oc.NAME AS offloadingCity, op.NAME AS offloadingPoint,
                       cm.NAME AS commodity, cm.NAME AS description, l.LOADEDDATE AS loadedDate, l.OFFLOADEDDATE AS offloadedDate,
                       l.LOADWAYBILL AS loadingWaybill, l.OFFLOADWAYBILL AS offloadingWaybill,
                       l.CINVTONS AS qtyTons, l.CINVRATE AS unitPrice, l.CINVVAT AS lineTax, l.CINVSUBT AS totalExcl, l.CINVTOTAL AS totalIncl,
                       l.CONTRACTNO AS contractNo, ct.CONTRACTNAME AS contractName, l.DEBCODE AS clientCode, l.ALLOCATEDDATE AS docDate
                FROM loadcons l
                LEFT JOIN city lc ON l.LOADCITYNO = lc.NO
                LEFT JOIN loadinginfo lp ON l.LOADINGNO = lp.LOADINGNO
                LEFT JOIN city oc ON l.OFFLOADCITYNO = oc.NO
                LEFT JOIN loadinginfo op ON l.OFFLOADINGNO = op.LOADINGNO
                LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                WHERE l.LOADCONNO = @No;", new { No = loadconNo });
            if (rows.Count == 0) throw new KeyNotFoundException($"Load confirmation consignment #{loadconNo} was not found.");

            var party = await LoadDebtorLinesAsync(conn, Convert.ToString(rows[0]["clientCode"]));
            return Render(layout, await LoadCompanyAsync(conn), loadconNo.ToString(), rows[0]["docDate"] as DateTime?, party, rows,
                ToDecimal(rows[0]["totalExcl"]), ToDecimal(rows[0]["lineTax"]));
        }

        public async Task<byte[]> GenerateJobcardPdfAsync(int jobcardNo, DocumentLayoutConfig? overrideConfig = null, int? templateId = null)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var layout = overrideConfig ?? await LoadLayoutAsync(conn, "JOBCARD", templateId);
            var header = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT JOBCARDDATE, TRUCKREGNO, FLEETNO, KMREADING, INSTRUCTIONMEMO FROM jobcards WHERE JOBCARDNO = @No LIMIT 1;",
                new { No = jobcardNo });
            if (header == null) throw new KeyNotFoundException($"Jobcard #{jobcardNo} was not found.");

            var rows = await QueryRowsAsync(conn, @"
                SELECT d.STOCKITEM AS stockItem, d.TRAILERNO AS trailerNo, d.STOCKCODE AS stockCode,
                       d.STOCKDESCRIPTION AS stockDescription, d.STOCKQTY AS stockQty, d.STOCKUNITPRICE AS stockUnitPrice,
                       d.TOTALEXCL AS totalExcl, d.TOTALVAT AS lineTax, d.TOTALINCL AS totalIncl
                FROM jobcarddetail d
                WHERE d.JOBCARDNO = @No
                ORDER BY d.autono;", new { No = jobcardNo });
            foreach (var row in rows)
            {
                row["vehicleReg"] = header.TRUCKREGNO;
                row["fleetNo"] = header.FLEETNO;
                row["odometer"] = header.KMREADING;
                row["instructionMemo"] = header.INSTRUCTIONMEMO;
            }

            var party = new List<string> { $"Vehicle: {header.TRUCKREGNO} / {header.FLEETNO}", $"Odometer: {header.KMREADING}" };
            if (!string.IsNullOrWhiteSpace((string?)header.INSTRUCTIONMEMO)) party.Add($"Instructions: {header.INSTRUCTIONMEMO}");
            return Render(layout, await LoadCompanyAsync(conn), jobcardNo.ToString(), header.JOBCARDDATE as DateTime?, party, rows,
                rows.Sum(r => ToDecimal(r["totalExcl"])), rows.Sum(r => ToDecimal(r["lineTax"])));
        }

        public async Task<byte[]> GenerateStatementPdfAsync(string debCode, DateTime? startDate = null, DateTime? endDate = null, DocumentLayoutConfig? overrideConfig = null, int? templateId = null)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var layout = overrideConfig ?? await LoadLayoutAsync(conn, "STATEMENT", templateId);
            // Transactions before the start date carry forward as the opening balance.
            decimal balance = startDate == null ? 0m : await conn.ExecuteScalarAsync<decimal>(
                "SELECT COALESCE(SUM(COALESCE(DEBITAMOUNT, 0) - COALESCE(CREDITAMOUNT, 0)), 0) FROM audittrans WHERE ACCOUNT = @DebCode AND TRANDATE < @Start;",
                new { DebCode = debCode, Start = startDate.Value.Date });

            var rows = await QueryRowsAsync(conn, @"
                SELECT TRANDATE AS docDate, TRANNO AS documentNo, CONCAT_WS(' ', TRANTYPE, REASON) AS description,
                       COALESCE(DEBITAMOUNT, 0) AS debitAmount, COALESCE(CREDITAMOUNT, 0) AS creditAmount, ACCOUNT AS accountNo
                FROM audittrans
                WHERE ACCOUNT = @DebCode
                  AND (@Start IS NULL OR TRANDATE >= @Start)
                  AND (@End IS NULL OR TRANDATE <= @End)
                ORDER BY TRANDATE, AUTONO;", new { DebCode = debCode, Start = startDate?.Date, End = endDate?.Date });
            foreach (var row in rows)
            {
                balance += ToDecimal(row["debitAmount"]) - ToDecimal(row["creditAmount"]);
                row["runningBalance"] = balance;
            }

            var party = await LoadDebtorLinesAsync(conn, debCode);
            party.Add($"Period: {startDate:yyyy-MM-dd} to {(endDate ?? DateTime.Today):yyyy-MM-dd}");
            return Render(layout, await LoadCompanyAsync(conn), debCode, DateTime.Today, party, rows, balance, 0m);
        }

        // The layout is looked up by template id, then by a preferred template name or id, then
        // as the default active template of the document type.
        private static async Task<string?> FindLayoutJsonAsync(IDbConnection conn, string documentType, int? templateId, string? preferredTemplateNameOrId)
        {
            string? name = null;
            if (templateId == null && !string.IsNullOrWhiteSpace(preferredTemplateNameOrId))
            {
                if (int.TryParse(preferredTemplateNameOrId, out var id)) templateId = id;
                else name = preferredTemplateNameOrId.Trim();
            }
            return await conn.QueryFirstOrDefaultAsync<string>(@"
                SELECT layout_config FROM document_templates
                WHERE layout_config IS NOT NULL AND layout_config <> ''
                  AND ((@TemplateId IS NOT NULL AND autono = @TemplateId)
                    OR (@TemplateId IS NULL AND @Name IS NOT NULL AND name = @Name)
                    OR (@TemplateId IS NULL AND @Name IS NULL AND UPPER(template_type) = @Type AND is_active = 'Y'))
                ORDER BY CASE WHEN is_default = 'Y' THEN 0 ELSE 1 END, autono DESC
                LIMIT 1;", new { TemplateId = templateId, Name = name, Type = (documentType ?? "INVOICE").Trim().ToUpperInvariant() });
        }

        private static async Task<DocumentLayoutConfig> LoadLayoutAsync(IDbConnection conn, string documentType, int? templateId, string? preferredTemplateNameOrId = null)
        {
            var json = await FindLayoutJsonAsync(conn, documentType, templateId, preferredTemplateNameOrId);
            return (string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<DocumentLayoutConfig>(json))
                ?? DocumentLayoutConfig.GetDefault(documentType);
        }

        private static async Task<List<Dictionary<string, object?>>> QueryRowsAsync(IDbConnection conn, string sql, object param)
        {
            return (await conn.QueryAsync(sql, param))
                .Select(r => new Dictionary<string, object?>((IDictionary<string, object?>)r, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        private static async Task<Dictionary<string, object?>> LoadCompanyAsync(IDbConnection conn)
        {
            var row = await conn.QueryFirstOrDefaultAsync("SELECT * FROM companyinfo LIMIT 1;");
            return row == null
                ? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object?>((IDictionary<string, object?>)row, StringComparer.OrdinalIgnoreCase);
        }

        private static async Task<List<string>> LoadDebtorLinesAsync(IDbConnection conn, string? debCode)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(debCode)) return lines;
            var client = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT c.DEB_NAME, ci.DEB_VAT_NO, ci.DEB_POSTAL_NO1, ci.DEB_POSTAL_NO2
                FROM clients c LEFT JOIN clients_info ci ON TRIM(ci.DEB_CODE) = TRIM(c.DEB_CODE)
                WHERE TRIM(c.DEB_CODE) = @Code LIMIT 1;", new { Code = debCode.Trim() });
            lines.Add($"{(string?)client?.DEB_NAME ?? debCode.Trim()} ({debCode.Trim()})");
            foreach (var extra in new[] { (string?)client?.DEB_POSTAL_NO1, (string?)client?.DEB_POSTAL_NO2 })
                if (!string.IsNullOrWhiteSpace(extra)) lines.Add(extra);
            if (!string.IsNullOrWhiteSpace((string?)client?.DEB_VAT_NO)) lines.Add($"VAT No: {client.DEB_VAT_NO}");
            return lines;
        }

        private static decimal ToDecimal(object? value) =>
            value == null || value is DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        private static string Text(IDictionary<string, object?> info, string key) =>
            info.TryGetValue(key, out var v) && v != null && v is not DBNull ? Convert.ToString(v)?.Trim() ?? "" : "";

        private static string FormatCell(object? value, string format)
        {
            if (value == null || value is DBNull) return "";
            return format switch
            {
                "currency" => ToDecimal(value).ToString("N2", CultureInfo.InvariantCulture),
                "number" => ToDecimal(value).ToString("0.##", CultureInfo.InvariantCulture),
                "date" => value is DateTime d ? d.ToString("yyyy-MM-dd") : Convert.ToString(value) ?? "",
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            };
        }

        private static byte[] Render(DocumentLayoutConfig layout, IDictionary<string, object?> company, string docNo, DateTime? docDate,
            List<string> partyLines, List<Dictionary<string, object?>> rows, decimal totalExcl, decimal? vatAmount)
        {
            var columns = layout.Columns.Where(c => c.Visible).OrderBy(c => c.Order).ToList();
            decimal vat = vatAmount ?? Math.Round(totalExcl * layout.Totals.VatRate / 100m, 2);
            string accent = string.IsNullOrWhiteSpace(layout.Header.AccentColor) ? "#4f46e5" : layout.Header.AccentColor;
            string title = string.IsNullOrWhiteSpace(layout.Header.CustomTitle) ? layout.DocumentType : layout.Header.CustomTitle;
            byte[]? logo = company.TryGetValue("logo", out var l) ? l as byte[] : null;

            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(string.Equals(layout.Orientation, "Landscape", StringComparison.OrdinalIgnoreCase) ? PageSizes.A4.Landscape() : PageSizes.A4);
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontSize(8));

                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            if (layout.Header.ShowLogo && logo != null && logo.Length > 0)
                                col.Item().MaxHeight(40).Image(logo);
                            if (layout.Header.ShowCompanyDetails)
                            {
                                col.Item().Text(Text(company, "COMPANYNAME")).FontSize(12).Bold();
                                foreach (var key in new[] { "ADDRESS1", "ADDRESS2", "ADDRESS3" })
                                    if (Text(company, key) != "") col.Item().Text(Text(company, key));
                                if (Text(company, "COMPANYTEL") != "") col.Item().Text("Tel: " + Text(company, "COMPANYTEL"));
                                if (Text(company, "COMPANYVAT") != "") col.Item().Text("VAT No: " + Text(company, "COMPANYVAT"));
                            }
                        });
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().AlignRight().Text(title).FontSize(14).Bold().FontColor(accent);
                            col.Item().AlignRight().Text("No: " + docNo);
                            col.Item().AlignRight().Text("Date: " + (docDate ?? DateTime.Today).ToString("yyyy-MM-dd"));
                            if (layout.Header.ShowDebtorDetails)
                                foreach (var line in partyLines) col.Item().AlignRight().Text(line);
                        });
                    });

                    page.Content().PaddingVertical(8).Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(def =>
                            {
                                foreach (var c in columns)
                                    def.RelativeColumn(float.TryParse(c.Width.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 0 ? w : 10);
                            });
                            table.Header(header =>
                            {
                                foreach (var c in columns)
                                    header.Cell().Background(accent).Padding(3)
                                        .Text(string.IsNullOrWhiteSpace(c.CustomTitle) ? c.Label : c.CustomTitle).FontColor(Colors.White).Bold();
                            });
                            foreach (var r in rows)
                            {
                                foreach (var c in columns)
                                {
                                    var cell = table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3);
                                    cell = c.Align == "right" ? cell.AlignRight() : c.Align == "center" ? cell.AlignCenter() : cell;
                                    cell.Text(FormatCell(r.TryGetValue(c.Field, out var v) ? v : null, c.Format));
                                }
                            }
                        });

                        var totals = layout.Totals;
                        if (totals.ShowSubtotal)
                            col.Item().AlignRight().Text($"Subtotal: {totalExcl:N2}");
                        if (totals.ShowVat)
                            col.Item().AlignRight().Text($"{(string.IsNullOrWhiteSpace(totals.CustomVatLabel) ? $"VAT ({totals.VatRate:0.##}%)" : totals.CustomVatLabel)}: {vat:N2}");
                        if (totals.ShowTotalIncl)
                            col.Item().AlignRight().Text($"{(string.IsNullOrWhiteSpace(totals.CustomTotalLabel) ? "TOTAL" : totals.CustomTotalLabel)}: {(totals.ShowVat ? totalExcl + vat : totalExcl):N2}").Bold();

                        var footer = layout.Footer;
                        if (footer.ShowNotes && !string.IsNullOrWhiteSpace(footer.NotesText))
                            col.Item().PaddingTop(8).Text(footer.NotesText).Italic();
                        if (footer.ShowBankingDetails)
                            foreach (var key in new[] { "BANKDETAILS1", "BANKDETAILS2", "BANKDETAILS3", "BANKDETAILS4" })
                                if (Text(company, key) != "") col.Item().Text(Text(company, key));
                        if (footer.ShowSignatures)
                            col.Item().PaddingTop(16).Text("Signature: ______________________    Date: ______________");
                    });

                    page.Footer().Row(row =>
                    {
                        row.RelativeItem().Text(layout.Footer.FooterText ?? "");
                        row.AutoItem().Text(t => { t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
                    });
                });
            }).GeneratePdf();
        }
    }
}
