/*
 * Handles yard visit checkout, breakdown logging, shop catalogue and sales, and shift opening
 * against local SQLite tables. Each record is stored as serialized JSON in a json_data or
 * shift_json column, with a few key columns kept beside it for filtering and ordering. Insert
 * paths write the row first, read back last_insert_rowid(), then rewrite the JSON so the stored
 * copy carries its own id. Checkout and shift-open methods can add an outbox item on the same
 * connection, and offline flows take their document numbers from AllocateTempDocumentNoAsync.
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
        /// Clears a parked visit and returns the updated visit, the receipt slip text and the exit
        /// QR image as Base64. A missing row or blank JSON throws InvalidOperationException before
        /// anything is written.
        /// </summary>
        public async Task<(YardVisit Visit, string ReceiptText, string QrBase64)> CheckoutYardVisitAsync(int visitId, string paymentMethod, bool isOffline, bool enqueueOutbox = true)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();

            var rawJson = await conn.ExecuteScalarAsync<string>(
                "SELECT json_data FROM local_yard_visits WHERE visit_id = @Id LIMIT 1;", new { Id = visitId });

            if (string.IsNullOrWhiteSpace(rawJson)) throw new InvalidOperationException("Visit record not found.");

            var visit = JsonSerializer.Deserialize<YardVisit>(rawJson, _jsonOpts)!;
            // The key column overrides whatever id the stored JSON held.
            visit.VisitId = visitId;

            // Fetch local offline configurations
            var depot = await GetDepotSettingsAsync();
            var company = await GetCompanyInfoAsync();

            // One timestamp feeds the departure time, the fee calculation, the clearing time, the
            // exit expiry and the online receipt number, so all of them agree.
            var now = DateTime.Now;
            visit.DepartureTime = now;

            // Calculate cumulative hours and financial liability via offline policy
            var (billableHours, tier, fee) = YardPolicyEngine.CalculateFee(visit, depot, now);
            visit.BillableHours = billableHours;
            visit.AppliedRateTier = tier;
            visit.FacilityFee = fee;
            // A null payment method is recorded as CASH.
            visit.PaymentMethod = paymentMethod ?? "CASH";
            visit.IsCleared = true;
            visit.ClearedTime = now;
            // The receipt number assigned next is a temporary depot document number when offline;
            // online it is REC followed by the clearing time to the second.
            visit.ExitValidUntil = YardPolicyEngine.CalculateExitClearanceExpiry(now, depot);

            // Allocate offline staging receipt number if disconnected
            visit.ReceiptNumber = isOffline
                ? await AllocateTempDocumentNoAsync(conn, "YRD", _cloudSettings.DepotCode)
                : $"REC{now:yyyyMMddHHmmss}";

            // Persist clearing payload
            await conn.ExecuteAsync(@"
            UPDATE local_yard_visits
            SET is_cleared = 1, receipt_number = @RecNo, json_data = @Json
            WHERE visit_id = @Id;", new
            {
                Id = visitId,
                RecNo = visit.ReceiptNumber,
                Json = JsonSerializer.Serialize(visit, _jsonOpts)
            });

            // Generate receipt slip text and exit QR code bytes.
            // Callers that already generate a cloud document can set enqueueOutbox=false to avoid duplicate outbox entries.
            var slipText = ThermalSlipGenerator.GenerateFacilityReceipt(company, depot, visit);
            // The visit row is already marked cleared by this point. The QR payload is
            // pipe-delimited: EXIT, vehicle reg, exit expiry to the minute, and the visit's
            // security token.
            var qrPayload = $"EXIT|{visit.VehicleReg}|{visit.ExitValidUntil:yyyyMMddHHmm}|{visit.SecurityToken}";
            var qrBytes = ThermalSlipGenerator.GenerateQrCodeBytes(qrPayload);
            if (enqueueOutbox)
                await EnqueueOutboxItemInternalAsync(conn, "YARD", "YARD_CHECKOUT", visit.VisitId, visit.ReceiptNumber, visit);

            return (visit, slipText, Convert.ToBase64String(qrBytes));
        }

        /// <summary>
        /// Returns every breakdown log, newest id first. Rows whose JSON deserializes to null are
        /// dropped, and LogId is taken from the key column.
        /// </summary>
        public async Task<List<BreakdownLog>> GetBreakdownLogsAsync()
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();

            var rows = await conn.QueryAsync("SELECT log_id AS LogId, json_data AS JsonData FROM local_breakdown_logs ORDER BY log_id DESC;");
            var list = new List<BreakdownLog>();

            foreach (var r in rows)
            {
                // Rows come back as dynamic, so the columns are cast explicitly to string and int.
                var lg = JsonSerializer.Deserialize<BreakdownLog>((string)r.JsonData, _jsonOpts);
                if (lg != null)
                {
                    lg.LogId = (int)r.LogId;
                    list.Add(lg);
                }
            }
            return list;
        }

        /// <summary>
        /// Stamps the arrival time and ON_SITE status on the caller's object, inserts it, and
        /// returns that same instance with LogId set.
        /// </summary>
        public async Task<BreakdownLog> LogBreakdownAsync(BreakdownLog request)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();

            request.ArrivalTime = DateTime.Now;
            request.Status = "ON_SITE";

            // The insert and the rowid read run as one command, so the scalar result is the new
            // log_id. The JSON written here still lacks that id. Null vehicle regs go into the
            // columns as empty strings.
            var newLogId = await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO local_breakdown_logs (service_reg, target_reg, status, json_data, arrival_time)
            VALUES (@SReg, @TReg, 'ON_SITE', @Json, @Arr);
            SELECT last_insert_rowid();", new
            {
                SReg = request.ServiceVehicleReg ?? "",
                TReg = request.TargetTruckReg ?? "",
                Json = JsonSerializer.Serialize(request, _jsonOpts),
                Arr = request.ArrivalTime.ToString("yyyy-MM-dd HH:mm:ss")
            });

            request.LogId = newLogId;
            // A second write stores the JSON again, now including the generated LogId.
            await conn.ExecuteAsync("UPDATE local_breakdown_logs SET json_data = @Json WHERE log_id = @Id;",
                new { Id = newLogId, Json = JsonSerializer.Serialize(request, _jsonOpts) });

            return request;
        }

        // --- 8. SHOP MERCHANDISE AND POS IMPLEMENTATIONS ---

        public async Task<List<ShopProduct>> GetShopProductsAsync(string? department = null)
        {
            // Seeding runs before every read, so an empty local catalogue is populated before the
            // query.
            await EnsureSeedShopAndYardAsync(); // Auto-load offline items

            using var conn = await _sqliteDb.OpenConnectionAsync();

            var rows = await conn.QueryAsync<string>("SELECT json_data FROM local_shop_products ORDER BY stock_code ASC;");
            // Products are ordered by stock_code ascending, and entries whose JSON is null are
            // filtered out.
            var products = rows.Select(r => JsonSerializer.Deserialize<ShopProduct>(r, _jsonOpts)!).Where(p => p != null).ToList();

            // A null or blank department, or "All" in any case, returns the whole catalogue.
            if (!string.IsNullOrWhiteSpace(department) && !department.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                products = products.Where(p => p.Department.Equals(department, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return products;
        }

        /// <summary>
        /// Returns the first product in stock-code order that matches. A match is an exact barcode,
        /// or a stock code or description containing the trimmed query, all case-insensitive. For
        /// example, " 123 " becomes "123" and matches stock code "AB1234". The whole catalogue is
        /// loaded on each call.
        /// </summary>
        public async Task<ShopProduct?> SearchShopProductAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;
            var clean = query.Trim();

            var allItems = await GetShopProductsAsync();
            return allItems.FirstOrDefault(p =>
                p.Barcode.Equals(clean, StringComparison.OrdinalIgnoreCase) ||
                p.StockCode.Contains(clean, StringComparison.OrdinalIgnoreCase) ||
                p.Description.Contains(clean, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a sale from the requested lines, deducts local stock, totals it, persists it and
        /// can queue it for sync. The sale and product changes are returned to the caller rather
        /// than thrown on unknown items.
        /// </summary>
        public async Task<ShopSale> CheckoutShopSaleAsync(string paymentMode, string debtorCode, string debtorName, string vehicleReg, string purchaseOrder, decimal cashTendered, List<(string StockCode, decimal Qty)> items, bool isOffline, bool enqueueOutbox = true)
        {
            await EnsureSeedShopAndYardAsync();

            using var conn = await _sqliteDb.OpenConnectionAsync();

            // Online invoice numbers use a four-digit random suffix (1000–9998) per day, redrawn
            // until it is not already used by a stored sale.
            string invoiceNo;
            // The offline branch runs once, because the loop condition is false whenever isOffline
            // is true.
            do
            {
                invoiceNo = isOffline
                    ? await AllocateTempDocumentNoAsync(conn, "SHP", _cloudSettings.DepotCode)
                    : $"SHP-{DateTime.Now:yyyyMMdd}-{Random.Shared.Next(1000, 9999)}";
            } while (!isOffline && await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM local_shop_sales WHERE invoice_number = @Inv;", new { Inv = invoiceNo }) > 0);

            var sale = new ShopSale
            {
                InvoiceNumber = invoiceNo,
                SaleDate = DateTime.Now,
                PaymentMode = paymentMode?.ToUpperInvariant() ?? "CASH",
                DebtorCode = debtorCode,
                DebtorName = debtorName,
                VehicleReg = vehicleReg,
                PurchaseOrder = purchaseOrder,
                CashTendered = cashTendered,
                CashDrawerKicked = string.Equals(paymentMode, "CASH", StringComparison.OrdinalIgnoreCase)
            };

            // Load current products to compute line items and deduct local inventory
            var allProducts = await GetShopProductsAsync();

            foreach (var (stockCode, qty) in items)
            {
                var prod = allProducts.FirstOrDefault(p => p.StockCode.Equals(stockCode, StringComparison.OrdinalIgnoreCase));
                // Stock codes not found in the catalogue are skipped: they add no line and change
                // no stock. Stock floors at zero, so 3 on hand with 5 sold leaves 0, yet the line
                // still carries quantity 5.
                if (prod != null)
                {
                    // Subtract sold quantity from available stock balance
                    prod.StockOnHand = Math.Max(0m, prod.StockOnHand - qty);

                    // The stock column and the product JSON are updated together so both reflect
                    // the new balance.
                    await conn.ExecuteAsync(@"
                UPDATE local_shop_products
                SET stock_on_hand = @Stock, json_data = @Json
                WHERE stock_code = @Code;", new
                {
                    Code = prod.StockCode,
                    Stock = (double)prod.StockOnHand,
                    Json = JsonSerializer.Serialize(prod, _jsonOpts)
                });

                    // A stock code repeated in items yields separate lines, and each one deducts
                    // from the same product object.
                    sale.Items.Add(new ShopCartItem { Product = prod, Quantity = qty });
                }
            }

            // Totals come from each cart item's LineTotalExcl and LineVat, and the inclusive total
            // is their sum.
            sale.SubTotalExcl = sale.Items.Sum(i => i.LineTotalExcl);
            sale.VatAmount = sale.Items.Sum(i => i.LineVat);
            sale.TotalAmountIncl = sale.SubTotalExcl + sale.VatAmount;

            // Persist checkout document
            var newId = await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO local_shop_sales (invoice_number, sale_date, json_data)
            VALUES (@Inv, @Date, @Json);
            SELECT last_insert_rowid();", new
            {
                Inv = sale.InvoiceNumber,
                Date = sale.SaleDate.ToString("yyyy-MM-dd HH:mm:ss"),
                Json = JsonSerializer.Serialize(sale, _jsonOpts)
            });

            // The same insert-then-rewrite pattern used for breakdown logs embeds SaleId in the
            // stored JSON.
            sale.SaleId = newId;
            await conn.ExecuteAsync("UPDATE local_shop_sales SET json_data = @Json WHERE sale_id = @Id;",
                new { Id = newId, Json = JsonSerializer.Serialize(sale, _jsonOpts) });

            if (enqueueOutbox)
                await EnqueueOutboxItemInternalAsync(conn, "SHOP", "SHOP_CHECKOUT", sale.SaleId, sale.InvoiceNumber, sale);

            return sale;
        }

        public async Task<List<ShopSale>> GetShopSalesHistoryAsync()
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            // Only the 50 most recent sales by sale_id are returned, newest first.
            var rows = await conn.QueryAsync<string>("SELECT json_data FROM local_shop_sales ORDER BY sale_id DESC LIMIT 50;");
            return rows.Select(r => JsonSerializer.Deserialize<ShopSale>(r, _jsonOpts)!).Where(s => s != null).ToList();
        }

        // --- 9. SHIFT CONTROL IMPLEMENTATIONS ---

        public async Task<ShiftRecord?> GetCurrentShiftOfflineAsync()
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();

            // Picks the open shift with the highest shift_number. Returns null when no open shift
            // exists.
            var json = await conn.ExecuteScalarAsync<string>("SELECT shift_json FROM local_shifts WHERE status = 'OPEN' ORDER BY shift_number DESC LIMIT 1;");
            if (!string.IsNullOrWhiteSpace(json))
            {
                return JsonSerializer.Deserialize<ShiftRecord>(json, _jsonOpts);
            }
            return null;
        }

        /// <summary>
        /// Validates the float, authenticates the user, refuses to open while another shift is
        /// open, then stores the new shift and can queue it for sync.
        /// </summary>
        public async Task<ShiftRecord> OpenShiftOfflineAsync(OpenShiftRequest request, bool enqueueOutbox = true)
        {
            // Zero is accepted as a float; only negative values are rejected, and this check runs
            // before authentication.
            if (request.OpeningCashFloat < 0) throw new InvalidOperationException("Opening float cannot be negative.");

            var authUser = await AuthenticateWorkEmailUserOfflineAsync(request.UserIdentifier, request.Password);

            using var conn = await _sqliteDb.OpenConnectionAsync();

            // Prevent double-shift openings
            var activeShift = await GetCurrentShiftOfflineAsync();
            if (activeShift != null && activeShift.Status == "OPEN")
            {
                throw new InvalidOperationException($"Shift #{activeShift.ShiftNumber} is already OPEN for this depot. Please close the current shift first.");
            }

            // Increment shift index sequences
            var maxShift = await conn.ExecuteScalarAsync<int?>("SELECT MAX(shift_number) FROM local_shifts;");
            // Numbering counts every stored shift, open or closed. With none stored, the first
            // shift is 101; with a maximum of 105, the next is 106.
            var nextShiftNo = (maxShift ?? 100) + 1;

            var shift = new ShiftRecord
            {
                ShiftNumber = nextShiftNo,
                DepotCode = _cloudSettings.DepotCode,
                AttendantName = authUser.DisplayLabel,
                OpenDateTime = DateTime.Now,
                Status = "OPEN",
                OpeningCashFloat = request.OpeningCashFloat,
                TankReadings = request.TankReadings ?? new List<TankDipReadingDto>(),
                PumpReadings = request.PumpReadings ?? new List<PumpMeterReadingDto>()
            };

            // Status and opened_at are stored as columns beside the JSON so the open-shift query
            // can filter and order without parsing it.
            await conn.ExecuteAsync(@"
            INSERT OR REPLACE INTO local_shifts (shift_number, status, opened_at, shift_json)
            VALUES (@No, 'OPEN', @Opened, @Json);", new
            {
                No = shift.ShiftNumber,
                Opened = shift.OpenDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                Json = JsonSerializer.Serialize(shift, _jsonOpts)
            });

            if (enqueueOutbox)
            {
                // The sync payload carries the user code as the identifier and the display label
                // as the attendant name, with the password set to null.
                var shiftSyncPayload = new OpenShiftRequest
                {
                    OpeningCashFloat = request.OpeningCashFloat,
                    AttendantName = authUser.DisplayLabel,
                    UserIdentifier = authUser.UserCode,
                    Password = null,
                    TankReadings = request.TankReadings,
                    PumpReadings = request.PumpReadings
                };
                // The outbox item is keyed by the shift number and has no document number.
                await EnqueueOutboxItemInternalAsync(conn, "SHIFTS", "SHIFT_OPEN", shift.ShiftNumber, null, shiftSyncPayload);
            }

            return shift;
        }
    }
}
