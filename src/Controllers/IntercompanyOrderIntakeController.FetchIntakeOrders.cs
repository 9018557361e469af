/*
 * Lists intercompany intake candidates for one date range. The action checks the range, picks one
 * of three SQL texts by source type, runs it with Dapper on the connection the context names
 * PRODUCTION, and maps each row to an IntakeOrderItemDto. Every SQL variant hides an order when
 * the intake log has a blocking entry for the same order number and day: one that is pending or
 * approved, carried to settlement in an earlier month, or processed without a live billing
 * document. Paging is added to the SQL unless a central-role user asks for dates before 2020.
 */
using System.Data;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Polly;
using Polly.Extensions.Http;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    /// <summary>
    /// Both outcomes return HTTP 200. Callers tell them apart by the status field, "failed" or
    /// "success", and on failure the orders array is empty.
    /// </summary>
    [HttpPost("fetch")]
    public async Task<IActionResult> FetchIntakeOrders([FromBody] FetchIntakeOrdersRequestDto request)
    {
        // The station code comes from configuration, not from the request or the user, and falls
        // back to STATION_UNKNOWN. It filters only the queries that read
        // integration_external_orders.
        var station = _configuration["StationCode"] ?? "STATION_UNKNOWN";

        // Unset dates (default DateTime) or a reversed range are rejected before any database
        // work. Equal dates are allowed and cover one day, because the queries compare both ends
        // as dates, inclusively.
        if (request.OrderDateFrom == default || request.OrderDateTo == default || request.OrderDateTo < request.OrderDateFrom)
        {
            return Ok(new
            {
                status = "failed",
                station = _configuration["StationCode"] ?? "STATION_UNKNOWN",
                message = "Tanggal dari/sampai wajib diisi dan tanggal sampai tidak boleh lebih kecil daripada tanggal dari.",
                orders = Array.Empty<object>()
            });
        }

        // Paging is dropped, and the whole range returned, only when both conditions hold: the
        // range starts before 1 January 2020, and the role claim passes IsCentralRole. The role is
        // read from role_code, or else from the standard role claim. For a central user, a
        // from-date of 2019-12-31 returns every row, while 2020-01-01 stays paged.
        var skipPaging = request.OrderDateFrom.Date < new DateTime(2020, 1, 1)
            && OperationalHubRolePolicy.IsCentralRole(User.FindFirstValue("role_code") ?? User.FindFirstValue(ClaimTypes.Role));

        string listSql;
        // Only these two literal source types read pump transactions. Any other value, including
        // null, falls through to the external-order query, with SourceType bound as a parameter.
        if (request.SourceType == "fuel_transaction_receipt")
        {
            // Only constant text like this column expression and the paging clause is interpolated
            // into the SQL; request values reach it as Dapper parameters.
            var transactionDateColumn = "CT.transaction_date::date";
            // Returns this station's external orders of this source type, joined by UNION ALL with
            // unintegrated pump transactions, so one ORDER BY and one LIMIT apply to the combined
            // set. A row is excluded if an intake-log entry with the same order number and day is
            // pending or approved. It is also excluded if the entry is carried_to_settlement with
            // a log date in an earlier month, or processed without a matching non-voided,
            // non-deleted billing document. A carried entry from the current month does not
            // exclude it.
            listSql = $@"
SELECT
    e.external_order_no,
    e.station_order_no,
    e.invoice_no,
    e.station_invoice_no,
    e.order_date,
    e.reported_tank_volume_liters,
    e.reported_received_volume_liters,
    e.order_status_for_agreement_intake,
    e.status_code AS source_status_code
FROM integration_external_orders e
WHERE e.source_type = 'fuel_transaction_receipt'
  AND e.order_status_for_agreement_intake = 'active'
  AND e.destination_station_code = @StationCode
  AND e.order_date::date >= @OrderDateFrom::date
  AND e.order_date::date <= @OrderDateTo::date
  AND NOT EXISTS (
      SELECT 1
      FROM public.talnomex_external_order_intake_log l
      WHERE l.external_order_no = e.external_order_no
        AND l.order_date::date = e.order_date::date
        AND (
            (l.process_status IN ('pending', 'approved')) 
            OR 
            (l.process_status = 'carried_to_settlement' AND date_trunc('month', l.order_date) < date_trunc('month', CURRENT_DATE))
            OR 
            (l.process_status IN ('processed', 'billing_processed', 'locally_processed') AND NOT EXISTS (
                 SELECT 1 FROM public.billing_document hd 
                 WHERE hd.document_no = e.billing_document_no AND hd.tenant_code = e.tenant_code AND COALESCE(hd.is_voided, false) = false AND COALESCE(hd.deleted_at::text, '') IN ('', '0', 'false')
            ))
        )
  )

UNION ALL

SELECT
    CT.transaction_no AS external_order_no,
    CT.transaction_no AS station_order_no,
    NULL::text AS invoice_no,
    CT.transaction_no AS station_invoice_no,
    {transactionDateColumn} AS order_date,
    CT.quantity AS reported_tank_volume_liters,
    CT.quantity AS reported_received_volume_liters,
    'active' AS order_status_for_agreement_intake,
    'completed' AS source_status_code
FROM new_pump_transactions CT
left join pump_nozzles PN on CT.pump_nozzle_id = PN.id
left join pumps P on PN.pump_id = P.id
left join product F on P.product_id = F.id
WHERE COALESCE(CT.is_void, false) = false
  AND COALESCE(CT.is_integrated, false) = false
  AND COALESCE(CT.is_integration_block, false) = false
  AND {transactionDateColumn} >= @OrderDateFrom::date
  AND {transactionDateColumn} <= @OrderDateTo::date
  AND PN.nozzle_no IS NOT NULL
  AND F.product_code IS NOT NULL
  AND NOT EXISTS (
      SELECT 1
      FROM public.talnomex_external_order_intake_log l
      WHERE l.external_order_no = CT.transaction_no
        AND l.order_date::date = CT.transaction_date::date
        AND (
            (l.process_status IN ('pending', 'approved')) 
            OR 
            (l.process_status = 'carried_to_settlement' AND date_trunc('month', l.order_date) < date_trunc('month', CURRENT_DATE))
            OR 
            (l.process_status IN ('processed', 'billing_processed', 'locally_processed') AND NOT EXISTS (
                 SELECT 1 FROM public.billing_document hd 
                 WHERE hd.document_no = l.billing_document_no AND hd.tenant_code = l.tenant_code AND COALESCE(hd.is_voided, false) = false AND COALESCE(hd.deleted_at::text, '') IN ('', '0', 'false')
            ))
        )
  )
ORDER BY order_date DESC, external_order_no DESC {(skipPaging ? "" : "LIMIT @Limit OFFSET @Offset")}
";
        }
        else if (request.SourceType == "fuel_transaction")
        {
            var transactionDateColumn = "t.transaction_date::date";
            // Uses the same pump-transaction selection as the second half of the receipt query,
            // without external orders: rows must be non-void, not integrated and not blocked. The
            // IS NOT NULL checks on nozzle and product make the left joins behave as required
            // matches. The transaction number fills all three order-number columns, and the
            // quantity fills both volume columns.
            listSql = $@"
SELECT
    t.transaction_no AS external_order_no,
    t.transaction_no AS station_order_no,
    NULL::text AS invoice_no,
    t.transaction_no AS station_invoice_no,
    {transactionDateColumn} AS order_date,
    t.quantity AS reported_tank_volume_liters,
    t.quantity AS reported_received_volume_liters,
    'active' AS order_status_for_agreement_intake,
    'completed' AS source_status_code
FROM new_pump_transactions t
LEFT JOIN pump_nozzles pn ON t.pump_nozzle_id = pn.id
LEFT JOIN pumps p ON pn.pump_id = p.id
LEFT JOIN product f ON p.product_id = f.id
WHERE COALESCE(t.is_void, false) = false
  AND COALESCE(t.is_integrated, false) = false
  AND COALESCE(t.is_integration_block, false) = false
  AND {transactionDateColumn} >= @OrderDateFrom::date
  AND {transactionDateColumn} <= @OrderDateTo::date
  AND pn.nozzle_no IS NOT NULL
  AND f.product_code IS NOT NULL
  AND NOT EXISTS (
      SELECT 1
      FROM public.talnomex_external_order_intake_log l
      WHERE l.external_order_no = t.transaction_no
        AND l.order_date::date = t.transaction_date::date
        AND (
            (l.process_status IN ('pending', 'approved')) 
            OR 
            (l.process_status = 'carried_to_settlement' AND date_trunc('month', l.order_date) < date_trunc('month', CURRENT_DATE))
            OR 
            (l.process_status IN ('processed', 'billing_processed', 'locally_processed') AND NOT EXISTS (
                 SELECT 1 FROM public.billing_document hd 
                 WHERE hd.document_no = l.billing_document_no AND hd.tenant_code = l.tenant_code AND COALESCE(hd.is_voided, false) = false AND COALESCE(hd.deleted_at::text, '') IN ('', '0', 'false')
            ))
        )
  )
ORDER BY order_date DESC, external_order_no DESC {(skipPaging ? "" : "LIMIT @Limit OFFSET @Offset")}
";
        }
        else
        {
            // Handles every other source type, reading external orders with the same intake-log
            // exclusion and ordering as the receipt query.
            listSql = $@"
SELECT
    e.external_order_no,
    e.station_order_no,
    e.invoice_no,
    e.station_invoice_no,
    e.order_date,
    e.reported_tank_volume_liters,
    e.reported_received_volume_liters,
    e.order_status_for_agreement_intake,
    e.status_code AS source_status_code
FROM integration_external_orders e
WHERE e.source_type = @SourceType
  AND e.order_status_for_agreement_intake = 'active'
  AND e.destination_station_code = @StationCode
  AND e.order_date::date >= @OrderDateFrom::date
  AND e.order_date::date <= @OrderDateTo::date
  AND NOT EXISTS (
      SELECT 1
      FROM public.talnomex_external_order_intake_log l
      WHERE l.external_order_no = e.external_order_no
        AND l.order_date::date = e.order_date::date
        AND (
            (l.process_status IN ('pending', 'approved')) 
            OR 
            (l.process_status = 'carried_to_settlement' AND date_trunc('month', l.order_date) < date_trunc('month', CURRENT_DATE))
            OR 
            (l.process_status IN ('processed', 'billing_processed', 'locally_processed') AND NOT EXISTS (
                 SELECT 1 FROM public.billing_document hd 
                 WHERE hd.document_no = e.billing_document_no AND hd.tenant_code = e.tenant_code AND COALESCE(hd.is_voided, false) = false AND COALESCE(hd.deleted_at::text, '') IN ('', '0', 'false')
            ))
        )
  )
ORDER BY order_date DESC, external_order_no DESC {(skipPaging ? "" : "LIMIT @Limit OFFSET @Offset")}
";
        }

        using var connection = _context.CreateConnection("PRODUCTION");
        // The offset is (ActualPage - 1) * MaximumRows, so page 3 with 50 rows skips 100 rows.
        // Limit and Offset are bound even when the SQL has no LIMIT clause, and there they go
        // unused.
        var rows = await connection.QueryAsync(listSql, new
        {
            OrderDateFrom = request.OrderDateFrom,
            OrderDateTo = request.OrderDateTo,
            SourceType = request.SourceType,
            StationCode = station,
            Limit = request.MaximumRows,
            Offset = (request.ActualPage - 1) * request.MaximumRows
        });

        // Every row gets CanConfirm true, because the query has already removed the orders the
        // intake log blocks. Volumes are copied from the dynamic row without conversion.
        var orders = rows.Select(r => new IntakeOrderItemDto
        {
            ExternalOrderNo = Convert.ToString(r.external_order_no),
            StationOrderNo = Convert.ToString(r.station_order_no),
            InvoiceNo = Convert.ToString(r.invoice_no),
            StationInvoiceNo = Convert.ToString(r.station_invoice_no),
            OrderDate = Convert.ToDateTime(r.order_date),
            ReportedTankVolumeLiters = r.reported_tank_volume_liters,
            ReportedReceivedVolumeLiters = r.reported_received_volume_liters,
            OrderStatusForAgreementIntake = Convert.ToString(r.order_status_for_agreement_intake),
            SourceStatusCode = Convert.ToString(r.source_status_code),
            CanConfirm = true
        }).ToList();

        // Echoes the requested page and page size rather than a total count. The only sign of the
        // end of the data is a page shorter than maximumRows.
        return Ok(new
        {
            status = "success",
            station,
            actualPage = request.ActualPage,
            maximumRows = request.MaximumRows,
            orders
        });
    }
}
