/*
 * Describes the JSON layout of a printed business document as a tree: a root layout holding
 * header, column, totals and footer sections. GetDefault is the only logic here; it turns a
 * document-type string into a complete preset layout and uses the invoice preset when it does not
 * recognise the type. Property initializers give a newly constructed or partly deserialized object
 * non-null sections and usable defaults. Each section property maps to a camelCase JSON key
 * through JsonPropertyName. The save-request and response wrappers carry no such attributes, so
 * the serializer's naming policy decides their key names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Root of a layout. Header, Columns, Totals and Footer start as fresh instances, so callers
    /// can read them without null checks unless the JSON explicitly supplies null for a section.
    /// PaperSize and Orientation fall back to their initializers whenever a preset or payload
    /// leaves them unset.
    /// </summary>
    public class DocumentLayoutConfig
    {
        /// <summary>
        /// Any string is accepted when deserializing. Only GetDefault normalises the type, and it
        /// stamps its own canonical value onto each preset it returns.
        /// </summary>
        [JsonPropertyName("documentType")]
        public string DocumentType { get; set; } = "INVOICE"; // INVOICE, STATEMENT, JOBCARD, DELIVERY_NOTE, LOADCON, TRIPSHEET, DIESEL, TRUCKSTOP_WASHBAY

        [JsonPropertyName("header")]
        public TemplateHeaderConfig Header { get; set; } = new TemplateHeaderConfig();

        /// <summary>
        /// Empty when constructed directly or when the JSON omits "columns". Every preset in
        /// GetDefault fills this list with Order values running 1..n in list order, and unique Ids.
        /// </summary>
        [JsonPropertyName("columns")]
        public List<TemplateColumnConfig> Columns { get; set; } = new List<TemplateColumnConfig>();

        [JsonPropertyName("totals")]
        public TemplateTotalsConfig Totals { get; set; } = new TemplateTotalsConfig();

        [JsonPropertyName("footer")]
        public TemplateFooterConfig Footer { get; set; } = new TemplateFooterConfig();

        /// <summary>
        /// No preset in GetDefault sets PaperSize or Orientation, so every default layout comes out
        /// A4 portrait through these initializers.
        /// </summary>
        [JsonPropertyName("paperSize")]
        public string PaperSize { get; set; } = "A4";

        [JsonPropertyName("orientation")]
        public string Orientation { get; set; } = "Portrait";

        /// <summary>
        /// Returns a newly built layout on each call, so a caller can mutate the result without
        /// affecting later calls. In every preset the column widths add up to 100%; for example,
        /// the statement preset is 12+15+35+12+12+14. Keep that total when adding or resizing
        /// columns. An unrecognised type such as "QUOTE" falls through to the invoice preset and
        /// comes back with DocumentType "INVOICE", so the result does not show that the requested
        /// type was unknown.
        /// </summary>
        public static DocumentLayoutConfig GetDefault(string documentType)
        {
            // Null becomes "INVOICE". Trimming and invariant upper-casing make " jobcard " match
            // "JOBCARD" whatever the current culture's casing rules are.
            string type = (documentType ?? "INVOICE").Trim().ToUpperInvariant();

            switch (type)
            {
                // The statement preset turns VAT off but still sets VatRate to 15, so switching
                // ShowVat on later has a rate to use. It is one of the presets that show debtor
                // details and banking details.
                case "STATEMENT":
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "STATEMENT",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = true, AccentColor = "#0284c7", FontFamily = "Inter", FontSize = "sm", CustomTitle = "DEBTOR STATEMENT OF ACCOUNT" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_date", Field = "docDate", Label = "Date", CustomTitle = "", Visible = true, Order = 1, Width = "12%", Align = "left", Format = "date" },
                            new TemplateColumnConfig { Id = "col_doc_no", Field = "documentNo", Label = "Document / Ref", CustomTitle = "", Visible = true, Order = 2, Width = "15%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_desc", Field = "description", Label = "Description / Details", CustomTitle = "", Visible = true, Order = 3, Width = "35%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_debit", Field = "debitAmount", Label = "Debit (ZAR)", CustomTitle = "", Visible = true, Order = 4, Width = "12%", Align = "right", Format = "currency" },
                            new TemplateColumnConfig { Id = "col_credit", Field = "creditAmount", Label = "Credit (ZAR)", CustomTitle = "", Visible = true, Order = 5, Width = "12%", Align = "right", Format = "currency" },
                            new TemplateColumnConfig { Id = "col_balance", Field = "runningBalance", Label = "Running Balance", CustomTitle = "", Visible = true, Order = 6, Width = "14%", Align = "right", Format = "currency" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = true, ShowVat = false, VatRate = 15.0m, ShowTotalIncl = true, ShowDiscount = false, CustomVatLabel = "", CustomTotalLabel = "TOTAL OUTSTANDING (ZAR)" },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = true, ShowSignatures = false, ShowNotes = true, NotesText = "Please remit payment using your Debtor Account Code as reference to the banking details listed below.", FooterText = "TalnoMex Transport & Logistics" }
                    };

                // This is the only preset that turns on ShowLabourTotals and ShowPartsTotals; the
                // class defaults leave both off. It hides debtor details and banking details but
                // shows signatures. Several columns set a CustomTitle that differs from their
                // Label, for example "Type" against "Item / Labour".
                case "JOBCARD":
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "JOBCARD",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = false, AccentColor = "#0284c7", FontFamily = "Inter", FontSize = "sm", CustomTitle = "WORKSHOP MAINTENANCE JOBCARD" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_item_type", Field = "stockItem", Label = "Item / Labour", CustomTitle = "Type", Visible = true, Order = 1, Width = "10%", Align = "center", Format = "text" },
                            new TemplateColumnConfig { Id = "col_unit", Field = "trailerNo", Label = "Unit (Veh/Trailer)", CustomTitle = "Fleet Unit", Visible = true, Order = 2, Width = "12%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_code", Field = "stockCode", Label = "Part Code", CustomTitle = "", Visible = true, Order = 3, Width = "14%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_desc", Field = "stockDescription", Label = "Description of Work / Parts", CustomTitle = "", Visible = true, Order = 4, Width = "32%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_qty", Field = "stockQty", Label = "Qty / Hours", CustomTitle = "", Visible = true, Order = 5, Width = "10%", Align = "right", Format = "number" },
                            new TemplateColumnConfig { Id = "col_rate", Field = "stockUnitPrice", Label = "Unit Cost", CustomTitle = "", Visible = true, Order = 6, Width = "11%", Align = "right", Format = "currency" },
                            new TemplateColumnConfig { Id = "col_total", Field = "totalExcl", Label = "Total Excl", CustomTitle = "", Visible = true, Order = 7, Width = "11%", Align = "right", Format = "currency" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = true, ShowVat = true, VatRate = 15.0m, ShowTotalIncl = true, ShowDiscount = false, ShowLabourTotals = true, ShowPartsTotals = true, CustomVatLabel = "VAT (15%)", CustomTotalLabel = "TOTAL MAINTENANCE COST" },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = false, ShowSignatures = true, ShowNotes = true, NotesText = "Technician instructions: Ensure all fitted parts are torqued to manufacturer specifications. Sign off upon quality check.", FooterText = "TalnoMex Fleet Maintenance & Workshop" }
                    };

                // This preset has no money columns. All three totals display flags are off, while
                // VatRate keeps its class default of 15 and the VAT and total labels stay empty.
                // Widths are 30+20+20+15+15.
                case "DELIVERY_NOTE":
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "DELIVERY_NOTE",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = true, AccentColor = "#059669", FontFamily = "Inter", FontSize = "sm", CustomTitle = "PROOF OF DELIVERY NOTE" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_desc", Field = "description", Label = "Commodity / Cargo", CustomTitle = "", Visible = true, Order = 1, Width = "30%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_loading", Field = "loadingPoint", Label = "Loading Station", CustomTitle = "", Visible = true, Order = 2, Width = "20%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_offload", Field = "offloadingPoint", Label = "Delivery Station", CustomTitle = "", Visible = true, Order = 3, Width = "20%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_waybills", Field = "loadingWaybill", Label = "Waybill Number", CustomTitle = "", Visible = true, Order = 4, Width = "15%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_qty", Field = "qtyTons", Label = "Delivered Quantity (Tons)", CustomTitle = "Qty (Tons)", Visible = true, Order = 5, Width = "15%", Align = "right", Format = "number" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = false, ShowVat = false, ShowTotalIncl = false },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = false, ShowSignatures = true, ShowNotes = true, NotesText = "Received in good order and condition. Any discrepancies must be endorsed on this delivery note upon receipt.", FooterText = "TalnoMex Transport Operations" }
                    };

                // The totals show a subtotal, VAT and a total including VAT, but CustomVatLabel
                // stays empty and no line-total column is defined; rate and tons are the only
                // numeric columns. Widths are 25+20+20+12+11+12.
                case "LOADCON":
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "LOADCON",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = true, AccentColor = "#2563eb", FontFamily = "Inter", FontSize = "sm", CustomTitle = "LOAD CONFIRMATION VOUCHER" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_desc", Field = "description", Label = "Commodity", CustomTitle = "", Visible = true, Order = 1, Width = "25%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_loading", Field = "loadingPoint", Label = "Loading Location", CustomTitle = "", Visible = true, Order = 2, Width = "20%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_offload", Field = "offloadingPoint", Label = "Offloading Location", CustomTitle = "", Visible = true, Order = 3, Width = "20%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_vehicle", Field = "vehicleReg", Label = "Vehicle / Fleet", CustomTitle = "", Visible = true, Order = 4, Width = "12%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_qty", Field = "qtyTons", Label = "Allocated Tons", CustomTitle = "Tons", Visible = true, Order = 5, Width = "11%", Align = "right", Format = "number" },
                            new TemplateColumnConfig { Id = "col_rate", Field = "unitPrice", Label = "Agreed Rate", CustomTitle = "Rate", Visible = true, Order = 6, Width = "12%", Align = "right", Format = "currency" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = true, ShowVat = true, VatRate = 15.0m, ShowTotalIncl = true, CustomTotalLabel = "TOTAL LOAD ESTIMATE" },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = true, ShowSignatures = true, ShowNotes = true, NotesText = "The carrier agrees to transport the listed consignment under the standard terms and conditions of carriage.", FooterText = "TalnoMex Fleet Operations" }
                    };

                // This preset has no currency columns and all three totals display flags are off;
                // it is used for distance and payload only. It reuses loadingPoint and
                // offloadingPoint for a leg's origin and destination. Widths are
                // 12+24+24+18+11+11.
                case "TRIPSHEET":
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "TRIPSHEET",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = false, AccentColor = "#d97706", FontFamily = "Inter", FontSize = "sm", CustomTitle = "DRIVER TRIPSHEET & ROUTE MANIFEST" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_date", Field = "loadedDate", Label = "Leg Date", CustomTitle = "Date", Visible = true, Order = 1, Width = "12%", Align = "center", Format = "date" },
                            new TemplateColumnConfig { Id = "col_loading", Field = "loadingPoint", Label = "Origin / Stage Start", CustomTitle = "Origin", Visible = true, Order = 2, Width = "24%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_offload", Field = "offloadingPoint", Label = "Destination / Stage End", CustomTitle = "Destination", Visible = true, Order = 3, Width = "24%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_desc", Field = "description", Label = "Commodity / Activity", CustomTitle = "Activity", Visible = true, Order = 4, Width = "18%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_km", Field = "totalKilo", Label = "Trip Distance (KM)", CustomTitle = "Distance (KM)", Visible = true, Order = 5, Width = "11%", Align = "right", Format = "number" },
                            new TemplateColumnConfig { Id = "col_qty", Field = "qtyTons", Label = "Payload (Tons)", CustomTitle = "Tons", Visible = true, Order = 6, Width = "11%", Align = "right", Format = "number" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = false, ShowVat = false, ShowTotalIncl = false },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = false, ShowSignatures = true, ShowNotes = true, NotesText = "Drivers must log all fuel stops, toll slips, border delays, and weighbridge dockets upon trip completion.", FooterText = "TalnoMex Long-Haul Operations" }
                    };

                // The columns reuse fields that other presets label differently. qtyTons is headed
                // as litres and loadingPoint as the fuel station; only Label and CustomTitle
                // change, not Field. VAT is hidden while the subtotal and total remain. Widths are
                // 12+24+14+18+10+10+12.
                case "DIESEL":
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "DIESEL",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = false, AccentColor = "#0891b2", FontFamily = "Inter", FontSize = "sm", CustomTitle = "DIESEL REQUISITION & FUEL VOUCHER" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_date", Field = "loadedDate", Label = "Issue Date", CustomTitle = "Date", Visible = true, Order = 1, Width = "12%", Align = "center", Format = "date" },
                            new TemplateColumnConfig { Id = "col_depot", Field = "loadingPoint", Label = "Fuel Depot / Station", CustomTitle = "Fuel Station", Visible = true, Order = 2, Width = "24%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_vehicle", Field = "vehicleReg", Label = "Vehicle / Fleet Unit", CustomTitle = "Vehicle Reg", Visible = true, Order = 3, Width = "14%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_desc", Field = "description", Label = "Fuel Product", CustomTitle = "Product", Visible = true, Order = 4, Width = "18%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_litres", Field = "qtyTons", Label = "Volume (Litres)", CustomTitle = "Litres", Visible = true, Order = 5, Width = "10%", Align = "right", Format = "number" },
                            new TemplateColumnConfig { Id = "col_rate", Field = "unitPrice", Label = "Pump Price / L", CustomTitle = "Price / L", Visible = true, Order = 6, Width = "10%", Align = "right", Format = "currency" },
                            new TemplateColumnConfig { Id = "col_total", Field = "totalExcl", Label = "Total Fuel Cost", CustomTitle = "Total (ZAR)", Visible = true, Order = 7, Width = "12%", Align = "right", Format = "currency" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = true, ShowVat = false, VatRate = 15.0m, ShowTotalIncl = true, CustomTotalLabel = "TOTAL FUEL ORDER VALUE" },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = false, ShowSignatures = true, ShowNotes = true, NotesText = "Present this official diesel order voucher at the designated fuel depot. Odometer reading must be recorded.", FooterText = "TalnoMex Fuel & Bowzer Control" }
                    };

                // This preset binds qtyTons to a generic units column and loadingPoint to the
                // facility, with VAT shown and banking details hidden. Widths are
                // 12+24+16+24+10+14.
                case "TRUCKSTOP_WASHBAY":
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "TRUCKSTOP_WASHBAY",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = false, AccentColor = "#7c3aed", FontFamily = "Inter", FontSize = "sm", CustomTitle = "TRUCKSTOP & WASHBAY SERVICE VOUCHER" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_date", Field = "loadedDate", Label = "Service Date", CustomTitle = "Date", Visible = true, Order = 1, Width = "12%", Align = "center", Format = "date" },
                            new TemplateColumnConfig { Id = "col_station", Field = "loadingPoint", Label = "Truckstop / Washbay Facility", CustomTitle = "Facility", Visible = true, Order = 2, Width = "24%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_vehicle", Field = "vehicleReg", Label = "Horse & Trailer Reg", CustomTitle = "Vehicle Reg", Visible = true, Order = 3, Width = "16%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_desc", Field = "description", Label = "Service Rendered", CustomTitle = "Wash / Service Type", Visible = true, Order = 4, Width = "24%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_qty", Field = "qtyTons", Label = "Units", CustomTitle = "Qty", Visible = true, Order = 5, Width = "10%", Align = "right", Format = "number" },
                            new TemplateColumnConfig { Id = "col_total", Field = "totalExcl", Label = "Service Fee", CustomTitle = "Fee (ZAR)", Visible = true, Order = 6, Width = "14%", Align = "right", Format = "currency" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = true, ShowVat = true, VatRate = 15.0m, ShowTotalIncl = true, CustomTotalLabel = "TOTAL VOUCHER AMOUNT" },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = false, ShowSignatures = true, ShowNotes = true, NotesText = "Authorized washbay and overnight parking voucher. Driver and attendant signatures required.", FooterText = "TalnoMex Fleet Hygiene & Services" }
                    };

                // This branch handles both an explicit "INVOICE" and every unmatched type. It is
                // the only preset whose header AccentColor equals the TemplateHeaderConfig
                // default. Widths are 25+15+15+12+10+11+12.
                case "INVOICE":
                default:
                    return new DocumentLayoutConfig
                    {
                        DocumentType = "INVOICE",
                        Header = new TemplateHeaderConfig { ShowLogo = true, ShowCompanyDetails = true, ShowDebtorDetails = true, AccentColor = "#4f46e5", FontFamily = "Inter", FontSize = "sm", CustomTitle = "TAX INVOICE" },
                        Columns = new List<TemplateColumnConfig>
                        {
                            new TemplateColumnConfig { Id = "col_desc", Field = "description", Label = "Description / Commodity", CustomTitle = "", Visible = true, Order = 1, Width = "25%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_loading", Field = "loadingPoint", Label = "Loading Point", CustomTitle = "", Visible = true, Order = 2, Width = "15%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_offload", Field = "offloadingPoint", Label = "Offloading Point", CustomTitle = "", Visible = true, Order = 3, Width = "15%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_waybills", Field = "loadingWaybill", Label = "Waybill Ref", CustomTitle = "", Visible = true, Order = 4, Width = "12%", Align = "left", Format = "text" },
                            new TemplateColumnConfig { Id = "col_qty", Field = "qtyTons", Label = "Quantity (Tons)", CustomTitle = "Tons", Visible = true, Order = 5, Width = "10%", Align = "right", Format = "number" },
                            new TemplateColumnConfig { Id = "col_rate", Field = "unitPrice", Label = "Tariff Rate", CustomTitle = "Rate (ZAR)", Visible = true, Order = 6, Width = "11%", Align = "right", Format = "currency" },
                            new TemplateColumnConfig { Id = "col_total", Field = "totalExcl", Label = "Total (Excl VAT)", CustomTitle = "Amount Excl", Visible = true, Order = 7, Width = "12%", Align = "right", Format = "currency" }
                        },
                        Totals = new TemplateTotalsConfig { ShowSubtotal = true, ShowVat = true, VatRate = 15.0m, ShowTotalIncl = true, ShowDiscount = false, CustomVatLabel = "VAT (15%)", CustomTotalLabel = "TOTAL DUE (ZAR)" },
                        Footer = new TemplateFooterConfig { ShowBankingDetails = true, ShowSignatures = true, ShowNotes = true, NotesText = "Payment terms: Strictly 30 days from statement date. Interest charged on overdue accounts.", FooterText = "Thank you for your business!" }
                    };
            }
        }
    }

    /// <summary>
    /// The defaults match the invoice preset's header except for CustomTitle, which starts empty. A
    /// header deserialized from partial JSON therefore looks like an invoice header without a
    /// title.
    /// </summary>
    public class TemplateHeaderConfig
    {
        [JsonPropertyName("showLogo")]
        public bool ShowLogo { get; set; } = true;

        [JsonPropertyName("showCompanyDetails")]
        public bool ShowCompanyDetails { get; set; } = true;

        [JsonPropertyName("showDebtorDetails")]
        public bool ShowDebtorDetails { get; set; } = true;

        /// <summary>
        /// Stored as plain text with no validation. Every preset supplies a "#" followed by six hex
        /// digits.
        /// </summary>
        [JsonPropertyName("accentColor")]
        public string AccentColor { get; set; } = "#4f46e5"; // Indigo default

        [JsonPropertyName("fontFamily")]
        public string FontFamily { get; set; } = "Inter";

        /// <summary>
        /// A short size token rather than a number. Every preset uses the same value as this
        /// default.
        /// </summary>
        [JsonPropertyName("fontSize")]
        public string FontSize { get; set; } = "sm";

        /// <summary>
        /// Empty by default. Each GetDefault preset fills it with the document's heading text.
        /// </summary>
        [JsonPropertyName("customTitle")]
        public string CustomTitle { get; set; } = string.Empty; // e.g. "TAX INVOICE"
    }

    /// <summary>
    /// One column of the line-item table. Ids are unique within each preset and reused across
    /// presets for the same role; for example, "col_desc" appears in every preset, though it is
    /// bound to stockDescription in the jobcard preset.
    /// </summary>
    public class TemplateColumnConfig
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Names the data value the column binds to. AvailableFieldDefinition.Field uses the same
        /// naming.
        /// </summary>
        [JsonPropertyName("field")]
        public string Field { get; set; } = string.Empty; // e.g. "description", "loadingPoint", "qtyTons", "unitPrice", "totalExcl"

        [JsonPropertyName("label")]
        public string Label { get; set; } = string.Empty; // e.g. "Commodity"

        /// <summary>
        /// Kept separately from Label. Presets leave it empty in some columns and set it in others,
        /// and nothing here chooses between the two.
        /// </summary>
        [JsonPropertyName("customTitle")]
        public string CustomTitle { get; set; } = string.Empty;

        /// <summary>
        /// An int with no initializer, so a column deserialized without "order" gets 0. The presets
        /// number columns from 1.
        /// </summary>
        [JsonPropertyName("order")]
        public int Order { get; set; }

        [JsonPropertyName("visible")]
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Presets store percentage strings such as "12%". A column deserialized without "width"
        /// falls back to "auto".
        /// </summary>
        [JsonPropertyName("width")]
        public string Width { get; set; } = "auto";

        [JsonPropertyName("align")]
        public string Align { get; set; } = "left"; // left, center, right

        [JsonPropertyName("format")]
        public string Format { get; set; } = "text"; // text, currency, date, number
    }

    /// <summary>
    /// The defaults match the invoice preset's totals except for the two custom labels, which start
    /// empty.
    /// </summary>
    public class TemplateTotalsConfig
    {
        [JsonPropertyName("showSubtotal")]
        public bool ShowSubtotal { get; set; } = true;

        [JsonPropertyName("showVat")]
        public bool ShowVat { get; set; } = true;

        /// <summary>
        /// Holds a percentage, not a fraction: 15.0 alongside labels such as "VAT (15%)".
        /// CustomVatLabel is free text and does not follow this value, so changing one leaves the
        /// other as it was.
        /// </summary>
        [JsonPropertyName("vatRate")]
        public decimal VatRate { get; set; } = 15.0m;

        [JsonPropertyName("showTotalIncl")]
        public bool ShowTotalIncl { get; set; } = true;

        /// <summary>
        /// Off by default, and no preset turns it on.
        /// </summary>
        [JsonPropertyName("showDiscount")]
        public bool ShowDiscount { get; set; } = false;

        /// <summary>
        /// This flag and ShowPartsTotals default to false; only the jobcard preset sets them to
        /// true.
        /// </summary>
        [JsonPropertyName("showLabourTotals")]
        public bool ShowLabourTotals { get; set; } = false;

        [JsonPropertyName("showPartsTotals")]
        public bool ShowPartsTotals { get; set; } = false;

        [JsonPropertyName("customVatLabel")]
        public string CustomVatLabel { get; set; } = string.Empty;

        [JsonPropertyName("customTotalLabel")]
        public string CustomTotalLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// By default every footer block is shown but both text fields are empty. Each preset supplies
    /// its own notes and footer line.
    /// </summary>
    public class TemplateFooterConfig
    {
        [JsonPropertyName("showBankingDetails")]
        public bool ShowBankingDetails { get; set; } = true;

        [JsonPropertyName("showSignatures")]
        public bool ShowSignatures { get; set; } = true;

        [JsonPropertyName("showNotes")]
        public bool ShowNotes { get; set; } = true;

        [JsonPropertyName("notesText")]
        public string NotesText { get; set; } = string.Empty;

        [JsonPropertyName("footerText")]
        public string FooterText { get; set; } = string.Empty;
    }

    /// <summary>
    /// The body for saving a template. With no JsonPropertyName attributes, the serializer's naming
    /// policy decides the key names. IsDefault is a string flag rather than a bool, and Name and
    /// Description may arrive as null. If the payload omits LayoutConfig, it falls back to a bare
    /// layout with DocumentType "INVOICE" and no columns, not to GetDefault's invoice preset.
    /// </summary>
    public class SaveTemplateConfigRequest
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IsDefault { get; set; }
        public DocumentLayoutConfig LayoutConfig { get; set; } = new DocumentLayoutConfig();
    }

    /// <summary>
    /// Holds one stored template as returned to callers. IsDefault and IsActive are "N"/"Y" string
    /// flags that default to not-default and active. Nothing here keeps TemplateType in step with
    /// LayoutConfig.DocumentType; they are separate values. UpdatedAt is null when no time is
    /// supplied.
    /// </summary>
    public class TemplateConfigResponse
    {
        public int AutoNo { get; set; }
        public string TemplateCode { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TemplateType { get; set; } = string.Empty;
        public string Description { get; set; }
        public string IsDefault { get; set; } = "N";
        public string IsActive { get; set; } = "Y";
        public DocumentLayoutConfig LayoutConfig { get; set; } = new DocumentLayoutConfig();
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>
    /// Describes a bindable data field. Field uses the same naming as TemplateColumnConfig.Field.
    /// Format, DefaultWidth and DefaultAlign parallel the column's Format, Width and Align, and
    /// their defaults are "text", "15%" and "left".
    /// </summary>
    public class AvailableFieldDefinition
    {
        [JsonPropertyName("field")]
        public string Field { get; set; } = string.Empty; // e.g. "loadingPoint"

        [JsonPropertyName("label")]
        public string Label { get; set; } = string.Empty; // e.g. "Loading Point"

        [JsonPropertyName("sourceTable")]
        public string SourceTable { get; set; } = string.Empty;

        [JsonPropertyName("category")]
        public string Category { get; set; } = string.Empty;

        [JsonPropertyName("format")]
        public string Format { get; set; } = "text";

        [JsonPropertyName("defaultWidth")]
        public string DefaultWidth { get; set; } = "15%";

        [JsonPropertyName("defaultAlign")]
        public string DefaultAlign { get; set; } = "left";

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Typed as object, so System.Text.Json writes whatever runtime value is stored, such as a
        /// number, string or date. It is null unless set.
        /// </summary>
        [JsonPropertyName("sampleValue")]
        public object SampleValue { get; set; }
    }
}
