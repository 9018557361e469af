/*
 * Rebuilds the tax-invoice slip of a completed washbay order from stored data and sends it to the
 * thermal printer again. A single query finds the order by number, or by invoice number when the
 * number is zero or negative, and joins the debtor, payment and authorization rows. Each slip
 * field then falls back through invoice, payment and authorization columns to fixed defaults.
 * Further queries keyed by the resolved order number supply wash type names, trailer registrations
 * and, for account sales, the debtor's print-price flag. The returned result repeats the amounts,
 * copy labels and slip text, and reports whether the spooler print succeeded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Throws InvalidOperationException when no order matches; otherwise it always returns
        /// Success true, whether or not printing worked.
        /// </summary>
        public async Task<CompleteWashOrderResult> ReprintWashOrderSlipAsync(int orderNo, string? invoiceNo = null)
        {
            using var conn = CreateConnection();
            await EnsureWashbayAuthorizedSchemaAsync(conn);

            // A null invoice becomes empty, which the WHERE clause treats as no invoice search.
            var queryInvoice = (invoiceNo ?? string.Empty).Trim();
            // A positive order number decides the match. Otherwise the trimmed invoice is compared
            // with both CINVNO and the payment invoice. ORDER BY DESC with LIMIT 1 keeps the
            // highest order number when several rows match, or when the joins repeat one order
            // across several payment or authorization rows.
            var orderRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT 
                w.*,
                s.CRNAME AS DebtorName,
                p.invoiceno AS PayInvoiceNo,
                p.receiptno AS PayReceiptNo,
                p.payment_type AS PayMethod,
                p.amount_excl AS PayExcl,
                p.vat_amount AS PayVat,
                p.amount_incl AS PayIncl,
                p.tendered_amount AS PayTendered,
                p.change_amount AS PayChange,
                p.card_last4 AS PayCardLast4,
                p.captured_by AS PayCapturedBy,
                wa.id AS AuthJobId,
                wa.bayno AS AuthBayNo,
                wa.is_non_order AS AuthIsNonOrder,
                wa.washtypes_names AS AuthWashNames,
                wa.attendant AS AuthAttendant,
                wa.completedattendant AS AuthCompAttendant,
                wa.drivername AS AuthDriverName
            FROM washbaytrans w
            LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(w.SUBCODE)
            LEFT JOIN truckstop_shift_payments p ON p.orderno = w.ORDERNO AND p.system_module = 'WASHBAY'
            LEFT JOIN washbayauthorized wa ON wa.washorder = w.ORDERNO
            WHERE (@OrderNo > 0 AND w.ORDERNO = @OrderNo)
               OR (@OrderNo <= 0 AND @InvoiceNo != '' AND (TRIM(w.CINVNO) = @InvoiceNo OR TRIM(p.invoiceno) = @InvoiceNo))
            ORDER BY w.ORDERNO DESC
            LIMIT 1;",
            new { OrderNo = orderNo, InvoiceNo = queryInvoice });

            // Null also when orderNo is zero or negative and the invoice is blank.
            if (orderRow == null)
            {
                throw new InvalidOperationException("Completed washbay order slip was not found.");
            }

            int resolvedOrderNo = Convert.ToInt32(orderRow.ORDERNO);
            // Order 42 with neither CINVNO nor a payment invoice resolves to "INV-42".
            string resolvedInvoiceNo = Convert.ToString(orderRow.CINVNO ?? orderRow.PayInvoiceNo ?? $"INV-{resolvedOrderNo}").Trim();
            string resolvedReceiptNo = Convert.ToString(orderRow.PayReceiptNo ?? "").Trim();
            // A missing payment row or any type other than CASH or CARD ends up as ACCOUNT.
            string paymentMethod = Convert.ToString(orderRow.PayMethod ?? "ACCOUNT").Trim().ToUpperInvariant();
            if (paymentMethod != "CASH" && paymentMethod != "CARD")
            {
                paymentMethod = "ACCOUNT";
            }

            // Invoice columns win over payment columns, then the order AMOUNT, then DEPOTPRICE,
            // then zero.
            decimal amountExcl = Convert.ToDecimal(orderRow.CINVEXCL ?? orderRow.PayExcl ?? orderRow.AMOUNT ?? orderRow.DEPOTPRICE ?? 0.0m);
            // VAT is only computed when both stored values are null. For example, excl 86.96 gives
            // 13.044, which rounds to 13.04; a midpoint such as 0.125 rounds to 0.13.
            decimal vatAmount = Convert.ToDecimal(orderRow.CINVVAT ?? orderRow.PayVat ?? Math.Round(amountExcl * 0.15m, 2, MidpointRounding.AwayFromZero));
            // When neither total is stored, excl 86.96 plus VAT 13.04 gives 100.00.
            decimal amountIncl = Convert.ToDecimal(orderRow.CINVINCL ?? orderRow.PayIncl ?? (amountExcl + vatAmount));
            // Without a payment row, cash or card is assumed fully tendered (100.00 tendered,
            // change 0), while account shows 0.
            decimal tenderedAmount = Convert.ToDecimal(orderRow.PayTendered ?? (paymentMethod == "ACCOUNT" ? 0.0m : amountIncl));
            decimal changeGiven = Convert.ToDecimal(orderRow.PayChange ?? 0.0m);
            string cardLast4 = Convert.ToString(orderRow.PayCardLast4 ?? "").Trim();

            // A missing SUBCODE becomes "999999", and the debtor name falls back to the code.
            string subCode = Convert.ToString(orderRow.SUBCODE ?? "999999").Trim();
            string subName = Convert.ToString(orderRow.DebtorName ?? subCode).Trim();
            string horseRegNo = Convert.ToString(orderRow.HORSEREGNO ?? "").Trim();
            string fleetNo = Convert.ToString(orderRow.FLEETNO ?? "").Trim();
            string driverName = Convert.ToString(orderRow.DRIVER ?? orderRow.AuthDriverName ?? "").Trim();
            string docket = Convert.ToString(orderRow.DOCKET ?? "").Trim();

            // Defaults to bay 1 when there is no authorization row.
            int bayNo = orderRow.AuthBayNo != null ? Convert.ToInt32(orderRow.AuthBayNo) : 1;
            // The completing attendant comes first, then the authorizing attendant, then whoever
            // captured the payment.
            string attendantName = Convert.ToString(orderRow.AuthCompAttendant ?? orderRow.AuthAttendant ?? orderRow.PayCapturedBy ?? "Washbay").Trim();
            // MANUALTRAN takes precedence over the authorization flag, and only "Y" in any case
            // gives true.
            bool isNonOrder = string.Equals(Convert.ToString(orderRow.MANUALTRAN ?? orderRow.AuthIsNonOrder ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);

            string wtNames = Convert.ToString(orderRow.AuthWashNames ?? "").Trim();
            // Names stored on the authorization row are used as they are; the lookup runs only
            // when they are blank.
            if (string.IsNullOrWhiteSpace(wtNames))
            {
                // Wash types with no washtypes row print as "Wash Type #" plus their number.
                var washTypeRows = await conn.QueryAsync<string>(@"
                SELECT COALESCE(wt.`NAME`, CONCAT('Wash Type #', wot.WASHTYPE))
                FROM washordertypes wot
                LEFT JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                WHERE wot.ORDERNO = @OrderNo;", new { OrderNo = resolvedOrderNo });
                var washTypesList = new List<string>(washTypeRows);
                // Names are trimmed and duplicates removed. No rows at all gives "Standard Truck
                // Wash".
                wtNames = washTypesList.Count > 0 ? string.Join(", ", washTypesList.Select(s => s.Trim()).Distinct()) : "Standard Truck Wash";
            }

            // Blank registrations are dropped, and the rest keep trailer position order.
            var trailerRows = await conn.QueryAsync<string>(@"
            SELECT TRIM(TRAILERREGNO)
            FROM washbaytrailers
            WHERE WASHBAYORDER = @OrderNo AND TRIM(COALESCE(TRAILERREGNO, '')) != ''
            ORDER BY TRAILERPOS ASC;", new { OrderNo = resolvedOrderNo });
            var trailerRegNos = new List<string>(trailerRows);

            // JobId falls back to the order number. Without a docket, non-order 42 gets "WB-42"
            // and an ordered job gets "ORD-42".
            var job = new WashbayJob
            {
                JobId = orderRow.AuthJobId != null ? Convert.ToInt32(orderRow.AuthJobId) : resolvedOrderNo,
                OrderNo = resolvedOrderNo,
                DocketNumber = !string.IsNullOrWhiteSpace(docket) ? docket : (isNonOrder ? $"WB-{resolvedOrderNo}" : $"ORD-{resolvedOrderNo}"),
                VehicleReg = horseRegNo,
                FleetNo = fleetNo,
                TrailerRegNos = trailerRegNos,
                SubCode = subCode,
                TransporterName = subName,
                IsNonOrder = isNonOrder,
                ServiceTypeName = wtNames,
                Price = amountExcl,
                BayNumber = bayNo,
                Status = "COMPLETED",
                AttendantName = attendantName,
                DriverName = driverName,
                InvoiceNo = resolvedInvoiceNo,
                ReceiptNo = resolvedReceiptNo,
                PaymentMethod = paymentMethod,
                AmountTendered = tenderedAmount,
                ChangeGiven = changeGiven,
                CardLast4Digits = cardLast4,
                InvoiceCompleted = true
            };

            // Cash and card slips always show prices. An account slip shows them only when the
            // debtor's flag is "Y"; a missing debtor row yields null, so prices are hidden.
            bool printPricesOnSlip = true;
            if (paymentMethod == "ACCOUNT")
            {
                var priceFlag = await conn.ExecuteScalarAsync<string>(@"
                SELECT COALESCE(fuelmanprintslipprice, 'N')
                FROM subgeneralinfo
                WHERE TRIM(CRNUMBER) = @SubCode
                LIMIT 1;", new { SubCode = subCode });
                printPricesOnSlip = string.Equals(priceFlag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
            }

            var company = await GetCompanyInfoAsync();
            var depot = await GetDepotSettingsAsync(_settings.DepotCode);
            DateTime now = DateTime.Now;
            // Expiry counts from the reprint time, not the original completion. A grace setting of
            // zero or less uses 20 minutes, so a reprint at 10:00 expires at 10:20.
            DateTime gateClearanceExpiry = now.AddMinutes(depot.GateClearanceGraceMins > 0 ? depot.GateClearanceGraceMins : 20);

            string slipText = Core.Engines.ThermalSlipGenerator.GenerateWashbayTaxInvoice(
                company,
                depot,
                job,
                resolvedInvoiceNo,
                amountExcl,
                vatAmount,
                amountIncl,
                paymentMethod,
                gateClearanceExpiry,
                printPricesOnSlip,
                false);

            // At least one copy is printed, and the labels are normalized to that count.
            int slipCopies = depot.SlipPrintCount > 0 ? depot.SlipPrintCount : 1;
            var copyLabels = WashbayDepot.NormalizeSlipCopyLabels(depot.SlipCopyLabels, slipCopies);

            // The print outcome is only reported in the result and does not stop the method.
            bool autoPrinted = await Core.Engines.ThermalPrinterService.PrintSlipDirectlyAsync(
                slipText,
                company.LogoBytes,
                copyLabels,
                slipCopies,
                null,
                "Reprint Washbay Slip " + resolvedInvoiceNo);

            return new CompleteWashOrderResult
            {
                Success = true,
                Message = $"Reprinted Washbay Slip {resolvedInvoiceNo} (Order #{resolvedOrderNo}).",
                OrderNo = resolvedOrderNo,
                InvoiceNo = resolvedInvoiceNo,
                ReceiptNo = resolvedReceiptNo,
                PaymentMethod = paymentMethod,
                AmountExcl = amountExcl,
                VatAmount = vatAmount,
                AmountIncl = amountIncl,
                AmountTendered = tenderedAmount,
                ChangeGiven = changeGiven,
                CardLast4Digits = cardLast4,
                SlipPrintCount = slipCopies,
                SlipCopyLabels = copyLabels,
                CompanyLogoDataUrl = company.LogoDataUrl,
                AutoPrintedToSpooler = autoPrinted,
                ThermalSlipText = slipText
            };
        }
    }
}
