/*
 * Builds the allocation view for one supplier's payment remittance by reading supplier, remittance
 * and transaction rows through one shared connection. The supplier row is read first and supplies
 * the payment terms, which are later used to fill in missing invoice due dates. When a remittance
 * number is given, the saved remittance row sets the status and lock flag, and its JSON blobs
 * yield maps from transaction number to allocated amount. Those maps both widen the invoice and
 * credit-note queries and override each row's payment amount. Purchase-order numbers are looked up
 * by invoice number to fill missing references, and everything returns as one result DTO with
 * totals.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierRemittanceController : ControllerBase
    {
        /// <summary>
        /// GET endpoint for the allocation screen; only subCode is required, dueDate defaults to
        /// today and a missing or zero remittanceNo means a new, unsaved allocation.
        /// </summary>
        [HttpGet("allocations")]
        public async Task<IActionResult> GetAllocations(
            [FromQuery] string subCode,
            [FromQuery] DateTime? dueDate,
            [FromQuery] int? remittanceNo = null)
        {
            // Empty or whitespace-only codes get a 400 before any database work is done.
            if (string.IsNullOrWhiteSpace(subCode))
            {
                return BadRequest("Supplier code is required.");
            }

            // Only the date part is kept, so both transaction queries compare against midnight of
            // the chosen day; with no date given, today's date is the cutoff.
            var effectiveDueDate = dueDate?.Date ?? DateTime.Today;
            // Zero stands for "no saved remittance" everywhere below: step 2 is skipped and every
            // SQL "@RemitNo > 0" branch is false.
            var effectiveRemitNo = remittanceNo ?? 0;

            // One connection serves every query in this method, run one after another, and is
            // disposed when the method returns.
            using var conn = _dbConnectionFactory.CreateConnection();

            // ------------------------------------------------------------------
            // STEP 1: Validate Supplier & Fetch Payment Terms & Sub Type
            // ------------------------------------------------------------------
            var subData = await conn.QueryFirstOrDefaultAsync<dynamic>(
                @"
                SELECT 
                    CRNUMBER AS CrNumber, 
                    CRNAME AS CrName, 
                    COALESCE(SUBTYPES, 0) AS SubTypes,
                    COALESCE(SUPTERMS, 30) AS PaymentTerms
                FROM subgeneralinfo 
                WHERE TRIM(CRNUMBER) = @SubCode
                  AND COALESCE(SUBTYPES, 0) IN (1, 2)
                LIMIT 1;",
                new
                {
                    SubCode = subCode.Trim()
                });

            // No row comes back either when the trimmed code is unknown or when its SUBTYPES is
            // not 1 or 2, so both cases answer 404.
            if (subData == null)
            {
                return NotFound($"Diesel or Maintenance Supplier '{subCode}' not found.");
            }

            // Database values are preferred over the request values; the code is trimmed so the
            // later TRIM(ACCOUNT) = @SubCode comparisons match it exactly.
            string cleanSubCode = Convert.ToString(subData.CrNumber ?? subCode).Trim();
            string subName = Convert.ToString(subData.CrName ?? cleanSubCode);
            int subTypes = Convert.ToInt32(subData.SubTypes ?? 1);
            
            // The SQL already turns a null into 30; zero or negative stored terms also fall back
            // to 30 here. For example, stored terms of 0 become 30 days.
            int paymentTerms = Convert.ToInt32(subData.PaymentTerms ?? 30);
            if (paymentTerms <= 0)
            {
                paymentTerms = 30;
            }

            // ------------------------------------------------------------------
            // STEP 2: Check Saved Remittance/Audit State & Upfront/Settlement
            // ------------------------------------------------------------------
            bool isLocked = false;
            // These defaults describe a new allocation and stay unchanged when no remittance
            // number is given or when the number finds no saved row.
            string status = "New";
            decimal savedUpfront = 0;
            decimal savedSettlement = 0;
            DateTime? allocateForPaymentDate = null;
            // Maps an audittrans AUTONO to the amount saved as allocated; the keys widen the
            // invoice query in step 3 and the values set payment amounts in step 5.
            var jsonLinkedInvoices = new Dictionary<int, decimal>();
            // Same kind of map for credit notes, filled only from the MaintenanceInfo blob.
            var jsonLinkedCreditNotes = new Dictionary<int, decimal>();

            if (effectiveRemitNo > 0)
            {
                var remitData = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT COMPLETED, PAYMENT, SETTLEMENTTOTAL, COMPLETEDDATE, TRANSFERDAY, LoadsInfo, DieselInfo, MaintenanceInfo 
                    FROM subsremittance WHERE AUTONO = @RemitNo;",
                    new { RemitNo = effectiveRemitNo });

                // A number that matches no saved row keeps the defaults, but the queries below
                // still pick up transactions stamped with that remittance number.
                if (remitData != null)
                {
                    // Flags count as set only when they equal "Y" exactly; null or any other value
                    // counts as not set.
                    string completed = Convert.ToString(remitData.COMPLETED ?? "N");
                    string payment = Convert.ToString(remitData.PAYMENT ?? "N");
                    savedSettlement = Convert.ToDecimal(remitData.SETTLEMENTTOTAL ?? 0);
                    
                    // COMPLETEDDATE wins and TRANSFERDAY is used only when it is null; if both are
                    // null the result stays null.
                    allocateForPaymentDate = remitData.COMPLETEDDATE ?? remitData.TRANSFERDAY;

                    // Payment is checked before completion, so a row with both flags "Y" reports
                    // Paid; both of these states lock the allocation, while anything else is In
                    // Progress and editable.
                    if (payment == "Y")
                    {
                        status = "Paid";
                        isLocked = true;
                    }
                    else if (completed == "Y")
                    {
                        status = "Allocated for Payment";
                        isLocked = true;
                    }
                    else
                    {
                        status = "In Progress";
                    }

                    // Parse allocated items JSON blobs: LoadsInfo, DieselInfo, MaintenanceInfo
                    string loadsInfo = Convert.ToString(remitData.LoadsInfo);
                    string dieselInfo = Convert.ToString(remitData.DieselInfo);
                    string maintInfo = Convert.ToString(remitData.MaintenanceInfo);

                    // Check both separate info and LoadsInfo for invoices
                    foreach (var blob in new[] { dieselInfo, loadsInfo })
                    {
                        // Null or blank blobs are skipped; diesel is read before loads, so when an
                        // AutoNo appears in both, the LoadsInfo amount overwrites the diesel one.
                        if (string.IsNullOrWhiteSpace(blob)) continue;
                        try
                        {
                            // The blobs are lists of the same item DTO this endpoint returns; a
                            // blob that fails to parse adds no entries and does not stop the
                            // request.
                            var allocatedList = JsonSerializer.Deserialize<List<SupplierAuditAllocationItemDto>>(blob);
                            if (allocatedList != null)
                            {
                                // Only items flagged as allocated with a positive AutoNo are
                                // linked.
                                foreach (var item in allocatedList.Where(x => x.IsAllocated && x.AutoNo > 0))
                                {
                                    // The saved payment amount is used when positive, otherwise
                                    // the saved balance; for example, PaymentAmount 0 and
                                    // BalanceDue 250 store 250.
                                    jsonLinkedInvoices[item.AutoNo] = item.PaymentAmount > 0 ? item.PaymentAmount : item.BalanceDue;
                                }
                            }
                        }
                        catch { }
                    }

                    // Parse credit notes from MaintenanceInfo
                    if (!string.IsNullOrWhiteSpace(maintInfo))
                    {
                        try
                        {
                            // Credit notes follow the same parsing and amount rule as invoices,
                            // and a parse failure again adds nothing.
                            var allocatedList = JsonSerializer.Deserialize<List<SupplierAuditAllocationItemDto>>(maintInfo);
                            if (allocatedList != null)
                            {
                                foreach (var item in allocatedList.Where(x => x.IsAllocated && x.AutoNo > 0))
                                {
                                    jsonLinkedCreditNotes[item.AutoNo] = item.PaymentAmount > 0 ? item.PaymentAmount : item.BalanceDue;
                                }
                            }
                        }
                        catch { }
                    }

                    // Sum the upfront payment schedule entries stored in the database table
                    try
                    {
                        // Upfront payments are the detail rows for this remittance with SYSTEMTYPE
                        // 6 and TRANNO 'UPFRONT'; if the query fails the total stays 0.
                        savedUpfront = await conn.ExecuteScalarAsync<decimal>(
                            @"
                            SELECT COALESCE(SUM(AMOUNT), 0)
                            FROM subremittancedetail
                            WHERE REMITTANCENO = @RemitNo AND SYSTEMTYPE = 6 AND TRANNO = 'UPFRONT';",
                            new { RemitNo = effectiveRemitNo });
                    }
                    catch { }
                }
            }

            // ------------------------------------------------------------------
            // STEP 3: Query standard invoices (CI / CD with balances <= dueDate)
            // ------------------------------------------------------------------
            var linkedInvNos = jsonLinkedInvoices.Keys.ToList();
            if (linkedInvNos.Count == 0)
            {
                linkedInvNos.Add(-1); // Placeholder so the IN list is never empty
            }

            // A supplier CI/CD row is returned if it carries this remittance number, is in the
            // JSON links, or is unassigned, not fully paid, has more than half a cent open and
            // falls due by the cutoff. When duedate is missing or not after 1900-01-01, TRANDATE
            // decides instead. Linked rows sort first, then by due date and AutoNo. TotalAmount is
            // the first non-zero of CREDITAMOUNT and DEBITAMOUNT, else SUBTOTAL plus VAT. With no
            // usable stored BALANCEDUE, the balance is total minus PAYAMOUNT, floored at 0: totals
            // 0, 0, 100 + 15 with PAYAMOUNT 40 give total 115 and balance 75.
            var invoicesData = await conn.QueryAsync<dynamic>(
                @"
                SELECT 
                    a.AUTONO AS AutoNo,
                    COALESCE(a.SYSTEMTYPE, 0) AS SystemType,
                    COALESCE(st.DESCRIPTION, CASE 
                        WHEN a.SYSTEMTYPE = 2 THEN 'Diesel'
                        WHEN a.SYSTEMTYPE = 4 THEN 'Workshop / Maintenance'
                        WHEN a.SYSTEMTYPE = 6 THEN 'Stock / Procurement'
                        WHEN a.SYSTEMTYPE = 7 THEN 'Washbay'
                        ELSE 'Creditors'
                    END) AS SystemName,
                    COALESCE(TRIM(a.TRANTYPE), 'CI') AS TranType,
                    COALESCE(TRIM(a.TRANNO), '') AS TranNo,
                    COALESCE(TRIM(a.ACCOUNT), '') AS Account,
                    COALESCE(TRIM(a.LINKEDINVNO), '') AS LinkedInvNo,
                    COALESCE(a.LOADDIESELORDER, 0) AS LoadDieselOrder,
                    COALESCE(TRIM(a.REASON), '') AS Reason,
                    a.TRANDATE AS TranDate,
                    a.duedate AS DueDate,
                    COALESCE(
                        NULLIF(a.CREDITAMOUNT, 0),
                        NULLIF(a.DEBITAMOUNT, 0),
                        COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)
                    ) AS TotalAmount,
                    COALESCE(a.TPAYAMOUNT, 0) AS TPayAmount,
                    CASE 
                        WHEN COALESCE(a.BALANCEDUE, 0) > 0 THEN a.BALANCEDUE
                        WHEN COALESCE(a.FULLPAID, 'N') != 'Y' THEN GREATEST(0, COALESCE(
                            NULLIF(a.CREDITAMOUNT, 0),
                            NULLIF(a.DEBITAMOUNT, 0),
                            COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)
                        ) - COALESCE(a.PAYAMOUNT, 0))
                        ELSE 0
                    END AS BalanceDue,
                    COALESCE(a.REMITTANCENO, 0) AS RemittanceNo,
                    COALESCE(a.FULLPAID, 'N') AS FullPaid
                FROM audittrans a
                LEFT JOIN systemtypes st ON a.SYSTEMTYPE = st.SYSTEMNO
                WHERE TRIM(a.ACCOUNT) = @SubCode
                  AND a.TRANTYPE IN ('CI', 'CD')
                  AND (
                      (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo)
                      OR a.AUTONO IN @LinkedInvNos
                      OR (
                          (COALESCE(a.REMITTANCENO, 0) = 0 OR a.REMITTANCENO IS NULL)
                          AND COALESCE(a.FULLPAID, 'N') != 'Y'
                          AND (
                              COALESCE(a.BALANCEDUE, 0) > 0.005
                              OR (COALESCE(NULLIF(a.CREDITAMOUNT, 0), NULLIF(a.DEBITAMOUNT, 0), COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)) - COALESCE(a.PAYAMOUNT, 0)) > 0.005
                          )
                          AND (
                              (a.duedate IS NOT NULL AND a.duedate > '1900-01-01' AND a.duedate <= @DueDate)
                              OR ((a.duedate IS NULL OR a.duedate <= '1900-01-01') AND (a.TRANDATE <= @DueDate OR a.TRANDATE IS NULL))
                          )
                      )
                  )
                ORDER BY 
                    CASE WHEN (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo) OR a.AUTONO IN @LinkedInvNos THEN 0 ELSE 1 END,
                    COALESCE(NULLIF(a.duedate, '0001-01-01'), a.TRANDATE) ASC,
                    a.AUTONO ASC;",
                new
                {
                    SubCode = cleanSubCode,
                    DueDate = effectiveDueDate,
                    RemitNo = effectiveRemitNo,
                    LinkedInvNos = linkedInvNos
                });

            // The results are materialised once because they are enumerated twice, by the PO
            // lookup and by step 5.
            var rawInvoices = invoicesData.ToList();

            // ------------------------------------------------------------------
            // STEP 4: Resolve matching linked Purchase Order references (PO No.)
            // ------------------------------------------------------------------
            var invNos = rawInvoices
                .Select(r => ((string?)r.TranNo ?? "").Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Case-insensitive keys match the Distinct comparer above, so a TranNo lookup in step
            // 5 finds its PO whatever the letter case.
            var poRefMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // With no invoice numbers the PO query is skipped entirely, so it never runs with an
            // empty IN list.
            if (invNos.Count > 0)
            {
                // If the PO lookup fails, the map stays empty and references come only from the
                // other sources.
                try
                {
                    // Returns one row per trimmed invoice number, carrying the lowest order number
                    // for it as text.
                    var poData = await conn.QueryAsync<dynamic>(
                        @"
                        SELECT TRIM(INVOICENO) AS InvNo, CAST(MIN(ORDERNO) AS CHAR) AS PoNo
                        FROM purchorder
                        WHERE TRIM(ACCOUNTCODE) = @SubCode AND TRIM(INVOICENO) IN @InvNos
                        GROUP BY TRIM(INVOICENO);",
                        new { SubCode = cleanSubCode, InvNos = invNos });

                    // Blank invoice numbers, blank order numbers and an order number of "0" are
                    // not added to the map.
                    foreach (var p in poData)
                    {
                        string invNo = ((string?)p.InvNo ?? "").Trim();
                        string poNo = ((string?)p.PoNo ?? "").Trim();
                        if (!string.IsNullOrEmpty(invNo) && !string.IsNullOrEmpty(poNo) && poNo != "0")
                        {
                            poRefMap[invNo] = $"PO #{poNo}";
                        }
                    }
                }
                catch { }
            }

            // ------------------------------------------------------------------
            // STEP 5: Compile standard invoices list
            // ------------------------------------------------------------------
            var invoiceList = new List<SupplierAuditAllocationItemDto>();
            // Collects the distinct system names of the listed invoices only; they are sorted into
            // the payload's group list at the end.
            var systemGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in rawInvoices)
            {
                int autoNo = Convert.ToInt32(r.AutoNo);
                int sysType = Convert.ToInt32(r.SystemType ?? 0);
                string sysName = Convert.ToString(r.SystemName ?? "Creditors").Trim();
                string tranType = Convert.ToString(r.TranType ?? "CI").Trim();
                string tranNoStr = Convert.ToString(r.TranNo ?? "").Trim();
                string linkedInv = Convert.ToString(r.LinkedInvNo ?? "").Trim();
                int loadDieselOrder = Convert.ToInt32(r.LoadDieselOrder ?? 0);
                string reason = Convert.ToString(r.Reason ?? "").Trim();

                // Amounts are rounded to two decimals before any comparison below.
                decimal totalAmount = Math.Round(Convert.ToDecimal(r.TotalAmount ?? 0m), 2);
                decimal balanceDue = Math.Round(Convert.ToDecimal(r.BalanceDue ?? 0m), 2);
                // A zero balance is replaced by the full total whenever the total is positive, so
                // a settled row linked to this remittance with total 115 shows a balance of 115.
                if (balanceDue <= 0 && totalAmount > 0)
                {
                    balanceDue = totalAmount;
                }
                decimal tPayAmount = Math.Round(Convert.ToDecimal(r.TPayAmount ?? 0m), 2);
                int rowRemitNo = Convert.ToInt32(r.RemittanceNo ?? 0);

                DateTime? tranDate = r.TranDate != null ? Convert.ToDateTime(r.TranDate) : null;
                
                // Use due date directly from the database with fallback
                DateTime? itemDueDate = r.DueDate != null ? Convert.ToDateTime(r.DueDate) : null;
                // A missing due date, or one with a year of 1900 or earlier, becomes the
                // transaction date plus the payment terms; for example, 1 March with 30-day terms
                // gives 31 March. If the transaction date is also null, the original value is
                // kept.
                if (!itemDueDate.HasValue || itemDueDate.Value.Year <= 1900)
                {
                    if (tranDate.HasValue)
                    {
                        itemDueDate = tranDate.Value.AddDays(paymentTerms);
                    }
                }

                // Resolve reference display string
                string orderRef = linkedInv;
                // The reference is chosen in order: the linked invoice number, then the load or
                // diesel order ("Order #512" for system type 2 and "#512" otherwise), then the PO
                // map entry.
                if (string.IsNullOrWhiteSpace(orderRef) && loadDieselOrder > 0)
                {
                    orderRef = sysType == 2 ? $"Order #{loadDieselOrder}" : $"#{loadDieselOrder}";
                }
                if (string.IsNullOrWhiteSpace(orderRef) && !string.IsNullOrEmpty(tranNoStr) && poRefMap.TryGetValue(tranNoStr, out string? poVal))
                {
                    orderRef = poVal;
                }

                // A stored reason wins; otherwise CD rows read "Supplier Debit Note" and every
                // other row reads the system name followed by " Supplier Invoice".
                string description = !string.IsNullOrWhiteSpace(reason) ? reason : (tranType == "CD" ? "Supplier Debit Note" : sysName + " Supplier Invoice");

                systemGroups.Add(sysName);

                // A row is allocated when it carries the current positive remittance number or
                // appears in the JSON links; with no remittance number the map is empty, so
                // nothing is allocated.
                bool isAllocated = (rowRemitNo == effectiveRemitNo && effectiveRemitNo > 0) || jsonLinkedInvoices.ContainsKey(autoNo);
                // For allocated rows the payment is a positive JSON amount, else a positive
                // TPAYAMOUNT, else the whole balance; unallocated rows pay 0. For example, with no
                // JSON entry, TPAYAMOUNT 0 and balance 75, the payment is 75.
                decimal paymentAmount = isAllocated ? (jsonLinkedInvoices.TryGetValue(autoNo, out decimal val) && val > 0) ? val : (tPayAmount > 0 ? tPayAmount : balanceDue) : 0m;
                // Counts as a full payment when the payment is within one cent of the balance; in
                // the example above, 75 against 75 is a full payment.
                bool isFullPayment = isAllocated && Math.Abs(paymentAmount - balanceDue) < 0.01m;

                string account = Convert.ToString(r.Account ?? cleanSubCode);
                string fullPaid = Convert.ToString(r.FullPaid ?? "N");

                // TBalanceDue is floored at 0, so a payment larger than the balance shows nothing
                // left to pay rather than a negative figure.
                invoiceList.Add(new SupplierAuditAllocationItemDto
                {
                    AutoNo = autoNo,
                    SystemType = sysType,
                    SystemName = sysName,
                    TranType = tranType,
                    TranNo = tranNoStr,
                    Account = account,
                    OrderRef = orderRef,
                    Description = description,
                    TranDate = tranDate,
                    DueDate = itemDueDate,
                    TotalAmount = totalAmount,
                    TPayAmount = tPayAmount,
                    BalanceDue = balanceDue,
                    TBalanceDue = Math.Max(0, balanceDue - paymentAmount),
                    PaymentAmount = paymentAmount,
                    RemittanceNo = rowRemitNo,
                    FullPaid = fullPaid,
                    IsAllocated = isAllocated,
                    IsFullPayment = isFullPayment
                });
            }

            // ------------------------------------------------------------------
            // STEP 6: Query open credit notes (CC, CZ, CB)
            // ------------------------------------------------------------------
            var linkedCnNos = jsonLinkedCreditNotes.Keys.ToList();
            if (linkedCnNos.Count == 0)
            {
                linkedCnNos.Add(-1);
            }

            // Credit notes are CC, CZ and CB rows. TotalAmount here tries DEBITAMOUNT before
            // CREDITAMOUNT. The open-balance test adds debit, credit and subtotal before
            // subtracting PAYAMOUNT. The cutoff uses only TRANDATE, and rows sort linked-first,
            // then by transaction date and AutoNo.
            var creditNotesData = await conn.QueryAsync<dynamic>(
                @"
                SELECT 
                    a.AUTONO AS AutoNo,
                    COALESCE(a.SYSTEMTYPE, 0) AS SystemType,
                    COALESCE(st.DESCRIPTION, 'Creditors') AS SystemName,
                    COALESCE(TRIM(a.TRANTYPE), 'CC') AS TranType,
                    COALESCE(TRIM(a.TRANNO), '') AS TranNo,
                    COALESCE(TRIM(a.ACCOUNT), '') AS Account,
                    COALESCE(TRIM(a.LINKEDINVNO), '') AS LinkedInvNo,
                    COALESCE(a.LOADDIESELORDER, 0) AS LoadDieselOrder,
                    COALESCE(TRIM(a.REASON), '') AS Reason,
                    a.TRANDATE AS TranDate,
                    a.duedate AS DueDate,
                    COALESCE(
                        NULLIF(a.DEBITAMOUNT, 0),
                        NULLIF(a.CREDITAMOUNT, 0),
                        COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)
                    ) AS TotalAmount,
                    COALESCE(a.TPAYAMOUNT, 0) AS TPayAmount,
                    CASE 
                        WHEN COALESCE(a.BALANCEDUE, 0) > 0 THEN a.BALANCEDUE
                        WHEN COALESCE(a.FULLPAID, 'N') != 'Y' THEN GREATEST(0, COALESCE(
                            NULLIF(a.DEBITAMOUNT, 0),
                            NULLIF(a.CREDITAMOUNT, 0),
                            COALESCE(a.SUBTOTAL, 0) + COALESCE(a.VATAMOUNT, 0)
                        ) - COALESCE(a.PAYAMOUNT, 0))
                        ELSE 0
                    END AS BalanceDue,
                    COALESCE(a.REMITTANCENO, 0) AS RemittanceNo,
                    COALESCE(a.FULLPAID, 'N') AS FullPaid
                FROM audittrans a
                LEFT JOIN systemtypes st ON a.SYSTEMTYPE = st.SYSTEMNO
                WHERE TRIM(a.ACCOUNT) = @SubCode
                  AND a.TRANTYPE IN ('CC', 'CZ', 'CB')
                  AND (
                      (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo)
                      OR a.AUTONO IN @LinkedCnNos
                      OR (
                          (COALESCE(a.REMITTANCENO, 0) = 0 OR a.REMITTANCENO IS NULL)
                          AND COALESCE(a.FULLPAID, 'N') != 'Y'
                          AND (
                              COALESCE(a.BALANCEDUE, 0) > 0.005
                              OR (COALESCE(a.DEBITAMOUNT, 0) + COALESCE(a.CREDITAMOUNT, 0) + COALESCE(a.SUBTOTAL, 0) - COALESCE(a.PAYAMOUNT, 0)) > 0.005
                          )
                          AND (a.TRANDATE <= @DueDate OR a.TRANDATE IS NULL)
                      )
                  )
                ORDER BY 
                    CASE WHEN (@RemitNo > 0 AND COALESCE(a.REMITTANCENO, 0) = @RemitNo) OR a.AUTONO IN @LinkedCnNos THEN 0 ELSE 1 END,
                    a.TRANDATE ASC,
                    a.AUTONO ASC;",
                new
                {
                    SubCode = cleanSubCode,
                    DueDate = effectiveDueDate,
                    RemitNo = effectiveRemitNo,
                    LinkedCnNos = linkedCnNos
                });

            // The results are materialised before the rows are shaped into items.
            var rawCreditNotes = creditNotesData.ToList();
            var creditNotesList = new List<SupplierAuditAllocationItemDto>();

            foreach (var r in rawCreditNotes)
            {
                int autoNo = Convert.ToInt32(r.AutoNo);
                int sysType = Convert.ToInt32(r.SystemType ?? 0);
                string sysName = Convert.ToString(r.SystemName ?? "Creditors").Trim();
                string tranType = Convert.ToString(r.TranType ?? "CC").Trim();
                string tranNoStr = Convert.ToString(r.TranNo ?? "").Trim();
                string linkedInv = Convert.ToString(r.LinkedInvNo ?? "").Trim();
                string reason = Convert.ToString(r.Reason ?? "").Trim();

                decimal totalAmount = Math.Round(Convert.ToDecimal(r.TotalAmount ?? 0m), 2);
                decimal balanceDue = Math.Round(Convert.ToDecimal(r.BalanceDue ?? 0m), 2);
                // Same zero-balance substitution as for invoices.
                if (balanceDue <= 0 && totalAmount > 0)
                {
                    balanceDue = totalAmount;
                }
                decimal tPayAmount = Math.Round(Convert.ToDecimal(r.TPayAmount ?? 0m), 2);
                int rowRemitNo = Convert.ToInt32(r.RemittanceNo ?? 0);

                DateTime? tranDate = r.TranDate != null ? Convert.ToDateTime(r.TranDate) : null;
                // A credit note with no due date takes its transaction date directly; no payment
                // terms are added and no 1900 check applies.
                DateTime? itemDueDate = r.DueDate != null ? Convert.ToDateTime(r.DueDate) : tranDate;

                // Allocation uses the same rule as for invoices, keyed on the credit-note map.
                bool isAllocated = (rowRemitNo == effectiveRemitNo && effectiveRemitNo > 0) || jsonLinkedCreditNotes.ContainsKey(autoNo);
                decimal paymentAmount = isAllocated ? (jsonLinkedCreditNotes.TryGetValue(autoNo, out decimal val) && val > 0) ? val : (tPayAmount > 0 ? tPayAmount : balanceDue) : 0m;
                bool isFullPayment = isAllocated && Math.Abs(paymentAmount - balanceDue) < 0.01m;

                string account = Convert.ToString(r.Account ?? cleanSubCode);
                string fullPaid = Convert.ToString(r.FullPaid ?? "N");

                // OrderRef is only the linked invoice number; a blank reason becomes the fixed
                // credit-note description.
                creditNotesList.Add(new SupplierAuditAllocationItemDto
                {
                    AutoNo = autoNo,
                    SystemType = sysType,
                    SystemName = sysName,
                    TranType = tranType,
                    TranNo = tranNoStr,
                    Account = account,
                    OrderRef = linkedInv,
                    Description = !string.IsNullOrWhiteSpace(reason) ? reason : "Supplier Credit Note / Return",
                    TranDate = tranDate,
                    DueDate = itemDueDate,
                    TotalAmount = totalAmount,
                    TPayAmount = tPayAmount,
                    BalanceDue = balanceDue,
                    TBalanceDue = Math.Max(0, balanceDue - paymentAmount),
                    PaymentAmount = paymentAmount,
                    RemittanceNo = rowRemitNo,
                    FullPaid = fullPaid,
                    IsAllocated = isAllocated,
                    IsFullPayment = isFullPayment
                });
            }

            // ------------------------------------------------------------------
            // STEP 7: Calculate cumulative total invoiced metrics
            // ------------------------------------------------------------------
            decimal totalOpenInvoices = invoiceList.Sum(i => i.BalanceDue);

            // The open total above sums BalanceDue over the listed invoices, allocated ones
            // included, and leaves out credit notes. This overall figure uses the same
            // total-amount expression over every CI/CD row for the supplier, whatever its date,
            // remittance or paid state.
            decimal totalInvoicedOverallDbls = await conn.ExecuteScalarAsync<decimal>(
                @"
                SELECT COALESCE(SUM(
                    COALESCE(NULLIF(CREDITAMOUNT, 0), NULLIF(DEBITAMOUNT, 0), COALESCE(SUBTOTAL, 0) + COALESCE(VATAMOUNT, 0))
                ), 0)
                FROM audittrans
                WHERE TRIM(ACCOUNT) = @SubCode AND TRANTYPE IN ('CI', 'CD');",
                new { SubCode = cleanSubCode });

            decimal totalInvoicedOverall = totalInvoicedOverallDbls;

            // RemittanceNo becomes null for a new allocation; system groups are sorted
            // alphabetically.
            var payload = new SupplierRemittanceAllocationsResultDto
            {
                SubCode = cleanSubCode,
                SubName = subName,
                SubTypes = subTypes,
                SubTypeName = ResolveSubTypeName(subTypes),
                RemittanceNo = effectiveRemitNo > 0 ? effectiveRemitNo : null,
                DueDate = effectiveDueDate,
                Status = status,
                IsLocked = isLocked,
                TotalOpenInvoices = totalOpenInvoices,
                TotalInvoicedOverall = totalInvoicedOverall,
                Invoices = invoiceList,
                CreditNotes = creditNotesList,
                SystemGroups = systemGroups.OrderBy(x => x).ToList(),
                UpfrontPayments = savedUpfront,
                Settlement = savedSettlement,
                AllocateForPaymentDate = allocateForPaymentDate
            };

            // Locked remittances still return the full lists and totals; the IsLocked flag and
            // status are reported alongside them.
            return Ok(payload);
        }
    }
}
