/*
 * Handles an HTTP PUT that edits an existing wash bay order and its child rows. It loads the
 * stored row and rejects orders that are missing, cancelled or exported. It then derives amounts,
 * VAT, invoice flags and periods from the request using fallbacks, assigns a customer invoice
 * number when one is needed, and checks for docket and supplier invoice duplicates before anything
 * is written. The main row update and the replacement of wash type and trailer rows run inside one
 * transaction. After commit, audit sync, history archiving and the audit log run on the same
 * connection outside that transaction.
 */
using Dapper;
using FluentFTP;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Text.Json;
using Talnomex.Dashboard.Backend;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Updates order orderNo in place from the request; it returns 400 for rule failures, 404
        /// when the order is absent, 200 with the invoice number on success, and 500 for any thrown
        /// error.
        /// </summary>
        [HttpPut("order/{orderNo}")]
        public async Task<IActionResult> UpdateOrder(int orderNo, [FromBody] SaveWashbayTransactionRequest request)
        {
            // A missing body is rejected before any connection is created.
            if (request == null) return BadRequest(new { Message = "Transaction payload is required." });

            // Every exception below, including the one rethrown after a rollback, ends in the 500
            // response at the bottom.
            try
            {
                // This single connection serves all reads, the transaction and the post-commit
                // steps, and is disposed when the method returns.
                using var conn = _dbConnectionFactory.CreateConnection();
                var (userId, userName) = GetCurrentUserInfo();

                // This snapshot of the stored row drives the status checks, the invoice number
                // reuse and the SubCode fallback. It is also handed to the audit log as the
                // pre-update state.
                var currentRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT ORDERNO, EXPORTED, CANCELORDER, CINVOICED, SINVOICED, CINVNO, SINVNO, SUBCODE FROM washbaytrans WHERE ORDERNO = @OrderNo;",
                    new { OrderNo = orderNo });

                if (currentRow == null)
                {
                    return NotFound(new { Message = $"Washbay order #{orderNo} was not found." });
                }

                // A null CANCELORDER counts as "N", and the match ignores case, so "y" blocks the
                // edit as well.
                if (string.Equals((currentRow.CANCELORDER ?? "N").ToString(), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new { Message = $"Order #{orderNo} is cancelled and cannot be edited." });
                }

                // This check runs after the cancellation check, so an order that is both cancelled
                // and exported reports the cancellation.
                if (string.Equals((currentRow.EXPORTED ?? "N").ToString(), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new { Message = $"Order #{orderNo} has already been exported and cannot be modified." });
                }

                // Amount falls back to DepotPrice, then to 0. With Amount null and DepotPrice 200,
                // amount is 200.
                decimal amount = request.Amount ?? request.DepotPrice ?? 0;
                // Cost falls back to DepotPrice and then to the sale amount, so with only
                // DepotPrice supplied both sides carry the same value.
                decimal costAmount = request.OrderCostPrice ?? request.DepotPrice ?? amount;

                // Both VAT rates default to 15 percent when the request leaves them out.
                decimal cvatPerc = request.CVatPerc ?? 15.00m;
                decimal svatPerc = request.SVatPerc ?? 15.00m;

                decimal cInvExcl = request.CInvExcl ?? amount;
                // Each of excl, VAT and incl can be supplied on its own and is not reconciled with
                // the others. Traced with excl 200 at 15 percent: VAT is 30.00 and incl is 230.00.
                decimal cInvVat = request.CInvVat ?? Math.Round(cInvExcl * (cvatPerc / 100m), 2);
                decimal cInvIncl = request.CInvIncl ?? (cInvExcl + cInvVat);

                // The supplier side starts from the cost amount rather than the sale amount.
                decimal sInvExcl = request.SInvExcl ?? costAmount;
                decimal sInvVat = request.SInvVat ?? Math.Round(sInvExcl * (svatPerc / 100m), 2);
                decimal sInvIncl = request.SInvIncl ?? (sInvExcl + sInvVat);

                // Only a trimmed "Y" in any case gives "Y"; null, blank or any other text gives
                // "N".
                string normalizedCInvoiced = string.Equals(request.CInvoiced?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                string normalizedSInvoiced = string.Equals(request.SInvoiced?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                // The order is marked complete only when both the customer and supplier sides are
                // invoiced.
                string orderComp = (normalizedCInvoiced == "Y" && normalizedSInvoiced == "Y") ? "Y" : "N";

                DateTime orderDate = request.OrderDate ?? DateTime.Today;
                // The period is encoded as YYYYMM: year Y and month 3 give Y*100+3.
                int periodNow = orderDate.Year * 100 + orderDate.Month;
                // A supplied period is used only when positive. Otherwise an invoiced side gets
                // the order date's period and an uninvoiced side gets null.
                int? normalizedCInvPeriod = request.CInvPeriod is > 0 ? request.CInvPeriod : (normalizedCInvoiced == "Y" ? periodNow : null);
                int? normalizedSInvPeriod = request.SInvPeriod is > 0 ? request.SInvPeriod : (normalizedSInvoiced == "Y" ? periodNow : null);

                if (normalizedCInvoiced == "Y")
                {
                    if (!normalizedCInvPeriod.HasValue || normalizedCInvPeriod.Value <= 0)
                    {
                        return BadRequest(new { Message = "Customer invoice requires a valid financial period (YYYYMM)." });
                    }
                }

                if (normalizedSInvoiced == "Y")
                {
                    if (!normalizedSInvPeriod.HasValue || normalizedSInvPeriod.Value <= 0)
                    {
                        return BadRequest(new { Message = "Supplier invoice requires a valid financial period (YYYYMM)." });
                    }
                }

                // The stored invoice number is trimmed, and null becomes an empty string.
                string currentCInvNo = Convert.ToString(currentRow.CINVNO ?? "").Trim();
                // An order counts as already invoiced only when the flag is "Y" and a non-blank
                // number is stored.
                bool wasCInvoiced = string.Equals(Convert.ToString(currentRow.CINVOICED ?? ""), "Y", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(currentCInvNo);
                // The stored number is kept by default, so re-saving an invoiced order does not
                // draw a new number.
                string normalizedCInvNo = currentCInvNo;

                if (normalizedCInvoiced == "Y")
                {
                    // A new number is drawn when the order was not invoiced before, or when the
                    // kept number is blank or "0".
                    if (!wasCInvoiced || string.IsNullOrWhiteSpace(normalizedCInvNo) || normalizedCInvNo == "0")
                    {
                        // The request's SubCode takes precedence over the stored one.
                        string subCode = Convert.ToString(request.SubCode ?? currentRow.SUBCODE ?? "").Trim();
                        // A SubCode of 999999 or 0 selects the OWASHBAY sequence with default
                        // prefix OWI. Any other SubCode selects WASHBAY with AWI.
                        bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || subCode == "0";
                        string sysSln = isOwnFleet ? "OWASHBAY" : "WASHBAY";
                        string defaultPrefix = isOwnFleet ? "OWI" : "AWI";

                        // The prefix returned here is used both by the sequence service and by the
                        // fallback numbers below.
                        string prefixSource = await GetInvoicePrefixAsync(conn, sysSln, defaultPrefix);
                        if (_documentSequenceService != null)
                        {
                            try
                            {
                                // The number comes from the sequence service, keyed by the chosen
                                // sequence name and prefix.
                                normalizedCInvNo = await _documentSequenceService.GetNextDocumentNumberAsync(sysSln, prefixSource, 1, 6, "Depot & Toll");
                            }
                            catch
                            {
                                // If the sequence call throws, the number is built from the prefix
                                // and the order number padded to six digits: prefix OWI and order
                                // 42 give OWI000042.
                                normalizedCInvNo = $"{prefixSource}{orderNo:D6}";
                            }
                        }
                        else
                        {
                            normalizedCInvNo = $"{prefixSource}{orderNo:D6}";
                        }
                    }
                }
                else
                {
                    // When invoicing is switched off, an existing number stays on the row and only
                    // a never-assigned value is cleared. CINVOICED is still saved as "N".
                    if (!wasCInvoiced)
                    {
                        normalizedCInvNo = string.Empty;
                    }
                }

                // The docket must be unique among non-cancelled orders other than this one. A
                // blank docket skips the check.
                if (!string.IsNullOrWhiteSpace(request.Docket))
                {
                    int? dupOrderNo = await conn.QueryFirstOrDefaultAsync<int?>(
                        "SELECT ORDERNO FROM washbaytrans WHERE CANCELORDER != 'Y' AND ORDERNO != @OrderNo AND DOCKET = @Docket LIMIT 1;",
                        new { OrderNo = orderNo, Docket = request.Docket.Trim() });

                    if (dupOrderNo.HasValue && dupOrderNo.Value > 0)
                    {
                        return BadRequest(new { Message = $"Wash bay docket #{request.Docket.Trim()} is already used by active Washbay Order #{dupOrderNo.Value}." });
                    }
                }

                // This runs before the UPDATE, which writes controllernotification,
                // acontrollernotification and the two telegram id columns.
                await EnsureWashbayTransControllerColumnsAsync(conn);

                // The ids start from the request and are overwritten only when a notification code
                // is supplied.
                long? revControllerId = request.ControllerTelegramId;
                long? revAControllerId = request.AControllerTelegramId;

                // Any lookup error is discarded; each id keeps whatever value it held when the
                // failure occurred.
                try
                {
                    // The code match ignores case and surrounding spaces. When no row matches, the
                    // null result replaces the id sent in the request.
                    if (!string.IsNullOrWhiteSpace(request.ControllerNotification))
                    {
                        var chatId = await conn.QueryFirstOrDefaultAsync<long?>(
                            "SELECT telegram_chat_id FROM workemail WHERE UPPER(TRIM(SLNCODE)) = UPPER(TRIM(@Code)) AND telegram_chat_id IS NOT NULL AND telegram_chat_id > 0 LIMIT 1;",
                            new { Code = request.ControllerNotification.Trim() });
                        revControllerId = chatId;
                    }
                    if (!string.IsNullOrWhiteSpace(request.AControllerNotification))
                    {
                        var chatId = await conn.QueryFirstOrDefaultAsync<long?>(
                            "SELECT telegram_chat_id FROM workemail WHERE UPPER(TRIM(SLNCODE)) = UPPER(TRIM(@Code)) AND telegram_chat_id IS NOT NULL AND telegram_chat_id > 0 LIMIT 1;",
                            new { Code = request.AControllerNotification.Trim() });
                        revAControllerId = chatId;
                    }
                }
                catch { }

                // The duplicate supplier invoice check runs only when the order is
                // supplier-invoiced and both an invoice number and a supplier code are given.
                if (normalizedSInvoiced == "Y" && !string.IsNullOrWhiteSpace(request.SInvNo) && !string.IsNullOrWhiteSpace(request.SupplierCode))
                {
                    // The injected validator is used when present; otherwise a direct query
                    // applies a similar rule.
                    if (_supplierInvoiceValidator != null)
                    {
                        // The supplier code, invoice number, connection and this order number are
                        // passed; the remaining arguments are null.
                        var duplicateResult = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                            request.SupplierCode.Trim(),
                            request.SInvNo.Trim(),
                            null,
                            null,
                            null,
                            conn,
                            null,
                            null,
                            orderNo,
                            null);

                        // The validator's full result is returned to the caller as DuplicateInfo
                        // alongside its message.
                        if (duplicateResult != null && duplicateResult.IsDuplicate)
                        {
                            return BadRequest(new { Message = duplicateResult.ErrorMessage, DuplicateInfo = duplicateResult });
                        }
                    }
                    else
                    {
                        // The supplier code must match exactly, while the invoice number is
                        // compared trimmed and case-insensitively. Cancelled orders and this order
                        // are excluded.
                        int? existingOrderNo = await conn.QueryFirstOrDefaultAsync<int?>(
                            "SELECT ORDERNO FROM washbaytrans WHERE CANCELORDER != 'Y' AND ORDERNO != @OrderNo AND SUPPLIERCODE = @SupplierCode AND UPPER(TRIM(SINVNO)) = UPPER(TRIM(@SInvNo)) LIMIT 1;",
                            new { OrderNo = orderNo, SupplierCode = request.SupplierCode.Trim(), SInvNo = request.SInvNo.Trim() });

                        if (existingOrderNo.HasValue && existingOrderNo.Value > 0)
                        {
                            return BadRequest(new { Message = $"Supplier invoice #{request.SInvNo.Trim()} for supplier {request.SupplierCode.Trim()} has already been captured in Order #{existingOrderNo.Value}." });
                        }
                    }
                }

                // BeginTransaction needs an open connection, which the earlier queries may not
                // have left open.
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                // The main row update and the delete-and-reinsert of wash types and trailers
                // commit or roll back together.
                using var transaction = conn.BeginTransaction();
                try
                {
                    // Every listed column is overwritten from the request, so a field left null in
                    // the request is stored as null instead of keeping its old value. Registration
                    // and fleet numbers are uppercased. CInvDate is set only when
                    // customer-invoiced, defaulting to the order date, and SInvDate is written as
                    // sent.
                    await conn.ExecuteAsync(@"
                            UPDATE washbaytrans SET
                                HORSEREGNO = @HorseRegNo,
                                FLEETNO = @FleetNo,
                                ORDERDATE = @OrderDate,
                                DEPOTCODE = @DepotCode,
                                DEPOTPRICE = @DepotPrice,
                                AMOUNT = @Amount,
                                SUBCODE = @SubCode,
                                PASTELREF = @PastelRef,
                                DOCKET = @Docket,
                                LOADCON = @LoadCon,
                                DRIVER = @Driver,
                                TIMEIN = @TimeIn,
                                TIMEOUT = @TimeOut,
                                MEMO = @Memo,
                                PREVCOMMODITY = @PrevCommodity,
                                PREVCOMMDESC = @PrevCommDesc,
                                NEXTCOMMODITY = @NextCommodity,
                                NEXTCOMMDESC = @NextCommDesc,
                                VEHGROUP = @VehGroup,
                                VEHTYPES = @VehTypes,
                                COSTGROUP = @CostGroup,
                                externalorderno = @ExternalOrderNo,
                                CINVOICED = @CInvoiced,
                                CINVNO = @CInvNo,
                                CINVDATE = @CInvDate,
                                CINVPERIOD = @CInvPeriod,
                                CINVEXCL = @CInvExcl,
                                CINVVAT = @CInvVat,
                                CINVINCL = @CInvIncl,
                                CVATPERC = @CVatPerc,
                                SINVOICED = @SInvoiced,
                                SINVNO = @SInvNo,
                                SINVDATE = @SInvDate,
                                SINVPERIOD = @SInvPeriod,
                                SINVEXCL = @SInvExcl,
                                SINVVAT = @SInvVat,
                                SINVINCL = @SInvIncl,
                                SVATPERC = @SVatPerc,
                                ORDERCOMP = @OrderComp,
                                SUPPLIERCODE = @SupplierCode,
                                ORDERCOSTPRICE = @OrderCostPrice,
                                INVOICECOSTPRICE = @InvoiceCostPrice,
                                controllernotification = @ControllerNotification,
                                acontrollernotification = @AControllerNotification,
                                controller_telegram_id = @ControllerTelegramId,
                                acontroller_telegram_id = @AControllerTelegramId
                            WHERE ORDERNO = @OrderNo;",
                        new
                        {
                            OrderNo = orderNo,
                            HorseRegNo = request.HorseRegNo?.Trim()?.ToUpper(),
                            FleetNo = request.FleetNo?.Trim()?.ToUpper(),
                            OrderDate = request.OrderDate ?? DateTime.Today,
                            DepotCode = request.DepotCode,
                            DepotPrice = request.DepotPrice ?? amount,
                            Amount = amount,
                            SubCode = request.SubCode?.Trim(),
                            PastelRef = request.PastelRef?.Trim(),
                            Docket = request.Docket?.Trim(),
                            LoadCon = request.LoadCon ?? 0,
                            Driver = request.Driver?.Trim(),
                            TimeIn = request.TimeIn?.Trim(),
                            TimeOut = request.TimeOut?.Trim(),
                            Memo = request.Memo?.Trim(),
                            PrevCommodity = request.PrevCommodity,
                            PrevCommDesc = request.PrevCommDesc?.Trim(),
                            NextCommodity = request.NextCommodity,
                            NextCommDesc = request.NextCommDesc?.Trim(),
                            VehGroup = request.VehGroup ?? 0,
                            VehTypes = request.VehTypes ?? 0,
                            CostGroup = request.CostGroup ?? 0,
                            ExternalOrderNo = request.ExternalOrderNo?.Trim(),
                            CInvoiced = normalizedCInvoiced,
                            CInvNo = normalizedCInvNo,
                            CInvDate = (normalizedCInvoiced == "Y") ? (request.CInvDate ?? orderDate) : (DateTime?)null,
                            CInvPeriod = normalizedCInvPeriod,
                            CInvExcl = cInvExcl,
                            CInvVat = cInvVat,
                            CInvIncl = cInvIncl,
                            CVatPerc = cvatPerc,
                            SInvoiced = normalizedSInvoiced,
                            SInvNo = request.SInvNo?.Trim(),
                            SInvDate = request.SInvDate,
                            SInvPeriod = normalizedSInvPeriod,
                            SInvExcl = sInvExcl,
                            SInvVat = sInvVat,
                            SInvIncl = sInvIncl,
                            SVatPerc = svatPerc,
                            OrderComp = orderComp,
                            SupplierCode = request.SupplierCode?.Trim(),
                            OrderCostPrice = costAmount,
                            InvoiceCostPrice = request.InvoiceCostPrice ?? costAmount,
                            ControllerNotification = request.ControllerNotification?.Trim(),
                            AControllerNotification = request.AControllerNotification?.Trim(),
                            ControllerTelegramId = revControllerId,
                            AControllerTelegramId = revAControllerId
                        },
                        transaction: transaction);

                    // Sync Ordertypes: delete then re-insert
                    await conn.ExecuteAsync(
                        "DELETE FROM washordertypes WHERE ORDERNO = @OrderNo;",
                        new { OrderNo = orderNo },
                        transaction: transaction);

                    // The named list takes precedence over the plain WashTypes id list.
                    if (request.WashTypesList != null && request.WashTypesList.Count > 0)
                    {
                        foreach (var opt in request.WashTypesList)
                        {
                            // The given id is the starting point; a non-blank name can replace it
                            // below.
                            int effectiveWashType = opt.WashType;
                            if (!string.IsNullOrWhiteSpace(opt.WashTypeName))
                            {
                                string name = opt.WashTypeName.Trim();
                                // The name lookup trims the stored name and ignores case. The
                                // incoming name is trimmed before the call.
                                int? existingNo = await conn.QueryFirstOrDefaultAsync<int?>(
                                    "SELECT `NO` FROM washtypes WHERE UPPER(TRIM(`NAME`)) = UPPER(@Name) LIMIT 1;",
                                    new { Name = name }, transaction: transaction);

                                // An existing name always wins over the id sent in the request.
                                if (existingNo.HasValue && existingNo.Value > 0)
                                {
                                    effectiveWashType = existingNo.Value;
                                }
                                else if (effectiveWashType <= 0 || effectiveWashType >= 1000)
                                {
                                    // A new washtypes row is created only when the name is unknown
                                    // and the id is outside 1 to 999. Traced: unknown name with id
                                    // 5 keeps 5 and inserts nothing, while unknown name with id 0
                                    // inserts the name and uses the new id.
                                    effectiveWashType = await conn.ExecuteScalarAsync<int>(
                                        "INSERT INTO washtypes (`NAME`) VALUES (@Name); SELECT LAST_INSERT_ID();",
                                        new { Name = name }, transaction: transaction);
                                }
                            }

                            // Entries whose id is still zero or below are skipped. Repeated
                            // entries in this list are inserted repeatedly, unlike in the id path.
                            if (effectiveWashType > 0)
                            {
                                await conn.ExecuteAsync(
                                    "INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE) VALUES (@OrderNo, @WashType, @DepotCode);",
                                    new { OrderNo = orderNo, WashType = effectiveWashType, DepotCode = request.DepotCode ?? 0 },
                                    transaction: transaction);
                            }
                        }
                    }
                    else
                    {
                        // The plain id list is de-duplicated and non-positive ids are dropped.
                        var distinctWashTypes = (request.WashTypes ?? new List<int>()).Distinct().Where(w => w > 0);
                        foreach (var wash in distinctWashTypes)
                        {
                            await conn.ExecuteAsync(
                                "INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE) VALUES (@OrderNo, @WashType, @DepotCode);",
                                new { OrderNo = orderNo, WashType = wash, DepotCode = request.DepotCode ?? 0 },
                                transaction: transaction);
                        }
                    }

                    // Replace trailers
                    await conn.ExecuteAsync(
                        "DELETE FROM washbaytrailers WHERE WASHBAYORDER = @OrderNo;",
                        new { OrderNo = orderNo },
                        transaction: transaction);

                    // Detailed trailer entries take precedence over the plain string list, and
                    // entries with a blank registration are skipped.
                    if (request.TrailersList != null && request.TrailersList.Count > 0)
                    {
                        // The counter advances only when an entry has no explicit position.
                        // Positions null, 5 and null become 1, 5 and 2.
                        int pos = 1;
                        foreach (var trailer in request.TrailersList.Where(t => !string.IsNullOrWhiteSpace(t.TrailerRegNo)))
                        {
                            await conn.ExecuteAsync(
                                "INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS) VALUES (@OrderNo, @TrailerRegNo, @TrailerPos);",
                                new
                                {
                                    OrderNo = orderNo,
                                    TrailerRegNo = trailer.TrailerRegNo.Trim().ToUpper(),
                                    TrailerPos = trailer.TrailerPos ?? pos++
                                },
                                transaction: transaction);
                        }
                    }
                    else if (request.Trailers != null && request.Trailers.Count > 0)
                    {
                        // Plain strings get positions 1, 2, 3 and so on, in order, after blank
                        // entries are removed.
                        int pos = 1;
                        foreach (var trailer in request.Trailers.Where(t => !string.IsNullOrWhiteSpace(t)))
                        {
                            await conn.ExecuteAsync(
                                "INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS) VALUES (@OrderNo, @TrailerRegNo, @TrailerPos);",
                                new { OrderNo = orderNo, TrailerRegNo = trailer.Trim().ToUpper(), TrailerPos = pos++ },
                                transaction: transaction);
                        }
                    }

                    transaction.Commit();
                }
                catch
                {
                    // After rollback the exception is rethrown, so the outer catch returns 500
                    // with nothing from this block persisted.
                    transaction.Rollback();
                    throw;
                }

                // Sync audit cascade after update
                await SyncWashbayAuditTransAsync(conn, orderNo, userId);
                // These steps run after commit and outside the transaction. An exception here
                // still yields 500, but the committed update remains.
                await ArchiveWashbayOrderToHistAsync(conn, null, orderNo);

                // The log records the pre-update row snapshot, the raw request, and the invoice
                // number as finally saved.
                await _auditService.LogAsync(
                    "washbaytrans",
                    orderNo.ToString(),
                    "UPDATE_WASHBAY_ORDER",
                    HttpContext,
                    currentRow,
                    request,
                    $"Updated washbay order #{orderNo} (Customer: {request.SubCode}, CInvNo: {normalizedCInvNo})",
                    userId,
                    userName);

                // CInvNo can be empty when the order is not customer-invoiced. The message names
                // the invoice number whenever the order is customer-invoiced, including when an
                // earlier number was kept.
                return Ok(new
                {
                    OrderNo = orderNo,
                    CInvNo = normalizedCInvNo,
                    IsCInvoiced = normalizedCInvoiced == "Y",
                    Message = $"Washbay order #{orderNo} updated successfully." + (normalizedCInvoiced == "Y" ? $" Customer Tax Invoice #{normalizedCInvNo} assigned." : "")
                });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller in Details.
                return StatusCode(500, new { Message = "Failed to update washbay order", Details = ex.Message });
            }
        }
    }
}
