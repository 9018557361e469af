/*
 * Builds plain-text slips for a 42-column thermal printer: fuel and washbay tax invoices, facility
 * access receipts, shop invoices, end-of-shift cash-up reports and gate exit passes. Each public
 * method fills its own StringBuilder line by line and returns the text, so calls share no mutable
 * state and can run in any order. Center and Divider size lines to LineWidth, AppendCompanyHeader
 * gives three of the slips a common header, and GenerateGateExitPass produces a block that three
 * slips append at their end. StripGateExitClearanceBlock cuts that block off again by finding its
 * title text and star divider, so it depends on the exact wording GenerateGateExitPass prints.
 * GenerateQrCodeBytes works on its own and returns PNG bytes from the QRCoder library.
 */
using System;
using System.Linq;
using System.Text;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Core.Engines
{
    /// <summary>
    /// Generates 42-character monospace thermal receipt text for standard 80mm printers.
    /// Includes dynamic corporate header with TradingName, gate exit clearance passes, QR code images and end-of-shift cash-up reports.
    /// </summary>
    public static class ThermalSlipGenerator
    {
        /// <summary>
        /// Used by Center and Divider. The column layouts further down use fixed widths instead;
        /// for example a 24-character label, " R " and a 14-character amount make 41 characters,
        /// which stays inside this width.
        /// </summary>
        private const int LineWidth = 42;

        /// <summary>
        /// Centers by padding on both sides to exactly LineWidth. Null or empty text gives an empty
        /// string, so the caller prints a blank line. Text of LineWidth or more comes back
        /// unchanged and unpadded, and the printer has to wrap it.
        /// </summary>
        private static string Center(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (text.Length >= LineWidth) return text;
            // Example: a 10-character text gives pad (42 - 10) / 2 = 16, so PadLeft(26) adds 16
            // spaces and PadRight(42) adds 16 more. An 11-character text gives pad 15, so the odd
            // extra space goes on the right.
            int pad = (LineWidth - text.Length) / 2;
            return text.PadLeft(pad + text.Length).PadRight(LineWidth);
        }

        /// <summary>
        /// The '*' form of this line marks the gate pass, and StripGateExitClearanceBlock searches
        /// for it, so the pass divider has to keep this character and width.
        /// </summary>
        private static string Divider(char c = '=') => new string(c, LineWidth);

        /// <summary>
        /// Writes the full header for the fuel invoice, washbay invoice and cash-up report. Each
        /// optional line is printed only when its field is not null or whitespace, so a company
        /// with no address or contact fields gets just the name between two '=' dividers.
        /// </summary>
        private static void AppendCompanyHeader(StringBuilder sb, CompanyInfo company)
        {
            sb.AppendLine(Divider('='));
            sb.AppendLine(Center(company.CompanyName.ToUpperInvariant()));
            // The trading-name line is skipped when it matches the company name after trimming and
            // ignoring case. For example, a name of "Depot Co" and a trading name of " DEPOT CO "
            // print only one line.
            if (!string.IsNullOrWhiteSpace(company.TradingName) && 
                !string.Equals(company.TradingName.Trim(), company.CompanyName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine(Center($"T/A {company.TradingName.Trim().ToUpperInvariant()}"));
            }
            if (!string.IsNullOrWhiteSpace(company.Address1)) sb.AppendLine(Center(company.Address1));
            if (!string.IsNullOrWhiteSpace(company.Address2)) sb.AppendLine(Center(company.Address2));
            if (!string.IsNullOrWhiteSpace(company.Address3)) sb.AppendLine(Center(company.Address3));
            if (!string.IsNullOrWhiteSpace(company.CompanyTel)) sb.AppendLine(Center($"TEL: {company.CompanyTel}"));
            if (!string.IsNullOrWhiteSpace(company.CompEmail)) sb.AppendLine(Center($"EMAIL: {company.CompEmail}"));
            if (!string.IsNullOrWhiteSpace(company.CompanyReg)) sb.AppendLine(Center($"REG NO: {company.CompanyReg}"));
            if (!string.IsNullOrWhiteSpace(company.CompanyVat)) sb.AppendLine(Center($"VAT NO: {company.CompanyVat}"));
            sb.AppendLine(Divider('='));
        }

        /// <summary>
        /// Generates the primary 42-character monospace thermal tax invoice/receipt for fuel fills.
        /// Optionally embeds the Gate Exit QR clearance office pass section when active!
        /// </summary>
        public static string GenerateFuelTaxInvoice(CompanyInfo company, FuelOrder order, WashbayDepot depot, bool isExitCleared, DateTime? exitValidUntil)
        {
            // Writes one fuel order as an invoice, and adds a gate pass when the caller says the
            // vehicle is cleared.
            var sb = new StringBuilder();
            AppendCompanyHeader(sb, company);
            sb.AppendLine(Center("*** FUEL TAX INVOICE ***"));
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"INVOICE NO : {order.InvoiceNumber}");
            sb.AppendLine($"ORDER NO   : {order.OrderNo} (Ref: {order.StSubOrderNo})");
            // The time printed is the time of printing, not a time stored on the order, so a
            // reprint shows a new time.
            sb.AppendLine($"DATE / TIME: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"DEPOT      : {depot.DepotName} (Code: {depot.DepotCode})");
            sb.AppendLine($"ATTENDANT  : {order.CompletedAttendant}");
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"VEHICLE REG: {order.HorseRegNo}");
            if (!string.IsNullOrWhiteSpace(order.FleetNo)) sb.AppendLine($"FLEET NO   : {order.FleetNo}");
            if (!string.IsNullOrWhiteSpace(order.DriverName)) sb.AppendLine($"DRIVER     : {order.DriverName}");
            // The odometer line appears only when the reading is above zero. A zero reading is
            // treated as not captured.
            if (order.OdoReading > 0) sb.AppendLine($"ODOMETER   : {order.OdoReading} km");
            sb.AppendLine($"ACCOUNT    : {order.SubCode} - {order.SubName}");
            sb.AppendLine(Divider('-'));
            // Each figure uses its invoiced or completed value when that is positive and falls
            // back otherwise. For example, CompletedLiters 0 with InvoiceLiters 250 prints "250.00
            // Liters", and InvoicePrice 0 falls back to DepotPrice.
            decimal litres = order.CompletedLiters > 0 ? order.CompletedLiters : order.InvoiceLiters;
            decimal rand = order.InvoicePrice > 0 ? order.InvoicePrice : order.DepotPrice;
            decimal tAmount = order.InvoiceAmount > 0 ? order.InvoiceAmount : order.OrderAmount;
            sb.AppendLine($"PRODUCT    : {order.FuelTypeDescription}");
            sb.AppendLine($"QUANTITY   : {litres:F2} Liters");
            // The price and total lines need both values above zero. A price of 21.50 with a total
            // of 0 still prints the billed-on-account line, and the unit price is not shown.
            if (rand > 0 && tAmount > 0)
            {
                sb.AppendLine($"UNIT PRICE : R {rand:F2} / Liter");
                sb.AppendLine($"TOTAL RAND : R {tAmount:F2}");
            }
            else
            {
                sb.AppendLine($"TOTAL RAND : *** BILLED ON ACCOUNT ***");
            }
            sb.AppendLine(Divider('-'));
            sb.AppendLine(Center("ZERO-RATED FUEL LEVY (NO VAT)"));
            sb.AppendLine(Center("Thank you for your business!"));

            // EMBED GATE EXIT QR CHECKOUT PASS inside receipt if clearance is clear!
            if (isExitCleared && exitValidUntil.HasValue)
            {
                // The pass needs both the clearance flag and an expiry time. A cleared order with
                // no expiry prints no pass.
                sb.AppendLine();
                sb.AppendLine(GenerateGateExitPass(company, depot, order.HorseRegNo, exitValidUntil.Value));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Generates the 42-character monospace thermal facility recovery event receipt for cashier/awaiting status.
        /// Optionally embeds the Gate Exit QR clearance office pass section when check-out is already completed!
        /// </summary>
        public static string GenerateFacilityReceipt(CompanyInfo company, WashbayDepot depot, YardVisit visit)
        {
            // Builds its own shorter header (name, phone and "VAT REG") instead of
            // AppendCompanyHeader. A change to the shared header does not reach this slip or the
            // shop invoice.
            var sb = new StringBuilder();
            sb.AppendLine(Divider('='));
            sb.AppendLine(Center(company.CompanyName.ToUpperInvariant()));
            if (!string.IsNullOrWhiteSpace(company.CompanyTel)) sb.AppendLine(Center($"TEL: {company.CompanyTel}"));
            if (!string.IsNullOrWhiteSpace(company.CompanyVat)) sb.AppendLine(Center($"VAT REG: {company.CompanyVat}"));
            sb.AppendLine(Divider('='));
            sb.AppendLine(Center("*** FACILITY ACCESS RECEIPT ***"));
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"RECEIPT NO : {visit.ReceiptNumber}");
            // D6 pads the visit id with zeros to six digits, so 42 prints as "YRD-000042". An id
            // of seven or more digits prints in full.
            sb.AppendLine($"VISIT ID   : YRD-{visit.VisitId:D6}");
            sb.AppendLine($"VEHICLE REG: {visit.VehicleReg}");
            if (!string.IsNullOrWhiteSpace(visit.TransporterName)) sb.AppendLine($"TRANSPORTER: {visit.TransporterName}");
            if (!string.IsNullOrWhiteSpace(visit.DriverName)) sb.AppendLine($"DRIVER     : {visit.DriverName}");
            sb.AppendLine($"PURPOSE    : {visit.PurposeDescription}");
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"ARRIVAL    : {visit.ArrivalTime:yyyy-MM-dd HH:mm}");
            // The checkout time is the moment of printing. Stay hours, billable hours and the fee
            // are read from the visit as they are and are not worked out from these two times.
            sb.AppendLine($"CHECKOUT   : {DateTime.Now:yyyy-MM-dd HH:mm}");
            sb.AppendLine($"TOTAL STAY : {visit.TotalStayHours:F1} Hours");
            sb.AppendLine($"BILLED HRS : {visit.BillableHours:F1} Hours");
            sb.AppendLine($"RATE TIER  : {visit.AppliedRateTier}");
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"FACILITY FEE: R {visit.FacilityFee:F2}");
            // The fine line appears only when the penalty is above zero. The total line prints
            // TotalAmountDue as stored, so it is not summed here from the fee and the fine.
            if (visit.PenaltyFee > 0) sb.AppendLine($"POLICY FINE : R {visit.PenaltyFee:F2}");
            sb.AppendLine($"TOTAL PAID  : R {visit.TotalAmountDue:F2} ({visit.PaymentMethod})");
            sb.AppendLine(Divider('-'));

            // EMBED GATE EXIT QR CHECKOUT PASS inside facility receipt!
            if (visit.ExitValidUntil.HasValue)
            {
                // Only the visit's expiry time is checked here; there is no separate clearance
                // flag as on the fuel invoice. Any visit with an ExitValidUntil value gets a pass.
                sb.AppendLine();
                sb.AppendLine(GenerateGateExitPass(company, depot, visit.VehicleReg, visit.ExitValidUntil.Value));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Generates the 42-character monospace thermal Tax Invoice/POS receipt for Shop terminals!
        /// Customised per payment account type: shows change-given for Cash sales, or formal checkout for Debtor sales!
        /// </summary>
        public static string GenerateShopRetailInvoice(CompanyInfo company, ShopSale sale)
        {
            // Prints a shop sale with item rows, VAT totals and a footer that depends on the
            // payment mode. All amounts come from the sale and its items; nothing is recalculated
            // here.
            var sb = new StringBuilder();
            sb.AppendLine(Divider('='));
            sb.AppendLine(Center(company.CompanyName.ToUpperInvariant()));
            if (!string.IsNullOrWhiteSpace(company.Address1)) sb.AppendLine(Center(company.Address1));
            if (!string.IsNullOrWhiteSpace(company.CompanyTel)) sb.AppendLine(Center($"TEL: {company.CompanyTel}"));
            if (!string.IsNullOrWhiteSpace(company.CompanyVat)) sb.AppendLine(Center($"VAT REG: {company.CompanyVat}"));
            sb.AppendLine(Divider('='));
            sb.AppendLine(Center("*** SHOP RETAIL TAX INVOICE ***"));
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"TAX INVOICE: {sale.InvoiceNumber}");
            sb.AppendLine($"DATE / TIME: {sale.SaleDate:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"PAY METHOD : {sale.PaymentMode}");
            
            // The account block, with an optional truck reg and PO, appears only when a debtor
            // name is set, whatever the payment mode.
            if (!string.IsNullOrWhiteSpace(sale.DebtorName))
            {
                sb.AppendLine($"ACCOUNT    : {sale.DebtorCode} - {sale.DebtorName}");
                if (!string.IsNullOrWhiteSpace(sale.VehicleReg)) sb.AppendLine($"TRUCK REG  : {sale.VehicleReg}");
                if (!string.IsNullOrWhiteSpace(sale.PurchaseOrder)) sb.AppendLine($"ORDER / PO : {sale.PurchaseOrder}");
            }
            
            sb.AppendLine(Divider('-'));
            // The heading uses the same 19, 4, 8 and 8 column widths as the item rows below, so
            // the headings line up over the values.
            sb.AppendLine($"{"ITEM",-19} {"QTY",4} {"PRICE",8} {"TOTAL",8}");
            sb.AppendLine(Divider('-'));
            
            foreach (var item in sale.Items)
            {
                // Descriptions are cut to 19 characters to fit the item column. The row is 19 + 1
                // + 4 + 1 + 8 + 1 + 8, which is 42 characters, so it fits a 42-character
                // line.
                string name = item.Product.Description.Length > 19 ? item.Product.Description.Substring(0, 19) : item.Product.Description;
                // The price is the product's VAT-inclusive unit price and the total is the item's
                // own line total. A quantity wider than four digits or an amount wider than eight
                // characters pushes the row past 42 characters.
                sb.AppendLine($"{name,-19} {item.Quantity,4} {item.Product.UnitPriceIncl,8:F2} {item.LineTotalIncl,8:F2}");
            }

            sb.AppendLine(Divider('-'));
            sb.AppendLine($"{"SUBTOTAL (EXCL VAT):",-24} R {sale.SubTotalExcl,14:F2}");
            // The 15% in the label is fixed text. The amount printed is sale.VatAmount, whatever
            // rate was used to work it out.
            sb.AppendLine($"{"VAT (15%):",-24} R {sale.VatAmount,14:F2}");
            sb.AppendLine($"{"TOTAL INCL VAT:",-24} R {sale.TotalAmountIncl,14:F2}");
            sb.AppendLine(Divider('='));

            // CUSTOMISE PER PAYMENT ACCOUNT TYPE!
            if (sale.PaymentMode == "CASH" && sale.CashTendered > 0)
            {
                // Needs an exact, case-sensitive "CASH" and a tendered amount above zero. "Cash",
                // or cash with nothing tendered, prints no change lines.
                sb.AppendLine($"{"CASH TENDERED:",-24} R {sale.CashTendered,14:F2}");
                sb.AppendLine($"{"CHANGE DUE:",-24} R {sale.ChangeDue,14:F2}");
            }
            else if (sale.PaymentMode == "DEBTOR")
            {
                // The signature block is for "DEBTOR" sales only. Other modes, such as a card
                // sale, get neither this block nor the change lines.
                sb.AppendLine();
                sb.AppendLine("RECEIVED IN GOOD ORDER BY:");
                sb.AppendLine();
                sb.AppendLine("NAME: ___________________________________");
                sb.AppendLine("SIGN: ___________________________________");
                sb.AppendLine("DATE: ___________________________________");
            }

            sb.AppendLine();
            sb.AppendLine(Center("Thank you for shopping at JALRODEX!"));
            sb.AppendLine(Divider('='));

            return sb.ToString();
        }

        /// <summary>
        /// Generates the 42-character monospace thermal washbay tax invoice/receipt per specific wash order!
        /// Optionally hides the VAT and total amounts for complementary inner-branch/driver-bay washes!
        /// </summary>
        public static string GenerateWashbayTaxInvoice(CompanyInfo company, WashbayDepot depot, WashbayJob job, string invoiceNo, decimal amountExcl, decimal vatAmount, decimal amountIncl, string paymentMethod, DateTime validUntil, bool printPrices = true, bool includeGateRelease = false)
        {
            // The amounts and the invoice number come in as parameters, not from the job.
            // validUntil is used only when includeGateRelease is true.
            var sb = new StringBuilder();
            AppendCompanyHeader(sb, company);
            sb.AppendLine(Center("*** WASHBAY TAX INVOICE ***"));
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"INVOICE NO : {invoiceNo}");
            // Shows whether the job is a non-order wash or a wash against an order, next to the
            // order number.
            sb.AppendLine($"WASH ORDER : #{job.OrderNo} ({(job.IsNonOrder ? "NON-ORDER" : "PER ORDER")})");
            if (!string.IsNullOrWhiteSpace(job.DocketNumber)) sb.AppendLine($"DOCKET/REF : {job.DocketNumber}");
            sb.AppendLine($"DATE / TIME: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"DEPOT      : {depot.DepotName}");
            sb.AppendLine($"WASHBAY    : Bay {job.BayNumber}");
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"HORSE REG  : {job.VehicleReg}");
            if (!string.IsNullOrWhiteSpace(job.FleetNo)) sb.AppendLine($"FLEET NO   : {job.FleetNo}");
            // The trailer line is skipped when the list is null or empty. Otherwise all regs print
            // on one line, separated by commas, which can run past 42 characters.
            if (job.TrailerRegNos != null && job.TrailerRegNos.Count > 0) sb.AppendLine($"TRAILERS   : {string.Join(", ", job.TrailerRegNos)}");
            if (!string.IsNullOrWhiteSpace(job.DriverName)) sb.AppendLine($"DRIVER     : {job.DriverName}");
            sb.AppendLine($"ACCOUNT    : {job.SubCode} - {job.TransporterName}");
            sb.AppendLine(Divider('-'));
            sb.AppendLine("WASH TYPES PERFORMED:");
            // Splits the service names on commas, trims them and drops empty parts. "Exterior,
            // ,Chassis" prints two bullets. A null name prints "Truck Wash", while an empty string
            // prints only the heading.
            var typeLines = (job.ServiceTypeName ?? "Truck Wash").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var tl in typeLines)
            {
                sb.AppendLine($"  * {tl}");
            }
            sb.AppendLine(Divider('-'));

            // CUSTOMISE: HIDDEN FOR INNER-BRANCH / DRIVER-BAY (FREE COMPLIMENTARY WASH)!
            if (printPrices)
            {
                // With printPrices false these three amount lines are left out, but the payment
                // line below is still printed.
                sb.AppendLine($"{"SUBTOTAL (EXCL VAT):",-24} R {amountExcl,14:F2}");
                sb.AppendLine($"{"VAT (15%):",-24} R {vatAmount,14:F2}");
                sb.AppendLine($"{"TOTAL INCL VAT:",-24} R {amountIncl,14:F2}");
            }

            sb.AppendLine($"PAYMENT    : {paymentMethod}");

            // PAID CUSTOMER / ON-ACCOUNT RECEIPT DETAILS!
            if (!string.IsNullOrWhiteSpace(job.ReceiptNo))
            {
                // The tender, change and balance lines print only when the job has a receipt
                // number.
                sb.AppendLine($"RECEIPT NO : {job.ReceiptNo}");
                if (paymentMethod == "CARD" && !string.IsNullOrWhiteSpace(job.CardLast4Digits))
                {
                    sb.AppendLine($"CARD NO    : **** **** **** {job.CardLast4Digits}");
                }
                // When nothing tendered was recorded, the invoice total is shown as the amount
                // paid. For example, AmountTendered 0 with amountIncl 350 prints 350.00.
                decimal tender = job.AmountTendered > 0 ? job.AmountTendered : amountIncl;
                // Only the exact value "CARD" gets the card label. Every other payment method is
                // labelled as cash tendered.
                sb.AppendLine($"{(paymentMethod == "CARD" ? "CARD PAID:" : "CASH TENDERED:"),-24} R {tender,14:F2}");
                // Cash always shows a change line, even when it is 0.00. Other methods show one
                // only when change above zero was recorded.
                if (job.ChangeGiven > 0 || paymentMethod == "CASH")
                {
                    sb.AppendLine($"{"CHANGE GIVEN:",-24} R {job.ChangeGiven,14:F2}");
                }
                // The balance is the fixed value 0.00. It is not worked out from the tender and
                // the total.
                sb.AppendLine($"{"BALANCE DUE:",-24} R {0.00m,14:F2}");
            }

            sb.AppendLine(Divider('='));
            sb.AppendLine();
            sb.AppendLine("RECEIVED VEHICLE CLEAN & IN GOOD ORDER:");
            sb.AppendLine();
            // The driver name is printed even when it is empty, which leaves a bare "DRIVER:"
            // line.
            sb.AppendLine($"DRIVER: {job.DriverName}");
            sb.AppendLine($"SIGN  : ___________________________________");

            // EMBED GATE EXIT QR CHECKOUT PASS inside washbay invoice when requested!
            if (includeGateRelease)
            {
                sb.AppendLine();
                // The caller's validUntil value becomes the pass expiry, and nothing checks it
                // here.
                sb.AppendLine(GenerateGateExitPass(company, depot, job.VehicleReg, validUntil));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Strips the QR & gate clearance section from an already-generated thermal slip string,
        /// leaving only the customer fuel slip or washbay invoice part. Used to offer customers a whole receipt completely free of a gate clearance QR item!
        /// </summary>
        public static string StripGateExitClearanceBlock(string slipText)
        {
            // Null, empty or whitespace-only input returns an empty string, not the input.
            if (string.IsNullOrWhiteSpace(slipText)) return string.Empty;
            // Looks first for the pass title, ignoring case. If the title is missing, it looks for
            // the guard instruction line instead. If neither is found, the slip comes back
            // unchanged.
            int idx = slipText.IndexOf("*** GATE EXIT CLEARANCE ***", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                idx = slipText.IndexOf("Scan QR code", StringComparison.OrdinalIgnoreCase);
            }
            if (idx < 0) return slipText;

            // Searches back from the match for the full-width star divider that opens the pass, so
            // the pass's opening star divider and company line are cut off along with the title.
            int dividerIdx = slipText.LastIndexOf(Divider('*'), idx, StringComparison.Ordinal);
            // If no star divider comes before the match, the cut is made at the match itself.
            if (dividerIdx < 0) dividerIdx = idx;

            // Removes the blank line and any other whitespace left before the pass and ends the
            // text with a single newline. The invoice above keeps its layout.
            return slipText.Substring(0, dividerIdx).TrimEnd() + Environment.NewLine;
        }

        /// <summary>
        /// Generates the 42-character monospace thermal shift cash-up / reconciliation receipt per fuel attendant!
        /// </summary>
        public static string GenerateShiftCashUpReport(CompanyInfo company, WashbayDepot depot, ShiftReconciliation recon)
        {
            // Lays out the shift figures in fixed sections. Every total, count and variance is
            // read from recon as stored. The only figure worked out here is the
            // pump-versus-invoice difference in section 5.
            var sb = new StringBuilder();
            AppendCompanyHeader(sb, company);
            sb.AppendLine(Center($"DEPOT: {depot.DepotName.ToUpperInvariant()}"));
            sb.AppendLine(Divider('-'));
            // This title is 43 characters, which is more than LineWidth, so Center returns it
            // without padding.
            sb.AppendLine(Center("*** END-OF-SHIFT POS CASH-UP (Z-REPORT) ***"));
            sb.AppendLine(Divider('-'));
            sb.AppendLine($"SHIFT NO   : #{recon.ShiftNumber}");
            sb.AppendLine($"OPENED AT  : {recon.OpenDateTime:yyyy-MM-dd HH:mm}");
            if (!string.IsNullOrWhiteSpace(recon.OpenedBy)) sb.AppendLine($"OPENED BY  : {recon.OpenedBy}");
            // A shift with no close time shows the time of printing, so a report printed before
            // closing still has a CLOSED AT line.
            sb.AppendLine($"CLOSED AT  : {recon.CloseDateTime ?? DateTime.Now:yyyy-MM-dd HH:mm}");
            // When ClosedBy is blank, the attendant's name is shown instead.
            sb.AppendLine($"CLOSED BY  : {(!string.IsNullOrWhiteSpace(recon.ClosedBy) ? recon.ClosedBy : recon.AttendantName)}");
            sb.AppendLine(Divider('-'));

            // SEGREGATED WASHBAY & DIESEL TURNOVER SUMMARIES!
            sb.AppendLine("1A. WASHBAY TURNOVER SUMMARY:");
            // A count right-aligned in 16 after one space takes the same 41 characters as " R "
            // plus a 14-wide amount, so counts and amounts end in the same column.
            sb.AppendLine($"{"WASH ORDERS:",-24} {recon.WashOnlyOrdersCount,16}");
            sb.AppendLine($"{"WASH (EXCL VAT):",-24} R {recon.WashOnlyTotalExcl,14:F2}");
            sb.AppendLine($"{"WASH VAT (15%):",-24} R {recon.WashOnlyTotalVat,14:F2}");
            sb.AppendLine($"{"WASH TOTAL (INCL):",-24} R {recon.WashOnlyTotalRevenue,14:F2}");
            sb.AppendLine(Divider('-'));

            sb.AppendLine("1B. DIESEL (FUEL) TURNOVER SUMMARY:");
            sb.AppendLine($"{"DIESEL FILLINGS:",-24} {recon.DieselOrdersCount,16}");
            sb.AppendLine($"{"DIESEL LITRES:",-24} {recon.DieselLitersTotal,14:F2} L");
            sb.AppendLine($"{"DIESEL TURNOVER:",-24} R {recon.DieselTotalRevenue,14:F2}");
            sb.AppendLine(Divider('-'));

            sb.AppendLine("1C. COMBINED SHIFT TURNOVER:");
            // The combined lines print WashbayJobsCount and WashbayTotalRevenue from recon. They
            // are not added up here from sections 1A and 1B.
            sb.AppendLine($"{"TOTAL ORDERS:",-24} {recon.WashbayJobsCount,16}");
            sb.AppendLine($"{"COMBINED TURNOVER:",-24} R {recon.WashbayTotalRevenue,14:F2}");
            sb.AppendLine(Divider('-'));

            sb.AppendLine("2. SETTLEMENT BREAKDOWN (INCL VAT):");
            // Each count is part of the label, which is padded to 24. A label of 24 characters or
            // more pushes its amount to the right.
            sb.AppendLine($"{$"DEBTOR ACC ({recon.AccountCount}):",-24} R {recon.AccountTotal,14:F2}");
            sb.AppendLine($"{$"OWN FLEET 999999 ({recon.OwnFleetCount}):",-24} R {recon.OwnFleetTotal,14:F2}");
            sb.AppendLine($"{$"CASH SALES ({recon.CashCount}):",-24} R {recon.CashSalesTotal,14:F2}");
            sb.AppendLine($"{$"CARD SALES ({recon.CardCount}):",-24} R {recon.CardSalesTotal,14:F2}");
            sb.AppendLine(Divider('-'));

            sb.AppendLine("3. TILL DRAWER CASH RECONCILIATION:");
            sb.AppendLine($"{"OPENING FLOAT (LOCKED):",-24} R {recon.OpeningFloat,14:F2}");
            sb.AppendLine($"{$"+ WASH CASH ({recon.WashOnlyCashCount}):",-24} R {recon.WashOnlyCashTotal,14:F2}");
            sb.AppendLine($"{$"+ DIESEL CASH ({recon.DieselCashCount}):",-24} R {recon.DieselCashTotal,14:F2}");
            if (recon.CashTenderedTotal > 0)
            {
                // The tendered and change lines only explain the cash figures. They appear only
                // when some cash was tendered.
                sb.AppendLine($"{"  (CASH TENDERED):",-24} R {recon.CashTenderedTotal,14:F2}");
                sb.AppendLine($"{"  (CHANGE GIVEN):",-24} R {recon.CashChangeTotal,14:F2}");
            }
            sb.AppendLine($"{"- SAFE CASH DROPS:",-24} R {recon.CashDropsToDropSafe,14:F2}");
            sb.AppendLine(Divider('-'));
            // Expected cash, counted cash, net to bank and variance are all printed as stored in
            // recon.
            sb.AppendLine($"{"EXPECTED IN DRAWER:",-24} R {recon.ExpectedCashInDrawer,14:F2}");
            sb.AppendLine($"{"ACTUAL COUNTED CASH:",-24} R {recon.ActualCountedCash,14:F2}");
            sb.AppendLine($"{"NET CASH TO BANK:",-24} R {recon.NetCashToBank,14:F2}");
            sb.AppendLine($"{"CASH VARIANCE:",-24} R {recon.CashVariance,14:F2}");
            sb.AppendLine(Divider('-'));

            sb.AppendLine("4. SPEEDPOINT CARD RECONCILIATION:");
            // The expected card total is the same CardSalesTotal shown in the settlement
            // breakdown.
            sb.AppendLine($"{"EXPECTED CARD TOTAL:",-24} R {recon.CardSalesTotal,14:F2}");
            sb.AppendLine($"{"ACTUAL CARD BATCH:",-24} R {recon.ActualCountedCard,14:F2}");
            sb.AppendLine($"{"CARD VARIANCE:",-24} R {recon.CardVariance,14:F2}");
            sb.AppendLine(Divider('='));

            // RECONCILED FORECOURT DIPS VS PUMP METERS
            if (recon.TankReadings != null && recon.TankReadings.Count > 0)
            {
                // Section 5, including pump totalizers and the 3-way check, prints only when there
                // is at least one tank reading. Pump readings alone print nothing.
                sb.AppendLine("5. FORECOURT FUEL DIPS & PUMP AUDIT:");
                foreach (var t in recon.TankReadings)
                {
                    sb.AppendLine($"TANK {t.TankNo}: {t.TankName} ({t.FuelType})");
                    sb.AppendLine($"  {"OPENING DIP:",-20} {t.OpeningDip,16:F2} L");
                    // The intake line appears only when purchases are above zero.
                    if (t.Purchases > 0) sb.AppendLine($"  {"+ PURCHASES (INTAKE):",-20} {t.Purchases,16:F2} L");
                    sb.AppendLine($"  {"- METER DISPENSED:",-20} {t.TotalDispensed,16:F2} L");
                    sb.AppendLine($"  {"EXPECTED CLOSING:",-20} {t.ExpectedClosingDip,16:F2} L");
                    sb.AppendLine($"  {"ACTUAL CLOSING DIP:",-20} {t.ClosingDip,16:F2} L");
                    sb.AppendLine($"  {"DIP VARIANCE:",-20} {t.VarianceLiters,16:F2} L");
                }
                if (recon.PumpReadings != null && recon.PumpReadings.Count > 0)
                {
                    sb.AppendLine(Divider('-'));
                    sb.AppendLine("PUMP TOTALIZERS (LITERS):");
                    foreach (var p in recon.PumpReadings)
                    {
                        sb.AppendLine($"PUMP {p.PumpNo} ({p.PumpName}):");
                        sb.AppendLine($"  Open: {p.OpeningMeter:N0}  Close: {p.ClosingMeter:N0}");
                        sb.AppendLine($"  Dispensed: {p.TotalDispensed:F2} L");
                    }
                }
                sb.AppendLine(Divider('-'));
                
                // 3-WAY DIESEL RECONCILIATION AUDIT!
                decimal totalPumpMeters = recon.PumpReadings?.Sum(p => p.TotalDispensed) ?? 0m;
                decimal totalInvoiced = recon.DieselLitersTotal;
                decimal diffPumpVsInvoice = totalPumpMeters - totalInvoiced;

                sb.AppendLine("3-WAY DIESEL RECONCILIATION:");
                sb.AppendLine($"{"PUMP METERS TOTAL:",-24} {totalPumpMeters,14:F2} L");
                sb.AppendLine($"{"INVOICED FUEL ORDERS:",-24} {totalInvoiced,14:F2} L");
                sb.AppendLine($"{"METER VS INVOICED DIFF:",-24} {diffPumpVsInvoice,14:F2} L");
                sb.AppendLine(Divider('='));
            }

            if (!string.IsNullOrWhiteSpace(recon.Notes))
            {
                // The notes are printed on one line and are not wrapped to LineWidth.
                sb.AppendLine($"NOTES: {recon.Notes}");
                sb.AppendLine(Divider('-'));
            }

            sb.AppendLine();
            sb.AppendLine("CASHIER SIGN   : __________________________");
            sb.AppendLine();
            sb.AppendLine("SUPERVISOR SIGN: __________________________");
            sb.AppendLine(Divider('='));

            return sb.ToString();
        }

        /// <summary>
        /// Generates a structured 42-character monospace office Gate Exit checkout pass text block.
        /// </summary>
        public static string GenerateGateExitPass(CompanyInfo company, WashbayDepot depot, string vehicleReg, DateTime validUntil)
        {
            // Produces the block the three slips append. StripGateExitClearanceBlock finds it
            // through the star divider and the title, and falls back to the "Scan QR code" text,
            // so those lines must keep their wording.
            var sb = new StringBuilder();
            sb.AppendLine(Divider('*'));
            sb.AppendLine(Center($"*** {company.CompanyName.ToUpperInvariant()} ***"));
            sb.AppendLine(Center("*** GATE EXIT CLEARANCE ***"));
            sb.AppendLine(Divider('*'));
            sb.AppendLine();
            sb.AppendLine(Center("┌──────────────────────────────┐"));
            // Padding the reg to 16 keeps this row as wide as the box borders above and below. A
            // longer reg makes the row wider than the borders.
            sb.AppendLine(Center($"│  VEHICLE: {vehicleReg.PadRight(16)}   │"));
            sb.AppendLine(Center("└──────────────────────────────┘"));
            sb.AppendLine();
            // Only the hour and minute are printed, so a pass valid into the next day does not
            // show the date.
            sb.AppendLine(Center($">>> VALID TO EXIT UNTIL: {validUntil:HH:mm} <<<"));
            // The grace minutes are read from the depot and only shown here. The expiry time is
            // computed by the caller.
            sb.AppendLine(Center($"({depot.GateClearanceGraceMins} MINUTE CLEARANCE GRACE)"));
            sb.AppendLine();
            sb.AppendLine(Center("GUARD INSTRUCTION:"));
            sb.AppendLine(Center("Verify reg & time before expiry."));
            sb.AppendLine(Center("Scan QR code & drop slip in guard box."));
            sb.AppendLine(Divider('*'));
            return sb.ToString();
        }

        /// <summary>
        /// Generates QR code PNG image bytes for thermal QR banners.
        /// </summary>
        public static byte[] GenerateQrCodeBytes(string payload)
        {
            // Error correction level Q lets a QR code be read with about a quarter of it damaged.
            // The argument 5 to GetGraphic sets the pixel size of each module. The using
            // declarations dispose the generator and data when the method returns, after the PNG
            // bytes have been produced.
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new QRCoder.PngByteQRCode(qrCodeData);
            return qrCode.GetGraphic(5);
        }
    }
}
