/*
 * Data shapes for toll transactions. TollTransaction is the full stored row, with separate client
 * (C-prefixed) and supplier (S-prefixed) invoice linkage. TollAllLookupsResponse bundles the
 * lookup lists a form needs. Create and update requests carry a narrower set of fields than the
 * row, and the two invoice requests carry the figures for one invoicing run. Status flags are
 * single-letter strings that default to "N" rather than bools.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    public class TollTransaction
    {
        /// <summary>
        /// Only UpdateTollTransactionRequest carries an OrderNo, so a create request never supplies
        /// one.
        /// </summary>
        public int OrderNo { get; set; }
        public string? RegNo { get; set; }
        public string? SubCode { get; set; }
        public string? SubContractorName { get; set; }
        public DateTime? TranDate { get; set; }
        /// <summary>
        /// The time exists both as a TimeSpan and as TranTimeString, while the request types carry
        /// only a string.
        /// </summary>
        public TimeSpan? TranTime { get; set; }
        public string? TranTimeString { get; set; }
        public string? CardNumber { get; set; }
        public string? CrNumber { get; set; }
        public DateTime? ProcessDate { get; set; }
        public string? BatchNo { get; set; }
        public string? Voucher { get; set; }
        public string? MerchantNo { get; set; }
        public string? MerchantName { get; set; }
        public string? TollLane { get; set; }
        public string? Class { get; set; }
        public string? ClassDescription { get; set; }
        /// <summary>
        /// The request types carry only the Total amounts, so the Trans amounts have no counterpart
        /// in either request.
        /// </summary>
        public decimal TotalIncl { get; set; }
        public decimal TotalExcl { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TransIncl { get; set; }
        public decimal TransExcl { get; set; }
        public decimal TransVat { get; set; }
        public string? CancelBy { get; set; }
        /// <summary>
        /// A fresh row reads as not invoiced, not cancelled, not client- or supplier-invoiced and
        /// not completed until these flags are set.
        /// </summary>
        public string Invoiced { get; set; } = "N";
        public string CancelOrder { get; set; } = "N";
        /// <summary>
        /// The C fields form the client invoice linkage and the S fields the supplier linkage,
        /// matching the groups in UpdateTollTransactionRequest.
        /// </summary>
        public string CInvoiced { get; set; } = "N";
        public string? CInvNo { get; set; }
        public DateTime? CInvDate { get; set; }
        public decimal? CInvTotalExcl { get; set; }
        public decimal? CInvVat { get; set; }
        public decimal? CInvTotalIncl { get; set; }
        /// <summary>
        /// CAmountDue and CVatPerc, like SAmountDue and SVatPerc below, have no field in
        /// UpdateTollTransactionRequest.
        /// </summary>
        public decimal? CAmountDue { get; set; }
        public int? CInvPeriod { get; set; }
        public string? CInvoicedBy { get; set; }
        public decimal? CVatPerc { get; set; }
        public string? CreCode { get; set; }

        public string SInvoiced { get; set; } = "N";
        public string? SInvNo { get; set; }
        public DateTime? SInvDate { get; set; }
        public decimal? SInvTotalExcl { get; set; }
        public decimal? SInvVat { get; set; }
        public decimal? SInvTotalIncl { get; set; }
        public decimal? SAmountDue { get; set; }
        public int? SInvPeriod { get; set; }
        public string? SInvoicedBy { get; set; }
        public decimal? SVatPerc { get; set; }
        public string? FleetNo { get; set; }
        public int? VehTypes { get; set; }
        public int? CostGroup { get; set; }
        public int? VehGroup { get; set; }
        public int? SiteCode { get; set; }

        public string Completed { get; set; } = "N";
    }

    /// <summary>
    /// Holds the status counts as independent fields beside TotalCount, plus sums of the Total
    /// amounts.
    /// </summary>
    public class TollTransactionSummary
    {
        public int TotalCount { get; set; }
        public int UninvoicedCount { get; set; }
        public int InvoicedCount { get; set; }
        public int CancelledCount { get; set; }
        public decimal TotalIncl { get; set; }
        public decimal TotalExcl { get; set; }
        public decimal TotalVat { get; set; }
    }

    public class TollMerchant
    {
        public string MerchantNo { get; set; } = string.Empty;
        public string MerchantName { get; set; } = string.Empty;
    }

    public class TollTruckLookup
    {
        public string RegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? CrNumber { get; set; }
        public string? CardNumber { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? SiteCode { get; set; }
        public int? Category { get; set; }
        public int? VehGroup { get; set; }
        public int? CostGroup { get; set; }
    }

    /// <summary>
    /// Also used for the Creditors list in TollAllLookupsResponse, so subcontractors and creditors
    /// share the same CrNumber/CrName pair.
    /// </summary>
    public class TollSubcontractorLookup
    {
        public string CrNumber { get; set; } = string.Empty;
        public string CrName { get; set; } = string.Empty;
    }

    /// <summary>
    /// A generic code/description pair reused for sites, vehicle groups, vehicle types and cost
    /// groups. Its int Code lines up with the int? SiteCode, VehGroup, VehTypes and CostGroup on
    /// TollTransaction.
    /// </summary>
    public class TollLookupItem
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every list starts empty, so a lookup with no entries is an empty list rather than null.
    /// </summary>
    public class TollAllLookupsResponse
    {
        public List<TollTruckLookup> Trucks { get; set; } = new();
        public List<TollSubcontractorLookup> Subs { get; set; } = new();
        public List<TollMerchant> Merchants { get; set; } = new();
        public List<TollLookupItem> Sites { get; set; } = new();
        public List<TollLookupItem> VehGroups { get; set; } = new();
        public List<TollLookupItem> VehTypes { get; set; } = new();
        public List<TollLookupItem> CostGroups { get; set; } = new();
        public List<TollSubcontractorLookup> Creditors { get; set; } = new();
        public List<int> Periods { get; set; } = new();
    }

    public class CreateTollTransactionRequest
    {
        public string? RegNo { get; set; }
        public string? FleetNo { get; set; }
        public string? SubCode { get; set; }
        public DateTime? TranDate { get; set; }

        /// <summary>
        /// Arrives as text, unlike TollTransaction.TranTime, which is a TimeSpan.
        /// </summary>
        public string? TranTime { get; set; }

        public string? CardNumber { get; set; }
        public string? CrNumber { get; set; }
        public DateTime? ProcessDate { get; set; }
        public string? BatchNo { get; set; }
        public string? Voucher { get; set; }
        public string? MerchantNo { get; set; }
        public string? MerchantName { get; set; }
        public string? TollLane { get; set; }
        public string? Class { get; set; }
        public string? ClassDescription { get; set; }
        public decimal TotalExcl { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TotalIncl { get; set; }
        public string? CancelBy { get; set; }
        /// <summary>
        /// Defaults to "N", so a request that omits it creates an uncancelled transaction.
        /// </summary>
        public string CancelOrder { get; set; } = "N";
        public int? VehTypes { get; set; }
        public int? CostGroup { get; set; }
        public int? VehGroup { get; set; }
        public int? SiteCode { get; set; }
    }

    /// <summary>
    /// Inherits every create field and adds the key plus invoice linkage. Its flags are nullable
    /// with no default, unlike TollTransaction's "N", so an omitted flag stays null.
    /// </summary>
    public class UpdateTollTransactionRequest : CreateTollTransactionRequest
    {
        public int OrderNo { get; set; }

        // Client Invoice Linkage
        public string? CInvoiced { get; set; }
        public string? CInvNo { get; set; }
        public DateTime? CInvDate { get; set; }
        public decimal? CInvTotalExcl { get; set; }
        public decimal? CInvVat { get; set; }
        public decimal? CInvTotalIncl { get; set; }
        public int? CInvPeriod { get; set; }
        public string? CInvoicedBy { get; set; }
        public string? CreCode { get; set; }

        // Supplier Invoice Linkage
        public string? SInvoiced { get; set; }
        public string? SInvNo { get; set; }
        public DateTime? SInvDate { get; set; }
        public decimal? SInvTotalExcl { get; set; }
        public decimal? SInvVat { get; set; }
        public decimal? SInvTotalIncl { get; set; }
        public int? SInvPeriod { get; set; }
        public string? SInvoicedBy { get; set; }
    }

    /// <summary>
    /// Period is a non-nullable int, so a request that omits it carries 0. The amounts and date are
    /// nullable.
    /// </summary>
    public class ClientInvoiceRequest
    {
        public int Period { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal? AmountExcl { get; set; }
        public decimal? Vat { get; set; }
        public decimal? TotalIncl { get; set; }
        public string? User { get; set; }
    }

    public class SupplierInvoiceRequest
    {
        /// <summary>
        /// The only field this request has beyond ClientInvoiceRequest.
        /// </summary>
        public string? CreditorCode { get; set; }
        public int Period { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal? AmountExcl { get; set; }
        public decimal? Vat { get; set; }
        public decimal? TotalIncl { get; set; }
        public string? User { get; set; }
    }
}
