/*
 * Shared helpers for a maintenance invoicing API controller that let its actions read the VAT rate
 * for a date, take the next document number, identify the acting user and choose an open yyyymm
 * financial period. They also write audit rows and find the period of a referenced invoice. Most
 * helpers take the caller's connection and transaction, so their reads and writes join the
 * caller's unit of work. Period resolution builds on the month-end period list, and audit
 * recording uses the user lookup. Most lookup failures are printed to the console and replaced by
 * a fallback, while audit insert failures are rethrown.
 */
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Data;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly IDocumentSequenceService _documentSequenceService;
        private readonly ISupplierInvoiceValidator _supplierInvoiceValidator;
        private readonly IGeminiDocumentExtractionService _geminiService;
        private readonly ILogger<MaintenanceInvoicingController> _logger;

        public MaintenanceInvoicingController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            IDocumentSequenceService documentSequenceService,
            ISupplierInvoiceValidator supplierInvoiceValidator,
            IGeminiDocumentExtractionService geminiService,
            ILogger<MaintenanceInvoicingController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _documentSequenceService = documentSequenceService;
            _supplierInvoiceValidator = supplierInvoiceValidator;
            _geminiService = geminiService;
            _logger = logger;
        }

        /// <summary>
        /// Picks the VAT row whose date range covers the document date, and open-ended bounds count
        /// as matching. Among several matches the latest STARTDATE wins; in MySQL a NULL STARTDATE
        /// sorts last under DESC, so an undated row is used only when no dated row matches. This
        /// query runs without a transaction.
        /// </summary>
        private async Task<decimal> GetEffectiveVatRateAsync(IDbConnection conn, DateTime docDate)
        {
            try
            {
                var rate = await conn.QueryFirstOrDefaultAsync<decimal?>(@"
                    SELECT VATPERC 
                    FROM vattable 
                    WHERE (STARTDATE IS NULL OR STARTDATE <= @DocDate) 
                      AND (ENDATE IS NULL OR ENDATE >= @DocDate)
                    ORDER BY STARTDATE DESC 
                    LIMIT 1;",
                    new { DocDate = docDate.Date });
                // No matching row gives a null, which becomes the fixed 15.00 fallback rate.
                return rate ?? 15.00m;
            }
            catch
            {
                // Any query failure, such as a missing table, also falls back to 15.00 rather than
                // failing the caller.
                return 15.00m;
            }
        }

        /// <summary>
        /// Takes the number through the sequence service inside the caller's transaction. The
        /// prefix and transaction type come from the caller, and the other arguments are fixed for
        /// this controller.
        /// </summary>
        private async Task<string> GetNextDocNumberAsync(IDbConnection conn, IDbTransaction tran, string tranType, string defaultPrefix)
        {
            return await _documentSequenceService.GetNextDocumentNumberAsync(conn, tran, tranType, defaultPrefix, 100, 6, "Maintenance");
        }

        /// <summary>
        /// Resolves the user code by first non-blank match: explicit code, authenticated identity
        /// name, X-User-Code header, X-User-Name header, any identity name, then "Admin". Every
        /// returned value is trimmed. A header that is present but whitespace-only is skipped.
        /// </summary>
        private string GetCurrentUserSln(string? explicitCode = null)
        {
            if (!string.IsNullOrWhiteSpace(explicitCode))
            {
                return explicitCode.Trim();
            }

            if (User?.Identity?.IsAuthenticated == true && !string.IsNullOrWhiteSpace(User.Identity.Name))
            {
                return User.Identity.Name.Trim();
            }

            // 1. Check X-User-Code header next (exact match for database SLNs)
            if (Request.Headers.TryGetValue("X-User-Code", out var userCodeHeader) && !string.IsNullOrWhiteSpace(userCodeHeader))
            {
                return userCodeHeader.ToString().Trim();
            }

            if (Request.Headers.TryGetValue("X-User-Name", out var nameHeader) && !string.IsNullOrWhiteSpace(nameHeader))
            {
                return nameHeader.ToString().Trim();
            }
            // This accepts an identity name even when the user is not marked authenticated, which
            // the earlier check required.
            if (!string.IsNullOrWhiteSpace(User?.Identity?.Name))
            {
                return User.Identity.Name.Trim();
            }
            // Reached only when every source is blank, so callers always get a non-empty code.
            return "Admin";
        }

        /// <summary>
        /// Builds the list of open yyyymm periods from the month after CLOSEPERIOD through
        /// OPENPERIOD. Example: close 202411 and open 202502 give 202412, 202501, 202502, and
        /// activePeriod is the first entry, 202412. A row with type 'M' is preferred over 'G', then
        /// 'L'. The returned list always has at least one entry.
        /// </summary>
        private async Task<(List<int> periods, int activePeriod, int closePeriod, int openPeriod)> GetMaintenanceFinancialPeriodsInternalAsync(IDbConnection conn, System.Data.IDbTransaction tran = null)
        {
            // Current month as yyyymm, such as 202405, used when no usable OPENPERIOD exists.
            int fallbackNow = DateTime.Now.Year * 100 + DateTime.Now.Month;
            int closeP = 0;
            int openP = fallbackNow;
            var periods = new List<int>();

            try
            {
                // Check system_monthend for 'M' (Maintenance), 'G' (General Ledger) or 'L' SYSTEMTYPE
                var row = await conn.QueryFirstOrDefaultAsync(@"
                    SELECT CLOSEPERIOD, OPENPERIOD
                    FROM system_monthend
                    WHERE SYSTEMTYPE IN ('M', 'G', 'L')
                    ORDER BY CASE WHEN SYSTEMTYPE = 'M' THEN 1 WHEN SYSTEMTYPE = 'G' THEN 2 ELSE 3 END
                    LIMIT 1;", transaction: tran);

                if (row != null)
                {
                    closeP = Convert.ToInt32(row.CLOSEPERIOD ?? 0);
                    openP = Convert.ToInt32(row.OPENPERIOD ?? fallbackNow);

                    int curY = closeP / 100;
                    int curM = closeP % 100;

                    // The walk runs only if CLOSEPERIOD is a plausible yyyymm with year from 1990
                    // and month 1 to 12, and OPENPERIOD lies after it.
                    if (curY >= 1990 && curM >= 1 && curM <= 12 && openP > closeP)
                    {
                        int nextY = curY;
                        int nextM = curM + 1;
                        if (nextM > 12)
                        {
                            nextM = 1;
                            nextY += 1;
                        }
                        
                        int safetyCounter = 0;
                        // The counter caps the walk at 120 months, so a far-off OPENPERIOD cannot
                        // loop for too long.
                        while ((nextY * 100 + nextM) <= openP && safetyCounter < 120)
                        {
                            periods.Add(nextY * 100 + nextM);
                            nextM++;
                            if (nextM > 12)
                            {
                                nextM = 1;
                                nextY++;
                            }
                            safetyCounter++;
                        }
                    }
                    else if (openP >= 199001)
                    {
                        // When CLOSEPERIOD is unusable or not before OPENPERIOD, only the open
                        // period itself is offered.
                        periods.Add(openP);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are printed rather than logged, and the defaults above stay in effect.
                Console.WriteLine($"Notice loading system_monthend for Maintenance: {ex.Message}");
            }

            // Guarantees a non-empty list, so periods[0] below cannot throw. An OPENPERIOD below
            // 199001 is replaced by the current month.
            if (periods.Count == 0)
            {
                periods.Add(openP >= 199001 ? openP : fallbackNow);
            }

            // Returns the raw close and open values alongside the list so callers can show or
            // compare them.
            return (periods, periods[0], closeP, openP);
        }

        /// <summary>
        /// Chooses the requested period if it is open, else the transaction date's month if open,
        /// else the latest open period. Example with open periods 202404 to 202406: a request for
        /// 202402 on 2024-05-15 gives 202405, and the same request on 2024-08-01 gives 202406.
        /// </summary>
        private async Task<int> ResolveValidMaintenancePeriodAsync(IDbConnection conn, System.Data.IDbTransaction tran, DateTime tranDate, int? requestedPeriod)
        {
            var (openablePeriods, _, _, openPeriod) = await GetMaintenanceFinancialPeriodsInternalAsync(conn, tran);
            
            // If requested period is managed and open/editable, use it
            if (requestedPeriod.HasValue && openablePeriods.Contains(requestedPeriod.Value))
            {
                return requestedPeriod.Value;
            }

            // Otherwise default to current user date period if it's managed and open
            int currentYmPeriod = (tranDate.Year * 100) + tranDate.Month;
            if (openablePeriods.Contains(currentYmPeriod))
            {
                return currentYmPeriod;
            }

            // Fallback to maximum open/managed financial period (e.g., 202606)
            return openablePeriods.Count > 0 ? openablePeriods.Max() : openPeriod;
        }

        /// <summary>
        /// Inserts one audittrans row per financial event inside the caller's transaction. Null
        /// optional values are stored as empty strings or zero, and a systemType of zero or below
        /// is stored as 4.
        /// </summary>
        private async Task RecordFinancialAuditAsync(
            IDbConnection conn, 
            System.Data.IDbTransaction tran, 
            string tranType, 
            string tranNo, 
            string account, 
            DateTime tranDate, 
            decimal debitAmount, 
            decimal creditAmount, 
            decimal subtotal, 
            decimal vatAmount, 
            decimal qty, 
            decimal unitPrice, 
            string? linkedInvNo = null, 
            int? jobcardNo = null, 
            string? reason = null, 
            string? explicitUserCode = null,
            int? refPeriod = null,
            int? tranPeriod = null,
            int systemType = 4)
        {
            try
            {
                // An explicit positive period wins; otherwise the transaction date gives it, so
                // 2024-03-18 maps to 202403.
                int calculatedPeriod = (tranPeriod.HasValue && tranPeriod.Value > 0) ? tranPeriod.Value : (tranDate.Year * 100 + tranDate.Month);
                string activeUser = GetCurrentUserSln(explicitUserCode);
                // The user code is cut to 15 characters before insert, so a 20-character name
                // keeps only its first 15.
                if (activeUser.Length > 15)
                {
                    activeUser = activeUser.Substring(0, 15);
                }

                // The job card number is written to the LOADDIESELORDER column. BALANCEDUE is
                // debit plus credit only for DI, DD, CI and CD types; for other types the CASE has
                // no ELSE, so it is stored as NULL.
                await conn.ExecuteAsync(@"
                    INSERT INTO audittrans (
                        TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                        DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                        LINKEDINVNO, LOADDIESELORDER, REASON, SYSTEMTYPE, SYSTEMDATETIME,
                        CACCOUNT_EXPORT, FULLPAID, REFPERIOD, BALANCEDUE
                    ) VALUES (
                        @TranType, @TranNo, @Account, @TranDate, @Period, @TranUser,
                        @DebitAmount, @CreditAmount, @Subtotal, @VatAmount, @Qty, @UnitPrice,
                        @LinkedInvNo, @JobcardNo, @Reason, @SystemType, NOW(),
                        'N', 'N', @RefPeriod, CASE WHEN @TranType IN ('DI', 'DD', 'CI', 'CD') THEN @DebitAmount + @CreditAmount END
                    );",
                    new
                    {
                        TranType = tranType,
                        TranNo = tranNo,
                        Account = account,
                        TranDate = tranDate.Date,
                        Period = calculatedPeriod,
                        TranUser = activeUser,
                        DebitAmount = debitAmount,
                        CreditAmount = creditAmount,
                        Subtotal = subtotal,
                        VatAmount = vatAmount,
                        Qty = qty,
                        UnitPrice = unitPrice,
                        LinkedInvNo = linkedInvNo ?? "",
                        JobcardNo = jobcardNo ?? 0,
                        Reason = reason ?? "",
                        SystemType = systemType > 0 ? systemType : 4,
                        RefPeriod = refPeriod ?? 0
                    },
                    transaction: tran
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Notice recording financial audittrans for {tranNo}: {ex.Message}");
                // Unlike the lookup helpers, failures here are rethrown, so the caller's save
                // fails instead of going on without its audit row.
                throw;
            }
        }

        /// <summary>
        /// Finds the period of a referenced invoice. It checks audittrans (types CI or IN), then
        /// stocktrans, then stocktransmisc, taking the newest row by AUTONO and moving on when its
        /// period is missing or zero. Last, it derives yyyymm from stocktransheader's date.
        /// </summary>
        private async Task<int> GetLinkedInvoicePeriodAsync(IDbConnection conn, IDbTransaction tran, string invoiceNo, string supplierCode)
        {
            if (string.IsNullOrWhiteSpace(invoiceNo))
            {
                return 0;
            }

            try
            {
                // Check audittrans for the source invoice
                var auditPeriod = await conn.QueryFirstOrDefaultAsync<int?>(@"
                    SELECT TRANPERIOD FROM audittrans 
                    WHERE TRANNO = @InvNo AND TRANTYPE IN ('CI', 'IN')
                    ORDER BY AUTONO DESC LIMIT 1;",
                    new { InvNo = invoiceNo.Trim() },
                    tran
                );
                // A zero or null period falls through to the next table rather than being
                // returned.
                if (auditPeriod.HasValue && auditPeriod.Value > 0)
                {
                    return auditPeriod.Value;
                }

                // Check stocktrans for the source invoice
                var stockPeriod = await conn.QueryFirstOrDefaultAsync<int?>(@"
                    SELECT TRANPERIOD FROM stocktrans 
                    WHERE TRANNO = @InvNo 
                    ORDER BY AUTONO DESC LIMIT 1;",
                    new { InvNo = invoiceNo.Trim() },
                    tran
                );
                if (stockPeriod.HasValue && stockPeriod.Value > 0)
                {
                    return stockPeriod.Value;
                }

                // Check stocktransmisc for the source invoice
                var miscPeriod = await conn.QueryFirstOrDefaultAsync<int?>(@"
                    SELECT TRANPERIOD FROM stocktransmisc 
                    WHERE TRANNO = @InvNo 
                    ORDER BY AUTONO DESC LIMIT 1;",
                    new { InvNo = invoiceNo.Trim() },
                    tran
                );
                if (miscPeriod.HasValue && miscPeriod.Value > 0)
                {
                    return miscPeriod.Value;
                }

                // Check stocktransheader for the source invoice
                var headerDate = await conn.QueryFirstOrDefaultAsync<DateTime?>(@"
                    SELECT TRANDATE FROM stocktransheader 
                    WHERE TRANNO = @InvNo 
                    ORDER BY AUTONO DESC LIMIT 1;",
                    new { InvNo = invoiceNo.Trim() },
                    tran
                );
                // The header has no stored period, so the month comes from its date: 2024-02-29
                // gives 202402.
                if (headerDate.HasValue)
                {
                    return (headerDate.Value.Year * 100) + headerDate.Value.Month;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Notice getting linked invoice period for {invoiceNo}: {ex.Message}");
            }

            // Zero means a blank invoice number, no match in any table, or a failed query, and
            // callers cannot tell these apart.
            return 0;
        }
    }
}
