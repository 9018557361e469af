/*
 * Creates quotation requests for a job card, one per distinct non-blank supplier code in the
 * posted payload. Every supplier gets its own header row carrying a snapshot of the supplier's
 * name and preferred flag, plus its own copy of every requested line. All inserts share one
 * connection and transaction, so either every request is stored or none is. An audit entry is
 * written only after the commit, and the new header ids are returned to the caller.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public partial class JobCardQuotationsController : ControllerBase
    {
        [HttpPost("request")]
        public async Task<IActionResult> RequestQuotations([FromBody] RequestQuotationsPayload request)
        {
            // Rejects the payload before any database work if the job card number is zero or
            // negative or the supplier list is null or empty. A list holding only blank codes
            // passes this check and then creates nothing.
            if (request == null || request.JobCardNo <= 0 || request.SupplierCodes == null || request.SupplierCodes.Count == 0)
            {
                return BadRequest(new { message = "Job Card number and at least one supplier are required." });
            }

            // Capture current user
            string user = ResolveUser(request.UserCode);

            // The supplier lookups run on this same connection and transaction as the inserts, so
            // they read within the unit of work that is later committed or rolled back.
            using var conn = _dbConnectionFactory.CreateConnection();
            conn.Open();
            using var tx = conn.BeginTransaction();

            try
            {
                // Holds the header ids in the order their suppliers were processed, for both the
                // audit text and the response.
                var createdIds = new List<int>();

                // Blank codes are skipped and exact duplicates collapse, but the comparison runs
                // on the untrimmed strings, before the trim below.
                foreach (var code in request.SupplierCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
                {
                    var trimmedCode = code.Trim();

                    // 1. Fetch supplier info & current preferred flag (snapshot)
                    var supplierRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT CRNUMBER, CRNAME, COALESCE(is_preferred, 0) AS IsPreferred FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1",
                        new { Code = trimmedCode }, transaction: tx);

                    // An unknown supplier is not an error: its code stands in for the name and it
                    // is recorded as not preferred.
                    string supplierName = supplierRow?.CRNAME ?? trimmedCode;
                    int isPreferred = supplierRow != null ? Convert.ToInt32(supplierRow.IsPreferred ?? 0) : 0;

                    // 2. Create header row in jobcard_quotations
                    var qId = await conn.ExecuteScalarAsync<int>(
                        @"
                        INSERT INTO jobcard_quotations (
                            jobcard_no, supplier_code, supplier_name, is_preferred_snapshot,
                            status, notes, requested_by, requested_at
                        ) VALUES (
                            @JobCardNo, @SupplierCode, @SupplierName, @IsPreferred,
                            'REQUESTED', @Notes, @RequestedBy, NOW()
                        );
                        SELECT LAST_INSERT_ID();",
                        new
                        {
                            request.JobCardNo,
                            SupplierCode = trimmedCode,
                            SupplierName = supplierName,
                            IsPreferred = isPreferred,
                            Notes = request.Notes ?? "",
                            RequestedBy = user
                        }, transaction: tx);

                    // 3. Save lines (if any)
                    if (request.Lines != null && request.Lines.Count > 0)
                    {
                        foreach (var line in request.Lines)
                        {
                            // Amounts are computed here rather than taken from the client. For
                            // example, Qty 3 at 12.50 gives 37.50; at 15 percent VAT that is
                            // 5.625, which Math.Round's default to-even mode makes 5.62, giving
                            // 43.12 inclusive.
                            var lineExcl = Math.Round(line.Qty * line.UnitPrice, 2);
                            // A missing VAT flag counts as "Y", so only an explicit other value
                            // zeroes the VAT.
                            var lineVat = (line.VatItem ?? "Y") == "Y" 
                                ? Math.Round(lineExcl * (line.VatPerc / 100m), 2) 
                                : 0;
                            var lineIncl = lineExcl + lineVat;

                            // The same request lines are inserted again for every supplier, tied
                            // to that supplier's new header id.
                            await conn.ExecuteAsync(
                                @"
                                INSERT INTO jobcard_quotation_lines (
                                    quotation_id, stock_item, stock_code, description, qty, unit_price,
                                    vat_item, vat_perc, line_excl, line_vat, line_incl, cost_description
                                ) VALUES (
                                    @QuotationId, @StockItem, @StockCode, @Description, @Qty, @UnitPrice,
                                    @VatItem, @VatPerc, @LineExcl, @LineVat, @LineIncl, @CostDescription
                                );",
                                new
                                {
                                    QuotationId = qId,
                                    StockItem = line.StockItem ?? "N",
                                    StockCode = line.StockCode ?? "",
                                    Description = line.Description ?? "",
                                    line.Qty,
                                    line.UnitPrice,
                                    VatItem = line.VatItem ?? "Y",
                                    line.VatPerc,
                                    LineExcl = lineExcl,
                                    LineVat = lineVat,
                                    LineIncl = lineIncl,
                                    CostDescription = line.CostDescription ?? ""
                                }, transaction: tx);
                        }
                    }

                    // Added only after the header and all of its lines have been inserted.
                    createdIds.Add(qId);
                }

                // Nothing is visible to other connections until this commit, so a failure for any
                // supplier discards the headers already inserted for earlier ones.
                tx.Commit();

                // Audit log (after commit)
                await _auditService.LogAsync(
                    "JobCardQuotation",
                    request.JobCardNo.ToString(),
                    "REQUEST_RFQ",
                    HttpContext,
                    null,
                    null,
                    $"Requested {createdIds.Count} quotation(s) for Job Card #{request.JobCardNo}");

                // The count in the message equals the number of ids returned, which can be zero
                // when every code was blank.
                return Ok(new
                {
                    message = $"Created {createdIds.Count} quotation request(s) for Job Card #{request.JobCardNo}.",
                    quotationIds = createdIds
                });
            }
            catch (Exception ex)
            {
                // Undoes every insert made in this request; the exception's message is then
                // returned to the client in the 500 body.
                tx.Rollback();
                return StatusCode(500, new { message = $"Failed to create quotation requests: {ex.Message}" });
            }
        }
    }
}
