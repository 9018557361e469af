/*
 * Declares the nested data shapes that the transport invoicing controller works with:
 * consolidated, multi-line, credit-note and debit-note requests, item lines, document e-mail
 * options and a contact row. They hold only properties, each with a default value. A property left
 * unset keeps that default, such as 15.00 for VAT percentages, 1 for quantity and an empty list
 * for collections. SubcontractorInvoiceRequest is partial, so these two members join the rest of
 * its declaration.
 */
using System.Data.Common;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TransportInvoicingController : ControllerBase
{
    public partial class SubcontractorInvoiceRequest
    {
        public string SupplierInvoiceNo { get; set; } = string.Empty;
        /// <summary>
        /// This defaults to 15.00 when no value is given. On MultiLineInvoiceRequest the supplier
        /// VAT percentage is nullable instead, so an absent value there stays null.
        /// </summary>
        public decimal SupplierVatPerc { get; set; } = 15.00m;
    }

    public class ConsolidatedInvoiceRequest
    {
        /// <summary>
        /// Starts as an empty list, so an unset value reads as zero entries rather than null.
        /// </summary>
        public List<int> LoadconNos { get; set; } = new();
        public string DebCode { get; set; } = string.Empty;
        public DateTime? InvoiceDate { get; set; }
        public string? OrderNo { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Nullable, so an omitted discount can be told apart from an explicit zero.
        /// </summary>
        public decimal? DiscountAmount { get; set; }
        public bool WithoutVat { get; set; }
        public int? TemplateId { get; set; }
        public string? CustomInvoiceNo { get; set; }
    }

    public class MultiLineInvoiceItemDto
    {
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Quantity defaults to 1 and VAT percentage to 15.00 when a line omits them.
        /// </summary>
        public decimal Qty { get; set; } = 1m;
        public decimal VatPerc { get; set; } = 15.00m;

        /// <summary>
        /// Rate and the three amounts have no initialiser and default to 0. Nothing in this class
        /// derives them from Qty or VatPerc.
        /// </summary>
        public decimal Rate { get; set; }
        public decimal AmountExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal AmountIncl { get; set; }
    }

    public class MultiLineInvoiceRequest
    {
        public int LoadconNo { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public string? OrderNo { get; set; }
        public string? InvoiceMemo { get; set; }
        public int? TemplateId { get; set; }
        public string? CustomInvoiceNo { get; set; }

        // Subcontractor supplier data
        public string? SupplierInvoiceNo { get; set; }
        public DateTime? SupplierInvoiceDate { get; set; }
        public decimal? SupplierRate { get; set; }
        public decimal? SupplierTons { get; set; }
        public decimal? SupplierSubtotal { get; set; }
        public decimal? SupplierVatPerc { get; set; }
        public decimal? SupplierVat { get; set; }
        public decimal? SupplierTotal { get; set; }

        /// <summary>
        /// Line items start as an empty list rather than null.
        /// </summary>
        public List<MultiLineInvoiceItemDto> Lines { get; set; } = new();
    }

    public class CreditNoteRequest
    {
        public string InvoiceNo { get; set; } = string.Empty;
        public string DebCode { get; set; } = string.Empty;
        public DateTime? CreditDate { get; set; }
        public string Reason { get; set; } = "Credit Adjustment";
        /// <summary>
        /// CreditType defaults to "FULL". The nullable amounts, target loadcon and lists below stay
        /// null when not supplied.
        /// </summary>
        public string CreditType { get; set; } = "FULL";
        public decimal? CreditAmountExcl { get; set; }
        public decimal? CreditVat { get; set; }
        public decimal? CreditTotal { get; set; }
        public int? TargetLoadconNo { get; set; }
        public List<int>? AffectedLoadconNos { get; set; }
        public List<MultiLineInvoiceItemDto>? CreditLines { get; set; }
    }

    public class DebitNoteRequest
    {
        public string InvoiceNo { get; set; } = string.Empty;
        public string DebCode { get; set; } = string.Empty;
        public DateTime? DebitDate { get; set; }
        public string Reason { get; set; } = "Supplementary Debit";
        public List<MultiLineInvoiceItemDto> DebitLines { get; set; } = new();
    }

    public class EmailTransportDocumentRequest
    {
        public string? To { get; set; }
        public string? Cc { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
        /// <summary>
        /// Defaults to true, unlike the other bool properties here, which default to false.
        /// </summary>
        public bool SendCopyToSender { get; set; } = true;
        public int? TemplateId { get; set; }
    }

    /// <summary>
    /// Private, so only code inside the controller can use this row shape.
    /// </summary>
    private class DocEmailContactItem
    {
        public int Id { get; set; }
        public string DebCode { get; set; } = string.Empty;
        public string? ContactName { get; set; }
        public string Email { get; set; } = string.Empty;
        public string RoleLabel { get; set; } = "Invoices";
        public string RecipientType { get; set; } = "TO";
        /// <summary>
        /// The default-invoice flag is held as text, defaulting to "Y", rather than as a bool.
        /// </summary>
        public string IsDefaultInvoice { get; set; } = "Y";
    }
}
