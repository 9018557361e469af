/*
 * Holds the records behind a loads and diesel reconciliation report. These are a LoadCons row for
 * a load, reconciliation items for loads and diesel orders with their linked credit notes and
 * payments, a summary of counts and amounts, and a response wrapper.
 * LoadsDieselReconciliationResponse carries the summary plus both item lists, and its Section and
 * Perspective strings default to "LOADS" and "CLIENT". The only computed values are the two
 * IsInvoiced properties, which read InvoiceNo. Every other total, balance and status is stored as
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    public class LoadCons
    {
        public int LOADCONNO { get; set; }
        public int CONTRACTNO { get; set; }
        /// <summary>
        /// The status flags are 'Y'/'N' strings that all start at 'N', so a new load is
        /// unallocated, unloaded and uninvoiced until set.
        /// </summary>
        public string ALLOCATED { get; set; } = "N";
        public string LOADED { get; set; } = "N";
        public string OFFLOADED { get; set; } = "N";
        public string RECEIVED { get; set; } = "N";
        public DateTime? LOADEDDATE { get; set; }
        public DateTime? OFFLOADEDDATE { get; set; }
        /// <summary>
        /// The tonnage, rate, subtotal and total are stored separately, and nothing here multiplies
        /// CINVTONS by CINVRATE.
        /// </summary>
        public decimal CINVTONS { get; set; }
        public decimal CINVRATE { get; set; }
        public decimal CINVSUBT { get; set; }
        public decimal CINVTOTAL { get; set; }
        public decimal TOTALKILO { get; set; }
        /// <summary>
        /// kms is an int while kmstotal is a decimal, and the two are set independently.
        /// </summary>
        public int kms { get; set; }
        public decimal kmstotal { get; set; }
        public string REGNO { get; set; } = string.Empty;
        public string CONTROLLER { get; set; } = string.Empty;
        public string FLEETNO { get; set; } = string.Empty;
        public string COMPLETED { get; set; } = "N";
        public string DRIVER { get; set; } = string.Empty;
        public string TRAILERA { get; set; } = string.Empty;
        public string TRAILERB { get; set; } = string.Empty;
        public string SUBCODE { get; set; } = string.Empty;
        public string DEBCODE { get; set; } = string.Empty;
        public string CORDERNO { get; set; } = string.Empty;
        public string CANCEL { get; set; } = "N";
        public DateTime? LOADINGARRTIME { get; set; }
        public DateTime? LOADINGDEPTIME { get; set; }
        public DateTime? OFFLOADINGARRTIME { get; set; }
        public DateTime? OFFLOADINGDEPTIME { get; set; }
        public string CINVOICED { get; set; } = "N";
        public string MLREADY { get; set; } = "N";
        public int? VEHGROUP { get; set; }
        public string CLIENTLC { get; set; } = "N";
        /// <summary>
        /// LINKEDLOADCON is a string defaulting to empty, while LOADCONNO is an int.
        /// </summary>
        public string LINKEDLOADCON { get; set; } = string.Empty;
        /// <summary>
        /// The loading and offloading references are nullable ints with three numbered slots each,
        /// so unused slots stay null.
        /// </summary>
        public int? COMMODITIESNO { get; set; }
        public int? LOADCITYNO { get; set; }
        public int? LOADINGNO { get; set; }
        public int? LOADINGNO2 { get; set; }
        public int? LOADINGNO3 { get; set; }
        public int? OFFLOADCITYNO { get; set; }
        public int? OFFLOADINGNO { get; set; }
        public int? OFFLOADINGNO2 { get; set; }
        public int? OFFLOADINGNO3 { get; set; }
    }

    public class ReconciliationSummaryDto
    {
        public int TotalCount { get; set; }
        public int InvoicedCount { get; set; }
        /// <summary>
        /// TotalCount, InvoicedCount and UninvoicedCount are independent stored values, and nothing
        /// enforces that the last two sum to the first.
        /// </summary>
        public int UninvoicedCount { get; set; }
        public int PaidCount { get; set; }
        public int CreditNoteCount { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalGrossAmountExcl { get; set; }
        public decimal TotalVatAmount { get; set; }
        public decimal TotalGrossAmountIncl { get; set; }
        public decimal TotalInvoicedAmountExcl { get; set; }
        public decimal TotalInvoicedAmountIncl { get; set; }
        public decimal TotalCreditNotesExcl { get; set; }
        public decimal TotalCreditNotesVat { get; set; }
        public decimal TotalCreditNotesIncl { get; set; }
        public decimal TotalPaymentsSettled { get; set; }
        /// <summary>
        /// NetOutstandingBalance is assigned by the filler and is not derived from the totals
        /// above.
        /// </summary>
        public decimal NetOutstandingBalance { get; set; }
    }

    public class LinkedCreditNoteDto
    {
        public string CreditNoteNo { get; set; } = string.Empty;
        public DateTime? CreditNoteDate { get; set; }
        public string Reason { get; set; } = string.Empty;
        public int AutoNo { get; set; }
        /// <summary>
        /// A credit note carries split Excl, VAT and Incl amounts.
        /// </summary>
        public decimal AmountExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal AmountIncl { get; set; }
    }

    public class LinkedPaymentDto
    {
        public string PaymentNo { get; set; } = string.Empty;
        public DateTime? PaymentDate { get; set; }
        public string Reference { get; set; } = string.Empty;
        public int AutoNo { get; set; }
        /// <summary>
        /// A payment carries a single Amount, with no excl/VAT split like the one on credit notes.
        /// </summary>
        public decimal Amount { get; set; }
        public string PaymentType { get; set; } = string.Empty;
    }

    public class LoadReconciliationItemDto
    {
        public int LoadConNo { get; set; }
        public string EntityCode { get; set; } = string.Empty;
        public string EntityName { get; set; } = string.Empty;
        public DateTime? LoadDate { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string ContractName { get; set; } = string.Empty;
        public string CommodityName { get; set; } = string.Empty;
        public string RouteDescription { get; set; } = string.Empty;
        public decimal Tonnage { get; set; }
        public decimal Rate { get; set; }
        /// <summary>
        /// The load amounts are stored, not computed from Tonnage times Rate.
        /// </summary>
        public decimal LoadAmountExcl { get; set; }
        public decimal LoadVatAmount { get; set; }
        public decimal LoadAmountIncl { get; set; }
        
        public string InvoiceNo { get; set; } = string.Empty;
        public DateTime? InvoiceDate { get; set; }
        public decimal InvoiceAmountExcl { get; set; }
        public decimal InvoiceVatAmount { get; set; }
        public decimal InvoiceAmountIncl { get; set; }
        
        /// <summary>
        /// IsInvoiced is computed from InvoiceNo. Empty, null or whitespace all count as not
        /// invoiced, so the default empty string gives false, and "   " also gives false. It has no
        /// setter, so it always reflects InvoiceNo.
        /// </summary>
        public bool IsInvoiced => !string.IsNullOrWhiteSpace(InvoiceNo);
        
        public decimal TotalCreditNotesExcl { get; set; }
        public decimal TotalCreditNotesIncl { get; set; }
        
        public List<LinkedCreditNoteDto> CreditNotes { get; set; } = new();
        public List<LinkedPaymentDto> Payments { get; set; } = new();
        
        /// <summary>
        /// TotalPaymentsReceived is stored apart from the Payments list, so the two agree only if
        /// the filler sums the list into it.
        /// </summary>
        public decimal TotalPaymentsReceived { get; set; }
        public decimal RemainingBalance { get; set; }
        /// <summary>
        /// Status is a free string, and nothing here derives it from the balance or invoice state.
        /// </summary>
        public string Status { get; set; } = string.Empty;
    }

    public class DieselReconciliationItemDto
    {
        public int OrderNo { get; set; }
        public string EntityCode { get; set; } = string.Empty;
        public string EntityName { get; set; } = string.Empty;
        public DateTime? OrderDate { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string HorseRegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public int OdoReading { get; set; }
        /// <summary>
        /// Liters and PricePerLiter are stored beside the order amounts and are not multiplied
        /// here.
        /// </summary>
        public decimal Liters { get; set; }
        public decimal PricePerLiter { get; set; }
        public decimal OrderAmountExcl { get; set; }
        public decimal OrderVatAmount { get; set; }
        public decimal OrderAmountIncl { get; set; }
        
        public string InvoiceNo { get; set; } = string.Empty;
        public DateTime? InvoiceDate { get; set; }
        /// <summary>
        /// InvoicedLiters is kept apart from the ordered Liters, so the two can differ on the same
        /// order.
        /// </summary>
        public decimal InvoicedLiters { get; set; }
        public decimal InvoicedAmount { get; set; }
        
        /// <summary>
        /// IsInvoiced follows the same rule as on loads: it is true only when InvoiceNo has
        /// non-whitespace text.
        /// </summary>
        public bool IsInvoiced => !string.IsNullOrWhiteSpace(InvoiceNo);
        
        /// <summary>
        /// Diesel items keep a single credit-note total, where load items split it into Excl and
        /// Incl.
        /// </summary>
        public decimal TotalCreditNotes { get; set; }
        
        public List<LinkedCreditNoteDto> CreditNotes { get; set; } = new();
        public List<LinkedPaymentDto> Payments { get; set; } = new();
        
        public decimal TotalPayments { get; set; }
        /// <summary>
        /// RemainingBalance is stored, not computed from the order, credit note and payment totals.
        /// </summary>
        public decimal RemainingBalance { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    public class LoadsDieselReconciliationResponse
    {
        /// <summary>
        /// A response built without setting these reports as LOADS from the CLIENT perspective.
        /// </summary>
        public string Section { get; set; } = "LOADS";
        public string Perspective { get; set; } = "CLIENT";
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public ReconciliationSummaryDto Summary { get; set; } = new();
        /// <summary>
        /// Both item lists start empty, so a response can carry loads, diesel orders or neither
        /// without null lists.
        /// </summary>
        public List<LoadReconciliationItemDto> Loads { get; set; } = new();
        public List<DieselReconciliationItemDto> DieselOrders { get; set; } = new();
    }

    public class ReconciliationOptionItemDto
    {
        /// <summary>
        /// Code, Name and Type are plain strings, all empty by default.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }
}
