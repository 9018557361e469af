/*
 * Creates one wash bay order from an authenticated POST. It fills in missing amounts, VAT, invoice
 * flags and invoice periods with defaults. It rejects a docket or supplier invoice that an active
 * order already uses. It then writes the order row, its wash types and its trailers inside one
 * database transaction. Before that transaction it resolves the controller chat ids and, for a
 * customer-invoiced order, draws a document number, all on the one connection. After the commit it
 * uses the new order number for audit sync, an optional TFN push, auto-invoicing, an intercompany
 * push, archiving and a background snapshot export, and reports which of these succeeded.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Services;
using MySqlConnector;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Only authenticated callers reach this action, and the ApiExplorer setting keeps it out
        /// of generated API descriptions. The route segment "create" is relative to the
        /// controller's route.
        /// </summary>
        [HttpPost("create")]
        [Authorize]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> CreateWashbayOrder([FromBody] SaveWashbayTransactionRequest request)
        {
            // A missing or undeserialisable body gives a 400 before any connection is opened.
            if (request == null)
            {
                // Every 400 in this method is returned before the transaction starts, so a
                // rejected request writes no order, wash type or trailer rows.
                return BadRequest(new { error = "Transaction payload is required." });
            }

            // This outer try turns any exception that is not handled deeper down into a 500. That
            // includes the one rethrown after a rollback.
            try
            {
                // The single connection created here is passed to every helper below. The
                // transaction and the post-commit steps all use it, and it is disposed when the
                // method returns.
                using var conn = _dbConnectionFactory.CreateConnection();
                // Some factories hand back a connection that is not yet open. Opening it here lets
                // the Dapper calls below and the helpers that receive it run immediately.
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();

                // cid is stored as CAPTUREBY and passed to the audit and invoicing helpers. uid is
                // used only in the final audit log entry.
                var (cid, uid) = GetCurrentUserInfo();

                // 1. Prepare Financials & Amounts
                decimal amount = request.Amount ?? request.DepotPrice ?? 0m;
                // Cost falls back to DepotPrice and then to the sale amount. For example, with
                // Amount 200, DepotPrice 180 and no OrderCostPrice, amount is 200 and orderCost is
                // 180. With only DepotPrice 180 set, both are 180. With nothing set, both are 0.
                decimal orderCost = request.OrderCostPrice ?? request.DepotPrice ?? amount;
                // Both VAT rates default to 15 percent when the request omits them. An explicit 0
                // is kept as 0.
                decimal cVatPerc = request.CVatPerc ?? 15.00m;
                decimal sVatPerc = request.SVatPerc ?? 15.00m;

                // Customer (CInv) amounts
                decimal cInvExcl = request.CInvExcl ?? amount;
                // VAT is derived only when the request omits it, and it is rounded to two decimals
                // with decimal Math.Round's default to-even midpoint rule. For example, an excl of
                // 100.10 at 15 percent gives 15.015, which rounds to 15.02, and the incl becomes
                // 115.12.
                decimal cInvVat = request.CInvVat ?? Math.Round(cInvExcl * (cVatPerc / 100m), 2);
                // A supplied incl value is taken as given and is not checked against excl plus
                // VAT.
                decimal cInvIncl = request.CInvIncl ?? (cInvExcl + cInvVat);

                // Supplier (SInv) amounts
                decimal sInvExcl = request.SInvExcl ?? orderCost;
                // Supplier VAT follows the same derivation as the customer side, but it starts
                // from orderCost instead of the sale amount.
                decimal sInvVat = request.SInvVat ?? Math.Round(sInvExcl * (sVatPerc / 100m), 2);
                decimal sInvIncl = request.SInvIncl ?? (sInvExcl + sInvVat);

                // 2. Prepare Invoicing & Complete Status
                string cInvoiced = string.Equals(request.CInvoiced?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                // The flag is normalised, so " y " becomes "Y" and null, blank or any other text
                // becomes "N". The later code compares only against "Y".
                string sInvoiced = string.Equals(request.SInvoiced?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                // The order counts as complete only when both the customer side and the supplier
                // side are flagged invoiced.
                string orderComp = (cInvoiced == "Y" && sInvoiced == "Y") ? "Y" : "N";

                // The order date, or today when none is sent, also serves as the customer invoice
                // date when CInvDate is absent.
                DateTime invDate = request.OrderDate ?? DateTime.Today;
                // The period is year times 100 plus month, so it reads as a four-digit year
                // followed by a two-digit month and sorts numerically.
                int currentPeriod = (invDate.Year * 100) + invDate.Month;

                // A positive period from the request always wins. Otherwise the period is the
                // order-date period only when that side is invoiced, and null when it is not. A
                // CInvPeriod of 0 on an invoiced order therefore becomes currentPeriod.
                int? finalCInvPeriod = (request.CInvPeriod.HasValue && request.CInvPeriod.Value > 0) ? request.CInvPeriod.Value : (cInvoiced == "Y" ? currentPeriod : null);
                int? finalSInvPeriod = (request.SInvPeriod.HasValue && request.SInvPeriod.Value > 0) ? request.SInvPeriod.Value : (sInvoiced == "Y" ? currentPeriod : null);

                // 3. Enforce Unique Docket (Wash Bay Tag / Order No)
                if (!string.IsNullOrWhiteSpace(request.Docket))
                {
                    // The docket is trimmed before comparison, and orders with CANCELORDER 'Y' are
                    // ignored. A docket held only by cancelled orders can therefore be reused.
                    int? existingDocketOrderNo = await conn.QueryFirstOrDefaultAsync<int?>(
                        "SELECT ORDERNO FROM washbaytrans WHERE CANCELORDER != 'Y' AND DOCKET = @Docket LIMIT 1;",
                        new { Docket = request.Docket.Trim() });
                    // A blank or absent docket skips this check entirely, so any number of orders
                    // may be saved without a docket.
                    if (existingDocketOrderNo.HasValue && existingDocketOrderNo.Value > 0)
                    {
                        // The error names both the trimmed docket and the order number that
                        // already holds it.
                        return BadRequest(new { error = $"Wash bay docket #{request.Docket.Trim()} is already used by active Washbay Order #{existingDocketOrderNo.Value}." });
                    }
                }

                // Ensure required columns exist on the current tenant database
                await EnsureWashbayTransControllerColumnsAsync(conn);

                // An explicit positive chat id from the request is kept as is. A missing or
                // non-positive id is looked up below from the matching notification code.
                long? ctrlNotif = request.ControllerTelegramId;
                long? actrlNotif = request.AControllerTelegramId;

                // Lookup failures are swallowed, so each id stays as the request sent it. It may
                // still be null or non-positive when the code is blank, unmatched or the query
                // throws.
                try
                {
                    if (!(ctrlNotif.HasValue && ctrlNotif.Value > 0) && !string.IsNullOrWhiteSpace(request.ControllerNotification))
                    {
                        // The first workemail row whose SLNCODE matches the trimmed code and has a
                        // positive chat id is used. When no row matches, the result is null.
                        ctrlNotif = await conn.QueryFirstOrDefaultAsync<long?>(
                            "SELECT telegram_chat_id FROM workemail WHERE SLNCODE = @Code AND telegram_chat_id IS NOT NULL AND telegram_chat_id > 0 LIMIT 1;",
                            new { Code = request.ControllerNotification.Trim() });
                    }

                    if (!(actrlNotif.HasValue && actrlNotif.Value > 0) && !string.IsNullOrWhiteSpace(request.AControllerNotification))
                    {
                        // This is the same lookup as for the primary controller, applied
                        // independently to the alternate controller code.
                        actrlNotif = await conn.QueryFirstOrDefaultAsync<long?>(
                            "SELECT telegram_chat_id FROM workemail WHERE SLNCODE = @Code AND telegram_chat_id IS NOT NULL AND telegram_chat_id > 0 LIMIT 1;",
                            new { Code = request.AControllerNotification.Trim() });
                    }
                }
                catch { }

                // 4. Enforce Unique Supplier Invoice (Supplier Code + Supplier Invoice No)
                if (string.Equals(sInvoiced, "Y", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(request.SInvNo) &&
                    !string.IsNullOrWhiteSpace(request.SupplierCode))
                {
                    // Delegate to unified validation service if available
                    if (_supplierInvoiceValidator != null)
                    {
                        // The check runs only for a supplier-invoiced order that has both an
                        // invoice number and a supplier code. It uses trimmed values and the same
                        // open connection, and it passes no exclusion arguments.
                        var dupCheck = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                            request.SupplierCode.Trim(), request.SInvNo.Trim(), null, null, null, conn);
                        // A null result from the validator is treated as "no duplicate", and the
                        // save continues.
                        if (dupCheck != null && dupCheck.IsDuplicate)
                        {
                            // The whole validator result is returned alongside its message, so the
                            // client can show which record clashes.
                            return BadRequest(new {
                                error = dupCheck.ErrorMessage,
                                duplicateInfo = dupCheck
                            });
                        }
                    }
                    else
                    {
                        // When no validator is available, this inline check compares invoice
                        // numbers trimmed and case-insensitively. The supplier code must match
                        // exactly, and cancelled orders are ignored. For example, " inv-12 "
                        // matches a stored "INV-12" for the same supplier.
                        int? existingOrderNo = await conn.QueryFirstOrDefaultAsync<int?>(
                            "SELECT ORDERNO FROM washbaytrans WHERE CANCELORDER != 'Y' AND SUPPLIERCODE = @SupplierCode AND UPPER(TRIM(SINVNO)) = UPPER(TRIM(@SInvNo)) LIMIT 1;",
                            new { SupplierCode = request.SupplierCode.Trim(), SInvNo = request.SInvNo.Trim() });

                        // Only a positive ORDERNO counts as a clash. A null result means no active
                        // order holds this invoice.
                        if (existingOrderNo.HasValue && existingOrderNo.Value > 0)
                        {
                            // The message reports the trimmed invoice number, the supplier code
                            // and the clashing order number.
                            return BadRequest(new { error = $"Supplier invoice #{request.SInvNo.Trim()} for supplier {request.SupplierCode.Trim()} has already been captured in Order #{existingOrderNo.Value}." });
                        }
                    }
                }

                // The variable is assigned inside the transaction and read after the commit by
                // every follow-up step.
                int newOrderNo;

                // 5. Compile Multi-Wash-Types array
                var validWashTypes = new List<int>();
                // WashTypesList takes precedence over the plain WashTypes list. The ids are copied
                // as sent, before any name resolution, and later feed the TFN product lookup and
                // the fallback junction inserts.
                if (request.WashTypesList != null && request.WashTypesList.Count > 0)
                {
                    validWashTypes.AddRange(request.WashTypesList.Select(w => w.WashType));
                }
                else if (request.WashTypes != null && request.WashTypes.Count > 0)
                {
                    // The plain list is used only when WashTypesList is null or empty.
                    validWashTypes.AddRange(request.WashTypes);
                }

                // --- Generate Invoice Workst Number (for Local/Customer) ---
                string generatedWorkstNumber = string.Empty;
                // A document number is drawn only for customer-invoiced orders. Otherwise CINVNO
                // is saved as an empty string.
                if (cInvoiced == "Y")
                {
                    string subCodeSafe = Convert.ToString(request.SubCode ?? "").Trim();
                    // A trimmed SubCode of "999999" or "0" selects the OWASHBAY sequence and the
                    // OWI invoice code. Any other value, including blank, selects WASHBAY and AWI.
                    bool isOwnFleet = string.Equals(subCodeSafe, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subCodeSafe, "0");
                    string sequenceType = isOwnFleet ? "OWASHBAY" : "WASHBAY";
                    
                    // Fetch Invoice Prefix
                    string invCode = isOwnFleet ? "OWI" : "AWI";
                    // The prefix is resolved from the chosen sequence type and invoice code on the
                    // shared connection.
                    string invoicePrefix = await GetInvoicePrefixAsync(conn, sequenceType, invCode);

                    if (_documentSequenceService != null)
                    {
                        try
                        {
                            // The next number is drawn from the document sequence service for the
                            // chosen sequence type and prefix.
                            generatedWorkstNumber = await _documentSequenceService.GetNextDocumentNumberAsync(sequenceType, invoicePrefix, 1, 6, "Depot & Toll");
                        }
                        catch
                        {
                            // If the sequence service throws, the number falls back to the prefix
                            // followed by "000001". The same fallback applies when no service is
                            // registered.
                            generatedWorkstNumber = invoicePrefix + "000001";
                        }
                    }
                    else
                    {
                        generatedWorkstNumber = invoicePrefix + "000001";
                    }
                }

                // The helpers called since the first open share this connection. Re-checking its
                // state means BeginTransaction always receives an open connection.
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                // Every write from here to the commit uses this transaction. These writes are the
                // vehicle and trailer provisioning, the order row, the wash-type rows and the
                // trailer rows. A failure in any of them rolls back all of them.
                using var transaction = conn.BeginTransaction();
                try
                {
                    // Pre-provision any new subcontractor vehicle and its assigned trailers dynamically
                    await VehicleProvisioningHelper.EnsureSubcontractorVehicleExistsAsync(
                        conn,
                        request.HorseRegNo,
                        request.FleetNo,
                        request.SubCode,
                        transaction,
                        request.VehGroup);

                    // Trailers are provisioned with the same precedence used for the junction rows
                    // below. TrailersList wins over Trailers, and blank registrations are skipped
                    // in both.
                    if (request.TrailersList != null && request.TrailersList.Count > 0)
                    {
                        foreach (var t in request.TrailersList.Where(x => !string.IsNullOrWhiteSpace(x.TrailerRegNo)))
                        {
                            await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(
                                conn,
                                t.TrailerRegNo!,
                                null,
                                request.SubCode,
                                transaction,
                                null,
                                1);
                        }
                    }
                    else if (request.Trailers != null && request.Trailers.Count > 0)
                    {
                        foreach (var trlReg in request.Trailers.Where(x => !string.IsNullOrWhiteSpace(x)))
                        {
                            await VehicleProvisioningHelper.EnsureSubcontractorTrailerExistsAsync(
                                conn,
                                trlReg,
                                null,
                                request.SubCode,
                                transaction,
                                null,
                                1);
                        }
                    }

                    // The batch inserts the order and then selects LAST_INSERT_ID. CAPTUREDATETIME
                    // comes from the database clock, and CANCELORDER always starts as 'N'.
                    string insertSql = @"
                            INSERT INTO washbaytrans (
                                HORSEREGNO, FLEETNO, ORDERDATE, MANUALTRAN, DEPOTCODE, DEPOTPRICE, AMOUNT, SUBCODE,
                                CAPTUREDATETIME, CAPTUREBY, CANCELORDER, PASTELREF, EXPORTED, DOCKET, LOADCON, DRIVER,
                                TIMEIN, TIMEOUT, MEMO, PREVCOMMODITY, PREVCOMMDESC, NEXTCOMMODITY, NEXTCOMMDESC,
                                VEHGROUP, VEHTYPES, COSTGROUP, externalorderno,
                                CINVOICED, CINVNO, CINVDATE, CINVPERIOD, CINVEXCL, CINVVAT, CINVINCL, CVATPERC,
                                SINVOICED, SINVNO, SINVDATE, SINVPERIOD, SINVEXCL, SINVVAT, SINVINCL, SVATPERC,
                                ORDERCOMP, SUPPLIERCODE, ORDERCOSTPRICE, INVOICECOSTPRICE,
                                controllernotification, acontrollernotification, controller_telegram_id, acontroller_telegram_id
                            ) VALUES (
                                @HorseRegNo, @FleetNo, @OrderDate, @ManualTran, @DepotCode, @DepotPrice, @Amount, @SubCode,
                                NOW(), @CaptureBy, 'N', @PastelRef, @Exported, @Docket, @LoadCon, @Driver,
                                @TimeIn, @TimeOut, @Memo, @PrevCommodity, @PrevCommDesc, @NextCommodity, @NextCommDesc,
                                @VehGroup, @VehTypes, @CostGroup, @ExternalOrderNo,
                                @CInvoiced, @CInvNo, @CInvDate, @CInvPeriod, @CInvExcl, @CInvVat, @CInvIncl, @CVatPerc,
                                @SInvoiced, @SInvNo, @SInvDate, @SInvPeriod, @SInvExcl, @SInvVat, @SInvIncl, @SVatPerc,
                                @OrderComp, @SupplierCode, @OrderCostPrice, @InvoiceCostPrice,
                                @ControllerNotification, @AControllerNotification, @ControllerTelegramId, @AControllerTelegramId
                            );
                            SELECT LAST_INSERT_ID();";

                    // ExecuteScalarAsync returns the id from the trailing SELECT, which becomes
                    // the new order number. CINVNO is always the generated number here, and any
                    // CInvNo sent in the request is not stored. CINVDATE is null unless the
                    // customer side is invoiced. Missing ManualTran and Exported default to "Y"
                    // and "N". INVOICECOSTPRICE falls back to orderCost.
                    newOrderNo = await conn.ExecuteScalarAsync<int>(insertSql, new
                    {
                        HorseRegNo = request.HorseRegNo?.Trim()?.ToUpper(),
                        FleetNo = request.FleetNo?.Trim()?.ToUpper(),
                        OrderDate = request.OrderDate ?? DateTime.Today,
                        ManualTran = request.ManualTran ?? "Y",
                        DepotCode = request.DepotCode,
                        DepotPrice = request.DepotPrice ?? amount,
                        Amount = amount,
                        SubCode = request.SubCode?.Trim(),
                        CaptureBy = cid,
                        PastelRef = request.PastelRef?.Trim(),
                        Exported = request.Exported ?? "N",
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

                        CInvoiced = cInvoiced,
                        CInvNo = generatedWorkstNumber, // Use generated internal workst number
                        CInvDate = cInvoiced == "Y" ? (request.CInvDate ?? invDate) : (DateTime?)null,
                        CInvPeriod = finalCInvPeriod,
                        CInvExcl = cInvExcl,
                        CInvVat = cInvVat,
                        CInvIncl = cInvIncl,
                        CVatPerc = cVatPerc,

                        SInvoiced = sInvoiced,
                        SInvNo = request.SInvNo?.Trim(),
                        SInvDate = request.SInvDate,
                        SInvPeriod = finalSInvPeriod,
                        SInvExcl = sInvExcl,
                        SInvVat = sInvVat,
                        SInvIncl = sInvIncl,
                        SVatPerc = sVatPerc,

                        OrderComp = orderComp,
                        SupplierCode = request.SupplierCode?.Trim(),
                        OrderCostPrice = orderCost,
                        ControllerNotification = request.ControllerNotification?.Trim(),
                        AControllerNotification = request.AControllerNotification?.Trim(),
                        ControllerTelegramId = ctrlNotif,
                        AControllerTelegramId = actrlNotif,
                        InvoiceCostPrice = request.InvoiceCostPrice ?? orderCost
                    }, transaction);

                    // Save Multi-Wash-Types to junction table
                    if (request.WashTypesList != null && request.WashTypesList.Count > 0)
                    {
                        // Each entry gives one junction row. These entries are not de-duplicated,
                        // unlike the plain id list below.
                        foreach (var t in request.WashTypesList)
                        {
                            int typeId = t.WashType;
                            // An id outside 1 to 999 that comes with a name is resolved by that
                            // name instead. An out-of-range id without a name is kept as sent, so
                            // 1500 with no name is still inserted, while 0 or a negative id is
                            // dropped at the check below.
                            if (!(typeId > 0 && typeId < 1000) && !string.IsNullOrWhiteSpace(t.WashTypeName))
                            {
                                var tName = t.WashTypeName.Trim();
                                // Names are matched trimmed and case-insensitively. For example, "
                                // interior" finds an existing "INTERIOR" row.
                                int? existingTypeId = await conn.QueryFirstOrDefaultAsync<int?>(
                                    "SELECT `NO` FROM washtypes WHERE UPPER(TRIM(`NAME`)) = UPPER(@Name) LIMIT 1;",
                                    new { Name = tName }, transaction);

                                if (existingTypeId.HasValue && existingTypeId.Value > 0)
                                {
                                    typeId = existingTypeId.Value;
                                }
                                else
                                {
                                    // An unknown name creates a new washtypes row inside the same
                                    // transaction. A rollback therefore also removes that row.
                                    typeId = await conn.ExecuteScalarAsync<int>(
                                        "INSERT INTO washtypes (`NAME`) VALUES (@Name); SELECT LAST_INSERT_ID();",
                                        new { Name = tName }, transaction);
                                }
                            }

                            // Only positive ids produce a junction row. A missing DepotCode is
                            // stored as 0.
                            if (typeId > 0)
                            {
                                await conn.ExecuteAsync(
                                    "INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE) VALUES (@OrderNo, @WashType, @DepotCode);",
                                    new { OrderNo = newOrderNo, WashType = typeId, DepotCode = request.DepotCode ?? 0 }, transaction);
                            }
                        }
                    }
                    else
                    {
                        // Duplicates and non-positive ids are dropped, so [3, 3, 0, 5] inserts
                        // rows for 3 and 5 only.
                        var distinctValidWashTypes = validWashTypes.Distinct().Where(w => w > 0);
                        foreach (var typeId in distinctValidWashTypes)
                        {
                            await conn.ExecuteAsync(
                                "INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE) VALUES (@OrderNo, @WashType, @DepotCode);",
                                new { OrderNo = newOrderNo, WashType = typeId, DepotCode = request.DepotCode ?? 0 }, transaction);
                        }
                    }

                    // Save Multi-Trailers to junction table
                    if (request.TrailersList != null && request.TrailersList.Count > 0)
                    {
                        // The counter advances only when an entry has no explicit TrailerPos. For
                        // example, positions [null, 3, null] are saved as 1, 3 and 2.
                        int pos = 1;
                        foreach (var t in request.TrailersList.Where(x => !string.IsNullOrWhiteSpace(x.TrailerRegNo)))
                        {
                            await conn.ExecuteAsync(
                                "INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS) VALUES (@OrderNo, @TrailerRegNo, @TrailerPos);",
                                new { OrderNo = newOrderNo, TrailerRegNo = t.TrailerRegNo.Trim().ToUpper(), TrailerPos = t.TrailerPos ?? pos++ }, transaction);
                        }
                    }
                    else if (request.Trailers != null && request.Trailers.Count > 0)
                    {
                        // Plain registrations are numbered 1, 2, 3 and so on in list order. Blank
                        // entries are skipped and do not consume a number.
                        int pos = 1;
                        foreach (var trlReg in request.Trailers.Where(t => !string.IsNullOrWhiteSpace(t)))
                        {
                            await conn.ExecuteAsync(
                                "INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS) VALUES (@OrderNo, @TrailerRegNo, @TrailerPos);",
                                new { OrderNo = newOrderNo, TrailerRegNo = trlReg.Trim().ToUpper(), TrailerPos = pos++ }, transaction);
                        }
                    }
                    // Once this commit runs, the order exists. The steps below run outside the
                    // transaction on the same connection.
                    transaction.Commit();
                }
                catch
                {
                    // The rollback undoes every write above, including any new washtypes rows. The
                    // rethrow sends the error to the outer handler, which returns a 500.
                    transaction.Rollback();
                    throw;
                }
                // ---- Audit Trail ----
                if (string.Equals(cInvoiced, "Y", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sInvoiced, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    // The audit transactions are synchronised only when at least one side is
                    // flagged invoiced. This runs after the commit and outside any transaction.
                    await SyncWashbayAuditTransAsync(conn, newOrderNo, cid);
                }

                // ---- TFN Push (Optional) ----
                dynamic? tDepot = null;
                // The depot row drives the TFN push, the auto-invoice check and the intercompany
                // push. When there is no positive DepotCode or the lookup fails, tDepot stays null
                // and all three are skipped.
                if (request.DepotCode.HasValue && request.DepotCode.Value > 0)
                {
                    try
                    {
                        // Each optional depot column that is missing is replaced by a literal 'N'
                        // or '' under the same alias. The dynamic row therefore always exposes the
                        // same properties.
                        var depotCols = await GetWashbayDepotsColumnsAsync(conn);
                        string tfnOnlineLinkCol = depotCols.Contains("tfn_onlinelink") ? "tfn_onlinelink" : "'N'";
                        string tfnAutoCreateCol = depotCols.Contains("tfn_autocreate") ? "tfn_autocreate" : "'N'";
                        string tfnDepotCodeCol = depotCols.Contains("tfn_depotcode") ? "tfn_depotcode" : "''";
                        string tfnSupplierCol = depotCols.Contains("tfn_supplier") ? "tfn_supplier" : "''";

                        // The st_onlinelink and st_autocreate columns are selected directly
                        // without probing. If either is absent, the query throws, the catch
                        // swallows it and tDepot stays null.
                        tDepot = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            $"SELECT DEPOTCODE, DEPOTNAME, {tfnOnlineLinkCol} AS tfn_onlinelink, {tfnAutoCreateCol} AS tfn_autocreate, {tfnDepotCodeCol} AS tfn_depotcode, {tfnSupplierCol} AS tfn_supplier, st_onlinelink, st_autocreate FROM washbay_depots WHERE DEPOTCODE = @DepotCode LIMIT 1;",
                            new { DepotCode = request.DepotCode.Value });
                    }
                    catch { }
                }

                // These three values record the TFN outcome. They feed the auto-invoice condition,
                // the success message and the response body.
                string? tfnOrderNo = null;
                bool tfnPushed = false;
                string? tfnError = null;

                // A push is attempted only when the depot row loaded, a TFN service is registered
                // and the depot's online-link flag is "Y" in any case.
                if (tDepot != null && _tfnService != null && string.Equals(Convert.ToString(tDepot.tfn_onlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Retrieve main API server settings
                        var apiServer = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT 
                                    apiurl AS Url, 
                                    apiuser AS Username, 
                                    apipassword AS Password, 
                                    COALESCE(apiaccount, '') AS AccountNumber
                                FROM apiservers 
                                WHERE apino = 1 
                                   OR UPPER(TRIM(apitype)) LIKE '%TFN%' 
                                   OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                                ORDER BY apino ASC 
                                LIMIT 1;");

                        // A missing server row or missing fields become empty strings rather than
                        // nulls. The URL also loses any trailing slash.
                        string tUser = (apiServer?.Username?.ToString() ?? "").Trim();
                        string tPass = (apiServer?.Password?.ToString() ?? "").Trim();
                        // The depot's own TFN supplier value takes precedence, and the server
                        // account number is used only when that value is blank.
                        string tfnCustomerNumber = !string.IsNullOrWhiteSpace(tDepot.tfn_supplier?.ToString())
                            ? tDepot.tfn_supplier.ToString().Trim()
                            : (apiServer?.AccountNumber?.ToString() ?? "").Trim();
                        string tUrl = (apiServer?.Url?.ToString() ?? "").Trim().TrimEnd('/');

                        string tfnDepotCode = Convert.ToString(tDepot.tfn_depotcode ?? "").Trim();
                        // A non-numeric or empty TFN depot code leaves supplierNumberTfn at 0,
                        // because TryParse sets 0 on failure. The result is not checked.
                        int.TryParse(tfnDepotCode, out int supplierNumberTfn);

                        string? tfnProductCode = "W";
                        // The product code defaults to "W". It is replaced only when the first
                        // wash-type id as sent resolves to a name, and that name matches a product
                        // for this TFN depot number by title substring or exact code.
                        if (validWashTypes.Count > 0)
                        {
                            // 1. Resolve the physical wash type name from washtypes table
                            string? resolvedTypeName = await conn.QueryFirstOrDefaultAsync<string>(
                                "SELECT `NAME` FROM washtypes WHERE `NO` = @No LIMIT 1;",
                                new { No = validWashTypes.First() });

                            // 2. Query active TFN catalog for a product code matching that name
                            if (!string.IsNullOrWhiteSpace(resolvedTypeName))
                            {
                                // The title match is case-insensitive only on the column side. The
                                // pattern keeps the name's original case while the code comparison
                                // uses the uppercased name.
                                string? pCodeMatched = await conn.QueryFirstOrDefaultAsync<string>(
                                    "SELECT product_code FROM tfn_washbay_products WHERE depot_number = @DepotNum AND (UPPER(product_title) LIKE @Pattern OR UPPER(product_code) = @Code) LIMIT 1;",
                                    new { DepotNum = supplierNumberTfn, Pattern = $"%{resolvedTypeName.Trim()}%", Code = resolvedTypeName.Trim().ToUpper() });

                                if (!string.IsNullOrWhiteSpace(pCodeMatched))
                                {
                                    tfnProductCode = pCodeMatched;
                                }
                            }
                        }

                        DateTime orderDt = request.OrderDate ?? DateTime.Today;

                        // The allocation prefers cost, then the sale amount, then a floor of 1.00.
                        // For example, with orderCost 0 and amount 250, the allocation is 250.
                        decimal allocAmount = orderCost > 0m ? orderCost : (amount > 0m ? amount : 1.00m);

                        var payload = new TfnOrderSerializable
                        {
                            CustomerNumber = tfnCustomerNumber,
                            CustomerReference = newOrderNo.ToString(),
                            EntriesCompleteAfterFirstUse = true,
                            Entries = new List<TfnOrderEntrySerializable>
                            {
                                new TfnOrderEntrySerializable
                                {
                                    // There is exactly one entry, at position 0. Spaces are
                                    // removed from the vehicle registration, and the validity
                                    // window runs for three days from the order date.
                                    Position = 0,
                                    ProductCode = string.IsNullOrWhiteSpace(tfnProductCode) ? "W" : tfnProductCode,
                                    SupplierNumber = supplierNumberTfn,
                                    VehicleRegistration = (request.HorseRegNo ?? "").Replace(" ", "").ToUpper(),
                                    DriverCellNumber = (request.Driver ?? "").Trim(),
                                    MaxAllocation = Convert.ToDouble(allocAmount),
                                    ValidDateStart = orderDt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                                    ValidDateEnd = orderDt.AddDays(3.0).ToString("yyyy-MM-ddTHH:mm:ssZ")
                                }
                            }
                        };

                        // The call receives the server credentials and customer number resolved
                        // above.
                        var tfnRes = await _tfnService.CreateOrderAsync(tUrl, tUser, tPass, tfnCustomerNumber, payload);
                        // A push counts as successful only when the service reports success and
                        // also returns a non-blank order number.
                        if (tfnRes.Success && !string.IsNullOrWhiteSpace(tfnRes.OrderNumber))
                        {
                            tfnOrderNo = tfnRes.OrderNumber;
                            tfnPushed = true;
                            // The TFN order and virtual card numbers are stored on the order, and
                            // any previous error message is cleared.
                            await conn.ExecuteAsync(@"
                                    UPDATE washbaytrans 
                                    SET tfnorderno = @TfnOrderNo, 
                                        tfnvirtualcardnumber = @VirtualCardNo,
                                        tfnpushed = 'Y', 
                                        tfnerrormsg = NULL
                                    WHERE ORDERNO = @OrderNo;",
                                new { TfnOrderNo = tfnRes.OrderNumber, VirtualCardNo = tfnRes.VirtualCardNumber, OrderNo = newOrderNo });
                        }
                        else
                        {
                            // On failure the service message is stored, or a default text when it
                            // is null. The same text is also returned to the client.
                            tfnPushed = false;
                            tfnError = tfnRes.Message ?? "TFN Order authorization failed.";
                            await conn.ExecuteAsync(@"
                                    UPDATE washbaytrans 
                                    SET tfnpushed = 'N', 
                                        tfnerrormsg = @ErrorMsg
                                    WHERE ORDERNO = @OrderNo;",
                                new { ErrorMsg = tfnError, OrderNo = newOrderNo });
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception is recorded on the order as a TFN error rather than failing
                        // the request. If recording it also fails, that error is swallowed.
                        tfnError = $"TFN push error: {ex.Message}";
                        try
                        {
                            await conn.ExecuteAsync(@"UPDATE washbaytrans SET tfnpushed = 'N', tfnerrormsg = @ErrorMsg WHERE ORDERNO = @OrderNo;",
                                new { ErrorMsg = tfnError, OrderNo = newOrderNo });
                        }
                        catch { }
                    }
                }

                // ---- Auto-invoice for non-manual orders on auto-create or linked depots ----
                AutoInvoiceResult? autoInvoiceRes = null;
                if (tDepot != null)
                {
                    try
                    {
                        // The depot flags are uppercased for comparison. Missing values become
                        // empty strings and so count as not set.
                        string tfnAutoCreate = Convert.ToString(tDepot.tfn_autocreate ?? "").ToUpper();
                        string stAutoCreate = Convert.ToString(tDepot.st_autocreate ?? "").ToUpper();
                        string tfnOnlineLink = Convert.ToString(tDepot.tfn_onlinelink ?? "").ToUpper();
                        // A null ManualTran counts as manual, because it defaults to "Y" here as
                        // in the insert. Only an explicit non-"Y" value enables auto-invoicing.
                        bool isManual = string.Equals(request.ManualTran ?? "Y", "Y", StringComparison.OrdinalIgnoreCase);

                        // A non-manual order is auto-invoiced when the depot auto-creates on
                        // either flag, or when it is TFN-linked and this request's push succeeded.
                        if (!isManual && (tfnAutoCreate == "Y" || stAutoCreate == "Y" || (tfnOnlineLink == "Y" && tfnPushed)))
                        {
                            // The request's own invoice numbers are passed on to the auto-invoice
                            // step. Any failure is swallowed and leaves autoInvoiceRes null.
                            autoInvoiceRes = await ExecuteAutoInvoiceAsync(conn, newOrderNo, cid, request.CInvNo, request.SInvNo);
                        }
                    }
                    catch { }
                }

                // ---- Auto-Inter Company Push (Optional) ----
                WashbayIntercompanyOrderPushResult? interCompanyRes = null;
                // The push needs a loaded depot row, a registered invoicing service and an
                // st_onlinelink value of "Y" after trimming.
                if (tDepot != null && _washbayInvoicingService != null && string.Equals(Convert.ToString(tDepot.st_onlinelink ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        interCompanyRes = await _washbayInvoicingService.PushIntercompanyWashbayOrderAsync(newOrderNo, conn);
                    }
                    catch (Exception ex)
                    {
                        // A push exception is only written to the console. interCompanyRes stays
                        // null, so the order is archived locally below.
                        Console.WriteLine($"[Washbay Intercompany Push Error]: Order #{newOrderNo}: {ex.Message}");
                    }
                }

                // ---- Archive to history unless pushed to the sister company ----
                if (interCompanyRes == null || !interCompanyRes.Success)
                {
                    // The order is archived unless the intercompany push returned success. When
                    // the push was skipped, threw or reported failure, it is archived.
                    await ArchiveWashbayOrderToHistAsync(conn, null, newOrderNo);
                }

                // Audit Log
                await _auditService.LogAsync(
                    "washbaytrans",
                    newOrderNo.ToString(),
                    "CREATE_WASHBAY_ORDER",
                    HttpContext,
                    null,
                    request,
                    $"Created washbay order #{newOrderNo} for Reg {request.HorseRegNo} (SubCode: {request.SubCode}, Amount: {amount:C})",
                    cid,
                    uid
                );

                // Refresh offline snapshot cache for this tenant DB in the background
                string currentWashbayDb = _dbConnectionFactory.DatabaseName;
                // The database name is read into a local first, so the background task uses this
                // request's tenant. The response does not wait for the export, and its errors are
                // discarded.
                _ = Task.Run(async () => {
                    try { await ExportAllWashbayDataToLocalJson(currentWashbayDb); }
                    catch { /* best-effort; do not surface snapshot errors to user */ }
                });

                // Prefer the sister company's PastelRef; fall back to the local PastelRef.
                var washbayPastelRef = interCompanyRes?.RemotePastelRef ?? (request.PastelRef ?? "");

                // The message takes the first match in this order: TFN push success, then
                // auto-invoice success, then intercompany success, then a plain or TFN-note
                // message. The response fields still report every outcome.
                string successMsg;
                if (tfnPushed == true)
                {
                    // An auto-invoice suffix is appended only when auto-invoicing also succeeded.
                    successMsg = $"Washbay order #{newOrderNo} created, authorized on TFN (Order #{tfnOrderNo})" +
                                 (autoInvoiceRes != null && autoInvoiceRes.Success ? $", and auto-invoiced (Customer: {autoInvoiceRes.CInvNo}, Supplier: {autoInvoiceRes.SInvNo})" : "") +
                                 ".";
                }
                else if (autoInvoiceRes != null && autoInvoiceRes.Success)
                {
                    // This branch is reached only when the TFN push did not succeed.
                    successMsg = $"Washbay order #{newOrderNo} created and auto-invoiced (Customer: {autoInvoiceRes.CInvNo}, Supplier: {autoInvoiceRes.SInvNo}).";
                }
                else if (interCompanyRes != null && interCompanyRes.Success)
                {
                    // The PastelRef shown is the sister company's value when the push returned
                    // one. Otherwise it is the value sent in the request.
                    successMsg = $"Washbay order #{newOrderNo} created and pushed to sister company (PastelRef: #{washbayPastelRef}).";
                }
                else
                {
                    // A TFN error is mentioned only when no other step succeeded, even though the
                    // push may have failed in the earlier branches too.
                    successMsg = string.IsNullOrWhiteSpace(tfnError)
                        ? $"Washbay order #{newOrderNo} created successfully."
                        : $"Washbay order #{newOrderNo} created, with TFN note: {tfnError}";
                }

                // The response returns the new order number together with the outcome of each
                // optional step. Flags default to false when a step was skipped.
                return Ok(new
                {
                    orderNo = newOrderNo,
                    message = successMsg,
                    tfnOrderNumber = tfnOrderNo,
                    tfnPushed = tfnPushed,
                    tfnError = tfnError,
                    customerInvoiceNumber = autoInvoiceRes?.CInvNo,
                    supplierInvoiceNumber = autoInvoiceRes?.SInvNo,
                    autoInvoiced = autoInvoiceRes?.Success ?? false,
                    remoteOrderNo = interCompanyRes?.RemoteOrderNo,
                    pastelRef = washbayPastelRef,
                    interCompanyPushed = interCompanyRes?.Success ?? false
                });
            }
            catch (Exception ex)
            {
                // Errors from the connection, the pre-checks, the rolled-back transaction and any
                // uncaught post-commit step all arrive here. Only the exception message is
                // returned as detail.
                return StatusCode(500, new { error = "Failed to create washbay order", detail = ex.Message });
            }
        }
    }
}
