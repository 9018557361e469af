/*
 * Builds the allocation view for one sub-contractor's remittance. It first looks up the
 * sub-contractor and its diesel and maintenance link accounts. When a remittance number is given,
 * it also reads that remittance's status and the JSON item lists saved with it. The saved IDs and
 * amounts then feed three queries: invoiced loads, diesel transactions (SYSTEMTYPE 2) and
 * maintenance transactions (SYSTEMTYPE 4), each returning rows tied to the remittance, rows named
 * in the JSON, and open unassigned rows due by the cut-off date. Each row becomes a DTO with an
 * allocation flag and a proposed payment, chosen by the same precedence in all three loops, so the
 * JSON maps must be filled before the queries that use their keys.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorRemittanceController : ControllerBase
    {
        /// <summary>
        /// Fetches active eligible Loads, Diesel Invoices, and Maintenance Invoices
        /// for a given Sub-Contractor, and their linked IDs from a saved remittance record.
        /// </summary>
        [HttpGet("allocations")]
        public async Task<IActionResult> GetAllocations([FromQuery] string subCode, [FromQuery] DateTime? dueDate, [FromQuery] int? remittanceNo = null)
        {
            // The code is required because every query below filters on it or derives account
            // names from it.
            if (string.IsNullOrWhiteSpace(subCode))
                return BadRequest("Sub-Contractor code is required.");

            // Only the date part is kept, so a caller's time of day never shifts the cut-off; with
            // no date given, today is the cut-off, so the value passed to SQL is never null.
            var effectiveDueDate = dueDate?.Date ?? DateTime.Today;
            // Zero stands for "no saved remittance": it skips step 2, and every "@RemitNo > 0"
            // guard in the SQL turns off the match on the remittance column.
            var effectiveRemitNo = remittanceNo ?? 0;

            // One connection serves every query in order and is disposed when the method returns.
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Sub-Contractor General Info and Accounting Links
            var subGeneralInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT 
                    CRNUMBER AS CrNumber, 
                    CRNAME AS CrName, 
                    DIESELLINKACCOUNT AS DieselLinkAccount, 
                    MAINTENANCELINKACCOUNT AS MaintenanceLinkAccount 
                FROM subgeneralinfo 
                WHERE CRNUMBER = @SubCode LIMIT 1;", new { SubCode = subCode });

            // An unknown code returns 404 before any remittance or invoice query runs.
            if (subGeneralInfo == null)
                return NotFound($"Sub-Contractor '{subCode}' not found.");

            string subName = Convert.ToString(subGeneralInfo.CrName ?? subCode);
            string dieselLinkAcc = Convert.ToString(subGeneralInfo.DieselLinkAccount);
            string maintLinkAcc = Convert.ToString(subGeneralInfo.MaintenanceLinkAccount);

            // 2. Fetch Remittance No and Status (if existing)
            bool isLocked = false;
            // These defaults are what the caller gets when no remittance number is given or no row
            // with that number exists: status "New", unlocked and a zero settlement.
            string status = "New";
            decimal savedSettlement = 0;
            decimal savedUpfront = 0;
            DateTime? allocateForPaymentDate = null;
            // The three maps are filled only from the saved JSON; their keys become IN-list
            // parameters and their values take precedence as payment amounts in the loops below.
            var jsonLinkedLoads = new Dictionary<int, decimal>(); // Maps LoadConNo to PaymentAmount
            var jsonLinkedDiesel = new Dictionary<int, decimal>(); // Maps AutoNo to PaymentAmount
            var jsonLinkedMaint = new Dictionary<int, decimal>(); // Maps AutoNo to PaymentAmount

            if (effectiveRemitNo > 0)
            {
                // A single row keyed by AUTONO supplies the status flags, settlement total, dates
                // and the three JSON columns.
                var remData = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COMPLETED, PAYMENT, SETTLEMENTTOTAL, COMPLETEDDATE, TRANSFERDAY, LoadsInfo, DieselInfo, MaintenanceInfo 
                    FROM subsremittance WHERE AUTONO = @RemitNo;", new { RemitNo = effectiveRemitNo });

                if (remData != null)
                {
                    // Only the exact value "Y" counts as set in the checks below; any other text,
                    // including lower-case "y", is treated as not set.
                    string isCompleted = Convert.ToString(remData.COMPLETED) ?? "N";
                    string isPayment = Convert.ToString(remData.PAYMENT) ?? "N";
                    
                    savedSettlement = Convert.ToDecimal(remData.SETTLEMENTTOTAL ?? 0);
                    // COMPLETEDDATE wins over TRANSFERDAY, and the result stays null only when
                    // both are null.
                    allocateForPaymentDate = (DateTime?)remData.COMPLETEDDATE ?? (DateTime?)remData.TRANSFERDAY;

                    // Payment is checked before completion, so a row with PAYMENT 'Y' and
                    // COMPLETED 'Y' reports "Paid"; both states lock the remittance, while "In
                    // Progress" leaves it editable.
                    if (isPayment == "Y")
                    {
                        status = "Paid";
                        isLocked = true;
                    }
                    else if (isCompleted == "Y")
                    {
                        status = "Allocated for Payment";
                        isLocked = true;
                    }
                    else
                    {
                        status = "In Progress";
                    }

                    string loadsInfo = Convert.ToString(remData.LoadsInfo) ?? "";
                    if (!string.IsNullOrWhiteSpace(loadsInfo))
                    {
                        try 
                        {
                            // Only items flagged IsAllocated are kept. A zero or negative saved
                            // PaymentAmount falls back to AmountDue: an item saved with
                            // PaymentAmount 0 and AmountDue 600 maps to 600. A repeated LoadConNo
                            // keeps its last entry. JSON that fails to parse throws before
                            // anything is added, and the empty catch leaves the map empty.
                            var parsed = System.Text.Json.JsonSerializer.Deserialize<List<LoadAllocationItemDto>>(loadsInfo);
                            if (parsed != null)
                            {
                                foreach (var item in parsed.Where(x => x.IsAllocated))
                                {
                                    jsonLinkedLoads[item.LoadConNo] = item.PaymentAmount > 0 ? item.PaymentAmount : item.AmountDue;
                                }
                            }
                        } 
                        catch { }
                    }

                    string dieselInfo = Convert.ToString(remData.DieselInfo) ?? "";
                    if (!string.IsNullOrWhiteSpace(dieselInfo))
                    {
                        try
                        {
                            // Same pattern as loads, but the fallback amount is BalanceDue and
                            // items are keyed by AutoNo; bad JSON leaves the diesel map empty
                            // without affecting the other two.
                            var parsed = System.Text.Json.JsonSerializer.Deserialize<List<AuditAllocationItemDto>>(dieselInfo);
                            if (parsed != null)
                            {
                                foreach (var item in parsed.Where(x => x.IsAllocated))
                                {
                                    jsonLinkedDiesel[item.AutoNo] = item.PaymentAmount > 0 ? item.PaymentAmount : item.BalanceDue;
                                }
                            }
                        }
                        catch { }
                    }

                    string maintInfo = Convert.ToString(remData.MaintenanceInfo) ?? "";
                    if (!string.IsNullOrWhiteSpace(maintInfo))
                    {
                        try
                        {
                            // Maintenance items share the diesel DTO shape and rules, with the
                            // same BalanceDue fallback.
                            var parsed = System.Text.Json.JsonSerializer.Deserialize<List<AuditAllocationItemDto>>(maintInfo);
                            if (parsed != null)
                            {
                                foreach (var item in parsed.Where(x => x.IsAllocated))
                                {
                                    jsonLinkedMaint[item.AutoNo] = item.PaymentAmount > 0 ? item.PaymentAmount : item.BalanceDue;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }

            // 3. Aggregate total outstanding load eligibility
            decimal loadsNotInvoiced = await conn.ExecuteScalarAsync<decimal>(@"
                SELECT COALESCE(SUM(SINVTOTAL), 0)
                FROM loadcons
                WHERE SUBCODE = @SubCode
                  AND (SINVOICED != 'Y' OR SINVOICED IS NULL)
                  AND (CANCEL != 'Y' OR CANCEL IS NULL);", new { SubCode = subCode });

            // Both totals cover every non-cancelled load of the sub-contractor, regardless of due
            // date or remittance; a NULL SINVOICED or CANCEL counts as "not set", so such loads
            // fall into the not-invoiced total and are not excluded as cancelled.
            decimal loadsInvoiced = await conn.ExecuteScalarAsync<decimal>(@"
                SELECT COALESCE(SUM(SINVTOTAL), 0)
                FROM loadcons
                WHERE SUBCODE = @SubCode
                  AND SINVOICED = 'Y'
                  AND (CANCEL != 'Y' OR CANCEL IS NULL);", new { SubCode = subCode });

            // 4. Fetch Eligible Loads Query
            var linkedLoadNos = jsonLinkedLoads.Keys.ToList();
            // The placeholder keeps the IN list from being empty; -1 only matches a load with that
            // number.
            if (linkedLoadNos.Count == 0) linkedLoadNos.Add(-1);

            // Candidates are invoiced, non-cancelled loads that are already on this remittance,
            // named in the saved JSON, or unassigned with more than 0.01 still due and a due date
            // on or before the cut-off (or missing, or at or before 1900-01-01). AmountDue falls
            // back to SINVTOTAL minus SPAYMENT: SAMOUNTDUE NULL, SINVTOTAL 1000, SPAYMENT 400
            // gives 600, which qualifies. Allocated rows sort first.
            var loadsQuery = @"
                SELECT 
                    l.LOADCONNO AS LoadConNo,
                    l.SUBCODE AS SubCode,
                    COALESCE(l.SINVOICENO, '') AS InvoiceNo,
                    l.SINVOICEDDATE AS InvoiceDate,
                    COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE, l.ALLOCATEDDATE) AS LoadDate,
                    COALESCE(l.SINVTOTAL, 0) AS Amount,
                    COALESCE(l.STPAYMENT, 0) AS StPayment,
                    COALESCE(l.SPAYMENT, 0) AS Spayment,
                    COALESCE(l.SAMOUNTDUE, l.SINVTOTAL - COALESCE(l.SPAYMENT, 0)) AS AmountDue,
                    l.RECEIVEDDATE AS DateReceived,
                    l.DUEDATE AS DateDue,
                    COALESCE(l.CPAYED, 'N') AS Cpayed,
                    COALESCE(l.CINVOICED, 'N') AS Cinvoiced,
                    l.CINVOICENO AS ClientInvoiceNo,
                    COALESCE(l.REMITTANCE, 0) AS RemittanceNo,
                    c.CONTRACTNAME AS ContractName,
                    0 AS RouteNo,
                    CASE 
                        WHEN (@RemitNo > 0 AND COALESCE(l.REMITTANCE, 0) = @RemitNo) OR l.LOADCONNO IN @LinkedLoadNos THEN 1
                        ELSE 0 
                    END AS IsAllocated
                FROM loadcons l
                LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                WHERE l.SUBCODE = @SubCode
                  AND l.SINVOICED = 'Y'
                  AND (l.CANCEL != 'Y' OR l.CANCEL IS NULL)
                  AND (
                      (@RemitNo > 0 AND COALESCE(l.REMITTANCE, 0) = @RemitNo)
                      OR l.LOADCONNO IN @LinkedLoadNos
                      OR (
                          COALESCE(l.REMITTANCE, 0) = 0
                          AND COALESCE(l.SAMOUNTDUE, l.SINVTOTAL - COALESCE(l.SPAYMENT, 0)) > 0.01
                          AND (l.DUEDATE <= @DueDate OR l.DUEDATE IS NULL OR l.DUEDATE <= '1900-01-01' OR @DueDate IS NULL)
                      )
                  )
                ORDER BY IsAllocated DESC, l.DUEDATE ASC, l.LOADCONNO ASC;";

            // Dapper expands the list parameter into the IN list; the other values bind as
            // ordinary parameters.
            var loadsRawResult = await conn.QueryAsync<dynamic>(loadsQuery, new { SubCode = subCode, DueDate = effectiveDueDate, RemitNo = effectiveRemitNo, LinkedLoadNos = linkedLoadNos });
            var loadsRaw = loadsRawResult.ToList();
            var loadsList = new List<LoadAllocationItemDto>();
            // The set ignores case, so labels differing only in letter case count once.
            var routeGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in loadsRaw)
            {
                int loadConNo = Convert.ToInt32(row.LoadConNo);
                // A load with no matching contract (from the LEFT JOIN) is labelled "GENERAL
                // CONTRACT"; trimming happens after that fallback.
                string contractName = Convert.ToString(row.ContractName ?? "GENERAL CONTRACT").Trim();
                // Each label carries the load number, e.g. "NORTH # 512".
                string routeGroup = $"{contractName} # {loadConNo}";
                routeGroups.Add(routeGroup);
                decimal total = Convert.ToDecimal(row.Amount ?? 0);
                decimal amountDue = Convert.ToDecimal(row.AmountDue ?? 0);
                decimal sTPayment = Convert.ToDecimal(row.StPayment ?? 0);
                int rowRemit = Convert.ToInt32(row.RemittanceNo ?? 0);
                
                // Allocation is recomputed here rather than read from the SQL IsAllocated column.
                // A row counts when it carries this remittance number, when it is named in the
                // JSON, or when it has a positive STPAYMENT and its remittance matches; with no
                // remittance given, that last case means an unassigned row with STPAYMENT above
                // zero.
                bool isAllocated = (rowRemit == effectiveRemitNo && effectiveRemitNo > 0) || 
                                   (sTPayment > 0 && rowRemit == effectiveRemitNo) ||
                                   jsonLinkedLoads.ContainsKey(loadConNo);

                // For allocated rows, a positive JSON amount wins, then a positive STPAYMENT, then
                // AmountDue. With JSON 250, STPAYMENT 300 and due 600, the amount is 250; without
                // a JSON entry it is 300.
                decimal amToPay = isAllocated
                    ? (jsonLinkedLoads.TryGetValue(loadConNo, out var amt) && amt > 0 ? amt : (sTPayment > 0 ? sTPayment : amountDue))
                    : amountDue;

                // Full payment allows under one cent of difference, so paying 599.995 against 600
                // counts as full; unallocated rows are never full.
                bool isFullPayment = isAllocated && Math.Abs(amToPay - amountDue) < 0.01m;

                // Unallocated rows report PaymentAmount 0 even though amToPay holds their full due
                // amount.
                loadsList.Add(new LoadAllocationItemDto
                {
                    LoadConNo = loadConNo,
                    SubCode = Convert.ToString(row.SubCode) ?? "",
                    InvoiceNo = Convert.ToString(row.InvoiceNo) ?? "",
                    InvoiceDate = (DateTime?)row.InvoiceDate,
                    LoadDate = (DateTime?)row.LoadDate,
                    Amount = total,
                    StPayment = sTPayment,
                    Spayment = Convert.ToDecimal(row.Spayment ?? 0),
                    AmountDue = amountDue,
                    PaymentAmount = isAllocated ? amToPay : 0,
                    DateReceived = (DateTime?)row.DateReceived,
                    DateDue = (DateTime?)row.DateDue,
                    Cpayed = Convert.ToString(row.Cpayed) ?? "N",
                    Cinvoiced = Convert.ToString(row.Cinvoiced) ?? "N",
                    ClientInvoiceNo = Convert.ToString(row.ClientInvoiceNo) ?? "",
                    RemittanceNo = rowRemit,
                    ContractName = contractName,
                    RouteNo = Convert.ToInt32(row.RouteNo ?? 0),
                    IsAllocated = isAllocated,
                    IsFullPayment = isFullPayment
                });
            }

            // 5. Fetch Eligible Diesel Invoices Query
            var dieselAccounts = new List<string>();
            // Diesel transactions are searched under the link account, the code itself and a "D-"
            // form of the code. Code "ABC" with link account "DL1" gives DL1, ABC, D-ABC; the
            // prefix is not doubled when the code already starts with "D-", in any letter case.
            if (!string.IsNullOrWhiteSpace(dieselLinkAcc))
                dieselAccounts.Add(dieselLinkAcc.Trim());
            dieselAccounts.Add(subCode.Trim());
            if (!subCode.StartsWith("D-", StringComparison.OrdinalIgnoreCase))
                dieselAccounts.Add("D-" + subCode.Trim());
            // Duplicates are removed ignoring case, e.g. when the link account equals the code.
            dieselAccounts = dieselAccounts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var linkedDieselNos = jsonLinkedDiesel.Keys.ToList();
            // Same -1 placeholder as for loads, so the IN list is never empty.
            if (linkedDieselNos.Count == 0) linkedDieselNos.Add(-1);

            // Rows come from audittrans with SYSTEMTYPE 2 on the listed accounts, using the MySQL
            // hint to read through IDX_ACCOUNT. TotalAmount is the credit when positive, otherwise
            // the debit. Unassigned rows need BALANCEDUE above zero, with no 0.01 margin as for
            // loads, and the same due-date window.
            var dieselQuery = @"
                SELECT 
                    a.AUTONO AS AutoNo,
                    a.SYSTEMTYPE AS SystemType,
                    a.TRANTYPE AS TranType,
                    a.TRANNO AS TranNo,
                    a.ACCOUNT AS Account,
                    a.TRANDATE AS TranDate,
                    a.duedate AS DueDate,
                    COALESCE(CASE WHEN a.CREDITAMOUNT > 0 THEN a.CREDITAMOUNT ELSE a.DEBITAMOUNT END, 0) AS TotalAmount,
                    COALESCE(a.TPAYAMOUNT, 0) AS TPayAmount,
                    COALESCE(a.BALANCEDUE, 0) AS BalanceDue,
                    COALESCE(a.TBALANCEDUE, a.BALANCEDUE) AS TBalanceDue,
                    COALESCE(a.REMITTANCENO, 0) AS RemittanceNo,
                    COALESCE(a.FULLPAID, 'N') AS FullPaid,
                    CASE 
                        WHEN (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo) OR a.AUTONO IN @LinkedDieselNos THEN 1
                        ELSE 0 
                    END AS IsAllocated
                FROM audittrans a USE INDEX (IDX_ACCOUNT)
                WHERE a.SYSTEMTYPE = 2
                  AND a.ACCOUNT IN @DieselAccounts
                  AND (
                      (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo)
                      OR a.AUTONO IN @LinkedDieselNos
                      OR (
                          (COALESCE(a.REMITTANCENO, 0) = 0 OR a.REMITTANCENO IS NULL)
                          AND a.BALANCEDUE > 0
                          AND (a.duedate <= @DueDate OR a.duedate IS NULL OR a.duedate <= '1900-01-01' OR @DueDate IS NULL)
                      )
                  )
                ORDER BY IsAllocated DESC, a.duedate ASC, a.AUTONO ASC;";

            // The parameter names must match the @ placeholders in dieselQuery, and the two list
            // values are expanded into IN lists.
            var dieselRawResult = await conn.QueryAsync<dynamic>(dieselQuery, new { DieselAccounts = dieselAccounts, DueDate = effectiveDueDate, RemitNo = effectiveRemitNo, LinkedDieselNos = linkedDieselNos });
            var dieselRaw = dieselRawResult.ToList();
            var dieselList = new List<AuditAllocationItemDto>();

            foreach (var row in dieselRaw)
            {
                int autoNo = Convert.ToInt32(row.AutoNo);
                decimal total = Convert.ToDecimal(row.TotalAmount ?? 0);
                decimal originalBalanceDue = Convert.ToDecimal(row.BalanceDue ?? 0);
                decimal tpPayAmount = Convert.ToDecimal(row.TPayAmount ?? 0);
                decimal tBalanceDue = Convert.ToDecimal(row.TBalanceDue ?? 0);
                int remitNo = Convert.ToInt32(row.RemittanceNo ?? 0);

                // Same three allocation tests as for loads, using TPAYAMOUNT in place of
                // STPAYMENT.
                bool isAllocated = (remitNo == effectiveRemitNo && effectiveRemitNo > 0) ||
                                   (tpPayAmount > 0 && remitNo == effectiveRemitNo) ||
                                   jsonLinkedDiesel.ContainsKey(autoNo);

                // Precedence: positive JSON amount, then positive TPAYAMOUNT, then BalanceDue.
                decimal amToPay = isAllocated
                    ? (jsonLinkedDiesel.TryGetValue(autoNo, out var amt) && amt > 0 ? amt : (tpPayAmount > 0 ? tpPayAmount : originalBalanceDue))
                    : originalBalanceDue;

                // Full payment is measured against BalanceDue, not TBalanceDue.
                bool isFullPayment = isAllocated && Math.Abs(amToPay - originalBalanceDue) < 0.01m;

                // A NULL transaction type is reported as "CI".
                dieselList.Add(new AuditAllocationItemDto
                {
                    AutoNo = autoNo,
                    SystemType = Convert.ToInt32(row.SystemType),
                    TranType = Convert.ToString(row.TranType) ?? "CI",
                    TranNo = Convert.ToString(row.TranNo) ?? "",
                    Account = Convert.ToString(row.Account) ?? "",
                    TranDate = (DateTime?)row.TranDate,
                    DueDate = (DateTime?)row.DueDate,
                    TotalAmount = total,
                    TPayAmount = tpPayAmount,
                    BalanceDue = originalBalanceDue,
                    TBalanceDue = tBalanceDue,
                    PaymentAmount = isAllocated ? amToPay : 0,
                    RemittanceNo = remitNo,
                    FullPaid = Convert.ToString(row.FullPaid) ?? "N",
                    IsAllocated = isAllocated,
                    IsFullPayment = isFullPayment
                });
            }

            // 6. Fetch Eligible Maintenance Invoices Query
            var maintAccounts = new List<string>();
            // Maintenance accounts add two prefixed forms: code "ABC" yields ABC, M-ABC and MABC,
            // plus the link account when set. A code already starting with "M-" gets neither
            // prefix.
            if (!string.IsNullOrWhiteSpace(maintLinkAcc))
                maintAccounts.Add(maintLinkAcc.Trim());
            maintAccounts.Add(subCode.Trim());
            if (!subCode.StartsWith("M-", StringComparison.OrdinalIgnoreCase))
            {
                maintAccounts.Add("M-" + subCode.Trim());
                maintAccounts.Add("M" + subCode.Trim());
            }
            maintAccounts = maintAccounts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var linkedMaintNos = jsonLinkedMaint.Keys.ToList();
            if (linkedMaintNos.Count == 0) linkedMaintNos.Add(-1);

            // Same shape and eligibility rules as the diesel query, but filtered to SYSTEMTYPE 4
            // and the maintenance accounts and linked IDs.
            var maintQuery = @"
                SELECT 
                    a.AUTONO AS AutoNo,
                    a.SYSTEMTYPE AS SystemType,
                    a.TRANTYPE AS TranType,
                    a.TRANNO AS TranNo,
                    a.ACCOUNT AS Account,
                    a.TRANDATE AS TranDate,
                    a.duedate AS DueDate,
                    COALESCE(CASE WHEN a.CREDITAMOUNT > 0 THEN a.CREDITAMOUNT ELSE a.DEBITAMOUNT END, 0) AS TotalAmount,
                    COALESCE(a.TPAYAMOUNT, 0) AS TPayAmount,
                    COALESCE(a.BALANCEDUE, 0) AS BalanceDue,
                    COALESCE(a.TBALANCEDUE, a.BALANCEDUE) AS TBalanceDue,
                    COALESCE(a.REMITTANCENO, 0) AS RemittanceNo,
                    COALESCE(a.FULLPAID, 'N') AS FullPaid,
                    CASE 
                        WHEN (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo) OR a.AUTONO IN @LinkedMaintNos THEN 1
                        ELSE 0 
                    END AS IsAllocated
                FROM audittrans a USE INDEX (IDX_ACCOUNT)
                WHERE a.SYSTEMTYPE = 4
                  AND a.ACCOUNT IN @MaintAccounts
                  AND (
                      (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo)
                      OR a.AUTONO IN @LinkedMaintNos
                      OR (
                          (COALESCE(a.REMITTANCENO, 0) = 0 OR a.REMITTANCENO IS NULL)
                          AND a.BALANCEDUE > 0
                          AND (a.duedate <= @DueDate OR a.duedate IS NULL OR a.duedate <= '1900-01-01' OR @DueDate IS NULL)
                      )
                  )
                ORDER BY IsAllocated DESC, a.duedate ASC, a.AUTONO ASC;";

            // Binds the maintenance account list and linked IDs; the due date and remittance
            // number are the same values used for loads and diesel.
            var maintRawResult = await conn.QueryAsync<dynamic>(maintQuery, new { MaintAccounts = maintAccounts, DueDate = effectiveDueDate, RemitNo = effectiveRemitNo, LinkedMaintNos = linkedMaintNos });
            var maintRaw = maintRawResult.ToList();
            var maintList = new List<AuditAllocationItemDto>();

            foreach (var row in maintRaw)
            {
                int autoNo = Convert.ToInt32(row.AutoNo);
                decimal total = Convert.ToDecimal(row.TotalAmount ?? 0);
                decimal originalBalanceDue = Convert.ToDecimal(row.BalanceDue ?? 0);
                decimal tpPayAmount = Convert.ToDecimal(row.TPayAmount ?? 0);
                decimal tBalanceDue = Convert.ToDecimal(row.TBalanceDue ?? 0);
                int remitNo = Convert.ToInt32(row.RemittanceNo ?? 0);

                // Allocation tests mirror the diesel loop, with the maintenance JSON map as the
                // override.
                bool isAllocated = (remitNo == effectiveRemitNo && effectiveRemitNo > 0) ||
                                   (tpPayAmount > 0 && remitNo == effectiveRemitNo) ||
                                   jsonLinkedMaint.ContainsKey(autoNo);

                // A positive saved JSON amount beats TPAYAMOUNT, which beats the balance due.
                decimal amToPay = isAllocated
                    ? (jsonLinkedMaint.TryGetValue(autoNo, out var amt) && amt > 0 ? amt : (tpPayAmount > 0 ? tpPayAmount : originalBalanceDue))
                    : originalBalanceDue;

                // Rows within one cent of BalanceDue count as fully paid; unallocated rows never
                // do.
                bool isFullPayment = isAllocated && Math.Abs(amToPay - originalBalanceDue) < 0.01m;

                // The DTO is filled the same way as for diesel rows, including the "CI" fallback
                // for TranType.
                maintList.Add(new AuditAllocationItemDto
                {
                    AutoNo = autoNo,
                    SystemType = Convert.ToInt32(row.SystemType),
                    TranType = Convert.ToString(row.TranType) ?? "CI",
                    TranNo = Convert.ToString(row.TranNo) ?? "",
                    Account = Convert.ToString(row.Account) ?? "",
                    TranDate = (DateTime?)row.TranDate,
                    DueDate = (DateTime?)row.DueDate,
                    TotalAmount = total,
                    TPayAmount = tpPayAmount,
                    BalanceDue = originalBalanceDue,
                    TBalanceDue = tBalanceDue,
                    PaymentAmount = isAllocated ? amToPay : 0,
                    RemittanceNo = remitNo,
                    FullPaid = Convert.ToString(row.FullPaid) ?? "N",
                    IsAllocated = isAllocated,
                    IsFullPayment = isFullPayment
                });
            }

            // RemittanceNo is null rather than 0 when none was given, and route labels are sorted
            // with the default string comparer. Lists keep the SQL order, with allocated rows
            // first.
            var result = new RemittanceAllocationsResultDto
            {
                SubCode = subCode,
                SubName = subName,
                DieselLinkAccount = dieselLinkAcc,
                MaintenanceLinkAccount = maintLinkAcc,
                RemittanceNo = effectiveRemitNo > 0 ? effectiveRemitNo : null,
                DueDate = effectiveDueDate,
                Status = status,
                IsLocked = isLocked,
                LoadsNotInvoiced = loadsNotInvoiced,
                LoadsInvoiced = loadsInvoiced,
                Loads = loadsList,
                DieselInvoices = dieselList,
                MaintenanceInvoices = maintList,
                RouteGroups = routeGroups.OrderBy(x => x).ToList(),
                UpfrontPayments = savedUpfront,
                Settlement = savedSettlement,
                AllocateForPaymentDate = allocateForPaymentDate
            };

            // The whole result is returned in one response; missing optional parts, like an
            // unknown remittance number, give defaults rather than errors.
            return Ok(result);
        }
    }
}
