/*
 * Renders a bulk fuel purchase order as a PDF and returns its bytes, or null when no order is
 * found for the given number. One database connection serves both the order lookup and an optional
 * company logo query, and any failure while reading the logo leaves the document without one. If
 * the order has no company, supplier or depot detail objects, empty or minimal ones are built from
 * fields on the order, so the layout code can read them without null checks. QuestPDF then lays
 * out a header with company and order metadata, supplier and depot boxes, a one-row order table,
 * remarks, reconciliation and totals, a signature block, and a footer with page numbers.
 */
using Dapper;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService : IBulkFuelService
    {
        /// <summary>
        /// Returns null, not an exception, when the order does not exist, so callers can treat that
        /// case as not found. Otherwise it always returns a byte array produced by QuestPDF.
        /// </summary>
        public async Task<byte[]?> GeneratePurchaseOrderPdfAsync(int bulkOrderNo)
        {
            // 1. Fetch data
            using var conn = _dbConnectionFactory.CreateConnection();
            // The same connection is reused below for the logo query. It stays open until the
            // method returns, because the using declaration disposes it only at the end of the
            // method.
            var order = await GetOrderByIdInternalAsync(conn, null, bulkOrderNo);
            // Nothing else is queried or composed for an unknown order number, so no logo lookup
            // happens in that case.
            if (order == null) return null;

            // Load system logo from database companyinfo table
            byte[]? logoBytes = null;
            // The try covers the whole query. A missing table or column, or a connection error,
            // therefore only drops the logo and generation carries on.
            try
            {
                // The ORDER BY puts the row with COMPANYCODE 1 first and the rest by ascending
                // code, and LIMIT 1 keeps a single row. With codes 3, 1 and 2 the logo of code 1
                // is used; with only 2 and 3 present it is code 2. An empty table yields null from
                // ExecuteScalarAsync.
                var rawLogo = await conn.ExecuteScalarAsync<byte[]>(
                    "SELECT logo FROM companyinfo ORDER BY CASE WHEN COMPANYCODE = 1 THEN 0 ELSE 1 END, COMPANYCODE ASC LIMIT 1");
                // Null or zero-length bytes count as no logo, so the header's image branch is
                // skipped rather than given an empty buffer.
                if (rawLogo != null && rawLogo.Length > 0)
                {
                    logoBytes = rawLogo;
                }
            }
            catch
            {
                // Safe fallback: graceful continuation if logo lookup fails
            }

            // A missing company profile becomes an empty object. Its name then falls back to the
            // "COMPANY DETAILS" heading, and each address, registration and contact line is left
            // out because its list stays empty.
            var company = order.CompanyDetails ?? new BulkFuelCompanyProfileDto();
            // When supplier details are absent, only the account code and name are carried over
            // from the order. The supplier box then shows name and code but no address, VAT,
            // contact or telephone lines.
            var supplier = order.SupplierDetails ?? new BulkFuelSupplierLookupDto 
            { 
                CrNumber = order.SupplierCode, 
                CrName = order.SupplierName 
            };
            // The depot fallback keeps only code and name, so the delivery box shows the "as per
            // Depot Master" placeholder instead of address lines.
            var depot = order.DepotDetails ?? new BulkFuelDepotLookupDto 
            { 
                DepotCode = order.DepotCode, 
                DepotName = order.DepotName 
            };

            // 2. Compose professional PDF document using QuestPDF
            var document = Document.Create(container =>
            {
                // A single page definition is used; QuestPDF continues the content onto further
                // pages if it overflows, repeating this header and footer.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // A 12 mm margin on each side of A4 (210 mm wide) leaves 186 mm, about 527
                    // points, for the content width used by the table below.
                    page.Margin(12, Unit.Millimetre);
                    page.PageColor(Colors.White);
                    // Every text element inherits 9.5 pt Arial in this slate colour unless a later
                    // call overrides size, weight or colour.
                    page.DefaultTextStyle(x => x.FontSize(9.5f).FontFamily("Arial").FontColor("#1e293b"));

                    // HEADER: Two-column layout
                    page.Header().Column(headerCol =>
                    {
                        // The header row splits its width 6 to 5 between the company column and
                        // the order metadata column, so the company side gets 6/11 of the width.
                        headerCol.Item().Row(row =>
                        {
                            // Left Column: Company Logo & Details
                            row.RelativeItem(6).Column(compCol =>
                            {
                                // The length check repeats the one made when loading, so the
                                // branch is skipped whenever no logo was read.
                                if (logoBytes != null && logoBytes.Length > 0)
                                {
                                    // Any exception thrown while the image element is added is
                                    // swallowed so a bad logo does not stop the document. The
                                    // company name and details below still render.
                                    try
                                    {
                                        // Height 48 caps the logo area and FitArea scales the
                                        // image to fit inside it while keeping its proportions.
                                        // The empty padded item after it adds 4 points of space
                                        // before the company name.
                                        compCol.Item().Height(48).Image(logoBytes).FitArea();
                                        compCol.Item().PaddingBottom(4);
                                    }
                                    catch
                                    {
                                        // Graceful fallback if image bytes are corrupted
                                    }
                                }

                                // A blank or whitespace-only company name shows the generic
                                // heading instead of an empty bold line.
                                compCol.Item().Text(string.IsNullOrWhiteSpace(company.CompanyName) ? "COMPANY DETAILS" : company.CompanyName)
                                    .FontSize(14).Bold().FontColor("#0f172a");

                                // Company Postal / Physical Address
                                var compAddrParts = new List<string>();
                                // Only non-blank address parts are collected, in order, and joined
                                // with commas. For example, Address1 "Unit 4", a blank Address2
                                // and AddressCode "2001" give "Unit 4, 2001", with no doubled
                                // separators.
                                if (!string.IsNullOrWhiteSpace(company.Address1)) compAddrParts.Add(company.Address1!);
                                if (!string.IsNullOrWhiteSpace(company.Address2)) compAddrParts.Add(company.Address2!);
                                if (!string.IsNullOrWhiteSpace(company.Address3)) compAddrParts.Add(company.Address3!);
                                if (!string.IsNullOrWhiteSpace(company.Address4)) compAddrParts.Add(company.Address4!);
                                if (!string.IsNullOrWhiteSpace(company.AddressCode)) compAddrParts.Add(company.AddressCode!);

                                // The address line is omitted entirely when every part is blank,
                                // so no empty text item takes up space.
                                if (compAddrParts.Count > 0)
                                {
                                    compCol.Item().Text(string.Join(", ", compAddrParts)).FontSize(8.5f).FontColor("#475569");
                                }

                                // Registration & VAT
                                var regVatParts = new List<string>();
                                // Registration and VAT appear on one line separated by a pipe. If
                                // only one is present it shows alone, and if neither is present
                                // the line is skipped.
                                if (!string.IsNullOrWhiteSpace(company.CompanyReg)) regVatParts.Add($"Reg No: {company.CompanyReg}");
                                if (!string.IsNullOrWhiteSpace(company.CompanyVat)) regVatParts.Add($"VAT No: {company.CompanyVat}");

                                if (regVatParts.Count > 0)
                                {
                                    compCol.Item().Text(string.Join("   |   ", regVatParts))
                                        .FontSize(8.5f).SemiBold().FontColor("#334155");
                                }

                                // Contact Channels
                                var channels = new List<string>();
                                // Telephone and email follow the same pattern as registration and
                                // VAT: each is shown only when non-blank, joined by a pipe.
                                if (!string.IsNullOrWhiteSpace(company.CompanyTel)) channels.Add($"Tel: {company.CompanyTel}");
                                if (!string.IsNullOrWhiteSpace(company.CompEmail)) channels.Add($"Email: {company.CompEmail}");

                                if (channels.Count > 0)
                                {
                                    compCol.Item().Text(string.Join("   |   ", channels)).FontSize(8.5f).FontColor("#475569");
                                }
                            });

                            // The order number, dates and status are right-aligned in a bordered,
                            // shaded box so they stand out from the company block.
                            row.RelativeItem(5).AlignRight().Column(metaCol =>
                            {
                                metaCol.Item().AlignRight().Text("FUEL PURCHASE ORDER").FontSize(16).Bold().FontColor("#0f172a");

                                // Highlighted PO no and date box
                                metaCol.Item().PaddingTop(6, Unit.Point).Border(1, Unit.Point).BorderColor("#cbd5e1").Background("#f8fafc")
                                    .Padding(8, Unit.Point).Column(box =>
                                {
                                    box.Item().Row(r =>
                                    {
                                        r.RelativeItem().Text("PURCHASE ORDER NO:").FontSize(8.5f).Bold().FontColor("#475569");
                                        // FormattedOrderNo is shown here and again twice in the
                                        // footer, so the printed number stays the same across the
                                        // page.
                                        r.RelativeItem().AlignRight().Text(order.FormattedOrderNo).FontSize(11).Bold().FontColor("#0284c7");
                                    });
                                    box.Item().PaddingTop(3, Unit.Point).Row(r =>
                                    {
                                        r.RelativeItem().Text("ORDER DATE:").FontSize(8.5f).FontColor("#475569");
                                        // A missing order date prints as "-" instead of leaving
                                        // the value cell blank.
                                        r.RelativeItem().AlignRight().Text(order.OrderDate ?? "-").FontSize(9f).SemiBold();
                                    });
                                    box.Item().PaddingTop(3, Unit.Point).Row(r =>
                                    {
                                        r.RelativeItem().Text("REQUESTED DELIVERY:").FontSize(8.5f).FontColor("#475569");
                                        // The requested delivery date falls back to the order
                                        // date, then to "-". The table row below uses the same
                                        // chain, so both places always show the same value.
                                        r.RelativeItem().AlignRight().Text(order.RequestedDeliveryDate ?? order.OrderDate ?? "-").FontSize(9f).Bold().FontColor("#0f172a");
                                    });
                                    box.Item().PaddingTop(3, Unit.Point).Row(r =>
                                    {
                                        r.RelativeItem().Text("STATUS:").FontSize(8.5f).FontColor("#475569");
                                        // The stored status text is printed as it is, without
                                        // mapping or a fallback.
                                        r.RelativeItem().AlignRight().Text(order.Status).FontSize(8.5f).Bold();
                                    });
                                });
                            });
                        });

                        // Header separator line
                        headerCol.Item().PaddingVertical(8, Unit.Point).LineHorizontal(1.5f, Unit.Point).LineColor("#0f172a");
                    });

                    // CONTENT AREA
                    page.Content().Column(col =>
                    {
                        // a) Supplier & Delivery blocks side by side
                        col.Item().Row(row =>
                        {
                            // Supplier Details (Order TO)
                            row.RelativeItem().Border(1, Unit.Point).BorderColor("#cbd5e1").Column(suppBox =>
                            {
                                // The dark heading bar spans the box width, with the padded
                                // details column underneath it.
                                suppBox.Item().Background("#0f172a").PaddingVertical(5, Unit.Point).PaddingHorizontal(8, Unit.Point)
                                    .Text("SUPPLIER DETAILS (ORDER TO)").FontSize(8.5f).Bold().FontColor(Colors.White);

                                suppBox.Item().Padding(8, Unit.Point).Column(sc =>
                                {
                                    // If the supplier record has a blank name, the name captured
                                    // on the order is used. When the supplier fallback object was
                                    // built, both values come from the order anyway.
                                    sc.Item().Text(string.IsNullOrWhiteSpace(supplier.CrName) ? order.SupplierName : supplier.CrName)
                                        .FontSize(10.5f).Bold().FontColor("#0f172a");
                                    
                                    // The account code is always taken from the order, not from
                                    // the supplier record, so it matches the order even when the
                                    // supplier details came from elsewhere.
                                    sc.Item().PaddingTop(2, Unit.Point).Text($"Account Code: {order.SupplierCode}")
                                        .FontSize(8.5f).SemiBold().FontColor("#334155");

                                    // Physical address lines are gathered first; postal lines are
                                    // used only when none of the physical ones are filled.
                                    var suppAddrParts = new List<string>();
                                    if (!string.IsNullOrWhiteSpace(supplier.Address1)) suppAddrParts.Add(supplier.Address1!);
                                    if (!string.IsNullOrWhiteSpace(supplier.Address2)) suppAddrParts.Add(supplier.Address2!);
                                    if (!string.IsNullOrWhiteSpace(supplier.Address3)) suppAddrParts.Add(supplier.Address3!);
                                    if (!string.IsNullOrWhiteSpace(supplier.Address4)) suppAddrParts.Add(supplier.Address4!);
                                    if (!string.IsNullOrWhiteSpace(supplier.AddressCode)) suppAddrParts.Add(supplier.AddressCode!);

                                    // If no physical address lines, fallback to postal
                                    if (suppAddrParts.Count == 0)
                                    {
                                        // The postal fallback never mixes with physical lines: it
                                        // runs only when the list is still empty, so the box shows
                                        // one kind of address or the other.
                                        if (!string.IsNullOrWhiteSpace(supplier.Postal1)) suppAddrParts.Add(supplier.Postal1);
                                        if (!string.IsNullOrWhiteSpace(supplier.Postal2)) suppAddrParts.Add(supplier.Postal2);
                                        if (!string.IsNullOrWhiteSpace(supplier.Postal3)) suppAddrParts.Add(supplier.Postal3);
                                        if (!string.IsNullOrWhiteSpace(supplier.Postal4)) suppAddrParts.Add(supplier.Postal4);
                                        if (!string.IsNullOrWhiteSpace(supplier.PostalCode)) suppAddrParts.Add(supplier.PostalCode);
                                    }

                                    if (suppAddrParts.Count > 0)
                                    {
                                        // Supplier address parts are joined with newlines, unlike
                                        // the company address, so each part prints on its own
                                        // line.
                                        sc.Item().PaddingTop(3, Unit.Point).Text(string.Join("\n", suppAddrParts))
                                            .FontSize(8.5f).FontColor("#475569");
                                    }

                                    // VAT number, contact person and first telephone number are
                                    // each optional and skipped when blank, so the box shrinks to
                                    // match the data present.
                                    if (!string.IsNullOrWhiteSpace(supplier.VatNo))
                                        sc.Item().PaddingTop(3, Unit.Point).Text($"Supplier VAT No: {supplier.VatNo}").FontSize(8.5f).FontColor("#334155");

                                    if (!string.IsNullOrWhiteSpace(supplier.ContactPerson))
                                        sc.Item().PaddingTop(2, Unit.Point).Text($"Contact: {supplier.ContactPerson}").FontSize(8.5f).FontColor("#475569");

                                    if (!string.IsNullOrWhiteSpace(supplier.TelNo1))
                                        sc.Item().PaddingTop(2, Unit.Point).Text($"Tel: {supplier.TelNo1}").FontSize(8.5f).FontColor("#475569");
                                });
                            });

                            // A fixed 12-point gap separates the supplier and delivery boxes,
                            // which share the remaining width equally because both are relative
                            // items with weight 1.
                            row.ConstantItem(12, Unit.Point); // spacer

                            // Delivery Address & Depot
                            row.RelativeItem().Border(1, Unit.Point).BorderColor("#cbd5e1").Column(delvBox =>
                            {
                                // A blue heading bar tells the delivery box apart from the dark
                                // supplier box.
                                delvBox.Item().Background("#0284c7").PaddingVertical(5, Unit.Point).PaddingHorizontal(8, Unit.Point)
                                    .Text("DELIVERY ADDRESS (SELECTED FUEL DEPOT)").FontSize(8.5f).Bold().FontColor(Colors.White);

                                delvBox.Item().Padding(8, Unit.Point).Column(dc =>
                                {
                                    // The depot name and code are interpolated directly, so a null
                                    // name or code leaves that part empty rather than falling
                                    // back.
                                    dc.Item().Text($"{depot.DepotName} (Depot #{depot.DepotCode})")
                                        .FontSize(10.5f).Bold().FontColor("#0f172a");

                                    // The wholesale license line appears only when the depot
                                    // record carries one.
                                    if (!string.IsNullOrWhiteSpace(depot.WholesaleLicense))
                                        dc.Item().PaddingTop(2, Unit.Point).Text($"Wholesale License: {depot.WholesaleLicense}")
                                            .FontSize(8.5f).SemiBold().FontColor("#0369a1");

                                    // Depot delivery lines are collected the same way as the
                                    // supplier address, but there is no postal fallback here.
                                    var delvAddrParts = new List<string>();
                                    if (!string.IsNullOrWhiteSpace(depot.DelvAddress1)) delvAddrParts.Add(depot.DelvAddress1!);
                                    if (!string.IsNullOrWhiteSpace(depot.DelvAddress2)) delvAddrParts.Add(depot.DelvAddress2!);
                                    if (!string.IsNullOrWhiteSpace(depot.DelvAddress3)) delvAddrParts.Add(depot.DelvAddress3!);
                                    if (!string.IsNullOrWhiteSpace(depot.DelvAddress4)) delvAddrParts.Add(depot.DelvAddress4!);
                                    if (!string.IsNullOrWhiteSpace(depot.DelvAddressCode)) delvAddrParts.Add(depot.DelvAddressCode!);

                                    if (delvAddrParts.Count > 0)
                                    {
                                        // Non-blank delivery lines print one per line in semi-bold
                                        // 9 pt, slightly larger than the supplier address, because
                                        // this is where the fuel is delivered.
                                        dc.Item().PaddingTop(3, Unit.Point).Text(string.Join("\n", delvAddrParts))
                                            .FontSize(9f).SemiBold().FontColor("#1e293b");
                                    }
                                    else
                                    {
                                        // When the depot has no delivery lines at all, a fixed
                                        // italic note stands in so the box is never left without
                                        // an address statement.
                                        dc.Item().PaddingTop(3, Unit.Point).Text("Physical Delivery Address as per Depot Master")
                                            .FontSize(8.5f).Italic().FontColor("#64748b");
                                    }

                                    // The site contact name and telephone are optional, each shown
                                    // only when filled.
                                    if (!string.IsNullOrWhiteSpace(depot.ContactPerson))
                                        dc.Item().PaddingTop(3, Unit.Point).Text($"Site Contact: {depot.ContactPerson}").FontSize(8.5f).FontColor("#334155");

                                    if (!string.IsNullOrWhiteSpace(depot.ContactTel))
                                        dc.Item().PaddingTop(2, Unit.Point).Text($"Site Tel: {depot.ContactTel}").FontSize(8.5f).FontColor("#334155");
                                });
                            });
                        });

                        // b) Fuel Order Details Table
                        col.Item().PaddingTop(14, Unit.Point);
                        // The six column definitions must match the six header cells and the six
                        // data cells below. QuestPDF places cells left to right in definition
                        // order, so adding or removing a column needs a matching cell in each row.
                        col.Item().Table(table =>
                        {
                            // The first column is a fixed 35 points. The other five share the rest
                            // in the ratio 4:2:2:2:2.2, which is 14.2 parts in total. On A4 with
                            // these margins, about 492 points remain, so the description column
                            // gets roughly 492 × 4 / 14.2 ≈ 139 points.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(35);
                                columns.RelativeColumn(4);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2.2f);
                            });

                            // Header Row
                            table.Header(header =>
                            {
                                // Header cells are written in column order: index, description,
                                // date, then three right-aligned numeric columns.
                                header.Cell().Background("#0f172a").Padding(6, Unit.Point).Text("#").FontSize(8.5f).Bold().FontColor(Colors.White);
                                header.Cell().Background("#0f172a").Padding(6, Unit.Point).Text("PRODUCT / DEPOT DESCRIPTION").FontSize(8.5f).Bold().FontColor(Colors.White);
                                header.Cell().Background("#0f172a").Padding(6, Unit.Point).Text("REQ. DELIVERY").FontSize(8.5f).Bold().FontColor(Colors.White);
                                header.Cell().Background("#0f172a").Padding(6, Unit.Point).AlignRight().Text("QUANTITY (LITERS)").FontSize(8.5f).Bold().FontColor(Colors.White);
                                header.Cell().Background("#0f172a").Padding(6, Unit.Point).AlignRight().Text("COST PRICE / L").FontSize(8.5f).Bold().FontColor(Colors.White);
                                header.Cell().Background("#0f172a").Padding(6, Unit.Point).AlignRight().Text("ORDER TOTAL").FontSize(8.5f).Bold().FontColor(Colors.White);
                            });

                            // Data Row 1
                            table.Cell().BorderBottom(1, Unit.Point).BorderColor("#e2e8f0").Padding(8, Unit.Point).Text("1").FontSize(9f);
                            // The order is rendered as a single line item numbered "1". The
                            // description column stacks the product line above an optional
                            // delivery address line.
                            table.Cell().BorderBottom(1, Unit.Point).BorderColor("#e2e8f0").Padding(8, Unit.Point).Column(descCol =>
                            {
                                descCol.Item().Text($"Bulk Diesel Supply — {depot.DepotName}").FontSize(9.5f).Bold();
                                // The "Deliver To" line is added only when the depot's formatted
                                // delivery address is non-blank.
                                if (!string.IsNullOrWhiteSpace(depot.FormattedDeliveryAddress))
                                {
                                    descCol.Item().PaddingTop(2, Unit.Point).Text($"Deliver To: {depot.FormattedDeliveryAddress}").FontSize(8f).FontColor("#475569");
                                }
                            });
                            // The same fallback chain as the header's requested delivery value:
                            // requested date, then order date, then "-".
                            table.Cell().BorderBottom(1, Unit.Point).BorderColor("#e2e8f0").Padding(8, Unit.Point).Text(order.RequestedDeliveryDate ?? order.OrderDate ?? "-").FontSize(9f);
                            // Liters and price per liter use the N3 format with the ZaLiterFormat
                            // provider, so they always show three decimals. For example, 12500.5
                            // prints as 12,500.500 or with that provider's own separators.
                            table.Cell().BorderBottom(1, Unit.Point).BorderColor("#e2e8f0").Padding(8, Unit.Point).AlignRight().Text(order.OrderLiters.ToString("N3", ZaLiterFormat) + " L").FontSize(9.5f).Bold();
                            table.Cell().BorderBottom(1, Unit.Point).BorderColor("#e2e8f0").Padding(8, Unit.Point).AlignRight().Text("R " + order.OrderPrice.ToString("N3", ZaLiterFormat)).FontSize(9.5f).SemiBold();
                            // The order total uses N2 with the currency provider and is the stored
                            // OrderAmount, not a product computed here from liters and price.
                            table.Cell().BorderBottom(1, Unit.Point).BorderColor("#e2e8f0").Padding(8, Unit.Point).AlignRight().Text("R " + order.OrderAmount.ToString("N2", ZaCurrencyFormat)).FontSize(9.5f).Bold();
                        });

                        // c) Special Instructions & Totals Blocks
                        col.Item().PaddingTop(10, Unit.Point).Row(row =>
                        {
                            // Left Column: Special Instructions & Invoice reconciliation (if present)
                            row.RelativeItem(6).Column(notesCol =>
                            {
                                // Remarks
                                if (!string.IsNullOrWhiteSpace(order.Remarks))
                                {
                                    // The remarks box is drawn only when the order has non-blank
                                    // remarks, so orders without remarks get no empty frame.
                                    notesCol.Item().Border(1, Unit.Point).BorderColor("#cbd5e1").Background("#f8fafc").Padding(8, Unit.Point).Column(rem =>
                                    {
                                        rem.Item().Text("SPECIAL DELIVERY INSTRUCTIONS / REMARKS:").FontSize(8f).Bold().FontColor("#475569");
                                        rem.Item().PaddingTop(3, Unit.Point).Text(order.Remarks).FontSize(9f).FontColor("#0f172a");
                                    });
                                }

                                // Delivery/Invoice Reconciliation status
                                if (order.Delivered || order.Invoiced)
                                {
                                    // The reconciliation box appears when the order is delivered,
                                    // invoiced or both. Inside it, each of the two lines is added
                                    // only for the flag that is set.
                                    notesCol.Item().PaddingTop(8, Unit.Point).Border(1, Unit.Point).BorderColor("#cbd5e1").Background("#f0fdf4").Padding(8, Unit.Point).Column(rec =>
                                    {
                                        rec.Item().Text("DELIVERY & INVOICE RECONCILIATION").FontSize(8f).Bold().FontColor("#166534");
                                        
                                        // The delivered line reports liters, date, delivery note
                                        // number, price per liter and amount, with the same three-
                                        // and two-decimal formats as the order row.
                                        if (order.Delivered)
                                            rec.Item().PaddingTop(3, Unit.Point).Text($"Delivered: {order.TotalLitersDelivered.ToString("N3", ZaLiterFormat)} L on {order.DeliveredDate} (Delv Note: {order.DeliveryNumber}) @ R {order.DeliveredPrice.ToString("N3", ZaLiterFormat)}/L = R {order.DeliveredAmount.ToString("N2", ZaCurrencyFormat)}")
                                                .FontSize(8.5f);

                                        // The invoiced line uses the invoice fields in the same
                                        // layout but in bold, which sets it apart from the
                                        // delivered line above it.
                                        if (order.Invoiced)
                                            rec.Item().PaddingTop(2, Unit.Point).Text($"Invoiced: {order.TotalLitersInvoiced.ToString("N3", ZaLiterFormat)} L on {order.InvoiceDate} (Supplier Inv: {order.InvoiceNumber}) @ R {order.InvoicePrice.ToString("N3", ZaLiterFormat)}/L = R {order.InvoiceAmount.ToString("N2", ZaCurrencyFormat)}")
                                                .FontSize(8.5f).Bold();
                                    });
                                }
                            });

                            // A fixed 16-point gap separates the notes column from the totals box.
                            // The two share the rest of the width 6 to 4.
                            row.ConstantItem(16, Unit.Point); // spacer

                            // Right Column: VAT Summary & Grand Totals
                            row.RelativeItem(4).Border(1, Unit.Point).BorderColor("#0f172a").Background("#f8fafc").Padding(10, Unit.Point).Column(totBox =>
                            {
                                totBox.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("Ordered Liters:").FontSize(9f).FontColor("#475569");
                                    r.RelativeItem().AlignRight().Text(order.OrderLiters.ToString("N3", ZaLiterFormat) + " L").FontSize(9f).SemiBold();
                                });

                                totBox.Item().PaddingTop(4, Unit.Point).Row(r =>
                                {
                                    r.RelativeItem().Text("Depot Cost Price / L:").FontSize(9f).FontColor("#475569");
                                    r.RelativeItem().AlignRight().Text("R " + order.OrderPrice.ToString("N3", ZaLiterFormat)).FontSize(9f).SemiBold();
                                });

                                // VAT is printed as a fixed "R 0.00" line. No VAT amount is
                                // calculated or added to the total shown below it.
                                totBox.Item().PaddingTop(4, Unit.Point).Row(r =>
                                {
                                    r.RelativeItem().Text("VAT (Zero-Rated Fuel):").FontSize(9f).FontColor("#475569");
                                    r.RelativeItem().AlignRight().Text("R 0.00").FontSize(9f);
                                });

                                // The rule separates the breakdown lines from the grand total.
                                totBox.Item().PaddingVertical(6, Unit.Point).LineHorizontal(1, Unit.Point).LineColor("#cbd5e1");

                                totBox.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("TOTAL ORDER VALUE:").FontSize(10f).Bold().FontColor("#0f172a");
                                    // The grand total repeats the stored order amount with the
                                    // same N2 formatting as the table row, so the two figures
                                    // always agree.
                                    r.RelativeItem().AlignRight().Text("R " + order.OrderAmount.ToString("N2", ZaCurrencyFormat)).FontSize(11f).Bold().FontColor("#0284c7");
                                });
                            });
                        });

                        // d) Authorisation & Delivery Signature block
                        col.Item().PaddingTop(28, Unit.Point).Row(sigRow =>
                        {
                            sigRow.RelativeItem().Column(s1 =>
                            {
                                // When the order has no recorded user, the generic label
                                // "Authorised User" is printed.
                                s1.Item().Text("Ordered By: " + (string.IsNullOrWhiteSpace(order.OrderUser) ? "Authorised User" : order.OrderUser))
                                    .FontSize(8.5f).SemiBold();
                                // The 22-point top padding leaves blank space above the rule for a
                                // handwritten signature. The delivery column uses the same spacing
                                // so the two lines sit level.
                                s1.Item().PaddingTop(22, Unit.Point).LineHorizontal(1, Unit.Point).LineColor("#94a3b8");
                                s1.Item().PaddingTop(3, Unit.Point).Text("Authorised Company Signature").FontSize(8f).FontColor("#64748b");
                            });

                            // A fixed 30-point gap separates the company signature from the depot
                            // receipt signature. The two columns split the remaining width
                            // equally.
                            sigRow.ConstantItem(30, Unit.Point);

                            sigRow.RelativeItem().Column(s2 =>
                            {
                                s2.Item().Text("Delivery Received By (Depot Controller):")
                                    .FontSize(8.5f).SemiBold();
                                s2.Item().PaddingTop(22, Unit.Point).LineHorizontal(1, Unit.Point).LineColor("#94a3b8");
                                s2.Item().PaddingTop(3, Unit.Point).Text("Name, Signature & Date / Meter Reading").FontSize(8f).FontColor("#64748b");
                            });
                        });
                    });

                    // FOOTER: Page number tracking
                    page.Footer().Column(fCol =>
                    {
                        // The footer is drawn on every page: a thin rule, then the reference text
                        // with the page counter to its right.
                        fCol.Item().LineHorizontal(0.5f, Unit.Point).LineColor("#cbd5e1");
                        fCol.Item().PaddingTop(4, Unit.Point).Row(r =>
                        {
                            // The footer asks for the order number to be quoted on the delivery
                            // note and tax invoice, which ties supplier paperwork back to this
                            // order.
                            r.RelativeItem().Text($"Generated from Talnomex Fuel Management — Purchase Order {order.FormattedOrderNo} — Please quote {order.FormattedOrderNo} on Delivery Note and Tax Invoice.")
                                .FontSize(7.5f).FontColor("#64748b");
                            // The page counter gets a fixed 60 points, and the reference text
                            // takes the rest of the row and wraps if needed.
                            r.ConstantItem(60, Unit.Point).AlignRight().Text(txt =>
                            {
                                txt.Span("Page ").FontSize(7.5f).FontColor("#64748b");
                                // QuestPDF fills in the current page number and the total page
                                // count while rendering, so "Page X of Y" is correct however many
                                // pages the content takes.
                                txt.CurrentPageNumber().FontSize(7.5f).FontColor("#64748b");
                                txt.Span(" of ").FontSize(7.5f).FontColor("#64748b");
                                txt.TotalPages().FontSize(7.5f).FontColor("#64748b");
                            });
                        });
                    });
                });
            });

            // GeneratePdf runs the layout defined above and returns the finished document as a
            // byte array. Composition and rendering both happen here, before the connection is
            // disposed.
            return document.GeneratePdf();
        }
    }
}
