/*
 * Recomputes whether one invoice row in audittrans is settled. It sums the allocation rows linked
 * to the invoice's transaction number, then writes FULLPAID and BALANCEDUE back to the invoice.
 * For SYSTEMTYPE 1 invoices it also copies the paid flag onto matching loadcons rows. Every
 * statement runs on the caller's connection and transaction, so the caller decides whether all of
 * these writes commit together. The nested DTO classes carry account lookup, workspace summary and
 * unallocated item data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class AccountAllocationController : ControllerBase
{
    /// <summary>
    /// isCustomer picks the invoice side: customer invoices are totalled from debits and matched
    /// against D-prefixed allocation types, supplier invoices from credits and C-prefixed types.
    /// Only allocations posted to accountCodes are counted; Dapper expands the list into the IN
    /// clause.
    /// </summary>
    private async Task RecalculateInvoiceSettlementStatusAsync(IDbConnection conn, IDbTransaction tran, int invoiceAutoNo, bool isCustomer, List<string> accountCodes)
    {
        // Fetch the invoice once — covers FULLPAID + SYSTEMTYPE in one round-trip.
        var inv = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT AUTONO, TRIM(TRANNO) AS TranNo, TRIM(TRANTYPE) AS TranType,
                       COALESCE(DEBITAMOUNT, 0) AS DebitAmount, COALESCE(CREDITAMOUNT, 0) AS CreditAmount,
                       COALESCE(SUBTOTAL, 0) AS Subtotal, COALESCE(VATAMOUNT, 0) AS VatAmount,
                       COALESCE(SYSTEMTYPE, 0) AS SystemType
                FROM audittrans
                WHERE AUTONO = @AutoNo
                LIMIT 1;",
                new { AutoNo = invoiceAutoNo }, tran);
        // If no invoice row exists for this AUTONO, nothing is written.
        if (inv == null) return;

        string invNo = Convert.ToString(inv.TranNo ?? "").Trim();
        // A blank number would match every allocation whose LINKEDINVNO is blank, so the method
        // stops before summing.
        if (string.IsNullOrWhiteSpace(invNo)) return;

        decimal debitAmount   = Convert.ToDecimal(inv.DebitAmount ?? 0);
        decimal creditAmount  = Convert.ToDecimal(inv.CreditAmount ?? 0);
        decimal subtotal      = Convert.ToDecimal(inv.Subtotal ?? 0);
        decimal vatAmount     = Convert.ToDecimal(inv.VatAmount ?? 0);
        // Example: a customer invoice with DEBITAMOUNT 0, SUBTOTAL 100 and VATAMOUNT 15 gives
        // invTotal 115; a non-zero DEBITAMOUNT is used as it stands.
        decimal invTotal      = isCustomer
            ? (debitAmount != 0 ? debitAmount : subtotal + vatAmount)
            : (creditAmount != 0 ? creditAmount : subtotal + vatAmount);

        // These fixed literals are placed into the SQL text rather than bound, and only isCustomer
        // chooses between them.
        string allocCodes = isCustomer ? "'DC', 'DE', 'DP', 'DR', 'DJ', 'DZ', 'DB'" : "'CC', 'CE', 'CP', 'CR', 'CJ', 'CZ', 'CB'";
        // Each allocation row adds its net amount in the direction that reduces the invoice:
        // credit minus debit for customers, debit minus credit for suppliers. Only when both
        // amount columns are zero does the row fall back to SUBTOTAL plus VATAMOUNT.
        string amtSql = isCustomer
            ? "SUM(CASE WHEN (COALESCE(CREDITAMOUNT, 0) + COALESCE(DEBITAMOUNT, 0)) != 0 THEN (COALESCE(CREDITAMOUNT, 0) - COALESCE(DEBITAMOUNT, 0)) ELSE (COALESCE(SUBTOTAL, 0) + COALESCE(VATAMOUNT, 0)) END)"
            : "SUM(CASE WHEN (COALESCE(DEBITAMOUNT, 0) + COALESCE(CREDITAMOUNT, 0)) != 0 THEN (COALESCE(DEBITAMOUNT, 0) - COALESCE(CREDITAMOUNT, 0)) ELSE (COALESCE(SUBTOTAL, 0) + COALESCE(VATAMOUNT, 0)) END)";

        // COALESCE returns 0 when no allocation rows match, so the scalar read never gets NULL.
        decimal allocated = await conn.ExecuteScalarAsync<decimal>($@"
                SELECT COALESCE({amtSql}, 0)
                FROM audittrans
                WHERE ACCOUNT IN @Accounts
                  AND TRANTYPE IN ({allocCodes})
                  AND TRIM(LINKEDINVNO) = @InvNo;",
                    new { Accounts = accountCodes, InvNo = invNo }, tran);

        // Half a cent of tolerance: a total of 115.00 with 114.996 allocated leaves 0.004 and
        // counts as paid. Over-allocation also counts as paid.
        bool fullyAllocated = (invTotal - allocated) <= 0.005m;
        // The stored balance is the remainder rounded to 2 places and clamped at 0, so an
        // over-allocated invoice shows 0 due rather than a negative amount.
        string fullPaidFlag = fullyAllocated ? "Y" : "N";

        // The flag and the balance due are always rewritten, so removing an allocation can turn a
        // settled invoice back to "N".
        await conn.ExecuteAsync(@"
                UPDATE audittrans
                SET FULLPAID = @FullPaid, BALANCEDUE = @Balance
                WHERE AUTONO = @AutoNo;",
                new { AutoNo = invoiceAutoNo, FullPaid = fullPaidFlag, Balance = Math.Max(0, Math.Round(invTotal - allocated, 2)) }, tran);

        // Customer invoices set CPAYED on loadcons rows whose trimmed CINVOICENO matches; supplier
        // invoices set SPAYED through SINVOICENO. Other system types change only audittrans.
        if (Convert.ToInt32(inv.SystemType ?? 0) == 1 && isCustomer)
        {
            await conn.ExecuteAsync(@"
                    UPDATE loadcons
                    SET CPAYED = @FullPaid
                    WHERE TRIM(CINVOICENO) = @InvNo;",
                    new { FullPaid = fullPaidFlag, InvNo = invNo }, tran);
        }
        else if (Convert.ToInt32(inv.SystemType ?? 0) == 1 && !isCustomer)
        {
            await conn.ExecuteAsync(@"
                    UPDATE loadcons
                    SET SPAYED = @FullPaid
                    WHERE TRIM(SINVOICENO) = @InvNo;",
                    new { FullPaid = fullPaidFlag, InvNo = invNo }, tran);
        }
    }

    public class AllocationAccountLookupDto
    {
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string AccountTypeLabel { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
        public List<string> LinkedCodes { get; set; } = new();
        public decimal OutstandingAmount { get; set; }
        public int OutstandingCount { get; set; }
        public decimal UnallocatedAmount { get; set; }
        public int UnallocatedCount { get; set; }
        public decimal NetBalance { get; set; }
        /// <summary>
        /// Outstanding and unallocated amounts count only when positive, while NetBalance counts in
        /// either sign. Example: NetBalance -0.004 with the other two amounts at zero gives false.
        /// </summary>
        public bool HasActivity => OutstandingAmount > 0.005m || UnallocatedAmount > 0.005m || Math.Abs(NetBalance) > 0.005m;
    }

    public class AllocationWorkspaceSummaryDto
    {
        public decimal TotalOutstandingAmount { get; set; }
        public int OutstandingInvoicesCount { get; set; }
        public decimal TotalUnallocatedAvailable { get; set; }
        public int UnallocatedItemsCount { get; set; }
        public decimal TotalSettledInvoicesAmount { get; set; }
        public int PaidInvoicesCount { get; set; }
        public decimal NetAccountBalance { get; set; }
    }

    public class UnallocatedItemDto
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Unless the property is set, each item reports unalltrans as its source table.
        /// </summary>
        public string SourceTable { get; set; } = "unalltrans";
        public int AutoNo { get; set; }
        public DateTime TranDate { get; set; }
        public string TranNo { get; set; } = string.Empty;
        public string TranType { get; set; } = string.Empty;
        public string DocTypeName { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
        public int Period { get; set; }
        public int SystemType { get; set; }
        public string SystemName { get; set; } = string.Empty;
        public decimal OriginalAmount { get; set; }
        public decimal AvailableAmount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string TranUser { get; set; } = string.Empty;
    }

    public partial class InvoiceLinkedAllocationDto
    {
        public int AllocationAutoNo { get; set; }
        public DateTime TranDate { get; set; }
    }
}
