/*
 * Posts two kinds of manual diesel transactions: standalone invoices, and credit or debit notes.
 * Each is written to its own register table and then to the shared audit trail and system log.
 * Both methods follow the same order: validate the request, open one connection and transaction,
 * create the register table if it is absent, resolve the acting user and the accounting period,
 * write the rows, then commit. Any exception rolls the transaction back and comes back as a failed
 * InvoicingOperationResult instead of being thrown. Only the note method also changes a client's
 * running balance in subgeneralinfo.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Creates a standalone manual diesel invoice, records it in the diesel_invoices register,
        /// and writes the matching audit trail and system log entries.
        /// </summary>
        /// <param name="request">Incoming standalone invoice contract.</param>
        /// <returns>Invoicing operation status model.</returns>
        public async Task<InvoicingOperationResult> CreateManualInvoiceAsync(ManualDieselInvoiceRequestDto request)
        {
            // The checks run in order before any database work, so a bad request returns the first
            // failure message and nothing is opened or written. The null check comes first, so the
            // later checks can read request members safely.
            if (request == null || string.IsNullOrWhiteSpace(request.InvoiceNo))
            {
                return new InvoicingOperationResult { Success = false, Message = "Invoice Number is required for manual invoice creation." };
            }
            if (string.IsNullOrWhiteSpace(request.AccountCode))
            {
                return new InvoicingOperationResult { Success = false, Message = "Supplier/Account Code is required." };
            }
            // Zero and negative values are both rejected for liters and for the total, so an
            // invoice must carry a positive quantity and a positive amount.
            if (request.Liters <= 0)
            {
                return new InvoicingOperationResult { Success = false, Message = "Liters must be greater than 0." };
            }
            if (request.TotalAmount <= 0)
            {
                return new InvoicingOperationResult { Success = false, Message = "Total Amount must be greater than 0." };
            }

            // One connection and one transaction carry every read and write below, so the register
            // row, audit entry and log entry are committed together or not at all.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // 1. Guarantee custom dedicated logging table exists
                var createTableSql = @"
                    CREATE TABLE IF NOT EXISTS diesel_invoices (
                        id INT AUTO_INCREMENT PRIMARY KEY,
                        invoiceno VARCHAR(100) NOT NULL,
                        invoicetype VARCHAR(50) DEFAULT 'SUPPLIER',
                        accountcode VARCHAR(50) NOT NULL,
                        accountname VARCHAR(150) NULL,
                        invoicedate DATETIME NOT NULL,
                        vehicleregno VARCHAR(50) NULL,
                        depotcode VARCHAR(50) NULL,
                        depotname VARCHAR(150) NULL,
                        liters DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        priceperliter DECIMAL(18,4) NOT NULL DEFAULT 0.0000,
                        subtotal DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        vatamount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        totalamount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        notes TEXT NULL,
                        createdby VARCHAR(100) DEFAULT 'SYSTEM',
                        status VARCHAR(50) DEFAULT 'POSTED',
                        createdat DATETIME DEFAULT CURRENT_TIMESTAMP
                    );";
                
                // The table is created on a second connection outside the transaction, so creating
                // it is not undone by the rollback below. Because of IF NOT EXISTS, calls after
                // the first leave an existing table unchanged.
                using (var ddlConnection = _dbConnectionFactory.CreateConnection())
                {
                    ddlConnection.Open();
                    await ddlConnection.ExecuteAsync(createTableSql);
                }

                // Resolve dynamic actual user code
                var resolvedUser = await ResolveActualUserCodeAsync(connection, request.CreatedByUser, transaction);
                // The resolved code is written back onto the request because the request object
                // itself supplies @CreatedByUser to the insert below.
                request.CreatedByUser = resolvedUser;

                // Only these three values, in any letter case, count as a debtor invoice. Any
                // other value, including null, is treated as a supplier invoice. For example,
                // "customer" is a debtor and "SUPPLIER" is not.
                var isDebtor = string.Equals(request.InvoiceType, "SUBCONTRACTOR", StringComparison.OrdinalIgnoreCase) || 
                               string.Equals(request.InvoiceType, "CUSTOMER", StringComparison.OrdinalIgnoreCase) || 
                               string.Equals(request.InvoiceType, "DEBTOR", StringComparison.OrdinalIgnoreCase);

                // The duplicate check applies only to supplier invoices and is skipped when no
                // validator is configured. It compares the trimmed account code and invoice
                // number, and it runs inside the open transaction.
                if (!isDebtor && _supplierInvoiceValidator != null)
                {
                    var duplicateResult = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                        request.AccountCode.Trim(),
                        request.InvoiceNo.Trim(),
                        null,
                        null,
                        null,
                        connection,
                        transaction);

                    // Returning here leaves the transaction uncommitted when it is disposed. No
                    // register row has been inserted yet at this point.
                    if (duplicateResult != null && duplicateResult.IsDuplicate)
                    {
                        return new InvoicingOperationResult { Success = false, Message = duplicateResult.ErrorMessage };
                    }
                }

                // 2. Insert into diesel_invoices register
                var insertSql = @"
                    INSERT INTO diesel_invoices 
                    (invoiceno, invoicetype, accountcode, accountname, invoicedate, vehicleregno, depotcode, depotname, liters, priceperliter, subtotal, vatamount, totalamount, notes, createdby, status)
                    VALUES 
                    (@InvoiceNo, @InvoiceType, @AccountCode, @AccountName, @InvoiceDate, @VehicleRegNo, @DepotCode, @DepotName, @Liters, @PricePerLiter, @SubTotal, @VatAmount, @TotalAmount, @Notes, @CreatedByUser, 'POSTED');";

                // Dapper fills each @name from the request property of the same name, so the
                // register row stores the values as sent, without trimming. The status is always
                // set to 'POSTED' by the SQL itself.
                await connection.ExecuteAsync(insertSql, request, transaction: transaction);

                // 3. Resolve valid active accounting period for the invoice date
                var activePeriod = await GetValidDieselPeriodAsync(connection, transaction, request.InvoiceDate);

                // 4. Insert isolated audit trail entry
                var auditInvoiceType = isDebtor ? "DI" : "CI";
                // Debtor invoices go to the debit side with audit type DI, and supplier invoices
                // go to the credit side with type CI. For example, a CUSTOMER invoice of 1150.00
                // gives debit 1150.00 and credit 0.00.
                var debitAmt = isDebtor ? request.TotalAmount : 0.00m;
                var creditAmt = isDebtor ? 0.00m : request.TotalAmount;

                // The order number is 0 because a standalone invoice has no source order. Quantity
                // and unit price come straight from the request's liters and price per liter.
                await UpsertDieselAuditTrailAsync(connection, transaction,
                    orderNo: 0,
                    tranType: auditInvoiceType,
                    invoiceNo: request.InvoiceNo.Trim(),
                    accountCode: request.AccountCode.Trim(),
                    tranDate: request.InvoiceDate,
                    tranPeriod: activePeriod,
                    userCode: resolvedUser,
                    debitAmount: debitAmt,
                    creditAmount: creditAmt,
                    subTotal: request.SubTotal,
                    vatAmount: request.VatAmount,
                    qty: request.Liters,
                    unitPrice: request.PricePerLiter);

                // 5. Register into Syslogs system audit
                await LogDieselSystemAuditAsync(connection, transaction,
                    tranType: "I",
                    processType: isDebtor ? "C" : "S",
                    orderNo: 0,
                    userCode: resolvedUser,
                    invoiceNo: request.InvoiceNo.Trim(),
                    tranSuccess: "Y",
                    logText: "Manual Standalone Diesel Invoice " + request.InvoiceNo.Trim() + " posted for account " + request.AccountCode.Trim());

                // Commit happens only after the register, audit and log writes have all succeeded.
                // The success result echoes the invoice number as it was sent.
                transaction.Commit();

                return new InvoicingOperationResult
                {
                    Success = true,
                    Message = $"Manual Diesel Invoice #{request.InvoiceNo} created and posted successfully.",
                    ProcessedCount = 1,
                    GeneratedInvoiceNumbers = new List<string> { request.InvoiceNo }
                };
            }
            catch (Exception ex)
            {
                // The rollback discards every write made on the transaction. The exception message
                // is passed back to the caller in the result, not rethrown.
                transaction.Rollback();
                _logger.LogError(ex, "Error creating manual diesel invoice #{InvoiceNo}", request.InvoiceNo);
                return new InvoicingOperationResult { Success = false, Message = $"Failed to create manual invoice: {ex.Message}" };
            }
        }

        /// <summary>
        /// Creates a Credit or Debit note (DC=Client Credit, DD=Client Debit, CC=Supplier Credit, CD=Supplier Debit).
        /// Records it in diesel_credit_debit_notes, adjusts the client CurrentBalance for client notes,
        /// and writes the matching audit trail and system log entries.
        /// </summary>
        /// <param name="request">Incoming Credit/Debit note request contract.</param>
        /// <returns>Service operation results.</returns>
        public async Task<InvoicingOperationResult> CreateCreditDebitNoteAsync(CreditDebitNoteRequestDto request)
        {
            // Only the whole payload is checked for null here; a null NoteType is handled by the
            // default on the next step.
            if (request == null)
            {
                return new InvoicingOperationResult { Success = false, Message = "Invalid credit/debit note request payload." };
            }

            // A missing note type becomes "DC", and the value is trimmed and upper-cased before
            // checking. For example, " cc " becomes "CC" and passes, while "CN" is rejected.
            var noteType = (request.NoteType ?? "DC").Trim().ToUpper();
            if (noteType != "DC" && noteType != "DD" && noteType != "CC" && noteType != "CD")
            {
                return new InvoicingOperationResult { Success = false, Message = "Invalid Note Type. Allowed types: DC (Client CN), DD (Client DN), CC (Supplier CN), CD (Supplier DN)." };
            }

            if (string.IsNullOrWhiteSpace(request.AccountCode))
            {
                return new InvoicingOperationResult { Success = false, Message = "Account Code is required." };
            }
            // Only the total is required to be positive. Liters, price and VAT may be zero for a
            // note.
            if (request.TotalAmount <= 0)
            {
                return new InvoicingOperationResult { Success = false, Message = "Total Amount must be greater than 0." };
            }

            // When no note number is supplied, one is built from the type and the local time to
            // the second, for example "CD-" followed by fourteen digits. A supplied number is used
            // trimmed.
            var noteNo = string.IsNullOrWhiteSpace(request.NoteNo) ? $"{noteType}-{DateTime.Now:yyyyMMddHHmmss}" : request.NoteNo.Trim();

            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // 1. Ensure dedicated logging registry of credit/debit notes exists
                var createNotesTableSql = @"
                    CREATE TABLE IF NOT EXISTS diesel_credit_debit_notes (
                        id INT AUTO_INCREMENT PRIMARY KEY,
                        noteno VARCHAR(100) NOT NULL,
                        notetype VARCHAR(10) NOT NULL,
                        accountcode VARCHAR(50) NOT NULL,
                        accountname VARCHAR(150) NULL,
                        notedate DATETIME NOT NULL,
                        vehicleregno VARCHAR(50) NULL,
                        depotcode VARCHAR(50) NULL,
                        depotname VARCHAR(150) NULL,
                        reforderno VARCHAR(100) NULL,
                        liters DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        priceperliter DECIMAL(18,4) NOT NULL DEFAULT 0.0000,
                        subtotal DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        vatrate DECIMAL(18,2) NOT NULL DEFAULT 15.00,
                        vatamount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        totalamount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                        reason TEXT NULL,
                        createdby VARCHAR(100) DEFAULT 'SYSTEM',
                        status VARCHAR(50) DEFAULT 'POSTED',
                        createdat DATETIME DEFAULT CURRENT_TIMESTAMP
                    );";
                // As with invoices, the notes table is created on a separate connection outside
                // the transaction, so creating it survives a rollback.
                using (var ddlConnection = _dbConnectionFactory.CreateConnection())
                {
                    ddlConnection.Open();
                    await ddlConnection.ExecuteAsync(createNotesTableSql);
                }

                var insertNoteSql = @"
                    INSERT INTO diesel_credit_debit_notes 
                    (noteno, notetype, accountcode, accountname, notedate, vehicleregno, depotcode, depotname, reforderno, liters, priceperliter, subtotal, vatrate, vatamount, totalamount, reason, createdby, status)
                    VALUES 
                    (@NoteNo, @NoteType, @AccountCode, @AccountName, @NoteDate, @VehicleRegNo, @DepotCode, @DepotName, @RefOrderNo, @Liters, @PricePerLiter, @SubTotal, @VatRate, @VatAmount, @TotalAmount, @Reason, @CreatedByUser, 'POSTED');";
                // An anonymous object supplies trimmed text values, and any null text stays null.
                // At this point CreatedByUser is still the raw request value, or "SYSTEM" when
                // blank, because user resolution happens later.
                await connection.ExecuteAsync(insertNoteSql, new
                {
                    NoteNo = noteNo,
                    NoteType = noteType,
                    AccountCode = request.AccountCode.Trim(),
                    AccountName = request.AccountName?.Trim(),
                    NoteDate = request.NoteDate,
                    VehicleRegNo = request.VehicleRegNo?.Trim(),
                    DepotCode = request.DepotCode?.Trim(),
                    DepotName = request.DepotName?.Trim(),
                    RefOrderNo = request.RefOrderNo?.Trim(),
                    Liters = request.Liters,
                    PricePerLiter = request.PricePerLiter,
                    SubTotal = request.SubTotal,
                    VatRate = request.VatRate,
                    VatAmount = request.VatAmount,
                    TotalAmount = request.TotalAmount,
                    Reason = request.Reason?.Trim(),
                    CreatedByUser = string.IsNullOrWhiteSpace(request.CreatedByUser) ? "SYSTEM" : request.CreatedByUser
                }, transaction: transaction);

                // 2. Sync sub-account balances
                if (noteType == "DC") // Client Credit Note: Decreases debtor ledger
                {
                    // Credit notes for clients lower the balance of the subgeneralinfo row whose
                    // CRNUMBER matches the account. If no row matches, nothing changes and no
                    // error is raised.
                    await connection.ExecuteAsync(@"
                        UPDATE subgeneralinfo 
                        SET CurrentBalance = CurrentBalance - @Amount 
                        WHERE CRNUMBER = @AccountCode", new { Amount = request.TotalAmount, AccountCode = request.AccountCode.Trim() }, transaction: transaction);
                }
                else if (noteType == "DD") // Client Debit Note: Increases debtor ledger
                {
                    // A client debit note raises the same balance by the total. Supplier notes (CC
                    // and CD) leave subgeneralinfo untouched.
                    await connection.ExecuteAsync(@"
                        UPDATE subgeneralinfo 
                        SET CurrentBalance = CurrentBalance + @Amount 
                        WHERE CRNUMBER = @AccountCode", new { Amount = request.TotalAmount, AccountCode = request.AccountCode.Trim() }, transaction: transaction);
                }

                // 3. Determine amounts for GL audit journal
                decimal creditAmount = 0;
                decimal debitAmount = 0;

                // Exactly one side of the journal gets the total. DC and CD post to credit, while
                // DD and CC post to debit. For example, a DC note of 230.00 gives credit 230.00,
                // debit 0, and lowers the client balance by 230.00.
                if (noteType == "DC" || noteType == "CD")
                {
                    creditAmount = request.TotalAmount;
                }
                else if (noteType == "DD" || noteType == "CC")
                {
                    debitAmount = request.TotalAmount;
                }

                // Parse original refOrderNo if it is an invoice number
                int parseRefOrder = 0;
                if (!string.IsNullOrWhiteSpace(request.RefOrderNo))
                {
                    // Every "DIE-" is removed (the match is case-sensitive) before parsing, so
                    // "DIE-1234" gives 1234. Text that is still not an integer, such as "INV-9",
                    // leaves parseRefOrder at 0 because TryParse sets its output to 0 on failure.
                    int.TryParse(request.RefOrderNo.Replace("DIE-", "").Trim(), out parseRefOrder);
                }

                // The user is resolved only after the note row is written, so the register keeps
                // the raw user value while the audit and log entries get the resolved code.
                var resolvedUser = await ResolveActualUserCodeAsync(connection, request.CreatedByUser, transaction);
                request.CreatedByUser = resolvedUser;

                // 4. Resolve valid active accounting period and register into the audit trail
                var activePeriod = await GetValidDieselPeriodAsync(connection, transaction, request.NoteDate);

                // The note type itself becomes the audit transaction type. The linked invoice
                // number is the reference order text as sent, or an empty string when it is null.
                await UpsertDieselAuditTrailAsync(connection, transaction,
                    orderNo: parseRefOrder,
                    tranType: noteType,
                    invoiceNo: noteNo,
                    accountCode: request.AccountCode.Trim(),
                    tranDate: request.NoteDate,
                    tranPeriod: activePeriod,
                    userCode: resolvedUser,
                    debitAmount: debitAmount,
                    creditAmount: creditAmount,
                    subTotal: request.SubTotal,
                    vatAmount: request.VatAmount,
                    qty: request.Liters,
                    unitPrice: request.PricePerLiter,
                    linkedInvNo: request.RefOrderNo ?? "");

                // 5. Register into Syslogs system audit
                await LogDieselSystemAuditAsync(connection, transaction,
                    tranType: "I",
                    processType: noteType == "DC" || noteType == "DD" ? "C" : "S",
                    orderNo: parseRefOrder,
                    userCode: resolvedUser,
                    invoiceNo: noteNo,
                    tranSuccess: "Y",
                    logText: $"{noteType} Note {noteNo} posted for account {request.AccountCode.Trim()}");

                // All writes, including the balance change, are kept only if every step before
                // this line succeeded.
                transaction.Commit();

                // The description is used only in the success message. The note type was already
                // checked against the four allowed codes.
                var noteTypeDesc = noteType switch
                {
                    "DC" => "Client Credit Note",
                    "DD" => "Client Debit Note",
                    "CC" => "Supplier Credit Note",
                    "CD" => "Supplier Debit Note",
                    _ => "Credit/Debit Note"
                };

                return new InvoicingOperationResult
                {
                    Success = true,
                    Message = $"{noteTypeDesc} #{noteNo} created and posted successfully.",
                    ProcessedCount = 1,
                    GeneratedInvoiceNumbers = new List<string> { noteNo }
                };
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, "Error creating credit/debit note #{NoteNo}", noteNo);
                return new InvoicingOperationResult { Success = false, Message = $"Failed to create credit/debit note: {ex.Message}" };
            }
        }
    }
}
