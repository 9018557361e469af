/*
 * Returns every quotation for one job card, with each quote's purchase lines nested under it. A
 * first query reads the quotes, joined to supplier data for a display name and preferred flag, and
 * to the linked purchase order for its approval value. A second query, on the same connection,
 * reads all lines for those quote ids in one round trip. The lines are grouped in memory by quote
 * id, and each quote is projected into the response shape with its group attached.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class JobCardQuotationsController : ControllerBase
{
    /// <summary>
    /// The int route constraint keeps non-numeric segments from matching this action. A job card
    /// with no quotes gets 200 with an empty array.
    /// </summary>
    [HttpGet("jobcard/{jobCardNo:int}")]
    public async Task<IActionResult> GetForJobCard(int jobCardNo)
    {
        // Both queries share this connection, which is disposed when the method returns; the
        // grouped lines are fully built before then.
        using var conn = _dbConnectionFactory.CreateConnection();

        // 1) Quotes (with supplier preference and linked-order status)
        var quotes = (await conn.QueryAsync(@"
                SELECT
                    q.id AS Id,
                    q.jobcard_no AS JobCardNo,
                    q.supplier_code AS SupplierCode,
                    COALESCE(s.CRNAME, q.supplier_name, q.supplier_code) AS SupplierName,
                    COALESCE(s.is_preferred, q.is_preferred_snapshot, 0) AS IsPreferred,
                    COALESCE(s.preferred_notes, '') AS PreferredNotes,
                    q.quote_number AS QuoteNumber,
                    q.quote_date AS QuoteDate,
                    q.valid_until AS ValidUntil,
                    q.total_excl AS TotalExcl,
                    q.total_vat AS TotalVat,
                    q.total_incl AS TotalIncl,
                    q.status AS Status,
                    q.notes AS Notes,
                    q.document_name AS DocumentName,
                    q.document_path AS DocumentPath,
                    q.requested_by AS RequestedBy,
                    q.requested_at AS RequestedAt,
                    q.uploaded_by AS UploadedBy,
                    q.uploaded_at AS UploadedAt,
                    q.approved_by AS ApprovedBy,
                    q.approved_at AS ApprovedAt,
                    q.reject_reason AS RejectReason,
                    q.linked_order_no AS LinkedOrderNo,
                    p.approved AS LinkedOrderApproved
                FROM jobcard_quotations q
                LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(q.supplier_code)
                LEFT JOIN purchorder p ON p.ORDERNO = q.linked_order_no
                WHERE q.jobcard_no = @JobCardNo
                ORDER BY IsPreferred DESC, q.id DESC;",
        new { JobCardNo = jobCardNo })).ToList();

        // Quotes arrive with preferred suppliers first, then by descending id, and the projection
        // keeps that order.
        var ids = quotes.Select(q => (int)q.Id).ToList();

        // 2) Lines grouped by quote id — only if there are any quotes
        var linesByQuote = new Dictionary<int, List<dynamic>>();
        // Without quotes there is nothing to look up, so the second query is skipped and every
        // quote gets an empty list.
        if (ids.Count > 0)
        {
            // Dapper expands the Ids list into the IN clause. Ordering by id ascending keeps each
            // quote's lines in id order, because the loop below appends them in sequence.
            var lines = await conn.QueryAsync(@"
                    SELECT
                        id AS Id,
                        quotation_id AS QuotationId,
                        stock_item AS StockItem,
                        stock_code AS StockCode,
                        description AS Description,
                        qty AS Qty,
                        unit_price AS UnitPrice,
                        vat_item AS VatItem,
                        vat_perc AS VatPerc,
                        line_excl AS LineExcl,
                        line_vat AS LineVat,
                        line_incl AS LineIncl,
                        cost_description AS CostDescription
                    FROM jobcard_quotation_lines
                    WHERE quotation_id IN @Ids
                    ORDER BY id ASC;",
                    new { Ids = ids });

            foreach (var l in lines)
            {
                // Lines are bucketed by their parent quote; for example, lines whose QuotationId
                // values are 7, 9, 7 give 7 → [first, third] and 9 → [second].
                var qid = (int)l.QuotationId;
                if (!linesByQuote.ContainsKey(qid))
                    linesByQuote[qid] = new List<dynamic>();
                linesByQuote[qid].Add(l);
            }
        }

        // 3) Stitch lines onto quotes
        var result = quotes.Select(q => new
        {
            Id = (int)q.Id,
            JobCardNo = (int)q.JobCardNo,
            SupplierCode = (string)q.SupplierCode,
            SupplierName = (string)q.SupplierName,
            IsPreferred = Convert.ToInt32(q.IsPreferred ?? 0) == 1,
            PreferredNotes = (string)(q.PreferredNotes ?? ""),
            QuoteNumber = (string)q.QuoteNumber,
            QuoteDate = q.QuoteDate,
            ValidUntil = q.ValidUntil,
            TotalExcl = Convert.ToDecimal(q.TotalExcl ?? 0),
            TotalVat = Convert.ToDecimal(q.TotalVat ?? 0),
            TotalIncl = Convert.ToDecimal(q.TotalIncl ?? 0),
            Status = (string)q.Status,
            Notes = (string)q.Notes,
            DocumentPath = !string.IsNullOrWhiteSpace((string)q.DocumentPath),
            DocumentName = (string)q.DocumentName,
            RequestedBy = (string)q.RequestedBy,
            RequestedAt = q.RequestedAt,
            UploadedBy = (string)q.UploadedBy,
            UploadedAt = q.UploadedAt,
            ApprovedBy = (string)q.ApprovedBy,
            ApprovedAt = q.ApprovedAt,
            RejectReason = (string)q.RejectReason,
            LinkedOrderNo = (int?)q.LinkedOrderNo,
            LinkedOrderApproved = (string)q.LinkedOrderApproved,
            Lines = linesByQuote.TryGetValue((int)q.Id, out var ls) ? ls : new List<dynamic>()
        });

        // The projection turns IsPreferred into true only when the value converts to 1. Null
        // totals become 0. DocumentPath is sent as a flag telling whether a non-blank path exists,
        // not as the path itself.
        return Ok(result);
    }
}
