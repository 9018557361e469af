/*
 * Builds per-load reconciliation rows for one date window, seen from either the client (sales)
 * side or the subcontractor (purchases) side, and writes them into the response passed in. One
 * shared WHERE clause feeds one of two load queries. The invoice and load numbers from those rows
 * then drive two audittrans lookups, one for credit notes and one for payments, whose results are
 * indexed by invoice number and by an "L_" load key. A grouped total per invoice lets amounts
 * linked to a shared invoice be split across its loads. Each load then gets a balance and a
 * status, passes or fails the status filter, and adds into response.Summary.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsDieselReconciliationController : ControllerBase
    {
        /// <summary>
        /// Fills response.Loads and adds into response.Summary. Every query runs in turn on the
        /// given connection, with no transaction.
        /// </summary>
        private async Task PopulateLoadsReconciliationAsync(
            MySqlConnection connection,
            Talnomex.Dashboard.Backend.Models.LoadsDieselReconciliationResponse response,
            string perspective,
            string? entityCode,
            DateTime start,
            DateTime end,
            string? search,
            string? status)
        {
            // These three conditions are always present, so the joined WHERE clause is never
            // empty. The date test uses the first non-null of loaded, allocated and offloaded
            // date, the same expression the queries select as LoadDate and sort by.
            var filterParts = new List<string>
            {
                "(l.CANCEL != 'Y' OR l.CANCEL IS NULL)",
                "COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) >= @StartDate",
                "COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) <= @EndDate"
            };

            // Only StartDate, EndDate and, when set, EntityCode and Search are bound here. The
            // later audittrans and invoice-total queries use their own parameter objects.
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", end);

            // The comparison is exact and case-sensitive, so any other value, including null or
            // "subcontractor" in lower case, gives the client view.
            bool isClientView = perspective != "SUBCONTRACTOR";

            // The same EntityCode value filters on the debtor code in the client view and on the
            // subcontractor code otherwise, so one parameter name serves both queries.
            if (!string.IsNullOrWhiteSpace(entityCode))
            {
                if (isClientView)
                    filterParts.Add("l.DEBCODE = @EntityCode");
                else
                    filterParts.Add("l.SUBCODE = @EntityCode");
                
                // Only the parameter is trimmed; the column is compared as stored, with no TRIM.
                parameters.Add("EntityCode", entityCode.Trim());
            }

            if (!isClientView)
            {
                // For creditor reconciliation, only consider loads assigned to actual subcontractors
                filterParts.Add("l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != ''");
            }

            // A blank or whitespace-only search adds no condition at all.
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Wrapping in % makes LIKE match anywhere in the field, for example "123" becomes
                // "%123%".
                var searchTerm = $"%{search.Trim()}%";
                parameters.Add("Search", searchTerm);
                // The search condition names the joined aliases, and c (clients) exists only in
                // the client query while s (subcontractors) exists only in the creditor query. The
                // branch must therefore follow the same isClientView choice as the query below, or
                // the SQL would reference an unknown alias.
                if (isClientView)
                {
                    // LOADCONNO is cast to text so the numeric load number can be matched with
                    // LIKE alongside the text columns.
                    filterParts.Add("(CAST(l.LOADCONNO AS CHAR) LIKE @Search OR l.CINVOICENO LIKE @Search OR l.REGNO LIKE @Search OR t.FLEETNO LIKE @Search OR c.DEB_NAME LIKE @Search)");
                }
                else
                {
                    filterParts.Add("(CAST(l.LOADCONNO AS CHAR) LIKE @Search OR l.SINVOICENO LIKE @Search OR l.REGNO LIKE @Search OR t.FLEETNO LIKE @Search OR s.CRNAME LIKE @Search)");
                }
            }

            // The conditions are joined with AND only. Conditions that contain OR are wrapped in
            // parentheses above for that reason.
            string whereClause = "WHERE " + string.Join(" AND ", filterParts);

            string query;
            // The two queries return the same column aliases for the shared fields, so the mapping
            // loop below can read either. The creditor query adds RecordedSubPayment and
            // RecordedRemittanceNo, and those are read only inside the !isClientView branch.
            if (isClientView)
            {
                // --- CLIENT SALES RECONCILIATION QUERY ---
                query = $@"
                    SELECT 
                        l.LOADCONNO AS LoadConNo,
                        COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) AS LoadDate,
                        COALESCE(TRIM(l.DEBCODE), '') AS EntityCode,
                        COALESCE(c.DEB_NAME, l.DEBCODE, '') AS EntityName,
                        COALESCE(TRIM(l.REGNO), '') AS RegNo,
                        COALESCE(TRIM(t.FLEETNO), '') AS FleetNo,
                        COALESCE(ct.CONTRACTNAME, 'General Contract') AS ContractName,
                        COALESCE(cm.NAME, 'General Cargo') AS CommodityName,
                        CONCAT(COALESCE(c_load.NAME, ''), CASE WHEN c_load.NAME IS NOT NULL AND c_off.NAME IS NOT NULL THEN ' -> ' ELSE '' END, COALESCE(c_off.NAME, '')) AS RouteDescription,
                        COALESCE(l.CINVTONS, 0) AS Tonnage,
                        COALESCE(l.CINVRATE, 0) AS Rate,
                        COALESCE(l.CINVSUBT, 0) AS LoadAmountExcl,
                        COALESCE(l.CINVVAT, 0) AS LoadVatAmount,
                        COALESCE(l.CINVTOTAL, 0) AS LoadAmountIncl,
                        COALESCE(TRIM(l.CINVOICENO), '') AS InvoiceNo,
                        COALESCE(l.CINVOICEDDATE, m.INVOICEDATE) AS InvoiceDate,
                        COALESCE(l.CINVSUBT, 0) AS InvoiceAmountExcl,
                        COALESCE(l.CINVVAT, 0) AS InvoiceVatAmount,
                        COALESCE(l.CINVTOTAL, 0) AS InvoiceAmountIncl
                    FROM loadcons l
                    LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN multiloadinvoices m ON l.CINVOICENO = m.INVOICENO
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                    LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                    {whereClause}
                    ORDER BY LoadDate DESC, LoadConNo DESC;";
            }
            else
            {
                // --- CREDITOR PURCHASES RECONCILIATION QUERY ---
                query = $@"
                    SELECT 
                        l.LOADCONNO AS LoadConNo,
                        COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE, l.OFFLOADEDDATE) AS LoadDate,
                        COALESCE(TRIM(l.SUBCODE), '') AS EntityCode,
                        COALESCE(s.CRNAME, l.SUBCODE, '') AS EntityName,
                        COALESCE(TRIM(l.REGNO), '') AS RegNo,
                        COALESCE(TRIM(t.FLEETNO), '') AS FleetNo,
                        COALESCE(ct.CONTRACTNAME, 'General Contract') AS ContractName,
                        COALESCE(cm.NAME, 'General Cargo') AS CommodityName,
                        CONCAT(COALESCE(c_load.NAME, ''), CASE WHEN c_load.NAME IS NOT NULL AND c_off.NAME IS NOT NULL THEN ' -> ' ELSE '' END, COALESCE(c_off.NAME, '')) AS RouteDescription,
                        COALESCE(l.SINVTONS, 0) AS Tonnage,
                        COALESCE(l.SINVRATE, 0) AS Rate,
                        COALESCE(l.SINVSUBT, 0) AS LoadAmountExcl,
                        COALESCE(l.SINVVAT, 0) AS LoadVatAmount,
                        COALESCE(l.SINVTOTAL, 0) AS LoadAmountIncl,
                        COALESCE(TRIM(l.SINVOICENO), '') AS InvoiceNo,
                        l.SINVOICEDDATE AS InvoiceDate,
                        COALESCE(l.SINVSUBT, 0) AS InvoiceAmountExcl,
                        COALESCE(l.SINVVAT, 0) AS InvoiceVatAmount,
                        COALESCE(l.SINVTOTAL, 0) AS InvoiceAmountIncl,
                        COALESCE(l.SPAYMENT, l.STPAYMENT, 0) AS RecordedSubPayment,
                        COALESCE(TRIM(l.REMITTANCE), '') AS RecordedRemittanceNo
                    FROM loadcons l
                    LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                    LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                    {whereClause}
                    ORDER BY LoadDate DESC, LoadConNo DESC;";
            }

            // Rows come back as Dapper dynamic objects, so every field is converted by hand in the
            // loops below.
            var results = (await connection.QueryAsync<dynamic>(query, parameters)).ToList();

            // With no loads, response.Loads and response.Summary are left exactly as the caller
            // passed them.
            if (results.Count == 0)
            {
                return;
            }

            // Determine unique invoice numbers and load numbers to optimize credit note / payment queries
            var invoiceNos = results
                .Select(r => (string)(r.InvoiceNo ?? ""))
                .Where(inv => !string.IsNullOrWhiteSpace(inv))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // LoadConNo is converted with Convert.ToInt32 because the dynamic value's runtime
            // numeric type comes from the driver.
            var loadNos = results
                .Select(r => (int)Convert.ToInt32(r.LoadConNo))
                .Distinct()
                .ToList();

            // Both maps mix two key kinds in one dictionary: the plain invoice number, and "L_"
            // plus the load number, for example "L_1234". The same DTO object can sit under both
            // keys.
            var creditNotesMap = new Dictionary<string, List<Models.LinkedCreditNoteDto>>(StringComparer.OrdinalIgnoreCase);
            var paymentsMap = new Dictionary<string, List<Models.LinkedPaymentDto>>(StringComparer.OrdinalIgnoreCase);

            // 1. Fetch linked Credit Notes and payments from audittrans,
            // linked directly by invoice number or by load number (loaddieselorder)
            if (invoiceNos.Count > 0 || loadNos.Count > 0)
            {
                // Credit note transaction types: For Client view (DC/DD), for Subcontractor view (CC/CD)
                string cnTrans = isClientView ? "'DC', 'DD'" : "'CC', 'CD'";
                // REMITTANCE/payment transactions: For Client view, receipts (DR), for Subcontractor view settlements (CP)
                string pyTrans = isClientView ? "'DR'" : "'CP'";

                // One parameter object serves both audittrans queries, since both use the same
                // @Invoices and @Loads lists.
                var queryParams = new DynamicParameters();
                // Dapper expands a list parameter after IN into one value per element. An empty
                // list is replaced by a one-element list, so the expanded IN list always has at
                // least one value.
                queryParams.Add("Invoices", invoiceNos.Count > 0 ? invoiceNos : new List<string> { "__NONE__" });
                queryParams.Add("Loads", loadNos.Count > 0 ? loadNos : new List<int> { -1 });

                // Query SALES CREDIT NOTES from audittrans (TRANTYPE 'DC'/'DD' for Client, 'CC'/'CD' for Subcontractor)
                string auditCreditNoteSql = $@"
                    SELECT 
                        a.AUTONO AS AutoNo,
                        a.TRANTYPE AS TranType,
                        a.TRANNO AS CreditNoteNo,
                        a.TRANDATE AS CreditNoteDate,
                        a.LINKEDINVNO AS LinkedInvNo,
                        a.LOADDIESELORDER AS LoadDieselOrder,
                        a.SUBTOTAL AS AmountExcl,
                        a.VATAMOUNT AS VatAmount,
                        COALESCE(NULLIF(a.DEBITAMOUNT, 0), a.CREDITAMOUNT, 0) AS AmountIncl,
                        COALESCE(a.REASON, '') AS Reason
                    FROM audittrans a
                    WHERE a.TRANTYPE IN ({cnTrans})
                      AND (a.LINKEDINVNO IN @Invoices OR (a.SYSTEMTYPE = 1 AND a.LOADDIESELORDER IN @Loads));";

                var auditCreditNotes = (await connection.QueryAsync<dynamic>(auditCreditNoteSql, queryParams)).ToList();
                foreach (var cn in auditCreditNotes)
                {
                    // Amounts are stored as absolute values, so a signed audittrans row always
                    // reduces the balance. AmountIncl takes a nonzero DEBITAMOUNT first and
                    // then CREDITAMOUNT.
                    var dto = new Models.LinkedCreditNoteDto
                    {
                        AutoNo = Convert.ToInt32(cn.AutoNo),
                        CreditNoteNo = cn.CreditNoteNo?.ToString()?.Trim() ?? "",
                        CreditNoteDate = cn.CreditNoteDate != null ? Convert.ToDateTime(cn.CreditNoteDate) : null,
                        AmountExcl = Math.Abs(Convert.ToDecimal(cn.AmountExcl ?? 0)),
                        VatAmount = Math.Abs(Convert.ToDecimal(cn.VatAmount ?? 0)),
                        AmountIncl = Math.Abs(Convert.ToDecimal(cn.AmountIncl ?? 0)),
                        Reason = cn.Reason?.ToString()?.Trim() ?? ""
                    };

                    // A null link becomes "" or 0, and both skip the matching branch below, so a
                    // row with neither link is fetched but never used.
                    string linkedInv = cn.LinkedInvNo?.ToString()?.Trim() ?? "";
                    int linkedLoad = cn.LoadDieselOrder != null ? Convert.ToInt32(cn.LoadDieselOrder) : 0;

                    // A credit note that carries both an invoice link and a load link is added
                    // under both keys. The per-load merge further down keeps only one copy of it.
                    if (!string.IsNullOrEmpty(linkedInv))
                    {
                        if (!creditNotesMap.TryGetValue(linkedInv, out var cnList))
                        {
                            cnList = new List<Models.LinkedCreditNoteDto>();
                            creditNotesMap[linkedInv] = cnList;
                        }
                        cnList.Add(dto);
                    }

                    // If this credit note has a matched load number, map it using the load key too
                    if (linkedLoad > 0)
                    {
                        var loadKey = $"L_{linkedLoad}";
                        if (!creditNotesMap.TryGetValue(loadKey, out var loadCnList))
                        {
                            loadCnList = new List<Models.LinkedCreditNoteDto>();
                            creditNotesMap[loadKey] = loadCnList;
                        }
                        // Within one load key, an AutoNo already present is not added a second
                        // time.
                        if (!loadCnList.Any(x => x.AutoNo == dto.AutoNo))
                        {
                            loadCnList.Add(dto);
                        }
                    }
                }

                // Query LINKED SETTLEMENTS/REMITTANCES from audittrans (TRANTYPE 'DR' for Client, 'CP' for Subcontractor)
                string auditPaymentSql = $@"
                    SELECT 
                        a.AUTONO AS AutoNo,
                        a.TRANTYPE AS TranType,
                        a.TRANNO AS PaymentNo,
                        a.TRANDATE AS PaymentDate,
                        a.LINKEDINVNO AS LinkedInvNo,
                        a.LOADDIESELORDER AS LoadDieselOrder,
                        COALESCE(a.CREDITAMOUNT, a.DEBITAMOUNT, 0) AS Amount,
                        COALESCE(a.REASON, '') AS Reference
                    FROM audittrans a
                    WHERE a.TRANTYPE IN ({pyTrans})
                      AND (a.LINKEDINVNO IN @Invoices OR (a.SYSTEMTYPE = 1 AND a.LOADDIESELORDER IN @Loads));";

                var auditPayments = (await connection.QueryAsync<dynamic>(auditPaymentSql, queryParams)).ToList();
                foreach (var p in auditPayments)
                {
                    // Every linked payment is labelled by view, and the amount is stored as an
                    // absolute value like the credit-note amounts.
                    var dto = new Models.LinkedPaymentDto
                    {
                        AutoNo = Convert.ToInt32(p.AutoNo),
                        PaymentNo = p.PaymentNo?.ToString()?.Trim() ?? "",
                        PaymentDate = p.PaymentDate != null ? Convert.ToDateTime(p.PaymentDate) : null,
                        Amount = Math.Abs(Convert.ToDecimal(p.Amount ?? 0)),
                        Reference = p.Reference?.ToString()?.Trim() ?? "",
                        PaymentType = isClientView ? "Debtors Receipt" : "Creditors Remittance"
                    };

                    // As for credit notes, a payment is indexed under its invoice number, its "L_"
                    // load key, or both, by the same rules.
                    string linkedInv = p.LinkedInvNo?.ToString()?.Trim() ?? "";
                    int linkedLoad = p.LoadDieselOrder != null ? Convert.ToInt32(p.LoadDieselOrder) : 0;

                    if (!string.IsNullOrEmpty(linkedInv))
                    {
                        if (!paymentsMap.TryGetValue(linkedInv, out var pList))
                        {
                            pList = new List<Models.LinkedPaymentDto>();
                            paymentsMap[linkedInv] = pList;
                        }
                        pList.Add(dto);
                    }

                    // Map to load key too
                    if (linkedLoad > 0)
                    {
                        var loadKey = $"L_{linkedLoad}";
                        if (!paymentsMap.TryGetValue(loadKey, out var loadPList))
                        {
                            loadPList = new List<Models.LinkedPaymentDto>();
                            paymentsMap[loadKey] = loadPList;
                        }
                        if (!loadPList.Any(x => x.AutoNo == dto.AutoNo))
                        {
                            loadPList.Add(dto);
                        }
                    }
                }
            }

            // Invoice totals across all non-cancelled loads, so amounts linked to a multi-load
            // invoice are shared between its loads in proportion to each load's value.
            var invoiceTotals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // The totals cover every non-cancelled load on each invoice, regardless of date
            // window, entity or search. That lets loads outside the current page still count
            // toward the split.
            if (invoiceNos.Count > 0)
            {
                // The column names are picked from fixed literals by view, so interpolating them
                // into the SQL adds no request text.
                string invCol = isClientView ? "CINVOICENO" : "SINVOICENO";
                string totCol = isClientView ? "CINVTOTAL" : "SINVTOTAL";
                var totalRows = await connection.QueryAsync<dynamic>($@"
                    SELECT TRIM(l.{invCol}) AS InvoiceNo, SUM(COALESCE(l.{totCol}, 0)) AS InvoiceTotal
                    FROM loadcons l
                    WHERE (l.CANCEL != 'Y' OR l.CANCEL IS NULL) AND TRIM(l.{invCol}) IN @Invoices
                    GROUP BY TRIM(l.{invCol});", new { Invoices = invoiceNos });
                // Adding to any existing value merges rows whose invoice numbers differ only in
                // case, since the dictionary ignores case.
                foreach (var r in totalRows)
                {
                    string key = r.InvoiceNo?.ToString()?.Trim() ?? "";
                    decimal amt = Convert.ToDecimal(r.InvoiceTotal ?? 0);
                    invoiceTotals.TryGetValue(key, out var prevTotal);
                    invoiceTotals[key] = prevTotal + amt;
                }
            }

            var loads = new List<LoadReconciliationItemDto>();

            // 3. Process each load to map its linked credit notes, linked payments, and calculate remaining balance
            foreach (var load in results)
            {
                // The queries already trim and coalesce most fields; the repeated Trim and null
                // checks also cover the nullable InvoiceDate and LoadDate columns.
                var item = new LoadReconciliationItemDto
                {
                    LoadConNo = (int)Convert.ToInt32(load.LoadConNo),
                    LoadDate = load.LoadDate != null ? Convert.ToDateTime(load.LoadDate) : null,
                    EntityCode = load.EntityCode?.ToString()?.Trim() ?? "",
                    EntityName = load.EntityName?.ToString()?.Trim() ?? "",
                    RegNo = load.RegNo?.ToString()?.Trim() ?? "",
                    FleetNo = load.FleetNo?.ToString()?.Trim() ?? "",
                    ContractName = load.ContractName?.ToString()?.Trim() ?? "",
                    CommodityName = load.CommodityName?.ToString()?.Trim() ?? "",
                    RouteDescription = load.RouteDescription?.ToString()?.Trim() ?? "",
                    Tonnage = Convert.ToDecimal(load.Tonnage ?? 0),
                    Rate = Convert.ToDecimal(load.Rate ?? 0),
                    LoadAmountExcl = Convert.ToDecimal(load.LoadAmountExcl ?? 0),
                    LoadVatAmount = Convert.ToDecimal(load.LoadVatAmount ?? 0),
                    LoadAmountIncl = Convert.ToDecimal(load.LoadAmountIncl ?? 0),
                    InvoiceNo = load.InvoiceNo?.ToString()?.Trim() ?? "",
                    InvoiceDate = load.InvoiceDate != null ? Convert.ToDateTime(load.InvoiceDate) : null,
                    InvoiceAmountExcl = Convert.ToDecimal(load.InvoiceAmountExcl ?? 0),
                    InvoiceVatAmount = Convert.ToDecimal(load.InvoiceVatAmount ?? 0),
                    InvoiceAmountIncl = Convert.ToDecimal(load.InvoiceAmountIncl ?? 0)
                };

                string invNo = item.InvoiceNo;
                int loadNo = item.LoadConNo;

                // Share of invoice-linked amounts that belongs to this load.
                decimal invShare = 1m;
                // The share stays 1 when the load has no invoice, the invoice has no total, or the
                // total is zero, which avoids dividing by zero. For example, a load of 600 on an
                // invoice totalling 1000 gets a share of 0.6.
                if (!string.IsNullOrEmpty(invNo) && invoiceTotals.TryGetValue(invNo, out var invTotal) && invTotal != 0)
                {
                    invShare = item.InvoiceAmountIncl / invTotal;
                }

                // Gather linked Credit Notes (from both invoice number and load key to prevent duplicates)
                var crditNotesList = new List<Models.LinkedCreditNoteDto>();
                if (!string.IsNullOrEmpty(invNo) && creditNotesMap.TryGetValue(invNo, out var invCns))
                {
                    // Fresh DTOs are built so that scaling for this load does not change the
                    // shared map entries that other loads on the same invoice read. With a share
                    // of 0.6, a credit of 100.00 becomes 60.00, rounded to cents with Math.Round's
                    // default banker's rounding.
                    crditNotesList.AddRange(invCns.Select(c => new Models.LinkedCreditNoteDto
                    {
                        AutoNo = c.AutoNo,
                        CreditNoteNo = c.CreditNoteNo,
                        CreditNoteDate = c.CreditNoteDate,
                        AmountExcl = Math.Round(c.AmountExcl * invShare, 2),
                        VatAmount = Math.Round(c.VatAmount * invShare, 2),
                        AmountIncl = Math.Round(c.AmountIncl * invShare, 2),
                        Reason = c.Reason
                    }));
                }
                // Load-keyed credit notes are added unscaled, and only when no invoice-linked
                // entry with the same AutoNo was added above. A note linked both ways therefore
                // keeps its scaled invoice amount.
                if (creditNotesMap.TryGetValue($"L_{loadNo}", out var linkedCns))
                {
                    foreach (var cn in linkedCns)
                    {
                        if (!crditNotesList.Any(x => x.AutoNo == cn.AutoNo))
                        {
                            crditNotesList.Add(cn);
                        }
                    }
                }
                item.CreditNotes = crditNotesList;
                // Totals are taken after the merge, so each AutoNo is counted once per load.
                item.TotalCreditNotesExcl = crditNotesList.Sum(c => c.AmountExcl);
                item.TotalCreditNotesIncl = crditNotesList.Sum(c => c.AmountIncl);

                // Gather linked payments (from both invoice number and load key to prevent duplicates)
                var paymentsList = new List<Models.LinkedPaymentDto>();
                if (!string.IsNullOrEmpty(invNo) && paymentsMap.TryGetValue(invNo, out var invPys))
                {
                    paymentsList.AddRange(invPys.Select(p => new Models.LinkedPaymentDto
                    {
                        AutoNo = p.AutoNo,
                        PaymentNo = p.PaymentNo,
                        PaymentDate = p.PaymentDate,
                        Amount = Math.Round(p.Amount * invShare, 2),
                        Reference = p.Reference,
                        PaymentType = p.PaymentType
                    }));
                }
                // The payment merge follows the same rule as credit notes: invoice-linked entries
                // are scaled, and load-linked ones are added whole only when their AutoNo is new.
                if (paymentsMap.TryGetValue($"L_{loadNo}", out var linkedPys))
                {
                    foreach (var p in linkedPys)
                    {
                        if (!paymentsList.Any(x => x.AutoNo == p.AutoNo))
                        {
                            paymentsList.Add(p);
                        }
                    }
                }

                // For Subcontractor Purchases view, fall back to the payment recorded on the load when no settlement is linked
                if (!isClientView)
                {
                    // RecordedSubPayment is the first non-null of SPAYMENT and STPAYMENT from the
                    // creditor query. It is read only here, where the creditor query produced it.
                    decimal recordedPayment = Convert.ToDecimal(load.RecordedSubPayment ?? 0);
                    string recordedRemit = load.RecordedRemittanceNo?.ToString()?.Trim() ?? "";

                    // The recorded payout is used only when no audittrans payment was found for
                    // the load, so it never adds to a linked settlement. With no remittance
                    // number, the number is built from the load, for example "LOAD-1234".
                    if (recordedPayment > 0 && paymentsList.Count == 0)
                    {
                        paymentsList.Add(new Models.LinkedPaymentDto
                        {
                            PaymentNo = !string.IsNullOrEmpty(recordedRemit) ? $"REMIT-{recordedRemit}" : $"LOAD-{loadNo}",
                            PaymentDate = item.InvoiceDate ?? item.LoadDate,
                            Amount = recordedPayment,
                            Reference = !string.IsNullOrEmpty(recordedRemit) ? $"Remittance #{recordedRemit}" : "Recorded Load Payout",
                            PaymentType = "Subcontractor Settlement"
                        });
                    }
                }

                item.Payments = paymentsList;
                item.TotalPaymentsReceived = paymentsList.Sum(p => p.Amount);

                // Calculate remaining balance / net amount
                decimal baseValueIncl = item.IsInvoiced ? item.InvoiceAmountIncl : item.LoadAmountIncl;
                // For example, 1000.00 invoiced, less 100.00 in credit notes and 600.00 in
                // payments, leaves 300.00.
                item.RemainingBalance = Math.Round(baseValueIncl - item.TotalCreditNotesIncl - item.TotalPaymentsReceived, 2);

                // Assign Status
                if (!item.IsInvoiced)
                {
                    // This check comes first, so an uninvoiced load is never marked PAID, whatever
                    // its balance.
                    item.Status = "UNINVOICED";
                }
                else if (item.RemainingBalance <= 0.01m)
                {
                    // Any balance of 0.01 or less, including a negative balance from overpayment,
                    // counts as settled and is reported as zero.
                    item.Status = "PAID";
                    item.RemainingBalance = 0m; // Fully cleared
                }
                else if (item.TotalPaymentsReceived > 0 || item.TotalCreditNotesIncl > 0)
                {
                    // A balance still above 0.01 with any payment or credit at all is partial;
                    // with neither, the load stays OPEN.
                    item.Status = "PARTIALLY_PAID";
                }
                else
                {
                    item.Status = "OPEN";
                }

                // Apply requested status filter before adding to the list
                string requestedStatus = (status ?? "ALL").ToUpperInvariant();
                bool includeLoad = true;

                // OUTSTANDING tests the balance, so an uninvoiced load with a positive balance
                // passes it. HAS_CREDITS keeps only loads whose merged credit-note total is above
                // zero.
                if (requestedStatus == "INVOICED" && !item.IsInvoiced) includeLoad = false;
                else if (requestedStatus == "UNINVOICED" && item.IsInvoiced) includeLoad = false;
                else if (requestedStatus == "PAID" && item.Status != "PAID") includeLoad = false;
                else if (requestedStatus == "OUTSTANDING" && item.RemainingBalance <= 0.01m) includeLoad = false;
                else if (requestedStatus == "HAS_CREDITS" && item.TotalCreditNotesIncl <= 0) includeLoad = false;

                if (includeLoad)
                {
                    loads.Add(item);

                    // Update Summary Totals
                    var s = response.Summary;
                    s.TotalCount++;
                    s.TotalQuantity += item.Tonnage;
                    // The gross totals use the load amounts for every included load, while the
                    // invoiced totals below add invoice amounts for invoiced loads only.
                    s.TotalGrossAmountExcl += item.LoadAmountExcl;
                    s.TotalVatAmount += item.LoadVatAmount;
                    s.TotalGrossAmountIncl += item.LoadAmountIncl;

                    if (item.IsInvoiced)
                    {
                        s.InvoicedCount++;
                        s.TotalInvoicedAmountExcl += item.InvoiceAmountExcl;
                        s.TotalInvoicedAmountIncl += item.InvoiceAmountIncl;
                    }
                    else
                    {
                        s.UninvoicedCount++;
                    }

                    if (item.Status == "PAID") s.PaidCount++;
                    if (item.CreditNotes.Count > 0) s.CreditNoteCount++;

                    s.TotalCreditNotesExcl += item.TotalCreditNotesExcl;
                    s.TotalCreditNotesIncl += item.TotalCreditNotesIncl;
                    s.TotalPaymentsSettled += item.TotalPaymentsReceived;
                    // This uses the balance after the status step, so PAID loads add zero and
                    // overpayments do not reduce the net outstanding figure.
                    s.NetOutstandingBalance += item.RemainingBalance;
                }
            }

            // This is an empty list when rows were found but the status filter excluded them all;
            // it is not set at all when the load query returned nothing.
            response.Loads = loads;
        }
    }
}
