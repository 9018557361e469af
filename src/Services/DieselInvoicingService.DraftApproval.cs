/*
 * Approves one draft supplier invoice and posts it inside a single database transaction. The draft
 * row is read only while its status is DRAFT and is locked; its amounts and references are then
 * copied onto the matching dieseltrans order rows. The order is archived to the hist tables and an
 * audit trail entry of type CI is written, followed by a system audit entry. Finally the draft is
 * marked POSTED. Every helper receives the same connection and transaction, so either all of these
 * writes commit together or the catch block rolls them all back and returns a failed result.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        public async Task<InvoicingOperationResult> ApproveAndPostDraftInvoiceAsync(int draftId, string user = "SYSTEM")
        {
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                connection.Open();
                // Every statement and helper call below gets this transaction, so all steps
                // succeed or fail as one unit.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // 1. Fetch the draft invoice
                        dynamic? draft = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            @"
                    SELECT * FROM diesel_draft_invoices WHERE id = @Id AND status = 'DRAFT' FOR UPDATE",
                            new { Id = draftId }, transaction: transaction
                        );

                        // Null means either no row has this id or its status is no longer DRAFT.
                        // FOR UPDATE makes a second approval of the same draft wait on the lock;
                        // once this one commits, that approval finds no DRAFT row and ends here.
                        if (draft == null)
                        {
                            // No write has run yet, so leaving without an explicit rollback
                            // changes nothing.
                            return new InvoicingOperationResult { Success = false, Message = $"Draft invoice #{draftId} not found or already processed." };
                        }

                        // A null orderno makes this throw, and the catch block turns that into a
                        // failed result.
                        int orderNo = Convert.ToInt32(draft.orderno);
                        // A missing invoice number is built from the order, e.g. order 42 gives
                        // "INV-42".
                        string invoiceNo = Convert.ToString(draft.invoiceno ?? $"INV-{orderNo}");
                        string supplierCode = Convert.ToString(draft.suppliercode ?? "SUPPLIER");
                        decimal amount = Convert.ToDecimal(draft.orderamount ?? 0);
                        decimal liters = Convert.ToDecimal(draft.orderliters ?? 0);
                        // The dynamic value is cast to object before conversion; with no invoice
                        // date, today's date is used.
                        DateTime invoiceDate = draft.invoicedate != null ? Convert.ToDateTime((object)draft.invoicedate!) : DateTime.Today;
                        // The unit price is derived from the totals, e.g. 1500 over 1000 liters
                        // gives 1.5. Zero liters gives 0 rather than a division by zero.
                        decimal unitPrice = liters > 0 ? amount / liters : 0m;

                        // 2. Resolve actual user code and period
                        string resolvedUser = await ResolveActualUserCodeAsync(connection, user, transaction);
                        // The period comes from the invoice date, not the posting date, so a
                        // back-dated invoice is posted to its own period.
                        int period = await GetValidDieselPeriodAsync(connection, transaction, invoiceDate);

                        // 3. Update dieseltrans: CI Stage
                        await connection.ExecuteAsync(
                            @"
                    UPDATE dieseltrans 
                    SET SINVOICED = 'Y', 
                        ISDRAFT = 'N',
                        CRE_CODE = @SupplierCode,
                        CRE_INVNO = @InvoiceNo,
                        CRE_DATE = @InvoiceDate,
                        ORDERCOSTPRICE = CASE WHEN COALESCE(ORDERCOSTPRICE, 0) = 0 THEN @UnitPrice ELSE ORDERCOSTPRICE END,
                        INVOICECOSTPRICE = @UnitPrice,
                        SINVOICEAMOUNT = @Amount,
                        CRCONFIRM = 'Y',
                        CRCONFIRMBYCODE = @User,
                        CRCONFIRMDATE = CURDATE()
                    WHERE ODERNO = @OrderNo",
                            new
                            {
                                SupplierCode = supplierCode.Trim(),
                                InvoiceNo = invoiceNo.Trim(),
                                InvoiceDate = invoiceDate,
                                UnitPrice = unitPrice,
                                Amount = amount,
                                User = resolvedUser,
                                OrderNo = orderNo
                            },
                            transaction: transaction
                        );

                        // 4. Archive to hist tables
                        await ArchiveDieselOrderToHistAsync(connection, transaction, orderNo, histType: 2);

                        // 5. Write DIESELTRANSAUDIT stamp
                        await UpsertDieselAuditTrailAsync(
                            connection,
                            transaction,
                            orderNo,
                            tranType: "CI",
                            invoiceNo: invoiceNo.Trim(),
                            accountCode: supplierCode.Trim(),
                            tranDate: invoiceDate,
                            tranPeriod: period,
                            userCode: resolvedUser,
                            debitAmount: 0m,
                            creditAmount: amount,
                            subTotal: amount,
                            vatAmount: 0m,
                            qty: liters,
                            unitPrice: unitPrice
                        );

                        // 6. System Audit logging
                        await LogDieselSystemAuditAsync(
                            connection,
                            transaction,
                            "I",
                            "S",
                            orderNo,
                            resolvedUser,
                            invoiceNo.Trim(),
                            "Y",
                            $"Approved Draft Supplier Invoice {invoiceNo.Trim()} posted for Order #{orderNo}"
                        );

                        // 7. Update draft to POSTED
                        await connection.ExecuteAsync(
                            @"
                    UPDATE diesel_draft_invoices 
                    SET status = 'POSTED' 
                    WHERE id = @Id",
                            new { Id = draftId },
                            transaction: transaction
                        );

                        // Commit comes only after all seven steps, so an exception in any earlier
                        // step leaves nothing persisted.
                        transaction.Commit();

                        // ProcessedCount counts the draft. The number of dieseltrans rows changed
                        // by the update is not checked, so an order with no matching rows still
                        // reports success.
                        return new InvoicingOperationResult
                        {
                            Success = true,
                            Message = $"Draft invoice #{invoiceNo} for Order #{orderNo} approved and posted successfully.",
                            ProcessedCount = 1
                        };
                    }
                    catch (Exception ex)
                    {
                        // This rolls back every write made so far, including those made inside the
                        // helper methods.
                        transaction.Rollback();
                        // The full exception is logged against the draft id, while the caller
                        // receives only its message text.
                        _logger.LogError(ex, "Error approving draft invoice #{DraftId}", draftId);
                        return new InvoicingOperationResult
                        {
                            Success = false,
                            Message = "Failed to approve draft invoice: " + ex.Message
                        };
                    }
                }
            }
        }
    }
}
