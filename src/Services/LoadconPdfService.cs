/*
 * Builds a printable load confirmation PDF for one consignment from database rows.
 * GenerateLoadconPdfAsync reads the first companyinfo row and one joined loadcons row through
 * Dapper as dynamic rows. It treats both rows as string-keyed dictionaries and pulls each field
 * through GetValue with layered fallbacks. It then works out the money figures, the VAT percentage
 * and a status label, tries to get a QR image from the injected service, and lays out header,
 * content and footer with QuestPDF before returning the PDF bytes. FormatCurrency and FormatNumber
 * share the static SpaceGroupedFormat, so amounts look the same whatever the server culture is.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Holds no per-request state: each call to GenerateLoadconPdfAsync opens its own connection and
/// builds its own document, so the injected services and the static format are all that calls
/// share.
/// </summary>
public class LoadconPdfService : ILoadconPdfService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<LoadconPdfService> _logger;
    private readonly IQrCodeService _qrCodeService;

    public LoadconPdfService(
        DbConnectionFactory dbConnectionFactory,
        ILogger<LoadconPdfService> logger,
        IQrCodeService qrCodeService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
        _qrCodeService = qrCodeService;
        // QuestPDF.Settings.License is a process-wide static, so every construction sets it again.
        // Because construction always comes before any call to GeneratePdf, the license is in
        // place before rendering.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Groups digits in threes with a space and uses a dot as the decimal separator with two
    /// decimals. Output therefore does not depend on the server culture. One static instance serves
    /// every call.
    /// </summary>
    private static readonly System.Globalization.NumberFormatInfo SpaceGroupedFormat = new System.Globalization.NumberFormatInfo
    {
        NumberGroupSeparator = " ",
        NumberDecimalSeparator = ".",
        NumberDecimalDigits = 2
    };

    /// <summary>
    /// Prefixes the rand sign to an N2 value, so 15300m gives "R 15 300.00" and 450m gives "R
    /// 450.00".
    /// </summary>
    private static string FormatCurrency(decimal value) => "R " + value.ToString("N2", SpaceGroupedFormat);
    /// <summary>
    /// Whole values are cast to int and printed without grouping or decimals, while fractional
    /// values use N2 with space grouping. So 34m gives "34", 1500m gives "1500", and 1234.5m gives
    /// "1 234.50".
    /// </summary>
    private static string FormatNumber(decimal value) => value % 1 == 0 ? ((int)value).ToString() : value.ToString("N2", SpaceGroupedFormat);

    /// <summary>
    /// Returns the finished PDF bytes, or throws KeyNotFoundException when no loadcons row matches.
    /// A missing companyinfo row or missing joined data does not fail; literal defaults are printed
    /// instead.
    /// </summary>
    public async Task<byte[]> GenerateLoadconPdfAsync(int loadconNo)
    {
        // The connection is disposed when the method returns, after the PDF has been rendered.
        using var conn = _dbConnectionFactory.CreateConnection();

        // 1. Fetch Company Details
        var companyInfo = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM companyinfo LIMIT 1;");
        // When companyinfo has no rows, QueryFirstOrDefaultAsync yields null. The empty dictionary
        // then makes every GetValue below return its fallback, so the header shows "TRANSPORT
        // LOGISTICS" and the prefix becomes "DN-".
        var info = companyInfo as IDictionary<string, object> ?? new Dictionary<string, object>();

        string compName = GetValue(info, "COMPANYNAME", "TRANSPORT LOGISTICS");
        // Fallbacks nest: the primary column name is tried first, then an alternate column name,
        // then an empty string. GetValue matches both names case-insensitively.
        string compRegNo = GetValue(info, "COMPANYREG", GetValue(info, "regno", ""));
        string compVatNo = GetValue(info, "COMPANYVAT", GetValue(info, "vatno", ""));
        string compAddress1 = GetValue(info, "ADDRESS1", GetValue(info, "postaladdress1", ""));
        string compAddress2 = GetValue(info, "ADDRESS2", GetValue(info, "postaladdress2", ""));
        string compTel = GetValue(info, "COMPANYTEL", GetValue(info, "telno", ""));
        string compEmail = GetValue(info, "emailaddress", GetValue(info, "compemail", ""));
        string loadconPrefix = GetValue(info, "LOADCONPREFIX", "DN-");

        byte[]? compLogo = null;
        // Scans for the first key equal to "logo" in any letter case and stops there. If that
        // value is not a byte array, for example when it is NULL, compLogo stays null and the
        // header omits the image.
        foreach (var kvp in info)
        {
            if (string.Equals(kvp.Key, "logo", StringComparison.OrdinalIgnoreCase))
            {
                compLogo = kvp.Value as byte[];
                break;
            }
        }

        // 2. Fetch Load Confirmation Details
        var loadconRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(
            @"
                SELECT 
                    l.*,
                    c.CONTRACTNAME AS ContractName,
                    cl.DEB_NAME AS ClientName,
                    cl.DEB_CODE AS ClientCode,
                    ci.DEB_VAT_NO AS ClientVatNo,
                    ci.DEB_TEL_NO1 AS ClientPhone,
                    ci.DEB_INVOICE_EMAIL AS ClientEmail,
                    ci.DEB_POSTAL_NO1 AS ClientAddress1,
                    ci.DEB_POSTAL_NO2 AS ClientAddress2,
                    sub.CRNAME AS SubcontractorName,
                    sub.CRNUMBER AS SubcontractorCode,
                    sub.CRE_TEL_NO1 AS SubcontractorPhone,
                    sub.CRE_E_MAIL AS SubcontractorEmail,
                    COALESCE(d.FULLNAMES, l.DRIVER) AS DriverFullName,
                    d.DRIVERCELL AS DriverCellNo,
                    com.NAME AS CommodityName,
                    c_load.NAME AS LoadCityName,
                    lp_load.NAME AS LoadingPointName,
                    c_off.NAME AS OffloadCityName,
                    lp_off.NAME AS OffloadingPointName
                FROM loadcons l
                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN clients cl ON TRIM(l.DEBCODE) = TRIM(cl.DEB_CODE)
                LEFT JOIN clients_info ci ON TRIM(l.DEBCODE) = TRIM(ci.DEB_CODE)
                LEFT JOIN subgeneralinfo sub ON TRIM(l.SUBCODE) = TRIM(sub.CRNUMBER)
                LEFT JOIN drivers d ON TRIM(l.DRIVER) = TRIM(d.DRIVERNO)
                LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                WHERE l.LOADCONNO = @Id
                LIMIT 1;", new { Id = loadconNo });

        // The query above uses only LEFT JOINs, so the loadcons row comes back even when no
        // contract, client, subcontractor, driver, commodity, city or loading point matches; those
        // aliases are then NULL and their fallbacks apply. TRIM on both sides lets padded code
        // columns still match. A null result here means the LOADCONNO itself was not found.
        if (loadconRecord == null)
            throw new KeyNotFoundException($"Load confirmation consignment #{loadconNo} was not found.");

        // Viewing the row as a dictionary lets the same GetValue and TryGetValue calls read both
        // the l.* columns and the aliased join columns such as ClientName.
        var loadcon = (IDictionary<string, object>)loadconRecord;

        // The prefix is joined to the number, so "DN-" with loadconNo 1234 gives "DN-1234". This
        // value is shown in the header, the QR payload and the footer.
        string formattedDocNo = $"{loadconPrefix}{loadconNo}";
        string docketNo = GetValue(loadcon!, "DOCKETNO", "");
        string orderNo = GetValue(loadcon!, "CORDERNO", "");

        // The joined DEB_NAME comes first, then the raw DEBCODE from loadcons, then a literal. A
        // client code without a matching clients row still prints the code as the name.
        string clientName = GetValue(loadcon!, "ClientName", GetValue(loadcon!, "DEBCODE", "Consignor Client"));
        string clientCode = GetValue(loadcon!, "ClientCode", GetValue(loadcon!, "DEBCODE", ""));
        string clientVat = GetValue(loadcon!, "ClientVatNo", "");
        string clientPhone = GetValue(loadcon!, "ClientPhone", "");
        string clientEmail = GetValue(loadcon!, "ClientEmail", "");
        // Trimming after the join removes the stray space when one part is empty. When both parts
        // are empty the result is "" and the Address line is skipped.
        string clientAddr = (GetValue(loadcon!, "ClientAddress1", "") + " " + GetValue(loadcon!, "ClientAddress2", "")).Trim();

        string subName = GetValue(loadcon!, "SubcontractorName", "");
        string subCode = GetValue(loadcon!, "SubcontractorCode", "");
        string subPhone = GetValue(loadcon!, "SubcontractorPhone", "");

        // A non-blank subcontractor name or code picks the subcontractor branch of the transporter
        // panel; otherwise the panel prints the own-fleet text.
        bool isSubcontractor = !string.IsNullOrWhiteSpace(subName) || !string.IsNullOrWhiteSpace(subCode);

        string vehicleReg = GetValue(loadcon!, "REGNO", "-");
        string fleetNo = GetValue(loadcon!, "fleetno", "");
        string trailerA = GetValue(loadcon!, "TRAILERA", "");
        string trailerB = GetValue(loadcon!, "TRAILERB", "");
        // DriverFullName is already COALESCEd with l.DRIVER in SQL; the GetValue fallbacks add a
        // second check on DRIVER and finally "-".
        string driverName = GetValue(loadcon!, "DriverFullName", GetValue(loadcon!, "DRIVER", "-"));
        string driverCell = GetValue(loadcon!, "DriverCellNo", "");
        string controller = GetValue(loadcon!, "CONTROLLER", "-");

        string loadingPoint = GetValue(loadcon!, "LoadingPointName", "Loading Bay");
        string loadCity = GetValue(loadcon!, "LoadCityName", "");
        string offloadingPoint = GetValue(loadcon!, "OffloadingPointName", "Destination Site");
        string offloadCity = GetValue(loadcon!, "OffloadCityName", "");
        string commodity = GetValue(loadcon!, "CommodityName", "Freight Cargo");
        string contractName = GetValue(loadcon!, "ContractName", "Standard Haulage Contract");

        // TryGetValue here is an exact-key lookup, unlike GetValue. The stored value is used only
        // when it arrives as a DateTime; any other type, or a NULL, leaves today's date.
        DateTime loadDate = DateTime.Today;
        if (loadcon!.TryGetValue("LOADEDDATE", out var ld) && ld is DateTime d)
            loadDate = d;

        // Defaults to the loading date, so a missing OFFLOADEDDATE prints the same date in both
        // route columns.
        DateTime offloadDate = loadDate;
        if (loadcon!.TryGetValue("OFFLOADEDDATE", out var od) && od is DateTime odd)
            offloadDate = odd;

        string loadWaybill = GetValue(loadcon!, "LOADWAYBILL", "");
        string offloadWaybill = GetValue(loadcon!, "OFFLOADWAYBILL", "");

        // A missing key or a NULL value gives 0, so the tonnage shows "0 t".
        decimal tons = Convert.ToDecimal(loadcon!.TryGetValue("CINVTONS", out var t) ? (t ?? 0) : 0);
        decimal rate = Convert.ToDecimal(loadcon!.TryGetValue("CINVRATE", out var r) ? (r ?? 0) : 0);
        // The subtotal is computed as tons × rate when the CINVSUBT column is absent or NULL.
        // For example, 34 t × R 450.00 gives R 15 300.00.
        decimal totalExcl = Convert.ToDecimal(loadcon!.TryGetValue("CINVSUBT", out var s) ? (s ?? (tons * rate)) : (tons * rate));
        // With no stored VAT the amount is 0. The percentage below is then derived as 0%, unless
        // it is stored or the subtotal is not positive.
        decimal vat = Convert.ToDecimal(loadcon!.TryGetValue("CINVVAT", out var v) ? (v ?? 0) : 0);
        // A stored CINVVATPERC is used when it is present, non-null and non-negative. Otherwise
        // the percentage is derived from the amounts: VAT 2295 on 15300 gives 2295 / 15300 × 100 =
        // 15. When the subtotal is 0 or negative, 15 is shown. This value only feeds the VAT
        // label, never the totals.
        decimal vatPerc = (loadcon!.TryGetValue("CINVVATPERC", out var vp) && vp != null && Convert.ToDecimal(vp) >= 0)
            ? Convert.ToDecimal(vp)
            : (totalExcl > 0 ? Math.Round((vat / totalExcl) * 100, 2) : 15.0m);
        // As with the subtotal, the excl + VAT sum applies when CINVTOTAL is absent or NULL.
        decimal totalIncl = Convert.ToDecimal(loadcon!.TryGetValue("CINVTOTAL", out var ti) ? (ti ?? (totalExcl + vat)) : (totalExcl + vat));

        // Precedence runs completed-or-invoiced, then offloaded, then loaded. With none of these
        // flags set, the label stays PLANNED.
        string status = "PLANNED";
        // GetValue trims before this comparison, so " Y" counts, but the comparison is
        // case-sensitive, so "y" does not.
        var isCompleted = GetValue(loadcon!, "COMPLETED", "N") == "Y" || GetValue(loadcon!, "CINVOICED", "N") == "Y";
        var isOffloaded = GetValue(loadcon!, "OFFLOADED", "N") == "Y";
        var isLoaded = GetValue(loadcon!, "LOADED", "N") == "Y";

        if (isCompleted)
            status = "COMPLETED";
        else if (isOffloaded)
            status = "OFFLOADED";
        else if (isLoaded)
            status = "IN TRANSIT";

        // QR generation is optional. If the service throws, qrCodeBytes stays null, a warning is
        // logged, and the footer is rendered without the image.
        byte[]? qrCodeBytes = null;
        try
        {
            // The tons value is formatted with the current culture here, unlike SpaceGroupedFormat on the
            // page. So the decimal separator in the QR payload depends on the server locale.
            string qrData = $"TALNOMEX:LOADCON:{loadconNo}|DOC:{formattedDocNo}|REG:{vehicleReg}|TONS:{tons}|DATE:{loadDate:yyyy-MM-dd}";
            // The payload joins the load number, document number, registration, tonnage and
            // loading date with "|". The second argument is passed to the service unchanged.
            qrCodeBytes = _qrCodeService.GenerateQrCodePng(qrData, 5);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to generate QR code for loadcon #{LoadconNo}", loadconNo);
        }

        // One page descriptor is defined. QuestPDF flows the content onto further pages when it
        // overflows and repeats the header and footer on each one.
        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(22, Unit.Point);
                page.PageColor(Colors.White);
                // Sets the base style that every text element inherits unless it overrides size,
                // family or colour.
                page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Arial").FontColor("#0f172a"));

                // The header row splits 6:4, giving the company block 60% of the width and the
                // document block 40%.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(6).Column(c =>
                        {
                            // The logo is added only when bytes exist. Any exception thrown while
                            // adding it is swallowed, so unreadable image data drops the logo
                            // instead of failing the whole PDF. MaxHeight caps it at 36 points.
                            if (compLogo != null && compLogo.Length > 0)
                            {
                                try
                                {
                                    c.Item().MaxHeight(36).Image(compLogo);
                                }
                                catch { }
                            }
                            c.Item().Text(compName).Bold().FontSize(13).FontColor("#0f172a");
                            // Each optional company line appears only when its value is non-blank,
                            // so empty labels never print.
                            if (!string.IsNullOrWhiteSpace(compRegNo))
                                c.Item().Text($"Reg No: {compRegNo}").FontSize(7.5f).FontColor("#64748b");
                            if (!string.IsNullOrWhiteSpace(compVatNo))
                                c.Item().Text($"VAT Reg No: {compVatNo}").FontSize(7.5f).FontColor("#64748b");
                            if (!string.IsNullOrWhiteSpace(compAddress1))
                                c.Item().Text($"{compAddress1}").FontSize(7.5f).FontColor("#475569");
                            // Only the telephone value decides whether this line appears; the
                            // email part is printed after it as read.
                            if (!string.IsNullOrWhiteSpace(compTel))
                                c.Item().Text($"Tel: {compTel} | Email: {compEmail}").FontSize(7.5f).FontColor("#475569");
                        });

                        row.RelativeItem(4).Column(c =>
                        {
                            // The right-hand block repeats the document number and loading date
                            // used elsewhere, aligned to the right edge.
                            c.Item().AlignRight().Text("LOAD CONFIRMATION").Bold().FontSize(15).FontColor("#0284c7");
                            c.Item().AlignRight().Text($"Consignment #: {formattedDocNo}").Bold().FontSize(10).FontColor("#0f172a");
                            c.Item().AlignRight().Text($"Load No: #{loadconNo}").FontSize(8).FontColor("#64748b");
                            c.Item().AlignRight().Text($"Date: {loadDate:yyyy-MM-dd}").FontSize(8.5f);

                            if (!string.IsNullOrWhiteSpace(orderNo))
                                c.Item().AlignRight().Text($"Client Ref / Order: {orderNo}").Bold().FontSize(8.5f).FontColor("#0369a1");

                            if (!string.IsNullOrWhiteSpace(docketNo))
                                c.Item().AlignRight().Text($"Docket #: {docketNo}").Bold().FontSize(8.5f);

                            // AutoItem sizes the badge to its text. COMPLETED gets green colours
                            // and IN TRANSIT gets blue; PLANNED and OFFLOADED both fall through to
                            // the amber colours.
                            c.Item().AlignRight().PaddingTop(2).Row(badgeRow =>
                            {
                                badgeRow.AutoItem().Background(status == "COMPLETED" ? "#ecfdf5" : (status == "IN TRANSIT" ? "#eff6ff" : "#fffbeb"))
                                    .Border(1)
                                    .BorderColor(status == "COMPLETED" ? "#a7f3d0" : (status == "IN TRANSIT" ? "#bfdbfe" : "#fde68a"))
                                    .PaddingHorizontal(8).PaddingVertical(2)
                                    .Text(status).Bold().FontSize(8).FontColor(status == "COMPLETED" ? "#065f46" : (status == "IN TRANSIT" ? "#1e40af" : "#92400e"));
                            });
                        });
                    });
                    // The rule sits inside the header, so it repeats under the header on every
                    // page.
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor("#cbd5e1");
                });

                page.Content().PaddingVertical(4).Column(col =>
                {
                    // RelativeItem(1) on both panels splits the row into equal halves.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8).Column(c =>
                        {
                            c.Item().Text("CONSIGNOR / CLIENT").Bold().FontSize(8).FontColor("#0284c7");
                            c.Item().Text(clientName).Bold().FontSize(9.5f).FontColor("#0f172a");
                            if (!string.IsNullOrWhiteSpace(clientCode)) c.Item().Text($"Account Code: {clientCode}").FontSize(8f).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(clientVat)) c.Item().Text($"VAT No: {clientVat}").FontSize(8f).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(clientPhone)) c.Item().Text($"Tel: {clientPhone}").FontSize(8f).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(clientEmail)) c.Item().Text($"Email: {clientEmail}").FontSize(8f).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(clientAddr)) c.Item().Text($"Address: {clientAddr}").FontSize(8f).FontColor("#475569");
                            c.Item().PaddingTop(2).Text($"Contract: {contractName}").Italic().FontSize(8f).FontColor("#64748b");
                        });

                        // Row spacing sets the gap between all items of the row, wherever the call
                        // appears among the item definitions.
                        row.Spacing(10);

                        row.RelativeItem(1).Border(1).BorderColor("#e2e8f0").Background("#f8fafc").Padding(8).Column(c =>
                        {
                            c.Item().Text("TRANSPORTER / FLEET DISPATCH").Bold().FontSize(8).FontColor("#0284c7");
                            // The subcontractor branch prints the code-and-phone line only when a
                            // code exists. A name alone shows just the name.
                            if (isSubcontractor)
                            {
                                c.Item().Text($"Subcontractor: {subName}").Bold().FontSize(9.5f).FontColor("#0f172a");
                                if (!string.IsNullOrWhiteSpace(subCode)) c.Item().Text($"Sub Code: {subCode} | Tel: {subPhone}").FontSize(8f).FontColor("#475569");
                            }
                            else
                            {
                                c.Item().Text("Fleet Type: Own Dedicated Fleet").Bold().FontSize(9.5f).FontColor("#0f172a");
                            }
                            // The fleet number appears in brackets only when present, for example
                            // "Vehicle Reg: ABC123 (F12)". Otherwise the interpolation adds a
                            // trailing space.
                            c.Item().Text($"Vehicle Reg: {vehicleReg} {(string.IsNullOrWhiteSpace(fleetNo) ? "" : $"({fleetNo})")}").Bold().FontSize(8.5f).FontColor("#0f172a");
                            if (!string.IsNullOrWhiteSpace(trailerA) || !string.IsNullOrWhiteSpace(trailerB))
                                c.Item().Text($"Trailers: {trailerA} / {trailerB}").FontSize(8f).FontColor("#475569");
                            // The cell number is appended only when known, so a driver without one
                            // prints just the name.
                            c.Item().Text($"Driver: {driverName} {(string.IsNullOrWhiteSpace(driverCell) ? "" : $"| Cell: {driverCell}")}").FontSize(8f).FontColor("#475569");
                            c.Item().Text($"Controller: {controller}").FontSize(8f).FontColor("#475569");
                        });
                    });

                    // An empty item with top padding acts as an 8-point vertical gap between
                    // sections.
                    col.Item().PaddingTop(8);
                    col.Item().Border(1).BorderColor("#cbd5e1").Column(c =>
                    {
                        // The schedule heading and the commodity share this bar in equal halves,
                        // with the commodity aligned right.
                        c.Item().Background("#f1f5f9").Padding(6).Row(r =>
                        {
                            r.RelativeItem(5).Text("ROUTE & CONSIGNMENT SCHEDULE").Bold().FontSize(8.5f).FontColor("#1e293b");
                            r.RelativeItem(5).AlignRight().Text($"Commodity: {commodity}").Bold().FontSize(8.5f).FontColor("#0284c7");
                        });

                        c.Item().Padding(8).Row(r =>
                        {
                            // Loading details on the left mirror the offloading details on the
                            // right. Each optional city or waybill line is skipped when blank.
                            r.RelativeItem().Column(rc =>
                            {
                                rc.Item().Text("LOADING POINT").Bold().FontSize(8f).FontColor("#059669");
                                rc.Item().Text(loadingPoint).Bold().FontSize(9f);
                                if (!string.IsNullOrWhiteSpace(loadCity)) rc.Item().Text(loadCity).FontSize(8f).FontColor("#64748b");
                                rc.Item().Text($"Loading Date: {loadDate:yyyy-MM-dd}").FontSize(8f);
                                if (!string.IsNullOrWhiteSpace(loadWaybill)) rc.Item().Text($"Waybill #: {loadWaybill}").FontSize(8f).FontColor("#475569").Bold();
                            });

                            r.Spacing(12);

                            r.RelativeItem().Column(rc =>
                            {
                                rc.Item().Text("OFFLOADING POINT").Bold().FontSize(8f).FontColor("#dc2626");
                                rc.Item().Text(offloadingPoint).Bold().FontSize(9f);
                                if (!string.IsNullOrWhiteSpace(offloadCity)) rc.Item().Text(offloadCity).FontSize(8f).FontColor("#64748b");
                                rc.Item().Text($"Offload Date: {offloadDate:yyyy-MM-dd}").FontSize(8f);
                                if (!string.IsNullOrWhiteSpace(offloadWaybill)) rc.Item().Text($"Offload Waybill #: {offloadWaybill}").FontSize(8f).FontColor("#475569").Bold();
                            });
                        });
                    });

                    col.Item().PaddingTop(8);
                    col.Item().Table(table =>
                    {
                        // Relative widths 4:2:2:2 give the description 40% of the table and each
                        // numeric column 20%.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(4f);
                            columns.RelativeColumn(2f);
                            columns.RelativeColumn(2f);
                            columns.RelativeColumn(2f);
                        });

                        // QuestPDF repeats a table header if the table breaks across pages.
                        table.Header(header =>
                        {
                            header.Cell().Background("#0284c7").Padding(5).Text("COMMODITY / CARGO DESCRIPTION").Bold().FontSize(8).FontColor(Colors.White);
                            header.Cell().Background("#0284c7").Padding(5).AlignRight().Text("TONNAGE (t)").Bold().FontSize(8).FontColor(Colors.White);
                            header.Cell().Background("#0284c7").Padding(5).AlignRight().Text("RATE / TON").Bold().FontSize(8).FontColor(Colors.White);
                            header.Cell().Background("#0284c7").Padding(5).AlignRight().Text("TOTAL EXCL").Bold().FontSize(8).FontColor(Colors.White);
                        });

                        // The table has a single data row. Cells fill columns left to right in
                        // call order, so these four calls must stay in the same order as the
                        // header cells.
                        table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(6).Column(tc =>
                        {
                            tc.Item().Text(commodity).Bold().FontSize(8.5f);
                            tc.Item().Text($"Route: {loadingPoint} -> {offloadingPoint}").FontSize(7.5f).FontColor("#64748b");
                        });
                        // FormatNumber drops the decimals for whole tonnages, so 34 tons prints
                        // "34 t" while 34.5 prints "34.50 t".
                        table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(6).AlignRight().Text($"{FormatNumber(tons)} t").Bold();
                        table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(6).AlignRight().Text(FormatCurrency(rate));
                        // This is the same totalExcl shown as the subtotal in the totals panel, so
                        // both places always agree.
                        table.Cell().BorderBottom(1).BorderColor("#e2e8f0").Padding(6).AlignRight().Text(FormatCurrency(totalExcl)).Bold();
                    });

                    // Instructions and totals split 6:4, with a 10-point gap set by the row
                    // spacing call.
                    col.Item().PaddingTop(4).Row(r =>
                    {
                        r.RelativeItem(6).Column(noteCol =>
                        {
                            noteCol.Item().Border(1).BorderColor("#e2e8f0").Background("#fafafa").Padding(6).Column(nc =>
                            {
                                nc.Item().Text("OPERATIONAL INSTRUCTIONS & COMPLIANCE").Bold().FontSize(7.5f).FontColor("#475569");
                                nc.Item().Text("1. Driver must wear full PPE on site (Hard hat, safety boots, reflective vest).").FontSize(7f).FontColor("#64748b");
                                nc.Item().Text("2. Weighbridge tickets and delivery notes must be verified and signed before departure.").FontSize(7f).FontColor("#64748b");
                                nc.Item().Text("3. Immediate reporting required for any transit delays, route deviations or spillage.").FontSize(7f).FontColor("#64748b");
                            });
                        });

                        r.Spacing(10);

                        // All three figures come straight from the computed values. When CINVTOTAL
                        // is stored, Total Incl is printed as stored and is not re-added from the
                        // subtotal and VAT shown above it.
                        r.RelativeItem(4).Border(1).BorderColor("#cbd5e1").Column(totCol =>
                        {
                            totCol.Item().Background("#f8fafc").Padding(5).Row(tr =>
                            {
                                tr.RelativeItem().Text("Subtotal Excl:").FontSize(8f);
                                tr.AutoItem().Text(FormatCurrency(totalExcl)).FontSize(8f).Bold();
                            });
                            totCol.Item().Background("#f8fafc").Padding(5).Row(tr =>
                            {
                                // The "0.##" format trims trailing zeros, so 15.00 shows "15%" and
                                // 14.5 shows "14.5%".
                                tr.RelativeItem().Text($"VAT ({vatPerc:0.##}%):").FontSize(8f);
                                tr.AutoItem().Text(FormatCurrency(vat)).FontSize(8f);
                            });
                            totCol.Item().Background("#e0f2fe").Padding(5).Row(tr =>
                            {
                                tr.RelativeItem().Text("Total Incl:").Bold().FontSize(9f).FontColor("#0284c7");
                                tr.AutoItem().Text(FormatCurrency(totalIncl)).Bold().FontSize(9f).FontColor("#0284c7");
                            });
                        });
                    });

                    col.Item().PaddingTop(10);
                    // Three equal signature panels sit side by side. Only the driver panel is
                    // pre-filled with a name; the others leave blank lines for handwriting.
                    col.Item().Border(1).BorderColor("#cbd5e1").Padding(6).Column(sigBox =>
                    {
                        sigBox.Item().Text("CONSIGNMENT ACKNOWLEDGEMENT & AUTHORISATION").Bold().FontSize(8).FontColor("#1e293b");
                        sigBox.Item().PaddingTop(4).Row(sigRow =>
                        {
                            sigRow.RelativeItem().Border(1).BorderColor("#e2e8f0").Padding(5).Column(sc =>
                            {
                                sc.Item().Text("DRIVER SIGNATURE").Bold().FontSize(7.5f).FontColor("#64748b");
                                sc.Item().PaddingTop(18).LineHorizontal(1).LineColor("#94a3b8");
                                sc.Item().PaddingTop(2).Text($"Name: {driverName}").FontSize(7.5f);
                                sc.Item().Text("Date & Time: __________________").FontSize(7.5f);
                            });

                            sigRow.Spacing(6);

                            sigRow.RelativeItem().Border(1).BorderColor("#e2e8f0").Padding(5).Column(sc =>
                            {
                                sc.Item().Text("DESPATCH CLERK (LOADING)").Bold().FontSize(7.5f).FontColor("#64748b");
                                sc.Item().PaddingTop(18).LineHorizontal(1).LineColor("#94a3b8");
                                sc.Item().PaddingTop(2).Text("Sign: __________________________").FontSize(7.5f);
                                sc.Item().Text("Date & Time: __________________").FontSize(7.5f);
                            });

                            sigRow.Spacing(6);

                            sigRow.RelativeItem().Border(1).BorderColor("#e2e8f0").Padding(5).Column(sc =>
                            {
                                sc.Item().Text("RECEIVING OFFICER (OFFLOAD)").Bold().FontSize(7.5f).FontColor("#64748b");
                                sc.Item().PaddingTop(18).LineHorizontal(1).LineColor("#94a3b8");
                                sc.Item().PaddingTop(2).Text("Sign: __________________________").FontSize(7.5f);
                                sc.Item().Text("Date & Time: __________________").FontSize(7.5f);
                            });
                        });
                    });
                });

                // The footer row holds the optional QR image, a text column that takes the
                // remaining width, and a page counter sized to its content.
                page.Footer().Row(r =>
                {
                    // The QR image is drawn only when bytes were produced. Errors while adding it
                    // are swallowed, and MaxHeight keeps it at 26 points so the footer stays
                    // short.
                    if (qrCodeBytes != null && qrCodeBytes.Length > 0)
                    {
                        try { r.AutoItem().MaxHeight(26).Image(qrCodeBytes); }
                        catch { }
                    }
                    r.RelativeItem().PaddingLeft(6).Column(fc =>
                    {
                        // DateTime.Now prints the server's local time at the moment the document
                        // is described, not the load date.
                        fc.Item().Text($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm} | Consignment Ref: {formattedDocNo} | Vehicle: {vehicleReg}").FontSize(7f).FontColor("#94a3b8");
                        fc.Item().Text("This Load Confirmation is an official transport consignment agreement governed by Standard South African Road Freight Terms.").FontSize(6.5f).FontColor("#94a3b8");
                    });
                    // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in at
                    // render time, giving "Page 1 of 2" and similar.
                    r.AutoItem().AlignRight().Text(x =>
                    {
                        x.Span("Page ").FontSize(7).FontColor("#94a3b8");
                        x.CurrentPageNumber().FontSize(7).FontColor("#94a3b8");
                        x.Span(" of ").FontSize(7).FontColor("#94a3b8");
                        x.TotalPages().FontSize(7).FontColor("#94a3b8");
                    });
                });
            });
        });

        // Rendering runs synchronously here. Errors raised while laying out or drawing the
        // document are not caught in this method and reach the caller.
        return document.GeneratePdf();
    }

    /// <summary>
    /// Reads a trimmed string for a key, falling back when the key is missing, null or blank. An
    /// exact-key lookup runs first, then a case-insensitive scan, so "fleetno" still finds a
    /// "FLEETNO" column.
    /// </summary>
    private static string GetValue(IDictionary<string, object> dict, string key, string fallback)
    {
        if (dict == null) return fallback;
        // A non-blank exact match returns at once. A blank exact match is not returned here; it
        // falls through to the scan, which will usually find the same key and then return the
        // fallback.
        if (dict.TryGetValue(key, out var val) && val != null)
        {
            var result = val.ToString()?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(result)) return result;
        }
        // The scan skips entries whose value is null and returns the first case-insensitive match
        // that has a value. Whitespace-only text is treated as missing.
        foreach (var kvp in dict)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase) && kvp.Value != null)
            {
                var result = kvp.Value.ToString()?.Trim() ?? "";
                // Non-string values go through ToString, so numbers and dates come back in the
                // current culture's format.
                return string.IsNullOrWhiteSpace(result) ? fallback : result;
            }
        }
        return fallback;
    }
}
