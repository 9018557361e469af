/*
 * Builds the diesel-order reconciliation list and summary totals from a subcontractor or depot
 * viewpoint. One query reads the filtered diesel orders. A second query reads linked audit rows
 * once for all those orders. These rows are grouped into credit-note and payment lookups, keyed
 * both by order number and by invoice number. Each order is then matched to its credit notes and
 * payments, given a rounded remaining balance and a status, and checked against the status filter.
 * Orders that pass are added to the response list and counted in the response summary.
 */
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Models;
using System.Data;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsDieselReconciliationController : ControllerBase
    {
        /// <summary>
        /// Fills response.DieselOrders and adds to response.Summary. Any perspective other than
        /// "SUBCONTRACTOR" runs the depot branch. If no order matches, it returns without touching
        /// either.
        /// </summary>
        private async Task LoadDieselOrdersAsync(
            MySqlConnection connection,
            Talnomex.Dashboard.Backend.Models.LoadsDieselReconciliationResponse response,
            string perspective,
            string entityCode,
            DateTime start,
            DateTime end,
            string search,
            string status)
        {
            bool isSubMode = perspective == "SUBCONTRACTOR";

            // Orders flagged 'Y' in CANCELORDER are left out, and null counts as not cancelled.
            // Both date bounds are inclusive.
            var where = new List<string> {
                "(d.CANCELORDER != 'Y' OR d.CANCELORDER IS NULL)",
                "d.ORDERDATE >= @StartDate",
                "d.ORDERDATE <= @EndDate"
            };

            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", end);

            // The same EntityCode parameter filters on SUBCODE or DEPOTCODE, depending on the
            // perspective. A blank or whitespace code adds no entity filter.
            if (!string.IsNullOrWhiteSpace(entityCode))
            {
                if (isSubMode)
                {
                    where.Add("d.SUBCODE = @EntityCode");
                }
                else
                {
                    where.Add("d.DEPOTCODE = @EntityCode");
                }
                parameters.Add("EntityCode", entityCode.Trim());
            }

            // In subcontractor mode, orders whose SUBCODE is the literal 999999, null or blank are
            // dropped, even when no entity code was given.
            if (isSubMode)
            {
                where.Add("d.SUBCODE != '999999' AND d.SUBCODE IS NOT NULL AND TRIM(d.SUBCODE) != ''");
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Wrapping in % makes this a substring match. For example, "AB1" matches "XAB123".
                var term = "%" + search.Trim() + "%";
                parameters.Add("Search", term);

                // The subcontractor branch searches the subcontractor name through alias s and
                // INVOICENUMBER. The depot branch searches the depot name and CRE_INVNO. Each
                // fragment relies on the joins of its own query below.
                if (isSubMode)
                {
                    where.Add("(CAST(d.ODERNO AS CHAR) LIKE @Search OR d.INVOICENUMBER LIKE @Search OR d.HORSEREGNO LIKE @Search OR d.FLEETNO LIKE @Search OR s.CRNAME LIKE @Search)");
                }
                else
                {
                    where.Add("(CAST(d.ODERNO AS CHAR) LIKE @Search OR d.CRE_INVNO LIKE @Search OR d.HORSEREGNO LIKE @Search OR d.FLEETNO LIKE @Search OR dep.DEPOTNAME LIKE @Search)");
                }
            }

            // Only constant fragments are joined here. Every user value stays in the parameters,
            // so both queries share one WHERE text.
            string whereSql = "WHERE " + string.Join(" AND ", where);

            // 1. Query diesel transactions
            string dieselQuery;
            if (isSubMode)
            {
                // Entity columns come from the subcontractor, falling back to the raw SUBCODE.
                // Excl. amount is ORDERAMOUNT. A driver with no row yields CONCAT of two empty
                // strings, a single space, which the Trim in the mapping turns into "".
                dieselQuery = $@"
                    SELECT 
                        d.ODERNO AS OrderNo,
                        d.ORDERDATE AS OrderDate,
                        COALESCE(TRIM(d.SUBCODE), '') AS EntityCode,
                        COALESCE(s.CRNAME, d.SUBCODE, '') AS EntityName,
                        COALESCE(dep.DEPOTNAME, 'Unknown Depot') AS DepotName,
                        COALESCE(TRIM(d.HORSEREGNO), '') AS HorseRegNo,
                        COALESCE(TRIM(d.FLEETNO), '') AS FleetNo,
                        COALESCE(dr.FULLNAMES, CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, ''))) AS DriverName,
                        COALESCE(d.ODOREADING, 0) AS OdoReading,
                        COALESCE(d.ORDERLITER, 0) AS Liters,
                        COALESCE(d.DEPOTPRICE, 0) AS PricePerLiter,
                        COALESCE(d.ORDERAMOUNT, 0) AS OrderAmountExcl,
                        COALESCE(d.VATAMOUNT, 0) AS OrderVatAmount,
                        COALESCE(d.TOTAL, d.ORDERAMOUNT, 0) AS OrderAmountIncl,
                        COALESCE(TRIM(d.INVOICENUMBER), '') AS InvoiceNo,
                        d.INVOICEDATE AS InvoiceDate,
                        COALESCE(d.INVOICELITERS, d.ORDERLITER, 0) AS InvoicedLiters,
                        COALESCE(d.INVOICEAMOUNT, d.ORDERAMOUNT, 0) AS InvoicedAmount
                    FROM dieseltrans d
                    LEFT JOIN subgeneralinfo s ON d.SUBCODE = s.CRNUMBER
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    {whereSql}
                    ORDER BY OrderDate DESC, OrderNo DESC;";
            }
            else
            {
                // Entity columns come from the depot, and a missing depot name becomes "Depot #"
                // plus the code. Excl. amount prefers SUBTOTAL and the invoice number prefers
                // CRE_INVNO. Newest orders come first, and the result list keeps that order.
                dieselQuery = $@"
                    SELECT 
                        d.ODERNO AS OrderNo,
                        d.ORDERDATE AS OrderDate,
                        CAST(d.DEPOTCODE AS CHAR) AS EntityCode,
                        COALESCE(dep.DEPOTNAME, CONCAT('Depot #', d.DEPOTCODE)) AS EntityName,
                        COALESCE(dep.DEPOTNAME, 'Unknown Depot') AS DepotName,
                        COALESCE(TRIM(d.HORSEREGNO), '') AS HorseRegNo,
                        COALESCE(TRIM(d.FLEETNO), '') AS FleetNo,
                        COALESCE(dr.FULLNAMES, CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, ''))) AS DriverName,
                        COALESCE(d.ODOREADING, 0) AS OdoReading,
                        COALESCE(d.ORDERLITER, 0) AS Liters,
                        COALESCE(d.DEPOTPRICE, 0) AS PricePerLiter,
                        COALESCE(d.SUBTOTAL, d.ORDERAMOUNT, 0) AS OrderAmountExcl,
                        COALESCE(d.VATAMOUNT, 0) AS OrderVatAmount,
                        COALESCE(d.TOTAL, d.ORDERAMOUNT, 0) AS OrderAmountIncl,
                        COALESCE(TRIM(d.CRE_INVNO), TRIM(d.INVOICENUMBER), '') AS InvoiceNo,
                        d.INVOICEDATE AS InvoiceDate,
                        COALESCE(d.INVOICELITERS, d.ORDERLITER, 0) AS InvoicedLiters,
                        COALESCE(d.INVOICEAMOUNT, d.ORDERAMOUNT, 0) AS InvoicedAmount
                    FROM dieseltrans d
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    {whereSql}
                    ORDER BY OrderDate DESC, OrderNo DESC;";
            }

            // Each row is dynamic. The column aliases above are the member names read through r
            // below.
            var rawRows = (await connection.QueryAsync<dynamic>(dieselQuery, parameters)).ToList();

            if (rawRows.Count == 0)
            {
                return;
            }

            // 2. Query linked credit notes and linked payments from audittrans for these orders/invoices
            var orderNos = rawRows.Select(r => Convert.ToInt32(r.OrderNo)).Distinct().ToList();
            // Invoice numbers are compared case-insensitively, so "inv1" and "INV1" collapse into
            // one IN value.
            var invoiceNos = rawRows.Select(r => (string)(r.InvoiceNo ?? "")).Where(inv => !string.IsNullOrWhiteSpace(inv)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // One dictionary per kind holds two key families. Order keys look like "O_1234" and
            // invoice keys are the bare invoice number, so order 1234 and invoice "1234" never
            // share an entry.
            var materialCache = new Dictionary<string, System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedCreditNoteDto>>(StringComparer.OrdinalIgnoreCase);
            var paymentCache = new Dictionary<string, System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedPaymentDto>>(StringComparer.OrdinalIgnoreCase);

            // Every order row adds an entry to orderNos, so after the early return above this
            // block always runs.
            if (orderNos.Count > 0 || invoiceNos.Count > 0)
            {
                var auditParams = new DynamicParameters();
                // Each IN list is given at least one value even when that side collected nothing,
                // because Dapper expands the list into the IN clause.
                auditParams.Add("Orders", orderNos.Count > 0 ? orderNos : new System.Collections.Generic.List<int> { -1 });
                auditParams.Add("Invoices", invoiceNos.Count > 0 ? invoiceNos : new System.Collections.Generic.List<string> { "__NONE__" });

                // Rows match by order number or by linked invoice, and only rows with SYSTEMTYPE 2
                // are read. AmountIncl takes DEBITAMOUNT unless it is null or zero, then
                // CREDITAMOUNT, then 0.
                string auditQuery = @"
                    SELECT 
                        a.AUTONO AS AutoNo,
                        a.TRANTYPE AS TranType,
                        a.TRANNO AS TranNo,
                        a.TRANDATE AS TranDate,
                        a.LINKEDINVNO AS LinkedInvNo,
                        a.LOADDIESELORDER AS OrderNo,
                        a.SUBTOTAL AS AmountExcl,
                        a.VATAMOUNT AS VatAmount,
                        COALESCE(NULLIF(a.DEBITAMOUNT, 0), a.CREDITAMOUNT, 0) AS AmountIncl,
                        COALESCE(a.REASON, '') AS Reason
                    FROM audittrans a
                    WHERE a.SYSTEMTYPE = 2
                      AND (a.LOADDIESELORDER IN @Orders OR a.LINKEDINVNO IN @Invoices);";

                var auditRows = (await connection.QueryAsync<dynamic>(auditQuery, auditParams)).ToList();

                foreach (var ad in auditRows)
                {
                    // Trimming and upper-casing make " cc" and "CC" match the type codes below.
                    string tranType = Convert.ToString(ad.TranType)?.Trim()?.ToUpperInvariant() ?? "";
                    int audOrderNo = Convert.ToInt32(ad.OrderNo ?? 0);
                    string linkedInv = Convert.ToString(ad.LinkedInvNo)?.Trim() ?? "";

                    // Audit rows whose type is neither of these pairs are ignored.
                    bool isCreditNote = tranType == "CC" || tranType == "DC";
                    bool isPayment = tranType == "CP" || tranType == "DR";

                    if (isCreditNote)
                    {
                        // Amounts are stored as absolute values, so a credit note always lowers
                        // the balance whatever sign the audit row carries.
                        var cnDto = new Talnomex.Dashboard.Backend.Models.LinkedCreditNoteDto
                        {
                            AutoNo = Convert.ToInt32(ad.AutoNo),
                            CreditNoteNo = Convert.ToString(ad.TranNo)?.Trim() ?? "",
                            CreditNoteDate = ad.TranDate != null ? (DateTime?)Convert.ToDateTime(ad.TranDate) : null,
                            AmountExcl = Math.Abs(Convert.ToDecimal(ad.AmountExcl ?? 0)),
                            VatAmount = Math.Abs(Convert.ToDecimal(ad.VatAmount ?? 0)),
                            AmountIncl = Math.Abs(Convert.ToDecimal(ad.AmountIncl ?? 0)),
                            Reason = Convert.ToString(ad.Reason)?.Trim() ?? ""
                        };

                        // A null or zero order number skips the order key, and the row is then
                        // reachable only through its invoice key.
                        if (audOrderNo > 0)
                        {
                            var key = $"O_{audOrderNo}";
                            if (!materialCache.TryGetValue(key, out var list))
                            {
                                list = new System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedCreditNoteDto>();
                                materialCache[key] = list;
                            }
                            list.Add(cnDto);
                        }
                        // This check only removes repeats inside the invoice bucket. A note stored
                        // under both its order key and its invoice key is merged by AutoNo when
                        // the items are gathered.
                        if (!string.IsNullOrEmpty(linkedInv))
                        {
                            if (!materialCache.TryGetValue(linkedInv, out var ilist))
                            {
                                ilist = new System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedCreditNoteDto>();
                                materialCache[linkedInv] = ilist;
                            }
                            // Avoid duplicate adding under both keys
                            if (!ilist.Any(x => x.AutoNo == cnDto.AutoNo)) ilist.Add(cnDto);
                        }
                    }
                    else if (isPayment)
                    {
                        // Payment amount uses the incl. figure only, and the Reason column becomes
                        // the reference. The type label depends only on the perspective.
                        var payDto = new Talnomex.Dashboard.Backend.Models.LinkedPaymentDto
                        {
                            AutoNo = Convert.ToInt32(ad.AutoNo),
                            PaymentNo = Convert.ToString(ad.TranNo)?.Trim() ?? "",
                            PaymentDate = ad.TranDate != null ? (DateTime?)Convert.ToDateTime(ad.TranDate) : null,
                            Amount = Math.Abs(Convert.ToDecimal(ad.AmountIncl ?? 0)),
                            Reference = Convert.ToString(ad.Reason)?.Trim() ?? "",
                            PaymentType = isSubMode ? "Subcontractor Fuel Recovery" : "Supplier Fuel Settlement"
                        };

                        // Payments follow the same two-key scheme as credit notes, with the same
                        // AutoNo check inside the invoice bucket.
                        if (audOrderNo > 0)
                        {
                            var key = $"O_{audOrderNo}";
                            if (!paymentCache.TryGetValue(key, out var list))
                            {
                                list = new System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedPaymentDto>();
                                paymentCache[key] = list;
                            }
                            list.Add(payDto);
                        }
                        if (!string.IsNullOrEmpty(linkedInv))
                        {
                            if (!paymentCache.TryGetValue(linkedInv, out var ilist))
                            {
                                ilist = new System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedPaymentDto>();
                                paymentCache[linkedInv] = ilist;
                            }
                            if (!ilist.Any(x => x.AutoNo == payDto.AutoNo)) ilist.Add(payDto);
                        }
                    }
                }
            }

            // 3. Map items and calculate reconciliation
            var resultList = new System.Collections.Generic.List<DieselReconciliationItemDto>();
            // Totals are added onto the summary object already on the response, not onto a new
            // one.
            var summary = response.Summary;

            foreach (var r in rawRows)
            {
                int orderNo = Convert.ToInt32(r.OrderNo);
                string invoiceNo = Convert.ToString(r.InvoiceNo)?.Trim() ?? "";

                var item = new DieselReconciliationItemDto
                {
                    OrderNo = orderNo,
                    OrderDate = r.OrderDate != null ? (DateTime?)Convert.ToDateTime(r.OrderDate) : null,
                    EntityCode = Convert.ToString(r.EntityCode)?.Trim() ?? "",
                    EntityName = Convert.ToString(r.EntityName)?.Trim() ?? "",
                    DepotName = Convert.ToString(r.DepotName)?.Trim() ?? "",
                    HorseRegNo = Convert.ToString(r.HorseRegNo)?.Trim() ?? "",
                    FleetNo = Convert.ToString(r.FleetNo)?.Trim() ?? "",
                    DriverName = Convert.ToString(r.DriverName)?.Trim() ?? "",
                    OdoReading = Convert.ToInt32(r.OdoReading ?? 0),
                    Liters = Convert.ToDecimal(r.Liters ?? 0),
                    PricePerLiter = Convert.ToDecimal(r.PricePerLiter ?? 0),
                    OrderAmountExcl = Convert.ToDecimal(r.OrderAmountExcl ?? 0),
                    OrderVatAmount = Convert.ToDecimal(r.OrderVatAmount ?? 0),
                    OrderAmountIncl = Convert.ToDecimal(r.OrderAmountIncl ?? 0),
                    InvoiceNo = invoiceNo,
                    InvoiceDate = r.InvoiceDate != null ? (DateTime?)Convert.ToDateTime(r.InvoiceDate) : null,
                    InvoicedLiters = Convert.ToDecimal(r.InvoicedLiters ?? 0),
                    InvoicedAmount = Convert.ToDecimal(r.InvoicedAmount ?? 0)
                };

                // Gather linked credit notes & payments
                var matchedCns = new System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedCreditNoteDto>();
                // Order-key matches are taken first. Invoice-key matches are then added only if
                // their AutoNo is not already present, so a note linked by both counts once in
                // TotalCreditNotes.
                if (materialCache.TryGetValue($"O_{orderNo}", out var cnByOrder)) matchedCns.AddRange(cnByOrder);
                if (!string.IsNullOrEmpty(invoiceNo) && materialCache.TryGetValue(invoiceNo, out var cnByInv))
                {
                    foreach (var cn in cnByInv)
                    {
                        if (!matchedCns.Any(x => x.AutoNo == cn.AutoNo)) matchedCns.Add(cn);
                    }
                }
                item.CreditNotes = matchedCns;
                item.TotalCreditNotes = matchedCns.Sum(c => c.AmountIncl);

                var matchedPays = new System.Collections.Generic.List<Talnomex.Dashboard.Backend.Models.LinkedPaymentDto>();
                if (paymentCache.TryGetValue($"O_{orderNo}", out var payByOrder)) matchedPays.AddRange(payByOrder);
                // A blank invoice number skips the invoice lookup, so uninvoiced orders match
                // payments by order number only.
                if (!string.IsNullOrEmpty(invoiceNo) && paymentCache.TryGetValue(invoiceNo, out var payByInv))
                {
                    foreach (var p in payByInv)
                    {
                        if (!matchedPays.Any(x => x.AutoNo == p.AutoNo)) matchedPays.Add(p);
                    }
                }
                item.Payments = matchedPays;
                item.TotalPayments = matchedPays.Sum(p => p.Amount);

                // Balance & Status Calculation
                decimal invoicedAmtIncl = item.IsInvoiced && item.InvoicedAmount > 0 ? item.InvoicedAmount : item.OrderAmountIncl;
                // The base is InvoicedAmount when the item is invoiced and that amount is
                // positive, otherwise OrderAmountIncl. For example, 1000.00 invoiced, less 150.00
                // credits and 500.00 payments, gives 350.00.
                item.RemainingBalance = Math.Round(invoicedAmtIncl - item.TotalCreditNotes - item.TotalPayments, 2);

                if (!item.IsInvoiced)
                {
                    item.Status = "UNINVOICED";
                }
                else
                {
                    // A balance of 0.01 or less, including overpayment, counts as PAID and is
                    // reported as 0. So 1000.00 - 100.00 - 899.99 = 0.01 becomes PAID with balance
                    // 0.
                    if (item.RemainingBalance <= 0.01m)
                    {
                        item.Status = "PAID";
                        item.RemainingBalance = 0m;
                    }
                    else if (item.TotalPayments > 0 || item.TotalCreditNotes > 0)
                    {
                        item.Status = "PARTIALLY_PAID";
                    }
                    else
                    {
                        item.Status = "OPEN";
                    }
                }

                // Apply status filter
                string filterStatus = (status ?? "ALL").ToUpperInvariant();
                // The filter is case-insensitive. ALL, null and any unrecognised value let every
                // item through.
                bool passFilter = true;
                // OUTSTANDING checks only the balance, so an uninvoiced order with a positive
                // order amount also passes it.
                if (filterStatus == "INVOICED" && !item.IsInvoiced) passFilter = false;
                else if (filterStatus == "UNINVOICED" && item.IsInvoiced) passFilter = false;
                else if (filterStatus == "PAID" && item.Status != "PAID") passFilter = false;
                else if (filterStatus == "OUTSTANDING" && item.RemainingBalance <= 0.01m) passFilter = false;
                else if (filterStatus == "HAS_CREDITS" && item.TotalCreditNotes <= 0) passFilter = false;

                // Summary figures cover only items that pass the filter, matching the returned
                // list.
                if (passFilter)
                {
                    resultList.Add(item);

                    // Update Summary
                    summary.TotalCount++;
                    // Gross totals use the order amounts, not the invoiced ones.
                    summary.TotalQuantity += item.Liters;
                    summary.TotalGrossAmountExcl += item.OrderAmountExcl;
                    summary.TotalVatAmount += item.OrderVatAmount;
                    summary.TotalGrossAmountIncl += item.OrderAmountIncl;

                    if (item.IsInvoiced)
                    {
                        summary.InvoicedCount++;
                        // The excl. total scales InvoicedAmount by the order's excl./incl. ratio,
                        // so it leaves out VAT in the same proportion as the order.
                        summary.TotalInvoicedAmountExcl += item.OrderAmountIncl != 0 ? Math.Round(item.InvoicedAmount * item.OrderAmountExcl / item.OrderAmountIncl, 2) : item.InvoicedAmount; // simplified based on stored invoice values or order
                        summary.TotalInvoicedAmountIncl += item.InvoicedAmount;
                    }
                    else
                    {
                        summary.UninvoicedCount++;
                    }

                    if (item.Status == "PAID") summary.PaidCount++;
                    // CreditNoteCount counts orders that have at least one credit note, not the
                    // credit notes themselves.
                    if (item.CreditNotes.Count > 0) summary.CreditNoteCount++;
                    summary.TotalCreditNotesIncl += item.TotalCreditNotes;
                    summary.TotalPaymentsSettled += item.TotalPayments;
                    // A PAID item adds 0 here, because its balance was reset above.
                    summary.NetOutstandingBalance += item.RemainingBalance;
                }
            }

            // The list replaces any earlier DieselOrders, while the summary keeps its accumulated
            // values.
            response.DieselOrders = resultList;
        }
    }
}
