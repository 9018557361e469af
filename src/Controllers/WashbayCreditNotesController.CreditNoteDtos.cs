/*
 * Declares the data shapes nested in the washbay credit-note controller: a processing request that
 * carries header fields plus a list of credit-note lines, and a GL account item. They hold only
 * properties and defaults, with no validation or arithmetic of their own.
 */
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbayCreditNotesController : ControllerBase
{
    // ── Request DTOs ──────────────────────────────────────────────────────────

    public class CreditNoteLineDto
    {
        public int AutoNo             { get; set; }
        public string TranNo          { get; set; } = string.Empty;
        public int? LoadDieselOrder   { get; set; }
        /// <summary>
        /// Defaults to one unit when the caller leaves Qty out.
        /// </summary>
        public decimal Qty            { get; set; } = 1;
        public int TranPeriod         { get; set; }
        public decimal UnitPrice      { get; set; }
        /// <summary>
        /// Falls back to 15.00 when the request omits it.
        /// </summary>
        public decimal VatPerc        { get; set; } = 15.00m;
        public decimal CnAmount       { get; set; }
        public decimal Subtotal       { get; set; }
        public decimal VatAmount      { get; set; }
    }

    public class ProcessCreditNoteRequest
    {
        public int SelectionType                  { get; set; }
        public string Account                     { get; set; } = string.Empty;
        /// <summary>
        /// DateTime.Today is read when the object is constructed, so an omitted date becomes the
        /// server's local date at midnight.
        /// </summary>
        public DateTime TranDate                  { get; set; } = DateTime.Today;
        public int TranPeriod                     { get; set; }
        public string Reason1                     { get; set; } = string.Empty;
        public string? Reason2                    { get; set; }
        public string? GlCode                     { get; set; }
        public string? SupplierCreditNoteNo       { get; set; }
        /// <summary>
        /// Starts as an empty list, so a request built without lines yields zero lines rather than
        /// null.
        /// </summary>
        public List<CreditNoteLineDto> Lines      { get; set; } = new();
    }

    public class GlAccountItemDto
    {
        public string GlCode { get; set; } = string.Empty;
        public string GlDesc { get; set; } = string.Empty;
        public string? Suspended { get; set; }
    }
}
