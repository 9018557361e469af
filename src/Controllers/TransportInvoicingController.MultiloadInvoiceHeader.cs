/*
 * Makes sure a multiloadinvoices header row exists for one invoice number, building it from that
 * invoice's loadcons rows when it is missing. An existing row only gets its null money columns set
 * to zero. A new row is built from totals over the loads: credit and debit amounts are split into
 * excl and VAT parts using a VAT percentage, which is derived from the totals when none is stored.
 * The optional transaction is passed to every query, so the check and the write can run inside the
 * caller's transaction.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Models.Requests;
using Talnomex.Dashboard.Backend.Models.Responses;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TransportInvoicingController : ControllerBase
{
    /// <summary>
    /// Returns without writing when the number is blank or when no load carries it. Surrounding
    /// whitespace is trimmed before every lookup.
    /// </summary>
    private async Task EnsureMultiloadInvoiceHeaderAsync(IDbConnection conn, string invoiceNo, IDbTransaction? tran = null)
    {
        if (string.IsNullOrWhiteSpace(invoiceNo)) return;
        string cleanInvNo = invoiceNo.Trim();

        var existing = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT INVOICENO, ADDAMOUNT, ADDVAT, PAYEDAMOUNT FROM multiloadinvoices WHERE INVOICENO = @InvNo LIMIT 1;",
            new { InvNo = cleanInvNo }, tran);

        if (existing != null)
        {
            // The update runs only when one of these three columns is null. COALESCE leaves any
            // non-null column in the statement unchanged.
            bool needsUpdate = existing.ADDAMOUNT == null || existing.ADDVAT == null || existing.PAYEDAMOUNT == null;
            if (needsUpdate)
            {
                await conn.ExecuteAsync(@"
                        UPDATE multiloadinvoices
                        SET ADDAMOUNT = COALESCE(ADDAMOUNT, 0.00),
                            ADDVAT = COALESCE(ADDVAT, 0.00),
                            PAYEDAMOUNT = COALESCE(PAYEDAMOUNT, 0.00),
                            CREDITEXCL = COALESCE(CREDITEXCL, 0.00),
                            CREDITVAT = COALESCE(CREDITVAT, 0.00),
                            CREDITTOTAL = COALESCE(CREDITTOTAL, 0.00)
                        WHERE INVOICENO = @InvNo;",
                    new { InvNo = cleanInvNo }, tran);
            }
            return;
        }

        // Grouping by a single invoice number yields at most one row. MAX picks one value for each
        // header field. The order number prefers CORDERNO over DOCKETNO, and blank strings count
        // as missing. Each load's excl amount falls back to CINVSUBT.
        var agg = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT 
                    l.CINVOICENO AS InvoiceNo,
                    MAX(l.DEBCODE) AS ClientCode,
                    MAX(l.CONTRACTNO) AS ContractNo,
                    MAX(COALESCE(l.CINVOICEDDATE, l.OFFLOADEDDATE, l.LOADEDDATE)) AS InvoiceDate,
                    COALESCE(MAX(NULLIF(TRIM(l.CORDERNO), '')), MAX(NULLIF(TRIM(l.DOCKETNO), '')), '') AS OrderNo,
                    COALESCE(SUM(l.CINVTONS), 0) AS Qty,
                    COALESCE(MAX(l.CINVRATE), 0) AS Rate,
                    MIN(l.LOADCONNO) AS MinLoadNo,
                    COUNT(*) AS LoadCount,
                    MAX(COALESCE(l.REGNO, '')) AS RegNo,
                    COALESCE(MAX(l.CINVVATPERC), 0) AS VatPerc,
                    COALESCE(SUM(COALESCE(l.CINVTOTALEXCL, l.CINVSUBT, 0)), 0) AS TotalExcl,
                    COALESCE(SUM(l.CINVVAT), 0) AS TotalVat,
                    COALESCE(SUM(l.CINVTOTAL), 0) AS TotalIncl,
                    COALESCE(SUM(l.CCREDITAMOUNT), 0) AS CreditTotal,
                    COALESCE(SUM(l.CDEBITAMOUNT), 0) AS DebitTotal,
                    COALESCE(SUM(l.CPAYMENT), 0) AS PaidAmount,
                    MAX(COALESCE(l.CPAYED, 'N')) AS Paid
                FROM loadcons l
                WHERE l.CINVOICENO = @InvNo
                GROUP BY l.CINVOICENO;",
            new { InvNo = cleanInvNo }, tran);

        // No row means no load has this invoice number, so no header is inserted.
        if (agg == null) return;

        decimal totalExcl = Convert.ToDecimal(agg.TotalExcl ?? 0);
        decimal totalVat = Convert.ToDecimal(agg.TotalVat ?? 0);
        decimal vatPerc = Convert.ToDecimal(agg.VatPerc ?? 0);

        // Derives the rate from the totals when none is stored, for example VAT 150 on excl 1000
        // gives 15.00.
        if (vatPerc <= 0 && totalVat > 0.01m && totalExcl > 0) {
            vatPerc = Math.Round((totalVat / totalExcl) * 100m, 2);
        }

        // VAT counts only when both the rate and the VAT total are positive; otherwise credits and
        // debits are kept whole as excl amounts.
        bool isVatApplicable = vatPerc > 0 && totalVat > 0.001m;

        decimal creditIncl = Convert.ToDecimal(agg.CreditTotal ?? 0);
        // Credit totals include VAT, for example 115 at 15% gives 115 / 1.15 = 100.00 excl and
        // 15.00 VAT. Math.Max keeps the VAT part from going negative.
        decimal creditExcl = isVatApplicable ? Math.Round(creditIncl / (1m + (vatPerc / 100m)), 2) : creditIncl;
        decimal creditVat = Math.Max(0m, creditIncl - creditExcl);

        decimal debitIncl = Convert.ToDecimal(agg.DebitTotal ?? 0);
        // Debits are split the same way and are stored as the header's added amount and added VAT.
        decimal addAmount = isVatApplicable ? Math.Round(debitIncl / (1m + (vatPerc / 100m)), 2) : debitIncl;
        decimal addVat = Math.Max(0m, debitIncl - addAmount);

        int loadCount = Convert.ToInt32(agg.LoadCount ?? 1);
        int minLoadNo = Convert.ToInt32(agg.MinLoadNo ?? 0);
        string regNo = (string)(agg.RegNo ?? "");
        // One load #512 with reg X gives "Transport Freight - Load #512 (Reg: X)". Three loads
        // starting at #510 give "Consolidated Freight - 3 Loads (Starting Load #510)".
        string cat = loadCount <= 1
            ? $"Transport Freight - Load #{minLoadNo}{(string.IsNullOrWhiteSpace(regNo) ? "" : $" (Reg: {regNo})")}"
            : $"Consolidated Freight - {loadCount} Loads (Starting Load #{minLoadNo})";

        // If a row with this key appears between the existence check and this insert, the
        // duplicate branch only fills null ADDAMOUNT, ADDVAT and PAYEDAMOUNT and leaves the other
        // columns alone. The whole excl total goes into either AMOUNTVATRATE or AMOUNTZEROVAT,
        // depending on whether VAT applies. The invoice date falls back to today.
        await conn.ExecuteAsync(@"
                INSERT INTO multiloadinvoices (
                    INVOICENO, CLIENTCODE, CONTRACTNO, INVOICEDATE, ORDERNO,
                    QTY, RATE, DESCRIPTION, VATPERC,
                    AMOUNTVATRATE, AMOUNTZEROVAT, AMOUNT,
                    CREDITEXCL, CREDITVAT, CREDITTOTAL,
                    ADDAMOUNT, ADDVAT, PAYEDAMOUNT, CPAYED,
                    PROFORMA, CACCOUNT_EXPORT
                ) VALUES (
                    @InvoiceNo, @ClientCode, @ContractNo, @InvDate, @OrderNo,
                    @Qty, @Rate, @Description, @VatPerc,
                    @AmountVatRate, @AmountZeroVat, @Amount,
                    @CreditExcl, @CreditVat, @CreditTotal,
                    @AddAmount, @AddVat, @PaidAmount, @Paid,
                    'N', 'N'
                ) ON DUPLICATE KEY UPDATE
                    ADDAMOUNT = COALESCE(ADDAMOUNT, @AddAmount),
                    ADDVAT = COALESCE(ADDVAT, @AddVat),
                    PAYEDAMOUNT = COALESCE(PAYEDAMOUNT, @PaidAmount);",
            new {
                InvoiceNo = cleanInvNo,
                ClientCode = (string)(agg.ClientCode ?? ""),
                ContractNo = Convert.ToInt32(agg.ContractNo ?? 0),
                InvDate = agg.InvoiceDate ?? DateTime.Today,
                OrderNo = (string)(agg.OrderNo ?? ""),
                Qty = Convert.ToDecimal(agg.Qty ?? 0),
                Rate = Convert.ToDecimal(agg.Rate ?? 0),
                Description = cat,
                VatPerc = isVatApplicable ? vatPerc : 0.00m,
                AmountVatRate = isVatApplicable ? totalExcl : 0.00m,
                AmountZeroVat = isVatApplicable ? 0.00m : totalExcl,
                Amount = totalExcl,
                CreditExcl = creditExcl,
                CreditVat = creditVat,
                CreditTotal = creditIncl,
                AddAmount = addAmount,
                AddVat = addVat,
                PaidAmount = Convert.ToDecimal(agg.PaidAmount ?? 0),
                Paid = (string)(agg.Paid ?? "N")
            }, tran);
    }
}
