/*
 * Two POST endpoints move a job card quotation to APPROVED or REJECTED. Each resolves the acting
 * user from the request's UserCode, loads the quotation, refuses one whose status is ORDERED, then
 * updates the row and writes an audit entry. Approval also reads the user's workemail row for an
 * approval flag and a monetary ceiling, while rejection has no such check. Both write the same
 * approved_by and approved_at columns, so those hold whoever made the latest decision.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class JobCardQuotationsController : ControllerBase
{
    [HttpPost("{id:int}/approve")]
    public async Task<IActionResult> ApproveQuotation(int id, [FromBody] QuoteApprovalActionRequest request)
    {
        var user = ResolveUser(request?.UserCode);
        using var conn = _dbConnectionFactory.CreateConnection();

        var quote = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT id, jobcard_no, total_incl, status, supplier_name FROM jobcard_quotations WHERE id = @Id LIMIT 1",
            new { Id = id });

        if (quote == null)
            return NotFound(new { message = $"Quotation #{id} not found." });

        string currentStatus = quote.status?.ToString() ?? "";
        // Only ORDERED blocks a change, compared case-insensitively, so a quotation already
        // APPROVED or REJECTED can be switched either way. A null status becomes an empty string
        // and passes.
        if (string.Equals(currentStatus, "ORDERED", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = $"Quotation #{id} has already been ordered and cannot be changed." });

        // A null total counts as zero, so it never exceeds a limit.
        decimal totalIncl = Convert.ToDecimal(quote.total_incl ?? 0);

        // Enforce maintenance quotation approval limit
        var userLimit = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    COALESCE(access_maint_quote_approval, 1) AS CanApprove,
                    COALESCE(max_quote_approval_amount, -1.00) AS MaxLimit
                FROM workemail
                WHERE SLNCODE = @User OR EMAIL = @User
                LIMIT 1;", new { User = user });

        // When no workemail row matches the user by SLNCODE or EMAIL, neither permission nor limit
        // is checked and approval goes ahead.
        if (userLimit != null)
        {
            var canApprove = Convert.ToInt32(userLimit.CanApprove ?? 1);
            if (canApprove != 1)
            {
                return StatusCode(403, new { message = "You do not have permission to approve maintenance quotations." });
            }

            decimal maxLimit = Convert.ToDecimal(userLimit.MaxLimit ?? -1.00m);
            // A negative limit, including the -1 default from COALESCE, means no ceiling. With a
            // limit of 5000.00, a total of 5200.50 is refused while exactly 5000.00 is allowed.
            if (maxLimit >= 0 && totalIncl > maxLimit)
            {
                return BadRequest(new { message = $"Quotation total ({totalIncl:N2}) exceeds your quotation approval limit ({maxLimit:N2})." });
            }
        }

        // Setting reject_reason to NULL removes any reason left by an earlier rejection of the
        // same quotation.
        await conn.ExecuteAsync(@"
                UPDATE jobcard_quotations
                SET status = 'APPROVED',
                    approved_by = @User,
                    approved_at = NOW(),
                    reject_reason = NULL
                WHERE id = @Id;",
            new { Id = id, User = user });

        await _auditService.LogAsync(
            "JobCardQuotation",
            id.ToString(),
            "APPROVE_QUOTE",
            HttpContext,
            details: $"Approved quotation #{id} ({quote.supplier_name}, {totalIncl:N2}) for Job Card #{quote.jobcard_no}");

        return Ok(new { message = $"Quotation #{id} approved.", id, approvedBy = user });
    }

    [HttpPost("{id:int}/reject")]
    public async Task<IActionResult> RejectQuotation(int id, [FromBody] QuoteApprovalActionRequest request)
    {
        var user = ResolveUser(request?.UserCode);
        using var conn = _dbConnectionFactory.CreateConnection();

        var quote = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT id, jobcard_no, status, supplier_name FROM jobcard_quotations WHERE id = @Id LIMIT 1",
            new { Id = id });

        if (quote == null)
            return NotFound(new { message = $"Quotation #{id} not found." });

        string currentStatus = quote.status?.ToString() ?? "";
        if (string.Equals(currentStatus, "ORDERED", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = $"Quotation #{id} has already been ordered and cannot be changed." });

        // Rejection records the rejecting user and time in approved_by and approved_at, and a
        // missing reason is stored as "Rejected".
        await conn.ExecuteAsync(@"
                UPDATE jobcard_quotations
                SET status = 'REJECTED',
                    approved_by = @User,
                    approved_at = NOW(),
                    reject_reason = @Reason
                WHERE id = @Id;",
            new { Id = id, User = user, Reason = request?.Reason ?? "Rejected" });

        // The audit details use the request's Reason as sent, so without one the text after the
        // colon is empty rather than the stored "Rejected".
        await _auditService.LogAsync(
            "JobCardQuotation",
            id.ToString(),
            "REJECT_QUOTE",
            HttpContext,
            details: $"Rejected quotation #{id} for Job Card #{quote.jobcard_no}: {request?.Reason}");

        return Ok(new { message = $"Quotation #{id} rejected.", id });
    }
}
