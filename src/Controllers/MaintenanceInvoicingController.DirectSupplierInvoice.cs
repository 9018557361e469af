/*
 * Records a supplier tax invoice captured directly against a supplier account and returns the
 * posted totals. The request is validated, the supplier is looked up, and the invoice number is
 * checked for uniqueness. Line amounts and VAT are then worked out, either from the request lines
 * or from a single fallback line built from request totals. A header row, one detail row per line
 * and an audit record are written on one shared connection and transaction, then committed
 * together. Document archiving and draft status updates run only after the commit, and a failure
 * in either of them does not change the response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// Posts the invoice in a single database transaction. Returns 400 for a missing payload,
        /// supplier code or invoice number, 404 for an unknown supplier, 409 for a duplicate
        /// invoice, 500 for any other failure, and 200 with totals on success.
        /// </summary>
        public async Task<IActionResult> RecordDirectSupplierInvoice([FromBody] DirectSupplierInvoiceRequest request)
        {
            // These checks run before a connection is created, so rejected requests cause no
            // database work.
            if (request == null)
                return BadRequest(new { message = "Request payload is required." });
            if (string.IsNullOrWhiteSpace(request.SupplierCode))
                return BadRequest(new { message = "Supplier account code is required." });
            if (string.IsNullOrWhiteSpace(request.InvoiceNo))
                return BadRequest(new { message = "Supplier Tax Invoice Number is required." });

            // The connection is opened only if the factory did not return it open, because
            // BeginTransaction needs an open connection.
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != ConnectionState.Open)
                connection.Open();
            // Every later query and insert passes this transaction, so the header, lines and audit
            // row are committed or rolled back as one unit.
            using var transaction = connection.BeginTransaction();

            try
            {
                // The trimmed code and number are the values used for the lookup, the uniqueness
                // check and every stored row. A missing invoice date becomes today, which then
                // drives the VAT rate and the period.
                var suppCode = request.SupplierCode.Trim();
                var invoiceNo = request.InvoiceNo.Trim();
                var invoiceDate = request.InvoiceDate ?? DateTime.Today;

                // COALESCE turns missing VAT, registration and address fields into empty strings,
                // so the header's address columns never receive nulls from this lookup.
                const string lookupSupplierSql = @"
                    SELECT CRNUMBER, CRNAME, 
                           COALESCE(CRE_VAT_NO, '') AS VatNo,
                           COALESCE(CRE_REG_NO, '') AS RegNo,
                           COALESCE(CRE_ADDRESS_NO1, '') AS Addr1,
                           COALESCE(CRE_ADDRESS_NO2, '') AS Addr2,
                           COALESCE(CRE_ADDRESS_NO3, '') AS Addr3,
                           COALESCE(CRE_ADDRESS_CODE, '') AS Addr4
                    FROM subgeneralinfo
                    WHERE CRNUMBER = @SuppCode LIMIT 1;";

                var supplierInfo = await connection.QueryFirstOrDefaultAsync(lookupSupplierSql, new { SuppCode = suppCode }, transaction);
                // Returning here inside the try skips Commit, and the using declaration disposes
                // the transaction before anything has been inserted.
                if (supplierInfo == null)
                    return NotFound(new { message = $"Supplier with account code '{suppCode}' was not found in the system." });

                // Runs before any insert, so a DuplicateSupplierInvoiceException thrown here
                // leaves nothing written and is answered with 409 by the catch below.
                await _supplierInvoiceValidator.EnforceUniqueSupplierInvoiceAsync(suppCode, invoiceNo, null, null, null, connection, transaction, null, null, request.DraftId);

                // A supplier counts as VAT-registered only when it has a non-blank VAT number.
                // Otherwise every line's VAT is forced to zero, whatever the line's own VAT flag
                // says.
                string suppVatNo = supplierInfo.VatNo ?? "";
                bool supplierIsVatRegistered = !string.IsNullOrWhiteSpace(suppVatNo);

                // The header totals are sums of each line's stored amounts in the multi-line path,
                // or come from the request in the fallback path.
                decimal totalExcl = 0m, totalVat = 0m, totalIncl = 0m;
                // The rate effective on the invoice date is the fallback for lines without their
                // own positive rate, and the only rate used in the single-line path.
                decimal vatPerc = await GetEffectiveVatRateAsync(connection, invoiceDate);
                var itemLines = new List<InvoiceItemLineDto>();

                // 5. Resolve and normalize the supplier invoice lines or standard single line fallback
                if (request.Lines != null && request.Lines.Count > 0)
                {
                    foreach (var line in request.Lines)
                    {
                        // A zero quantity is treated as 1, so a line with only a unit price still
                        // has a gross amount.
                        var qty = line.Qty != 0 ? line.Qty : 1m;
                        var rawUnitPrice = line.UnitPrice;
                        // When quantity and price are both negative, the gross is kept negative
                        // rather than positive. For example, qty -2 and price -10.005 give -20.01,
                        // while qty -2 and price 10 give -20.00 through the normal branch.
                        var rawGross = qty < 0m && rawUnitPrice < 0m
                            ? -Math.Round(Math.Abs(qty * rawUnitPrice), 2, MidpointRounding.AwayFromZero)
                            : Math.Round(qty * rawUnitPrice, 2, MidpointRounding.AwayFromZero);

                        var discPerc = line.DiscPerc;
                        var discTotal = line.DiscTotal;
                        // If no flag is supplied, it defaults to "Y" when a discount percentage is
                        // present and "N" otherwise.
                        var discPercCheck = line.DiscPercCheck ?? (discPerc > 0m ? "Y" : "N");

                        // With the flag "Y" and a positive percentage, any supplied DiscTotal is
                        // replaced. For example, a gross of 200.00 at 15% gives 30.00, and a gross
                        // of -200.00 gives -30.00.
                        if (discPercCheck == "Y" && discPerc > 0m)
                        {
                            discTotal = Math.Round(rawGross * (discPerc / 100m), 2, MidpointRounding.AwayFromZero);
                        }

                        // VAT applies only when the supplier is VAT-registered and the line is
                        // marked as a VAT item.
                        bool itemIsVatApplicable = supplierIsVatRegistered && line.VatItem;
                        var itemVatPerc = itemIsVatApplicable ? (line.VatPerc > 0m ? line.VatPerc : vatPerc) : 0m;
                        decimal lineTaxableExcl;
                        decimal lineVat;
                        decimal lineTotal;

                        // Inclusive-only lines have VAT backed out of the total. For example,
                        // 115.00 at 15% gives 115 / 1.15 = 100.00 excl and 15.00 VAT. Without VAT,
                        // excl equals the total.
                        if (line.AmountExcl == 0m && line.AmountIncl != 0m)
                        {
                            lineTotal = Math.Round(line.AmountIncl, 2, MidpointRounding.AwayFromZero);
                            lineTaxableExcl = itemIsVatApplicable && itemVatPerc > 0m
                                ? Math.Round(lineTotal / (1m + (itemVatPerc / 100m)), 2, MidpointRounding.AwayFromZero)
                                : lineTotal;
                            lineVat = itemIsVatApplicable
                                ? Math.Round(lineTotal - lineTaxableExcl, 2, MidpointRounding.AwayFromZero)
                                : 0m;
                        }
                        else
                        {
                            // An explicit AmountExcl wins. Otherwise gross minus discount is used.
                            // A negative gross is reduced in magnitude (-200.00 with a 30.00
                            // discount gives -170.00), and a positive result is floored at zero
                            // (20.00 gross with 30.00 discount gives 0).
                            lineTaxableExcl = line.AmountExcl != 0m
                                ? Math.Round(line.AmountExcl, 2, MidpointRounding.AwayFromZero)
                                : rawGross < 0m
                                    ? rawGross + Math.Abs(discTotal)
                                    : Math.Max(0m, rawGross - discTotal);
                            // A supplied VatAmount is kept only when AmountExcl was also supplied
                            // and both have the same sign. Otherwise VAT is calculated, for
                            // example 100.00 at 15% gives 15.00.
                            lineVat = itemIsVatApplicable
                                ? line.VatAmount != 0m && line.AmountExcl != 0m && Math.Sign(line.VatAmount) == Math.Sign(lineTaxableExcl)
                                    ? Math.Round(line.VatAmount, 2, MidpointRounding.AwayFromZero)
                                    : Math.Round(lineTaxableExcl * (itemVatPerc / 100m), 2, MidpointRounding.AwayFromZero)
                                : 0m;
                            // The line total is always recomputed as excl plus VAT in this branch,
                            // so any supplied AmountIncl is ignored once AmountExcl or a unit
                            // price drives the line.
                            lineTotal = Math.Round(lineTaxableExcl + lineVat, 2, MidpointRounding.AwayFromZero);
                        }

                        totalExcl += lineTaxableExcl;
                        totalVat  += lineVat;
                        totalIncl += lineTotal;

                        // ItemRefNo takes priority over StockCode as the stored stock code. When
                        // no unit price is given, it is derived as |excl / qty| rounded, and made
                        // negative for a positive qty with a negative excl (excl -50.00, qty 4
                        // gives -12.50). Category defaults to PART.
                        itemLines.Add(new InvoiceItemLineDto
                        {
                            StockCode = !string.IsNullOrWhiteSpace(line.ItemRefNo) ? line.ItemRefNo : line.StockCode,
                            ItemRefNo = line.ItemRefNo,
                            Description = !string.IsNullOrWhiteSpace(line.Description) ? line.Description.Trim() : "Workshop Direct Expense",
                            Qty = qty,
                            UnitPrice = rawUnitPrice != 0m
                                ? rawUnitPrice
                                : qty != 0m
                                    ? Math.Round(Math.Abs(lineTaxableExcl / qty), 2, MidpointRounding.AwayFromZero) * (qty > 0m && lineTaxableExcl < 0m ? -1m : 1m)
                                    : lineTaxableExcl,
                            DiscPerc = discPerc,
                            DiscTotal = discTotal,
                            DiscPercCheck = discPercCheck,
                            AmountExcl = lineTaxableExcl,
                            VatItem = itemIsVatApplicable,
                            VatPerc = itemVatPerc,
                            VatAmount = lineVat,
                            AmountIncl = lineTotal,
                            Category = line.Category ?? "PART",
                            SystemType = line.SystemType,
                            CostGroup = line.CostGroup,
                            TruckRegNo = line.TruckRegNo,
                            TrailerRegNo = line.TrailerRegNo,
                            VehCategory = line.VehCategory,
                            VehGroup = line.VehGroup,
                            GlAccount = line.GlAccount
                        });
                    }
                }
                else
                {
                    // Direct workshop expense or consumable (Single Line Fallback)
                    totalExcl = request.TotalExcl ?? 0m;
                    // Fallback VAT needs a registered supplier and a TaxOption other than "ZERO".
                    // A supplied VatAmount is preferred, and a computed one uses Math.Round's
                    // default midpoint-to-even rounding.
                    totalVat = supplierIsVatRegistered && request.TaxOption != "ZERO"
                        ? (request.VatAmount ?? Math.Round(totalExcl * (vatPerc / 100m), 2))
                        : 0m;
                    // A supplied TotalIncl is stored as given and is not compared with excl plus
                    // VAT.
                    totalIncl = request.TotalIncl ?? (totalExcl + totalVat);

                    // The single fallback line carries the request totals unchanged. It uses qty
                    // 1, unit price equal to excl, category MISC and system type 6, with the
                    // request's vehicle registrations.
                    itemLines.Add(new InvoiceItemLineDto
                    {
                        StockCode = "",
                        ItemRefNo = "",
                        Description = !string.IsNullOrWhiteSpace(request.Remarks) ? request.Remarks.Trim() : "Direct Workshop Expense / Consumables",
                        Qty = 1m,
                        UnitPrice = totalExcl,
                        DiscPerc = 0m,
                        DiscTotal = 0m,
                        DiscPercCheck = "N",
                        AmountExcl = totalExcl,
                        VatItem = supplierIsVatRegistered && request.TaxOption != "ZERO",
                        VatPerc = supplierIsVatRegistered && request.TaxOption != "ZERO" ? vatPerc : 0m,
                        VatAmount = totalVat,
                        AmountIncl = totalIncl,
                        Category = "MISC",
                        SystemType = 6,
                        TruckRegNo = request.RegNo,
                        TrailerRegNo = request.TrailerRegNo
                    });
                }

                // 6. Resolve the capturing user and the transaction period
                var userSln = GetCurrentUserSln(request.UserCode ?? request.SlnCode);
                // The user value is truncated to 20 characters for the header capture user and to
                // 15 for the detail TRANUSER and the audit identity.
                var sTranUser = userSln.Length > 20 ? userSln.Substring(0, 20) : userSln;
                var sCaptureUser = userSln.Length > 15 ? userSln.Substring(0, 15) : userSln;
                var sIdentity = userSln.Length > 15 ? userSln.Substring(0, 15) : userSln;

                // The period comes from the invoice date and the requested financial period, and
                // is resolved inside the open transaction before any insert.
                int transPeriod = await ResolveValidMaintenancePeriodAsync(connection, transaction, invoiceDate, request.FinPeriod);
                int siteCode = request.SiteCode ?? 1;

                // These header-level registrations fill in any line that has no truck or trailer
                // registration of its own, and the truck one also tags the audit entry.
                string logTruckReg = request.RegNo?.Trim() ?? "";
                string logTrailerReg = request.TrailerRegNo?.Trim() ?? "";

                // 8. Insert standard direct Supplier Invoice Header into stocktransheader
                const string insertHeaderSql = @"
                    INSERT INTO stocktransheader (
                        ACCOUNTCODE, ADDINFO1, ADDINFO2, ADDINFO3, ADDINFO4,
                        DELNO, DELDATE, ORDERNO, ORDERDATE, SITECODE,
                        TRANDATE, TRANREF, TRANCODE, TRANTYPE, TRANNO,
                        SUPPREF, TOTALEXCL, TOTALVAT, TOTALINCL,
                        REMARKS, CAPTUREDATE, CAPTUREUSER, proforma, totaldiscount
                    ) VALUES (
                        @AccountCode, @AddInfo1, @AddInfo2, @AddInfo3, @AddInfo4,
                        0, @TranDate, '0', '1899-12-30', @SiteCode,
                        @TranDate, @TranRef, 'CIN', 'CI', @TranNo,
                        @SuppRef, @TotalExcl, @TotalVat, @TotalIncl,
                        @Remarks, CURRENT_DATE(), @CaptureUser, 'N', 0.00
                    );";

                // The header is stored with TRANCODE 'CIN' and TRANTYPE 'CI', keyed by the
                // supplier's invoice number. Delivery and order fields get fixed placeholder
                // values, address lines come from the supplier record, and remarks default to a
                // text containing the invoice number.
                await connection.ExecuteAsync(insertHeaderSql, new
                {
                    AccountCode = suppCode,
                    AddInfo1 = (string)supplierInfo.Addr1 ?? "",
                    AddInfo2 = (string)supplierInfo.Addr2 ?? "",
                    AddInfo3 = (string)supplierInfo.Addr3 ?? "",
                    AddInfo4 = (string)supplierInfo.Addr4 ?? "",
                    TranDate = invoiceDate.Date,
                    SiteCode = siteCode,
                    TranRef = request.RefNo?.Trim() ?? "",
                    TranNo = invoiceNo,
                    SuppRef = request.DocketNo?.Trim() ?? "",
                    TotalExcl = totalExcl,
                    TotalVat = totalVat,
                    TotalIncl = totalIncl,
                    Remarks = string.IsNullOrWhiteSpace(request.Remarks) ? $"Direct Supplier Invoice #{invoiceNo}" : request.Remarks.Trim(),
                    CaptureUser = sTranUser
                }, transaction);

                // 9. Insert one or more detail lines in stocktransmisc for the selected supplier invoice
                foreach (var itemLine in itemLines)
                {
                    // A line counts as stock only when its stock code is non-blank, which sets
                    // STOCKITEM to "Y" or "N".
                    var isInventoryLine = !string.IsNullOrWhiteSpace(itemLine.StockCode);

                    // Each detail row stores the VAT-inclusive total as CREDITAMOUNT with
                    // DEBITAMOUNT 0, and the quantity as both DEBITQTY and STOCKQTY, with
                    // STOCKUPDATED 'N'.
                    const string insertDetailSql = @"
                    INSERT INTO stocktransmisc (
                        TRANTYPE, TRANNO, TRANDATE, TRANUSER, TRANPERIOD, ACCOUNTCODE,
                        STOCKITEM, STOCKCODE, STOCKDESCRIPTION, ORDERNO, REFNO, DELNO,
                        WAREHOUSENO, SITECODE, TOTAL, SUBTOTAL, VATAMOUNT, UNITPRICE,
                        DEBITQTY, CREDITQTY, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE,
                        CACCOUNT_EXPORT, SYSTEMDATETIME, SERIALITEM, SERIALNO, SERIALDATE,
                        STOCKREPLACE, VATPERC, VATITEM, STOCKQTY, STOCKUPDATED,
                        TRUCKREGNO, VEHCATEGORY, TRAILERREGNO, COSTGROUP, VEHGROUP,
                        glaccount, disctotal, discperc, discperccheck
                    ) VALUES (
                        'CI', @TranNo, @TranDate, @TranUser, @Period, @AccountCode,
                        @StockItem, @StockCode, @StockDesc, 0, @RefNo, 0,
                        0, @SiteCode, @Total, @Subtotal, @VatAmount, @UnitPrice,
                        @Qty, 0.00, 0.00, @Total, @SystemType,
                        'N', @TranDate, 0, '', '1899-12-30',
                        'N', @VatPerc, @VatItem, @Qty, 'N',
                        @TruckRegNo, @VehCategory, @TrailerRegNo, @CostGroup, @VehGroup,
                        @GlAccount, @DiscTotal, @DiscPerc, @DiscPercCheck
                    );";

                    // SystemType falls back to 6 when it is null or not positive. VATITEM is "Y"
                    // only for VAT lines with a nonzero VAT amount. RefNo uses the line reference,
                    // then the trimmed request reference.
                    await connection.ExecuteAsync(insertDetailSql, new
                    {
                        TranNo = invoiceNo,
                        TranDate = invoiceDate.Date,
                        TranUser = sCaptureUser,
                        Period = transPeriod,
                        AccountCode = suppCode,
                        StockItem = isInventoryLine ? "Y" : "N",
                        StockCode = itemLine.StockCode ?? "",
                        StockDesc = itemLine.Description,
                        RefNo = !string.IsNullOrWhiteSpace(itemLine.ItemRefNo) ? itemLine.ItemRefNo : request.RefNo?.Trim() ?? "",
                        SiteCode = siteCode,
                        Total = itemLine.AmountIncl,
                        Subtotal = itemLine.AmountExcl,
                        VatAmount = itemLine.VatAmount,
                        UnitPrice = itemLine.UnitPrice,
                        Qty = itemLine.Qty,
                        SystemType = itemLine.SystemType is > 0 ? itemLine.SystemType.Value : 6,
                        VatPerc = itemLine.VatPerc,
                        VatItem = itemLine.VatItem && itemLine.VatAmount != 0m ? "Y" : "N",
                        TruckRegNo = !string.IsNullOrWhiteSpace(itemLine.TruckRegNo) ? itemLine.TruckRegNo : logTruckReg,
                        VehCategory = itemLine.VehCategory ?? 0,
                        TrailerRegNo = !string.IsNullOrWhiteSpace(itemLine.TrailerRegNo) ? itemLine.TrailerRegNo : logTrailerReg,
                        CostGroup = itemLine.CostGroup ?? 0,
                        VehGroup = itemLine.VehGroup ?? 0,
                        GlAccount = itemLine.GlAccount ?? "",
                        DiscTotal = itemLine.DiscTotal,
                        DiscPerc = itemLine.DiscPerc,
                        DiscPercCheck = itemLine.DiscPercCheck ?? (itemLine.DiscPerc > 0 ? "Y" : "N")
                    }, transaction);
                }

                // 10. Record financial audit trail in audittrans
                await RecordFinancialAuditAsync(
                    connection, transaction, "CI", invoiceNo, suppCode, invoiceDate, 0m,
                    totalIncl, totalExcl, totalVat, 1m, totalExcl,
                    !string.IsNullOrWhiteSpace(logTruckReg) ? $"VEH-{logTruckReg}" : "DIRECT",
                    null,
                    string.IsNullOrWhiteSpace(request.Remarks)
                        ? $"Direct Maintenance Supplier Invoice #{invoiceNo} ({supplierInfo.CRNAME ?? suppCode})"
                        : request.Remarks.Trim(),
                    sIdentity, null, transPeriod, 6
                );

                // The commit comes after the audit record, so header, lines and audit become
                // permanent together. Nothing after this point can roll them back.
                transaction.Commit();

                // The existing document number is reported unless archiving returns a new one.
                var effectiveDocumentAutoNo = request.ExistingDocumentAutoNo;
                try
                {
                    // Archiving runs on the same connection without the committed transaction,
                    // tagged with the supplier, invoice number and category "MISC".
                    var archivedDocumentAutoNo = await ArchiveStagedSupplierInvoiceDocumentAsync(
                        connection,
                        request.StagedDocumentToken,
                        request.StagedDocumentFileName,
                        suppCode,
                        invoiceNo,
                        null,
                        "MISC");
                    // A null result from archiving keeps the caller's existing document number.
                    effectiveDocumentAutoNo = archivedDocumentAutoNo ?? request.ExistingDocumentAutoNo;

                    // The draft is marked as posted with the final document number. This happens
                    // inside the same guarded block, so a failure here still returns success.
                    await MarkDraftPostedIfPresentAsync(connection, request.DraftId, invoiceNo, suppCode, sTranUser, effectiveDocumentAutoNo);
                }
                catch (Exception)
                {
                    // The invoice is already committed; document archiving and draft status do not affect the posted result.
                }

                // The response repeats the totals that were written to the header, the number of
                // detail lines, and the resolved period.
                return Ok(new
                {
                    success = true,
                    message = $"Direct Supplier Invoice #{invoiceNo} successfully recorded to stocktransheader, stocktransmisc, and audittrans.",
                    invoiceNo,
                    supplierCode = suppCode,
                    supplierName = (string)(supplierInfo.CRNAME ?? suppCode),
                    transPeriod,
                    totalExcl,
                    totalVat,
                    totalIncl,
                    lineCount = itemLines.Count,
                    documentAutoNo = effectiveDocumentAutoNo
                });
            }
            catch (DuplicateSupplierInvoiceException dupEx)
            {
                // Rolls back everything written so far. The response is 409 with the exception
                // message and its Result, so the caller can see the conflicting invoice.
                transaction.Rollback();
                return Conflict(new
                {
                    message = dupEx.Message,
                    duplicateDetected = true,
                    duplicateResult = dupEx.Result
                });
            }
            catch (Exception ex)
            {
                // Any other failure before the commit rolls back all inserts and returns 500 with
                // the exception message.
                transaction.Rollback();
                return StatusCode(500, new { message = "Failed to record direct supplier invoice", error = ex.Message });
            }
        }
    }
}
