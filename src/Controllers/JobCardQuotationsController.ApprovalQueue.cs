/*
 * Serves a GET endpoint that lists job card quotations for approval, filtered by a status query
 * value. The status is normalized and turned into a WHERE clause for one Dapper query, which joins
 * each quotation to its job card and supplier record. The dynamic rows are then projected into a
 * typed response with nulls replaced by defaults.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Filters;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class JobCardQuotationsController : ControllerBase
{
    [HttpGet("approval-queue")]
    public async Task<IActionResult> GetApprovalQueue([FromQuery] string status = "PENDING_APPROVAL")
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        // A null status falls back to the default, and trimming plus uppercasing lets "
        // pending_approval " match PENDING_APPROVAL.
        var normalizedStatus = (status ?? "PENDING_APPROVAL").Trim().ToUpperInvariant();
        // ALL still filters to the five listed statuses, so a quotation with any other status is
        // left out. Any other value reaches the query only as the bound @Status parameter. Only
        // one of these two fixed clauses is concatenated into the SQL.
        var statusClause = normalizedStatus == "ALL"
            ? "q.status IN ('PENDING_APPROVAL', 'UPLOADED', 'APPROVED', 'REJECTED', 'ORDERED')"
            : "q.status = @Status";

        // LEFT JOINs keep quotations whose job card or supplier row is missing. Supplier codes are
        // matched after trimming both sides. The supplier name falls back to the stored name, then
        // the code, and the preferred flag falls back to the snapshot, then 0. Rows are ordered
        // newest job card first, then preferred suppliers, then lowest inclusive total.
        var rows = await conn.QueryAsync(@"
                SELECT
                    q.id AS Id,
                    q.jobcard_no AS JobCardNo,
                    j.JOBCARDDATE AS JobCardDate,
                    COALESCE(j.TRUCKREGNO, '') AS TruckRegNo,
                    COALESCE(j.FLEETNO, '') AS FleetNo,
                    COALESCE(j.INSTRUCTIONMEMO, '') AS InstructionMemo,
                    q.supplier_code AS SupplierCode,
                    COALESCE(s.CRNAME, q.supplier_name, q.supplier_code) AS SupplierName,
                    COALESCE(s.is_preferred, q.is_preferred_snapshot, 0) AS IsPreferred,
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
                    q.linked_order_no AS LinkedOrderNo
                FROM jobcard_quotations q
                LEFT JOIN jobcards j ON j.JOBCARDNO = q.jobcard_no
                LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(q.supplier_code)
                WHERE " + statusClause + @"
                ORDER BY q.jobcard_no DESC, IsPreferred DESC, q.total_incl ASC;", new { Status = normalizedStatus });

        // IsPreferred is true only when the value converts to 1, and null totals become 0. The
        // document path is reduced to a HasDocument flag and is not returned itself.
        return Ok(rows.Select(r => new
        {
            Id = (int)r.Id,
            JobCardNo = (int)r.JobCardNo,
            JobCardDate = r.JobCardDate,
            TruckRegNo = (string?)r.TruckRegNo ?? "",
            FleetNo = (string?)r.FleetNo ?? "",
            InstructionMemo = (string?)r.InstructionMemo ?? "",
            SupplierCode = (string)r.SupplierCode,
            SupplierName = (string)r.SupplierName,
            IsPreferred = Convert.ToInt32(r.IsPreferred ?? 0) == 1,
            QuoteNumber = (string?)r.QuoteNumber,
            QuoteDate = r.QuoteDate,
            ValidUntil = r.ValidUntil,
            TotalExcl = Convert.ToDecimal(r.TotalExcl ?? 0),
            TotalVat = Convert.ToDecimal(r.TotalVat ?? 0),
            TotalIncl = Convert.ToDecimal(r.TotalIncl ?? 0),
            Status = (string)r.Status,
            Notes = (string?)r.Notes,
            HasDocument = !string.IsNullOrWhiteSpace((string?)r.DocumentPath),
            DocumentName = (string?)r.DocumentName,
            RequestedBy = (string?)r.RequestedBy,
            RequestedAt = r.RequestedAt,
            UploadedBy = (string?)r.UploadedBy,
            UploadedAt = r.UploadedAt,
            ApprovedBy = (string?)r.ApprovedBy,
            ApprovedAt = r.ApprovedAt,
            RejectReason = (string?)r.RejectReason,
            LinkedOrderNo = (int?)r.LinkedOrderNo,
        }));
    }
}
