/*
 * Implements offline washbay and yard work against the local SQLite store. Most tables keep the
 * full model as serialized JSON in json_data, with only a few columns of their own; readers
 * deserialize that JSON. Completing a wash validates the driver and payment and works out VAT. It
 * allocates temporary invoice and receipt numbers, updates the queue and order rows, records a
 * depot payment, builds and prints a thermal slip, saves a history row and, if asked, enqueues an
 * outbox item, with every write inside one transaction. The history row is what the listing and
 * reprint methods later read. Cancelling a wash and checking in a yard vehicle write directly,
 * with no transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class LocalSqliteRepository
    {
        /// <summary>
        /// Completes a Washbay job offline, generating temp invoice/receipt on the terminal device and
        /// issuing a thermal slip purely on localhost without wrapping any gate entry or yard clearance blocks.
        /// </summary>
        public async Task<CompleteWashOrderResult> CompleteWashOrderOfflineAsync(
            CompleteWashOrderRequest request,
            bool enqueueOutbox = true)
        {
            // The driver name is checked before any connection is opened, so a missing name fails
            // without touching the database.
            if (string.IsNullOrWhiteSpace(request.DriverName))
            {
                throw new InvalidOperationException("Driver Name is required to complete the wash order.");
            }

            using var conn = await _sqliteDb.OpenConnectionAsync();

            // 1. Fetch queued job
            var entity = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT job_id AS JobId, order_no AS OrderNo, json_data AS JsonData
            FROM local_wash_queue
            WHERE (job_id = @JobId AND @JobId > 0) OR (order_no = @OrderNo AND @OrderNo != 0)
            LIMIT 1;", new { request.JobId, request.OrderNo });

            // The lookup above matches on JobId only when it is positive and on OrderNo only when
            // it is nonzero, so a request with both set to 0 finds no row and throws here.
            if (entity == null)
                throw new InvalidOperationException("Washbay authorization record was not found in local queue.");

            // The queue row's JSON holds the whole job, and the null-forgiving operator assumes it
            // always deserializes to an object.
            var job = JsonSerializer.Deserialize<WashbayJob>((string)entity.JsonData, _jsonOpts)!;
            // A repeat completion throws here, before any document number is allocated or any row
            // is written.
            if (string.Equals(job.Status, "COMPLETED", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Wash order has already been completed.");
            // A null SubCode falls back to "999999", and the value is trimmed before both the
            // own-account test and the debtor lookup.
            string subCode = (job.SubCode ?? "999999").Trim();
            // A blank code, "999999", "0" or "CASH" in any case counts as own-account. For
            // example, " cash " trims to "cash", so isOwn is true and the invoice prefix becomes
            // "OWB" instead of "WB".
            bool isOwn = string.IsNullOrWhiteSpace(subCode) || subCode == "999999" || subCode == "0" || string.Equals(subCode, "CASH", StringComparison.OrdinalIgnoreCase);

            // 2. Financial Calculations
            decimal amountExcl = job.Price;
            // VAT is a flat 15%, rounded to cents with midpoints away from zero. For example, a
            // price of 100.10 gives 15.015, which rounds to 15.02.
            decimal vatAmount = Math.Round(amountExcl * 0.15m, 2, MidpointRounding.AwayFromZero);
            // The total is the plain sum, so excl plus VAT always equals incl exactly; 100.10 +
            // 15.02 = 115.12.
            decimal amountIncl = amountExcl + vatAmount;

            string paymentMethod = (request.PaymentMethod ?? "ACCOUNT").Trim().ToUpperInvariant();
            // Any other value, including an empty or null method, is treated as ACCOUNT.
            if (paymentMethod != "CASH" && paymentMethod != "CARD")
            {
                paymentMethod = "ACCOUNT";
            }

            // For ACCOUNT, both the tendered amount and the change stay at zero.
            decimal tenderedAmount = 0m;
            decimal changeGiven = 0m;
            string cardLast4 = (request.CardLast4Digits ?? string.Empty).Trim();

            if (paymentMethod == "CASH" || paymentMethod == "CARD")
            {
                // AmountTendered is used when it is positive, otherwise CardPaymentAmount. A card
                // sale with neither amount set therefore gives 0 and fails the check below.
                tenderedAmount = Math.Round(request.AmountTendered > 0 ? request.AmountTendered : request.CardPaymentAmount, 2, MidpointRounding.AwayFromZero);
                // With a total of 115.12, tendering 100.00 throws, while tendering 120.00 passes
                // and gives 4.88 change.
                if (tenderedAmount < amountIncl)
                {
                    throw new InvalidOperationException($"Amount paid (R {tenderedAmount:F2}) cannot be less than the invoice total (R {amountIncl:F2}).");
                }
                changeGiven = Math.Max(0m, tenderedAmount - amountIncl);
            }

            // Generate Temp document numbers on localhost
            string tempInvoiceNo = await AllocateTempDocumentNoAsync(conn, isOwn ? "OWB" : "WB", _cloudSettings.DepotCode);
            // Only cash and card sales get a receipt number; account sales carry an empty string.
            string tempReceiptNo = (paymentMethod == "CASH" || paymentMethod == "CARD") ? await AllocateTempDocumentNoAsync(conn, "DR", _cloudSettings.DepotCode) : string.Empty;

            // 3. Update job in local queue
            job.DriverName = request.DriverName.Trim();
            // The attendant is overwritten only when the request supplies one, so an attendant
            // already on the job is otherwise kept.
            if (!string.IsNullOrWhiteSpace(request.AttendantName)) job.AttendantName = request.AttendantName.Trim();
            job.InvoiceNo = tempInvoiceNo;
            job.ReceiptNo = tempReceiptNo;
            job.PaymentMethod = paymentMethod;
            job.AmountTendered = tenderedAmount;
            job.ChangeGiven = changeGiven;
            job.CardLast4Digits = cardLast4;
            job.Status = "COMPLETED";
            job.CompletedAt = DateTime.Now;

            // One formatted timestamp serves every updated_at and history write below, so all the
            // rows carry the same time.
            string nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Every write from here to the outbox item shares one transaction, which the using
            // rolls back on any failure before the commit, so the job stays queued for another try.
            // Commands on this connection join it without being handed it.
            using var tx = await conn.BeginTransactionAsync();
            // The job's JSON is rewritten with status COMPLETED, which is what the repeat check
            // above reads on a later call. The update is keyed by the job id taken from the JSON,
            // not by the request.
            await conn.ExecuteAsync(@"
            UPDATE local_wash_queue
            SET status = 'COMPLETED', completed = 'Y', temp_invoice_no = @TempInv, json_data = @Json, updated_at = @Now
            WHERE job_id = @JobId;",
                new { JobId = job.JobId, TempInv = tempInvoiceNo, Json = JsonSerializer.Serialize(job, _jsonOpts), Now = nowStr });

            // 4. Update wash order
            await conn.ExecuteAsync(@"
            UPDATE local_wash_orders
            SET busy_wash = 'N', cinvoiced = 'Y', temp_invoice_no = @TempInv, updated_at = @Now
            WHERE order_no = @OrderNo;",
                new { OrderNo = job.OrderNo, TempInv = tempInvoiceNo, Now = nowStr });

            // 5. Insert local depot payment
            var payment = new WashbayDepotPayment
            {
                DepotCode = _cloudSettings.DepotCode,
                SystemModule = "WASHBAY",
                OrderNo = job.OrderNo,
                InvoiceNo = tempInvoiceNo,
                ReceiptNo = tempReceiptNo,
                SubCode = subCode,
                SubName = job.TransporterName ?? "Walk-In",
                HorseRegNo = job.VehicleReg,
                DriverName = job.DriverName,
                PaymentType = paymentMethod,
                AmountExcl = amountExcl,
                VatAmount = vatAmount,
                AmountIncl = amountIncl,
                PaidAmount = paymentMethod == "ACCOUNT" ? 0m : amountIncl,
                TenderedAmount = tenderedAmount,
                ChangeAmount = changeGiven,
                CardLast4 = cardLast4,
                CapturedBy = job.AttendantName,
                CapturedAt = DateTime.Now,
                CashedUp = "N"
            };

            // Only a few payment fields get their own columns, and the full record goes into
            // json_data. There, PaidAmount is 0 for ACCOUNT and the full incl amount for cash or
            // card. amount_incl is bound as a double.
            await conn.ExecuteAsync(@"
            INSERT INTO local_depot_payments (
                depotcode, system_module, order_no, invoice_no, payment_type,
                amount_incl, cashed_up, json_data, captured_at
            ) VALUES (
                @Depot, 'WASHBAY', @OrderNo, @InvNo, @PayType,
                @Incl, 'N', @Json, @Now
            );",
                new
                {
                    Depot = _cloudSettings.DepotCode,
                    OrderNo = job.OrderNo,
                    InvNo = tempInvoiceNo,
                    PayType = paymentMethod,
                    Incl = (double)amountIncl,
                    Json = JsonSerializer.Serialize(payment, _jsonOpts),
                    Now = nowStr
                });

            // 6. Generate local thermal slip text
            var company = await GetCompanyInfoAsync();
            var depot = await GetDepotSettingsAsync();
            var debtors = await GetDebtorsAsync();
            // The debtor is matched by trimmed SubCode, ignoring case, against the same trimmed
            // subCode used on the payment.
            var selectedDebtor = debtors.FirstOrDefault(d => string.Equals(d.SubCode.Trim(), subCode, StringComparison.OrdinalIgnoreCase));

            // Cash and card slips always carry the receipt block. Account slips carry it only when
            // the matched debtor has PrintSlipPrice set, and not at all when no debtor matches.
            bool includeReceiptBlock = paymentMethod != "ACCOUNT" || (selectedDebtor?.PrintSlipPrice ?? false);
            var now = DateTime.Now;
            // The grace period falls back to 20 minutes when it is not positive. For example, a
            // setting of 0 at 10:00 gives an expiry of 10:20.
            var expiry = now.AddMinutes(depot.GateClearanceGraceMins > 0 ? depot.GateClearanceGraceMins : 20);

            string slipText = ThermalSlipGenerator.GenerateWashbayTaxInvoice(
                company, depot, job, tempInvoiceNo, amountExcl, vatAmount, amountIncl,
                paymentMethod, expiry, includeReceiptBlock, false
            );

            // A slip count of zero or less is treated as a single copy.
            int slipCopies = depot.SlipPrintCount > 0 ? depot.SlipPrintCount : 1;
            var copyLabels = WashbayDepot.NormalizeSlipCopyLabels(depot.SlipCopyLabels, slipCopies);

            // The slip is sent to the printer before the commit, and whether it reached the
            // spooler is reported in AutoPrintedToSpooler.
            bool autoPrinted = await ThermalPrinterService.PrintSlipDirectlyAsync(
                slipText, company.LogoBytes, copyLabels, slipCopies, null, "Offline Washbay Slip " + tempInvoiceNo);

            // The result is serialized into the history row below, so a reprint returns these same
            // figures and slip text.
            var result = new CompleteWashOrderResult
            {
                Success = true,
                Message = $"Offline Wash Order #{job.OrderNo} completed under temp slip {tempInvoiceNo} (queued for live sync).",
                OrderNo = job.OrderNo,
                InvoiceNo = tempInvoiceNo,
                ReceiptNo = tempReceiptNo,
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

            // The summary holds the fields the listing method searches on: invoice, registration,
            // transporter name, driver and order number.
            var summary = new CompletedWashSlipSummary
            {
                OrderNo = job.OrderNo,
                InvoiceNo = tempInvoiceNo,
                ReceiptNo = tempReceiptNo,
                CompletedAt = DateTime.Now,
                HorseRegNo = job.VehicleReg,
                FleetNo = job.FleetNo,
                DriverName = job.DriverName,
                SubCode = subCode,
                SubName = job.TransporterName ?? "Walk-In",
                WashTypesSummary = job.ServiceTypeName,
                PaymentMethod = paymentMethod,
                AmountExcl = amountExcl,
                VatAmount = vatAmount,
                AmountIncl = amountIncl,
                BayNumber = job.BayNumber,
                AttendantName = job.AttendantName,
                IsNonOrder = job.IsNonOrder
            };

            // The summary JSON feeds the listing and the result JSON feeds the reprint, and both
            // are written within the open transaction.
            await conn.ExecuteAsync(@"
            INSERT OR REPLACE INTO local_completed_wash_slips (
                order_no, invoice_no, horse_reg, subname, completed_at, summary_json, slip_result_json
            ) VALUES (
                @OrderNo, @InvNo, @HorseReg, @SubName, @Now, @SummaryJson, @ResultJson
            );",
                new
                {
                    OrderNo = job.OrderNo,
                    InvNo = tempInvoiceNo,
                    HorseReg = job.VehicleReg,
                    SubName = summary.SubName,
                    Now = nowStr,
                    SummaryJson = JsonSerializer.Serialize(summary, _jsonOpts),
                    ResultJson = JsonSerializer.Serialize(result, _jsonOpts)
                });

            if (enqueueOutbox)
            {
                // The request's OrderNo is set from the job, so the outbox payload carries the
                // order number even when the job was found by JobId alone.
                request.OrderNo = job.OrderNo;
                await EnqueueOutboxItemInternalAsync(conn, "WASHBAY", "WASH_COMPLETE", job.OrderNo, tempInvoiceNo, request);
            }
            // Until this commit, none of the writes above are saved; an exception before it leaves
            // the job still queued.
            await tx.CommitAsync();

            return result;
        }

        /// <summary>
        /// Cancels a queued wash authorization and clears the order's busy_wash flag offline.
        /// </summary>
        public async Task CancelWashAuthorizationOfflineAsync(CancelWashAuthRequest request, bool enqueueOutbox = true)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();

            // The delete uses the same JobId/OrderNo matching rule as completion and does not look
            // at the job's status.
            await conn.ExecuteAsync("DELETE FROM local_wash_queue WHERE (job_id = @JobId AND @JobId > 0) OR (order_no = @OrderNo AND @OrderNo != 0);", new { request.JobId, request.OrderNo });
            // The busy flag is cleared by the request's OrderNo only, so a request that identifies
            // the job by JobId alone with OrderNo 0 updates no order row.
            await conn.ExecuteAsync("UPDATE local_wash_orders SET busy_wash = 'N' WHERE order_no = @OrderNo;", new { request.OrderNo });

            if (enqueueOutbox)
            {
                // The outbox item is keyed by the request's order number and carries no document
                // number.
                await EnqueueOutboxItemInternalAsync(conn, "WASHBAY", "WASH_CANCEL", request.OrderNo, null, request);
            }
        }

        /// <summary>
        /// Lists completed Washbay slips from local history.
        /// </summary>
        public async Task<List<CompletedWashSlipSummary>> GetCompletedWashbaySlipsOfflineAsync(string? search = null, int limit = 50)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            // At most the 100 newest rows are read before filtering, so older matches are never
            // returned, even when limit is larger than 100.
            var rows = await conn.QueryAsync<string>(@"
            SELECT summary_json
            FROM local_completed_wash_slips
            ORDER BY completed_at DESC
            LIMIT 100;");

            // An empty or whitespace search turns the filter off, so every row read is kept.
            string filter = (search ?? string.Empty).Trim();
            var list = new List<CompletedWashSlipSummary>();
            foreach (var row in rows)
            {
                var summary = JsonSerializer.Deserialize<CompletedWashSlipSummary>(row, _jsonOpts);
                if (summary == null) continue;

                // A row is kept when the filter is a case-insensitive substring of the invoice,
                // registration, transporter name or driver, or equals the order number exactly.
                // For example, "123" matches order 123 through the order number but not order
                // 1234.
                if (!string.IsNullOrWhiteSpace(filter) &&
                    !summary.InvoiceNo.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                    !summary.HorseRegNo.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                    !summary.SubName.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                    !summary.DriverName.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                    summary.OrderNo.ToString() != filter)
                {
                    continue;
                }
                list.Add(summary);
            }

            // The limit is applied after filtering, to the newest-first order of the rows read.
            return list.Take(limit).ToList();
        }

        /// <summary>
        /// Reprints a completed Washbay slip from local SQLite.
        /// </summary>
        public async Task<CompleteWashOrderResult?> ReprintWashOrderSlipOfflineAsync(int orderNo, string? invoiceNo = null)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            // The lookup matches by order number when it is nonzero, or by trimmed invoice number
            // when that is not empty.
            var jsonStr = await conn.ExecuteScalarAsync<string?>(@"
            SELECT slip_result_json
            FROM local_completed_wash_slips
            WHERE (order_no = @OrderNo AND @OrderNo != 0) OR (@InvNo <> '' AND invoice_no = @InvNo)
            LIMIT 1;", new { OrderNo = orderNo, InvNo = (invoiceNo ?? string.Empty).Trim() });

            // Without a history row, null is returned and nothing is printed.
            if (string.IsNullOrWhiteSpace(jsonStr)) return null;

            var res = JsonSerializer.Deserialize<CompleteWashOrderResult>(jsonStr, _jsonOpts);
            // The stored slip text has its gate exit clearance block stripped before printing. The
            // stored copy labels and count are reused, and the updated result is not saved back.
            if (res != null && !string.IsNullOrWhiteSpace(res.ThermalSlipText))
            {
                res.ThermalSlipText = ThermalSlipGenerator.StripGateExitClearanceBlock(res.ThermalSlipText);
                var company = await GetCompanyInfoAsync();
                res.AutoPrintedToSpooler = await ThermalPrinterService.PrintSlipDirectlyAsync(
                    res.ThermalSlipText, company.LogoBytes, res.SlipCopyLabels, res.SlipPrintCount, null, "Reprint Washbay Slip " + res.InvoiceNo);
            }
            return res;
        }

        /// <summary>
        /// Retrieves yard visits ordered from most recent to oldest.
        /// </summary>
        public async Task<List<YardVisit>> GetYardVisitsAsync()
        {
            // Seed data is ensured before reading, so the first call on an empty store returns the
            // seeded visits.
            await EnsureSeedShopAndYardAsync();
            using var conn = await _sqliteDb.OpenConnectionAsync();
            // Visits come back newest first by their auto-assigned id.
            var dbRows = await conn.QueryAsync<dynamic>("SELECT visit_id AS VisitId, json_data AS JsonData FROM local_yard_visits ORDER BY visit_id DESC;");
            var list = new List<YardVisit>();
            foreach (var r in dbRows)
            {
                var v = JsonSerializer.Deserialize<YardVisit>((string)r.JsonData, _jsonOpts);
                if (v != null)
                {
                    // The id from the column overrides whatever VisitId the JSON holds.
                    v.VisitId = (int)r.VisitId;
                    list.Add(v);
                }
            }
            return list;
        }

        /// <summary>
        /// Checks in a vehicle into the yard offline, creating a pending outbox item.
        /// </summary>
        public async Task<YardVisit> CheckInVehicleAsync(
            string vehicleReg,
            string driverName,
            string transporterName,
            VisitPurpose purpose,
            string breakdownTargetReg,
            string breakdownNature,
            bool enqueueOutbox = true)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            // Registrations are trimmed and upper-cased. Null names fall back to defaults, while
            // whitespace-only names trim to empty strings.
            var visit = new YardVisit
            {
                VehicleReg = vehicleReg.Trim().ToUpperInvariant(),
                DriverName = driverName?.Trim() ?? "Driver",
                TransporterName = transporterName?.Trim() ?? "General Transporter",
                Purpose = purpose,
                ArrivalTime = DateTime.Now,
                BreakdownTargetReg = breakdownTargetReg?.Trim().ToUpperInvariant() ?? "",
                BreakdownNature = breakdownNature?.Trim() ?? ""
            };

            // The insert and last_insert_rowid run as one command, returning the new visit id. The
            // visit starts uncleared with an empty receipt number.
            int visitId = await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO local_yard_visits (vehicle_reg, is_cleared, receipt_number, json_data, arrival_time)
            VALUES (@Reg, 0, '', @Json, @Arr);
            SELECT last_insert_rowid();",
                new
                {
                    Reg = visit.VehicleReg,
                    Json = JsonSerializer.Serialize(visit, _jsonOpts),
                    Arr = visit.ArrivalTime.ToString("yyyy-MM-dd HH:mm:ss")
                });

            visit.VisitId = visitId;
            // The JSON is rewritten after the insert so the stored copy contains the id SQLite
            // assigned, which could not be known when the row was first inserted.
            await conn.ExecuteAsync("UPDATE local_yard_visits SET json_data = @Json WHERE visit_id = @Id;", new { Id = visitId, Json = JsonSerializer.Serialize(visit, _jsonOpts) });

            if (enqueueOutbox)
            {
                // The outbox item is keyed by the new visit id and carries the whole visit as its
                // payload.
                await EnqueueOutboxItemInternalAsync(conn, "YARD", "YARD_CHECKIN", visit.VisitId, null, visit);
            }

            return visit;
        }
    }
}
