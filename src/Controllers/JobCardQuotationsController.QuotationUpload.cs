/*
 * Records a supplier quotation against a job card from a multipart form post. It checks the
 * required fields, saves any attached document to disk, and parses and reprices JSON line items.
 * It then inserts or updates the quotation header and replaces its lines inside one database
 * transaction, and writes an audit entry once that work is committed. The resulting status comes
 * from the caller's submit flag combined with a company-wide approval setting read inside the
 * transaction. The file is written before the connection opens, and the catch block only rolls
 * back the database work.
 */
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardQuotationsController : ControllerBase
    {
        // ── QUOTATION FILE UPLOAD ───────────────────────────────────────────────

        [HttpPost("upload")]
        public async Task<IActionResult> UploadQuotation(
            [FromForm] int jobCardNo,
            [FromForm] int? quotationId,
            [FromForm] string supplierCode,
            [FromForm] string quoteNumber,
            [FromForm] DateTime? quoteDate,
            [FromForm] DateTime? validUntil,
            [FromForm] decimal totalExcl,
            [FromForm] decimal totalVat,
            [FromForm] decimal totalIncl,
            [FromForm] string? notes,
            [FromForm] string? linesJson,
            [FromForm] bool submitForApproval = true,
            [FromForm] string? userCode = null,
            [FromForm] IFormFile? file = null)
        {
            // A job card number of zero or below, or a blank or whitespace supplier code, is
            // rejected with 400 before any file or database work happens.
            if (jobCardNo <= 0 || string.IsNullOrWhiteSpace(supplierCode))
            {
                return BadRequest(new { message = "Job Card number and Supplier are required." });
            }

            // 1. Save quote file if attached
            string? savedDocName = null;
            // These three stay null when no file is attached, and the UPDATE's COALESCE then keeps
            // the row's existing document columns.
            string? savedDocPath = null;
            string? savedMime = null;

            // A zero-length upload is treated the same as no file.
            if (file != null && file.Length > 0)
            {
                // The cap is 15,728,640 bytes; a file of exactly that size passes and one byte
                // more is rejected.
                if (file.Length > 15 * 1024 * 1024) // 15 MB cap for quote documents
                {
                    return BadRequest(new { message = "Quotation file exceeds 15 MB limit." });
                }

                // GetExtension keeps the leading dot, so "scan.PDF" gives ".PDF"; a null file name
                // becomes an empty string, giving an empty extension and a rejection.
                var ext = System.IO.Path.GetExtension(file.FileName ?? string.Empty);
                if (string.IsNullOrWhiteSpace(ext) || !AllowedQuoteExtensions.Contains(ext))
                {
                    return BadRequest(new { message = "Unsupported file format. Accepted: PDF, JPG, JPEG, PNG, WEBP." });
                }

                var rootDir = GetQuotationsRootDir(jobCardNo);
                // The client's name is replaced by a GUID in "N" format (32 hex digits, no
                // hyphens), so uploads for the same job card do not overwrite each other; job card
                // 42 with ".PDF" gives "JC42_Quote_<32 hex>.pdf".
                var uniqueName = $"JC{jobCardNo}_Quote_{Guid.NewGuid():N}{ext.ToLowerInvariant()}";
                var absolutePath = System.IO.Path.Combine(rootDir, uniqueName);

                // FileMode.Create overwrites an existing file, and the using block closes the
                // stream before the path is recorded.
                using (var fs = new System.IO.FileStream(absolutePath, System.IO.FileMode.Create))
                {
                    await file.CopyToAsync(fs);
                }

                // The client's original file name is kept for display, while the disk name is the
                // generated one.
                savedDocName = file.FileName;
                // Only a path relative to the quotations root is stored, e.g.
                // "42/JC42_Quote_….pdf" on Unix, built with the platform separator.
                savedDocPath = System.IO.Path.Combine(jobCardNo.ToString(), uniqueName);
                savedMime = GetMimeType(ext);
            }

            // 2. Parse & recalculate lines if JSON present
            var parsedLines = new List<QuotationLineDto>();
            if (!string.IsNullOrWhiteSpace(linesJson))
            {
                try
                {
                    // Case-insensitive matching lets "qty" and "Qty" both bind; a JSON literal
                    // null yields an empty list instead of null.
                    parsedLines = System.Text.Json.JsonSerializer.Deserialize<List<QuotationLineDto>>(linesJson, 
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<QuotationLineDto>();
                }
                catch
                {
                    // Any deserialization exception becomes a 400; an attached file has already
                    // been written by this point.
                    return BadRequest(new { message = "Invalid quotation lines JSON." });
                }
            }

            // Each line's excl amount and VAT are rounded separately and then summed. Math.Round
            // uses banker's rounding, so Qty 3 × 10.335 = 31.005 rounds to 31.00, and 15% VAT on
            // that is 4.65.
            if (parsedLines.Count > 0)
            {
                decimal excl = 0;
                decimal vat = 0;
                foreach (var l in parsedLines)
                {
                    var le = Math.Round(l.Qty * l.UnitPrice, 2);
                    // A null VatItem counts as "Y"; the comparison is ordinal, so any other value,
                    // including lowercase "y", gets zero VAT.
                    var lv = (l.VatItem ?? "Y") == "Y" ? Math.Round(le * (l.VatPerc / 100m), 2) : 0m;
                    excl += le;
                    vat += lv;
                }
                
                // Client-supplied totals win whenever totalIncl is positive; the line sums replace
                // them only when totalIncl is zero or negative.
                if (totalIncl <= 0)
                {
                    totalExcl = excl;
                    totalVat = vat;
                    totalIncl = excl + vat;
                }
            }
            else if (totalIncl > 0 && totalExcl == 0 && totalVat == 0)
            {
                // With no lines and only an inclusive total, a 15% VAT is backed out: 115.00 gives
                // 100.00 excl and 15.00 VAT, with VAT taken as the remainder so the two add back
                // exactly.
                totalExcl = Math.Round(totalIncl / 1.15m, 2);
                totalVat = Math.Round(totalIncl - totalExcl, 2);
            }

            // This value fills uploaded_by, plus requested_by and approved_by where those columns
            // are set.
            var user = ResolveUser(userCode);

            using var conn = _dbConnectionFactory.CreateConnection();
            conn.Open();
            // Every statement below passes this transaction, so the header, line deletes and line
            // inserts commit or roll back together.
            using var tx = conn.BeginTransaction();

            try
            {
                // 3. Check COMPANYINFO Maintenance approval policy flag
                var compFlag = await conn.ExecuteScalarAsync<string?>(
                    "SELECT COALESCE(maint_quote_approval_enabled, 'Y') FROM companyinfo LIMIT 1", 
                    transaction: tx) ?? "Y";
                
                // A missing companyinfo row or a null column falls back to "Y", so approval is on
                // by default; trimming and case-insensitive matching make " y " count too.
                // Submitting with the policy on gives PENDING_APPROVAL, submitting with it off
                // gives APPROVED at once, and not submitting gives UPLOADED either way.
                bool approvalPolicyOn = compFlag.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);

                // Determine resulting quote status
                string status = submitForApproval 
                    ? (approvalPolicyOn ? "PENDING_APPROVAL" : "APPROVED")
                    : "UPLOADED";

                // 4. Query preferred flag & contractor name snapshot
                var contractor = await conn.QueryFirstOrDefaultAsync(
                    "SELECT CRNUMBER, CRNAME, COALESCE(is_preferred, 0) AS IsPreferred FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1",
                    new { Code = supplierCode.Trim() },
                    transaction: tx);

                // The lookup trims both sides of the code; an unknown supplier falls back to the
                // trimmed code as its name and to 0 for preferred.
                var supplierName = (string?)contractor?.CRNAME ?? supplierCode.Trim();
                // Convert.ToInt32 accepts whatever numeric or boolean type the driver returns for
                // the dynamic column.
                var isPreferred = Convert.ToInt32(contractor?.IsPreferred ?? 0);

                int qId;

                // 5. Insert or Update quotation row
                if (quotationId.HasValue && quotationId.Value > 0)
                {
                    // jobCardNo is not written on this path, so the row keeps its existing job
                    // card. approved_by and approved_at change only when the new status is
                    // APPROVED, and a null notes value keeps the old notes.
                    qId = quotationId.Value;
                    await conn.ExecuteAsync(@"
                        UPDATE jobcard_quotations
                        SET supplier_code = @SupplierCode,
                            supplier_name = @SupplierName,
                            is_preferred_snapshot = @IsPreferred,
                            quote_number = @QuoteNumber,
                            quote_date = @QuoteDate,
                            valid_until = @ValidUntil,
                            total_excl = @TotalExcl,
                            total_vat = @TotalVat,
                            total_incl = @TotalIncl,
                            status = @Status,
                            notes = COALESCE(@Notes, notes),
                            document_name = COALESCE(@DocName, document_name),
                            document_path = COALESCE(@DocPath, document_path),
                            document_mime = COALESCE(@DocMime, document_mime),
                            uploaded_by = @UploadedBy,
                            uploaded_at = NOW(),
                            approved_by = CASE WHEN @Status = 'APPROVED' THEN @UploadedBy ELSE approved_by END,
                            approved_at = CASE WHEN @Status = 'APPROVED' THEN NOW() ELSE approved_at END
                        WHERE id = @Id;",
                        new
                        {
                            Id = qId,
                            SupplierCode = supplierCode.Trim(),
                            SupplierName = supplierName,
                            IsPreferred = isPreferred,
                            QuoteNumber = quoteNumber ?? "",
                            QuoteDate = quoteDate,
                            ValidUntil = validUntil,
                            TotalExcl = totalExcl,
                            TotalVat = totalVat,
                            TotalIncl = totalIncl,
                            Status = status,
                            Notes = notes,
                            DocName = savedDocName,
                            DocPath = savedDocPath,
                            DocMime = savedMime,
                            UploadedBy = user
                        },
                        transaction: tx);

                    // Clear existing lines
                    if (parsedLines.Count > 0)
                    {
                        // Lines are replaced only when new ones were sent; with an empty list the
                        // existing lines stay and the loop below inserts nothing.
                        await conn.ExecuteAsync("DELETE FROM jobcard_quotation_lines WHERE quotation_id = @Id", new { Id = qId }, transaction: tx);
                    }
                }
                else
                {
                    // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                    // connection, so the scalar is the new row's id. Unlike the update path, null
                    // notes are stored as an empty string.
                    qId = await conn.ExecuteScalarAsync<int>(@"
                        INSERT INTO jobcard_quotations (
                            jobcard_no, supplier_code, supplier_name, is_preferred_snapshot,
                            quote_number, quote_date, valid_until,
                            total_excl, total_vat, total_incl, status, notes,
                            document_name, document_path, document_mime,
                            requested_by, requested_at, uploaded_by, uploaded_at,
                            approved_by, approved_at
                        ) VALUES (
                            @JobCardNo, @SupplierCode, @SupplierName, @IsPreferred,
                            @QuoteNumber, @QuoteDate, @ValidUntil,
                            @TotalExcl, @TotalVat, @TotalIncl, @Status, @Notes,
                            @DocName, @DocPath, @DocMime,
                            @User, NOW(), @User, NOW(),
                            CASE WHEN @Status = 'APPROVED' THEN @User ELSE NULL END,
                            CASE WHEN @Status = 'APPROVED' THEN NOW() ELSE NULL END
                        );
                        SELECT LAST_INSERT_ID();",
                        new
                        {
                            JobCardNo = jobCardNo,
                            SupplierCode = supplierCode.Trim(),
                            SupplierName = supplierName,
                            IsPreferred = isPreferred,
                            QuoteNumber = quoteNumber ?? "",
                            QuoteDate = quoteDate,
                            ValidUntil = validUntil,
                            TotalExcl = totalExcl,
                            TotalVat = totalVat,
                            TotalIncl = totalIncl,
                            Status = status,
                            Notes = notes ?? "",
                            DocName = savedDocName,
                            DocPath = savedDocPath,
                            DocMime = savedMime,
                            User = user
                        },
                        transaction: tx);
                }

                // 6. Insert itemized lines into child table
                foreach (var l in parsedLines)
                {
                    // This uses the same formula as the header recalculation, so the stored lines
                    // match a derived header; when the client supplied totalIncl, the header may
                    // differ from the sum of the lines.
                    var le = Math.Round(l.Qty * l.UnitPrice, 2);
                    var lv = (l.VatItem ?? "Y") == "Y" ? Math.Round(le * (l.VatPerc / 100m), 2) : 0m;
                    var linc = le + lv;

                    await conn.ExecuteAsync(@"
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
                            StockItem = l.StockItem ?? "N",
                            StockCode = l.StockCode ?? "",
                            Description = l.Description ?? "",
                            Qty = l.Qty,
                            UnitPrice = l.UnitPrice,
                            VatItem = l.VatItem ?? "Y",
                            VatPerc = l.VatPerc,
                            LineExcl = le,
                            LineVat = lv,
                            LineIncl = linc,
                            CostDescription = l.CostDescription ?? ""
                        },
                        transaction: tx);
                }

                // The commit comes before the audit call, so an audit entry is written only after
                // the quotation data is committed.
                tx.Commit();

                await _auditService.LogAsync(
                    "JobCardQuotation",
                    qId.ToString(),
                    "UPLOAD_QUOTE",
                    HttpContext,
                    details: $"Uploaded quotation #{qId} (Supplier {supplierName}, Total Incl {totalIncl:N2}) on Job Card #{jobCardNo}"
                );

                // The new or updated id and the chosen status are returned so the client can show
                // which approval path was taken.
                return Ok(new { message = "Quotation uploaded (" + status + ").", id = qId, status });
            }
            catch (Exception ex)
            {
                // Rolling back undoes the header and line changes made so far in this request.
                tx.Rollback();
                // The exception's message text is passed back in the 500 response body.
                return StatusCode(500, new { message = "Failed to upload quotation: " + ex.Message });
            }
        }
    }
}
