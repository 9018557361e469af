/*
 * Result shapes for AI document extraction: a general result with document metadata, times, masses
 * and subcontractor invoice figures, a diesel slip result, and a supplier invoice result that
 * holds a list of lines. Extracted fields are mostly nullable, so a value that was not found stays
 * null and is not confused with zero. Confidence and token counts are non-nullable. Each of the
 * three results pairs ErrorMessage with a Success flag that starts false, and sets PageCount to 1
 * by default.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Success starts false, so a result returned without setting it reads as a failure.
    /// </summary>
    public class GeminiExtractionResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }

        // Extracted Metadata
        public string? DocumentType { get; set; } 
        public string? TicketNo { get; set; }
        public string? PodNo { get; set; }
        public string? DocketNo { get; set; }

        // Times
        public DateTime? Loadingst { get; set; }
        public DateTime? Loadinget { get; set; }
        public DateTime? Offloadingst { get; set; }
        public DateTime? Offloadinget { get; set; }

        // Masses
        public decimal? LoadGrossMass { get; set; }
        public decimal? LoadTareMass { get; set; }
        public decimal? LoadNetMass { get; set; }
        public decimal? OffGrossMass { get; set; }
        public decimal? OffTareMass { get; set; }
        public decimal? OffNetMass { get; set; }
        /// <summary>
        /// CalculatedInvoiceMass sits beside both net masses but is not computed here from either
        /// of them.
        /// </summary>
        public decimal? CalculatedInvoiceMass { get; set; }

        // Invoice Data
        public string? SubInvoiceNo { get; set; }
        public DateTime? SubInvoiceDate { get; set; }
        public decimal? SubInvoiceRate { get; set; }
        public decimal? SubInvoiceTons { get; set; }
        public decimal? SubInvoiceSubtotal { get; set; }
        public decimal? SubInvoiceVat { get; set; }
        public decimal? SubInvoiceTotal { get; set; }

        // Confidence/Audit
        public decimal ConfidenceScore { get; set; }
        public string? RawJson { get; set; }
        /// <summary>
        /// TokenCount is not derived from PromptTokens and OutputAndThinkingTokens here. For
        /// example, 1200 prompt and 300 output tokens give 1500 only if whatever fills the object
        /// sums them.
        /// </summary>
        public int TokenCount { get; set; }
        public int PromptTokens { get; set; }
        public int OutputAndThinkingTokens { get; set; }
        public string? ModelUsed { get; set; }
        public bool UsedGeminiAi { get; set; }
        /// <summary>
        /// PageCount starts at 1 rather than 0, so a single-page document needs no explicit value.
        /// </summary>
        public int PageCount { get; set; } = 1;
    }

    public class GeminiDieselSlipResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public decimal? Litres { get; set; }
        public int? Odometer { get; set; }
        public string? DocketNo { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? TotalCost { get; set; }
        public string? DepotName { get; set; }
        public decimal ConfidenceScore { get; set; }
        public int TokenCount { get; set; }
        public int PromptTokens { get; set; }
        public int OutputAndThinkingTokens { get; set; }
        public string? ModelUsed { get; set; }
        public bool UsedGeminiAi { get; set; }
        public int PageCount { get; set; } = 1;
    }

    /// <summary>
    /// Defaults make an unfilled line one unit at zero price with 15 percent VAT, PART category and
    /// EXCL price basis. LineExcl, LineVat and LineIncl are not computed here, so Qty 2 at
    /// UnitPrice 100 leaves LineExcl at 0 until something sets it.
    /// </summary>
    public class GeminiSupplierInvoiceLineDto
    {
        public string Description { get; set; } = string.Empty;
        public decimal Qty { get; set; } = 1;
        public decimal UnitPrice { get; set; } = 0;
        public decimal DiscountAmount { get; set; } = 0;
        public decimal DiscountPerc { get; set; } = 0;
        public decimal LineExcl { get; set; } = 0;
        public decimal VatPerc { get; set; } = 15;
        public decimal LineVat { get; set; } = 0;
        public decimal LineIncl { get; set; } = 0;
        public string Category { get; set; } = "PART";
        public string? ItemRefNo { get; set; }
        public string? VehicleRegNo { get; set; }
        /// <summary>
        /// PriceBasis defaults to EXCL, the same as LinesPriceBasis on the invoice result, but
        /// nothing keeps the two in step.
        /// </summary>
        public string PriceBasis { get; set; } = "EXCL";
    }

    public class GeminiSupplierInvoiceResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }

        // Extracted Metadata
        public string? SupplierName { get; set; }
        public string? SupplierVatNo { get; set; }
        public string? SupplierRegNo { get; set; }
        public string? InvoiceNo { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string? OrderNo { get; set; }
        /// <summary>
        /// JobCardNo is an int while OrderNo is a string, so an order number containing letters can
        /// be held here but a non-numeric job card number cannot.
        /// </summary>
        public int? JobCardNo { get; set; }
        public string? DocketNo { get; set; }
        public string? VehicleRegNo { get; set; }
        public string? TrailerRegNo { get; set; }

        // Financials
        public decimal? SubtotalExcl { get; set; }
        public decimal? VatAmount { get; set; }
        public decimal? TotalIncl { get; set; }
        /// <summary>
        /// VatPerc here is nullable with no default, unlike the 15 on each line, so an
        /// invoice-level rate that was not found stays null.
        /// </summary>
        public decimal? VatPerc { get; set; }

        // Confidence & AI Metadata
        public decimal ConfidenceScore { get; set; }
        public int TokenCount { get; set; }
        public int PromptTokens { get; set; }
        public int OutputAndThinkingTokens { get; set; }
        public string? ModelUsed { get; set; }
        public bool UsedGeminiAi { get; set; }
        public string? RawJson { get; set; }
        public string LinesPriceBasis { get; set; } = "EXCL";
        public int PageCount { get; set; } = 1;
        /// <summary>
        /// Lines starts as an empty list, so a header-only result can be returned and iterated
        /// without a null check.
        /// </summary>
        public List<GeminiSupplierInvoiceLineDto> Lines { get; set; } = new();
    }
}
