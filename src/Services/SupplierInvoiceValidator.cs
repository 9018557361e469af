/*
 * Checks whether a supplier invoice number is already recorded for a supplier code. It queries up
 * to eight tables in turn and stops at the first match. The public check trims its inputs, uses a
 * caller's connection and transaction or opens its own, and hands off to a private routine that
 * runs each query and builds a DuplicateSupplierInvoiceResult describing the matching row. The
 * enforcing method wraps the check and turns a match into a DuplicateSupplierInvoiceException.
 * Optional exclude numbers let a caller skip the record it is saving, so that record is not its
 * own duplicate.
 */
#nullable disable
using System;
using System.Threading.Tasks;
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Holds only the connection factory and logger, so an instance keeps no per-call state between
    /// checks.
    /// </summary>
    public class SupplierInvoiceValidator : ISupplierInvoiceValidator
    {
        /// <summary>
        /// Supplies a new connection only when the caller does not pass one of its own.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ILogger<SupplierInvoiceValidator> _logger;

        public SupplierInvoiceValidator(DbConnectionFactory dbConnectionFactory, ILogger<SupplierInvoiceValidator> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns null both for blank input and when no table holds a match; otherwise returns the
        /// result from the first table that matched. Passing existingConn with existingTran runs
        /// every query inside the caller's transaction, so rows the caller has written but not yet
        /// committed are also seen.
        /// </summary>
        public async Task<DuplicateSupplierInvoiceResult> CheckDuplicateSupplierInvoiceAsync(
            string supplierCode,
            string invoiceNo,
            int? excludeLoadconNo = null,
            int? excludeJobCardNo = null,
            int? excludeOrderNo = null,
            IDbConnection existingConn = null,
            IDbTransaction existingTran = null,
            int? excludeDieselOrderNo = null,
            int? excludeWashbayOrderNo = null,
            int? excludeDraftId = null)
        {
            // Null becomes empty and surrounding spaces are removed, so "  INV-42 " is looked up
            // as "INV-42". Each query then compares this trimmed value against both the raw and
            // the trimmed stored value, so a stored " INV-42" still matches.
            var suppCode = (supplierCode ?? string.Empty).Trim();
            var invNo = (invoiceNo ?? string.Empty).Trim();

            // A missing supplier code or invoice number cannot be checked, so the method reports
            // no duplicate rather than querying with an empty key.
            if (string.IsNullOrWhiteSpace(suppCode) || string.IsNullOrWhiteSpace(invNo))
            {
                return null;
            }

            // The caller's connection is not disposed here; the caller keeps ownership of it and
            // of its transaction.
            if (existingConn != null)
            {
                return await CheckInternalAsync(existingConn, existingTran, suppCode, invNo, 
                    excludeLoadconNo, excludeJobCardNo, excludeOrderNo,
                    excludeDieselOrderNo, excludeWashbayOrderNo, excludeDraftId);
            }

            // A connection created here is disposed when the method returns, after the awaited
            // check has finished, and its queries run with no transaction.
            using var conn = _dbConnectionFactory.CreateConnection();
            return await CheckInternalAsync(conn, null, suppCode, invNo, 
                excludeLoadconNo, excludeJobCardNo, excludeOrderNo,
                excludeDieselOrderNo, excludeWashbayOrderNo, excludeDraftId);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns on the first hit, so when an invoice exists
        /// in several tables the result and message describe only the earliest one. The name lookup
        /// and the ledger, load and purchase order queries are not wrapped, so a failure there
        /// propagates to the caller. Steps four to eight catch their own exceptions and go on to
        /// the next step.
        /// </summary>
        private async Task<DuplicateSupplierInvoiceResult> CheckInternalAsync(
            IDbConnection conn,
            IDbTransaction tran,
            string supplierCode,
            string invoiceNo,
            int? excludeLoadconNo,
            int? excludeJobCardNo,
            int? excludeOrderNo,
            int? excludeDieselOrderNo,
            int? excludeWashbayOrderNo,
            int? excludeDraftId)
        {
            // Resolve supplier name
            var supplierNameSql = @"SELECT CRNAME FROM subgeneralinfo WHERE CRNUMBER = @Code LIMIT 1;";
            // When no supplier row is found, the code itself stands in as the display name, so a
            // message reads e.g. "for SUP01 (SUP01)".
            var supplierName = await conn.ExecuteScalarAsync<string>(supplierNameSql, new { Code = supplierCode }, tran) ?? supplierCode;

            // 1. Check Creditors Ledger
            var linkedSql = @"
                SELECT AUTONO, TRANNO, TRANDATE, CREDITAMOUNT, REASON, LINKEDINVNO
                FROM audittrans
                WHERE ACCOUNT = @SupplierCode
                  AND TRANTYPE = 'CI'
                  AND (TRANNO = @InvoiceNo OR TRIM(TRANNO) = @InvoiceNo)
                LIMIT 1;";

            // Only ledger rows with TRANTYPE 'CI' count here, and there is no exclude parameter,
            // so any matching ledger entry is reported whichever record the caller is saving.
            var linkedRow = await conn.QueryFirstOrDefaultAsync(linkedSql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo }, tran);
            if (linkedRow != null)
            {
                DateTime? date = linkedRow.TRANDATE;
                // A null CREDITAMOUNT is reported as 0 rather than leaving the amount empty.
                decimal? amt = Convert.ToDecimal(linkedRow.CREDITAMOUNT ?? 0);
                string desc = linkedRow.REASON ?? "";
                return new DuplicateSupplierInvoiceResult
                {
                    IsDuplicate = true,
                    SupplierCode = supplierCode,
                    SupplierName = supplierName,
                    InvoiceNo = invoiceNo,
                    SourceTable = "audittrans (Creditors Ledger)",
                    ExistingDate = date,
                    ExistingAmount = amt,
                    ExistingReference = (string)linkedRow.LINKEDINVNO,
                    ErrorMessage = $"Supplier invoice #{invoiceNo} already exists for {supplierName} ({supplierCode}). " +
                                   $"Recorded in Creditors Ledger on {date:yyyy-MM-dd} for R {amt:N2} ({desc}). " +
                                   $"Duplicate invoices on any supplier or sub-contractor are rejected."
                };
            }

            // 2. Check Transport Load Consignments
            var loadSql = @"
                SELECT LOADCONNO, SINVOICENO, SINVOICEDDATE, SINVTOTAL, REGNO
                FROM loadcons
                WHERE SUBCODE = @SupplierCode
                  AND (SINVOICENO = @InvoiceNo OR TRIM(SINVOICENO) = @InvoiceNo)
                  AND (SINVOICED = 'Y' OR (SINVOICENO IS NOT NULL AND SINVOICENO != '' AND SINVOICENO != '0'))
                  AND (@ExcludeLoadNo IS NULL OR LOADCONNO != @ExcludeLoadNo)
                LIMIT 1;";

            // A load counts when it is flagged SINVOICED = 'Y' or holds a non-empty invoice number
            // other than '0', so an input of "0" only matches loads flagged 'Y'. Passing
            // excludeLoadconNo 501 skips load 501 but still matches any other load with the same
            // invoice number.
            var loadRow = await conn.QueryFirstOrDefaultAsync(loadSql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo, ExcludeLoadNo = excludeLoadconNo }, tran);
            if (loadRow != null)
            {
                DateTime? date = loadRow.SINVOICEDDATE;
                decimal? amt = Convert.ToDecimal(loadRow.SINVTOTAL ?? 0);
                // LOADCONNO and REGNO feed the reference text, e.g. load 501 on vehicle ABC123
                // gives "Load #501 (Vehicle ABC123)".
                int loadNo = Convert.ToInt32(loadRow.LOADCONNO);
                string reg = (string)loadRow.REGNO ?? "";
                return new DuplicateSupplierInvoiceResult
                {
                    IsDuplicate = true,
                    SupplierCode = supplierCode,
                    SupplierName = supplierName,
                    InvoiceNo = invoiceNo,
                    SourceTable = "loadcons (Transport Subcontractor)",
                    ExistingDate = date,
                    ExistingAmount = amt,
                    ExistingReference = $"Load #{loadNo} (Vehicle {reg})",
                    ErrorMessage = $"Supplier invoice #{invoiceNo} already exists for sub-contractor {supplierName} ({supplierCode}). " +
                                   $"Linked to Transport Load #{loadNo} ({reg}) dated {date:yyyy-MM-dd} for R {amt:N2}. " +
                                   $"Duplicate invoices on any supplier or sub-contractor are rejected."
                };
            }

            // 3. Check Purchase Orders (Purchorder)
            var poSql = @"
                SELECT ORDERNO, INVOICENO, COMPLETEDDATE, TOTALCOSTINCL
                FROM purchorder
                WHERE ACCOUNTCODE = @SupplierCode
                  AND (INVOICENO = @InvoiceNo OR TRIM(INVOICENO) = @InvoiceNo)
                  AND (COMPLETED = 'Y' OR (INVOICENO IS NOT NULL AND INVOICENO != '' AND INVOICENO != '0'))
                  AND (@ExcludeOrderNo IS NULL OR ORDERNO != @ExcludeOrderNo)
                LIMIT 1;";

            // Follows the load rules: COMPLETED = 'Y' or a non-empty invoice number other than '0'
            // makes the order count, and excludeOrderNo skips the order being saved.
            var poRow = await conn.QueryFirstOrDefaultAsync(poSql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo, ExcludeOrderNo = excludeOrderNo }, tran);
            if (poRow != null)
            {
                DateTime? date = poRow.COMPLETEDDATE;
                decimal? amt = Convert.ToDecimal(poRow.TOTALCOSTINCL ?? 0);
                // ORDERNO is turned into text rather than an integer, so a null order number shows
                // as an empty reference instead of failing a conversion.
                string poNo = Convert.ToString(poRow.ORDERNO ?? "");
                return new DuplicateSupplierInvoiceResult
                {
                    IsDuplicate = true,
                    SupplierCode = supplierCode,
                    SupplierName = supplierName,
                    InvoiceNo = invoiceNo,
                    SourceTable = "purchorder (Purchase Orders)",
                    ExistingDate = date,
                    ExistingAmount = amt,
                    ExistingReference = $"Purchase Order #{poNo}",
                    ErrorMessage = $"Supplier invoice #{invoiceNo} already exists for supplier {supplierName} ({supplierCode}). " +
                                   $"Recorded on Purchase Order #{poNo} dated {date:yyyy-MM-dd} for R {amt:N2}. " +
                                   $"Duplicate invoices on any supplier or sub-contractor are rejected."
                };
            }

            // 4. Check Job Cards (JobCards / Sub-Contractor)
            try
            {
                // The supplier code is read from the parent jobcards row through the join, not
                // from jobcardsuppinv itself. Any exception in this step is discarded without
                // logging, and the check goes on to diesel orders.
                var jobSql = @"
                    SELECT s.INVNO, s.INVDATE, s.TOTALINCL, s.JOBCARDNO
                    FROM jobcardsuppinv s
                    JOIN jobcards j ON s.JOBCARDNO = j.JOBCARDNO
                    WHERE j.SUPPNO = @SupplierCode
                      AND (s.INVNO = @InvoiceNo OR TRIM(s.INVNO) = @InvoiceNo)
                      AND (@ExcludeJobCardNo IS NULL OR s.JOBCARDNO != @ExcludeJobCardNo)
                    LIMIT 1;";

                var jobRow = await conn.QueryFirstOrDefaultAsync(jobSql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo, ExcludeJobCardNo = excludeJobCardNo }, tran);
                if (jobRow != null)
                {
                    DateTime? date = jobRow.INVDATE;
                    decimal? amt = Convert.ToDecimal(jobRow.TOTALINCL ?? 0);
                    int jobNo = Convert.ToInt32(jobRow.JOBCARDNO);
                    return new DuplicateSupplierInvoiceResult
                    {
                        IsDuplicate = true,
                        SupplierCode = supplierCode,
                        SupplierName = supplierName,
                        InvoiceNo = invoiceNo,
                        SourceTable = "jobcardsuppinv (Workshop Job Cards)",
                        ExistingDate = date,
                        ExistingAmount = amt,
                        ExistingReference = $"Job Card #{jobNo}",
                        ErrorMessage = $"Supplier invoice #{invoiceNo} already exists for supplier {supplierName} ({supplierCode}). " +
                                       $"Linked to Job Card #{jobNo} dated {date:yyyy-MM-dd} for R {amt:N2}. " +
                                       $"Duplicate invoices on any supplier or sub-contractor are rejected."
                    };
                }
            }
            catch { }

            // 5. Check Diesel Orders
            try
            {
                // A diesel row matches when the supplier appears as either CRE_CODE or SUBCODE.
                // Rows with CANCELORDER 'Y' are ignored, and a null CANCELORDER counts as 'N'.
                var dieselSql = @"
                    SELECT ODERNO, CRE_INVNO, CRE_DATE, INVOICEAMOUNT, ORDERAMOUNT, HORSEREGNO, CRE_CODE, SUBCODE
                    FROM dieseltrans
                    WHERE (CRE_CODE = @SupplierCode OR SUBCODE = @SupplierCode)
                      AND (CRE_INVNO = @InvoiceNo OR TRIM(CRE_INVNO) = @InvoiceNo)
                      AND (SINVOICED = 'Y' OR (CRE_INVNO IS NOT NULL AND CRE_INVNO != '' AND CRE_INVNO != '0'))
                      AND COALESCE(CANCELORDER, 'N') != 'Y'
                      AND (@ExcludeDieselOrderNo IS NULL OR ODERNO != @ExcludeDieselOrderNo)
                    LIMIT 1;";

                // When no diesel-specific exclusion is given, the general excludeOrderNo is used
                // instead. With excludeDieselOrderNo null and excludeOrderNo 15, the query skips
                // ODERNO 15.
                var dieselRow = await conn.QueryFirstOrDefaultAsync(dieselSql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo, ExcludeDieselOrderNo = excludeDieselOrderNo ?? excludeOrderNo }, tran);
                if (dieselRow != null)
                {
                    DateTime? date = dieselRow.CRE_DATE;
                    // INVOICEAMOUNT is used when present and ORDERAMOUNT only when it is null.
                    // With INVOICEAMOUNT null and ORDERAMOUNT 250.50 the result shows 250.50; with
                    // both null it shows 0.
                    decimal? amt = Convert.ToDecimal(dieselRow.INVOICEAMOUNT ?? dieselRow.ORDERAMOUNT ?? 0);
                    int dieselNo = Convert.ToInt32(dieselRow.ODERNO);
                    string reg = (string)dieselRow.HORSEREGNO ?? "";
                    return new DuplicateSupplierInvoiceResult
                    {
                        IsDuplicate = true,
                        SupplierCode = supplierCode,
                        SupplierName = supplierName,
                        InvoiceNo = invoiceNo,
                        SourceTable = "dieseltrans (Fuel Orders)",
                        ExistingDate = date,
                        ExistingAmount = amt,
                        ExistingReference = $"Diesel Order #{dieselNo} (Vehicle {reg})",
                        ErrorMessage = $"Supplier invoice #{invoiceNo} already exists for supplier {supplierName} ({supplierCode}). " +
                                       $"Recorded on Diesel Order #{dieselNo} ({reg}) dated {date:yyyy-MM-dd} for R {amt:N2}. " +
                                       $"Duplicate invoices on any supplier or sub-contractor are rejected."
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Notice checking dieseltrans for duplicate supplier invoice #{InvoiceNo}", invoiceNo);
            }

            // 6. Check Washbay Orders
            try
            {
                // Washbay rows follow the diesel rules: cancelled orders are skipped, and a row
                // counts when flagged SINVOICED = 'Y' or holding a non-empty invoice number other
                // than '0'.
                var washbaySql = @"
                    SELECT ORDERNO, SINVNO, SINVDATE, SINVINCL, HORSEREGNO, SUPPLIERCODE
                    FROM washbaytrans
                    WHERE SUPPLIERCODE = @SupplierCode
                      AND (SINVNO = @InvoiceNo OR TRIM(SINVNO) = @InvoiceNo)
                      AND (SINVOICED = 'Y' OR (SINVNO IS NOT NULL AND SINVNO != '' AND SINVNO != '0'))
                      AND COALESCE(CANCELORDER, 'N') != 'Y'
                      AND (@ExcludeWashbayOrderNo IS NULL OR ORDERNO != @ExcludeWashbayOrderNo)
                    LIMIT 1;";

                // Falls back to excludeOrderNo as the diesel step does, so one order number from
                // the caller is excluded in purchorder, dieseltrans and washbaytrans alike.
                var washbayRow = await conn.QueryFirstOrDefaultAsync(washbaySql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo, ExcludeWashbayOrderNo = excludeWashbayOrderNo ?? excludeOrderNo }, tran);
                if (washbayRow != null)
                {
                    DateTime? date = washbayRow.SINVDATE;
                    decimal? amt = Convert.ToDecimal(washbayRow.SINVINCL ?? 0);
                    int washbayNo = Convert.ToInt32(washbayRow.ORDERNO);
                    string reg = (string)washbayRow.HORSEREGNO ?? "";
                    return new DuplicateSupplierInvoiceResult
                    {
                        IsDuplicate = true,
                        SupplierCode = supplierCode,
                        SupplierName = supplierName,
                        InvoiceNo = invoiceNo,
                        SourceTable = "washbaytrans (Washbay Orders)",
                        ExistingDate = date,
                        ExistingAmount = amt,
                        ExistingReference = $"Washbay Order #{washbayNo} (Vehicle {reg})",
                        ErrorMessage = $"Supplier invoice #{invoiceNo} already exists for supplier {supplierName} ({supplierCode}). " +
                                       $"Recorded on Washbay Order #{washbayNo} ({reg}) dated {date:yyyy-MM-dd} for R {amt:N2}. " +
                                       $"Duplicate invoices on any supplier or sub-contractor are rejected."
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Notice checking washbaytrans for duplicate supplier invoice #{InvoiceNo}", invoiceNo);
            }

            // 7. Check Stock Transaction Headers (Supplier Invoices)
            try
            {
                // Like the ledger step, this matches only rows with TRANTYPE 'CI' and takes no
                // exclude parameter.
                var stockSql = @"
                    SELECT TRANNO, TRANDATE, TOTALINCL, TRANREF, SUPPREF
                    FROM stocktransheader
                    WHERE ACCOUNTCODE = @SupplierCode
                      AND TRANTYPE = 'CI'
                      AND (TRANNO = @InvoiceNo OR TRIM(TRANNO) = @InvoiceNo)
                    LIMIT 1;";

                var stockRow = await conn.QueryFirstOrDefaultAsync(stockSql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo }, tran);
                if (stockRow != null)
                {
                    DateTime? date = stockRow.TRANDATE;
                    decimal? amt = Convert.ToDecimal(stockRow.TOTALINCL ?? 0);
                    // TRANREF is used when present, otherwise SUPPREF. When both are empty, the
                    // message leaves out the bracketed reference entirely.
                    string trRef = (string)stockRow.TRANREF ?? (string)stockRow.SUPPREF ?? "";
                    return new DuplicateSupplierInvoiceResult
                    {
                        IsDuplicate = true,
                        SupplierCode = supplierCode,
                        SupplierName = supplierName,
                        InvoiceNo = invoiceNo,
                        SourceTable = "stocktransheader (Supplier Invoices)",
                        ExistingDate = date,
                        ExistingAmount = amt,
                        ExistingReference = trRef,
                        ErrorMessage = $"Supplier invoice #{invoiceNo} already exists for supplier {supplierName} ({supplierCode}). " +
                                       $"Recorded on {date:yyyy-MM-dd} for R {amt:N2}" + (string.IsNullOrWhiteSpace(trRef) ? "" : $" ({trRef})") + ". " +
                                       $"Duplicate invoices on any supplier or sub-contractor are rejected."
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Notice checking stocktransheader for duplicate supplier invoice #{InvoiceNo}", invoiceNo);
            }

            // 8. Check maintenance_supplier_invoice_drafts (Saved Drafts)
            try
            {
                // Only drafts still in status 'DRAFT' are matched, and excludeDraftId lets the
                // draft being saved skip itself. Exceptions in this step are discarded without
                // logging, as in the job card step.
                var draftSql = @"
                    SELECT id, invoice_no, invoice_date, total_incl, source_mode, order_no, jobcard_no
                    FROM maintenance_supplier_invoice_drafts
                    WHERE supplier_code = @SupplierCode
                      AND status = 'DRAFT'
                      AND (invoice_no = @InvoiceNo OR TRIM(invoice_no) = @InvoiceNo)
                      AND (@ExcludeDraftId IS NULL OR id != @ExcludeDraftId)
                    LIMIT 1;";

                var draftRow = await conn.QueryFirstOrDefaultAsync(draftSql, new { SupplierCode = supplierCode, InvoiceNo = invoiceNo, ExcludeDraftId = excludeDraftId }, tran);
                if (draftRow != null)
                {
                    DateTime? date = draftRow.invoice_date;
                    decimal? amt = Convert.ToDecimal(draftRow.total_incl ?? 0);
                    int draftId = Convert.ToInt32(draftRow.id);
                    return new DuplicateSupplierInvoiceResult
                    {
                        IsDuplicate = true,
                        SupplierCode = supplierCode,
                        SupplierName = supplierName,
                        InvoiceNo = invoiceNo,
                        SourceTable = "maintenance_supplier_invoice_drafts (Saved Draft)",
                        ExistingDate = date,
                        ExistingAmount = amt,
                        ExistingReference = $"Draft #{draftId}",
                        ErrorMessage = $"Supplier invoice #{invoiceNo} already exists as a saved Draft (#{draftId}) for supplier {supplierName} ({supplierCode}) " +
                                       $"dated {date:yyyy-MM-dd} for R {amt:N2}. " +
                                       $"Duplicate invoices on any supplier or sub-contractor are rejected."
                    };
                }
            }
            catch { }

            // Reached only when no step returned a match, including steps whose query threw and
            // was caught.
            return null;
        }

        /// <summary>
        /// Completes without a value when the invoice number is new or the input is blank, and
        /// throws DuplicateSupplierInvoiceException otherwise. Code after the call therefore runs
        /// only for an invoice number the check did not find.
        /// </summary>
        public async Task EnforceUniqueSupplierInvoiceAsync(
            string supplierCode,
            string invoiceNo,
            int? excludeLoadconNo = null,
            int? excludeJobCardNo = null,
            int? excludeOrderNo = null,
            IDbConnection existingConn = null,
            IDbTransaction existingTran = null,
            int? excludeDieselOrderNo = null,
            int? excludeWashbayOrderNo = null,
            int? excludeDraftId = null)
        {
            var duplicate = await CheckDuplicateSupplierInvoiceAsync(supplierCode, invoiceNo, excludeLoadconNo, excludeJobCardNo, excludeOrderNo, existingConn, existingTran, excludeDieselOrderNo, excludeWashbayOrderNo, excludeDraftId);
            // Every result the check builds has IsDuplicate set to true, so in practice any
            // non-null result leads to the rejection.
            if (duplicate != null && duplicate.IsDuplicate)
            {
                _logger.LogWarning("Duplicate supplier invoice rejected: Vendor {SupplierCode}, Invoice #{InvoiceNo}. Details: {Details}", 
                    supplierCode, invoiceNo, duplicate.ErrorMessage);
                // The exception carries both the message and the full result, so a handler can
                // read the source table, date, amount and reference of the existing record.
                throw new DuplicateSupplierInvoiceException(duplicate.ErrorMessage, duplicate);
            }
        }
    }
}
