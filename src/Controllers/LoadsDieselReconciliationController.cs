/*
 * Serves a reconciliation report from a MySQL database through Dapper. One endpoint returns the
 * client, subcontractor and supplier pick-lists, and the other normalises its query parameters and
 * passes them to a loads or a diesel builder. The two builders shown follow one pattern: read the
 * raw rows for the period, index credit notes and payments by a reference string, walk the main
 * rows to build totals per entity in a case-insensitive dictionary, add unmatched credits and
 * payments as orphans, then filter by status and sum a summary. Each builder writes Entities and
 * Summary into the response object it receives, so the caller creates the response first and
 * returns it only after the await finishes.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/management-reports/loads-diesel-reconciliation")]
    public partial class LoadsDieselReconciliationController : ControllerBase
    {
        /// <summary>
        /// Factory for the connection that each request opens and disposes itself; it is set once
        /// through the constructor.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public LoadsDieselReconciliationController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        // ─────────────────────────────────────────────────────────────────────
        // GET /api/management-reports/loads-diesel-reconciliation/options
        // ─────────────────────────────────────────────────────────────────────
        [HttpGet("options")]
        public async Task<IActionResult> GetOptions()
        {
            // An exception from opening the connection or from any of the three queries becomes a
            // 500 response carrying the exception message, rather than propagating.
            try
            {
                // The connection is opened only if the factory did not return it already open, and
                // the using declaration disposes it when the method returns.
                using var connection = _dbConnectionFactory.CreateConnection();
                if (connection.State != ConnectionState.Open) connection.Open();

                // A client counts as suspended only when the flag is 'Y'; a NULL flag counts as
                // active.
                const string clientsSql = @"
                    SELECT DEB_CODE AS Code, DEB_NAME AS Name, 'CLIENT' AS Type
                    FROM clients 
                    WHERE (SUSPENDED IS NULL OR SUSPENDED != 'Y')
                    ORDER BY DEB_NAME ASC;";
                // Dapper maps columns to ReconciliationOptionItemDto by the Code, Name and Type
                // aliases, so a renamed alias leaves that DTO property unset instead of failing.
                var clients = (await connection.QueryAsync<ReconciliationOptionItemDto>(clientsSql)).ToList();

                // Subcontractors whose CRNUMBER is NULL, blank or '999999' are left out of the
                // pick-list.
                const string subSql = @"
                    SELECT CRNUMBER AS Code, CRNAME AS Name, 'SUBCONTRACTOR' AS Type
                    FROM subgeneralinfo
                    WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND TRIM(CRNUMBER) != ''
                    ORDER BY CRNAME ASC;";
                var subcontractors = (await connection.QueryAsync<ReconciliationOptionItemDto>(subSql)).ToList();

                // DEPOTCODE is cast to CHAR so a supplier code arrives as text like the other two
                // lists; the diesel queries below compare the depot against the entityCode sent
                // back.
                const string suppliersSql = @"
                    SELECT CAST(DEPOTCODE AS CHAR) AS Code, DEPOTNAME AS Name, 'SUPPLIER' AS Type
                    FROM diesel_depots
                    WHERE (suspended IS NULL OR suspended != 'Y')
                    ORDER BY DEPOTNAME ASC;";
                var suppliers = (await connection.QueryAsync<ReconciliationOptionItemDto>(suppliersSql)).ToList();

                // The anonymous object serialises as three arrays named clients, subcontractors
                // and suppliers, each ordered by name.
                return Ok(new { clients, subcontractors, suppliers });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to load options: " + ex.Message });
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // GET /api/management-reports/loads-diesel-reconciliation/report
        // ─────────────────────────────────────────────────────────────────────
        [HttpGet("report")]
        public async Task<IActionResult> GetReport(
            [FromQuery] string section = "LOADS",
            [FromQuery] string perspective = "CLIENT",
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? entityCode = null,
            [FromQuery] string status = "ALL",
            [FromQuery] string? search = null)
        {
            // Any failure, including the connection cast further down, is reported as a 500 with
            // the exception message.
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                if (connection.State != ConnectionState.Open) connection.Open();

                var today = DateTime.Today;
                // With no startDate the period begins at midnight on the first of the current
                // month; a supplied startDate has its time of day dropped.
                var start = (startDate ?? new DateTime(today.Year, today.Month, 1)).Date;
                // The end always moves to the last second of its day. The default is the last day
                // of the current month, and a supplied endDate keeps its day but not its time, so
                // an endDate of the 15th at 08:00 becomes the 15th at 23:59:59.
                var end = (endDate ?? new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month), 23, 59, 59)).Date.AddDays(1).AddSeconds(-1);

                // Section and perspective are trimmed and upper-cased, so ' loads' and 'LOADS'
                // pick the same branch; a null falls back to the default.
                var normalizedSection = (section ?? "LOADS").Trim().ToUpperInvariant();
                var normalizedPerspective = (perspective ?? "CLIENT").Trim().ToUpperInvariant();

                // The response holds the normalised values and only the date part of the range;
                // the builder called next fills in its entities and summary.
                var response = new Models.LoadsDieselReconciliationResponse
                {
                    Section = normalizedSection,
                    Perspective = normalizedPerspective,
                    StartDate = start.Date,
                    EndDate = end.Date
                };

                // Only an exact LOADS picks the loads builder; every other section value,
                // including an unknown one, takes the diesel path.
                if (normalizedSection == "LOADS")
                {
                    // The cast requires the factory to return a MySqlConnector connection. Any
                    // other connection type throws InvalidCastException, which the catch turns
                    // into a 500.
                    await PopulateLoadsReconciliationAsync((MySqlConnector.MySqlConnection)connection, response, normalizedPerspective, entityCode, start, end, search, status);
                }
                else
                {
                    await LoadDieselOrdersAsync((MySqlConnector.MySqlConnection)connection, response, normalizedPerspective, entityCode, start, end, search, status);
                }

                // The response is returned only after the awaited builder has finished writing
                // into it.
                return Ok(response);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to generate reconciliation report: " + ex.Message });
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // LOADS: Client/Subcontractor Statement Reconciliation
        // ─────────────────────────────────────────────────────────────────────
        private static async Task LoadLoadsReconciliation(
            IDbConnection connection,
            LoadsDieselReconciliationResponse response,
            string perspective,
            DateTime start,
            DateTime end,
            string? entityCode,
            string status,
            string? search)
        {
            // Builds the LOADS reconciliation for the CLIENT and SUBCONTRACTOR perspectives. It
            // reads loads dated in [start, end), links credit notes and Fifo payments to each load
            // by invoice number, groups the loads per entity, then adds period credit notes and
            // unallocated payments that did not link as orphans. For any other perspective nothing
            // runs, and response.Entities and response.Summary stay as they were.
            string sql;

            if (perspective == "CLIENT" || perspective == "SUBCONTRACTOR")
            {
                // The client query reads clidata and filters on DebCode, with NULL or empty
                // entityCode meaning all clients. It selects no CRNUMBER column, which is why
                // entKey reads CRNUMBER only for the subcontractor perspective. OrderNo is the
                // part of LOADREF before the first '/', so 'A12/3' gives 'A12'.
                sql = @"
                    /* fast LOADS CLIENT reconciliation using raw split tables */
                    SELECT 
                        L.TMBCONNO AS LoadConNo,
                        L.tmbLoadDate AS LoadDate,
                        IFNULL(SUBSTRING_INDEX(L.LOADREF, '/', 1), '') AS OrderNo,
                        L.DebCode AS CompCode,
                        IFNULL(c.DEB_NAME, L.DebCode) AS CompName,
                        IFNULL(s.CRNAME, L.CRNUMBER) AS SubCrName,
                        IFNULL(CAST(L.TMBINVOICE AS CHAR), '') AS InvoiceNo,
                        L.TMBSALEVLAEX AS AmountExcl,
                        L.TMBVATAMOUNT AS VatAmount,
                        L.TMBSALEVLAINC AS AmountIncl,
                        L.TMBRETURN AS ReturnType,
                        L.TMBTOTTMS AS Tonnes
                    FROM clidata L
                    LEFT JOIN clients c ON c.DEB_CODE = L.DebCode
                    LEFT JOIN subgeneralinfo s ON s.CRNUMBER = L.CRNUMBER
                    WHERE L.tmbLoadDate IS NOT NULL
                      AND L.tmbLoadDate >= @Start
                      AND L.tmbLoadDate < @End
                      AND (@EntityCode IS NULL OR @EntityCode = '' OR L.DebCode = @EntityCode);";

                // For subcontractor perspective
                if (perspective == "SUBCONTRACTOR")
                {
                    // For SUBCONTRACTOR this query replaces the client one entirely. It reads
                    // subconhaulierdata, takes the SCR amount and tonnage columns, also selects
                    // CRNUMBER, and filters on CRNUMBER instead of DebCode.
                    sql = @"
                        SELECT 
                            L.TMBCONNO AS LoadConNo,
                            L.tmbLoadDate AS LoadDate,
                            IFNULL(SUBSTRING_INDEX(L.LOADREF, '/', 1), '') AS OrderNo,
                            L.DebCode AS CompCode,
                            IFNULL(c.DEB_NAME, L.DebCode) AS CompName,
                            IFNULL(s.CRNAME, L.CRNUMBER) AS SubCrName,
                            IFNULL(CAST(L.TMBINVOICE AS CHAR), '') AS InvoiceNo,
                            L.CRNUMBER AS CRNUMBER,
                            L.SCRAmountExc AS AmountExcl,
                            L.SCRTotVatAmount AS VatAmount,
                            L.SCRAmountInc AS AmountIncl,
                            L.SCRreturn AS ReturnType,
                            L.SCRTonnages AS Tonnes
                        FROM subconhaulierdata L
                        LEFT JOIN clients c ON c.DEB_CODE = L.DebCode
                        LEFT JOIN subgeneralinfo s ON s.CRNUMBER = L.CRNUMBER
                        WHERE L.tmbLoadDate IS NOT NULL
                          AND L.tmbLoadDate >= @Start
                          AND L.tmbLoadDate < @End
                          AND (@EntityCode IS NULL OR @EntityCode = '' OR L.CRNUMBER = @EntityCode);";
                }

                // Rows come back as dynamic Dapper rows, so every field below is read by its alias
                // and converted by hand, with NULL mapped to a default.
                var rawLoads = (await connection.QueryAsync(sql, new { Start = start, End = end, EntityCode = entityCode })).ToList();

                // Build credit note lookup
                const string cnSql = @"
                    SELECT 
                        AutoNo,
                        IFNULL(CAST(ConNumber AS CHAR), '') AS ConNumber,
                        IFNULL(OriginalInvoiceNo, '') AS OriginalInvoiceNo,
                        AmountExcl,
                        AmountIncl
                    FROM creditnote
                    WHERE OriginalInvDate >= @CnStart AND OriginalInvDate < @CnEnd;";

                // The credit note lookup covers original invoice dates from 185 days before the
                // period to 185 days after it, so a load in the period can find credits on
                // invoices dated well outside it.
                var cnRaw = (await connection.QueryAsync(cnSql, new { CnStart = start.AddDays(-185), CnEnd = end.AddDays(185) })).ToList();

                // Credit notes are grouped by their trimmed OriginalInvoiceNo. Notes with a blank
                // invoice number are never indexed, so they can only appear later as orphans.
                var cnByInvoice = new Dictionary<string, List<LinkedCreditNoteDto>>();
                foreach (var r in cnRaw)
                {
                    // The `as string` cast gives null for any value that is not a string, and that
                    // null becomes an empty key here.
                    string inv = (r.OriginalInvoiceNo as string ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(inv))
                    {
                        if (!cnByInvoice.ContainsKey(inv)) cnByInvoice[inv] = new List<LinkedCreditNoteDto>();
                        var dto = new LinkedCreditNoteDto
                        {
                            AutoNo = r.AutoNo == null ? 0 : Convert.ToInt32(r.AutoNo),
                            ConNumber = r.ConNumber as string ?? "",
                            OriginalInvoiceNo = inv,
                            AmountExcl = r.AmountExcl == null ? 0m : Convert.ToDecimal(r.AmountExcl),
                            AmountIncl = r.AmountIncl == null ? 0m : Convert.ToDecimal(r.AmountIncl)
                        };
                        cnByInvoice[inv].Add(dto);
                    }
                }

                // Build payments lookup
                const string payFifoSql = @"
                    SELECT 
                        AutoNo,
                        EntityType,
                        EntityCode,
                        IFNULL(TransNo, 0) AS TransNo,
                        InvoiceSalesSettDate,
                        PaymentAmount,
                        TotalSalesAmount
                    FROM Fifo
                    WHERE InvoiceSalesSettDate >= @PayStart AND InvoiceSalesSettDate < @PayEnd;";

                // Fifo rows are fetched over the same widened window, this time by settlement
                // date.
                var fifoRaw = (await connection.QueryAsync(payFifoSql, new { PayStart = start.AddDays(-185), PayEnd = end.AddDays(185) })).ToList();

                // Payments are grouped by TransNo as text. The SQL turns a NULL TransNo into 0, so
                // those rows are indexed under the key '0' rather than skipped.
                var payByInvoice = new Dictionary<string, List<LinkedPaymentDto>>();
                foreach (var r in fifoRaw)
                {
                    string invNo = r.TransNo == null ? "" : Convert.ToString(r.TransNo)!;
                    if (!string.IsNullOrWhiteSpace(invNo))
                    {
                        if (!payByInvoice.ContainsKey(invNo)) payByInvoice[invNo] = new List<LinkedPaymentDto>();
                        payByInvoice[invNo].Add(new LinkedPaymentDto
                        {
                            AutoNo = r.AutoNo == null ? 0 : Convert.ToInt32(r.AutoNo),
                            EntityType = r.EntityType as string ?? "",
                            EntityCode = r.EntityCode as string ?? "",
                            InvoiceNo = invNo,
                            PaymentDate = r.InvoiceSalesSettDate == null ? null : Convert.ToDateTime(r.InvoiceSalesSettDate),
                            Amount = r.PaymentAmount == null ? 0m : Convert.ToDecimal(r.PaymentAmount),
                            TotalSalesAmount = r.TotalSalesAmount == null ? 0m : Convert.ToDecimal(r.TotalSalesAmount)
                        });
                    }
                }

                // Compile & Filter in memory
                var lowSearch = search?.ToLowerInvariant();
                // Records every credit note attached to a load, so the orphan pass further down
                // can skip it.
                var linkedCnAutoNos = new HashSet<int>();
                // Entity keys compare case-insensitively, so 'ab1' and 'AB1' merge into one
                // entity.
                var allEntities = new Dictionary<string, ReconciliationEntityDto>(StringComparer.OrdinalIgnoreCase);

                foreach (var row in rawLoads)
                {
                    // LoadConNo goes through Convert.ToString, so a numeric consignment number
                    // still becomes text. The string fields use `as string`, which turns any value
                    // that is not a string into the fallback.
                    string loadConNo = Convert.ToString(row.LoadConNo) ?? "";
                    DateTime? loadDate = row.LoadDate == null ? null : Convert.ToDateTime(row.LoadDate);
                    string orderNo = row.OrderNo as string ?? "";
                    string compCode = row.CompCode as string ?? "";
                    string compName = row.CompName as string ?? compCode;
                    string subCrName = row.SubCrName as string ?? "Unknown";
                    string invoiceNo = row.InvoiceNo as string ?? "";
                    // For CLIENT the entity key is the client code. For SUBCONTRACTOR it is the
                    // row's CRNUMBER, or the client code when that is blank. The CLIENT branch
                    // never reads CRNUMBER, which the client query does not select.
                    string entKey = perspective == "CLIENT" ? compCode : (row.CRNUMBER is string s && !string.IsNullOrWhiteSpace(s) ? s : compCode);
                    decimal amountExcl = row.AmountExcl == null ? 0m : Convert.ToDecimal(row.AmountExcl);
                    decimal vatAmount = row.VatAmount == null ? 0m : Convert.ToDecimal(row.VatAmount);
                    decimal amountIncl = row.AmountIncl == null ? 0m : Convert.ToDecimal(row.AmountIncl);
                    string returnType = row.ReturnType as string ?? "";
                    decimal tonnes = row.Tonnes == null ? 0m : Convert.ToDecimal(row.Tonnes);

                    // Search matches the consignment, order or invoice number without regard to
                    // case. The search text is not trimmed, and an empty string matches every row
                    // because Contains("") is true.
                    if (lowSearch != null)
                    {
                        bool matches = loadConNo.ToLowerInvariant().Contains(lowSearch) || orderNo.ToLowerInvariant().Contains(lowSearch) || invoiceNo.ToLowerInvariant().Contains(lowSearch);
                        if (!matches) continue;
                    }

                    // Calculate child allocations for this load transaction
                    var childCns = new List<LinkedCreditNoteDto>();
                    // ToList gives this load its own list. Each attached note's AutoNo is recorded
                    // so the orphan pass does not count the same note again.
                    if (!string.IsNullOrWhiteSpace(invoiceNo) && cnByInvoice.TryGetValue(invoiceNo, out var clCns))
                    {
                        childCns = clCns.ToList();
                        foreach (var c in childCns) linkedCnAutoNos.Add(c.AutoNo);
                    }

                    var childPays = new List<LinkedPaymentDto>();
                    // Payments are looked up only when the load has an invoice number. Then the
                    // payments keyed by that invoice number and the ones keyed by the consignment
                    // number are both attached.
                    if (!string.IsNullOrWhiteSpace(invoiceNo))
                    {
                        if (payByInvoice.TryGetValue(invoiceNo, out var clPays))
                        {
                            childPays.AddRange(clPays);
                        }
                        if (payByInvoice.TryGetValue(loadConNo, out var clPaysByLoadCon))
                        {
                            childPays.AddRange(clPaysByLoadCon);
                        }
                    }

                    // Balance is the inclusive amount less linked credits and payments. For
                    // example, a load of 1150 with a 150 credit and a 1000 payment gives 0.
                    // Payments count by PaymentAmount, not TotalSalesAmount.
                    var txDto = new LinkedTransactionDto
                    {
                        TransactionId = "LOAD-" + loadConNo,
                        Module = "LOADS",
                        Type = "LOAD",
                        Date = loadDate,
                        Reference = loadConNo,
                        LoadConNo = loadConNo,
                        OrderNo = orderNo,
                        CompCode = compCode,
                        CompName = compName,
                        SubCrName = subCrName,
                        InvoiceNo = invoiceNo,
                        AmountExcl = amountExcl,
                        VatAmount = vatAmount,
                        AmountIncl = amountIncl,
                        ReturnType = returnType,
                        Tonnes = tonnes,
                        AllocatedCreditsExcl = childCns.Sum(c => c.AmountExcl),
                        AllocatedCreditsIncl = childCns.Sum(c => c.AmountIncl),
                        Balance = amountIncl - childCns.Sum(c => c.AmountIncl) - childPays.Sum(p => p.Amount),
                        LinkedCreditNotes = childCns,
                        LinkedPayments = childPays
                    };

                    // The first row for an entity creates it, with the key standing in as its name
                    // until a real name is seen.
                    if (!allEntities.TryGetValue(entKey, out var entDto))
                    {
                        entDto = new ReconciliationEntityDto { EntityCode = entKey, EntityName = entKey };
                        allEntities[entKey] = entDto;
                    }

                    // Totals are added row by row, so before orphans are added an entity's balance
                    // equals the sum of its transactions' balances.
                    entDto.LoadsCount++;
                    entDto.LoadsAmountExcl += amountExcl;
                    entDto.LoadsVatAmount += vatAmount;
                    entDto.LoadsAmountIncl += amountIncl;
                    entDto.LinkedCreditNotesCount += childCns.Count;
                    entDto.LinkedCreditNotesAmountExcl += childCns.Sum(c => c.AmountExcl);
                    entDto.LinkedCreditNotesAmountIncl += childCns.Sum(c => c.AmountIncl);
                    entDto.LinkedPaymentsCount += childPays.Count;
                    entDto.LinkedPaymentsAmountIncl += childPays.Sum(p => p.Amount);
                    entDto.Balance += txDto.Balance;
                    entDto.Transactions.Add(txDto);

                    // Update entity name
                    if (perspective == "CLIENT" && !string.IsNullOrWhiteSpace(compName))
                        entDto.EntityName = compName;
                    else if (perspective == "SUBCONTRACTOR" && !string.IsNullOrWhiteSpace(subCrName) && subCrName != "Unknown")
                        entDto.EntityName = subCrName;
                }

                // Unreconciled Credit Notes & Payments
                const string allCreditsSql = @"
                    SELECT 
                        AutoNo,
                        CnDate,
                        IFNULL(CAST(ConNumber AS CHAR), '') AS ConNumber,
                        DebCode,
                        IFNULL(SubCrNumber, '') AS SubCrNumber,
                        IFNULL(OriginalInvoiceNo, '') AS OriginalInvoiceNo,
                        AmountExcl,
                        AmountIncl
                    FROM creditnote
                    WHERE CnDate >= @Start AND CnDate < @End;";

                // Only payments dated in the period, with a non-zero amount and noOfInvoices of 0,
                // are fetched; the SQL rounds the amount to two decimals.
                const string allPaysSql = @"
                    SELECT 
                        TRIM(DEBCODE) AS ClientCode,
                        AutoNo,
                        CAST(ReceiptReferenceNo AS CHAR) AS ReceiptReferenceNo,
                        paymd AS PaymentDate,
                        cast(amount as decimal (12,2)) AS Amount
                    FROM payments
                    WHERE paymd >= @Start AND paymd < @End and amount !=0 and noOfInvoices = 0;";

                // Unlike the lookups, these two queries use the report period itself and do not
                // apply entityCode, so with an entity filter they can still add orphan rows for
                // other entities.
                var creditsRaw = (await connection.QueryAsync(allCreditsSql, new { Start = start, End = end })).ToList();
                var paysRaw = (await connection.QueryAsync(allPaysSql, new { Start = start, End = end })).ToList();

                foreach (var r in creditsRaw)
                {
                    int autoNo = r.AutoNo == null ? 0 : Convert.ToInt32(r.AutoNo);
                    string conNum = r.ConNumber as string ?? "";
                    DateTime? cnDate = r.CnDate == null ? null : Convert.ToDateTime(r.CnDate);
                    string compCode = r.DebCode as string ?? "";
                    string subCrNum = r.SubCrNumber as string ?? "";
                    string invNo = r.OriginalInvoiceNo as string ?? "";
                    decimal amtExcl = r.AmountExcl == null ? 0m : Convert.ToDecimal(r.AmountExcl);
                    decimal amtIncl = r.AmountIncl == null ? 0m : Convert.ToDecimal(r.AmountIncl);

                    // Credit notes already attached to a load are skipped. A NULL AutoNo reads as
                    // 0, so every such note shares that one key.
                    if (linkedCnAutoNos.Contains(autoNo)) continue;

                    // The entity key follows the load pass: DebCode for CLIENT, otherwise
                    // SubCrNumber with DebCode as the fallback.
                    string entKey = perspective == "CLIENT" ? compCode : (!string.IsNullOrWhiteSpace(subCrNum) ? subCrNum : compCode);

                    if (lowSearch != null)
                    {
                        // Credit note search also matches the digits of AutoNo as well as the
                        // reference and invoice number.
                        bool matches = autoNo.ToString().Contains(lowSearch) || conNum.ToLowerInvariant().Contains(lowSearch) || invNo.ToLowerInvariant().Contains(lowSearch);
                        if (!matches) continue;
                    }

                    // For orphan credits, LoadConNo holds the credit note date as yyyy-MM-dd, or
                    // an empty string when the date is NULL.
                    var dto = new LinkedCreditNoteDto
                    {
                        TransactionId = "CN-" + autoNo,
                        Date = cnDate,
                        Reference = conNum,
                        InvoiceNo = invNo,
                        AmountExcl = amtExcl,
                        AmountIncl = amtIncl,
                        LoadConNo = cnDate == null ? "" : cnDate.Value.ToString("yyyy-MM-dd"),
                        IsOrphanCredit = true,
                        OrphanReason = "No matching load record found in selected period"
                    };

                    if (!allEntities.TryGetValue(entKey, out var entDto))
                    {
                        entDto = new ReconciliationEntityDto { EntityCode = entKey, EntityName = entKey };
                        allEntities[entKey] = entDto;
                    }

                    // An orphan credit counts in both the linked and the orphan totals, and lowers
                    // the entity balance by its inclusive amount.
                    entDto.LinkedCreditNotesCount++;
                    entDto.LinkedCreditNotesAmountExcl += amtExcl;
                    entDto.LinkedCreditNotesAmountIncl += amtIncl;
                    entDto.OrphanCreditNotesCount++;
                    entDto.OrphanCreditNotesAmountExcl += amtExcl;
                    entDto.OrphanCreditNotesAmountIncl += amtIncl;
                    entDto.Balance -= amtIncl;
                    entDto.Transactions.Add(dto);
                }

                foreach (var r in paysRaw)
                {
                    int autoNo = r.AutoNo == null ? 0 : Convert.ToInt32(r.AutoNo);
                    // Payments are always keyed by the trimmed client code, whatever the
                    // perspective, so under SUBCONTRACTOR they create or join entities keyed by
                    // client code.
                    string clCode = r.ClientCode as string ?? "";
                    string receipt = r.ReceiptReferenceNo as string ?? "";
                    DateTime? payDate = r.PaymentDate == null ? null : Convert.ToDateTime(r.PaymentDate);
                    decimal amt = r.Amount == null ? 0m : Convert.ToDecimal(r.Amount);

                    if (lowSearch != null)
                    {
                        bool matches = autoNo.ToString().Contains(lowSearch) || receipt.ToLowerInvariant().Contains(lowSearch);
                        if (!matches) continue;
                    }

                    // The receipt reference fills Reference, InvoiceNo and LoadConNo alike, and
                    // the amount fills both Amount and TotalSalesAmount.
                    var dto = new LinkedPaymentDto
                    {
                        TransactionId = "PAY-" + autoNo,
                        EntityType = "PAYMENT",
                        EntityCode = clCode,
                        Date = payDate,
                        Reference = receipt,
                        InvoiceNo = receipt,
                        Amount = amt,
                        TotalSalesAmount = amt,
                        LoadConNo = receipt,
                        IsOrphanCredit = true,
                        OrphanReason = "No matching load record found in selected period"
                    };

                    if (!allEntities.TryGetValue(clCode, out var entDto))
                    {
                        entDto = new ReconciliationEntityDto { EntityCode = clCode, EntityName = clCode };
                        allEntities[clCode] = entDto;
                    }

                    // Like orphan credits, each payment here is added to both the linked and the
                    // orphan totals and lowers the balance by its amount.
                    entDto.LinkedPaymentsCount++;
                    entDto.Balance -= amt;
                    entDto.LinkedPaymentsAmountIncl += amt;
                    entDto.OrphanPaymentsCount++;
                    entDto.OrphanPaymentsAmountIncl += amt;
                    entDto.Transactions.Add(dto);
                }

                // Filter by Status
                IEnumerable<ReconciliationEntityDto> filtered = allEntities.Values;
                // Status is upper-cased but not trimmed. Any value other than BALANCED or
                // EXCEPTIONS, including ALL, keeps every entity.
                string normStatus = (status ?? "ALL").ToUpperInvariant();

                if (normStatus == "BALANCED")
                {
                    // Balanced means an absolute balance below 0.01, so 0.004 passes and 0.01 does
                    // not.
                    filtered = filtered.Where(e => Math.Abs(e.Balance) < 0.01m);
                }
                else if (normStatus == "EXCEPTIONS")
                {
                    // Exceptions are the unbalanced entities plus any entity holding an orphan, so
                    // a zero-balance entity with an orphan passes both this filter and BALANCED.
                    filtered = filtered.Where(e => 
                        Math.Abs(e.Balance) >= 0.01m || 
                        e.OrphanPaymentsCount > 0 || 
                        e.OrphanCreditNotesCount > 0
                    );
                }

                // Assemble response
                var entities = filtered.OrderBy(e => e.EntityName).ToList();
                // Entities are sorted by display name. The summary is summed from this filtered
                // list, so it covers only the entities left after the status filter.
                response.Entities = entities;

                response.Summary = new ReconciliationSummaryDto
                {
                    EntityCount = entities.Count,
                    LoadsCount = entities.Sum(e => e.LoadsCount),
                    LoadsTotalExcl = entities.Sum(e => e.LoadsAmountExcl),
                    LoadsTotalVat = entities.Sum(e => e.LoadsVatAmount),
                    LoadsTotalIncl = entities.Sum(e => e.LoadsAmountIncl),
                    CreditNotesCount = entities.Sum(e => e.LinkedCreditNotesCount),
                    CreditNotesTotalExcl = entities.Sum(e => e.LinkedCreditNotesAmountExcl),
                    CreditNotesTotalIncl = entities.Sum(e => e.LinkedCreditNotesAmountIncl),
                    PaymentsCount = entities.Sum(e => e.LinkedPaymentsCount),
                    PaymentsTotalIncl = entities.Sum(e => e.LinkedPaymentsAmountIncl),
                    OrphanCreditNotesCount = entities.Sum(e => e.OrphanCreditNotesCount),
                    OrphanCreditNotesTotalExcl = entities.Sum(e => e.OrphanCreditNotesAmountExcl),
                    OrphanCreditNotesTotalIncl = entities.Sum(e => e.OrphanCreditNotesAmountIncl),
                    OrphanPaymentsCount = entities.Sum(e => e.OrphanPaymentsCount),
                    OrphanPaymentsTotalIncl = entities.Sum(e => e.OrphanPaymentsAmountIncl),
                    TotalBalance = entities.Sum(e => e.Balance)
                };
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // DIESEL: Fuel Supplier Statement Reconciliation
        // ─────────────────────────────────────────────────────────────────────
        private static async Task LoadDieselReconciliation(
            IDbConnection connection,
            LoadsDieselReconciliationResponse response,
            string perspective,
            DateTime start,
            DateTime end,
            string? entityCode,
            string status,
            string? search)
        {
            // Builds the DIESEL reconciliation. Diesel issues in the period become transactions
            // per entity. Supplier credit notes and depot payments are indexed by reference and
            // attached to collected or pending issues whose Reference matches, and any left over
            // are added as orphans under their depot code. The SQL works out the amounts: with
            // VQUANTITY 200 and FUELPRICE 2000, AmountExcl is 200*2000/100 = 4000, a vatrate of 15
            // gives VatAmount 600 and AmountIncl 4600. A NULL vatrate makes both of these NULL,
            // which are read below as 0.
            const string sql = @"
                SELECT 
                    d.ID AS IntID,
                    d.TransactionNo AS TransactionNo,
                    d.DTADATE AS TransactionDate,
                    CAST(d.RegistrationNo AS CHAR) AS FleetCode,
                    fs.FleetNumber AS FleetNumber,
                    fs.VehicleReg AS VehicleReg,
                    CASE WHEN fs.SubContractor = 1 THEN 'SUBCONTRACTOR' ELSE 'LOADS' END AS VehicleType,
                    IFNULL(s.CRNAME, d.CRNUMBER) AS SubCrName,
                    d.IDCODE AS DriverCode,
                    IFNULL(dd.drivername, '') AS DriverName,
                    d.VQUANTITY AS Quantity,
                    d.DSETTLQTY AS SettledQuantity,
                    d.collecteddieselcost AS CollectDieselCost,
                    d.loadref AS LoadRef,
                    IFNULL(d.FUELPRICE, 0) AS FuelPriceCperL,
                    (IFNULL(d.VQUANTITY, 0) * IFNULL(d.FUELPRICE, 0) / 100.0) AS AmountExcl,
                    (IFNULL(d.VQUANTITY, 0) * IFNULL(d.FUELPRICE, 0) / 100.0 * (d.vatrate / 100.0)) AS VatAmount,
                    (IFNULL(d.VQUANTITY, 0) * IFNULL(d.FUELPRICE, 0) / 100.0 * (1.0 + (d.vatrate / 100.0))) AS AmountIncl,
                    IFNULL(d.DEPOT, '') AS DepotCode,
                    IFNULL(dp.DEPOTNAME, d.DEPOT) AS DepotName,
                    d.TransactionStatus,
                    CASE WHEN IFNULL(d.collecteddieselcost, 0) != 0 THEN CONCAT(IFNULL(d.TransactionNo, ''), ' ', IFNULL(d.collecteddieselcost, ''), ' ', IFNULL(d.loadref, '')) ELSE NULL END AS CollectionRef,
                    CASE WHEN d.TransactionStatus = 'PENDING COLLECTION' THEN 'OUTSTANDING_FUEL' ELSE NULL END AS OrphanReason
                FROM dieselconsumption d
                LEFT JOIN fleetspecs fs ON fs.RegistrationNo = CAST(d.RegistrationNo AS CHAR)
                LEFT JOIN subgeneralinfo s ON s.CRNUMBER = d.CRNUMBER
                LEFT JOIN driversdetail dd ON dd.ID = d.IDCODE
                LEFT JOIN diesel_depots dp ON dp.DEPOTCODE = d.DEPOT
                WHERE d.DTADATE >= @Start
                  AND d.DTADATE < @End
                  AND (@EntityCode IS NULL OR @EntityCode = '' OR d.DEPOT = @EntityCode)
                  AND (d.tanktoloads IS NULL OR TRIM(d.tanktoloads) = '' OR LOWER(TRIM(d.tanktoloads)) != 'tanktoloads');";

            // entityCode filters by depot code. Rows whose tanktoloads equals 'tanktoloads' after
            // trimming and lower-casing are excluded, while NULL or blank values are kept.
            var rawRows = (await connection.QueryAsync(sql, new { Start = start, End = end, EntityCode = entityCode })).ToList();
            // Entity keys compare case-insensitively, as in the loads section.
            var allEntities = new Dictionary<string, ReconciliationEntityDto>(StringComparer.OrdinalIgnoreCase);

            // As in the loads section, a null search disables filtering and an empty string
            // matches everything.
            var lowSearch = search?.ToLowerInvariant();

            foreach (var row in rawRows)
            {
                int id = row.IntID == null ? 0 : Convert.ToInt32(row.IntID);
                // Each `as string` read gives the fallback when the column does not come back as a
                // string.
                string txNo = row.TransactionNo as string ?? "";
                DateTime? txDate = row.TransactionDate == null ? null : Convert.ToDateTime(row.TransactionDate);
                string fleetCode = row.FleetCode as string ?? "";
                // When the fleetspecs join finds no vehicle, the fleet number falls back to the
                // registration code.
                string fleetNumber = row.FleetNumber as string ?? fleetCode;
                string vehReg = row.VehicleReg as string ?? "";
                // VehicleType comes from the SQL CASE, which yields LOADS for anything other than
                // a SubContractor flag of 1, including no fleetspecs match.
                string vehicleType = row.VehicleType as string ?? "LOADS";
                string subcrName = row.SubCrName as string ?? "Unknown";
                string driverCode = row.DriverCode as string ?? "";
                string driverName = row.DriverName as string ?? "";
                decimal qty = row.Quantity == null ? 0m : Convert.ToDecimal(row.Quantity);
                decimal setQty = row.SettledQuantity == null ? 0m : Convert.ToDecimal(row.SettledQuantity);
                decimal collectCost = row.CollectDieselCost == null ? 0m : Convert.ToDecimal(row.CollectDieselCost);
                string loadRef = row.LoadRef as string ?? "";
                decimal fuelPrice = row.FuelPriceCperL == null ? 0m : Convert.ToDecimal(row.FuelPriceCperL);
                decimal amtExcl = row.AmountExcl == null ? 0m : Convert.ToDecimal(row.AmountExcl);
                decimal vatAmt = row.VatAmount == null ? 0m : Convert.ToDecimal(row.VatAmount);
                decimal amtIncl = row.AmountIncl == null ? 0m : Convert.ToDecimal(row.AmountIncl);
                string depotCode = row.DepotCode as string ?? "";
                string depotName = row.DepotName as string ?? depotCode;
                string txStatus = row.TransactionStatus as string ?? "";
                string collecRef = row.CollectionRef as string ?? "";
                // The SQL sets OrphanReason only for status PENDING COLLECTION, so only those
                // issues are flagged as orphans.
                string orphanReasonStr = row.OrphanReason as string ?? "";

                if (lowSearch != null)
                {
                    // Diesel search matches fleet code, fleet number, registration, driver name or
                    // transaction number.
                    bool matches = fleetCode.ToLowerInvariant().Contains(lowSearch) ||
                                   fleetNumber.ToLowerInvariant().Contains(lowSearch) ||
                                   vehReg.ToLowerInvariant().Contains(lowSearch) ||
                                   driverName.ToLowerInvariant().Contains(lowSearch) ||
                                   txNo.ToLowerInvariant().Contains(lowSearch);
                    if (!matches) continue;
                }

                // Issues are grouped by subcontractor name only under SUBCONTRACTOR, for
                // subcontractor vehicles with a known name. All other issues are grouped by fleet
                // code, the registration number as text.
                string entKey = perspective == "SUBCONTRACTOR" && vehicleType == "SUBCONTRACTOR" && !string.IsNullOrWhiteSpace(subcrName) && subcrName != "Unknown"
                    ? subcrName
                    : fleetCode;

                bool isOrphan = !string.IsNullOrWhiteSpace(orphanReasonStr);

                // Reference takes the collection reference when there is one (transaction number,
                // collected cost and load ref joined by spaces) and otherwise the transaction
                // number; the linking pass below matches its keys against this value. Tonnes holds
                // the issued quantity.
                var txDto = new LinkedTransactionDto
                {
                    TransactionId = "DIESEL-" + id,
                    IntID = id,
                    Module = "DIESEL",
                    Type = vehicleType == "SUBCONTRACTOR" ? "SUBCON_DIESEL_ISSUE" : "LOADS_DIESEL_ISSUE",
                    Date = txDate,
                    Reference = string.IsNullOrWhiteSpace(collecRef) ? txNo : collecRef,
                    OrderNo = collecRef,
                    FleetCode = fleetCode,
                    FleetNumber = fleetNumber,
                    VehicleReg = vehReg,
                    VehicleType = vehicleType,
                    SubCrName = subcrName,
                    DriverCode = driverCode,
                    DriverName = driverName,
                    FuelPriceCperL = fuelPrice,
                    Quantity = qty,
                    SettledQuantity = setQty,
                    AmountExcl = amtExcl,
                    VatAmount = vatAmt,
                    AmountIncl = amtIncl,
                    DepotCode = depotCode,
                    DepotName = depotName,
                    TransactionStatus = txStatus,
                    CollectedDieselCost = collectCost,
                    LoadRef = loadRef,
                    IsOrphanCredit = isOrphan,
                    OrphanReason = orphanReasonStr,
                    Tonnes = qty
                };

                // The first issue for a key creates the entity, with the key standing in as its
                // name.
                if (!allEntities.TryGetValue(entKey, out var entDto))
                {
                    entDto = new ReconciliationEntityDto { EntityCode = entKey, EntityName = entKey };
                    allEntities[entKey] = entDto;
                }

                // Each issue adds one to DieselCount and raises the balance by its inclusive
                // amount. LoadsCount is set to 0 so diesel entities never report loads.
                entDto.DieselCount++;
                entDto.LoadsCount = 0;
                entDto.DieselAmountExcl += amtExcl;
                entDto.DieselVatAmount += vatAmt;
                entDto.DieselAmountIncl += amtIncl;
                entDto.Balance += amtIncl;
                entDto.Transactions.Add(txDto);

                // Friendly display labels
                if (vehicleType == "SUBCONTRACTOR" && !string.IsNullOrWhiteSpace(subcrName) && subcrName != "Unknown")
                    entDto.EntityName = subcrName;
                else if (!string.IsNullOrWhiteSpace(fleetNumber) && fleetNumber != fleetCode)
                    entDto.EntityName = $"Fleet {fleetNumber}";
            }

            // Supplier credit notes
            const string suppCnSql = @"
                SELECT 
                    ID AS IntID,
                    DeliveryDate AS DeliveryDate,
                    CAST(debitnoteno AS CHAR) AS DebitNoteNo,
                    CAST(Depotcode AS CHAR) AS DepotCode,
                    OriginalInvoiceNo AS OriginalInvoiceNo,
                    AmountExcl AS AmountExcl,
                    AmountIncl AS AmountIncl,
                    cast(fuelprice as decimal (12,2)) AS FuelPriceCperL
                FROM suppliercreditnote
                WHERE DeliveryDate >= @Start AND DeliveryDate < @End
                  AND (@EntityCode IS NULL OR @EntityCode = '' OR Depotcode = @EntityCode);";

            // Depot payments are dated by Fueldespatchedfrom and filtered by the same period and
            // depot as the issues.
            const string suppPaySql = @"
                SELECT 
                    DEPOTCODE AS DepotCode,
                    SettlementReferenceNo AS ReferenceNo,
                    Fueldespatchedfrom AS Date,
                    Amount AS Amount
                FROM diesel_depots_payments
                WHERE Fueldespatchedfrom >= @Start AND Fueldespatchedfrom < @End
                  AND (@EntityCode IS NULL OR @EntityCode = '' OR DEPOTCODE = @EntityCode);";

            // Both supplier queries apply the depot filter, unlike the orphan queries in the loads
            // section.
            var creditsRaw = (await connection.QueryAsync(suppCnSql, new { Start = start, End = end, EntityCode = entityCode })).ToList();
            var paysRaw = (await connection.QueryAsync(suppPaySql, new { Start = start, End = end, EntityCode = entityCode })).ToList();

            // Supplier credit notes are grouped by debit note number, and each one starts flagged
            // as an orphan with the reason 'Unlinked credit note'.
            var getSupplierCredit = new Dictionary<string, List<LinkedCreditNoteDto>>();
            foreach (var r in creditsRaw)
            {
                int intId = r.IntID == null ? 0 : Convert.ToInt32(r.IntID);
                DateTime? cnDate = r.DeliveryDate == null ? null : Convert.ToDateTime(r.DeliveryDate);
                string dNoteNo = r.DebitNoteNo as string ?? "";
                string depotCode = r.DepotCode as string ?? "";
                string invNo = r.OriginalInvoiceNo as string ?? "";
                decimal amtExcl = r.AmountExcl == null ? 0m : Convert.ToDecimal(r.AmountExcl);
                decimal amtIncl = r.AmountIncl == null ? 0m : Convert.ToDecimal(r.AmountIncl);
                decimal fuelPriceC = r.FuelPriceCperL == null ? 0m : Convert.ToDecimal(r.FuelPriceCperL);

                if (lowSearch != null)
                {
                    bool matches = intId.ToString().Contains(lowSearch) || dNoteNo.ToLowerInvariant().Contains(lowSearch) || invNo.ToLowerInvariant().Contains(lowSearch);
                    if (!matches) continue;
                }

                // LoadConNo holds the delivery date as yyyy-MM-dd. DepotCode is kept so an
                // unlinked note can be placed under its depot later.
                var dto = new LinkedCreditNoteDto
                {
                    TransactionId = "SUPP-CN-" + intId,
                    Date = cnDate,
                    Reference = dNoteNo,
                    InvoiceNo = invNo,
                    AmountExcl = amtExcl,
                    AmountIncl = amtIncl,
                    FuelPriceCperL = fuelPriceC,
                    LoadConNo = cnDate == null ? "" : cnDate.Value.ToString("yyyy-MM-dd"),
                    IsOrphanCredit = true,
                    OrphanReason = "Unlinked credit note",
                    DepotCode = depotCode
                };

                // Notes with no debit note number all share the empty-string key.
                if (!getSupplierCredit.ContainsKey(dNoteNo)) getSupplierCredit[dNoteNo] = new List<LinkedCreditNoteDto>();
                getSupplierCredit[dNoteNo].Add(dto);
            }

            // Payments are grouped by settlement reference. Their TransactionId joins depot and
            // reference, so two payments with the same pair share an id.
            var getSupplierPayment = new Dictionary<string, List<LinkedPaymentDto>>();
            foreach (var r in paysRaw)
            {
                string depotCode = r.DepotCode as string ?? "";
                string refNo = r.ReferenceNo as string ?? "";
                DateTime? payDate = r.Date == null ? null : Convert.ToDateTime(r.Date);
                decimal amt = r.Amount == null ? 0m : Convert.ToDecimal(r.Amount);

                if (lowSearch != null)
                {
                    bool matches = depotCode.ToLowerInvariant().Contains(lowSearch) || refNo.ToLowerInvariant().Contains(lowSearch);
                    if (!matches) continue;
                }

                var dto = new LinkedPaymentDto
                {
                    TransactionId = "SUPP-PAY-" + depotCode + "-" + refNo,
                    EntityType = "PAYMENT",
                    EntityCode = depotCode,
                    Date = payDate,
                    Reference = refNo,
                    InvoiceNo = refNo,
                    Amount = amt,
                    TotalSalesAmount = amt,
                    LoadConNo = refNo,
                    IsOrphanCredit = true,
                    OrphanReason = "Unlinked settlement payment",
                    DepotCode = depotCode
                };

                if (!getSupplierPayment.ContainsKey(refNo)) getSupplierPayment[refNo] = new List<LinkedPaymentDto>();
                getSupplierPayment[refNo].Add(dto);
            }

            // Keys that matched at least one transaction; the orphan passes skip whole groups by
            // these keys.
            var linkedCreditKeys = new HashSet<string>();
            var linkedPaymentKeys = new HashSet<string>();
            // Link credit notes and payments to transactions & finalize entities
            foreach (var entDto in allEntities.Values)
            {
                // This pass changes transactions already stored on the entities. It has to run
                // after the issue loop and before the orphan passes, which read linkedCreditKeys
                // and linkedPaymentKeys.
                foreach (var tx in entDto.Transactions)
                {
                    string txNo = tx.Reference; // Collection Ref or transaction no
                    // Link payments and credit notes only if this is an outstanding transaction or cash collection
                    if (tx.TransactionStatus == "COLLECTED" || tx.TransactionStatus == "PENDING COLLECTION")
                    {
                        // A match attaches the whole group and subtracts every note's inclusive
                        // amount from the balance; an issue of 4600 with a 600 credit and a 4000
                        // payment ends at 0. When several transactions share one Reference, each
                        // of them attaches and subtracts the same group.
                        if (getSupplierCredit.TryGetValue(txNo, out var cn))
                        {
                            linkedCreditKeys.Add(txNo);
                            tx.LinkedCreditNotes = cn.ToList();
                            foreach (var c in cn)
                            {
                                entDto.LinkedCreditNotesCount++;
                                entDto.LinkedCreditNotesAmountExcl += c.AmountExcl;
                                entDto.LinkedCreditNotesAmountIncl += c.AmountIncl;
                                entDto.Balance -= c.AmountIncl;
                            }
                        }

                        // Payments keyed by the same Reference are attached the same way, and each
                        // one lowers the balance by its amount.
                        if (getSupplierPayment.TryGetValue(txNo, out var pay))
                        {
                            linkedPaymentKeys.Add(txNo);
                            tx.LinkedPayments = pay.ToList();
                            foreach (var p in pay)
                            {
                                entDto.LinkedPaymentsCount++;
                                entDto.LinkedPaymentsAmountIncl += p.Amount;
                                entDto.Balance -= p.Amount;
                            }
                        }
                    }
                }
            }

            // Compute orphan balances
            foreach (var cnGroups in getSupplierCredit)
            {
                // A key matched by any transaction removes its entire group from the orphan pass.
                if (linkedCreditKeys.Contains(cnGroups.Key)) continue;
                foreach (var cn in cnGroups.Value)
                {
                    // Orphans go under their depot code, so they form a separate entity unless a
                    // fleet code or subcontractor name equals that code, ignoring case.
                    string entKey = cn.DepotCode;
                    if (!allEntities.TryGetValue(entKey, out var entDto))
                    {
                        entDto = new ReconciliationEntityDto { EntityCode = entKey, EntityName = entKey };
                        allEntities[entKey] = entDto;
                    }
                    // Unlike the loads section, diesel orphans count only in the orphan totals,
                    // not in the linked ones, though they still lower the balance.
                    entDto.OrphanCreditNotesCount++;
                    entDto.OrphanCreditNotesAmountExcl += cn.AmountExcl;
                    entDto.OrphanCreditNotesAmountIncl += cn.AmountIncl;
                    entDto.Balance -= cn.AmountIncl;
                    entDto.Transactions.Add(cn);
                }
            }

            foreach (var payGroups in getSupplierPayment)
            {
                // Unmatched payments follow the same rules as unmatched credit notes: they are
                // grouped under the depot code, counted only as orphans and subtracted from the
                // balance.
                if (linkedPaymentKeys.Contains(payGroups.Key)) continue;
                foreach (var p in payGroups.Value)
                {
                    string entKey = p.DepotCode;
                    if (!allEntities.TryGetValue(entKey, out var entDto))
                    {
                        entDto = new ReconciliationEntityDto { EntityCode = entKey, EntityName = entKey };
                        allEntities[entKey] = entDto;
                    }
                    entDto.OrphanPaymentsCount++;
                    entDto.OrphanPaymentsAmountIncl += p.Amount;
                    entDto.Balance -= p.Amount;
                    entDto.Transactions.Add(p);
                }
            }

            // Filter by status
            string normStatus = (status ?? "ALL").ToUpperInvariant();
            // The status rules match the loads section: BALANCED keeps an absolute balance below
            // 0.01, EXCEPTIONS keeps the rest plus any entity with orphans, and anything else
            // keeps everything.
            IEnumerable<ReconciliationEntityDto> filtered = allEntities.Values;

            if (normStatus == "BALANCED")
            {
                filtered = filtered.Where(e => Math.Abs(e.Balance) < 0.01m);
            }
            else if (normStatus == "EXCEPTIONS")
            {
                filtered = filtered.Where(e => 
                    Math.Abs(e.Balance) >= 0.01m || 
                    e.OrphanPaymentsCount > 0 || 
                    e.OrphanCreditNotesCount > 0
                );
            }

            // Entities are sorted by display name, which is a subcontractor name, 'Fleet' plus a
            // fleet number, or the raw key.
            var entities = filtered.OrderBy(e => e.EntityName).ToList();
            response.Entities = entities;

            // The diesel summary fills the Diesel totals and leaves the Loads totals at their
            // defaults; it is summed only over the entities left after the status filter.
            response.Summary = new ReconciliationSummaryDto
            {
                EntityCount = entities.Count,
                DieselCount = entities.Sum(e => e.DieselCount),
                DieselTotalExcl = entities.Sum(e => e.DieselAmountExcl),
                DieselTotalVat = entities.Sum(e => e.DieselVatAmount),
                DieselTotalIncl = entities.Sum(e => e.DieselAmountIncl),
                CreditNotesCount = entities.Sum(e => e.LinkedCreditNotesCount),
                CreditNotesTotalExcl = entities.Sum(e => e.LinkedCreditNotesAmountExcl),
                CreditNotesTotalIncl = entities.Sum(e => e.LinkedCreditNotesAmountIncl),
                PaymentsCount = entities.Sum(e => e.LinkedPaymentsCount),
                PaymentsTotalIncl = entities.Sum(e => e.LinkedPaymentsAmountIncl),
                OrphanCreditNotesCount = entities.Sum(e => e.OrphanCreditNotesCount),
                OrphanCreditNotesTotalExcl = entities.Sum(e => e.OrphanCreditNotesAmountExcl),
                OrphanCreditNotesTotalIncl = entities.Sum(e => e.OrphanCreditNotesAmountIncl),
                OrphanPaymentsCount = entities.Sum(e => e.OrphanPaymentsCount),
                OrphanPaymentsTotalIncl = entities.Sum(e => e.OrphanPaymentsAmountIncl),
                TotalBalance = entities.Sum(e => e.Balance)
            };
        }
    }
}
