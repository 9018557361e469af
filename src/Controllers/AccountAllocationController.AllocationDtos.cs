/*
 * Defines the data shapes for account allocation. One is an invoice view that nests the
 * allocations already applied to it. One is a request that applies amounts from source rows to
 * invoices. The last is a request that reverses allocations by their numbers. Both requests carry
 * a ledger type, defaulting to customer, and an account code. Only the invoice total is computed;
 * every other member is a plain settable value.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AccountAllocationController : ControllerBase
    {
        public partial class InvoiceLinkedAllocationDto
        {
            /// <summary>
            /// Source starts as AUDIT and CanUnallocate starts as true, so a row built without
            /// setting them has those values.
            /// </summary>
            public string Source { get; set; } = "AUDIT";
            public int Period { get; set; }
            public int RefPeriod { get; set; }
            public string TranNo { get; set; } = string.Empty;
            public string TranType { get; set; } = string.Empty;
            public string DocTypeName { get; set; } = string.Empty;
            public string Account { get; set; } = string.Empty;
            public decimal AppliedAmount { get; set; }
            public string Reason { get; set; } = string.Empty;
            public string TranUser { get; set; } = string.Empty;
            public bool CanUnallocate { get; set; } = true;
        }

        public class AllocationInvoiceDto
        {
            public int AutoNo { get; set; }
            public DateTime TranDate { get; set; }
            public string TranNo { get; set; } = string.Empty;
            public int Period { get; set; }
            public string TranType { get; set; } = string.Empty;
            public string DocTypeName { get; set; } = string.Empty;
            public string Account { get; set; } = string.Empty;
            public string SystemName { get; set; } = string.Empty;
            public int SystemType { get; set; }
            public int LoadDieselOrder { get; set; }
            public string OrderNo { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public decimal Subtotal { get; set; }
            public decimal VatAmount { get; set; }
            public decimal OriginalAmount { get; set; }
            public decimal DebitAdjustments { get; set; }
            /// <summary>
            /// Recomputed on each read using banker's rounding, so 100.005 + 0 gives 100.00 and
            /// 100.015 + 0 gives 100.02. AllocatedAmount and RemainingBalance are set separately,
            /// and nothing here keeps them consistent with this total.
            /// </summary>
            public decimal TotalInvoiceAmount => decimal.Round(OriginalAmount + DebitAdjustments, 2);
            public decimal AllocatedAmount { get; set; }
            public decimal RemainingBalance { get; set; }
            public int AgeDays { get; set; }
            /// <summary>
            /// Stays UNPAID unless a caller sets another status.
            /// </summary>
            public string Status { get; set; } = "UNPAID";
            public List<InvoiceLinkedAllocationDto> Allocations { get; set; } = new();
        }

        public class AllocationSubmissionLineDto
        {
            public int SourceAutoNo { get; set; }
            /// <summary>
            /// A line that omits the table name is read as coming from unalltrans.
            /// </summary>
            public string SourceTable { get; set; } = "unalltrans";
            public string SourceTranNo { get; set; } = string.Empty;
            public int InvoiceAutoNo { get; set; }
            public string InvoiceNo { get; set; } = string.Empty;
            public decimal AppliedAmount { get; set; }
        }

        public class AllocateRequestDto
        {
            /// <summary>
            /// An omitted ledger type becomes customer.
            /// </summary>
            public string LedgerType { get; set; } = "customer";
            public string AccountCode { get; set; } = string.Empty;
            public List<AllocationSubmissionLineDto> Allocations { get; set; } = new();
        }

        public class UnallocateRequestDto
        {
            public string LedgerType { get; set; } = "customer";
            public string AccountCode { get; set; } = string.Empty;
            /// <summary>
            /// Starts empty, so a request that omits it names no allocations; Reason may be null.
            /// </summary>
            public List<int> AllocationAutoNos { get; set; } = new();
            public string? Reason { get; set; }
        }
    }
}
